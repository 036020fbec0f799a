/*
 * Exercises DbOperationsSqlSCe against a new database file that each test builds with a two-row
 * Items table. Each test makes its own connection from BuildConnectionString, calls the query
 * helpers or the static file tools, and disconnects before Dispose deletes the file. The default
 * flags for hiding and rethrowing exceptions are static and shared by every instance, so Dispose
 * puts both back to false. This keeps one test's settings out of the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyvaRia;
using Xunit;

namespace Tests
{
    public class DbOperationsTests : IDisposable
    {
        /// <summary>
        /// A random name in the temp folder gives every test instance its own file, so no two tests
        /// open the same database.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sdf");

        public DbOperationsTests()
        {
            // NewDb gives its connection back open, and it is disposed at once. That leaves the
            // file to the connections the tests make themselves.
            GridFixture.NewDb(path,
                "create table Items (Id int identity primary key, Name nvarchar(20), Note nvarchar(20), Done bit)",
                "insert into Items (Name, Note, Done) values ('Pen', null, 1)",
                "insert into Items (Name, Note, Done) values ('Ink', 'blue', 0)").Dispose();
        }

        public void Dispose()
        {
            // These defaults are static and outlive the test instance.
            // AFailingStatementIsRethrownOrGivesAnEmptyResult sets both to true, and without this
            // reset later tests would run with them still set.
            DbOperations.DefaultHideException = false;
            DbOperations.DefaultRethrowException = false;
            File.Delete(path);
        }

        [Fact]
        public void QueriesAndExecutesOnTheDatabase()
        {
            var db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path));
            Assert.True(db.IsConnected);

            // QueryMatrix gives one dictionary per row, keyed by column name. The null Note of
            // 'Pen' comes back as an empty string rather than null.
            List<Dictionary<string, string>> rows = db.QueryMatrix("select Name, Note from Items order by Id");
            Assert.Equal(2, rows.Count);
            Assert.Equal("Pen", rows[0]["Name"]);
            Assert.Equal("", rows[0]["Note"]);
            Assert.Equal(new[] { "Ink", "Pen" }, db.QueryColumn("select Name from Items order by Name"));
            // The generic QueryColumn converts each value to int, where the plain one gives
            // strings.
            Assert.Equal(new[] { 1, 2 }, db.QueryColumn<int>("select Id from Items order by Id"));
            Assert.Equal("blue", db.QueryElement("select Note from Items where Name = 'Ink'"));
            // Execute gives the number of affected rows: the update touches both rows, so 2.
            Assert.Equal(2, db.Execute("update Items set Note = 'x'"));
            Assert.Equal(new[] { "x", "x" }, db.Query("select Note from Items").Select(r => r["Note"]));

            // Reconnect reopens the same object after Disconnect, so queries work again without
            // making a new instance.
            db.Disconnect();
            Assert.False(db.IsConnected);
            db.Reconnect();
            Assert.Equal("2", db.QueryElement("select count(*) from Items"));
            db.Disconnect();
        }

        [Fact]
        public void DatabaseToolsKeepTheDataAndTellTheVersion()
        {
            string made = path + ".new";
            try
            {
                // CreateDB makes a new file at the requested version, and GetVersion then reads
                // that version back from the file itself.
                Assert.True(DbOperationsSqlSCe.CreateDB(DbOperationsSqlSCe.BuildConnectionString(made), "4.0"));
                Assert.Equal("4.0", DbOperationsSqlSCe.GetVersion(made));
            }
            finally
            {
                File.Delete(made);
            }

            string cs = DbOperationsSqlSCe.BuildConnectionString(path);
            Assert.True(DbOperationsSqlSCe.CompactDB(cs));
            Assert.True(DbOperationsSqlSCe.RepairDB(cs));
            byte[] bytes = File.ReadAllBytes(path);
            // Overwrites the four bytes at offset 16, where GetVersion reads the signature, with
            // the value the signature test maps to 3.5. This gives UpgradeDB an older file to
            // convert.
            BitConverter.GetBytes(0x00357b9d).CopyTo(bytes, 16);
            File.WriteAllBytes(path, bytes);
            Assert.Equal("3.5", DbOperationsSqlSCe.GetVersion(path));
            // The row count that follows checks that the upgrade kept the data.
            Assert.True(DbOperationsSqlSCe.UpgradeDB(cs, "4.0"));
            Assert.Equal("4.0", DbOperationsSqlSCe.GetVersion(path));

            var db = new DbOperationsSqlSCe(cs);
            Assert.Equal("2", db.QueryElement("select count(*) from Items"));
            db.Disconnect();
        }

        [Fact]
        public void AFailingStatementIsRethrownOrGivesAnEmptyResult()
        {
            // With both flags true, Execute on a missing table throws to the caller.
            DbOperations.DefaultHideException = true;
            DbOperations.DefaultRethrowException = true;
            var db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path));
            Assert.ThrowsAny<Exception>(() => db.Execute("delete from Nothing"));
            db.Disconnect();

            // With rethrow off and hiding still on, each helper takes the error and gives an empty
            // result instead: an empty list, an empty string, or 0 rows.
            DbOperations.DefaultRethrowException = false;
            db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path));
            Assert.Empty(db.QueryMatrix("select * from Nothing"));
            Assert.Empty(db.QueryColumn("select * from Nothing"));
            Assert.Equal("", db.QueryElement("select * from Nothing"));
            Assert.Equal(0, db.Execute("delete from Nothing"));
            db.Disconnect();
        }

        // As Tools > Set password does it, on the file that the window has open; the window then closes.
        [Fact]
        public void APasswordSetByCompactingIsAskedFor()
        {
            // This connection stays open while the file is compacted into a copy.
            var window = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path));
            Assert.Equal("2", window.QueryElement("select count(*) from Items"));
            string temp = Path.GetTempFileName();
            // The two-argument CompactDB writes the compacted copy to the second connection
            // string, here with a password. The semicolon in the password checks that
            // BuildConnectionString keeps it whole.
            Assert.True(DbOperationsSqlSCe.CompactDB(DbOperationsSqlSCe.BuildConnectionString(path),
                DbOperationsSqlSCe.BuildConnectionString(temp, "s;cret")));
            // The original is replaced by the protected copy before the old connection is closed.
            File.Delete(path);
            File.Move(temp, path);
            window.Disconnect();

            // Opening without the password already fails in the constructor, so construction
            // connects at once.
            var e = Assert.ThrowsAny<Exception>(() => new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path)));
            Assert.StartsWith("The specified password does not match the database password", e.Message);
            var db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path, "s;cret"));
            Assert.Equal("2", db.QueryElement("select count(*) from Items"));
            db.Disconnect();
        }

        [Fact]
        public void GetVersionReadsTheFileSignature()
        {
            string file = path + ".sig";
            try
            {
                // Each known signature is written at offset 16 in the machine's byte order,
                // followed by padding, and must map back to its version string.
                foreach (var known in new Dictionary<int, string> { { 0x73616261, "2.0" }, { 0x002dd714, "3.0" }, { 0x00357b9d, "3.5" }, { 0x003d0900, "4.0" } })
                {
                    File.WriteAllBytes(file, new byte[16].Concat(BitConverter.GetBytes(known.Key)).Concat(new byte[8]).ToArray());
                    Assert.Equal(known.Value, DbOperationsSqlSCe.GetVersion(file));
                }
                // 18 bytes cannot hold a 4-byte signature at offset 16. A short file, an unknown
                // signature and a missing file all give null rather than throwing.
                File.WriteAllBytes(file, new byte[18]);
                Assert.Null(DbOperationsSqlSCe.GetVersion(file));
                File.WriteAllBytes(file, new byte[16].Concat(BitConverter.GetBytes(0x12345678)).ToArray());
                Assert.Null(DbOperationsSqlSCe.GetVersion(file));
                Assert.Null(DbOperationsSqlSCe.GetVersion(file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
