/*
 * Tests the parts of SdfBrowser that run without its window: the SdfAuto job file, the file
 * association checks, SqlGenerator's statement templates, and the schema queries the browser runs.
 * Each test gets its own temp folder with an Orders table holding one row. The table has an
 * identity key, a unique index on Customer and a default on Total. Dispose removes the folder and
 * everything in it. The association test starts RegistrySetter through the helpers in
 * RegistrySetterTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CyvaRia;
using SdfBrowser;
using Xunit;

namespace Tests
{
    public class SdfBrowserTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string sdf;

        public SdfBrowserTests()
        {
            Directory.CreateDirectory(dir);
            sdf = Path.Combine(dir, "data.sdf");
            // The unique index and the column default give the schema queries something to find
            // besides the primary key.
            GridFixture.NewDb(sdf,
                "create table Orders (Id int identity primary key, Customer nvarchar(40) not null, Total money default 0, Placed datetime)",
                "create unique index UX_Customer on Orders (Customer)",
                "insert into Orders (Customer, Total) values ('Ann', 9.5)").Dispose();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SdfAutoSavesAndLoadsEveryValue()
        {
            string path = Path.Combine(dir, "job.sdf-auto");
            // Every property gets a non-default value, so the round trip checks each one.
            var saved = new SdfAuto(path)
            {
                Sdf = sdf, Password = "pw", Query = "select * from Orders", Output = Path.Combine(dir, "out.csv"),
                KeepOpen = true, Action = SdfAuto.ActionType.Export
            };
            Assert.True(saved.Save());

            var loaded = new SdfAuto(path);
            // Load gives false and puts a reason in Message. Passing Message as the assertion text
            // shows that reason if the test fails.
            Assert.True(loaded.Load(), loaded.Message);
            Assert.Equal(new object[] { sdf, "pw", "select * from Orders", saved.Output, true, SdfAuto.ActionType.Export },
                new object[] { loaded.Sdf, loaded.Password, loaded.Query, loaded.Output, loaded.KeepOpen, loaded.Action });
            Assert.True(loaded.IsConsistent);
        }

        [Fact]
        public void SdfAutoIsConsistentWithWhatEachActionNeeds()
        {
            var auto = new SdfAuto(Path.Combine(dir, "job.sdf-auto")) { Sdf = sdf };
            // A job with no action set is not consistent. Compact needs only an existing database.
            Assert.False(auto.IsConsistent);
            auto.Action = SdfAuto.ActionType.Compact;
            Assert.True(auto.IsConsistent);
            // Each of Ddl, Dump and Export is refused without an output. After the loop, Export
            // with an empty query is refused as well.
            foreach (var action in new[] { SdfAuto.ActionType.Ddl, SdfAuto.ActionType.Dump, SdfAuto.ActionType.Export })
            {
                auto.Action = action;
                auto.Output = null;
                auto.Query = "select 1";
                Assert.False(auto.IsConsistent);
                auto.Output = "out";
                Assert.True(auto.IsConsistent);
            }
            auto.Query = "";
            Assert.False(auto.IsConsistent);
            // Execute needs a non-empty query but no output. The job turns inconsistent once the
            // database file is missing.
            auto.Action = SdfAuto.ActionType.Execute;
            Assert.False(auto.IsConsistent);
            auto.Query = "select 1";
            Assert.True(auto.IsConsistent);
            auto.Sdf = sdf + ".missing";
            Assert.False(auto.IsConsistent);
        }

        [Fact]
        public void SdfAutoRefusesAFileOutsideTheSchemaOrWithoutItsDatabase()
        {
            string path = Path.Combine(dir, "job.sdf-auto");
            // An action name outside the accepted set makes Load fail, with a message that
            // mentions the action.
            File.WriteAllText(path, "<sdf_auto><sdf>" + sdf + "</sdf><action>shrink</action></sdf_auto>");
            var auto = new SdfAuto(path);
            Assert.False(auto.Load());
            Assert.Contains("action", auto.Message);

            // A file with no sdf element also fails, with a non-empty message.
            File.WriteAllText(path, "<sdf_auto><query>select 1</query></sdf_auto>");
            auto = new SdfAuto(path);
            Assert.False(auto.Load());
            Assert.NotEqual("", auto.Message);

            // A well-formed file whose database is missing fails with a message naming the missing
            // path.
            File.WriteAllText(path, "<sdf_auto><sdf>" + sdf + ".missing</sdf></sdf_auto>");
            auto = new SdfAuto(path);
            Assert.False(auto.Load());
            Assert.Equal("File '" + sdf + ".missing' not found!", auto.Message);
        }

        [Fact]
        public void FileAssociationTellsTheStateThatRegistrySetterMade()
        {
            // A random extension keeps this registration apart from other runs.
            string ext = "sba" + Path.GetRandomFileName().Substring(0, 5);
            string exe = typeof(RegistrySetter.FileAssociation).Assembly.Location;
            File.Copy(exe, Path.Combine(dir, "RegistrySetter.exe"));
            File.Copy(exe, Path.Combine(dir, "SdfBrowser.exe"));
            try
            {
                // Exit code 1 means RegistrySetter wrote the association, pointing at
                // SdfBrowser.exe in this folder.
                Assert.Equal(1, RegistrySetterTests.Run(dir, "add " + ext));
                // ExistsOwn holds only when the extension is registered to this exe's path, while
                // ExistsAny holds for any program. Neither holds for an extension that is not
                // registered.
                var own = new FileAssociation(ext, Path.Combine(dir, "SdfBrowser.exe"));
                Assert.True(own.ExistsOwn());
                Assert.True(own.ExistsAny());
                var other = new FileAssociation(ext, Path.Combine(dir, "Other.exe"));
                Assert.False(other.ExistsOwn());
                Assert.True(other.ExistsAny());
                var none = new FileAssociation(ext + "x", Path.Combine(dir, "SdfBrowser.exe"));
                Assert.False(none.ExistsOwn() || none.ExistsAny());
            }
            finally
            {
                // Removing the association in finally keeps it out of the registry even when an
                // assertion fails.
                Assert.Equal(0, RegistrySetterTests.Run(dir, "rem " + ext));
            }
        }

        // Made without its constructor: its completion entries are WPF types, which Mono does not load.
        [Fact]
        public void TemplatesOfATableWithoutPrimaryKeyEndInWhere()
        {
            // GetUninitializedObject runs no constructor, so every field starts at its default and
            // the tables field has to be set through reflection.
            var gen = (SqlGenerator)FormatterServices.GetUninitializedObject(typeof(SqlGenerator));
            var log = new SqlGenerator.TableStructure { Name = "Log" };
            log.Columns.Add(new SqlGenerator.ColumnStructure { Name = "Line" });
            log.Columns.Add(new SqlGenerator.ColumnStructure { Name = "Count", IsNumeric = true });
            // This private dictionary, keyed by table name, is what Update and Delete read.
            typeof(SqlGenerator).GetField("tables", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(gen, new Dictionary<string, SqlGenerator.TableStructure> { { "Log", log } });
            // The text column gets the quoted placeholder '{0}' and the numeric one the bare {1},
            // numbered in column order. With no primary key, nothing follows the where.
            Assert.Equal("update [Log] set [Line]='{0}', [Count]={1} where ", gen.Update("Log"));
            Assert.Equal("delete from [Log] where ", gen.Delete("Log"));
            log.PrimaryKeyColumns.Add("Line");
            // With Line as the primary key, the delete condition gets placeholder {0}.
            Assert.Equal("delete from [Log] where [Line]={0}", gen.Delete("Log"));
        }

        // SqlGenerator's completion entries are WPF types, which Mono does not load: its schema
        // queries and the database info grid's are run here as it runs them.
        [Fact]
        public void SchemaQueriesOfTheBrowserReadTheDatabase()
        {
            var db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(sdf));
            // Orders is the only table information_schema.tables lists.
            Assert.Equal(new[] { "Orders" }, db.QueryColumn("select table_name from information_schema.tables"));

            var columns = db.QueryMatrix("select COLUMN_NAME, DATA_TYPE, COLUMN_DEFAULT, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, IS_NULLABLE, AUTOINC_SEED from information_schema.columns where TABLE_NAME='Orders' order by ORDINAL_POSITION");
            Assert.Equal(new[] { "Id", "Customer", "Total", "Placed" }, columns.Select(c => c["COLUMN_NAME"]));
            // Only the identity column has an autoincrement seed. The others give empty strings,
            // since QueryMatrix turns nulls into them.
            Assert.NotEqual("", columns[0]["AUTOINC_SEED"]);
            Assert.Equal(new[] { "", "", "" }, columns.Skip(1).Select(c => c["AUTOINC_SEED"]));
            Assert.Equal(new[] { "nvarchar", "40", "NO" }, new[] { columns[1]["DATA_TYPE"], columns[1]["CHARACTER_MAXIMUM_LENGTH"], columns[1]["IS_NULLABLE"] });
            // Total shows its default and that it is nullable. Placed, a datetime, has an empty
            // numeric precision.
            Assert.Equal(new[] { "money", "0", "YES" }, new[] { columns[2]["DATA_TYPE"], columns[2]["COLUMN_DEFAULT"], columns[2]["IS_NULLABLE"] });
            Assert.NotEqual("", columns[2]["NUMERIC_PRECISION"]);
            Assert.Equal("", columns[3]["NUMERIC_PRECISION"]);

            // Index rows with PRIMARY_KEY=1 give the key columns in order; rows with PRIMARY_KEY=0
            // give the other indexes.
            Assert.Equal(new[] { "Id" }, db.QueryColumn("select COLUMN_NAME from information_schema.indexes where TABLE_NAME='Orders' and PRIMARY_KEY=1 order by ORDINAL_POSITION"));
            Assert.Equal(new[] { "UX_Customer" }, db.QueryColumn("select distinct INDEX_NAME from information_schema.indexes where TABLE_NAME='Orders' and PRIMARY_KEY=0"));
            // The UNIQUE bit comes back as the string True.
            Assert.Equal("True", db.QueryElement("select [UNIQUE] from information_schema.indexes where TABLE_NAME='Orders' and INDEX_NAME='UX_Customer' and ORDINAL_POSITION=1"));
            Assert.Equal(4, db.QueryMatrix("select table_name, column_name, data_type, column_default, character_maximum_length, is_nullable from information_schema.columns order by table_name, ordinal_position").Count);
            Assert.Equal("Ann", db.QueryMatrix("select top(10) [Id], [Customer], [Total], [Placed] from [Orders]").Single()["Customer"]);
            db.Disconnect();
        }
    }
}
