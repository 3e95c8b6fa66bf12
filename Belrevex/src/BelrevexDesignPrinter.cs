/*
 * Lays out label or receipt designs made of vertical bands of positioned text, lines, rectangles
 * and images, and prints them through System.Drawing. Coordinates are in millimetres because every
 * Graphics used has PageUnit set to millimetres. Text elements marked Grow may wrap taller than
 * their box. Extras measures that extra height, and Shift pushes down anything lying below a grown
 * element. BandHeight and DrawBand both rely on these two, so measuring and drawing agree. Print
 * sizes the paper to the summed band heights, then draws bands top to bottom on a single page per
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;

// Elemanlı (WYSIWYG) tasarım: bant ve öğe tanımları.
public class BelrevexDElem34
{
    /// <summary>
    /// Type selects the drawing branch in DrawBand: text, line, rect or image. X, Y, W and H are
    /// millimetres relative to the band. Fit shrinks the font to fit W on one line and applies only
    /// when Grow is off. Grow wraps the text and adds its overflow height. Invert draws white text
    /// on a black fill, or a filled rectangle.
    /// </summary>
    public string Type = "text";
    public float X, Y, W = 10, H = 4;
    public string Text = "";
    public string Font = "Arial";
    public float Size = 9;
    public bool Bold, Italic, Underline, Strike;
    public string Align = "left";
    public bool Grow, Fit, Invert;
    public float LineWidth = 0.3f;
    public string Dash = "solid";
    public byte[] Image;
}

public class BelrevexDBand34
{
    /// <summary>
    /// Minimum height of the band. BandHeight only raises it.
    /// </summary>
    public float Height = 5;
    public BelrevexDElem34[] Elems = new BelrevexDElem34[0];
}

public class BelrevexReceiptRows76
{
    /// <summary>
    /// Collects receipt rows, stamping each with whatever Field holds at the moment Add is called.
    /// AddQr stores the data in Text and the size string in Right, centred.
    /// </summary>
    private List<BelrevexReceiptRow76> rows = new List<BelrevexReceiptRow76>();
    public string Field = "";
    public void Add(string text) { rows.Add(new BelrevexReceiptRow76 { Key = Field, Text = text }); }
    public void AddPair(string left, string right, string text) { rows.Add(new BelrevexReceiptRow76 { Key = Field, Text = text, Left = left, Right = right, Kind = "pair" }); }
    public void AddQr(string data, string sizeMm) { rows.Add(new BelrevexReceiptRow76 { Key = Field, Text = data, Right = sizeMm, Kind = "qr", Align = "center" }); }
    public BelrevexReceiptRow76[] ToArray() { return rows.ToArray(); }
}
public class BelrevexReceiptRow76
{
    public string Key = "";
    public string Kind = "text";
    public string Text = "";
    public string Left = "";
    public string Right = "";
    public bool Bold, Italic, Underline;
    public string Align = "left";
    public string FontFamily = "Arial";
    public float FontSize = 9;
}
public static class BelrevexDesignPrinter34
{
    /// <summary>
    /// Maps the four style flags to a combined FontStyle.
    /// </summary>
    static FontStyle St(BelrevexDElem34 e)
    {
        FontStyle s = FontStyle.Regular;
        if (e.Bold) s |= FontStyle.Bold;
        if (e.Italic) s |= FontStyle.Italic;
        if (e.Underline) s |= FontStyle.Underline;
        if (e.Strike) s |= FontStyle.Strikeout;
        return s;
    }
    /// <summary>
    /// Starts from a copy of the typographic format so measurement has no extra padding, and counts
    /// trailing spaces. Wrapping is off unless requested.
    /// </summary>
    static StringFormat Fmt(string align, bool wrap)
    {
        StringFormat f = new StringFormat(StringFormat.GenericTypographic);
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        if (!wrap) f.FormatFlags |= StringFormatFlags.NoWrap;
        f.Alignment = align == "center" ? StringAlignment.Center : (align == "right" ? StringAlignment.Far : StringAlignment.Near);
        f.Trimming = StringTrimming.None;
        return f;
    }
    /// <summary>
    /// Clamps the size to 4..72 pt and always builds an Arial font. With Fit on, it shrinks by 0.5
    /// pt until the unwrapped text fits within W in the Graphics' units, or 4 pt is reached. The
    /// caller disposes the result.
    /// </summary>
    static Font MakeFont(Graphics g, BelrevexDElem34 e)
    {
        float pt = Math.Max(4, Math.Min(72, e.Size));
        Font f = new Font("Arial", pt, St(e), GraphicsUnit.Point);
        if (e.Fit && !e.Grow && e.W > 0)
        {
            using (StringFormat sf = Fmt("left", false))
                while (pt > 4 && g.MeasureString(e.Text ?? "", f, 100000, sf).Width > e.W)
                { f.Dispose(); pt -= 0.5f; f = new Font("Arial", pt, St(e), GraphicsUnit.Point); }
        }
        return f;
    }
    /// <summary>
    /// For each growing text element, finds how far its wrapped text at width W overshoots H. Every
    /// other element gets 0.
    /// </summary>
    static float[] Extras(Graphics g, BelrevexDBand34 b)
    {
        float[] ex = new float[b.Elems.Length];
        for (int i = 0; i < b.Elems.Length; i++)
        {
            BelrevexDElem34 e = b.Elems[i];
            if (e.Type != "text" || !e.Grow) continue;
            using (Font f = MakeFont(g, e))
            using (StringFormat sf = Fmt(e.Align, true))
            {
                SizeF sz = g.MeasureString(e.Text ?? "", f, new SizeF(Math.Max(1, e.W), 100000), sf);
                ex[i] = Math.Max(0, sz.Height - e.H);
            }
        }
        return ex;
    }
    // Üst öğe aşağı uzayınca OVERLAP etmesin diye öğeyi de aşağı it.
    static float Shift(BelrevexDBand34 b, float[] ex, int idx, int depth)
    {
        float sh = 0;
        BelrevexDElem34 me = b.Elems[idx];
        if (depth > 20) return 0;
        for (int i = 0; i < b.Elems.Length; i++)
        {
            if (i == idx || ex[i] <= 0) continue;
            BelrevexDElem34 o = b.Elems[i];
            if (me.Y < o.Y + o.H - 0.05f) continue;
            sh = Math.Max(sh, ex[i] + Shift(b, ex, i, depth + 1));
        }
        return sh;
    }
    /// <summary>
    /// Raises the band to cover the bottom of every moved or grown element. With Height 5, an
    /// element at Y 2, H 4 growing by 3 gives max(5, 6) + 0 + 3 = 9. Elements that neither move nor
    /// grow are not counted even when they stick out.
    /// </summary>
    public static float BandHeight(Graphics g, BelrevexDBand34 b)
    {
        float[] ex = Extras(g, b);
        float h = b.Height;
        for (int i = 0; i < b.Elems.Length; i++)
        {
            BelrevexDElem34 el = b.Elems[i];
            float sh = Shift(b, ex, i, 0);
            if (sh + ex[i] <= 0) continue;
            h = Math.Max(h, Math.Max(b.Height, el.Y + el.H) + sh + ex[i]);
        }
        return h;
    }

    public static void DrawBand(Graphics g, BelrevexDBand34 b, float left, float top)
    {
        float[] ex = Extras(g, b);
        for (int ei = 0; ei < b.Elems.Length; ei++)
        {
            BelrevexDElem34 el = b.Elems[ei];
            // Grown text gets its extra height added to its box, and elements below are offset by
            // their shift.
            RectangleF r = new RectangleF(left + el.X, top + el.Y + Shift(b, ex, ei, 0), Math.Max(0.1f, el.W), Math.Max(0.1f, el.H) + ex[ei]);
            if (el.Type == "text")
            {
                using (Font f = MakeFont(g, el))
                using (StringFormat sf = Fmt(el.Align, el.Grow))
                {
                    if (el.Invert) { g.FillRectangle(Brushes.Black, r); g.DrawString(el.Text ?? "", f, Brushes.White, r, sf); }
                    else g.DrawString(el.Text ?? "", f, Brushes.Black, r, sf);
                }
            }
            else if (el.Type == "line")
            {
                using (Pen p = new Pen(Color.Black, Math.Max(0.1f, el.LineWidth)))
                {
                    if (el.Dash == "dash") p.DashStyle = DashStyle.Dash;
                    else if (el.Dash == "dot") p.DashStyle = DashStyle.Dot;
                    // A line is vertical along the box's left edge when H > W, otherwise
                    // horizontal along its top.
                    if (el.H > el.W) g.DrawLine(p, r.Left, r.Top, r.Left, r.Bottom);
                    else g.DrawLine(p, r.Left, r.Top, r.Right, r.Top);
                }
            }
            else if (el.Type == "rect")
            {
                if (el.Invert) g.FillRectangle(Brushes.Black, r);
                else using (Pen p = new Pen(Color.Black, Math.Max(0.1f, el.LineWidth))) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }
            else if (el.Type == "image" && el.Image != null && el.Image.Length > 0)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(el.Image))
                    using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                    {
                        // Fits the image inside the box keeping its aspect ratio, then centres it.
                        // A 100×100 image in a 20×10 box becomes 10×10, placed 5 mm in.
                        float iw = (float)img.Width / Math.Max(1, img.Height);
                        float w = r.Width, h = r.Height;
                        if (w / h > iw) w = h * iw; else h = w / iw;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
                    }
                }
                catch { /* bozuk görsel — sessizce atla */ }
            }
        }
    }
    public static void Print(string printer, BelrevexDBand34[] bands, string title, int paperMm, float marginMm, short copies)
    {
        using (PrintDocument pd = new PrintDocument())
        {
            pd.PrinterSettings.PrinterName = printer;
            if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("Seçilen Windows yazıcısı kullanılamıyor.");
            pd.DocumentName = title;
            pd.PrintController = new StandardPrintController();
            pd.PrinterSettings.Copies = 1;
            pd.OriginAtMargins = false;

            // kağıt eni sabit, boyu içeriğe göre
            int widthPt = (int)Math.Round(paperMm * 100 / 25.4);
            // The total length is the top and bottom margins plus 4 mm, with band heights added
            // below.
            float margin = marginMm * 2 + 4;
            pd.DefaultPageSettings.PaperSize = new PaperSize("BelvaTor " + paperMm + " mm", widthPt, 1169);
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            pd.DefaultPageSettings.Landscape = false;
            using (Graphics measure = pd.PrinterSettings.CreateMeasurementGraphics(pd.DefaultPageSettings))
            {
                measure.PageUnit = GraphicsUnit.Millimeter;
                foreach (BelrevexDBand34 b in bands)
                    margin += BandHeight(measure, b);
            }
            int heightPt = (int)Math.Ceiling(margin * 100 / 25.4);
            // The measured length is clamped to 200..32000 hundredths of an inch.
            pd.DefaultPageSettings.PaperSize = new PaperSize("BelvaTor " + paperMm + " mm", widthPt, Math.Max(200, Math.Min(32000, heightPt)));
            pd.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                // HardMargin is in hundredths of an inch, and 0.254 converts it to millimetres.
                // Translating by the negative moves the origin back to the paper edge.
                g.TranslateTransform(-e.PageSettings.HardMarginX * 0.254f, -e.PageSettings.HardMarginY * 0.254f);
                // içeriği yazdırılabilir alana oranla küçült (yazdırılabilir alan kağıttan darsa)
                float cps = Math.Min(1.0f, BelrevexPrintArea47.Mm(paperMm) / (float)Math.Max(1, paperMm));
                if (cps < 1.0f) g.ScaleTransform(cps, cps);
                float top = marginMm;
                foreach (BelrevexDBand34 b in bands)
                {
                    // Heights are re-measured with the printer Graphics, so text growth matches
                    // what DrawBand draws.
                    float bh = BandHeight(g, b);
                    DrawBand(g, b, marginMm, top);
                    top += bh;
                }
                e.HasMorePages = false;
            };
            // Copies is fixed at 1, and each copy is a separate print job, with at least one
            // always printed.
            for (int c = 0; c < Math.Max(1, (int)copies); c++) pd.Print();
        }
    }
}
