/*
 * Prints styled ticket rows (kitchen tickets and receipts rebuilt from text) to a Windows printer.
 * Each row has its own size factor over the base font size, bold, alignment, an optional
 * right-hand text on its first line, an inverted (white on black) look, or is a rule; Gap adds
 * space around it, half above and half below. Layout is in millimetres inside the printable strip
 * of BelrevexPrintArea47 less a 2 mm margin on each side. As in BelrevexDesignPrinter34, the paper
 * length is measured first and then everything is drawn on a single page per copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

public static class BelrevexTicketPrinter54
{
    public class Row
    {
        /// <summary>
        /// T is the text and R the right-hand text; A is 'l', 'c' or 'r'; S multiplies the base
        /// font size (0 counts as 1); Gap is extra space in millimetres.
        /// </summary>
        public string T = "", R = "";
        public char A = 'l';
        public float S = 1, Gap;
        public bool B, Inv, Rule;
    }

    const float MarginMm = 2f;

    static StringFormat Fmt(char align)
    {
        StringFormat f = new StringFormat(StringFormat.GenericTypographic);
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        f.Alignment = align == 'c' ? StringAlignment.Center : align == 'r' ? StringAlignment.Far : StringAlignment.Near;
        f.Trimming = StringTrimming.None;
        return f;
    }

    /// <summary>
    /// Lays the rows out from top within [left, left+width] and returns the y below the last one.
    /// It only draws when draw is true, so measuring and printing share one layout.
    /// </summary>
    static float Layout(Graphics g, List<Row> rows, float left, float width, float top, float size, string family, bool draw)
    {
        float y = top;
        foreach (Row row in rows)
        {
            float gap = Math.Max(0, row.Gap);
            y += gap / 2;
            if (row.Rule)
            {
                if (draw) using (Pen p = new Pen(Color.Black, 0.3f)) g.DrawLine(p, left, y + 0.5f, left + width, y + 0.5f);
                y += 1f + gap / 2;
                continue;
            }
            float pt = Math.Max(4, Math.Min(72, size * (row.S > 0 ? row.S : 1)));
            using (Font f = new Font(family, pt, row.B ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
            using (StringFormat sf = Fmt(row.A))
            using (StringFormat rf = Fmt('r'))
            {
                string text = row.T ?? "", right = row.R ?? "";
                // The right-hand text keeps its own width on the first line; the left text wraps
                // in what is left, 1 mm apart.
                float rw = right.Length > 0 ? g.MeasureString(right, f, 100000, rf).Width : 0;
                float tw = Math.Max(1, width - (rw > 0 ? rw + 1f : 0));
                float h = Math.Max(f.GetHeight(g), text.Length > 0 ? g.MeasureString(text, f, new SizeF(tw, 100000), sf).Height : 0);
                if (draw)
                {
                    Brush ink = Brushes.Black;
                    if (row.Inv) { g.FillRectangle(Brushes.Black, left, y, width, h); ink = Brushes.White; }
                    if (text.Length > 0) g.DrawString(text, f, ink, new RectangleF(left, y, tw, h), sf);
                    if (right.Length > 0) g.DrawString(right, f, ink, new RectangleF(left, y, width, f.GetHeight(g)), rf);
                }
                y += h;
            }
            y += gap / 2;
        }
        return y;
    }

    public static void Print(string printer, List<Row> rows, string title, int paperMm, float size, short copies, string family)
    {
        if (string.IsNullOrEmpty(family)) family = "Arial";
        float width = Math.Max(10, BelrevexPrintArea47.Mm(paperMm) - MarginMm * 2);
        using (PrintDocument pd = BelrevexPrintArea47.NewDocument(printer, title))
            BelrevexPrintArea47.PrintStrip(pd, paperMm, MarginMm, copies, (g, draw) => Layout(g, rows, MarginMm, width, MarginMm, size, family, draw));
    }
}
