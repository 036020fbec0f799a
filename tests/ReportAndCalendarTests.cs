/*
 * Tests the printed report of a SqlGrid and a DataGridView calendar column, using an Items table
 * with a money column and a datetime column. Printing goes to a preview controller, so pages are
 * counted in memory. A timer answers modal dialogs so the test does not wait for input.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using CyvaRia;
using Xunit;

namespace Tests
{
    public class ReportAndCalendarTests : GridFixture
    {
        public ReportAndCalendarTests() : base(
            "create table Items (Id int identity primary key, Name nvarchar(50), Price money, Made datetime)",
            "insert into Items (Name, Price, Made) values ('Pen', 1.5, '2020-01-02 00:00:00')",
            "insert into Items (Name, Price, Made) values ('Ink', 2.25, '2021-03-04 00:00:00')")
        {
        }

        /// <summary>The grid's report, printed to page images instead of a printer.</summary>
        class PreviewReport : GridReports
        {
            /// <summary>
            /// Takes the grid's bound DataView and columns. PrinterSetup is called with false
            /// before the document's print controller is replaced by a preview one.
            /// </summary>
            public PreviewReport(SqlGrid grid) : base((DataView)grid.DataSource, grid.Columns, null)
            {
                PrinterSetup(false);
                reportDocument.PrintController = new PreviewPrintController();
            }

            /// <summary>
            /// Counts the page images the preview controller collected during Print.
            /// </summary>
            public int Pages { get { return ((PreviewPrintController)reportDocument.PrintController).GetPreviewPageInfo().Length; } }
        }

        [Fact]
        public void PrintsTheShownColumnsWithTheSummaryRow()
        {
            grid.Init(conn, "select Id, Name, Price, Made from Items");
            grid.Fill();
            // Hiding columns 0 and 3 leaves Name and Price, which ShowColumns reports as indexes 1
            // and 2.
            var report = new PreviewReport(grid) { PrintTitle = "Items", HideColumns = new[] { 0, 3 } };
            var asked = new List<string>();
            string total = null;
            // The summary callback is asked once for each shown column. Only Price gets a value,
            // 1.5 + 2.25 = 3.75; the other column gets an empty string.
            report.SummaryRowH = (column, view) =>
            {
                asked.Add(column);
                return column == "Price" ? total = view.Table.Compute("sum(Price)", "").ToString() : "";
            };

            report.Print(true);

            Assert.Equal(1, report.Pages);
            Assert.Equal(new[] { "Name", "Price" }, asked);
            Assert.Equal(3.75m, decimal.Parse(total));
            Assert.Equal(new[] { 1, 2 }, report.ShowColumns);
        }

        [Fact]
        public void PageSetupBeforeAnyPrintShowsItsDialog()
        {
            grid.Init(conn, "select Name from Items");
            grid.Fill();
            // Every 200 ms the timer sets OK on each open modal form. This closes the page setup
            // dialog so PageSetup can return true.
            using (var answer = new Timer { Interval = 200 })
            {
                answer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                        dialog.DialogResult = DialogResult.OK;
                };
                answer.Start();
                Assert.True(grid.Report.PageSetup());
            }
        }

        // A date edited as a user does: the picker under .NET, Mono's own text box in its place.
        [Fact]
        public void CalendarCellTakesADateEditedInTheGrid()
        {
            var calendarGrid = new DataGridView();
            form.Controls.Add(calendarGrid);
            // CalendarFormat is static, so the finally block puts back SHORT_DATE for other tests.
            DataGridViewCalendarColumn.CalendarFormat = DataGridViewCalendarColumn.DateFormat.LONG_DATE;
            try
            {
                var column = new DataGridViewCalendarColumn();
                calendarGrid.Columns.Add(column);
                calendarGrid.Rows.Add(new DateTime(2021, 3, 4));
                Assert.Equal(new DateTime(2021, 3, 4).ToLongDateString(), calendarGrid[0, 0].FormattedValue);
                Assert.Equal(DateTimePickerFormat.Long, new DataGridViewCalendarEditingControl().Format);

                calendarGrid.CurrentCell = calendarGrid[0, 0];
                Assert.True(calendarGrid.BeginEdit(true));
                var picker = calendarGrid.EditingControl as DataGridViewCalendarEditingControl;
                // When the editing control is not the calendar picker, the new date is typed as
                // long-date text instead.
                if (picker != null)
                {
                    Assert.Equal(new DateTime(2021, 3, 4), picker.Value);
                    picker.Value = new DateTime(2022, 5, 6);
                }
                else
                    calendarGrid.EditingControl.Text = new DateTime(2022, 5, 6).ToLongDateString();
                Assert.True(calendarGrid.EndEdit());
                Assert.Equal(new DateTime(2022, 5, 6), calendarGrid[0, 0].Value);

                // The column accepts only calendar cells as its template; a text cell is refused
                // with InvalidCastException.
                Assert.Throws<InvalidCastException>(() => column.CellTemplate = new DataGridViewTextBoxCell());
            }
            finally
            {
                DataGridViewCalendarColumn.CalendarFormat = DataGridViewCalendarColumn.DateFormat.SHORT_DATE;
            }
        }
    }
}
