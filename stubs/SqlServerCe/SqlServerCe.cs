// Stand-in for SQL Server Compact (System.Data.SqlServerCe), whose engine is Windows-native and
// is served by no registry. It keeps the members that the project calls and hands the storage on
// to SQLite (Microsoft.Data.Sqlite over the system's libsqlite3). A .sdf made here holds a header
// with SQL CE's version signature at byte 16 (the one that the program reads), then an SQLite
// database, which an open connection works on in a temporary copy and writes back after each
// statement run with ExecuteNonQuery outside a transaction, and when it closes if it changed
// something since (inside a transaction, or a new version signature).
// Connection strings keep SQL CE's form ("Data Source=...;Password=..."). SQLite has no password
// of its own: the stand-in keeps a hash of it in the database's user_version and refuses another
// one, but does not encrypt. Of SQL CE's dialect it maps what the project's SQL uses:
// information_schema.tables, .columns and .indexes, "select top(n)" and "int identity".
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : SqliteConnection
    {
        readonly string source, password;
        string copy;
        int signature;
        // Set when the working copy holds what the .sdf does not.
        bool changed;

        internal int Signature
        {
            get { return signature; }
            set { signature = value; changed = true; }
        }

        public SqlCeConnection(string connectionString)
        {
            source = SqlCeEngine.Source(connectionString);
            password = SqlCeEngine.Password(connectionString);
        }

        public override void Open()
        {
            copy = Path.GetTempFileName();
            try
            {
                signature = SqlCeEngine.Unpack(source, copy);
                changed = false;
                ConnectionString = SqlCeEngine.Map(copy, SqliteOpenMode.ReadWrite);
                base.Open();
                using (var cmd = base.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA user_version";
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != SqlCeEngine.Hash(password))
                        throw new InvalidOperationException("The specified password does not match the database password. [ Data Source = " + source + " ]");
                    cmd.CommandText = SqlCeEngine.InformationSchema;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                base.Close();
                File.Delete(copy);
                copy = null;
                throw;
            }
        }

        /// <summary>Writes the working copy back into the .sdf if this connection changed it since it last wrote.</summary>
        public override void Close()
        {
            base.Close();
            if (copy == null) return;
            if (changed)
                SqlCeEngine.Pack(copy, source, signature);
            File.Delete(copy);
            copy = null;
        }

        /// <summary>Writes what a statement changed back into the .sdf, outside a transaction.</summary>
        internal void Flush()
        {
            if (copy == null) return;
            changed = Transaction != null;
            if (!changed)
                SqlCeEngine.Pack(copy, source, signature);
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqlCeCommand { Connection = this, Transaction = Transaction };
        }
    }

    public class SqlCeCommand : SqliteCommand
    {
        public SqlCeCommand() { }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = SqlCeEngine.Translate(value); }
        }

        public override SqliteParameter CreateParameter()
        {
            return new SqlCeParameter();
        }

        public override int ExecuteNonQuery()
        {
            int rows = base.ExecuteNonQuery();
            (Connection as SqlCeConnection)?.Flush();
            return rows;
        }
    }

    public class SqlCeParameter : SqliteParameter
    {
        // SqliteParameter drops SourceVersion, which the command builder's WHERE needs to compare
        // original values.
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        // SqliteParameter cuts text to Size, which the command builder sets to 0.
        public override int Size
        {
            get { return base.Size; }
            set { }
        }
    }

    public class SqlCeDataAdapter : DbDataAdapter
    {
        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            RowUpdating?.Invoke(this, value);
        }

        // SQLite reports only its storage classes; the table's columns take the types that SQL CE
        // gives for the declared ones (datetime, bit, int, numeric...).
        protected override int Fill(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
        {
            DataTable table = dataSet.Tables[srcTable] ?? dataSet.Tables.Add(srcTable);
            for (int i = 0; i < dataReader.FieldCount; i++)
                if (!table.Columns.Contains(dataReader.GetName(i)))
                    table.Columns.Add(dataReader.GetName(i), SqlCeEngine.TypeOf(dataReader.GetDataTypeName(i)) ?? dataReader.GetFieldType(i));
            return base.Fill(dataSet, srcTable, dataReader, startRecord, maxRecords);
        }
    }

    public class SqlCeCommandBuilder : DbCommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter)
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
            DataAdapter = adapter;
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }

        protected override string GetParameterName(int parameterOrdinal) { return "@p" + parameterOrdinal; }

        protected override string GetParameterName(string parameterName) { return "@" + parameterName; }

        protected override string GetParameterPlaceholder(int parameterOrdinal) { return "@p" + parameterOrdinal; }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            if (adapter == DataAdapter)
                ((SqlCeDataAdapter)adapter).RowUpdating -= Updating;
            else
                ((SqlCeDataAdapter)adapter).RowUpdating += Updating;
        }

        void Updating(object sender, RowUpdatingEventArgs e) { RowUpdatingHandler(e); }
    }

    public enum RepairOption
    {
        RecoverCorruptedRows
    }

    public class SqlCeEngine
    {
        // The .sdf header: a mark of this stand-in, then the version signature at byte 16.
        const int HeaderSize = 32;
        static readonly byte[] Mark = Encoding.ASCII.GetBytes("SqlCe on SQLite\0");
        const int Version40 = 0x003d0900;

        readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Makes a new database of this engine's version, 4.0.</summary>
        public void CreateDatabase()
        {
            if (File.Exists(Source(connectionString)))
                throw new InvalidOperationException("The database file already exists. [ File name = " + Source(connectionString) + " ]");
            string copy = Path.GetTempFileName();
            try
            {
                SetPassword(copy, Password(connectionString));
                Pack(copy, Source(connectionString), Version40);
            }
            finally
            {
                File.Delete(copy);
            }
        }

        /// <summary>Rebuilds the database in place, or into destConnectionString's file with its password.</summary>
        public void Compact(string destConnectionString)
        {
            string copy = Path.GetTempFileName();
            try
            {
                int signature;
                using (var conn = new SqlCeConnection(connectionString))
                {
                    conn.Open();
                    signature = conn.Signature;
                    using (var cmd = conn.CreateCommand())
                    {
                        if (string.IsNullOrEmpty(destConnectionString))
                        {
                            cmd.CommandText = "VACUUM";
                            cmd.ExecuteNonQuery();
                            return;
                        }
                        cmd.CommandText = "VACUUM INTO @dest";
                        cmd.Parameters.AddWithValue("@dest", copy);
                        cmd.ExecuteNonQuery();
                    }
                }
                SetPassword(copy, Password(destConnectionString));
                Pack(copy, Source(destConnectionString), signature);
            }
            finally
            {
                File.Delete(copy);
            }
        }

        /// <summary>Marks the database as of this engine's version; SQLite's format stays as it is.</summary>
        public void Upgrade()
        {
            using (var conn = new SqlCeConnection(connectionString))
            {
                conn.Open();
                conn.Signature = Version40;
            }
        }

        /// <summary>Checks the database's integrity and rebuilds it in place.</summary>
        public void Repair(string destConnectionString, RepairOption option)
        {
            using (var conn = new SqlCeConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA integrity_check";
                    string result = (string)cmd.ExecuteScalar();
                    if (result != "ok")
                        throw new InvalidOperationException("The database file is corrupt: " + result);
                }
            }
            Compact(destConnectionString);
        }

        /// <summary>Copies the SQLite database out of an .sdf; gives its version signature.</summary>
        internal static int Unpack(string sdf, string copy)
        {
            if (!File.Exists(sdf))
                throw new FileNotFoundException("The database file cannot be found. Check the path to the database. [ Data Source = " + sdf + " ]");
            using (FileStream input = File.OpenRead(sdf))
            {
                var header = new byte[HeaderSize];
                if (input.Read(header, 0, HeaderSize) != HeaderSize || !header.Take(Mark.Length).SequenceEqual(Mark))
                    throw new InvalidOperationException("The database file is not of this engine's format. [ Data Source = " + sdf + " ]");
                using (FileStream output = File.Create(copy))
                    input.CopyTo(output);
                return BitConverter.ToInt32(header, 16);
            }
        }

        internal static void Pack(string copy, string sdf, int signature)
        {
            var header = new byte[HeaderSize];
            Mark.CopyTo(header, 0);
            BitConverter.GetBytes(signature).CopyTo(header, 16);
            using (FileStream output = File.Create(sdf))
            using (FileStream input = File.OpenRead(copy))
            {
                output.Write(header, 0, HeaderSize);
                input.CopyTo(output);
            }
        }

        static void SetPassword(string database, string password)
        {
            using (var conn = new SqliteConnection(Map(database, SqliteOpenMode.ReadWriteCreate)))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA user_version = " + Hash(password);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        static DbConnectionStringBuilder Parse(string connectionString)
        {
            return new DbConnectionStringBuilder { ConnectionString = connectionString };
        }

        internal static string Source(string connectionString)
        {
            object source;
            Parse(connectionString).TryGetValue("Data Source", out source);
            return (string)source;
        }

        internal static string Password(string connectionString)
        {
            object password;
            Parse(connectionString).TryGetValue("Password", out password);
            return (string)password ?? "";
        }

        internal static string Map(string database, SqliteOpenMode mode)
        {
            return new SqliteConnectionStringBuilder { DataSource = database, Mode = mode, Pooling = false }.ToString();
        }

        /// <summary>0 for no password, else 32 bits of its SHA-256 (never 0).</summary>
        internal static int Hash(string password)
        {
            if (string.IsNullOrEmpty(password)) return 0;
            using (var sha = SHA256.Create())
                return BitConverter.ToInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(password)), 0) | 1;
        }

        internal static Type TypeOf(string declared)
        {
            switch (Regex.Replace(declared.ToLowerInvariant(), @"\s*\(.*", ""))
            {
                case "int": case "integer": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "datetime": return typeof(DateTime);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "numeric": case "decimal": case "money": return typeof(decimal);
                case "nvarchar": case "nchar": case "ntext": return typeof(string);
                default: return null;
            }
        }

        // Views in the temp schema, which SQLite lets see every table; Translate points
        // "information_schema.x" at "information_schema_x".
        internal const string InformationSchema = @"
