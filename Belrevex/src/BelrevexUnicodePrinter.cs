/*
 * Prints an array of receipt lines to a named Windows printer as a grid of characters in fixed
 * columns. Print sets up one PrintDocument whose custom paper height comes from the line count,
 * then runs one print job per copy. The PrintPage handler shares a line cursor with that copy
 * loop, so each job carries on across pages and starts again for the next copy. On each page the
 * font is scaled down once so the longest line fits the usable width, and every character is drawn
 * in its own column slot.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

public static class BelrevexUnicodePrinter
{
    public static void Print(
        string printer,
        string[] lines,
        string title,
        int paperMm,
        float fontPoints,
        float marginMm,
        float lineSpacing,
        short copies,
        int columns,
        bool bodyBold,
        string fontName,
        bool italic,
        bool underline)
    {
        if (string.IsNullOrWhiteSpace(fontName)) fontName = "Arial";
        using (PrintDocument document = new PrintDocument())
        {
            document.PrinterSettings.PrinterName = printer;
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException("Seçilen Windows yazıcısı kullanılamıyor.");
            document.DocumentName = title;
            document.PrintController = new StandardPrintController();
            // BelvaTor sends the logical copy count once and receives an
            // independent Windows PrintController document for each copy.
            document.PrinterSettings.Copies = 1;
            document.OriginAtMargins = false;

            // Printer units are hundredths of an inch, so 80 mm gives 80*100/25.4 = 314.96,
            // rounded to 315. A 3 mm margin gives 11.81, rounded up to 12 so the margin never
            // shrinks.
            int paperWidth = (int)Math.Round(paperMm * 100.0 / 25.4);
            int margin = (int)Math.Ceiling(marginMm * 100.0 / 25.4);
            // Height is the line count times the line height in hundredths of an inch, plus both
            // margins and 50 spare, held between 315 and 1169. For 40 lines at 9 pt, spacing 1 and
            // margin 12, that is 500+24+50 = 574. Lines past the page bottom go to further pages.
            int height = Math.Min(1169, Math.Max(315, (int)Math.Ceiling(
                lines.Length * fontPoints * 100d / 72d * lineSpacing + margin * 2 + 50)));
            document.DefaultPageSettings.PaperSize = new PaperSize(
                "BelvaTor " + paperMm + " mm", paperWidth, height);
            document.DefaultPageSettings.Margins = new Margins(
                margin, margin, margin, margin);
            document.DefaultPageSettings.Landscape = false;

            // This cursor is shared by the handler and the copy loop. It lasts between PrintPage
            // calls, so each page continues where the last one stopped.
            int currentLine = 0;
            document.PrintPage += (sender, e) =>
            {
                Graphics graphics = e.Graphics;
                graphics.PageUnit = GraphicsUnit.Display;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                // With OriginAtMargins off, the origin sits at the hard margin. Shifting back by
                // it puts coordinates on the physical paper, which matches PrintableArea and the
                // margin values.
                float offsetX = e.PageSettings.HardMarginX, offsetY = e.PageSettings.HardMarginY;
                graphics.TranslateTransform(-offsetX, -offsetY);
                RectangleF printable = e.PageSettings.PrintableArea;
                float left = Math.Max(margin, printable.Left);
                // The right edge is the smallest of the paper width minus the margin, the
                // printable edge and the value from BelrevexPrintArea47.MaxRight.
                float right = Math.Min(Math.Min(paperWidth - margin, printable.Right),
                    BelrevexPrintArea47.MaxRight(paperMm, margin));
                float top = Math.Max(margin, printable.Top);
                float bottom = Math.Min(e.PageBounds.Height - margin, printable.Bottom);
                float width = right - left;
                // Less than 0.8 inch of width or 0.3 inch of height leaves no room to lay out a
                // line.
                if (width < 80 || bottom - top < 30)
                    throw new InvalidOperationException("Yazıcının kâğıt ve kenar boşluğu ayarlarını kontrol edin.");

                using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                    using (Font reference = new Font(fontName, fontPoints,
                        (bodyBold ? FontStyle.Bold : FontStyle.Regular)
                        | (italic ? FontStyle.Italic : FontStyle.Regular)
                        | (underline ? FontStyle.Underline : FontStyle.Regular),
                        GraphicsUnit.Point))
                    {
                        // The column count is at least columns, widened to the length of the
                        // longest line.
                        int longest = columns;
                        foreach (string text in lines) longest = Math.Max(longest, text.Length);
                        // Line width is estimated as 0.61 of the em size per character. For 9 pt
                        // over 48 columns that is 12.5*0.61*48 ≈ 366, so on a width of 291 the
                        // font drops to 9*291/366 ≈ 7.2 pt. It is never enlarged.
                        float measured = fontPoints * 100f / 72f * 0.61f * longest;
                        float fitPoints = fontPoints * Math.Min(1f, width / Math.Max(1f, measured));
                        using (Font bodyFont = new Font(fontName, fitPoints,
                            (bodyBold ? FontStyle.Bold : FontStyle.Regular)
                            | (italic ? FontStyle.Italic : FontStyle.Regular)
                            | (underline ? FontStyle.Underline : FontStyle.Regular),
                            GraphicsUnit.Point))
                        using (Font dockFont = new Font(fontName, fitPoints,
                            FontStyle.Bold | (italic ? FontStyle.Italic : FontStyle.Regular)
                            | (underline ? FontStyle.Underline : FontStyle.Regular),
                            GraphicsUnit.Point))
                        {
                        float lineHeight = bodyFont.GetHeight(graphics) * lineSpacing;
                        float y = top;
                        while (currentLine < lines.Length && y + lineHeight <= bottom)
                        {
                            string text = lines[currentLine];
                            // The first line and lines starting with the total or product heading
                            // use the bold font.
                            Font font = currentLine == 0
                                || text.StartsWith("GENEL TOPLAM")
                                || text.StartsWith("ÜRÜN /")
                                ? dockFont : bodyFont;
                            float columnWidth = width / longest;
                            for (int i = 0; i < text.Length; i++)
                            {
                                // Each character gets its own saved state, so the translate and
                                // scale do not build up from one character to the next.
                                System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                                string character = text[i].ToString();
                                float actual = graphics.MeasureString(
                                    character, font, 10000, format).Width;
                                graphics.TranslateTransform(left + i * columnWidth, y);
                                // A glyph wider than its column is squeezed horizontally to fit.
                                // Narrower glyphs keep their width and sit at the left of their
                                // slot.
                                graphics.ScaleTransform(
                                    Math.Min(1f, columnWidth / Math.Max(1f, actual)),
                                    1f);
                                graphics.DrawString(character, font, Brushes.Black, 0, 0, format);
                                graphics.Restore(state);
                            }
                            y += lineHeight;
                            currentLine++;
                        }
                        // If not even one line fit on an empty page, the cursor would never move
                        // and paging would never end, so it fails instead.
                        if (y == top && currentLine < lines.Length)
                            throw new InvalidOperationException("Fiş satırı kâğıda sığmıyor. Yazı boyutunu küçültün.");
                        e.HasMorePages = currentLine < lines.Length;
                    }
                    }
                }
            };
            // Each copy is a separate job, and resetting the cursor makes it start from the first
            // line. A copies value of zero or less prints nothing.
            for (int copy = 0; copy < copies; copy++)
            {
                currentLine = 0;
                document.Print();
            }
        }
    }
}
