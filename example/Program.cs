/*
 * Opens a SQL Server Compact file, either the first argument or CyvaRiaExample.sdf in the temp
 * folder, and creates it with a two-row People table when it is missing. It then edits that table
 * in a SqlGridSqlSCe with Save and Print preview buttons. The grid is set up in the form's Load
 * handler, and the one connection stays open until Application.Run returns.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Windows.Forms;
using CyvaRia;

namespace Example
{
    /// <summary>
    /// Shows a small SQL Server Compact database in a SqlGridSqlSCe: edits are saved with Save,
    /// and Print preview shows the grid's report. The database is made on the first start.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "CyvaRiaExample.sdf");
            string connectionString = "Data Source=" + path;
            // An existing file must already hold the People table, since Create runs only for a
            // missing one.
            if (!File.Exists(path))
                Create(connectionString);
            var connection = new SqlCeConnection(connectionString);
            connection.Open();

            var grid = new SqlGridSqlSCe { Dock = DockStyle.Fill };
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom };
            var preview = new Button { Text = "Print preview", Dock = DockStyle.Bottom };
            var form = new Form { Text = "CyvaRia example", Width = 640, Height = 360 };
            // The Fill control comes first because docking works from the last control back: Print
            // preview takes the bottom edge, Save sits above it, and the grid fills what is left.
            form.Controls.AddRange(new Control[] { grid, save, preview });

            form.Load += delegate
            {
                grid.Init(connection, "select Id, Name, Age, Born from People");
                grid.SetAutoUpdate();
                grid.Fill();
                // The date column is edited with a date picker.
                int born = grid.Columns["Born"].Index;
                grid.Columns.RemoveAt(born);
                grid.Columns.Insert(born, new DataGridViewCalendarColumn { Name = "Born", DataPropertyName = "Born", HeaderText = "Born" });
                grid.SetPercentColumnWidths(0.1f, 0.4f, 0.15f, 0.3f);
                grid.Report.PrintTitle = "People";
                // Only Age gets a summary, which is the mean over every row of the table: with Ann
                // 30 and Bob 40 it reads "avg 35". Every other column gets "".
                grid.Report.SummaryRowH = (column, view) => column == "Age" ? "avg " + view.Table.Compute("avg(Age)", "") : "";
            };
            save.Click += delegate { grid.DoUpdate(); };
            preview.Click += delegate { grid.Report.PrintPreview(); };

            Application.Run(form);
            connection.Close();
        }

        static void Create(string connectionString)
        {
            DbOperationsSqlSCe.CreateDB(connectionString, "4.0");
            var db = new DbOperationsSqlSCe(connectionString);
            db.Execute("create table People (Id int identity primary key, Name nvarchar(50), Age int, Born datetime)");
            db.Execute("insert into People (Name, Age, Born) values ('Ann', 30, '1994-05-06 00:00:00')");
            db.Execute("insert into People (Name, Age, Born) values ('Bob', 40, '1984-01-02 00:00:00')");
            db.Disconnect();
        }
    }
}
