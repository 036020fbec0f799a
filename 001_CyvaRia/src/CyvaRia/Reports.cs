/*
 * Wraps a ReportPrinting ReportDocument with Windows Forms printer, page setup, preview and font
 * dialogs. The document is created lazily by PrinterSetup(false), which Landscape, PageSetup,
 * Print and PrintPreview call while it is still null. printerSettings keeps the chosen printer and
 * is copied onto the document before output. Each print or preview installs a new CustomReport as
 * ReportMaker. Its MakeDocument lays out the header, title, text above, the MakeDocImpl content,
 * text below and footer, in that order.
 */
using System;
using ReportPrinting;
using System.Windows.Forms;
using System.Drawing;

namespace CyvaRia
{
	public class Reports
	{
    protected ReportDocument reportDocument = null;
    protected System.Drawing.Printing.PrinterSettings printerSettings = null;

    public string PrintTitle = "";
    public string PrintHeader = "";
    public string PrintTextAbove = "";
    public string PrintTextBelow = "";
    public bool AddFooter = true;
    protected bool landscape = false;
    public Font PrintFont = null;
    public Brush HeaderBack = Brushes.White;
    public Brush HeaderFront = Brushes.Black;
    public bool ResizePreview = false;

    public Reports()
    {
    }

    /// <summary>
    /// Setting it creates the document if needed and applies the orientation at once; Print and
    /// PrintPreview apply it again.
    /// </summary>
    public bool Landscape
    {
      get { return landscape; }
      set
      {
        landscape = value;
        if (reportDocument == null)   PrinterSetup(false);
        reportDocument.DefaultPageSettings.Landscape = landscape;
        if (printerSettings != null)  reportDocument.PrinterSettings = printerSettings;
      }
    }

    public bool PrinterSetup()
    {
      return PrinterSetup(true);
    }

    /// <summary>
    /// Without the dialog it only makes sure the document and printerSettings exist, and it returns
    /// true. With the dialog, OK stores the chosen printer in printerSettings and returns true,
    /// while cancel returns false and keeps the old settings.
    /// </summary>
    public bool PrinterSetup(bool withDialog)
    {
      PrintDialog printDialog = new PrintDialog();

      printDialog.AllowSelection = false;
      printDialog.AllowSomePages = true;
      if (reportDocument == null)   reportDocument = new ReportDocument();
      printDialog.Document = reportDocument;
      if (printerSettings != null)  printDialog.PrinterSettings = printerSettings;
      else                          printerSettings = new System.Drawing.Printing.PrinterSettings();
      if (withDialog)
      {
        DialogResult result = printDialog.ShowDialog();
        if (result == DialogResult.OK)
        {
          // get new printer settings
          printerSettings = printDialog.PrinterSettings;
          return true;
        }
        else 
          return false;
      }
      else
        return true;
    }

