/*
 * Drives a local bridge program that operates the fiscal register for a vendor. It talks to the
 * bridge over HTTP on the loopback address, using a token read from the bridge's config file. Call
 * is the single request path: it sets the sent flag once the bridge may have received the request,
 * and it turns error replies into UserError. Sale, Resume and Abort build bodies for Call and
 * normalise the status strings in its replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Belrevex.Core;

namespace Belrevex.Engine
{
    // ÖN YÜZ — yerel ÖKC Köprüsü. Mali fişi ÖKC kendi keser, BelvaTor ASLA basmaz.
    public sealed class OkcBridgeDriver39 : IOkcDriver39, IOkcResumable39
    {
        private readonly string vendor;
        public OkcBridgeDriver39(string v) { vendor = v; }
        public string Id { get { return vendor; } }
        public bool Ready { get { return true; } }

        public static string Dir
        {
            get
            {
                var custom = Environment.GetEnvironmentVariable("BELREVEX_OKC_BRIDGE_DIR");
                return string.IsNullOrEmpty(custom) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaTor", "OkcKoprusu") : custom;
            }
        }
        public static JObj BridgeConfig()
        {
            string path = Path.Combine(Dir, "config.json");
            if (!File.Exists(path)) throw new UserError("BelvaTor Yazarkasa Bağlantısı programı bu bilgisayarda henüz açılmadı. Birkaç saniye bekleyip tekrar deneyin; düzelmezse BelvaTor’u yeniden başlatın.");
            var o = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as JObj;
            // A config whose token is shorter than 32 characters is rejected before any request is
            // made.
            if (o == null || o.Str("token").Length < 32) throw new UserError("ÖKC Köprüsü ayar dosyası okunamadı.");
            return o;
        }
        // sent yalnız "istek köprüye iletilmiş olabilir mi" demek.
        public static JObj Call(string method, string path, JObj body, int timeoutMs, out bool sent)
        {
            sent = false;
            var bc = BridgeConfig();
            // A listenPort of 1024 or below falls back to 9075. For example, 80 becomes 9075,
            // while 9100 is kept.
            int port = U.I(bc["listenPort"]) > 1024 ? U.I(bc["listenPort"]) : 9075;
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            req.Proxy = null;
            req.AllowAutoRedirect = false;
            req.Method = method;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Headers["X-Belrevex-Bridge"] = bc.Str("token");
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(Json.Write(body));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            // This is set before GetResponse: after the body is written, or straight away for a
            // bodiless request. Any later failure therefore leaves sent true. Sale re-checks for
            // connect failures; Resume does not.
            sent = true;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Json.Parse(sr.ReadToEnd()) as JObj ?? new JObj();
            }
            catch (WebException we) when (we.Response is HttpWebResponse)
            {
                // An HTTP error status becomes a UserError, carrying the bridge's error text when
                // the body is a JSON object that has one. The caller then maps the error by the
                // sent flag.
                using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                {
                    JObj bad = null; try { bad = Json.Parse(sr.ReadToEnd()) as JObj; } catch { }
                    throw new UserError(bad != null && bad.Str("error").Length > 0 ? "ÖKC Köprüsü: " + bad.Str("error") : "ÖKC Köprüsü yanıtı uygun değil.");
                }
            }
        }
        public static JObj Status()
        {
            // A UserError passes through unchanged. Any other failure, such as a refused
            // connection, becomes one generic UserError.
            try { bool s; return Call("GET", "/api/status", null, 3000, out s); }
            catch (UserError) { throw; }
            catch (Exception) { throw new UserError("BelvaTor Yazarkasa Bağlantısı programı çalışmıyor. Birkaç saniye bekleyip tekrar deneyin; düzelmezse BelvaTor’u yeniden başlatın."); }
        }
        public OkcResult39 Resume(OkcRequest39 r, string docId, OkcConfig39 cfg, CancellationToken ct)
        {
            // Failures before the request may have gone out yield "paper" with the original docId,
            // so the same receipt can be retried. Failures after that yield "unknown".
            bool sent = false;
            try
            {
                // The timeout is the device timeout, at least 10 seconds, plus 10 more. TimeoutSec
                // 120 gives 130000 ms, and 0 gives 20000 ms.
                var j = Call("POST", "/api/resume", U.O("txId", r.TxId, "docId", docId, "vendor", vendor, "device", cfg.DeviceId), (Math.Max(10, cfg.TimeoutSec) + 10) * 1000, out sent);
                string st = j.Str("status");
                // "declined" is not accepted here, so a declined resume reads as unknown.
                if (!U.In(st, "approved", "failed", "unknown", "paper")) st = "unknown";
                return new OkcResult39 { Status = st, Message = j.Str("message"), FiscalNo = j.Str("fiscalNo"), ZNo = j.Str("zNo"), EkuNo = j.Str("ekuNo"), CardInfo = j.Str("cardInfo"), AuthCode = j.Str("authCode"), DocId = j.Str("docId").Length > 0 ? j.Str("docId") : docId };
            }
            catch (UserError ex) { return new OkcResult39 { Status = sent ? "unknown" : "paper", Message = ex.Message, DocId = docId }; }
            catch (Exception ex) { return new OkcResult39 { Status = sent ? "unknown" : "paper", Message = "ÖKC Köprüsüne ulaşılamadı: " + ex.Message, DocId = docId }; }
        }
        public bool Abort(string txId, string docId, OkcConfig39 cfg, out string message)
        {
            message = "";
            try
            {
                bool sent;
                // Abort waits up to 70 seconds and returns the bridge's cancelled flag. Any error
                // returns false with its message.
                var j = Call("POST", "/api/abort", U.O("txId", txId, "docId", docId, "vendor", vendor, "device", cfg.DeviceId), 70000, out sent);
                message = j.Str("message");
                return j.Bool("cancelled");
            }
            catch (Exception ex) { message = ex.Message; return false; }
        }
        public OkcResult39 Sale(OkcRequest39 r, OkcConfig39 cfg, CancellationToken ct)
        {
            if (vendor == "hugin")
            {
                // For hugin, the HuginApi79 sync runs first. If it throws, the sale ends as failed
                // before the bridge is contacted.
                try { HuginApi79.Sync(cfg, cfg.Merchant); }
                catch (Exception ex) { return OkcResult39.Of("failed", ex.Message); }
            }
            var body = U.O("vendor", vendor, "device", cfg.DeviceId, "txId", r.TxId, "receiptNo", r.ReceiptNo, "payment", r.Payment,
                "total", r.Total, "cash", r.Cash, "card", r.Card, "credit", r.Credit, "other", r.Other, "meal", r.Meal, "mealBrand", r.MealBrand,
                "discount", r.Discount, "cashier", r.Cashier, "timeoutSec", (long)Math.Max(10, cfg.TimeoutSec),
                "items", new JArr(r.Lines.Select(l => U.O("name", l.Name, "barcode", l.Barcode, "unit", l.Unit, "qty", l.Qty, "unitPrice", l.UnitPrice, "total", l.Total, "vat", l.Vat))));
            // On cancellation, a best-effort /api/cancel is posted for this txId with a 3 second
            // timeout, and any error from it is swallowed. The registration ends when Sale
            // returns.
            bool sent = false;
            // İptal edilince köprünün devam eden satışı da kesilsin
            using (ct.Register(delegate { try { bool s; Call("POST", "/api/cancel", U.O("txId", r.TxId), 3000, out s); } catch { } }))
            try
            {
                // The HTTP timeout is ten seconds longer than the timeoutSec sent in the body.
                // With TimeoutSec 5, both use the minimum: 10 s in the body and 20000 ms here.
                var j = Call("POST", "/api/sale", body, (Math.Max(10, cfg.TimeoutSec) + 10) * 1000, out sent);
                string status = j.Str("status");
                // Any status outside the five known values, including an empty one, becomes
                // unknown.
                if (!U.In(status, "approved", "declined", "failed", "unknown", "paper")) status = "unknown";
                return new OkcResult39 { Status = status, Message = j.Str("message"), FiscalNo = j.Str("fiscalNo"), ZNo = j.Str("zNo"), EkuNo = j.Str("ekuNo"),
                    CardInfo = j.Str("cardInfo"), AuthCode = j.Str("authCode"), DocId = j.Str("docId") };
            }
            catch (UserError ex) { return OkcResult39.Of(sent ? "unknown" : "failed", ex.Message); }
            catch (Exception ex)
            {
                // Yanıt gelmese de kart çekilmiş olabileceği için unknown; yalnız bağlantı
                // hiç kurulamadıysa sent'i false bırak.
                if (OkcNet39.ConnectFailure(ex)) sent = false;
                return OkcResult39.Of(sent ? "unknown" : "failed", (sent ? "ÖKC Köprüsünden yanıt alınamadı: " : "ÖKC Köprüsüne bağlanılamadı (program kapalı olabilir): ") + ex.Message);
            }
        }
    }
}
