/*
 * Connects the till to the marketplace's seller API. It pushes prices and stock, fetches open
 * order packages and hands order import to MpImport. All settings and results live in one object
 * from TyConf, stored under the account's integrations. Keys, sellerId, stage, priceLevel, markup
 * and reserve are read from it. lastTest, lastPush, orders and ordersAt are written back to it,
 * and the imported list is read to flag orders already taken in. Every remote call goes through
 * TyCall. TyCall builds the URL and authenticates. It turns HTTP failures into UserError messages
 * and returns the parsed JSON root. When TestTrendyolTransport is set, it replaces the network
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Belrevex.Core;
namespace Belrevex.Engine {
public partial class App {
// Trendyol ayarları hesap kaydındaki integrations.trendyol altında tutulur.
JObj TyConf() { return Acc69().ObjOrNew("integrations").ObjOrNew("trendyol"); }
/// <summary>
/// The stage flag picks the test gateway; both hosts take the same paths.
/// </summary>
string TyBase(JObj t) { return t.Bool("stage") ? "https://stageapigw.trendyol.com" : "https://apigw.trendyol.com"; }
// Satıcı entegrasyon API'si (Basic kimlik doğrulama). Prod apigw / stage
// stageapigw aynı {sellerId} yolları kullanır.
object TyCall(JObj t, string method, string path, object body) {
    var sellerId = t.Str("sellerId"); var apiKey = t.Str("apiKey"); var secret = t.Str("apiSecret");
    // Credentials are checked before any request: sellerId must be 1 to 12 digits, and key and
    // secret must be non-empty.
    if (!U.Match(sellerId, "^\\d{1,12}$") || apiKey.Length == 0 || secret.Length == 0) throw new UserError("Önce Trendyol satıcı numarası, API anahtarı ve gizli anahtarı girip kaydedin.");
    var url = TyBase(t) + path.Replace("{sellerId}", sellerId);
    var payload = body == null ? null : Json.Write(body);
    string raw; int code = 200;
    // With the test hook set, no HTTP is made and the status code stays 200.
    if (TestTrendyolTransport != null) raw = TestTrendyolTransport(method, url, payload ?? "");
    else {
        // The OR adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Redirects are not followed, and both the connect and read/write timeouts are 30 seconds.
        var req = (HttpWebRequest)WebRequest.Create(url); req.Method = method; req.Accept = "application/json"; req.AllowAutoRedirect = false; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
        req.UserAgent = sellerId + " - SelfIntegration";
        // The Basic credential is the UTF-8 text "key:secret" in base64.
        req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + secret));
        try {
            if (payload != null) { req.ContentType = "application/json; charset=utf-8"; var bytes = Encoding.UTF8.GetBytes(payload); req.ContentLength = bytes.Length; using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length); }
            using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) raw = sr.ReadToEnd();
        } catch (WebException e) {
            // An error with an HTTP response is not thrown here; its status and body fall through
            // to the mapping below. Only failures with no response at all report a connection
            // problem.
            var w = e.Response as HttpWebResponse;
            if (w == null) throw new UserError("Trendyol'a ulaşılamadı. İnternet bağlantısını kontrol edin.");
            code = (int)w.StatusCode; using (var sr = new StreamReader(w.GetResponseStream(), Encoding.UTF8)) raw = sr.ReadToEnd();
        }
    }
    // 401, 403 and 429 get fixed messages without reading the body.
    if (code == 401) throw new UserError("Trendyol kimlik doğrulaması başarısız: API anahtarı veya gizli anahtar hatalı.");
    if (code == 403) throw new UserError("Trendyol isteği reddetti (403). Satıcı numarasını kontrol edin.");
    if (code == 429) throw new UserError("Trendyol çok sık istek nedeniyle bekletiyor. Birkaç dakika sonra deneyin.");
    // A body that is not JSON fails with the status code in the message, even on a 200.
    object root; try { root = Json.Parse(raw); } catch { throw new UserError("Trendyol'dan anlaşılmayan yanıt geldi (" + code + ")."); }
    if (code >= 400) {
        var e = root as JObj;
        // For other errors the message is taken from "message", then "exception", then the first
        // entry of "errors".
        var msg = e != null ? (e.Str("message").Length > 0 ? e.Str("message") : e.Str("exception")) : "";
        var arr = e != null ? e.Arr("errors") : null;
        if (msg.Length == 0 && arr != null && arr.Count > 0) msg = Json.ToStr(arr.Objs().First()["message"]);
        throw new UserError("Trendyol hatası (" + code + "): " + (msg.Length > 0 ? msg : "işlem yapılamadı."));
    }
    return root;
}
// Barkoda göre ürün: önce ürün listesi, sonra K14FindByBarcode
JObj TyProductByBarcode(string bc) {
    // An empty barcode never matches.
    if (bc.Length == 0) return null;
    // The shop's own product list is searched first; K14FindByBarcode is only asked when no
    // product has this barcode.
    var own = Arr("products").Objs().FirstOrDefault(x => U.Eq(x.Str("barcode"), bc));
    return own != null ? own : K14FindByBarcode(bc);
}
JObj InvokeTrendyol(string op, JObj b, string uname) {
    var t = TyConf();
    switch (op) {
    case "trendyol/test": {
        var resp = TyCall(t, "GET", "/integration/order/sellers/{sellerId}/v2/orders?size=1", null);
        // These markers are set only on success, because TyCall throws before reaching them on any
        // failure.
        t.Set("lastTest", U.NowIso()).Set("lastTestOk", true).Set("lastError", "");
        return U.O("message", "Trendyol bağlantısı çalışıyor." + (resp is JObj rj && rj["totalElements"] != null ? " Son 1 haftada " + rj.Int("totalElements") + " sipariş paketi var." : ""));
    }
    case "trendyol/push": {
        // The price level is clamped to 1–3, and a missing or zero level means 1. For example,
        // priceLevel 5 becomes 3.
        int lo = 1, hi = 3, lvl = Math.Max(lo, Math.Min(hi, (int)(t.Num("priceLevel") > 0 ? t.Num("priceLevel") : 1)));
        double ma = t.Num("markup"), rs = Math.Max(0, t.Num("reserve"));
        var items = new List<object>();
        foreach (var p in Arr("products").Objs()) {
            // Products with a trimmed barcode shorter than 4 characters are not sent.
            var bc = p.Str("barcode").Trim(); if (bc.Length < 4) continue;
            // A level 2 or 3 price of zero falls back to salePrice. Products whose resulting base
            // price is not positive are skipped.
            double basePrice = lvl == 3 && p.Num("salePrice3") > 0 ? p.Num("salePrice3") : (lvl == 2 && p.Num("salePrice2") > 0 ? p.Num("salePrice2") : p.Num("salePrice"));
            if (basePrice <= 0) continue;
            // Markup is a percentage: base 100 with markup 15 gives AccR(115). List and sale price
            // are sent equal.
            double price = AccR(basePrice * (1 + ma / 100));
            // The reserve is held back and the rest floored. Stock 7.6 with reserve 2 sends 5, and
            // stock below the reserve sends 0.
            long qty = (long)Math.Max(0, Math.Floor(p.Num("stock") - rs));
            items.Add(U.O("barcode", bc, "quantity", qty, "salePrice", price, "listPrice", price));
        }
        if (items.Count == 0) throw new UserError("Gönderilecek barkodlu ve fiyatlı ürün yok.");
        var batches = new JArr();
        // Items go out in chunks of 1000, so 2500 items make three calls of 1000, 1000 and 500.
        // Each returned batchRequestId is kept.
        for (int i = 0; i < items.Count; i += 1000) {
            var r = TyCall(t, "POST", "/integration/inventory/sellers/{sellerId}/products/price-and-inventory", U.O("items", new JArr(items.Skip(i).Take(1000)))) as JObj;
            if (r != null && r.Str("batchRequestId").Length > 0) batches.Add(r.Str("batchRequestId"));
        }
        t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)items.Count, "batches", batches, "userName", uname));
        return U.O("message", items.Count + " ürünün stok ve fiyatı Trendyol'a gönderildi. Trendyol'da olmayan barkodlar Trendyol tarafından atlanır.");
    }
    case "trendyol/orders": {
        var outList = new JArr();
        var seen = new HashSet<string>();
        // The imported ids only flag orders in the result; nothing is filtered out by them.
        var imported = new HashSet<string>((t.Arr("imported") ?? new JArr()).Select(Json.ToStr));
        // Created = siparişi alındı (ödeme onaylı); Picking/Invoiced da havuzdan düşmemiş paketler
        foreach (var st in new[] { "Created", "Picking", "Invoiced" }) {
            var resp = TyCall(t, "GET", "/integration/order/sellers/{sellerId}/v2/orders?status=" + st + "&size=200&orderByField=PackageLastModifiedDate&orderByDirection=DESC", null) as JObj;
            var content = resp != null ? resp.Arr("content") : null;
            if (content == null) continue;
            foreach (var o in content.Objs()) {
                // Packages are keyed by shipmentPackageId, falling back to id. The seen set drops
                // a package already returned under another status.
                var pkgId = Json.ToStr(o["shipmentPackageId"]); if (pkgId.Length == 0) pkgId = Json.ToStr(o["id"]); if (pkgId.Length == 0 || !seen.Add(pkgId)) continue;
                var lines = new JArr();
                foreach (var ol in (o.Arr("lines") ?? new JArr()).Objs()) {
                    var bc = ol.Str("barcode"); var prod = TyProductByBarcode(bc);
                    // lineUnitPrice is preferred over price. Lines whose barcode matches no
                    // product get an empty productId and matched false.
                    lines.Add(U.O("barcode", bc, "name", ol.Str("productName"), "qty", ol.Num("quantity"), "unitPrice", ol["lineUnitPrice"] != null ? ol.Num("lineUnitPrice") : ol.Num("price"), "productId", prod != null ? prod.Str("id") : "", "matched", prod != null));
                }
                // orderDate is epoch milliseconds. The DateTime is not converted, so the text
                // shows UTC wall-clock time, and a missing date gives an empty string.
                var ship = o.Obj("shipmentAddress"); var ms = o.Int("orderDate"); var date = ms > 0 ? new DateTime(1970, 1, 1).AddMilliseconds(ms).ToString("yyyy-MM-dd HH:mm", U.Inv) : "";
                // City and district come from the invoice address, else the shipment address. The
                // tax number falls back to tcIdentityNumber when the invoice address has none.
                outList.Add(U.O("id", pkgId, "orderNumber", o.Str("orderNumber"), "date", date, "status", o.Str("status"), "customer", (o.Str("customerFirstName") + " " + o.Str("customerLastName")).Trim(), "address", ship != null ? ship.Str("fullAddress") : "", "city", (o.Obj("invoiceAddress") ?? ship ?? new JObj()).Str("city"), "district", (o.Obj("invoiceAddress") ?? ship ?? new JObj()).Str("district"), "taxNumber", (o.Obj("invoiceAddress") ?? new JObj()).Str("taxNumber").Length > 0 ? o.Obj("invoiceAddress").Str("taxNumber") : o.Str("tcIdentityNumber"), "company", (o.Obj("invoiceAddress") ?? new JObj()).Str("company"), "customerId", Json.ToStr(o["customerId"]), "cargo", o.Str("cargoProviderName"), "total", o["packageTotalPrice"] != null ? o.Num("packageTotalPrice") : o.Num("totalPrice"), "lines", lines, "imported", imported.Contains(pkgId)));
            }
        }
        // The "yyyy-MM-dd HH:mm" text sorts chronologically by ordinal order, so this keeps the
        // 300 newest, with undated packages last. The previous cached list is replaced.
        t.Set("orders", new JArr(outList.Objs().OrderByDescending(x => x.Str("date"), StringComparer.Ordinal).Take(300).Cast<object>())).Set("ordersAt", U.NowIso());
        return U.O("message", outList.Count + " sipariş paketi alındı.", "orders", t.Arr("orders"));
    }
    case "trendyol/import":
        // Import is handed to MpImport with this settings object and the marketplace's key and
        // label.
        return MpImport(t, "trendyol", "Trendyol", b, uname);
    default: throw new UserError("İşlem bulunamadı.");
    }
}
}
}
