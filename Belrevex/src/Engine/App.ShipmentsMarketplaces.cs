/*
 * Creates and tracks cargo shipments, pushes stock and prices to marketplaces, and pulls their
 * orders into one common order shape. Shipment methods take a connection config `t` and a shipment
 * object `sh`, call the remote service, and write the results back into `sh` (status, barcode,
 * tracking, label). Marketplace requests enter through InvokeMarket, which picks a per-market
 * handler by key; handlers build requests, page through results, and normalise rows with Order and
 * MpLine. G, N and Arr read loosely shaped JSON responses by trying several candidate keys.
 * Missing settings stop a call early through Need, and service errors surface as UserError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Sends one createOrder request with the order header, one piece entry per parcel and the
        /// recipient. When the `autoBarcode` flag is set, it then asks for a barcode with the same
        /// piece list. The results go back into `sh` rather than being returned.
        /// </summary>
        private void MngCreate(JObj t, JObj sh)
        {
            // The bill-of-lading id prefers `invoiceNo` and falls back to `ref`. The content text
            // falls back to a fixed word when `note` is empty. Booleans are sent as 1/0 longs.
            JObj order = U.O("referenceId", sh.Str("ref"), "barcode", sh.Str("ref"),
                "billOfLandingId", sh.Str("invoiceNo").Length > 0 ? sh.Str("invoiceNo") : sh.Str("ref"),
                "isCOD", sh.Bool("cod") ? 1L : 0L, "codAmount", sh.Num("codAmount"),
                "shipmentServiceType", 1L, "packagingType", 3L,
                "content", sh.Str("note").Length > 0 ? sh.Str("note") : "Ürün",
                "smsPreference1", 1L, "smsPreference2", 0L, "smsPreference3", 0L,
                "paymentType", 1L, "deliveryType", 1L, "description", sh.Str("note"));
            // Built once and reused by the barcode request, so the piece barcodes in both calls
            // match.
            JArr orderPieceList = new JArr();
            // If `pieces` is 0 or negative, the loop does not run and the list is sent empty.
            for (int p = 1; p <= sh.Int("pieces"); p++)
            {
                // Piece barcodes are `ref` plus a 1-based suffix: ref "A12" with 2 pieces gives
                // "A12_1" and "A12_2". Desi and kg are raised to at least 1, so a desi of 0.4 is
                // sent as 1.
                orderPieceList.Add(U.O("barcode", sh.Str("ref") + "_" + p,
                    "desi", Math.Max(1, sh.Num("desi")), "kg", Math.Max(1, sh.Num("kg")),
                    "content", sh.Str("note").Length > 0 ? sh.Str("note") : "Ürün"));
            }
            // City and district codes are always sent as 0, so only the names identify the
            // location.
            JObj recipient = U.O("cityCode", 0L, "districtCode", 0L,
                "cityName", sh.Str("city"), "districtName", sh.Str("district"),
                "address", sh.Str("address"), "fullName", sh.Str("name"),
                "mobilePhoneNumber", sh.Str("phone"), "email", "");
            object res = MngCall(t, "POST", "/standardcmdapi/createOrder",
                U.O("order", order, "orderPieceList", orderPieceList, "recipient", recipient));
            // Accepts either a response array, whose first object is used, or a bare object. Falls
            // back to an empty object so G returns "" instead of failing.
            JObj data = (Arr(res).Objs().FirstOrDefault()) ?? (res as JObj) ?? new JObj();
            // The invoice id is set to "" when the response lacks `orderInvoiceId`. The status
            // text is always overwritten once the create call returns.
            sh.Set("invoiceId", G(data, "orderInvoiceId")).Set("status", "Sipariş oluşturuldu (kargo şubeye teslimde barkodlanır)");

            // İsteğe bağlı barkod/etiket
            if (t.Bool("autoBarcode"))
            {
                // Only UserError is caught. A barcode failure of that kind is stored in
                // `barcodeError` and leaves the already created order in place, while any other
                // exception type propagates.
                try
                {
                    object b = MngCall(t, "POST", "/barcodecmdapi/createbarcode",
                        U.O("referenceId", sh.Str("ref"), "billOfLandingId", sh.Str("invoiceNo").Length > 0 ? sh.Str("invoiceNo") : sh.Str("ref"),
                            "isCOD", sh.Bool("cod") ? 1L : 0L, "codAmount", sh.Num("codAmount"),
                            "packagingType", 3L, "printReferenceBarcodeOnError", 0L,
                            "message", "", "additionalContent1", "", "additionalContent2", "",
                            "additionalContent3", "", "additionalContent4", "", "orderPieceList", orderPieceList));
                    // The first entry of the `barcodes` array supplies both the barcode and the
                    // tracking number.
                    JObj first = Arr(b, "barcodes").Objs().FirstOrDefault();
                    if (first != null)
                    {
                        // The label comes from the entry's `value` field, passed through Clip with
                        // a limit of 20000.
                        sh.Set("barcode", G(first, "barcode")).Set("tracking", G(first, "barcode"))
                          .Set("label", Clip98(G(first, "value"), 20000));
                    }
                }
                catch (UserError e) { sh.Set("barcodeError", e.Message); }
            }
        }

        /// <summary>
        /// Looks up the shipment by `ref`, escaped for use as a URL path segment, and copies status
        /// and tracking into `sh`.
        /// </summary>
        private void MngTrack(JObj t, JObj sh)
        {
            // A null body is passed for the GET request.
            object res = MngCall(t, "GET", "/standardqueryapi/getshipmentstatus/" + Uri.EscapeDataString(sh.Str("ref")), null);
            JObj data = (Arr(res).Objs().FirstOrDefault()) ?? (res as JObj) ?? new JObj();
            // The status may sit in a `shipmentStatus` or `shipment` sub-object. Otherwise the top
            // level is read.
            JObj st = data.Obj("shipmentStatus") ?? data.Obj("shipment") ?? data;
            string status = G(st, "shipmentStatus", "statusDescription", "shipmentStatusName", "status");
            string track = G(st, "shipmentId", "trackingNumber", "barcode");
            // Fields are only overwritten when the response has a non-empty value, so an empty
            // reply keeps the previous status and tracking.
            if (status.Length > 0) sh.Set("status", status);
            if (track.Length > 0) sh.Set("tracking", track);
            // Delivery is detected by a case-insensitive substring match on the status text. The
            // flag is only ever set to true here, never cleared.
            if (status.IndexOf("teslim edildi", StringComparison.OrdinalIgnoreCase) >= 0)
                sh.Set("delivered", true);
        }

        // ------------------------------------------------------------
        // SÜRAT KARGO (SOAP, düz XML parametreleriyle)
        // ------------------------------------------------------------
        private string SuratUrl(JObj t)
        {
            // The `stage` flag selects the test host instead of the live one.
            return t.Bool("stage") ? "https://prova.suratkargo.com.tr/services.asmx"
                                   : "https://webservices.suratkargo.com.tr/services.asmx";
        }

        /// <summary>
        /// Builds the shipment element by string concatenation and wraps it in the SOAP method
        /// element with the credentials. It then treats certain words in the reply message as a
        /// rejection.
        /// </summary>
        private void SuratCreate(JObj t, JObj sh)
        {
            StringBuilder g = new StringBuilder("<Gonderi>");
            // Appends `<k>value</k>`. Every value goes through X, so markup characters in names or
            // addresses are escaped.
            Action<string, object> el = (k, val) => g.Append('<').Append(k).Append('>').Append(X(val)).Append("</").Append(k).Append('>');
            el("KisiKurum", sh.Str("name"));
            el("AliciAdresi", sh.Str("address"));
            el("Il", sh.Str("city"));
            el("Ilce", sh.Str("district"));
            el("TelefonCep", sh.Str("phone"));
            el("KargoTuru", 3);
            el("OdemeTipi", 1);
            el("Adet", sh.Int("pieces"));
            // Invariant formatting with "0.##" gives a dot decimal and at most two places: 2.5
            // gives "2.5", 3 gives "3", and 1.234 gives "1.23".
            el("BirimDesi", sh.Num("desi").ToString("0.##", CultureInfo.InvariantCulture));
            el("BirimKg", sh.Num("kg").ToString("0.##", CultureInfo.InvariantCulture));
            el("OzelKargoTakipNo", sh.Str("ref"));
            el("SiparisKodu", sh.Str("orderNumber").Length > 0 ? sh.Str("orderNumber") : sh.Str("ref"));
            el("TeslimSekli", 1);
            el("Aciklama", sh.Str("note"));
            // The cash-on-delivery elements are only present for COD shipments. The collection
            // type is 2 when `codCard` is set and 1 otherwise, and the amount always has two
            // decimals, e.g. 150 gives "150.00".
            if (sh.Bool("cod"))
            {
                el("KapidanOdemeTahsilatTipi", t.Bool("codCard") ? 2 : 1);
                el("KapidanOdemeTutari", sh.Num("codAmount").ToString("0.00", CultureInfo.InvariantCulture));
            }
            g.Append("</Gonderi>");

            // Need runs while the body is built, so a missing username or password throws before
            // any network call.
            string body = "<GonderiyiKargoyaGonderYeniSiparisBarkodOlustur xmlns=\"http://tempuri.org/\">"
                        + "<KullaniciAdi>" + X(Need(t, "username", "Sürat cari kodunu")) + "</KullaniciAdi>"
                        + "<Sifre>" + X(Need(t, "password", "Sürat şifresini")) + "</Sifre>"
                        + g + "</GonderiyiKargoyaGonderYeniSiparisBarkodOlustur>";
            XDocument x = Soap("surat", SuratUrl(t), "http://tempuri.org/GonderiyiKargoyaGonderYeniSiparisBarkodOlustur", body, "");
            string msg = Xd(x, "GonderiyiKargoyaGonderYeniSiparisBarkodOlusturResult", "Sonuc", "Mesaj");
            // The rejection check is a case-insensitive substring test on the result message; any
            // of the three words makes the whole call fail with the message clipped to 300.
            if (msg.IndexOf("hata", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("geçersiz", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("yetki", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new UserError("Sürat Kargo gönderiyi kabul etmedi: " + Clip98(msg, 300));

            // Barcode and tracking are only set when one of the candidate barcode elements is
            // non-empty. The ready status is set either way.
            string bc = Xd(x, "Barkod", "BarkodNo", "KargoTakipNo");
            if (bc.Length > 0) sh.Set("barcode", bc).Set("tracking", bc);
            sh.Set("status", "Kargoya hazır (şubeye teslim edin)");
        }

        /// <summary>
        /// Returns the raw SOAP reply, leaving parsing to the caller.
        /// </summary>
        private XDocument SuratTrack(JObj t, string code)
        {
            // A separate `trackPassword` is used when configured. Otherwise the main password is
            // used, and it is required.
            string pass = t.Str("trackPassword").Length > 0 ? t.Str("trackPassword") : Need(t, "password", "Sürat şifresini");
            string body = "<KargoTakipHareketDetayliV2 xmlns=\"http://tempuri.org/\">"
                        + "<CariKodu>" + X(Need(t, "username", "Sürat cari kodunu")) + "</CariKodu>"
                        + "<Sifre>" + X(pass) + "</Sifre>"
                        + "<WebSiparisKodu>" + X(code) + "</WebSiparisKodu></KargoTakipHareketDetayliV2>";
            return Soap("surat", SuratUrl(t), "http://tempuri.org/KargoTakipHareketDetayliV2", body, "");
        }

        /// <summary>
        /// Maps an integration key to its display name for messages. Unknown keys are returned
        /// unchanged.
        /// </summary>
        private static string Label(string k)
        {
            switch (k)
            {
                case "ciceksepeti": return "Çiçeksepeti";
                case "pazarama": return "Pazarama";
                case "pttavm": return "PTT AVM";
                case "amazon": return "Amazon";
                case "woocommerce": return "WooCommerce";
                case "shopify": return "Shopify";
                case "ideasoft": return "İdeaSoft";
                case "ticimax": return "Ticimax";
                case "yurtici": return "Yurtiçi Kargo";
                case "aras": return "Aras Kargo";
                case "mng": return "MNG Kargo";
                case "surat": return "Sürat Kargo";
                case "iyzico": return "iyzico";
                case "paytr": return "PayTR";
                case "param": return "Param";
                case "parasut": return "Paraşüt";
                default: return k;
            }
        }

        /// <summary>
        /// Returns the trimmed setting. A value that is empty or only whitespace throws a UserError
        /// asking the user to enter and save it first.
        /// </summary>
        private static string Need(JObj t, string key, string what)
        {
            string v = t.Str(key).Trim();
            if (v.Length == 0) throw new UserError("Önce " + what + " girip kaydedin.");
            return v;
        }

        // Verilen anahtarlardan ilk boş olmayan metni döndürür ("a.b.c" iç içe de olur).
        private static string G(JObj o, params string[] keys)
        {
            // A null object yields "", so callers can chain lookups on missing sub-objects.
            if (o == null) return "";
            foreach (string k in keys)
            {
                // A dotted key walks nested objects, e.g. "shipmentAddress.nameSurname" reads
                // `nameSurname` inside `shipmentAddress`. A missing step ends the walk with "".
                if (k.Contains("."))
                {
                    string[] parts = k.Split('.');
                    JObj cur = o;
                    for (int i = 0; i < parts.Length - 1 && cur != null; i++) cur = cur.Obj(parts[i]);
                    string val = cur != null ? Json.ToStr(cur[parts[parts.Length - 1]]) : "";
                    if (val.Length > 0) return val;
                }
                else
                {
                    object v = o[k];
                    // A plain key skips object and array values, so a key holding a nested
                    // structure does not count as text and the next key is tried.
                    if (v != null && !(v is JObj) && !(v is JArr))
                    {
                        string s = Json.ToStr(v);
                        if (s.Length > 0) return s;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Reads the first non-empty candidate value as a number. A comma is turned into a dot
        /// first, so "12,50" gives 12.5. Anything unparsable, or no value at all, gives 0.
        /// </summary>
        private static double N(JObj o, params string[] keys)
        {
            double d;
            return double.TryParse(G(o, keys).Replace(",", "."), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        /// <summary>
        /// Finds the list in a response whose shape varies. Order of search: the input itself if it
        /// is an array; each named key holding an array; a named key holding an object that
        /// contains a non-empty array; then any array at the top level; then any non-empty array
        /// found recursively in a top-level object. If nothing is found, it returns a new empty
        /// array, never null.
        /// </summary>
        private static JArr Arr(object o, params string[] keys)
        {
            if (o is JArr) return (JArr)o;
            JObj t = o as JObj;
            if (t == null) return new JArr();
            foreach (string k in keys)
            {
                JArr a = t.Arr(k);
                if (a != null) return a;
                JObj inner = t.Obj(k);
                if (inner != null)
                {
                    JArr ia = Arr(inner);
                    if (ia.Count > 0) return ia;
                }
            }
            // İç içe bulanık bir öğe daha
            foreach (KeyValuePair<string, object> kv in t)
            {
                // This fallback takes the first array in the object's enumeration order, whatever
                // its key.
                if (kv.Value is JArr) return (JArr)kv.Value;
            }
            foreach (KeyValuePair<string, object> kv in t)
            {
                if (kv.Value is JObj)
                {
                    JArr ia = Arr(kv.Value);
                    if (ia.Count > 0) return ia;
                }
            }
            return new JArr();
        }

        private static string Iso(DateTime d)
        {
            // No offset is added, so local times are sent as-is, e.g. "2024-03-05T14:07:00".
            return d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Normalises a date to "yyyy-MM-dd HH:mm". It tries a normal date parse first, then a
        /// millisecond Unix timestamp, and finally the first 16 characters with the T replaced.
        /// </summary>
        private static string Day(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            DateTime d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
                return d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            long ms;
            // Only numbers above 100000000000 are treated as epoch milliseconds. The value counts
            // from 1970-01-01 and is converted from UTC to local time.
            if (long.TryParse(s, out ms) && ms > 100000000000)
                return new DateTime(1970, 1, 1).AddMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Unparsable text longer than 16 characters is cut, so "2024-03-05T14:07:33Z" would
            // show as "2024-03-05 14:07".
            return s.Length > 16 ? s.Substring(0, 16).Replace('T', ' ') : s;
        }
        /// <summary>
        /// Two decimals with a dot: 12.5 gives "12.50".
        /// </summary>
        private static string Money(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Builds a URL-encoded form body from alternating key/value arguments. A trailing key
        /// without a value is ignored, and a null value is sent as empty.
        /// </summary>
        private string Form(params string[] kv)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------
        // ÇİÇEKSEPETİ
        // ------------------------------------------------------------
        // JSON gönder/al; hata varsa ayrıntısıyla birlikte UserError fırlatır.
        private object Call(string key, string method, string url, Dictionary<string, string> headers, object body, string hint)
        {
            // A string body is sent unchanged and any other body is serialised to JSON. A null
            // body sends none. The display label from Label is passed for error messages, and
            // 30000 is passed as the timeout.
            MpResponse r = MpHttp(key, Label(key), method, url, headers,
                body == null ? null : (body is string ? (string)body : Json.Write(body)),
                "application/json; charset=utf-8", 30000);
            return MpJson(Label(key), r, hint);
        }

        // Ürünü pazaryerine (varsa) onun kendi kodu ile eşleştirir.
        private static string Code(JObj it, JObj t)
        {
            // The product's own `code` is used only when `useCode` is on and the code is
            // non-empty. Otherwise the barcode identifies the product.
            string own = it.Str("code");
            return t.Bool("useCode") && own.Length > 0 ? own : it.Str("barcode");
        }

        /// <summary>
        /// The `apiKey` is required. `stage` picks the sandbox base URL.
        /// </summary>
        private object CsCall(JObj t, string method, string path, object body)
        {
            string key = Need(t, "apiKey", "Çiçeksepeti API anahtarını");
            string seller = t.Str("sellerId").Trim();
            // A blank `sellerId` is replaced by a fixed default, which is sent as the User-Agent
            // header.
            if (seller.Length == 0) seller = "BelvaTor";
            string url = (t.Bool("stage") ? "https://sandbox-apis.ciceksepeti.com/api/v1" : "https://apis.ciceksepeti.com/api/v1") + path;
            return Call("ciceksepeti", method, url, new Dictionary<string, string> { { "x-api-key", key }, { "User-Agent", seller } }, body, "API anahtarı hatalı ya da test/canlı ortam seçimi yanlış.");
        }

        /// <summary>
        /// Hands the fetched list to MpStoreOrders and returns a count message with the config's
        /// `orders` array as it stands after storing.
        /// </summary>
        private JObj Orders(JObj t, JArr list, string label)
        {
            MpStoreOrders(t, list);
            return U.O("message", list.Count + " " + label + " siparişi alındı.", "orders", t.Arr("orders"));
        }

        private JObj Order(string id, string number, string date, string status, string customer,
            string address, string city, string district, double total, JArr lines, string cargo = "")
        {
            // The order number falls back to the id when empty, the date is normalised by Day, the
            // customer name is trimmed, and the total is rounded to two places. Tax number and
            // company are always blank.
            return U.O("id", id, "orderNumber", number.Length > 0 ? number : id, "date", Day(date),
                "status", status, "customer", customer.Trim(), "address", address,
                "city", city, "district", district, "taxNumber", "", "company", "", "cargo", cargo,
                "total", Math.Round(total, 2), "lines", lines);
        }

        /// <summary>
        /// `op` is expected to be the market key followed by one separator character and the
        /// action: for "pazarama.orders" with key "pazarama", act becomes "orders". The "import"
        /// action is shared by all markets and handled before the per-market switch.
        /// </summary>
        private object InvokeMarket(string mk, string op, JObj body, string uname)
        {
            JObj conf = MpConf(mk);
            string act = op.Substring(mk.Length + 1);
            if (act == "import") return MpImport(conf, mk, Label(mk), body, uname);
            switch (mk)
            {
                case "ciceksepeti": return Cs(conf, act);
                case "pazarama": return Pz(conf, act);
                case "pttavm": return Ptt106(conf, act);
                case "amazon": return Amz106(conf, act);
                case "woocommerce": return Woo106(conf, act, body);
                case "shopify": return Shop106(conf, act, body);
                case "ideasoft": return Idea106(conf, act);
                case "ticimax": return Tici106(conf, act);
                default: throw new UserError("İşlem bulunamadı.");
            }
        }

        private object Cs(JObj t, string act)
        {
            // A one-item order query over the last day is enough to check the key and endpoint.
            // The result is discarded.
            if (act == "test")
            {
                CsCall(t, "POST", "/Order/GetOrders", U.O("startDate", Iso(DateTime.Now.AddDays(-1)),
                    "endDate", Iso(DateTime.Now), "pageSize", 1L, "page", 0L));
                return U.O("message", "Çiçeksepeti bağlantısı çalışıyor." + (t.Bool("stage") ? " (test ortamı)" : ""));
            }
            if (act == "push")
            {
                List<JObj> items = MpPushItems(t);
                int parts = 0;
                // Items are sent in batches of 200, so 450 items make 3 requests (200, 200, 50),
                // and `parts` reports 3.
                for (int s = 0; s < items.Count; s += 200)
                {
                    // The same quantity goes into both stock fields, and the same price into all
                    // three price fields.
                    JArr batch = new JArr(items.Skip(s).Take(200).Select(x => (object)U.O(
                        "barcode", x.Str("barcode"), "stockCode", Code(x, t),
                        "quantity", x.Int("quantity"), "stock", x.Int("quantity"),
                        "price", x.Num("price"), "listPrice", x.Num("price"), "salePrice", x.Num("price"))));
                    CsCall(t, "PUT", "/Products/price-and-stock", U.O("items", batch));
                    parts++;
                }
                // The push time and count are recorded in the config only after every batch has
                // succeeded. A failing batch throws before this line.
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)items.Count));
                return U.O("message", items.Count + " ürünün stok ve fiyatı Çiçeksepeti’ne gönderildi (" + parts + " parça). Çiçeksepeti’nde olmayan stok kodları atlanır.");
            }
            if (act != "orders") throw new UserError("İşlem bulunamadı.");
            // siparişler
            Dictionary<string, JObj> map = new Dictionary<string, JObj>();
            DateTime end = DateTime.Now, start = end.AddDays(-14);
            // At most 20 pages of 100 rows over the last 14 days are read. Paging stops at the
            // first short page.
            for (int page = 0; page < 20; page++)
            {
                JArr rows = Arr(CsCall(t, "POST", "/Order/GetOrders",
                    U.O("startDate", Iso(start), "endDate", Iso(end), "pageSize", 100L, "page", (long)page)),
                    "supplierOrderListWithBranch", "orderItems", "orders", "data");
                foreach (JObj row in rows.Objs())
                {
                    string oid = G(row, "orderId", "orderNo", "orderNumber");
                    // Rows without any order identifier are dropped.
                    if (oid.Length == 0) continue;
                    JObj ord;
                    // Header fields come from the first row seen for an order. Later rows of the
                    // same order only add lines and amounts.
                    if (!map.TryGetValue(oid, out ord))
                    {
                        ord = Order(oid, oid, G(row, "orderCreateDate", "orderDate", "createdDate"),
                            G(row, "orderProductStatus", "orderItemStatus", "status"),
                            G(row, "receiverName", "customerName"), G(row, "receiverAddress", "deliveryAddress"),
                            G(row, "receiverCity", "city"), G(row, "receiverDistrict", "district"), 0,
                            new JArr(), G(row, "cargoCompany", "cargoName"));
                        map[oid] = ord;
                    }
                    // The row total is split into a unit price: a total of 90 with quantity 3
                    // gives a unit of 30. A missing or zero quantity counts as 1.
                    double qty = Math.Max(1, N(row, "quantity"));
                    double total = N(row, "totalPrice", "itemPrice", "price");
                    ord.Arr("lines").Add(MpLine(G(row, "barcode"), G(row, "code", "stockCode", "productCode"),
                        G(row, "name", "productName"), qty, Math.Round(total / qty, 2))
                        .Set("itemId", G(row, "orderItemId")));
                    // The order total accumulates the row totals, rounded after each addition.
                    ord.Set("total", Math.Round(ord.Num("total") + total, 2));
                }
                if (rows.Count < 100) break;
            }
            return Orders(t, new JArr(map.Values.Cast<object>()), "Çiçeksepeti");
        }

        // ------------------------------------------------------------
        // PAZARAMA  (oturum anahtarlı, 1 saatlik)
        // ------------------------------------------------------------
        private string PzToken(JObj t)
        {
            string key = Need(t, "apiKey", "Pazarama API anahtarını (Key)");
            string sec = Need(t, "apiSecret", "Pazarama gizli anahtarını (Secret)");
            string ck = "pz:" + key;
            // The cache is shared and guarded by a lock, and a token is reused until its stored
            // expiry.
            lock (_tok106) { KeyValuePair<string, DateTime> c; if (_tok106.TryGetValue(ck, out c) && c.Value > DateTime.UtcNow) return c.Key; }
            MpResponse r = MpHttp("pazarama", "Pazarama", "POST", "https://isortagimgiris.pazarama.com/connect/token",
                new Dictionary<string, string> { { "Authorization", Basic98(key, sec) } },
                Form("grant_type", "client_credentials", "scope", "merchantgatewayapi.fullaccess"),
                "application/x-www-form-urlencoded", 30000);
            JObj d = MpJson("Pazarama", r, "API anahtarı ya da gizli anahtar hatalı.") as JObj;
            // The token may be wrapped in a `data` object or sit at the top level.
            JObj data = d != null && d.Obj("data") != null ? d.Obj("data") : d;
            string token = G(data, "access_token", "accessToken");
            if (token.Length == 0) throw new UserError("Pazarama oturum anahtarı alınamadı.");
            double ttl = N(data, "expires_in", "expiresIn");
            // A missing or zero lifetime is treated as 3600 seconds.
            if (ttl <= 0) ttl = 3600;
            // The expiry is set 120 seconds early, so a 3600-second token is reused for 3480
            // seconds.
            lock (_tok106) { _tok106[ck] = new KeyValuePair<string, DateTime>(token, DateTime.UtcNow.AddSeconds(ttl - 120)); }
            return token;
        }

        /// <summary>
        /// Every call gets a bearer token through PzToken, from the cache or freshly fetched.
        /// </summary>
        private object PzCall(JObj t, string method, string path, object body)
        {
            object res = Call("pazarama", method, "https://isortagimapi.pazarama.com" + path,
                new Dictionary<string, string> { { "Authorization", "Bearer " + PzToken(t) } }, body, "Oturum anahtarı geçersiz.");
            JObj d = res as JObj;
            // Only an explicit false `success` counts as failure. Replies without the field pass
            // through. The error text prefers MpErrorText and falls back to `userMessage` or
            // `message`.
            if (d != null && d["success"] != null && !d.Bool("success"))
                throw new UserError("Pazarama hatası: " + (MpErrorText(d).Length > 0 ? MpErrorText(d) : G(d, "userMessage", "message")));
            return res;
        }

        private object Pz(JObj t, string act)
        {
            // Obtaining a token is the whole connection test.
            if (act == "test") { PzToken(t); return U.O("message", "Pazarama bağlantısı çalışıyor."); }
            if (act == "push")
            {
                List<JObj> items = MpPushItems(t);
                // Items go in batches of 1000, and each batch makes two requests: stock first,
                // then price. An error in either stops the push before `lastPush` is written.
                for (int s = 0; s < items.Count; s += 1000)
                {
                    List<JObj> bp = items.Skip(s).Take(1000).ToList();
                    PzCall(t, "POST", "/product/updateStock-v2", U.O("items", new JArr(bp.Select(x => (object)U.O("code", x.Str("barcode"), "stockCount", x.Int("quantity"))))));
                    PzCall(t, "POST", "/product/updatePrice-v2", U.O("items", new JArr(bp.Select(x => (object)U.O("code", x.Str("barcode"), "listPrice", x.Num("price"), "salePrice", x.Num("price"))))));
                }
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)items.Count));
                return U.O("message", items.Count + " ürünün stok ve fiyatı Pazarama’ya gönderildi.");
            }
            if (act != "orders") throw new UserError("İşlem bulunamadı.");
            JArr all = new JArr();
            // Reads pages 1 to 10 of 100 orders over the last 14 days. Dates are day-only strings,
            // and a short page ends the loop.
            for (int page = 1; page <= 10; page++)
            {
                JArr rows = Arr(PzCall(t, "POST", "/order/getOrdersForApi", U.O("pageSize", 100L, "pageNumber", (long)page, "startDate", DateTime.Now.AddDays(-14).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "endDate", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))), "data", "orders");
                foreach (JObj o in rows.Objs())
                {
                    JObj ship = o.Obj("shipmentAddress") ?? o.Obj("deliveryAddress") ?? new JObj();
                    JArr lines = new JArr();
                    double sum = 0;
                    foreach (JObj it in Arr(o, "items", "orderItems").Objs())
                    {
                        // Product fields may be in a `product` sub-object or on the item itself.
                        JObj p = it.Obj("product") ?? it;
                        double q = Math.Max(1, N(it, "quantity"));
                        double tot = N(it, "totalPrice", "totalAmount"), u = N(it, "salePrice", "price", "unitPrice");
                        // Unit price and total fill each other in: a total of 100 for 4 units with
                        // no unit price gives 25, and a unit of 20 for 3 units with no total gives
                        // 60.
                        if (u <= 0 && tot > 0) u = tot / q;
                        if (tot <= 0) tot = u * q;
                        lines.Add(MpLine(G(p, "code", "barcode"), G(p, "stockCode"), G(p, "name", "productName"), q, Math.Round(u, 2)).Set("itemId", G(it, "orderItemId", "id")));
                        sum += tot;
                    }
                    string on = G(o, "orderNumber", "orderId", "id");
                    // The id falls back through order number, order id and id. The reported order
                    // amount is used when positive. Otherwise the sum of the line totals is used.
                    all.Add(Order(on, G(o, "orderNumber"), G(o, "orderDate", "createdDate"), G(o, "orderStatus", "status"), G(o, "customerName", "shipmentAddress.nameSurname"), G(ship, "addressDetail", "address", "fullAddress"), G(ship, "cityName", "city"), G(ship, "districtName", "district"), N(o, "orderAmount", "totalAmount") > 0 ? N(o, "orderAmount", "totalAmount") : sum, lines));
                }
                if (rows.Count < 100) break;
            }
            return Orders(t, all, "Pazarama");
        }

        // ------------------------------------------------------------
        // XML yardımcıları
        // ------------------------------------------------------------
        private static string X(object v)
        {
            // Null becomes "", and numbers are formatted invariantly. `<`, `>`, `&`, `"` and `'`
            // are escaped so values can be placed inside XML elements.
            return System.Security.SecurityElement.Escape(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
        }
    }
}
