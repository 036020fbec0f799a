/*
 * Tests SqlGridSqlSCe on a form over a three-row People table. It covers loading with Init and
 * Fill, writing edits back through the update commands, and keeping filter and order across
 * Refill. Init comes before Fill in every test. DoUpdate writes only after SetAutoUpdate or
 * SetUpdate has given it commands and throws otherwise.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyvaRia;
using Xunit;

namespace Tests
{
    public class SqlGridTests : GridFixture
    {
        public SqlGridTests() : base(
            "create table People (Id int identity primary key, Name nvarchar(50), Age int, Born datetime)",
            "insert into People (Name, Age, Born) values ('Ann', 30, '1994-05-06 00:00:00')",
            "insert into People (Name, Age, Born) values ('Bob', 40, '1984-01-02 00:00:00')",
            "insert into People (Name, Age, Born) values ('Cid', 20, '2004-03-04 00:00:00')")
        {
        }

        /// <summary>
        /// Reads one value through the fixture's open connection, outside the grid, to see what the
        /// database holds.
        /// </summary>
        object Scalar(string sql)
        {
            using (var cmd = new SqlCeCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        [Fact]
        public void EditsInsertsAndDeletesAreWrittenBack()
        {
            grid.Init(conn, "select Id, Name, Age, Born from People order by Id");
            grid.SetAutoUpdate();
            grid.Fill();
            // Rows counts the empty new-row line at the end, hence the minus one.
            Assert.Equal(3, grid.Rows.Count - 1);
            Assert.Equal(typeof(DateTime), grid.Columns["Born"].ValueType);
            Assert.False(grid.IsModified);
            // The new row, last, has no values.
            grid.ColorizeOnValueChange(Color.Yellow, 1);
            // The indexer takes column first: column 1 is Name, row 2 is the third person.
            Assert.Equal(Color.Yellow, grid[1, 2].Style.BackColor);

            DataView view = (DataView)grid.DataSource;
            view[0]["Name"] = "Anna";
            view[0].EndEdit();
            // One edit, one delete and one insert, so DoUpdate has to apply all three kinds of
            // change.
            view[2].Delete();
            DataRowView added = view.AddNew();
            added["Name"] = "Dan";
            added["Age"] = 50;
            added["Born"] = new DateTime(1974, 7, 8);
            added.EndEdit();
            Assert.True(grid.IsModified);

            // After DoUpdate nothing is pending, and the database holds the edit, the delete and
            // the new row.
            grid.DoUpdate();
            Assert.False(grid.IsModified);
            Assert.Equal("Anna", Scalar("select Name from People where Id = 1"));
            Assert.Equal(0L, Scalar("select count(*) from People where Name = 'Cid'"));
            Assert.Equal(50L, Scalar("select Age from People where Name = 'Dan'"));

            // Refill reloads from the database, so the new row comes back in Id order after Bob.
            grid.Refill();
            view = (DataView)grid.DataSource;
            Assert.Equal(new object[] { "Anna", "Bob", "Dan" }, new[] { view[0]["Name"], view[1]["Name"], view[2]["Name"] });
            Assert.Equal(new DateTime(1974, 7, 8), view[2]["Born"]);
        }

        [Fact]
        public void FilterAndOrderAreKeptOverARefill()
        {
            grid.Init(conn, "select Name, Age from People");
            // Filter and Order are set before Fill. Age > 25 keeps Ann and Bob, and Age desc puts
            // Bob first.
            grid.Filter = "Age > 25";
            grid.Order = "Age desc";
            grid.Sortable = false;
            grid.Fill();
            // Without an update command the grid is read-only and shows no new row, so Rows.Count
            // is 2. Setting Sortable to false makes every column not sortable.
            grid.Refill();
            Assert.Equal(2, grid.Rows.Count);
            Assert.Equal("Bob", grid[0, 0].Value);
            Assert.Equal("Ann", grid[0, 1].Value);
            Assert.True(grid.ReadOnly);
            Assert.False(grid.AllowUserToAddRows);
            Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.Equal(DataGridViewColumnSortMode.NotSortable, c.SortMode));
        }

        [Fact]
        public void DoUpdateWithNoCommandThrows()
        {
            grid.Init(conn, "select Name from People");
            grid.Fill();
            // Neither SetUpdate nor SetAutoUpdate was called, so DoUpdate has no command to run
            // and throws.
            Assert.True(grid.IsReadOnly);
            Assert.Throws<Exception>(() => grid.DoUpdate());
        }

        [Fact]
        public void SetUpdateWithParametersWritesBackAndTellsTheGridState()
        {
            // The @age parameter limits the rows to Ann and Bob.
            grid.Init(conn, "select Id, Name from People where Age > @age order by Id", new SqlCeParameter { ParameterName = "@age", Value = 25 });
            // Only an update command is given, so rows can be edited but no new row is offered.
            // @id reads the Original version of Id, so the where clause matches the row as it was
            // loaded.
            grid.SetUpdate("update People set Name = @name where Id = @id",
                new SqlCeParameter { ParameterName = "@name", SourceColumn = "Name" },
                new SqlCeParameter { ParameterName = "@id", SourceColumn = "Id", SourceVersion = DataRowVersion.Original });
            grid.Fill();
            Assert.Equal(2, grid.Rows.Count);
            Assert.False(grid.ReadOnly);
            Assert.False(grid.AllowUserToAddRows);

            ((DataView)grid.DataSource)[1]["Name"] = "Robert";
            // GetGridState reports which kinds of change are pending; here only an update.
            SqlGrid.GridState state = grid.GetGridState();
            Assert.True(state.update);
            Assert.False(state.insert || state.delete);

            grid.DoUpdate();
            Assert.Equal("Robert", Scalar("select Name from People where Id = 2"));
        }
    }
}
