/*
 * Reads the schema of the database behind DbOperations into table, column, primary-key and index
 * records. From these it builds SQL text: a full creation script and per-table select, update,
 * insert and delete statements. Construction and Refresh both reload the schema first and then
 * rebuild the sorted completion list from it, so after either call the two describe the same
 * tables. Update, Insert and Delete emit numbered placeholders such as {0} in column order, or {?}
 * when counting is off, for values filled in later. Each per-table method expects a name present
 * in Tables and throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CyvaRia;

namespace SdfBrowser
{
    class SqlGenerator
    {
        #region structures

        /// <summary>
        /// One column as read from information_schema.columns; MaxCharLength is 0 when no length is
        /// reported, and IsNumeric is set when a numeric precision exists.
        /// </summary>
        public class ColumnStructure
        {
            public string Name;
            public string Type;
            public string Default;
            public int MaxCharLength;
            public bool IsNotNull;
            public bool IsAutoinc;
            public bool IsNumeric;
        }

        /// <summary>
        /// A non-primary-key index with its columns in ordinal order.
        /// </summary>
        public class IndexStructure
        {
            public string Name;
            public bool IsUnique;
            public List<string> Columns = new List<string>();
        }

        public class TableStructure
        {
            public string Name;
            public List<ColumnStructure> Columns = new List<ColumnStructure>();
            public List<string> PrimaryKeyColumns = new List<string>();
            public List<IndexStructure> Indexes = new List<IndexStructure>();
        }
        #endregion

        public Dictionary<string, TableStructure> Tables
        {
            get { return tables; }
        }

        public List<CompletionData> Completion
        {
            get { return completion; }
        }

        #region fields

        private readonly DbOperations dbOp;
        private readonly Dictionary<string, TableStructure> tables = new Dictionary<string, TableStructure>();
        private readonly List<CompletionData> completion = new List<CompletionData>();
        #endregion

        #region ctor

        public SqlGenerator(DbOperations dbOp)
        {
            this.dbOp = dbOp;
            LoadTableStructure();
            BuildCompletionData();
        }
        #endregion

        public void Refresh()
        {
            LoadTableStructure();
            BuildCompletionData();
        }

        #region private

        /// <summary>
        /// Doubles single quotes so a name can sit inside a quoted SQL literal, turning O'Brien
        /// into O''Brien; null passes through.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private void LoadTableStructure()
        {
            // Clearing first lets Refresh reuse the same dictionary without duplicate-key failures
            // on Add.
            tables.Clear();
            foreach (var table in dbOp.QueryColumn("select table_name from information_schema.tables"))
            {
                tables.Add(table, new TableStructure { Name = table });
                // Ordering by ORDINAL_POSITION keeps columns in table order, which Create, Select,
                // Update and Insert rely on for their column and placeholder order.
                var columnRows = dbOp.QueryMatrix(string.Format("select COLUMN_NAME, DATA_TYPE, COLUMN_DEFAULT, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, IS_NULLABLE, AUTOINC_SEED from information_schema.columns where TABLE_NAME='{0}' order by ORDINAL_POSITION", EscapeLiteral(table)));
                foreach (var value in columnRows)
                {
                    // A non-empty AUTOINC_SEED marks an identity column, and IS_NULLABLE of NO
                    // marks not null.
                    tables[table].Columns.Add(new ColumnStructure
                                                  {
                                                      Name = value["COLUMN_NAME"],
                                                      Type = value["DATA_TYPE"],
                                                      MaxCharLength = string.IsNullOrEmpty(value["CHARACTER_MAXIMUM_LENGTH"]) ? 0 : int.Parse(value["CHARACTER_MAXIMUM_LENGTH"]),
                                                      IsAutoinc = value["AUTOINC_SEED"] != "",
                                                      IsNotNull = value["IS_NULLABLE"] == "NO",
                                                      Default = value["COLUMN_DEFAULT"],
                                                      IsNumeric = !string.IsNullOrEmpty(value["NUMERIC_PRECISION"])
                                                  });
                }

                // Primary-key columns in key order, used for the where clauses of Update and
                // Delete.
                foreach (var key in dbOp.QueryColumn(string.Format("select COLUMN_NAME from information_schema.indexes where TABLE_NAME='{0}' and PRIMARY_KEY=1 order by ORDINAL_POSITION", EscapeLiteral(table))))
                {
                    tables[table].PrimaryKeyColumns.Add(key);
                }

                // Distinct collapses the one row per column that each index has into a single
                // name.
                foreach (var indexName in dbOp.QueryColumn(string.Format("select distinct INDEX_NAME from information_schema.indexes where TABLE_NAME='{0}' and PRIMARY_KEY=0", EscapeLiteral(table))))
                {
                    var index = new IndexStructure { Name = indexName };
                    foreach (var column in dbOp.QueryColumn(string.Format("select COLUMN_NAME from information_schema.indexes where TABLE_NAME='{0}' and INDEX_NAME='{1}' order by ORDINAL_POSITION", EscapeLiteral(table), EscapeLiteral(indexName))))
                    {
                        index.Columns.Add(column);
                    }
                    // Uniqueness is read from the row of the index's first column and counts only
                    // when the returned text is True.
                    index.IsUnique = dbOp.QueryElement(string.Format("select [UNIQUE] from information_schema.indexes where TABLE_NAME='{0}' and INDEX_NAME='{1}' and ORDINAL_POSITION=1", EscapeLiteral(table), EscapeLiteral(indexName))) == "True";
                    tables[table].Indexes.Add(index);
                }
            }
        }

        private void BuildCompletionData()
        {
            completion.Clear();
            // Tables sorted by name, each followed by its own columns sorted by name, so
            // completion groups columns under their table.
            foreach (var table in from t in tables.Keys orderby t select t)
            {
                completion.Add(new CompletionData(table, "Table: " + table));
                completion.AddRange((from c in tables[table].Columns orderby c.Name select c).Select(column => new CompletionData(column.Name, string.Format("Column: {0}.{1}", table, column.Name))));
            }
        }
        #endregion

        #region public

        /// <summary>
        /// Builds a script for every table: create table with each column's type, length, identity,
        /// not null and default, then an alter table for the primary key when one exists, then one
        /// create index per index, with a blank line between tables.
        /// </summary>
        public string Create
        {
            get
            {
                var b = new StringBuilder();
                foreach (var table in tables.Values)
                {
                    b.AppendFormat("create table [{0}]{1}(", table.Name, Environment.NewLine);
                    foreach (var column in table.Columns)
                    {
                        // For example, a not-null nvarchar column of length 50 named Title gives
                        // [Title] nvarchar(50) not null, on its own indented line.
                        b.AppendFormat("{0}    [{1}] {2}{3}{4}{5}{6},", Environment.NewLine, column.Name, column.Type, column.MaxCharLength > 0 ? string.Format("({0})", column.MaxCharLength) : "", column.IsAutoinc ? " identity" : "", column.IsNotNull ? " not null" : "", string.IsNullOrEmpty(column.Default) ? "" : string.Format(" default {0}", column.Default));
                    }
                    // Drops the comma after the last column.
                    b.Remove(b.Length - 1, 1);
                    b.AppendFormat("{0});{0}", Environment.NewLine);

                    // keys is reused below for index columns and cleared before each index.
                    var keys = new StringBuilder();
                    foreach (var key in table.PrimaryKeyColumns)
                    {
                        keys.AppendFormat("[{0}],", key);
                    }
                    if (keys.Length > 0)
                    {
                        keys.Remove(keys.Length - 1, 1);
                        b.AppendFormat("alter table [{0}] add primary key ({1});{2}", table.Name, keys, Environment.NewLine);
                    }

                    foreach (var index in table.Indexes)
                    {
                        keys.Remove(0, keys.Length);
                        foreach (var column in index.Columns)
                        {
                            keys.AppendFormat("[{0}],", column);
                        }
                        keys.Remove(keys.Length - 1, 1);
                        b.AppendFormat("create {0}index {1} on [{2}] ({3});{4}", index.IsUnique ? "unique " : "", index.Name, table.Name, keys, Environment.NewLine);
                    }
                    b.Append(Environment.NewLine);
                }
                return b.ToString();
            }
        }

        public IEnumerable<string> TableNames
        {
            get { return tables.Keys; }
        }

        public string Select(string table)
        {
            return Select(table, 0);
        }

        /// <summary>
        /// A top of 0 or less leaves out the top clause, and columns are listed in table order;
        /// with top 10 on table T with columns A and B this gives select top(10) [A], [B] from [T].
        /// </summary>
        public string Select(string table, int top)
        {
            var b = new StringBuilder();
            b.Append("select ");
            if (top > 0) b.AppendFormat("top({0}) ", top);
            foreach (var column in tables[table].Columns)
            {
                b.AppendFormat("[{0}], ", column.Name);
            }
            // Removes the trailing comma and space after the last column.
            b.Remove(b.Length - 2, 2);
            b.AppendFormat(" from [{0}]", table);
            return b.ToString();
        }

        /// <summary>
        /// Sets every non-identity column from a placeholder and matches each primary-key column to
        /// the next one; text columns get quotes around their placeholder, key placeholders never
        /// do. For table T with identity key Id, text Name and numeric Age this gives update [T]
        /// set [Name]='{0}', [Age]={1} where [Id]={2}. With useCounter false each placeholder is
        /// {?}.
        /// </summary>
        public string Update(string table, bool useCounter = true)
        {
            var b = new StringBuilder();
            b.AppendFormat("update [{0}] set ", table);
            var i = 0;
            foreach (var column in tables[table].Columns.Where(x => !x.IsAutoinc))
            {
                b.AppendFormat("[{0}]={1}{{{2}}}{1}, ", column.Name, column.IsNumeric ? "" : "'", useCounter ? i.ToString(CultureInfo.InvariantCulture) : "?");
                i++;
            }
            b.Remove(b.Length - 2, 2);
            b.Append(" where ");
            foreach (var key in tables[table].PrimaryKeyColumns)
            {
                b.AppendFormat("[{0}]={{{1}}} and ", key, useCounter ? i.ToString(CultureInfo.InvariantCulture) : "?");
                i++;
            }
            // Removes the last " and "; a table with no primary key keeps " where " for the user
            // to complete.
            if (tables[table].PrimaryKeyColumns.Count > 0) b.Remove(b.Length - 5, 5);
            return b.ToString();
        }

        public string Insert(string table, bool useCounter = true)
        {
            var b = new StringBuilder();
            b.AppendFormat("insert into [{0}] (", table);
            var c = new StringBuilder();
            var i = 0;
            foreach (var column in tables[table].Columns.Where(x => !x.IsAutoinc))
            {
                b.AppendFormat("[{0}], ", column.Name);
                // Values use the same quoting and numbering as the set list of Update, so with
                // text Name and numeric Age the result is insert into [T] ([Name], [Age]) values
                // ('{0}', {1}).
                c.AppendFormat("{0}{{{1}}}{0}, ", column.IsNumeric ? "" : "'", useCounter ? i.ToString(CultureInfo.InvariantCulture) : "?");
                i++;
            }
            b.Remove(b.Length - 2, 2);
            // The length check keeps Remove from throwing when every column is identity and no
            // values were added.
            if (c.Length > 2) c.Remove(c.Length - 2, 2);
            b.AppendFormat(") values ({0})", c);
            return b.ToString();
        }

        /// <summary>
        /// Numbers the key placeholders from 0, so a single key Id gives delete from [T] where
        /// [Id]={0}.
        /// </summary>
        public string Delete(string table, bool useCounter = true)
        {
            var b = new StringBuilder();
            b.AppendFormat("delete from [{0}] where ", table);
            var i = 0;
            foreach (var key in tables[table].PrimaryKeyColumns)
            {
                b.AppendFormat("[{0}]={{{1}}} and ", key, useCounter ? i.ToString(CultureInfo.InvariantCulture) : "?");
                i++;
            }
            // Removes the last " and "; a table with no primary key keeps " where " for the user
            // to complete.
            if (tables[table].PrimaryKeyColumns.Count > 0) b.Remove(b.Length - 5, 5);
            return b.ToString();
        }
        #endregion
    }
}
