/*
 * Payment-link integrations of the 1.0.6 set, reached through InvokeInt106 as "<key>/test" and
 * "<key>/link". iyzico links are made with its iyzilink product API (IYZWSv2 signed JSON, the
 * required product image is PayImg106); PayTR links with its link API (form post signed with
 * the merchant key and salt). Settings come from MpConf(key) as saved by integrations/save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Returns an object with a message, plus "url" when a link is made. Every failure is
        /// raised as a UserError, and a "test" run does a real call to the provider.
        /// </summary>
        object InvokePay106(string mk, string op, JObj b, string uname)
        {
            JObj t = MpConf(mk);
            // Strips the "<mk>/" prefix from op, so "paytr/link" with mk "paytr" gives "link".
            // This assumes op starts with mk and one separator.
            string act = op.Substring(mk.Length + 1);
            if (act != "test" && act != "link") throw new UserError("İşlem bulunamadı.");
            // Title and amount are read only for "link"; for "test" they stay "" and 0. The amount
            // must lie between 1 and 1,000,000.
            string title = act == "link" ? ReadRestaurantText(b["title"], 100, true) : "";
            double amount = act == "link" ? OperationNumber(b["amount"], 1, 1000000, "Tutar") : 0;
            if (mk == "iyzico")
            {
                // Lists one product as a probe. IyziCall throws unless the status is "success", so
                // reaching the return means the keys and environment were accepted.
                if (act == "test") { IyziCall(t, "GET", "/v2/iyzilink/products?page=1&count=1", null); return U.O("message", "iyzico bağlantısı çalışıyor."); }
                // soldLimit 1 lets the product link be sold only once.
                JObj r = IyziCall(t, "POST", "/v2/iyzilink/products", U.O("locale", "tr", "conversationId", U.NewId(), "name", title, "description", title,
                    "price", Money(amount), "currencyCode", "TRY", "encodedImageFile", PayImg106, "addressIgnorable", true, "soldLimit", 1L, "installmentRequested", false));
                // A response without a "data" object is treated as empty, so a missing url ends in
                // the error below.
                string url = (r.Obj("data") ?? new JObj()).Str("url");
                if (url.Length == 0) throw new UserError("iyzico ödeme bağlantısı oluşturulamadı.");
                return U.O("message", "iyzico ödeme bağlantısı oluşturuldu.", "url", url);
            }
            if (mk == "paytr")
            {
                // All three settings are required before any request, for "test" as well as
                // "link".
                string id = Need(t, "merchantId", "PayTR mağaza numarasını"), key = Need(t, "merchantKey", "PayTR mağaza parolasını"), salt = Need(t, "merchantSalt", "PayTR mağaza gizli anahtarını");
                if (act == "test") title = "BelvaTor bağlantı testi";
                // The price is sent in hundredths as a whole number: an amount of 12.5 gives
                // "1250". A test always uses 1, which gives "100".
                string price = ((long)Math.Round((act == "test" ? 1 : amount) * 100)).ToString(CultureInfo.InvariantCulture);
                string token;
                // The signed string repeats, in a fixed order, the same literal values sent in the
                // form below (TL, 1, product, tr, 1) between the title, the price and the salt.
                // Changing a form value without changing it here makes the token no longer match
                // the posted fields.
                using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                    token = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(title + price + "TL" + "1" + "product" + "tr" + "1" + salt)));
                string form = Form("merchant_id", id, "name", title, "price", price, "currency", "TL", "max_installment", "1", "link_type", "product", "lang", "tr",
                    "min_count", "1", "debug_on", act == "test" ? "1" : "0", "paytr_token", token);
                MpResponse res = MpHttp("paytr", Label("paytr"), "POST", "https://www.paytr.com/odeme/api/link/create", new Dictionary<string, string>(), form, "application/x-www-form-urlencoded", 30000);
                // A reply that is not a JSON object becomes an empty object, so the status check
                // below rejects it.
                JObj r = MpJson(Label("paytr"), res, "Mağaza bilgilerini kontrol edin.") as JObj ?? new JObj();
                // err_msg is preferred as the error text; reason is used when err_msg is empty.
                if (r.Str("status") != "success") throw new UserError("PayTR: " + (r.Str("err_msg").Length > 0 ? r.Str("err_msg") : r.Str("reason")));
                if (act == "test") return U.O("message", "PayTR bağlantısı çalışıyor.");
                return U.O("message", "PayTR ödeme bağlantısı oluşturuldu.", "url", r.Str("link"));
            }
            // Every key other than iyzico and paytr ends here.
            throw new UserError(Label(mk) + " bağlantısı bu sürümde desteklenmiyor.");
        }

        /// <summary>
        /// One signed iyzico call. The signature covers the random key, the path and the JSON body.
        /// </summary>
        JObj IyziCall(JObj t, string method, string path, JObj body)
        {
            string key = Need(t, "apiKey", "iyzico API anahtarını"), secret = Need(t, "secretKey", "iyzico gizli anahtarını");
            string json = body == null ? "" : Json.Write(body);
            string rnd = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + new Random().Next(100000, 999999).ToString(CultureInfo.InvariantCulture);
            string uriPath = path.Split('?')[0];
            string sig;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                sig = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(rnd + uriPath + json))).Replace("-", "").ToLowerInvariant();
            string auth = "IYZWSv2 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("apiKey:" + key + "&randomKey:" + rnd + "&signature:" + sig));
            string url = (t.Bool("test") ? "https://sandbox-api.iyzipay.com" : "https://api.iyzipay.com") + path;
            JObj r = Call("iyzico", method, url, new Dictionary<string, string> { { "Authorization", auth }, { "x-iyzi-rnd", rnd } }, body == null ? null : json, "API anahtarlarını ve test/canlı ortam seçimini kontrol edin.") as JObj ?? new JObj();
            if (r.Str("status") != "success") throw new UserError("iyzico: " + (r.Str("errorMessage").Length > 0 ? r.Str("errorMessage") : "istek reddedildi."));
            return r;
        }

        /// <summary>
        /// The Google entry of the 1.0.6 set. No Google operation exists in this version, so every
        /// operation is refused.
        /// </summary>
        object InvokeGoogle106(string op, JObj b, string uname)
        {
            throw new UserError("İşlem bulunamadı.");
        }
    }
}