create temp view if not exists information_schema_tables as
  select name as TABLE_NAME, 'TABLE' as TABLE_TYPE from main.sqlite_master where type = 'table' and name not like 'sqlite%';
create temp view if not exists information_schema_columns as
  select t.TABLE_NAME, c.name as COLUMN_NAME, c.cid + 1 as ORDINAL_POSITION,
    lower(trim(case when instr(c.type, '(') > 0 then substr(c.type, 1, instr(c.type, '(') - 1) else c.type end)) as DATA_TYPE,
    c.dflt_value as COLUMN_DEFAULT,
    case when c.type like '%char%' and instr(c.type, '(') > 0 then cast(substr(c.type, instr(c.type, '(') + 1) as integer) end as CHARACTER_MAXIMUM_LENGTH,
    case when c.type like '%int%' or c.type like '%float%' or c.type like '%real%' or c.type like '%numeric%'
      or c.type like '%decimal%' or c.type like '%money%' then 1 end as NUMERIC_PRECISION,
    case when c.""notnull"" = 1 or c.pk > 0 then 'NO' else 'YES' end as IS_NULLABLE,
    case when c.pk > 0 and lower(c.type) = 'integer' and m.sql like '%autoincrement%' then 1 end as AUTOINC_SEED
  from information_schema_tables t join main.sqlite_master m on m.name = t.TABLE_NAME join pragma_table_info(t.TABLE_NAME) c;
create temp view if not exists information_schema_indexes as
  select t.TABLE_NAME, 'PK_' || t.TABLE_NAME as INDEX_NAME, c.name as COLUMN_NAME, c.pk as ORDINAL_POSITION,
    1 as PRIMARY_KEY, 'True' as [UNIQUE]
  from information_schema_tables t join pragma_table_info(t.TABLE_NAME) c where c.pk > 0
  union all
  select t.TABLE_NAME, l.name, i.name, i.seqno + 1, 0, case l.""unique"" when 1 then 'True' else 'False' end
  from information_schema_tables t join pragma_index_list(t.TABLE_NAME) l join pragma_index_info(l.name) i where l.origin <> 'pk';";

        internal static string Translate(string sql)
        {
            if (sql == null) return null;
            sql = Regex.Replace(sql, @"\binformation_schema\.", "information_schema_", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(?:big)?int(?:eger)?\s+identity(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:(?:\s+not\s+null)?\s+primary\s+key)?",
                "integer primary key autoincrement", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"^(\s*select\s+)top\s*\(?\s*(\d+)\s*\)?\s+(.*?)\s*;?\s*$", "$1$3 limit $2",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
