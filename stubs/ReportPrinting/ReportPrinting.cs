// Stand-in for the ReportPrinting report renderer, which no registry serves. It keeps the members
// that CyvaRia's Reports and GridReports call. A ReportDocument asks its ReportMaker to build the
// document when printing starts, then draws what was built, in hundredths of an inch: the page
// header and footer on every page ("%p" is the page number), and the sections one after another
// down the page: texts, and tables with their header row, rows and summary row, over as many
// pages as they need.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;

namespace ReportPrinting
{
    public enum Direction { Horizontal, Vertical }

    public enum HorizontalAlignment { Left, Center, Right }

    public enum VerticalAlignment { Top, Center, Bottom }

    public interface IReportMaker
    {
        void MakeDocument(ReportDocument reportDocument);
    }

    public class FormatSummaryRowEventArgs : EventArgs
    {
        internal FormatSummaryRowEventArgs(string field) { Field = field; StringValue = ""; }

        public string Field { get; private set; }
        public string StringValue { get; set; }
    }

    public delegate void FormatSummaryRowHandler(object sender, FormatSummaryRowEventArgs e);

    /// <summary>A text style; one without its own font family or size takes its parent's.</summary>
    public class TextStyle
    {
        public static TextStyle Normal, Heading1, TableHeader, TableRow;

        static TextStyle() { ResetStyles(); }

        public static void ResetStyles()
        {
            Normal = new TextStyle(null, 1, false) { FontFamily = FontFamily.GenericSansSerif, Size = 10 };
            Heading1 = new TextStyle(Normal, 1.6f, true);
            TableHeader = new TextStyle(Normal, 1, true) { BackgroundBrush = Brushes.LightGray, StringAlignment = StringAlignment.Center };
            TableRow = new TextStyle(Normal, 1, false);
        }

        readonly TextStyle parent;
        readonly float scale;
        readonly bool bold;
        FontFamily fontFamily;
        float size;

        TextStyle(TextStyle parent, float scale, bool bold)
        {
            this.parent = parent;
            this.scale = scale;
            this.bold = bold;
            Brush = Brushes.Black;
            MarginNear = MarginFar = MarginTop = MarginBottom = 5;
        }

        public FontFamily FontFamily
        {
            get { return fontFamily ?? parent.FontFamily; }
            set { fontFamily = value; }
        }

        public float Size
        {
            get { return size > 0 ? size : parent.Size * scale; }
            set { size = value; }
        }

        public Brush Brush { get; set; }
        public Brush BackgroundBrush { get; set; }
        public float MarginNear { get; set; }
        public float MarginFar { get; set; }
        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }
        public StringAlignment StringAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        internal Font Font { get { return new Font(FontFamily, Size, bold ? FontStyle.Bold : FontStyle.Regular); } }

        /// <summary>Draws text inside rect, less the margins, on the background brush.</summary>
        internal void Draw(Graphics g, string text, RectangleF rect, StringAlignment alignment)
        {
            if (BackgroundBrush != null) g.FillRectangle(BackgroundBrush, rect);
            var inner = new RectangleF(rect.X + MarginNear, rect.Y + MarginTop,
                Math.Max(1, rect.Width - MarginNear - MarginFar), Math.Max(1, rect.Height - MarginTop - MarginBottom));
            var format = new StringFormat { Alignment = alignment, LineAlignment = (StringAlignment)VerticalAlignment, Trimming = StringTrimming.EllipsisCharacter };
            using (Font font = Font)
                g.DrawString(text, font, Brush, inner, format);
        }

