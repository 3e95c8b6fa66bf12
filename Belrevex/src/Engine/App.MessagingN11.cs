/*
 * Handles messaging operations and marketplace operations, each chosen by an op string:
 * InvokeMsg99 covers WhatsApp settings, consent registry sync and bulk messages, and InvokeN11
 * covers the marketplace. Every marketplace request goes through N11Call, which adds the key
 * headers and parses the reply through MpHttp and MpJson. A push first pages through the store's
 * products with N11StockCodes to map local barcodes to the marketplace's stock codes. It then
 * sends price and stock in batches and keeps the returned task ids in conf's lastPush, which
 * n11/check later reads back to count results per item. Orders are fetched per status, flattened
 * into local order objects and stored with MpStoreOrders, and n11/import hands over to MpImport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine {
    public sealed partial class App {
        /// <summary>
        /// Dispatches messaging ops, where b is the request body and f is the messaging settings
        /// object, which is changed in place; returns null for any op it does not handle.
        /// </summary>
        private object InvokeMsg99(string op, Belrevex.Core.JObj b, Belrevex.Core.JObj f) {
            switch (op) {
            case "wa/save": {
                // hasToken starts from the previously saved flag, so saving without a new token
                // keeps an existing one; a non-empty token goes to SaveF26WaSecret and only the
                // flag goes into the settings object.
                bool hasToken = F26Wa(f).Bool("hasToken");
                if (b.Str("token").Length > 0) { SaveF26WaSecret(b.Str("token").Trim()); hasToken = true; }
                string phoneId = b.Str("phoneId").Trim();
                // An empty phone id is accepted here; a non-empty one must be 5 to 30 digits.
                // Completeness is checked further down, and only when the channel is enabled.
                if (phoneId.Length > 0 && !U.Match(phoneId, "^\\d{5,30}$")) throw new UserError("Telefon numarası kimliği (Phone number ID) yalnız rakamlardan oluşur.");
                string templateName = b.Str("templateName").Trim();
                if (templateName.Length > 0 && !U.Match(templateName, "^[a-z0-9_]{1,512}$")) throw new UserError("Şablon adı küçük harf, rakam ve alt çizgiden oluşur (Meta'daki adıyla aynı).");
                string lang = b.Str("lang").Trim();
                // Language defaults to "tr" and must be two lowercase letters, optionally followed
                // by an underscore and two uppercase letters, e.g. "tr" or "en_US".
                if (lang.Length == 0) lang = "tr";
                if (!U.Match(lang, "^[a-z]{2}(_[A-Z]{2})?$")) throw new UserError("Şablon dili geçersiz (ör. tr).");
                // Any params value other than text, name_text or none is stored as "text".
                Belrevex.Core.JObj wa = U.O("enabled", b.Bool("enabled"), "phoneId", phoneId, "templateName", templateName, "lang", lang,
                    "params", U.In(b.Str("params"), new[] { "text", "name_text", "none" }) ? b.Str("params") : "text", "hasToken", hasToken);
                // f already holds the new object when the completeness check below throws, so the
                // values just entered stay in f alongside the error.
                f.Set("wa", wa);
                if (wa.Bool("enabled") && (phoneId.Length == 0 || templateName.Length == 0 || !hasToken)) throw new UserError("WhatsApp için telefon numarası kimliği, erişim anahtarı ve şablon adı gerekli.");
                return wa;
            }
            case "iys/sync": {
                // A customer is pending when it has a consent timestamp, a phone that F26Phone
                // accepts, and either no iys record, a failed one, or one whose "at" sorts before
                // smsConsentAt; the ordinal comparison needs both timestamps in one sortable text
                // format.
                List<Belrevex.Core.JObj> pending = Arr("customers").Objs().Where((Belrevex.Core.JObj c) =>
                    c.Str("smsConsentAt").Length > 0 && F26Phone(c.Str("phone")).Length > 0
                    && (c.Obj("iys") == null || !c.Obj("iys").Bool("ok") || string.CompareOrdinal(c.Obj("iys").Str("at"), c.Str("smsConsentAt")) < 0)).ToList();
                if (pending.Count == 0) return U.O("message", "İYS’ye gönderilecek yeni onay ya da ret yok.", "sent", 0L);
                // rejected is whatever IysSend99 did not report as sent, e.g. 10 pending and 7
                // sent give 3 rejected.
                int sent = IysSend99(f, pending);
                int rejected = pending.Count - sent;
                return U.O("message", sent.ToString() + " kayıt İYS’ye gönderildi" + (rejected > 0 ? ", " + rejected.ToString() + " kayıt Netgsm tarafından reddedildi (listede görünür)" : "") + ".", "sent", (long)sent);
            }
            case "wa/test":
                // Sends one fixed test text to the given phone with the name "Test"; any message
                // in the body is ignored.
                return SendF26WhatsApp(new[] { new KeyValuePair<string, string>(b.Str("phone"), "Test") }, "BelvaTor test mesajı · " + Settings.Str("businessName"));
            case "msg/send": {
                // The text is read once with a limit argument of 900, and the placeholders are
                // filled in per recipient further down.
                string msg = ReadRestaurantText(b["message"], 900, true);
                bool commercial = b.Bool("commercial");
                // Ids match case-insensitively and duplicates collapse, so a customer selected
                // twice is added once.
                HashSet<string> ids = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                Belrevex.Core.JArr customerIds = b.Arr("customerIds");
                if (customerIds != null) foreach (object id in customerIds) ids.Add(Json.ToStr(id));
                List<KeyValuePair<string, string>> recipients = new List<KeyValuePair<string, string>>();
                foreach (Belrevex.Core.JObj cu in Arr("customers").Objs()) {
                    // For commercial messages a customer is included only when smsConsent is set;
                    // non-commercial sends ignore consent.
                    if (ids.Contains(cu.Str("id")) && F26Phone(cu.Str("phone")).Length > 0 && (!commercial || cu.Bool("smsConsent")))
                        recipients.Add(new KeyValuePair<string, string>(cu.Str("phone"), cu.Str("name")));
                }
                // Extra numbers may be typed separated by comma, semicolon, newline or space; each
                // one gets an empty name, so {ad} falls back to the generic greeting.
                foreach (string phone in (b.Str("phones") ?? "").Split(new[] { ',', ';', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                    if (F26Phone(phone).Length > 0) recipients.Add(new KeyValuePair<string, string>(phone, ""));
                }
                // The error text depends on commercial, so the user can tell whether missing
                // consent or missing phones left the list empty.
                if (recipients.Count == 0) throw new UserError(commercial ? "Seçilenler arasında ticari ileti onayı olan ve cep telefonu kayıtlı kişi yok." : "Geçerli cep telefonu numarası olan kişi seçin.");
                // Each recipient gets its own text: {ad} becomes the name, or the generic greeting
                // when the name is empty, and {isyeri} becomes the business name.
                return SendF26Channel(b.Str("channel"), recipients, (KeyValuePair<string, string> r) =>
                    msg.Replace("{ad}", r.Value.Length > 0 ? r.Value : "Değerli müşterimiz").Replace("{isyeri}", Settings.Str("businessName")), commercial);
            }
            default:
                return null;
            }
        }

        /// <summary>
        /// Both credentials are required and are sent as appKey and appSecret headers. The body is
        /// JSON-serialized only when not null, the timeout is 30000 ms, and MpJson receives a
        /// message about wrong credentials.
        /// </summary>
        private object N11Call(Belrevex.Core.JObj t, string method, string path, object body) {
            string apiKey = t.Str("apiKey"), apiSecret = t.Str("apiSecret");
            if (apiKey.Length == 0 || apiSecret.Length == 0) throw new UserError("Önce n11 API anahtarı ve API şifresini girip kaydedin.");
            Dictionary<string, string> headers = new Dictionary<string, string> { { "appKey", apiKey }, { "appSecret", apiSecret } };
            App.MpResponse resp = MpHttp("n11", "n11", method, N11Base + path, headers, body == null ? null : Json.Write(body), "application/json; charset=utf-8", 30000);
            return MpJson("n11", resp, "API anahtarı veya API şifresi hatalı.");
        }

        /// <summary>
        /// Builds a case-insensitive map from both the marketplace barcode and the stock code to
        /// the stock code, so a local barcode can match either. total counts the products that have
        /// a stock code.
        /// </summary>
        private Dictionary<string, string> N11StockCodes(Belrevex.Core.JObj t, out int total) {
            Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            total = 0;
            // Reads up to 200 pages of 250, i.e. at most 50,000 products.
            for (int page = 0; page < 200; page++) {
                Belrevex.Core.JObj res = N11Call(t, "GET", "/ms/product-query?page=" + page.ToString() + "&size=250", null) as Belrevex.Core.JObj;
                Belrevex.Core.JArr content = res != null ? res.Arr("content") : null;
                if (content == null || content.Count == 0) break;
                foreach (Belrevex.Core.JObj p in content.Objs()) {
                    string stockCode = p.Str("stockCode");
                    if (stockCode.Length == 0) continue;
                    total++;
                    string barcode = p.Str("barcode");
                    // The first product to claim a key keeps it; later duplicates do not overwrite
                    // it.
                    if (barcode.Length > 0 && !codes.ContainsKey(barcode)) codes[barcode] = stockCode;
                    if (!codes.ContainsKey(stockCode)) codes[stockCode] = stockCode;
                }
                long pages = res.Int("totalPages");
                // Stops after the last reported page or on a short page; e.g. totalPages 3 stops
                // after page 2, and a page of 120 items stops at once even when totalPages is
                // missing.
                if (pages > 0 && page + 1 >= pages || content.Count < 250) break;
            }
            return codes;
        }

        /// <summary>
        /// Converts epoch milliseconds to a wall-clock string at a fixed UTC+3; zero or negative
        /// input gives "", and 86400000 gives "1970-01-02 03:00".
        /// </summary>
        private static string N11Date(long ms) {
            if (ms <= 0) return "";
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).AddHours(3);
            return t.ToString("yyyy-MM-dd HH:mm", U.Inv);
        }

        /// <summary>
        /// Runs a marketplace op against the stored config conf, which the cases update in place
        /// through lastTest, lastPush and orders; an unknown op throws.
        /// </summary>
        private Belrevex.Core.JObj InvokeN11(string op, Belrevex.Core.JObj b, string uname) {
            Belrevex.Core.JObj conf = MpConf("n11");
            switch (op) {
            case "n11/test": {
                // Fetches a single product only to prove the credentials; a failure throws from
                // N11Call before the success fields are set.
                Belrevex.Core.JObj res = N11Call(conf, "GET", "/ms/product-query?page=0&size=1", null) as Belrevex.Core.JObj;
                conf.Set("lastTest", U.NowIso()).Set("lastTestOk", true).Set("lastError", "");
                // The product count is added only when the reply contains totalElements.
                return U.O("message", "n11 bağlantısı çalışıyor." + (res == null || res["totalElements"] == null ? "" : " Mağazada " + res.Int("totalElements").ToString() + " ürün var."));
            }
            case "n11/push": {
                List<Belrevex.Core.JObj> items = MpPushItems(conf);
                int n11Total;
                Dictionary<string, string> codes = N11StockCodes(conf, out n11Total);
                List<object> skus = new List<object>();
                int missing = 0;
                foreach (Belrevex.Core.JObj item in items) {
                    string stockCode;
                    // Local items match only by their barcode; an item without a match is counted
                    // as missing and skipped.
                    if (!codes.TryGetValue(item.Str("barcode"), out stockCode)) { missing++; continue; }
                    double price = Math.Round(item.Num("price"), 2);
                    // List price and sale price are both the local price rounded to 2 decimals,
                    // and quantity is capped at 999999.
                    skus.Add(U.O("stockCode", stockCode, "listPrice", price, "salePrice", price, "quantity", Math.Min(999999L, item.Int("quantity")), "currencyType", "TL"));
                }
                // Fails when nothing matched, quoting how many marketplace products were read.
                if (skus.Count == 0) throw new UserError("n11 mağazanızdaki ürünlerin barkod ya da stok kodu programdaki barkodlarla eşleşmedi (" + n11Total.ToString() + " n11 ürünü). n11'de ürün barkodunu ya da stok kodunu programdaki barkodla aynı yapın.");
                Belrevex.Core.JArr batches = new Belrevex.Core.JArr();
                List<string> rejects = new List<string>();
                // Sends at most 1000 skus per request, e.g. 2500 skus go out as 1000, 1000 and
                // 500.
                for (int o = 0; o < skus.Count; o += 1000) {
                    Belrevex.Core.JObj res = N11Call(conf, "POST", "/ms/product/tasks/price-stock-update",
                        U.O("payload", U.O("integrator", "BelvaTor", "skus", new Belrevex.Core.JArr(skus.Skip(o).Take(1000))))) as Belrevex.Core.JObj;
                    if (res == null) continue;
                    // A rejected batch keeps its reasons joined by spaces; an accepted batch keeps
                    // its task id for n11/check.
                    if (res.Str("status") == "REJECT") rejects.Add(string.Join(" ", (res.Arr("reasons") ?? new Belrevex.Core.JArr()).Select((object x) => Json.ToStr(x))));
                    else if (res["id"] != null) batches.Add(Json.ToStr(res["id"]));
                }
                // The op fails only when every batch was rejected; with partial rejections the
                // accepted batches are still recorded.
                if (batches.Count == 0 && rejects.Count > 0) throw new UserError("n11 güncellemeyi kabul etmedi: " + Clip98(rejects[0], 250));
                // lastPush replaces the previous record, so n11/check only sees the batches of the
                // latest push.
                conf.Set("lastPush", U.O("at", U.NowIso(), "count", (long)skus.Count, "batches", batches, "missing", (long)missing, "userName", uname));
                return U.O("message", skus.Count.ToString() + " ürünün stok ve fiyatı n11'e gönderildi." + (missing > 0 ? " " + missing.ToString() + " ürün n11 mağazasında bulunamadığı için atlandı." : "") + " Sonucu “Son gönderimi kontrol et” ile görebilirsiniz.");
            }
            case "n11/check": {
                Belrevex.Core.JObj last = conf.Obj("lastPush");
                Belrevex.Core.JArr batches = last != null ? last.Arr("batches") : null;
                // Past this point last is non-null, because batches was read from it.
                if (batches == null || batches.Count == 0) throw new UserError("Kontrol edilecek gönderim yok. Önce stok ve fiyatı gönderin.");
                int ok = 0, fail = 0, queue = 0;
                List<string> errors = new List<string>();
                foreach (object batch in batches) {
                    long taskId;
                    // Ids that do not parse as a long are skipped silently.
                    if (!long.TryParse(Json.ToStr(batch), out taskId)) continue;
                    Belrevex.Core.JObj res = N11Call(conf, "POST", "/ms/product/task-details/page-query", U.O("taskId", taskId, "pageable", U.O("page", 0L, "size", 1000L))) as Belrevex.Core.JObj;
                    if (res == null) continue;
                    // A queued task has no per-item results yet, so it only adds to queue.
                    if (res.Str("status") == "IN_QUEUE") { queue++; continue; }
                    Belrevex.Core.JObj skusObj = res.Obj("skus");
                    Belrevex.Core.JArr content = (skusObj != null ? skusObj.Arr("content") : null) ?? new Belrevex.Core.JArr();
                    foreach (Belrevex.Core.JObj sku in content.Objs()) {
                        if (sku.Str("status") == "SUCCESS") { ok++; continue; }
                        fail++;
                        // Only the first five failures are kept for the message, each as the item
                        // code followed by its reasons.
                        if (errors.Count < 5) errors.Add(sku.Str("itemCode") + ": " + string.Join(" ", (sku.Arr("reasons") ?? new Belrevex.Core.JArr()).Select((object y) => Json.ToStr(y))));
                    }
                }
                // The counts are stored inside lastPush, so the push record carries its most
                // recent check.
                last.Set("checked", U.O("at", U.NowIso(), "ok", (long)ok, "fail", (long)fail, "queue", (long)queue));
                // If everything is still queued and no item has finished, the user is told to
                // check again; otherwise the counts are shown with a clipped error list.
                return U.O("message", queue > 0 && ok + fail == 0 ? "n11 gönderimi hâlâ sırada; birkaç dakika sonra tekrar kontrol edin."
                    : ok.ToString() + " ürün güncellendi" + (fail > 0 ? ", " + fail.ToString() + " ürün güncellenemedi: " + Clip98(string.Join(" · ", errors), 400) : ".") + (queue > 0 ? " Bir kısmı hâlâ sırada." : ""));
            }
            case "n11/orders": {
                Belrevex.Core.JArr orders = new Belrevex.Core.JArr();
                HashSet<string> seen = new HashSet<string>();
                // The window runs from 14 days before now up to now, in epoch milliseconds.
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                long from = now - 1209600000L;
                // Only packages in the Created and Picking states are fetched, each status paged
                // separately with up to 20 pages of 100.
                string[] statuses = new[] { "Created", "Picking" };
                foreach (string status in statuses) {
                    for (int page = 0; page < 20; page++) {
                        Belrevex.Core.JObj res = N11Call(conf, "GET", "/rest/delivery/v1/shipmentPackages?status=" + status + "&startDate=" + from.ToString() + "&endDate=" + now.ToString() + "&orderByDirection=DESC&page=" + page.ToString() + "&size=100", null) as Belrevex.Core.JObj;
                        Belrevex.Core.JArr content = res != null ? res.Arr("content") : null;
                        if (content == null || content.Count == 0) break;
                        foreach (Belrevex.Core.JObj pkg in content.Objs()) {
                            string id = Json.ToStr(pkg["id"]);
                            // A package without an id falls back to "S" plus its order number;
                            // seen drops packages that come back twice across statuses or pages.
                            if (id.Length == 0) id = "S" + pkg.Str("orderNumber");
                            if (!seen.Add(id)) continue;
                            Belrevex.Core.JArr lines = new Belrevex.Core.JArr();
                            foreach (Belrevex.Core.JObj line in (pkg.Arr("lines") ?? new Belrevex.Core.JArr()).Objs()) {
                                double qty = line.Num("quantity");
                                // A zero or negative quantity becomes 1, so the unit-price
                                // division below is defined.
                                if (qty <= 0) qty = 1;
                                // The unit price is sellerInvoiceAmount divided by quantity when
                                // that field is present, e.g. 150 for 2 gives 75; otherwise price
                                // times quantity is divided back, which gives price.
                                double amount = line["sellerInvoiceAmount"] != null ? line.Num("sellerInvoiceAmount") : line.Num("price") * qty;
                                lines.Add(MpLine(line.Str("barcode"), line.Str("stockCode"), line.Str("productName"), qty, Math.Round(amount / qty, 4)));
                            }
                            long created = 0;
                            foreach (Belrevex.Core.JObj h in (pkg.Arr("packageHistories") ?? new Belrevex.Core.JArr()).Objs()) {
                                // The date comes from the first Created history entry and falls
                                // back to lastModifiedDate.
                                if (h.Str("status") == "Created") { created = h.Int("createdDate"); break; }
                            }
                            if (created == 0) created = pkg.Int("lastModifiedDate");
                            Belrevex.Core.JObj shipping = pkg.Obj("shippingAddress"), billing = pkg.Obj("billingAddress");
                            // The billing address is used when there is no shipping address or
                            // when deliveryAddressType is present, and shipping is used if billing
                            // is missing.
                            Belrevex.Core.JObj addr = shipping == null || pkg["deliveryAddressType"] != null ? billing ?? shipping : shipping;
                            string address = addr != null ? string.Join(" ", new[] { addr.Str("address"), addr.Str("neighborhood"), addr.Str("district"), addr.Str("city") }.Where((string x) => x.Length > 0)) : "";
                            orders.Add(U.O("id", id, "orderNumber", pkg.Str("orderNumber"), "date", N11Date(created), "status", pkg.Str("shipmentPackageStatus"),
                                "customer", pkg.Str("customerfullName").Length > 0 ? pkg.Str("customerfullName") : addr != null ? addr.Str("fullName") : "",
                                "address", address, "city", addr != null ? addr.Str("city") : "", "district", addr != null ? addr.Str("district") : "",
                                "total", pkg.Num("totalAmount"), "lines", lines));
                        }
                        long pages = res.Int("totalPages");
                        // Same paging stop rule as N11StockCodes, with a page size of 100.
                        if (pages > 0 && page + 1 >= pages || content.Count < 100) break;
                    }
                }
                // The reply returns conf's orders array as it stands after MpStoreOrders, not only
                // the packages fetched now.
                MpStoreOrders(conf, orders);
                return U.O("message", orders.Count.ToString() + " n11 sipariş paketi alındı.", "orders", conf.Arr("orders"));
            }
            case "n11/import":
                return MpImport(conf, "n11", "n11", b, uname);
            default:
                throw new UserError("İşlem bulunamadı.");
            }
        }
    }
}
