// Commerce106 — pazar yeri entegrasyonları: PTT AVM (SOAP service.svc),
// Amazon (SP-API, LWA anahtarı) ve WooCommerce (REST, tüketici anahtarı).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belrevex.Core;
using Belrevex.Engine;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // ---- SOAP / XML yardımcıları (PTT AVM) ----
        XDocument Soap(string key, string url, string action, string body, string header = "")
        {
            // Builds a SOAP 1.1 envelope by string concatenation. Header and body are inserted
            // as-is, so callers must pass well-formed XML with their own values already escaped,
            // as PttHeader and the PTT body builders do through X106.
            var env = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>" + header + "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>";
            // The SOAPAction value is sent wrapped in double quotes, and the call has a 60-second
            // timeout.
            var r = MpHttp(key, Label(key), "POST", url, new Dictionary<string, string> { { "SOAPAction", "\"" + action + "\"" } }, env, "text/xml; charset=utf-8", 60000);
            XDocument doc = null;
            // A parse failure is swallowed on purpose so that any non-XML reply ends in the single
            // error below, which carries the HTTP status.
            try { doc = XDocument.Parse(r.Text); } catch { }
            if (doc == null) throw new UserError(Label(key) + " yanıtı okunamadı (" + r.Status + ").");
            // Faults are checked before the status code, so a fault sent with 401 or 403 reports
            // its own text. The text comes from faultstring (SOAP 1.1) or Text (SOAP 1.2), or from
            // the whole Fault element if neither exists, clipped to 300 characters.
            var fault = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            if (fault != null) { var fs = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring" || e.Name.LocalName == "Text") ?? fault; throw new UserError(Label(key) + " hatası: " + Clip98(fs.Value, 300)); }
            // Reached only when the reply parsed as XML and held no Fault element.
            if (r.Status == 401 || r.Status == 403) throw new UserError(Label(key) + " kimlik doğrulaması başarısız: kullanıcı bilgilerini kontrol edin.");
            return doc;
        }
        /// <summary>
        /// Tries the names in the order given and returns the first direct child, matched by local
        /// name, that is a leaf with non-blank text. For example, Xv(d, "IslemTarihi",
        /// "SiparisTarihi") uses SiparisTarihi only when IslemTarihi is missing or blank. It
        /// returns "" instead of null.
        /// </summary>
        static string Xv(XElement e, params string[] names)
        {
            if (e == null) return "";
            foreach (var n in names) { var c = e.Elements().FirstOrDefault(z => z.Name.LocalName == n); if (c != null && !c.HasElements && c.Value.Trim().Length > 0) return c.Value.Trim(); }
            return "";
        }
        /// <summary>
        /// Commas become dots before the invariant parse, so "12,50" reads as 12.5. Missing or
        /// unparsable text, such as "1.234,50" (which becomes "1.234.50"), yields 0.
        /// </summary>
        static double Xn(XElement e, params string[] names) { double v; return double.TryParse(Xv(e, names).Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
        /// <summary>
        /// Returns the first direct child with that local name, or null; a null input gives null.
        /// </summary>
        static XElement Xc(XElement e, string name) { return e == null ? null : e.Elements().FirstOrDefault(z => z.Name.LocalName == name); }
        /// <summary>
        /// Finds the targetNamespace of the schema in the service's ?singleWsdl that declares
        /// typeName as a complexType or element. The result is cached per "url#type" key.
        /// </summary>
        string SoapTypeNs106(string key, string svcUrl, string typeName)
        {
            var k = svcUrl + "#" + typeName;
            // Only the cache lookup is locked. Two threads that miss at the same time may both
            // fetch the WSDL, and the later write stores the same kind of value.
            lock (_soapNs106) { string ns; if (_soapNs106.TryGetValue(k, out ns)) return ns; }
            // This default is kept when the WSDL cannot be fetched or parsed, or when no schema
            // declares the type.
            var found = "http://schemas.datacontract.org/2004/07/";
            try
            {
                var w = MpHttp(key, Label(key), "GET", svcUrl + "?singleWsdl", null, null, "text/xml", 30000);
                foreach (var sch in XDocument.Parse(w.Text).Descendants().Where(e => e.Name.LocalName == "schema"))
                    if (sch.Elements().Any(e => (e.Name.LocalName == "complexType" || e.Name.LocalName == "element") && (string)e.Attribute("name") == typeName))
                    { found = (string)sch.Attribute("targetNamespace") ?? found; break; }
            }
            catch { /* tanım alınamazsa 2004/07/ varsayımıyla devam edilir */ }
            // The default is cached too, so a failed lookup is not retried for the same key
            // through this cache.
            lock (_soapNs106) _soapNs106[k] = found;
            return found;
        }
        /// <summary>
        /// Builds a WS-Security UsernameToken header with the PasswordText type. The username and
        /// password go through X106 before insertion and are read again on every call.
        /// </summary>
        string PttHeader(JObj t)
        {
            var un = Need(t, "username", "PTT AVM API kullanıcı adını"); var pw = Need(t, "password", "PTT AVM API şifresini");
            return "<wsse:Security s:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><wsse:UsernameToken><wsse:Username>" + X(un) + "</wsse:Username><wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + X(pw) + "</wsse:Password></wsse:UsernameToken></wsse:Security>";
        }

        object Ptt106(JObj t, string act)
        {
            if (act == "test" || act == "orders")
            {
                // The test uses a one-day window and orders use 14 days. Dates come from local
                // time and are sent at day precision only.
                var end = DateTime.Now; var start = end.AddDays(act == "test" ? -1 : -14);
                var body = "<tem:SiparisKontrolListesiV2 xmlns:tem=\"http://tempuri.org/\"><tem:BaslangicTarihi>" + start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</tem:BaslangicTarihi><tem:BitisTarihi>" + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</tem:BitisTarihi><tem:AktifSiparisler>0</tem:AktifSiparisler></tem:SiparisKontrolListesiV2>";
                var doc = Soap("pttavm", Ptt106Url, "http://tempuri.org/IService/SiparisKontrolListesiV2", body, PttHeader(t));
                // Reaching this line means Soap106 neither threw nor found a fault; the result is
                // not inspected.
                if (act == "test") return U.O("message", "PTT AVM bağlantısı çalışıyor.");
                // Keyed by order number, so several elements carrying the same SiparisNo merge
                // into one order and their lines are appended to it.
                var lines = new Dictionary<string, JObj>();
                // Matching elements that have no SiparisNo child, such as a wrapper around the
                // list, are skipped on the next line.
                foreach (var d in doc.Descendants().Where(e => e.Name.LocalName == "SiparisKontrolListesiV2Result" || e.Name.LocalName == "siparis" || e.Name.LocalName == "Siparis" || e.Name.LocalName == "SiparisKontrolListesiV2"))
                {
                    var no = Xv(d, "SiparisNo"); if (no.Length == 0) continue;
                    // The first element seen for an order sets its header fields and a zero total;
                    // header values on later duplicates are ignored.
                    JObj o; if (!lines.TryGetValue(no, out o)) { o = Order(no, no, Xv(d, "IslemTarihi", "SiparisTarihi"), Xv(d, "SiparisDurumu"), Xv(d, "MusteriAdi") + " " + Xv(d, "MusteriSoyadi"), Xv(d, "SiparisAdresi"), Xv(d, "SiparisIli"), Xv(d, "SiparisIlce"), 0, new JArr(), "PTT Kargo"); lines[no] = o; }
                    var urunler = Xc(d, "SiparisUrunler") ?? Xc(d, "Urunler");
                    // With no product container, the order element itself is read as a single line
                    // item, which suits a flat layout of one row per line.
                    var kalemler = urunler == null ? (IEnumerable<XElement>)new[] { d } : urunler.Elements();
                    foreach (var k in kalemler)
                    {
                        // Clamping quantity to at least 1 avoids division by zero. For example,
                        // VAT-inclusive amount 100 with quantity 3 gives a unit price of 33.33,
                        // while the order total still grows by the full 100.
                        var qty = Math.Max(1, Xn(k, "ToplamIslemAdedi", "Adet", "Miktar")); var amt = Xn(k, "KdvDahilToplamTutar", "Tutar");
                        o.Arr("lines").Add(MpLine(Xv(k, "Barkod", "Barcodes", "UrunBarkod"), Xv(k, "StokKodu", "UrunKodu"), Xv(k, "UrunAdi"), qty, Math.Round(amt / qty, 2)).Set("itemId", Xv(k, "LineItemId", "SiparisDetayId")));
                        o.Set("total", Math.Round(o.Num("total") + amt, 2));
                    }
                }
                // Converts the merged orders to an array and hands them on for the shared final
                // step.
                return Orders(t, new JArr(lines.Values.Cast<object>()), "PTT AVM");
            }
            if (act == "push")
            {
                var items = MpPushItems(t);
                // Sends items in chunks of 1000 per request; 2500 items become requests of 1000,
                // 1000 and 500.
                for (var off9 = 0; off9 < items.Count; off9 += 1000)
                {
                    var sb = new StringBuilder("<tem:UpdateProductsStockPrice xmlns:tem=\"http://tempuri.org/\" xmlns:ept=\"http://schemas.datacontract.org/2004/07/ePttAVMService.Model.Requests\"><tem:items>");
                    // Quantity is capped at 9999 per product, and barcodes are escaped into the
                    // XML.
                    foreach (var it in items.Skip(off9).Take(1000)) sb.Append("<ept:ProductStockPriceRequest><ept:Barcode>").Append(X(it.Str("barcode"))).Append("</ept:Barcode><ept:PriceWithVAT>").Append(Money(it.Num("price"))).Append("</ept:PriceWithVAT><ept:Quantity>").Append(Math.Min(9999, it.Int("quantity"))).Append("</ept:Quantity></ept:ProductStockPriceRequest>");
                    sb.Append("</tem:items></tem:UpdateProductsStockPrice>");
                    // If a later batch throws, the earlier batches have already been sent and
                    // lastPush is not updated.
                    Soap("pttavm", Ptt106Url, "http://tempuri.org/IService/UpdateProductsStockPrice", sb.ToString(), PttHeader(t));
                }
                // Recorded only after every batch succeeded. The five-minute note in the message
                // is not checked against this timestamp here.
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)items.Count));
                return U.O("message", items.Count + " ürünün stok ve fiyatı PTT AVM’ye gönderildi. Aynı gönderim 5 dakika içinde tekrarlanamaz.");
            }
            // Any other act value ends here.
            throw new UserError("İşlem bulunamadı.");
        }

        // ---- Amazon SP-API (LWA) ----
        string AmzToken(JObj t)
        {
            var cid = Need(t, "clientId", "Amazon LWA istemci kimliğini (client id)"); var cs = Need(t, "clientSecret", "Amazon LWA istemci gizli anahtarını"); var rt = Need(t, "refreshToken", "Amazon yenileme anahtarını (refresh token)");
            var ck = "amz:" + cid;
            // Returns the cached token while its stored expiry is still in the future. The cache
            // is keyed by client id.
            lock (_tok106) { KeyValuePair<string, DateTime> cache; if (_tok106.TryGetValue(ck, out cache) && cache.Value > DateTime.UtcNow) return cache.Key; }
            // Exchanges the refresh token for an access token with a form-encoded refresh_token
            // grant.
            var r = MpHttp("amazon", "Amazon", "POST", "https://api.amazon.com/auth/o2/token", null, Form("grant_type", "refresh_token", "refresh_token", rt, "client_id", cid, "client_secret", cs), "application/x-www-form-urlencoded", 30000);
            var j = MpJson("Amazon", r, "LWA istemci bilgileri ya da yenileme anahtarı hatalı.") as JObj;
            var tok = G(j, "access_token");
            if (tok.Length == 0) throw new UserError("Amazon erişim anahtarı alınamadı.");
            // Expiry is set to max(300, expires_in) − 120 seconds from now. For example,
            // expires_in 3600 lets the token be reused for 3480 s, and a missing value (0) gives
            // 180 s.
            lock (_tok106) _tok106[ck] = new KeyValuePair<string, DateTime>(tok, DateTime.UtcNow.AddSeconds(Math.Max(300, N(j, "expires_in")) - 120));
            return tok;
        }
        object AmzCall(JObj t, string method, string path, object body)
        {
            // The stage flag switches to the sandbox host; both hosts are the EU endpoint.
            var ep = t.Bool("stage") ? "https://sandbox.sellingpartnerapi-eu.amazon.com" : "https://sellingpartnerapi-eu.amazon.com";
            return Call("amazon", method, ep + path, new Dictionary<string, string> { { "x-amz-access-token", AmzToken(t) } }, body, "Uygulamanın satıcı hesabında yetkisi yok ya da anahtar süresi doldu.");
        }
        object Amz106(JObj t, string act)
        {
            // The response is discarded; the test passes when the call does not throw.
            if (act == "test") { AmzCall(t, "GET", "/sellers/v1/marketplaceParticipations", null); return U.O("message", "Amazon bağlantısı çalışıyor." + (t.Bool("stage") ? " (sandbox)" : "")); }
            if (act == "orders")
            {
                var after = DateTime.UtcNow.AddDays(-14).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                // A single request, so at most 50 unshipped or partially shipped orders from the
                // last 14 days (UTC) are returned.
                var list = AmzCall(t, "GET", "/orders/v0/orders?MarketplaceIds=A33AVAJ2PDY3EV&CreatedAfter=" + Uri.EscapeDataString(after) + "&OrderStatuses=Unshipped,PartiallyShipped&MaxResultsPerPage=50", null);
                // Reads Orders from the payload wrapper when present, otherwise from the response
                // itself.
                var orders = Arr((list as JObj ?? new JObj()).Obj("payload") ?? list, "Orders");
                var outp = new JArr();
                // The order count is capped at 30, because each order costs one more orderItems
                // request.
                foreach (var o in orders.Objs().Take(30))
                {
                    var id = G(o, "AmazonOrderId"); if (id.Length == 0) continue;
                    var lr = AmzCall(t, "GET", "/orders/v0/orders/" + Uri.EscapeDataString(id) + "/orderItems", null) as JObj;
                    var lines = new JArr(); foreach (var li in Arr((lr ?? new JObj()).Obj("payload") ?? lr, "OrderItems").Objs())
                    { var qty = Math.Max(1, N(li, "QuantityOrdered")); lines.Add(MpLine("", G(li, "SellerSKU"), G(li, "Title"), qty, Math.Round(N(li, "ItemPrice.Amount") / qty, 2)).Set("itemId", G(li, "OrderItemId"))); }
                    // A missing shipping address becomes an empty object, so city and district
                    // read as "".
                    var ship = o.Obj("ShippingAddress") ?? new JObj();
                    outp.Add(Order(id, id, G(o, "PurchaseDate"), G(o, "OrderStatus"), "Amazon müşterisi", "", G(ship, "City"), G(ship, "County", "District"), N(o, "OrderTotal.Amount"), lines, ""));
                }
                return Orders(t, outp, "Amazon");
            }
            if (act == "push")
            {
                // Gönderim: feed belgesi oluştur → yükle → gönder (eşzamansız).
                var seller = Need(t, "sellerId", "Amazon satıcı kimliğini (Merchant Token)"); var items = MpPushItems(t);
                // Message ids run from 1 in item order within one feed.
                var msgs = new JArr(); int mid = 0;
                foreach (var it in items)
                {
                    // Uses the product code as SKU when useCode is set and the code is non-empty;
                    // otherwise it uses the barcode.
                    var sku = t.Bool("useCode") && it.Str("code").Length > 0 ? it.Str("code") : it.Str("barcode");
                    // Each message patches two attributes: quantity under the DEFAULT fulfillment
                    // channel, and the tax-inclusive price in TRY for AmzMarket.
                    msgs.Add(U.O("messageId", (long)++mid, "sku", sku, "operationType", "PATCH", "productType", "PRODUCT", "patches", new JArr(
                        U.O("op", "replace", "path", "/attributes/fulfillment_availability", "value", new JArr(U.O("fulfillment_channel_code", "DEFAULT", "quantity", it.Int("quantity")))),
                        U.O("op", "replace", "path", "/attributes/purchasable_offer", "value", new JArr(U.O("currency", "TRY", "marketplace_id", AmzMarket, "our_price", new JArr(U.O("schedule", new JArr(U.O("value_with_tax", it.Num("price")))))))))));
                }
                // Step one creates a feed document, which returns its id and an upload url. Both
                // are required before anything is uploaded.
                var doc = AmzCall(t, "POST", "/feeds/2021-06-30/documents", U.O("contentType", "application/json; charset=UTF-8")) as JObj;
                var docId = G(doc, "feedDocumentId"); var url = G(doc, "url");
                if (docId.Length == 0 || url.Length == 0) throw new UserError("Amazon gönderim belgesi oluşturulamadı.");
                var content = Json.Write(U.O("header", U.O("sellerId", seller, "version", "2.0", "issueLocale", "tr_TR"), "messages", msgs));
                // Step two uploads the JSON straight to the returned url through MpHttp rather
                // than AmzCall, so no access-token header is sent.
                var up = MpHttp("amazon", "Amazon", "PUT", url, null, content, "application/json; charset=UTF-8", 120000);
                if (up.Status >= 300) throw new UserError("Amazon’a ürün listesi yüklenemedi (" + up.Status + ").");
                // Step three submits the feed that points at the uploaded document. Processing is
                // asynchronous, so only the feedId is kept in lastPush.
                var feed = AmzCall(t, "POST", "/feeds/2021-06-30/feeds", U.O("feedType", "JSON_LISTINGS_FEED", "marketplaceIds", new JArr(AmzMarket), "inputFeedDocumentId", docId)) as JObj;
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)items.Count, "feedId", G(feed, "feedId")));
                return U.O("message", items.Count + " ürünün stok ve fiyatı Amazon’a gönderildi (gönderim no " + G(feed, "feedId") + "). Amazon işlemeyi birkaç dakikada tamamlar.");
            }
            throw new UserError("İşlem bulunamadı.");
        }

        // ---- WooCommerce (REST) ----
        string WooBase(JObj t)
        {
            var s = Need(t, "siteUrl", "mağaza adresini (https://…)").TrimEnd('/');
            if (!s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) throw new UserError("Mağaza adresi https:// ile başlamalı."); s = "https://" + s; }
            return s + "/wp-json/wc/v3";
        }
        object WooCall(JObj t, string method, string path, object body)
        {
            var ck = Need(t, "consumerKey", "WooCommerce tüketici anahtarını (ck_…)"); var cs = Need(t, "consumerSecret", "WooCommerce tüketici gizli anahtarını (cs_…)");
            // The key and secret are appended as query parameters, using & when the path already
            // has a query string and ? otherwise.
            var url = WooBase(t) + path + (path.Contains("?") ? "&" : "?") + "consumer_key=" + Uri.EscapeDataString(ck) + "&consumer_secret=" + Uri.EscapeDataString(cs);
            return Call("woocommerce", method, url, null, body, "Anahtarlar hatalı ya da okuma/yazma yetkisi yok.");
        }
        object Woo106(JObj t, string act, JObj b)
        {
            // Requests one product with only its id, to keep the check response small.
            if (act == "test") { WooCall(t, "GET", "/products?per_page=1&_fields=id", null); return U.O("message", "WooCommerce bağlantısı çalışıyor."); }
            if (act == "push")
            {
                var items = MpPushItems(t);
                var lookup = new Dictionary<string, JObj>(StringComparer.OrdinalIgnoreCase);
                // Lookup is case-insensitive. Barcodes always take the key, and a code is added
                // only when that key is still free, so a barcode wins a collision; a later item
                // with the same barcode replaces an earlier one.
                foreach (var it in items) { if (it.Str("barcode").Length > 0) lookup[it.Str("barcode")] = it; if (it.Str("code").Length > 0 && !lookup.ContainsKey(it.Str("code"))) lookup[it.Str("code")] = it; }
                var updates = new List<object>(); int variable = 0;
                // Reads at most 100 pages of 100 products, which is 10,000 products.
                for (var page = 1; page <= 100; page++)
                {
                    var prods = Arr(WooCall(t, "GET", "/products?per_page=100&page=" + page + "&_fields=id,sku,global_unique_id,type", null));
                    foreach (var prod in prods.Objs())
                    {
                        // Variable products are counted and skipped, since their stock sits on
                        // variations.
                        if (prod.Str("type") == "variable") { variable++; continue; }
                        JObj hit;
                        // SKU is matched first, then global_unique_id. Products with neither match
                        // get no update.
                        if ((prod.Str("sku").Length > 0 && lookup.TryGetValue(prod.Str("sku"), out hit)) || (prod.Str("global_unique_id").Length > 0 && lookup.TryGetValue(prod.Str("global_unique_id"), out hit)))
                            updates.Add(U.O("id", prod["id"], "manage_stock", true, "stock_quantity", hit.Int("quantity"), "regular_price", Money(hit.Num("price"))));
                    }
                    // A short page means the last page was reached.
                    if (prods.Count < 100) break;
                }
                // Sends updates to the batch endpoint in chunks of 100.
                for (var off10 = 0; off10 < updates.Count; off10 += 100) WooCall(t, "POST", "/products/batch", U.O("update", new JArr(updates.Skip(off10).Take(100))));
                // The count is matched products, not the number of items sent from the program.
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)updates.Count));
                return U.O("message", updates.Count + " ürünün stok ve fiyatı WooCommerce’e gönderildi." + (variable > 0 ? " " + variable + " varyasyonlu ürün atlandı (varyasyonları mağazadan güncelleyin)." : "") + (updates.Count == 0 ? " Mağazadaki ürünlerin SKU’su programdaki barkod ya da ürün koduyla aynı olmalı." : ""));
            }
            if (act == "orders")
            {
                // Only the first 100 processing or on-hold orders are read.
                var arr = Arr(WooCall(t, "GET", "/orders?status=processing,on-hold&per_page=100", null)); var outp = new JArr();
                foreach (var o in arr.Objs())
                {
                    var billing = o.Obj("billing") ?? new JObj(); var shipping = o.Obj("shipping") ?? new JObj();
                    var lines = new JArr();
                    foreach (var li in Arr(o, "line_items").Objs())
                    { var qty = Math.Max(1, N(li, "quantity")); lines.Add(MpLine("", G(li, "sku"), G(li, "name"), qty, Math.Round((N(li, "total") + N(li, "total_tax")) / qty, 2)).Set("itemId", G(li, "id"))); }
                    // Uses the shipping address lines, falling back to billing when both are
                    // blank.
                    var addr = (G(shipping, "address_1") + " " + G(shipping, "address_2")).Trim(); if (addr.Length == 0) addr = (G(billing, "address_1") + " " + G(billing, "address_2")).Trim();
                    // City falls back to billing, but state is taken only from shipping.
                    var order = Order(G(o, "id"), G(o, "number"), G(o, "date_created"), G(o, "status"), G(billing, "first_name") + " " + G(billing, "last_name"), addr, G(shipping, "city").Length > 0 ? G(shipping, "city") : G(billing, "city"), G(shipping, "state"), N(o, "total"), lines, "");
                    order.Set("phone", G(billing, "phone")).Set("email", G(billing, "email")).Set("company", G(billing, "company"));
                    outp.Add(order);
                }
                return Orders(t, outp, "WooCommerce");
            }
            if (act == "ship")
            {
                var id = b.Str("id");
                // The id must be 1 to 12 digits before it is placed in the URL path.
                if (!Regex.IsMatch(id, @"^\d{1,12}$")) throw new UserError("Sipariş geçersiz.");
                // The note is added only when a tracking number is given, and it is flagged as a
                // customer note.
                if (b.Str("tracking").Length > 0) WooCall(t, "POST", "/orders/" + id + "/notes", U.O("note", "Kargo: " + b.Str("carrier") + " · Takip no: " + b.Str("tracking"), "customer_note", true));
                // Sipariş daima "tamamlandı" yapılır; carrier/tracking alanları yalnız not içindir.
                WooCall(t, "PUT", "/orders/" + id, U.O("status", "completed"));
                return U.O("message", "Sipariş tamamlandı olarak işaretlendi.");
            }
            throw new UserError("İşlem bulunamadı.");
        }

        string ShopHost(JObj t) { var h = Need(t, "shop", "mağaza adını (…myshopify.com)").Trim().ToLowerInvariant().Replace("https://", "").Replace("http://", "").TrimEnd('/'); if (!h.Contains(".")) h += ".myshopify.com"; if (!Regex.IsMatch(h, @"^[a-z0-9][a-z0-9\-]*\.myshopify\.com$")) throw new UserError("Mağaza adresi “magazaniz.myshopify.com” biçiminde olmalı."); return "https://" + h; }
    }
}
