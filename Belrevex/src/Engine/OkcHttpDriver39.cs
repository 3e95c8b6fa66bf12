/*
 * Posts a sale as JSON to a fiscal bridge over HTTP and maps its reply to a result. The sent flag
 * separates two kinds of failure. Errors before the request body left this machine are reported as
 * failed. Later errors are reported as unknown, because the register may already have printed. A
 * placeholder driver stands in for devices without an integration and always fails.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Belrevex.Core;

namespace Belrevex.Engine
{
    // HTTP köprü — ÖKC bu bilgisayarda değil, yerel ağdaki bir Windows köprü makinesinde.
    public sealed class OkcHttpDriver39 : IOkcDriver39
    {
        public string Id { get { return "http"; } }
        public bool Ready { get { return true; } }
        public OkcResult39 Sale(OkcRequest39 r, OkcConfig39 cfg, CancellationToken ct)
        {
            bool sent = false;
            try
            {
                var target = U.O("fiscalHost", cfg.Host, "fiscalPort", (long)cfg.Port, "fiscalEndpoint", cfg.Endpoint);
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(App.LocalFiscalUri63(target));
                req.Proxy = null; // yerel URL; Windows proxy'sine gitmesin
                req.AllowAutoRedirect = false;
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Timeouts below five seconds are raised to five. The whole request and each
                // stream read or write both use this value.
                req.Timeout = Math.Max(5, cfg.TimeoutSec) * 1000;
                req.ReadWriteTimeout = req.Timeout;
                var body = U.O("txId", r.TxId, "receiptNo", r.ReceiptNo, "payment", r.Payment,
                    "total", r.Total, "cash", r.Cash, "card", r.Card, "credit", r.Credit, "other", r.Other,
                    "meal", r.Meal, "mealBrand", r.MealBrand, "discount", r.Discount, "cashier", r.Cashier,
                    "items", new JArr(r.Lines.Select(l => (object)U.O("name", l.Name, "barcode", l.Barcode, "unit", l.Unit, "qty", l.Qty, "unitPrice", l.UnitPrice, "total", l.Total, "vat", l.Vat))));
                var bytes = System.Text.Encoding.UTF8.GetBytes(Json.Write(body));
                req.ContentLength = bytes.Length;
                // Cancellation aborts the request, which makes the blocked call throw and land in
                // the general catch below.
                using (ct.Register(delegate { try { req.Abort(); } catch { } }))
                {
                    using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    // From here on the body has reached the network, so a later error cannot prove
                    // the register did nothing.
                    sent = true;
                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        string text = sr.ReadToEnd();
                        JObj o = null;
                        try { o = Json.Parse(text) as JObj; } catch { }
                        string s2 = o != null ? o.Str("status") : "";
                        // Only an explicit declined or failed status is passed through. Any other
                        // reply, including text that is not a JSON object, becomes approved with
                        // whatever fields it carried.
                        if (s2 == "declined" || s2 == "failed") return OkcResult39.Of(s2, o.Str("message"));
                        return new OkcResult39
                        {
                            Status = "approved", Message = o != null ? o.Str("message") : "",
                            FiscalNo = o != null ? o.Str("fiscalNo") : "", ZNo = o != null ? o.Str("zNo") : "",
                            EkuNo = o != null ? o.Str("ekuNo") : "", CardInfo = o != null ? o.Str("cardInfo") : "", AuthCode = o != null ? o.Str("authCode") : ""
                        };
                    }
                }
            }
            // 4xx: köprü isteği reddetti, işlem yazarkasaya gitmedi.
            catch (System.Net.WebException we) when (we.Response is System.Net.HttpWebResponse hr && (int)hr.StatusCode >= 400 && (int)hr.StatusCode < 500)
            {
                // Only 4xx replies land here. A 5xx reply falls through to the general catch and
                // reports unknown, since the body was already sent.
                using (hr) return OkcResult39.Of("failed", "Köprü işlemi kabul etmedi (" + ((int)hr.StatusCode) + ").");
            }
            catch (Exception ex)
            {
                // Bağlantı hiç kurulamadıysa istek gitmemiştir.
                if (OkcNet39.ConnectFailure(ex)) sent = false;
                return OkcResult39.Of(sent ? "unknown" : "failed", (sent ? "Yazarkasadan yanıt alınamadı: " : "Yazarkasaya bağlanılamadı: ") + ex.Message);
            }
        }
    }

    public sealed class OkcPendingDriver39 : IOkcDriver39
    {
        private readonly string id;
        public OkcPendingDriver39(string id) { this.id = id; }
        public string Id { get { return id; } }
        /// <summary>
        /// Ready is false, and Sale returns failed without contacting any device.
        /// </summary>
        public bool Ready { get { return false; } }
        public OkcResult39 Sale(OkcRequest39 r, OkcConfig39 cfg, CancellationToken ct)
        {
            return OkcResult39.Of("failed", "Bu cihazın entegrasyonu henüz eklenmedi.");
        }
    }
}
