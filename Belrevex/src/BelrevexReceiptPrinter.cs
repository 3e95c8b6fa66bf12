/*
 * Prints receipt rows (BelrevexReceiptRows76) to a Windows printer. A text row is drawn in its own
 * font and alignment, wrapping if it is wider than the strip; a pair row puts Left at the left
 * edge and Right at the right edge of one line; a QR row draws the code of Text, Right millimetres
 * wide (25 when missing), centred. Line heights are multiplied by spacing. The strip is the
 * printable width of BelrevexPrintArea47 less the margin on each side. As in
 * BelrevexDesignPrinter34, the paper length is measured first and each copy is one page.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

public static class BelrevexReceiptPrinter76
{
    static Font MakeFont(BelrevexReceiptRow76 r)
    {
        FontStyle s = FontStyle.Regular;
        if (r.Bold) s |= FontStyle.Bold;
        if (r.Italic) s |= FontStyle.Italic;
        if (r.Underline) s |= FontStyle.Underline;
        float pt = Math.Max(4, Math.Min(72, r.FontSize > 0 ? r.FontSize : 9));
        return new Font(string.IsNullOrEmpty(r.FontFamily) ? "Arial" : r.FontFamily, pt, s, GraphicsUnit.Point);
    }

    static StringFormat Fmt(string align)
    {
        StringFormat f = new StringFormat(StringFormat.GenericTypographic);
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        f.Alignment = align == "center" ? StringAlignment.Center : align == "right" ? StringAlignment.Far : StringAlignment.Near;
        f.Trimming = StringTrimming.None;
        return f;
    }

    /// <summary>
    /// Lays the rows out from top within [left, left+width] and returns the y below the last one;
    /// it only draws when draw is true, so measuring and printing agree.
    /// </summary>
    static float Layout(Graphics g, BelrevexReceiptRow76[] rows, float left, float width, float top, float spacing, bool draw)
    {
        float y = top;
        float space = spacing > 0 ? spacing : 1;
        foreach (BelrevexReceiptRow76 r in rows)
        {
            if (r.Kind == "qr")
            {
                if (string.IsNullOrEmpty(r.Text)) continue;
                float mm;
                if (!float.TryParse(r.Right, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mm) || mm <= 0) mm = 25;
                mm = Math.Min(mm, width);
                if (draw)
                {
                    using (MemoryStream ms = new MemoryStream(BelrevexQr18.Png(BelrevexQr18.Encode(r.Text, -1), 6, 2)))
                    using (Image img = Image.FromStream(ms))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.DrawImage(img, left + (width - mm) / 2, y + 1, mm, mm);
                    }
                }
                y += mm + 2;
                continue;
            }
            using (Font f = MakeFont(r))
            {
                float line = f.GetHeight(g) * space;
                if (r.Kind == "pair")
                {
                    if (draw)
                    {
                        // Drawn as text rows are, into a box one unit taller than the measured height
                        // (libgdiplus draws nothing into a box exactly one line high).
                        using (StringFormat lf = Fmt("left")) g.DrawString(r.Left ?? "", f, Brushes.Black, new RectangleF(left, y, width, g.MeasureString(r.Left ?? "", f, new SizeF(width, 100000), lf).Height + 1), lf);
                        using (StringFormat rf = Fmt("right")) g.DrawString(r.Right ?? "", f, Brushes.Black, new RectangleF(left, y, width, g.MeasureString(r.Right ?? "", f, new SizeF(width, 100000), rf).Height + 1), rf);
                    }
                    y += line;
                    continue;
                }
                using (StringFormat sf = Fmt(r.Align))
                {
                    string text = r.Text ?? "";
                    SizeF sz = g.MeasureString(text.Length > 0 ? text : " ", f, new SizeF(width, 100000), sf);
                    // A wrapped row grows by whole lines of the spaced height.
                    int lines = Math.Max(1, (int)Math.Round(sz.Height / Math.Max(0.01f, f.GetHeight(g))));
                    if (draw && text.Length > 0) g.DrawString(text, f, Brushes.Black, new RectangleF(left, y, width, sz.Height + 1), sf);
                    y += line * lines;
                }
            }
        }
        return y;
    }

    public static void Print(string printer, BelrevexReceiptRow76[] rows, string title, int paperMm, float marginMm, float spacing, short copies)
    {
        float margin = Math.Max(0, marginMm);
        float width = Math.Max(10, BelrevexPrintArea47.Mm(paperMm) - margin * 2);
        using (PrintDocument pd = BelrevexPrintArea47.NewDocument(printer, title))
            BelrevexPrintArea47.PrintStrip(pd, paperMm, margin, copies, (g, draw) => Layout(g, rows, margin, width, margin, spacing, draw));
    }
}
