using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Windows.Forms;
using CyvaRia;

// WinForms under Mono is run from one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A SqlGridSqlSCe on a form, over a new stand-in database that the statements make.</summary>
    public abstract class GridFixture : IDisposable
    {
        protected readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sdf");
        protected readonly SqlCeConnection conn;
        // A failed update is thrown to the test, not shown in a box.
        protected readonly SqlGridSqlSCe grid = new SqlGridSqlSCe { HideUpdateExpetion = true, RethrowException = true };
        protected readonly Form form = new Form();

        protected GridFixture(params string[] statements)
        {
            conn = NewDb(path, statements);
            form.Controls.Add(grid);
            form.CreateControl();
        }

        public void Dispose()
        {
            form.Dispose();
            conn.Dispose();
            File.Delete(path);
        }

        /// <summary>Creates a stand-in database, runs the statements and gives it open.</summary>
        internal static SqlCeConnection NewDb(string path, params string[] statements)
        {
            new SqlCeEngine("Data Source=" + path).CreateDatabase();
            var conn = new SqlCeConnection("Data Source=" + path);
            conn.Open();
            foreach (string sql in statements)
                using (var cmd = new SqlCeCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            return conn;
        }
    }
}
