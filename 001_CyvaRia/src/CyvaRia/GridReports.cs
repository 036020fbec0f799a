/*
 * Prints a DataView as a table inside the base report. The constructor hands MakeDocument to
 * Reports through MakeDocImpl, so the table comes after the title and text above and before the
 * text below. MakeDocument chooses the grid columns to print and sizes each one from the grid's
 * pixel widths or from PrintPercentWidths. It also names and aligns each column, and hooks a
 * summary row when SummaryRowH is set.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing.Printing;

namespace CyvaRia
{
  public class GridReports: Reports
  {
    public bool PrintAutoSize = false;
    private int[] showColumns;
    /// <summary>
    /// Setting either list clears the other; both hold grid column indexes.
    /// </summary>
    public int[] ShowColumns
    {
      get { return showColumns; }
      set { showColumns = value; hideColumns = null; }
    }
    private int[] hideColumns;
    public int[] HideColumns
    {
      get { return hideColumns; }
      set { hideColumns = value; showColumns = null;  }
    }
    /// <summary>
    /// Percentages of the printable width, indexed by grid column.
    /// </summary>
    public int[] PrintPercentWidths = null;
    public string[] ColumnNames = null;
    public bool AllowMultiPageWidth = false;

    // The data must be defined with delegate SummaryRowH to
    // be able to print the summary
    public delegate string SummaryRowHandler(string columnName, DataView dataView);
    public SummaryRowHandler SummaryRowH = null;
    /// <summary>
    /// Attached to each printed column; the handler's string for that field and view becomes the
    /// summary cell.
    /// </summary>
    protected void FormatSummaryRow(object sender, ReportPrinting.FormatSummaryRowEventArgs e)
    {
      if (SummaryRowH == null) return;
      e.StringValue = SummaryRowH(e.Field, dataView);
    }
    
    protected DataView dataView;
    protected DataGridViewColumnCollection columns;

    public GridReports(DataView dataView, DataGridViewColumnCollection columns, string[] columnNames)
    {
      this.dataView = dataView;
      this.columns = columns;
      this.ColumnNames = columnNames;
      base.MakeDocImpl = new MakeDocumentImplementation(this.MakeDocument);
    }
    
    /// <summary>
    /// The style settings below change ReportPrinting's shared static styles, which CustomReport
    /// resets with ResetStyles before each build.
    /// </summary>
    public void MakeDocument(ReportPrinting.ReportDocument reportDocument,
      ReportPrinting.ReportBuilder reportBuilder)
    {
      // Customize table look
      ReportPrinting.TextStyle.TableHeader.MarginNear = 0;
      ReportPrinting.TextStyle.TableHeader.MarginFar = 0;
      ReportPrinting.TextStyle.TableHeader.MarginTop = 0;
      ReportPrinting.TextStyle.TableHeader.MarginBottom = 0;
      ReportPrinting.TextStyle.TableRow.MarginNear = 0;
      ReportPrinting.TextStyle.TableRow.MarginFar = 0;
      ReportPrinting.TextStyle.TableRow.MarginTop = 0;
      ReportPrinting.TextStyle.TableHeader.StringAlignment =
        System.Drawing.StringAlignment.Center;
      ReportPrinting.TextStyle.TableHeader.VerticalAlignment = ReportPrinting.VerticalAlignment.Center;

      reportBuilder.DefaultTablePen = reportDocument.ThinPen;
      reportBuilder.AddTable(dataView, true);
      if (SummaryRowH != null) reportBuilder.Table.ShowSummaryRow = true;
      reportBuilder.Table.AllowMultiPageWidth = AllowMultiPageWidth;
      reportBuilder.CurrentSection.HorizontalAlignment = ReportPrinting.HorizontalAlignment.Center;
      reportBuilder.CurrentSection.VerticalAlignment = ReportPrinting.VerticalAlignment.Center;
      ReportPrinting.HorizontalAlignment hAlign;
      // Compute columns with
      if (showColumns == null && hideColumns == null)
      {
        // The chosen list is stored in showColumns, so later builds reuse it.
        showColumns = new int[columns.Count];
        for (int i = 0; i < columns.Count; ++i)
          showColumns[i] = i;
      }
      else if (showColumns == null && hideColumns != null)
      {
        // hideColumns must be ascending, unique and in range, since j advances only on a match.
        // E.g. with 5 columns and hide {1,3}, showColumns becomes {0,2,4}.
        showColumns = new int[columns.Count - hideColumns.Length];
        int j = 0;
        for (int i = 0; i < columns.Count; ++i)
          if (hideColumns.Length > j && hideColumns[j] == i)
            ++j;
          else
            showColumns[i - j] = i;
      }

      int totalWidth = 0;
      for (int i = 0; i < showColumns.Length; ++i)
        totalWidth += columns[showColumns[i]].Width;
      // The page bounds width divided by 120 is the width all printed columns share.
      double pageWidth = reportDocument.DefaultPageSettings.Bounds.Width / 120.0;
      double colWidth = 1;
      string colName = "";
      for (int i = 0; i < showColumns.Length; ++i)
      {
        // Grid columns and table columns are indexed alike here, so the two must line up.
        DataColumn dataColumn = dataView.Table.Columns[showColumns[i]];
        if (ColumnNames != null && showColumns[i] < ColumnNames.Length &&
          ColumnNames[showColumns[i]] != "")
          colName = ColumnNames[showColumns[i]];
        else
          colName = dataColumn.ColumnName.Substring(0,1).ToUpper() +
            dataColumn.ColumnName.Substring(1);
        // With PrintAutoSize set, colWidth keeps its starting value of 1, and PrintAutoSize is
        // passed to AddColumn instead.
        if (!PrintAutoSize)
        {
          // E.g. pixel widths of 100 and 300 with a pageWidth of 8 print as 2 and 6; a percent
          // entry of 25 gives 2.
          if (PrintPercentWidths == null || showColumns[i] >= PrintPercentWidths.Length)
            colWidth = columns[showColumns[i]].Width * pageWidth / totalWidth;
          else
            colWidth = PrintPercentWidths[showColumns[i]] * pageWidth / 100;
        }
        // Text is aligned left, dates are centred, and everything else is aligned right.
        if (dataColumn.DataType == typeof(string))
          hAlign = ReportPrinting.HorizontalAlignment.Left;
        else if (dataColumn.DataType == typeof(DateTime))
          hAlign = ReportPrinting.HorizontalAlignment.Center;
        else
          hAlign = ReportPrinting.HorizontalAlignment.Right;
        reportBuilder.AddColumn(dataColumn.ColumnName, colName,
          (float)colWidth, this.PrintAutoSize, this.PrintAutoSize, hAlign);
        if (SummaryRowH != null)
          reportBuilder.CurrentColumn.FormatSummaryRow += FormatSummaryRow;
      }
    }
  }
}
