/*
 * The shared core of the back-office (f26) module: the state object that InvokeF26, F26Public and
 * the accounting, invoice, cheque and POS helpers all work on, the number/date/money/phone readers
 * they validate request bodies with, campaign storage and pricing, bank movements, and SMS
 * sending through Netgsm with its password kept outside the state like the WhatsApp token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Creates the missing f26 lists and settings blocks and returns the live object. Existing
        /// values are never replaced, so calling it again changes nothing.
        /// </summary>
        public JObj InitializeF26()
        {
            InitializeOperationsState();
            JObj f = State.ObjOrNew("f26");
            foreach (string k in new[] { "campaigns", "couriers", "deliveries", "banks", "bankTx", "invoices", "cheques", "smsLog" })
                if (!(f[k] is JArr)) f.Set(k, new JArr());
            if (!(f["deliveryMeta"] is JObj)) f.Set("deliveryMeta", new JObj());
            // The loyalty defaults are the ones loyalty/save falls back to for empty fields.
            if (!(f["loyalty"] is JObj)) f.Set("loyalty", U.O("enabled", false, "perLira", 0.1, "pointValue", 0.05, "minRedeem", 100L));
            if (!(f["sms"] is JObj)) f.Set("sms", U.O("enabled", false, "user", "", "header", "", "hasPassword", false,
                "debtTemplate", "Sayın {ad}, güncel borç bakiyeniz {borc} TL'dir. Ödemeniz için teşekkür ederiz.",
                "iysEnabled", false, "iysBrandCode", "", "iysSource", "HS_FIZIKSEL_ORTAM"));
            if (!(f["kiosk"] is JObj)) f.Set("kiosk", U.O("enabled", false, "token", "", "seq", 0L));
            foreach (string k in new[] { "invoiceSeq", "deliverySeq" })
                if (!f.Has(k)) f.Set(k, 0L);
            return f;
        }

        /// <summary>
        /// Reads a yyyy-MM-dd date; a longer ISO value keeps its date part. A blank value gives ""
        /// unless required is set.
        /// </summary>
        public string F26Date(object value, string label, bool required = false)
        {
            string s = Json.ToStr(value).Trim();
            if (s.Length == 0)
            {
                if (required) throw new UserError(label + " boş bırakılamaz.");
                return "";
            }
            DateTime d;
            if (s.Length < 10 || !DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", U.Inv, System.Globalization.DateTimeStyles.None, out d))
                throw new UserError(label + " geçersiz.");
            return d.ToString("yyyy-MM-dd", U.Inv);
        }

        /// <summary>
        /// Like OperationNumber, but a blank value gives def instead of an error. The bounds are
        /// inclusive.
        /// </summary>
        public double F26Number(object value, double min, double max, string label, double def = 0)
        {
            if (value == null || string.IsNullOrWhiteSpace(Json.ToStr(value))) return def;
            double n;
            if (!double.TryParse(Json.ToStr(value), System.Globalization.NumberStyles.Float, U.Inv, out n) || U.Bad(n) || n < min || n > max)
                throw new UserError(label + " geçersiz veya sınır dışında.");
            return n;
        }

        /// <summary>Two decimals, halves away from zero: 2.345 gives 2.35.</summary>
        public static double F26Money(double v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The ten-digit mobile number without 0 or 90 in front ("0532 111 22 33" gives
        /// "5321112233"), or "" when the text is not a Turkish mobile number.
        /// </summary>
        public static string F26Phone(string phone)
        {
            string d = Regex.Replace(phone ?? "", "\\D", "");
            if (d.StartsWith("90") && d.Length == 12) d = d.Substring(2);
            if (d.StartsWith("0") && d.Length == 11) d = d.Substring(1);
            return d.Length == 10 && d[0] == '5' ? d : "";
        }

        /// <summary>
        /// A bank movement. A blank date is today; the ref ties the movement to the invoice,
        /// cheque or ledger entry that made it.
        /// </summary>
        public static JObj BankTx(string accountId, string type, double amount, string desc, string reference, string userName, string date = null)
        {
            return U.O("id", U.NewId(), "accountId", accountId, "type", type, "amount", F26Money(amount), "desc", desc ?? "",
                "ref", reference ?? "", "date", string.IsNullOrEmpty(date) ? DateTime.Now.ToString("yyyy-MM-dd", U.Inv) : date,
                "userName", userName ?? "", "createdAt", U.NowIso());
        }

        /// <summary>
        /// Validates and stores a campaign. "percent" takes a share of the matching lines,
        /// "amount" a fixed sum off them, and "buyxpayy" makes every buyQty units of a line cost
        /// payQty (3 al 2 öde). Scope "category" or "product" narrows the lines it applies to.
        /// </summary>
        JObj SaveF26Campaign(JObj b)
        {
            JObj d = InitializeF26();
            JObj existing = U.B(b["id"]) ? JArrExt.FindByIdCi(d.ArrOrNew("campaigns"), b.Str("id")) : null;
            string type = b.Str("type");
            if (!U.In(type, "percent", "amount", "buyxpayy")) throw new UserError("Kampanya türünü seçin.");
            string scope = U.In(b.Str("scope"), "category", "product") ? b.Str("scope") : "all";
            var productIds = new JArr();
            if (scope == "product")
            {
                foreach (object x in b.Arr("productIds") ?? new JArr())
                {
                    JObj p = FindProduct(Json.ToStr(x));
                    if (p == null) throw new UserError("Ürün bulunamadı.");
                    productIds.Add(p.Str("id"));
                }
                if (productIds.Count == 0) throw new UserError("Kampanyaya ürün ekleyin.");
            }
            JObj campaign = U.O("id", existing != null ? existing["id"] : U.NewId(),
                "name", ReadRestaurantText(b["name"], 80, true),
                "type", type, "scope", scope,
                "category", scope == "category" ? ReadRestaurantText(b["category"], 80, true) : "",
                "productIds", productIds,
                "percent", F26Number(b["percent"], 0, 100, "İndirim yüzdesi"),
                "amount", F26Money(F26Number(b["amount"], 0, 100000000, "İndirim tutarı")),
                "buyQty", (long)F26Number(b["buyQty"], 0, 1000, "Alınan adet"),
                "payQty", (long)F26Number(b["payQty"], 0, 1000, "Ödenen adet"),
                "minTotal", F26Money(F26Number(b["minTotal"], 0, 100000000, "Alt sınır")),
                "startDate", F26Date(b["startDate"], "Başlangıç tarihi"),
                "endDate", F26Date(b["endDate"], "Bitiş tarihi"),
                "active", !b.Has("active") || b.Bool("active"),
                "createdAt", existing != null ? existing["createdAt"] : U.NowIso(),
                "updatedAt", U.NowIso());
            if (type == "percent" && campaign.Num("percent") <= 0) throw new UserError("İndirim yüzdesini girin.");
            if (type == "amount" && campaign.Num("amount") <= 0) throw new UserError("İndirim tutarını girin.");
            if (type == "buyxpayy" && (campaign.Num("payQty") < 1 || campaign.Num("buyQty") <= campaign.Num("payQty")))
                throw new UserError("Alınan adet ödenen adetten büyük olmalı (ör. 3 al 2 öde).");
            if (U.B(campaign["startDate"]) && U.B(campaign["endDate"]) && string.CompareOrdinal(campaign.Str("endDate"), campaign.Str("startDate")) < 0)
                throw new UserError("Bitiş tarihi başlangıçtan önce olamaz.");
            Upsert(d.ArrOrNew("campaigns"), campaign);
            return campaign;
        }

        /// <summary>
        /// Prices the campaigns over sale lines (productId, qty, unitPrice, total, category).
        /// campaigns null means the stored list. Active campaigns inside their dates apply in list
        /// order, each to what earlier ones left of a line, so a line never goes below zero.
        /// Returns the total discount and one entry per campaign that gave one.
        /// </summary>
        public JObj F26CampaignResult(List<JObj> items, JArr campaigns)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
            double[] left = items.Select(i => Math.Max(0, i.Num("total"))).ToArray();
            double subtotal = left.Sum(), total = 0;
            var lines = new JArr();
            foreach (JObj k in (campaigns ?? InitializeF26().ArrOrNew("campaigns")).Objs())
            {
                if (!k.Bool("active")) continue;
                if (U.B(k["startDate"]) && string.CompareOrdinal(today, k.Str("startDate")) < 0) continue;
                if (U.B(k["endDate"]) && string.CompareOrdinal(today, k.Str("endDate")) > 0) continue;
                JArr ids = k.Arr("productIds");
                List<int> match = Enumerable.Range(0, items.Count).Where(i => left[i] > 0 && (k.Str("scope") == "category" ? U.Eq(items[i].Str("category"), k.Str("category"))
                    : k.Str("scope") != "product" || (ids != null && ids.Any(x => U.Eq(Json.ToStr(x), items[i].Str("productId")))))).ToList();
                double matched = match.Sum(i => left[i]);
                if (match.Count == 0 || (k.Num("minTotal") > 0 && matched + 0.001 < k.Num("minTotal"))) continue;
                var off = new Dictionary<int, double>();
                if (k.Str("type") == "buyxpayy")
                {
                    long buy = U.L(k["buyQty"]), pay = U.L(k["payQty"]);
                    if (buy <= pay || pay < 1) continue;
                    // Every full group of buy units gets buy-pay units free: 7 units at 3 al 2 öde
                    // give 2 free units.
                    foreach (int i in match) off[i] = Math.Min(left[i], Math.Floor(items[i].Num("qty") / buy + 1e-9) * (buy - pay) * items[i].Num("unitPrice"));
                }
                else
                {
                    double a = k.Str("type") == "amount" ? Math.Min(k.Num("amount"), matched) : matched * k.Num("percent") / 100;
                    foreach (int i in match) off[i] = a * left[i] / matched;
                }
                double amount = F26Money(off.Values.Sum());
                if (amount <= 0) continue;
                foreach (KeyValuePair<int, double> o in off) left[o.Key] = Math.Max(0, left[o.Key] - o.Value);
                lines.Add(U.O("id", k["id"], "name", k["name"], "amount", amount));
                total += amount;
            }
            // As with coupons, the sale never drops to zero.
            return U.O("amount", F26Money(Math.Min(total, Math.Max(0, subtotal - 0.01))), "lines", lines);
        }

        private string F26SmsSecretFile => Path.Combine(SysDir, "sms-password.bin");
        /// <summary>
        /// Kept like the WhatsApp token: DPAPI for the current Windows user, with the same plain
        /// fallback where DPAPI is not available.
        /// </summary>
        private void SaveF26SmsSecret(string password)
        {
            var b = Encoding.UTF8.GetBytes(password);
            try { b = System.Security.Cryptography.ProtectedData.Protect(b, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); File.WriteAllBytes(F26SmsSecretFile, b); }
            catch { File.WriteAllText(F26SmsSecretFile, "P:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password))); }
        }
        /// <summary>"" when no password was saved.</summary>
        private string ReadF26SmsSecret()
        {
            var p = F26SmsSecretFile;
            if (!File.Exists(p)) return "";
            var b = File.ReadAllBytes(p);
            if (b.Length >= 2 && b[0] == (byte)'P' && b[1] == (byte)':') return Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.ASCII.GetString(b, 2, b.Length - 2)));
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(b, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Sends one text to the given phones through Netgsm, 100 numbers per request. Phones are
        /// normalised by F26Phone and repeats dropped. Commercial texts ask Netgsm to filter by
        /// İYS consent. The attempt is logged in smsLog either way; the log entry is returned,
        /// and a failure with nothing sent throws after saving the log.
        /// </summary>
        public JObj SendF26Sms(IEnumerable<string> phones, string message, bool commercial)
        {
            var state = InitializeF26();
            var sms = state.Obj("sms");
            if (!sms.Bool("enabled")) throw new UserError("SMS gönderimi kapalı. Ayarlardan Netgsm bilgilerini girip açın.");
            var secret = ReadF26SmsSecret();
            if (sms.Str("user").Length == 0 || secret.Length == 0 || sms.Str("header").Length == 0)
                throw new UserError("SMS için Netgsm kullanıcı adı, şifre ve başlık gerekli.");
            message = (message ?? "").Trim();
            if (message.Length == 0) throw new UserError("Mesaj boş olamaz.");
            if (message.Length > 900) throw new UserError("Mesaj en fazla 900 karakter olabilir.");
            var numbers = phones.Select(F26Phone).Where(x => x.Length > 0).Distinct().ToList();
            if (numbers.Count == 0) throw new UserError("Geçerli cep telefonu numarası yok.");
            int sent = 0; var errs = new List<string>();
            for (int o = 0; o < numbers.Count; o += 100)
            {
                var chunk = numbers.Skip(o).Take(100).ToList();
                string url = "https://api.netgsm.com.tr/sms/send/get?usercode=" + Uri.EscapeDataString(sms.Str("user"))
                    + "&password=" + Uri.EscapeDataString(secret) + "&gsmno=" + string.Join(",", chunk)
                    + "&message=" + Uri.EscapeDataString(message) + "&msgheader=" + Uri.EscapeDataString(sms.Str("header"))
                    + "&dil=TR&iysfilter=" + (commercial ? "11" : "0");
                string reply;
                try { reply = (TestSmsHttp != null ? TestSmsHttp(url) : MpHttp("netgsm", "Netgsm", "GET", url, null, null, "text/plain", 30000).Text) ?? ""; }
                catch (UserError ue) { errs.Add(ue.Message); continue; }
                // Netgsm answers "00 <job id>" (also 01/02) when the job is taken, otherwise a
                // bare error code.
                string code = reply.Trim().Split(' ', '\r', '\n')[0];
                if (U.In(code, "00", "01", "02")) { sent += chunk.Count; continue; }
                errs.Add(code == "20" ? "Mesaj metni hatalı ya da çok uzun."
                    : code == "30" ? "Netgsm kullanıcı adı / şifre hatalı ya da API izni yok."
                    : code == "40" ? "SMS başlığı Netgsm'de tanımlı değil."
                    : code == "50" ? "Netgsm hesabında İYS kontrollü gönderim açık değil."
                    : code == "51" ? "Netgsm hesabında İYS marka bilgisi yok."
                    : code == "70" ? "Netgsm isteği hatalı buldu."
                    : code == "80" ? "Netgsm gönderim sınırı aşıldı."
                    : code == "85" ? "Aynı numaraya çok sık gönderim yapıldı."
                    : "Netgsm SMS gönderemedi" + (code.Length > 0 ? " (kod " + code + ")." : "."));
            }
            var okAll = sent > 0;
            var result = okAll ? (sent + " SMS gönderildi" + (errs.Count > 0 ? ", " + (numbers.Count - sent) + " gönderilemedi (" + string.Join(" · ", errs.Distinct()) + ")" : "")) : errs[0];
            var rec = U.O("id", U.NewId(), "date", U.NowIso(), "count", (long)sent, "message", message, "ok", okAll, "result", result, "channel", "SMS");
            var log = state.ArrOrNew("smsLog"); log.Add(rec); KeepLast(log, 500); if (!okAll) { Save(); throw new UserError(result); }
            return rec;
        }
    }
}