        internal float Height(Graphics g, string text, float width)
        {
            using (Font font = Font)
                return g.MeasureString(text, font, (int)Math.Max(1, width - MarginNear - MarginFar)).Height + MarginTop + MarginBottom;
        }
    }

    /// <summary>A part of the document, placed below the one before it.</summary>
    public abstract class Section
    {
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>Prints from y within area; false when the page is full and the rest goes on the next one.</summary>
        internal abstract bool Print(Graphics g, RectangleF area, ref float y);

        internal static StringAlignment Align(HorizontalAlignment alignment)
        {
            return alignment == HorizontalAlignment.Left ? StringAlignment.Near
                : alignment == HorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Far;
        }
    }

    class TextSection : Section
    {
        readonly string text;
        readonly TextStyle style;

        internal TextSection(string text, TextStyle style)
        {
            this.text = text;
            this.style = style;
        }

        internal override bool Print(Graphics g, RectangleF area, ref float y)
        {
            float height = style.Height(g, text, area.Width);
            // A text taller than a whole page is cut at its end rather than moved on for ever.
            if (y + height > area.Bottom && y > area.Top) return false;
            style.Draw(g, text, new RectangleF(area.Left, y, area.Width, height), Align(HorizontalAlignment));
            y += height;
            return true;
        }
    }

    public class ReportColumn
    {
        internal ReportColumn(string field, string header, float width, bool sizeToContents, bool sizeToHeader, HorizontalAlignment alignment)
        {
            Field = field;
            Header = header;
            Width = width * 100;
            SizeToContents = sizeToContents;
            SizeToHeader = sizeToHeader;
            Alignment = alignment;
        }

        internal string Field, Header;
        internal float Width;
        internal bool SizeToContents, SizeToHeader;
        internal HorizontalAlignment Alignment;

        public event FormatSummaryRowHandler FormatSummaryRow;

        internal string Summary()
        {
            var e = new FormatSummaryRowEventArgs(Field);
            if (FormatSummaryRow != null) FormatSummaryRow(this, e);
            return e.StringValue;
        }
    }

    public class ReportTable : Section
    {
        readonly DataView view;
        readonly bool showHeader;
        readonly Pen pen;
        internal readonly List<ReportColumn> Columns = new List<ReportColumn>();
        int next;
        float[] widths;

        internal ReportTable(DataView view, bool showHeader, Pen pen)
        {
            this.view = view;
            this.showHeader = showHeader;
            this.pen = pen;
        }

        public bool ShowSummaryRow { get; set; }

        /// <summary>When false, a table wider than the page is narrowed to fit it.</summary>
        public bool AllowMultiPageWidth { get; set; }

        static string Text(object value)
        {
            return value is DateTime && ((DateTime)value).TimeOfDay == TimeSpan.Zero
                ? ((DateTime)value).ToShortDateString() : Convert.ToString(value);
        }

        float[] Widths(Graphics g, float pageWidth)
        {
            var result = new float[Columns.Count];
            using (Font rowFont = TextStyle.TableRow.Font)
            using (Font headerFont = TextStyle.TableHeader.Font)
                for (int i = 0; i < Columns.Count; i++)
                {
                    ReportColumn column = Columns[i];
                    result[i] = column.Width;
                    if (!column.SizeToContents && !column.SizeToHeader) continue;
                    float fit = column.SizeToHeader ? g.MeasureString(column.Header, headerFont).Width : 0;
                    if (column.SizeToContents)
                        foreach (DataRowView row in view)
                            fit = Math.Max(fit, g.MeasureString(Text(row[column.Field]), rowFont).Width);
                    result[i] = fit + TextStyle.TableRow.MarginNear + TextStyle.TableRow.MarginFar + 2;
                }
            float total = 0;
            foreach (float w in result) total += w;
            if (!AllowMultiPageWidth && total > pageWidth)
                for (int i = 0; i < result.Length; i++) result[i] *= pageWidth / total;
            return result;
        }

        float RowHeight(Graphics g, TextStyle style)
        {
            return style.Height(g, "Ag", float.MaxValue);
        }

        void PrintRow(Graphics g, float left, float y, float height, TextStyle style, Func<int, string> text, bool header)
        {
            float x = left;
            for (int i = 0; i < Columns.Count; i++)
            {
                var cell = new RectangleF(x, y, widths[i], height);
                style.Draw(g, text(i), cell, header ? style.StringAlignment : Align(Columns[i].Alignment));
                if (pen != null) g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
                x += widths[i];
            }
        }

        internal override bool Print(Graphics g, RectangleF area, ref float y)
        {
            if (widths == null) widths = Widths(g, area.Width);
            float tableWidth = 0;
            foreach (float w in widths) tableWidth += w;
            float left = HorizontalAlignment == HorizontalAlignment.Left ? area.Left
                : HorizontalAlignment == HorizontalAlignment.Center ? area.Left + (area.Width - tableWidth) / 2
                : area.Right - tableWidth;
            float headerHeight = showHeader ? RowHeight(g, TextStyle.TableHeader) : 0;
            float rowHeight = RowHeight(g, TextStyle.TableRow);
            // The header row goes on each page, with at least one row under it.
            if (y + headerHeight + rowHeight > area.Bottom && y > area.Top) return false;
            if (showHeader)
            {
                PrintRow(g, left, y, headerHeight, TextStyle.TableHeader, i => Columns[i].Header, true);
                y += headerHeight;
            }
            // A page takes at least one row, however tall.
            for (int first = next; next < view.Count; next++, y += rowHeight)
            {
                if (y + rowHeight > area.Bottom && next > first) return false;
                DataRowView row = view[next];
                PrintRow(g, left, y, rowHeight, TextStyle.TableRow, i => Text(row[Columns[i].Field]), false);
            }
            if (ShowSummaryRow)
            {
                if (y + headerHeight > area.Bottom) return false;
                PrintRow(g, left, y, headerHeight, TextStyle.TableHeader, i => Columns[i].Summary(), false);
                y += headerHeight;
            }
            return true;
        }
    }

    public class ReportDocument : PrintDocument
    {
        internal readonly List<Section> Sections = new List<Section>();
        internal string[] PageHeader, PageFooter;
        int current, page;

        public ReportDocument()
        {
            ThinPen = new Pen(Color.Black, 1);
        }

        public IReportMaker ReportMaker { get; set; }
        public Pen ThinPen { get; set; }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            Sections.Clear();
            PageHeader = PageFooter = null;
            current = page = 0;
            if (ReportMaker != null) ReportMaker.MakeDocument(this);
        }

        /// <summary>Draws a header or footer band's left, centre and right texts; gives its height.</summary>
        float PrintBand(Graphics g, string[] texts, RectangleF area, bool top)
        {
            float height = 0;
            foreach (string text in texts)
                height = Math.Max(height, TextStyle.Normal.Height(g, text, area.Width / 3));
            float y = top ? area.Top : area.Bottom - height;
            for (int i = 0; i < 3; i++)
                TextStyle.Normal.Draw(g, texts[i].Replace("%p", page.ToString()), new RectangleF(area.Left, y, area.Width, height), (StringAlignment)i);
            return height;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            page++;
            RectangleF area = e.MarginBounds;
            if (PageHeader != null)
            {
                float height = PrintBand(e.Graphics, PageHeader, area, true);
                area.Y += height;
                area.Height -= height;
            }
            if (PageFooter != null)
                area.Height -= PrintBand(e.Graphics, PageFooter, area, false);
            float y = area.Top;
            for (; current < Sections.Count; current++)
                if (!Sections[current].Print(e.Graphics, area, ref y))
                {
                    e.HasMorePages = true;
                    return;
                }
        }
    }

    public class ReportBuilder
    {
        readonly ReportDocument document;

        public ReportBuilder(ReportDocument document)
        {
            this.document = document;
        }

        public Pen DefaultTablePen { get; set; }
        public Section CurrentSection { get; private set; }
        public ReportTable Table { get; private set; }
        public ReportColumn CurrentColumn { get; private set; }

        /// <summary>The sections that follow are laid out one after another.</summary>
        public void StartLinearLayout(Direction direction)
        {
        }

        /// <summary>
        /// Like StartLinearLayout, this does nothing here: the direction is ignored and sections
        /// always stack down the page. ReportPrinting instead places the sections of a Horizontal
        /// layout side by side.
        /// </summary>
        public void FinishLinearLayout()
        {
        }

        public void AddPageHeader(string left, string center, string right)
        {
            document.PageHeader = new[] { left, center, right };
        }

        public void AddPageFooter(string left, string center, string right)
        {
            document.PageFooter = new[] { left, center, right };
        }

        void Add(Section section)
        {
            document.Sections.Add(section);
            CurrentSection = section;
        }

        public void AddText(string text)
        {
            AddText(text, TextStyle.Normal);
        }

        public void AddText(string text, TextStyle style)
        {
            Add(new TextSection(text, style));
        }

        public void AddTable(DataView dataView, bool showHeader)
        {
            Table = new ReportTable(dataView, showHeader, DefaultTablePen);
            Add(Table);
        }

        /// <summary>Adds a column of the table, width in inches, unless it is sized to its contents or header.</summary>
        public void AddColumn(string field, string header, float width, bool sizeToContents, bool sizeToHeader, HorizontalAlignment alignment)
        {
            CurrentColumn = new ReportColumn(field, header, width, sizeToContents, sizeToHeader, alignment);
            Table.Columns.Add(CurrentColumn);
        }
    }
}
