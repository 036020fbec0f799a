// Stand-in for daReport's DaPrintDocument, a report printer that no registry serves. It keeps the
// members that SdfBrowser's print_Click calls: it reads its layout from an XML file (the font, its
// size and the page margin in hundredths of an inch, as in SdfBrowser's print.xml), and prints the
// table's column names and rows in columns of equal width, over as many pages as they need.
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Xml.Linq;

namespace daReport
{
    public class DaPrintDocument : PrintDocument
    {
        DataTable data = new DataTable();
        string font = "Arial";
        float size = 9;
        int next;

        public void AddData(DataTable table)
        {
            data = table;
        }

        public void setXML(string path)
        {
            XElement layout = XDocument.Load(path).Root;
            font = (string)layout.Attribute("font") ?? font;
            size = (float?)layout.Attribute("size") ?? size;
            int? margin = (int?)layout.Attribute("margin");
            if (margin != null)
                DefaultPageSettings.Margins = new Margins(margin.Value, margin.Value, margin.Value, margin.Value);
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            next = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Rectangle area = e.MarginBounds;
            float width = area.Width / (float)Math.Max(1, data.Columns.Count);
            var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            using (var regular = new Font(font, size))
            using (var bold = new Font(regular, FontStyle.Bold))
            {
                float height = regular.GetHeight(e.Graphics) + 2, y = area.Top;
                for (int c = 0; c < data.Columns.Count; c++)
                    e.Graphics.DrawString(data.Columns[c].ColumnName, bold, Brushes.Black, new RectangleF(area.Left + c * width, y, width, height), format);
                y += height;
                e.Graphics.DrawLine(Pens.Black, area.Left, y, area.Right, y);
                y += 2;
                // A page takes at least one row.
                for (int first = next; next < data.Rows.Count && (y + height <= area.Bottom || next == first); next++, y += height)
                    for (int c = 0; c < data.Columns.Count; c++)
                        e.Graphics.DrawString(Convert.ToString(data.Rows[next][c]), regular, Brushes.Black, new RectangleF(area.Left + c * width, y, width, height), format);
            }
            e.HasMorePages = next < data.Rows.Count;
        }
    }
}