    /// <summary>
    /// Setting Document gives the dialog the document's page settings, and the stored orientation
    /// is then written into them so the dialog opens showing it. Returns whether OK was pressed.
    /// </summary>
    public bool PageSetup()
    {
      if (reportDocument == null)   PrinterSetup(false);
      PageSetupDialog dialog = new PageSetupDialog();
      dialog.Document = reportDocument;
      dialog.PageSettings.Landscape = landscape;
      if (dialog.ShowDialog() == DialogResult.OK)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Print() goes through page setup, while PrintPreview() skips it.
    /// </summary>
    public void Print()
    {
      Print(false);
    }

    public delegate void MakeDocumentImplementation(ReportDocument reportDocument,
      ReportBuilder reportBuilder);
    public MakeDocumentImplementation MakeDocImpl = null;

    public delegate void QueryPageSettingsDelegate(System.Drawing.Printing.QueryPageSettingsEventArgs e);
    /// <summary>
    /// Called through QueryPageSettings before each page, letting a caller adjust the settings page
    /// by page.
    /// </summary>
    public QueryPageSettingsDelegate queryPageSettings = null;

    private void QueryPageSettings(object sender, System.Drawing.Printing.QueryPageSettingsEventArgs e)
    {
      if (queryPageSettings != null) queryPageSettings(e);
    }

    public void Print(bool quickPrint)
    {
      if (reportDocument == null)   PrinterSetup(false);
      // Removed before it is added, so repeated prints register QueryPageSettings only once.
      reportDocument.QueryPageSettings -= new System.Drawing.Printing.QueryPageSettingsEventHandler(QueryPageSettings);
      reportDocument.QueryPageSettings += new System.Drawing.Printing.QueryPageSettingsEventHandler(QueryPageSettings);
      // A new CustomReport per print reads this object's fields as they are at print time.
      CustomReport report = new CustomReport(this);
      reportDocument.ReportMaker = report;
      reportDocument.DefaultPageSettings.Landscape = landscape;
      if (!quickPrint)
        if (!PageSetup())   return;
      if(printerSettings!=null)   reportDocument.PrinterSettings = printerSettings;
      reportDocument.Print();
    }

    public bool PrintPreview()
    {
      return PrintPreview(true);
    }

    public bool PrintPreview(bool quickPrint)
    {
      if (reportDocument == null)   PrinterSetup(false);
      reportDocument.QueryPageSettings -= new System.Drawing.Printing.QueryPageSettingsEventHandler(QueryPageSettings);
      reportDocument.QueryPageSettings += new System.Drawing.Printing.QueryPageSettingsEventHandler(QueryPageSettings);
      CustomReport report = new CustomReport(this);
      reportDocument.ReportMaker = report;
      reportDocument.DefaultPageSettings.Landscape = landscape;
      if (!quickPrint)
        if (!PageSetup())   return false;
      if (printerSettings != null)   reportDocument.PrinterSettings = printerSettings;
      PrintPreviewDialog dialog = new PrintPreviewDialog();
      // E.g. a working area of 1920 by 1040 gives a 1440 by 936 dialog; a Zoom of 1 shows the
      // pages at full size.
      if (ResizePreview)
      {
        dialog.Width = SystemInformation.WorkingArea.Width * 3 / 4;
        dialog.Height = SystemInformation.WorkingArea.Height * 9 / 10;
        foreach (Control control in dialog.Controls)
          if (control is PrintPreviewControl)
            ((PrintPreviewControl)control).Zoom = 1;
            
      }
      dialog.Document = reportDocument;
      dialog.ShowDialog();
      // The dialog is modal, so it is disposed once the user closes it. The method returns false
      // only when page setup is cancelled.
      dialog.Dispose();
      return true;
    }

    /// <summary>
    /// On cancel, PrintFont keeps its previous value, which may be null.
    /// </summary>
    public Font SetFont()
    {
      FontDialog fontDialog = new FontDialog();
      if (PrintFont != null) fontDialog.Font = PrintFont;
      if (fontDialog.ShowDialog() == DialogResult.OK)
        PrintFont = fontDialog.Font;
      return PrintFont;
    }

    // Defines custom report
    public class CustomReport: IReportMaker
    {
      private Reports reports;
      public CustomReport(Reports reports) { this.reports = reports; }

      /// <summary>
      /// Rebuilds the styles and layout from the owner's current fields on every call. The margins
      /// are left, right, top and bottom in hundredths of an inch, so 0.9 inch on the left and 0.3
      /// inch elsewhere.
      /// </summary>
      public void MakeDocument(ReportDocument reportDocument)
      {
        // Undoes style changes from earlier builds, including the table styles GridReports sets,
        // before this build applies its own.
        TextStyle.ResetStyles();
        if (reports.PrintFont != null)
        {
          TextStyle.Normal.FontFamily = reports.PrintFont.FontFamily;
          TextStyle.Normal.Size = reports.PrintFont.Size;
        }
        TextStyle.TableHeader.BackgroundBrush = reports.HeaderBack;
        TextStyle.TableHeader.Brush = reports.HeaderFront;
        TextStyle.Normal.MarginNear = 0;
        TextStyle.Normal.MarginFar = 0;
        TextStyle.Normal.MarginTop = 0;
        TextStyle.Normal.MarginBottom = 0;

        // Set margins
        reportDocument.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(90, 30, 30, 30);

        // Create new builder
        ReportBuilder rb = new ReportBuilder(reportDocument);
        // Each section below is added in turn, and FinishLinearLayout closes the layout at the
        // end.
        rb.StartLinearLayout(Direction.Horizontal);

        // Page header
        if (reports.PrintHeader.Length > 0)
          rb.AddPageHeader(reports.PrintHeader, String.Empty, String.Empty);
        
        // Add title
        if (reports.PrintTitle.Length > 0)
        {
          rb.AddText(reports.PrintTitle, TextStyle.Heading1);
          rb.CurrentSection.HorizontalAlignment = ReportPrinting.HorizontalAlignment.Center;
        }

        // The blank lines separate this text from the title and from the MakeDocImpl content.
        if (reports.PrintTextAbove.Length > 0)
          rb.AddText("\n" + reports.PrintTextAbove + "\n\n");

        // If the user specified custom make-document implementation call it
        if (reports.MakeDocImpl != null)
          reports.MakeDocImpl(reportDocument, rb);
        
        // The footer's date and time are taken when the document is built, not when each page
        // prints.
        if(reports.PrintTextBelow.Length>0)
          rb.AddText("\n\n" + reports.PrintTextBelow + "\n");

        // Page footer
        if(reports.AddFooter)
          rb.AddPageFooter(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString(), String.Empty, "page %p");

        // Done!
        rb.FinishLinearLayout();
      }
    }
	}
}
