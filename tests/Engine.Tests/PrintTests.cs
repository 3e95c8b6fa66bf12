/*
 * Drives the engine's print routes through an EngineHarness and checks what actually reaches a
 * CUPS queue. Printed runs one job at a time: it waits for the queue to drain, deletes the output
 * file, runs the request, then waits for a new PostScript file. Text converts that same file to
 * plain text, so it must be called right after the Printed call whose paper it inspects. Busy,
 * Printed and Text share the fixed queue name and output path, so every test here depends on that
 * one queue and on earlier jobs having finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Belrevex.Core;
using Xunit;

// E11 printing: receipts, return slips, images, the receipt designer (f34) and kitchen tickets,
// printed through System.Drawing.Printing to the CUPS file queue "BelvaTorTest" that
// tests/cups-setup.sh makes (a Generic PostScript queue writing /tmp/belvator-print/out.ps).
public class PrintTests
{
    const string Queue = "BelvaTorTest", Output = "/tmp/belvator-print/out.ps";
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
    /// <summary>
    /// Header value the engine accepts as the approval password until it is changed; the return and
    /// cancel routes below need it.
    /// </summary>
    static readonly Dictionary<string, string> Approve = new Dictionary<string, string> { { "X-Belrevex-Approve", "1453" } };
    /// <summary>
    /// Ok and Err assert the response's ok flag one way or the other. Ok passes the engine's error
    /// text as the failure message, so a refused call shows why it failed.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }
    static string Err(JObj r) { Assert.False(r.Bool("ok")); return r.Str("error"); }
    /// <summary>
    /// Posts a request that is expected to fail and returns only its error text, for the refusal
    /// checks below.
    /// </summary>
    static string No(EngineHarness e, string t, string path, object body) { return Err(e.Api("POST", path, body, t)); }

    /// The queue's pending jobs, as lpstat lists them.
    static bool Busy()
    {
        // lpstat -o lists only queued or printing jobs, so any non-blank output means the queue
        // still holds work.
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("lpstat", "-o " + Queue) { UseShellExecute = false, RedirectStandardOutput = true });
        // Standard output is read to the end before WaitForExit so that a full pipe cannot block
        // the child process.
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return o.Trim().Length > 0;
    }

    /// Runs a print request on an idle queue and waits until the queue has written its PostScript file.
    static JObj Printed(Func<JObj> print)
    {
        // Up to 150 polls of 100 ms, about 15 seconds, for earlier jobs to clear. Otherwise the
        // file deleted next could be rewritten by a previous job and mistaken for this one.
        for (int i = 0; i < 150 && Busy(); i++) Thread.Sleep(100);
        File.Delete(Output);
        JObj r = Ok(print());
        // The file can appear before the job has finished writing, so the loop also waits for the
        // queue to empty. After 15 seconds it falls through to the assertions.
        for (int i = 0; i < 150 && (!File.Exists(Output) || Busy()); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Output), "no print job reached " + Output);
        // Only the first line is checked for the PostScript header, which proves a job was
        // rendered but not what it contains.
        using (var f = new StreamReader(Output)) Assert.StartsWith("%!PS", f.ReadLine());
        return r;
    }

    /// The printed job's text in drawing order (Ghostscript's ps2pdf, then poppler's pdftotext; both come with cups).
    static string Text()
    {
        // ps2pdf writes PDF to standard output, and pdftotext reads it from standard input. -raw
        // keeps content-stream order, so the two cells of a receipt row come out on consecutive
        // lines, as the newline-joined assertions expect.
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"ps2pdf " + Output + " - | pdftotext -raw - -\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return o;
    }

    [Fact]
    public void SaleReturnTestAndImagePrintsReachThePrinterQueue()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            Ok(e.Api("POST", "/api/settings/save", U.O("businessName", "Deneme Market", "printerName", Queue), t));
            string pid = Ok(e.Api("POST", "/api/product/save", U.O("name", "Elma", "salePrice", 10, "vat", 1, "stock", 5, "unit", "Adet"), t)).Obj("product").Str("id");
            string sid = Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", pid, "qty", 2)), "payment", "Nakit", "received", 50), t)).Obj("sale").Str("id");
            // The test print answers with the queue it used, which must be the one just saved in
            // the settings.
            Assert.Equal(Queue, Printed(() => e.Api("POST", "/api/print/test", new JObj(), t)).Str("printer"));
            Printed(() => e.Api("POST", "/api/print/sale", U.O("id", sid), t));
            // The two-column rows reach the paper: the date, the line's amount and the total.
            string paper = Text();
            Assert.Contains("TARİH\n" + DateTime.Now.ToString("dd.MM.yyyy"), paper);
            // 2 × 10,00 = 20,00 TL. The line amount and the total are equal because the sale has
            // only one item.
            Assert.Contains("Elma\n2 Adet x\n10,00\n20,00 TL", paper); Assert.Contains("TOPLAM\n20,00 TL", paper);
            string rid = Ok(e.Api("POST", "/api/sale/return", U.O("saleId", sid, "lines", new JArr(U.O("index", 0, "qty", 1))), t, Approve)).Obj("ret").Str("id");
            Printed(() => e.Api("POST", "/api/print/return", U.O("id", rid), t));
            // One 50 × 30 mm page holding the small inline PNG; the response counts the pages that
            // were sent.
            Assert.Equal(1L, Printed(() => e.Api("POST", "/api/print/image", U.O("pages", new JArr(U.O("png", Png, "wMm", 50, "hMm", 30))), t)).Int("pages"));
        }
    }

    [Fact]
    public void ReceiptTextFollowsPaperWidthAndSettingsAndRefusesWhatCannotBePrinted()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // No printer is chosen here, so the later test print goes through the default-queue
            // path. A 58 mm paper width should give lines of at most 32 characters.
            Ok(e.Api("POST", "/api/settings/save", U.O("businessName", "Deneme Market", "paperWidth", "58", "receiptFooter", "Yine bekleriz", "receiptShowBranch", false), t));
            string[] lines = Ok(e.Api("POST", "/api/print/preview", new JObj(), t)).Arr("lines").Select(Json.ToStr).ToArray();
            // The business name is printed upper-cased and padded as the first line, hence the
            // Trim.
            Assert.Equal("DENEME MARKET", lines[0].Trim());
            // receiptShowBranch false drops the branch line from the receipt.
            Assert.DoesNotContain(lines, l => l.Contains("MERKEZ ŞUBE"));
            Assert.Contains(lines, l => l.Contains("Yine bekleriz"));
            Assert.Contains(lines, l => l.StartsWith("TOPLAM") && l.EndsWith("70,00 TL"));
            // Every line must fit the 32-character width; a failing line is shown in the assertion
            // message.
            Assert.All(lines, l => Assert.True(l.Length <= 32, l));
            // with no printer chosen the system default queue is used
            Assert.Equal(Queue, Printed(() => e.Api("POST", "/api/print/test", new JObj(), t)).Str("printer"));

            // Unknown ids and empty or undersized image pages are refused before anything is
            // queued, so these calls use No rather than Printed.
            Assert.Contains("Satış bulunamadı", No(e, t, "/api/print/sale", U.O("id", "yok")));
            Assert.Contains("İade kaydı bulunamadı", No(e, t, "/api/print/return", U.O("id", "yok")));
            Assert.Contains("Yazdırılacak sayfa yok", No(e, t, "/api/print/image", U.O("pages", new JArr())));
            // A 5 mm page width is refused, while the other test accepts 50 mm.
            Assert.Contains("ölçüsü geçersiz", No(e, t, "/api/print/image", U.O("pages", new JArr(U.O("png", Png, "wMm", 5, "hMm", 30)))));
            string pid = Ok(e.Api("POST", "/api/product/save", U.O("name", "Elma", "salePrice", 10, "vat", 1, "stock", 5, "unit", "Adet"), t)).Obj("product").Str("id");
            string sid = Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", pid, "qty", 1)), "payment", "Nakit", "received", 10), t)).Obj("sale").Str("id");
            // The sale is cancelled with approval, and printing its receipt is then refused.
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", sid), t, Approve));
            Assert.Contains("İptal edilmiş", No(e, t, "/api/print/sale", U.O("id", sid)));
        }
    }

    [Fact]
    public void ReceiptDesignerKeepsOnlyKnownElementsWithinLimitsAndClearsOnEmpty()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // Every field of this design is out of range or unknown, so the saved copy shows how
            // the engine normalizes each one.
            JObj design = U.O("enabled", true, "paper", 200, "margin", 3, "bands", U.O("header", U.O("height", 12, "elems", new JArr(
                U.O("type", "text", "text", "Merhaba", "font", "Bad;Font", "size", 100, "align", "middle", "showIf", "customerName"),
                U.O("type", "script", "text", "x"),
                U.O("type", "image", "src", "http://example.invalid/logo.png"),
                U.O("type", "line", "lineWidth", 9, "dash", "dot")))));
            JObj saved = Ok(e.Api("POST", "/api/f34/save", U.O("receipt", design), t)).Obj("f34").Obj("receipt");
            // A paper width of 200 is stored as 120.
            Assert.Equal(120L, saved.Int("paper"));
            JArr elems = saved.Obj("bands").Obj("header").Arr("elems");
            // The script element and the image with a remote src are dropped; the kept text and
            // line keep their order.
            Assert.Equal(new[] { "text", "line" }, elems.Objs().Select(x => x.Str("type")));
            JObj text = elems.Objs().First();
            // The font name containing a semicolon falls back to Arial. Size 100 is capped at 72,
            // the unknown align "middle" becomes left, and showIf is kept as sent.
            Assert.Equal("Arial", text.Str("font"));
            Assert.Equal(72, text.Num("size"));
            Assert.Equal("left", text.Str("align"));
            Assert.Equal("customerName", text.Str("showIf"));
            // lineWidth 9 is capped at 5.
            Assert.Equal(5, elems.Objs().Last().Num("lineWidth"));
            // The design sent no item band, and the engine fills one in with height 6.
            Assert.Equal(6, saved.Obj("bands").Obj("item").Num("height"));
            // Saving an empty body clears the receipt design, and a designer test print is then
            // refused.
            Assert.Null(Ok(e.Api("POST", "/api/f34/save", new JObj(), t)).Obj("f34").Obj("receipt"));
            Assert.Contains("Tasarım boş", No(e, t, "/api/f34/test", new JObj()));
        }
    }

    [Fact]
    public void KitchenTicketsPrintOnTheStationPrinterAndFailVisiblyWithoutIt()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            string t = e.Login();
            // This station object is reused below with a new printer name; Set changes it in
            // place.
            JObj station = U.O("id", "mutfak", "name", "Mutfak", "printerName", Queue, "enabled", true, "mode", "all", "paperWidth", "80", "fontSize", 11, "copies", 1);
            JObj cfg = Ok(e.Api("POST", "/api/restaurant/preparationSave", U.O("revision", 0, "enabled", true, "stations", new JArr(station)), t)).Obj("config");
            // A save sent with the current revision 0 raises the revision to 1.
            Assert.Equal(1L, cfg.Int("revision"));
            // Sending revision 0 again is refused as changed elsewhere, because the stored
            // revision is now 1.
            Assert.Contains("başka bir ekranda", No(e, t, "/api/restaurant/preparationSave", U.O("revision", 0, "enabled", true, "stations", new JArr(station))));
            // The test ticket goes through Printed, so it really reaches the queue. The job is
            // recorded as sent after one attempt.
            JObj job = Printed(() => e.Api("POST", "/api/restaurant/preparationTest", U.O("id", "mutfak"), t)).Arr("jobs").Objs().First();
            Assert.Equal("sent", job.Str("status"));
            Assert.Equal(1L, job.Int("attempts"));
            JArr rows = Ok(e.Api("POST", "/api/restaurant/preparationPreview", U.O("id", "mutfak"), t)).Arr("rows");
            // The first preview row is the station name, upper-cased.
            Assert.Equal("MUTFAK", rows.Objs().First().Str("t"));

            station.Set("printerName", "Olmayan Yazıcı");
            // Resaved with revision 1, the value returned by the first save.
            Ok(e.Api("POST", "/api/restaurant/preparationSave", U.O("revision", 1, "enabled", true, "stations", new JArr(station)), t));
            // The jobs list still holds the earlier sent job, so the failed one is picked by its
            // status. There is no wait on the queue here.
            JObj failed = Ok(e.Api("POST", "/api/restaurant/preparationTest", U.O("id", "mutfak"), t)).Arr("jobs").Objs().First(j => j.Str("status") != "sent");
            Assert.Equal("failed", failed.Str("status"));
            Assert.Contains("Olmayan Yazıcı", failed.Str("error"));
            // The failed job reports 0 attempts, where the sent one reported 1.
            Assert.Equal(0L, failed.Int("attempts"));
            Assert.Contains("Önce bölümü", No(e, t, "/api/restaurant/preparationTest", U.O("id", "yok")));
        }
    }
}
