/*
 * Prints ready-made PNG pages (labels or page images from the web UI) to a Windows printer, one
 * printed page per image. On a label printer each page takes the paper size of its image. On a
 * receipt printer the paper is the roll width and each page is as long as its image; an image
 * wider than the printable strip of BelrevexPrintArea47 is scaled down to it, keeping its aspect
 * ratio, and centred.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

public static class BelrevexImagePrinter68
{
    public class Page
    {
        public byte[] Png;
        public float WMm, HMm;
    }

    static int Hundredths(float mm) { return (int)Math.Round(mm * 100 / 25.4); }

    public static void Print(string printer, List<Page> pages, string title, short copies, bool receipt, int paperMm)
    {
        if (pages == null || pages.Count == 0) return;
        using (PrintDocument pd = BelrevexPrintArea47.NewDocument(printer, title))
        {
            int index = 0;
            Func<Page, PaperSize> paperFor = p => receipt
                ? new PaperSize("BelvaTor " + paperMm + " mm", Hundredths(paperMm), Math.Max(200, Math.Min(32000, Hundredths(p.HMm * Math.Min(1f, BelrevexPrintArea47.Mm(paperMm) / Math.Max(1f, p.WMm)) + 2))))
                : new PaperSize("BelvaTor etiket", Hundredths(p.WMm), Hundredths(p.HMm));
            pd.DefaultPageSettings.PaperSize = paperFor(pages[0]);
            // Every page gets the paper size of its own image.
            pd.QueryPageSettings += delegate(object sender, QueryPageSettingsEventArgs e) { e.PageSettings.PaperSize = paperFor(pages[index]); };
            pd.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                Page page = pages[index];
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.TranslateTransform(-e.PageSettings.HardMarginX * 0.254f, -e.PageSettings.HardMarginY * 0.254f);
                float w = page.WMm, h = page.HMm, x = 0;
                if (receipt)
                {
                    float strip = BelrevexPrintArea47.Mm(paperMm);
                    if (w > strip) { h = h * strip / w; w = strip; }
                    x = (strip - w) / 2;
                }
                using (MemoryStream ms = new MemoryStream(page.Png))
                using (Image img = Image.FromStream(ms))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, x, 0, w, h);
                }
                index++;
                e.HasMorePages = index < pages.Count;
            };
            // Each copy is its own job, and at least one is printed.
            for (int c = 0; c < Math.Max(1, (int)copies); c++) { index = 0; pd.Print(); }
        }
    }
}
