/*
 * The receipt printer's printable width, shared by every print path. The engine sets PrintableMm
 * from the receiptPrintableMm setting (30–80 mm, or 0 for the whole paper) right before it
 * prints. Printing starts at the paper's left edge, so the printable strip runs from 0 to Mm.
 * NewDocument is the print job the receipt, ticket and image printers start from; PrintStrip
 * prints the receipt and ticket printers' measured strip on it.
 */
public static class BelrevexPrintArea47
{
    /// <summary>
    /// A one-copy print job for the named Windows printer with no margins, in portrait and without
    /// the progress dialog; the receipt, ticket and image printers each set the paper themselves.
    /// </summary>
    public static System.Drawing.Printing.PrintDocument NewDocument(string printer, string title)
    {
        var pd = new System.Drawing.Printing.PrintDocument();
        pd.PrinterSettings.PrinterName = printer;
        if (!pd.PrinterSettings.IsValid) { pd.Dispose(); throw new System.InvalidOperationException("Seçilen Windows yazıcısı kullanılamıyor."); }
        pd.DocumentName = title;
        pd.PrintController = new System.Drawing.Printing.StandardPrintController();
        pd.PrinterSettings.Copies = 1;
        pd.OriginAtMargins = false;
        pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
        pd.DefaultPageSettings.Landscape = false;
        return pd;
    }

    /// <summary>
    /// Prints one page per copy (at least one, each its own job) on paper paperMm wide and as long
    /// as layout measures the rows, plus the margin and 4 mm, clamped to 200..32000 hundredths of
    /// an inch. layout(g, draw) lays the rows out in millimetres from the paper's edge and returns
    /// the y below the last one; it only draws when draw is true, so measuring and printing agree.
    /// </summary>
    public static void PrintStrip(System.Drawing.Printing.PrintDocument pd, int paperMm, float marginMm, short copies, System.Func<System.Drawing.Graphics, bool, float> layout)
    {
        float length;
        using (var page = new System.Drawing.Bitmap(1, 1))
        using (var measure = System.Drawing.Graphics.FromImage(page))
        {
            measure.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
            length = layout(measure, false) + marginMm + 4;
        }
        int widthPt = (int)System.Math.Round(paperMm * 100 / 25.4), heightPt = (int)System.Math.Ceiling(length * 100 / 25.4);
        pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("BelvaTor " + paperMm + " mm", widthPt, System.Math.Max(200, System.Math.Min(32000, heightPt)));
        pd.PrintPage += delegate(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // Back from the hard margin to the paper edge, as BelrevexDesignPrinter34 does.
            g.TranslateTransform(-e.PageSettings.HardMarginX * 0.254f, -e.PageSettings.HardMarginY * 0.254f);
            layout(g, true);
            e.HasMorePages = false;
        };
        for (int c = 0; c < System.Math.Max(1, (int)copies); c++) pd.Print();
    }

    /// <summary>
    /// Printable width in millimetres; 0 or less, or a value not narrower than the paper, means
    /// the whole paper width.
    /// </summary>
    public static float PrintableMm;

    public static float Mm(int paperMm)
    {
        float p = PrintableMm;
        return p > 0 && p < paperMm ? p : paperMm;
    }

    /// <summary>
    /// Rightmost x a line may reach, in hundredths of an inch from the paper's left edge: the end
    /// of the printable strip less the right margin. For 80 mm paper printing 72 mm with a margin
    /// of 12, that is 72*100/25.4 - 12 ≈ 271.5.
    /// </summary>
    public static float MaxRight(int paperMm, int marginHundredthsInch)
    {
        return Mm(paperMm) * 100f / 25.4f - marginHundredthsInch;
    }
}
