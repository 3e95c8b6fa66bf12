/*
 * Connects the point-of-sale data to three store back ends: Shopify through admin GraphQL and REST
 * calls, İdeaSoft through its admin REST API with refresh-token login, and Ticimax through SOAP
 * calls. Each store's dispatcher takes a settings object t and an action name ("test", "push",
 * "orders", and for Shopify also "ship"), and throws UserError for any other action. A push
 * indexes the local items by barcode and product code, pages through the store's catalogue and
 * writes back only matched products, then records a count in t under "lastPush". An order fetch
 * maps each store's order and line shapes through Order106 and MpLine before handing the list to
 * Orders106. The İdeaSoft token cache and the refreshToken written back into t are the only state
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        #region Shopify — admin GraphQL

        private Dictionary<string, string> ShopHdr(JObj t) => new Dictionary<string, string> { { "X-Shopify-Access-Token", Need(t, "accessToken", "Shopify yönetici erişim anahtarını (shpat_…)") } };

        /// <summary>
        /// Posts the query and its variables as one JSON body, with null vars sent as an empty
        /// object. If the response has a top-level errors array, its first message is clipped to
        /// 300 characters and thrown as a UserError. Callers therefore only see the data object,
        /// which is an empty object rather than null when it is absent.
        /// </summary>
        private JObj ShopGql(JObj t, string query, JObj vars)
        {
            var r = Call("shopify", "POST", ShopHost(t) + "/admin/api/2025-07/graphql.json", ShopHdr(t), U.O("query", query, "variables", vars ?? new JObj()), "Erişim anahtarı hatalı ya da uygulamaya yetki verilmedi.") as JObj;
            var errs = r?.Arr("errors");
            if (errs != null && errs.Count > 0) throw new UserError("Shopify hatası: " + Clip98(G(errs[0] as JObj, "message"), 300));
            return (r ?? new JObj()).Obj("data") ?? new JObj();
        }

        /// <summary>
        /// Mutations report input problems in a userErrors list inside their own result node, not
        /// in the top-level errors, so each mutation result is checked here. A null node or an
        /// empty list passes without error.
        /// </summary>
        private static void ShopUserErrors(JObj node)
        {
            var ue = node?.Arr("userErrors");
            if (ue != null && ue.Count > 0) throw new UserError("Shopify hatası: " + Clip98(G(ue[0] as JObj, "message"), 300));
        }

        private object Shop106(JObj t, string act, JObj b)
        {
            if (act == "test")
            {
                // A minimal query for the shop name confirms that the host and the access token
                // both work.
                var d = ShopGql(t, "{ shop { name } }", null);
                return U.O("message", "Shopify bağlantısı çalışıyor: " + G(d.Obj("shop"), "name") + ".");
            }
            if (act == "push")
            {
                var items = MpPushItems(t);
                var byBar = new Dictionary<string, JObj>(StringComparer.OrdinalIgnoreCase);
                // Barcodes always take a key, while a product code is added only when no key
                // exists yet, so a code never replaces an item stored under the same barcode.
                // Lookups ignore case. Example: item A has barcode 123 and item B has code 123; in
                // either order, key 123 maps to A.
                foreach (var it in items) { if (it.Str("barcode").Length > 0) byBar[it.Str("barcode")] = it; if (it.Str("code").Length > 0 && !byBar.ContainsKey(it.Str("code"))) byBar[it.Str("code")] = it; }
                var locId = t.Str("locationId").Trim();
                if (locId.Length == 0)
                {
                    var loc = Arr(ShopGql(t, "{ locations(first: 1) { nodes { id } } }", null).Obj("locations"), "nodes");
                    if (loc.Count == 0) throw new UserError("Shopify’da stok konumu bulunamadı.");
                    locId = G(loc[0] as JObj, "id");
                }
                else if (!locId.StartsWith("gid://")) locId = "gid://shopify/Location/" + locId;
                var quantities = new List<object>();
                var priceBatches = new Dictionary<string, JArr>();
                string cursor = null; int matched = 0;
                // Cursor paging fetches 250 variants per page and stops after 200 pages (50,000
                // variants). The loop ends early when pageInfo reports no next page.
                for (int page = 0; page < 200; page++)
                {
                    var vars = cursor == null ? new JObj() : U.O("c", cursor);
                    var data = ShopGql(t, "query($c: String) { productVariants(first: 250, after: $c) { pageInfo { hasNextPage endCursor } nodes { id sku barcode price product { id } inventoryItem { id tracked } } } }", vars).Obj("productVariants") ?? new JObj();
                    foreach (var v in Arr(data, "nodes").Objs())
                    {
                        // A variant matches on its barcode first and falls back to its SKU;
                        // unmatched variants are skipped.
                        var key = (v.Str("barcode").Length > 0 && byBar.ContainsKey(v.Str("barcode"))) ? v.Str("barcode") : (v.Str("sku").Length > 0 && byBar.ContainsKey(v.Str("sku")) ? v.Str("sku") : null);
                        if (key == null) continue;
                        var it = byBar[key]; matched++;
                        var inv = v.Obj("inventoryItem");
                        // Stock is set only for variants whose inventory item is tracked.
                        // Untracked variants still count as matched and can still get a price
                        // change.
                        if (inv != null && inv.Bool("tracked")) quantities.Add(U.O("inventoryItemId", inv.Str("id"), "locationId", locId, "quantity", it.Int("quantity")));
                        // The tolerance keeps float noise from causing writes: 19.99 against
                        // 19.9900001 is skipped, but 19.99 against 20.00 differs by 0.01 and is
                        // queued.
                        if (Math.Abs(N(v, "price") - it.Num("price")) > 0.004)
                        {
                            var pid = G(v.Obj("product"), "id");
                            // Changed variants are grouped by parent product, because
                            // productVariantsBulkUpdate takes a single product id per call.
                            if (!priceBatches.TryGetValue(pid, out var grp)) priceBatches[pid] = grp = new JArr();
                            grp.Add(U.O("id", v.Str("id"), "price", Money(it.Num("price"))));
                        }
                    }
                    var mpi = data.Obj("pageInfo");
                    if (mpi == null || !mpi.Bool("hasNextPage")) break;
                    cursor = mpi.Str("endCursor");
                }
                // Quantities go out 250 at a time. For example, 600 tracked matches become three
                // calls at offsets 0, 250 and 500, sending 250, 250 and 100. The available
                // quantity is set outright with compare checking turned off.
                for (int i = 0; i < quantities.Count; i += 250)
                {
                    var data = ShopGql(t, "mutation($i: InventorySetQuantitiesInput!) { inventorySetQuantities(input: $i) { userErrors { field message } } }",
                        U.O("i", U.O("name", "available", "reason", "correction", "ignoreCompareQuantity", true, "quantities", new JArr(quantities.Skip(i).Take(250)))));
                    ShopUserErrors(data.Obj("inventorySetQuantities"));
                }
                // There is one bulk price update per product. A userErrors result throws and stops
                // the remaining price groups, and by then all stock updates have already been
                // sent.
                foreach (var kv in priceBatches)
                {
                    var data = ShopGql(t, "mutation($p: ID!, $v: [ProductVariantsBulkInput!]!) { productVariantsBulkUpdate(productId: $p, variants: $v) { userErrors { field message } } }", U.O("p", kv.Key, "v", kv.Value));
                    ShopUserErrors(data.Obj("productVariantsBulkUpdate"));
                }
                // lastPush stores the number of matched variants, not the number of writes made.
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)matched));
                return U.O("message", matched + " ürün eşleşti: " + quantities.Count + " stok, " + priceBatches.Sum(g => g.Value.Count) + " fiyat güncellendi." + (matched == 0 ? " Shopify’daki barkod ya da SKU programdaki barkod veya ürün koduyla aynı olmalı." : ""));
            }
            if (act == "orders")
            {
                // Asks for open, unfulfilled orders only, and reads one response of at most 100
                // orders.
                var r = Call("shopify", "GET", ShopHost(t) + "/admin/api/2025-07/orders.json?status=open&fulfillment_status=unfulfilled&limit=100", ShopHdr(t), null, "Erişim anahtarı hatalı.") as JObj;
                var ords = new JArr();
                foreach (var o in Arr(r, "orders").Objs())
                {
                    // The shipping address falls back to the billing address and then to an empty
                    // object, so the reads below never get null.
                    var ship = o.Obj("shipping_address") ?? o.Obj("billing_address") ?? new JObj();
                    var cust = o.Obj("customer") ?? new JObj();
                    var lines = new JArr();
                    foreach (var li in Arr(o, "line_items").Objs())
                    {
                        // The quantity is floored at 1, so a zero or missing quantity still
                        // produces a line.
                        var q = Math.Max(1, N(li, "quantity"));
                        lines.Add(MpLine(G(li, "barcode"), G(li, "sku"), G(li, "title", "name"), q, N(li, "price")).Set("itemId", G(li, "id")));
                    }
                    var name = G(ship, "name");
                    // When the address has no name, the customer's first and last names are
                    // joined; if both are blank, the result is a single space.
                    if (name.Length == 0) name = G(cust, "first_name") + " " + G(cust, "last_name");
                    // The phone number comes from the shipping address and falls back to the
                    // order-level phone.
                    ords.Add(Order(G(o, "id"), G(o, "name", "order_number"), G(o, "created_at"), G(o, "financial_status"), name, (G(ship, "address1") + " " + G(ship, "address2")).Trim(), G(ship, "city"), G(ship, "province"), N(o, "total_price"), lines, "").Set("phone", G(ship, "phone").Length > 0 ? G(ship, "phone") : G(o, "phone")).Set("email", G(o, "email")).Set("company", G(ship, "company")));
                }
                return Orders(t, ords, "Shopify");
            }
            if (act == "ship")
            {
                var id = b.Str("id");
                // The id is put straight into the URL path, so only 1 to 20 digits are accepted.
                if (!Regex.IsMatch(id, @"^\d{1,20}$")) throw new UserError("Sipariş geçersiz.");
                var fo = Call("shopify", "GET", ShopHost(t) + "/admin/api/2025-07/orders/" + id + "/fulfillment_orders.json", ShopHdr(t), null, "Erişim anahtarı hatalı.") as JObj;
                // Only fulfillment orders whose status is open or in_progress are included. Each
                // is listed without per-line quantities, so all of it is fulfilled in one step.
                var lis = new JArr(Arr(fo, "fulfillment_orders").Objs().Where(x => U.In(x.Str("status"), "open", "in_progress")).Select(x => (object)U.O("fulfillment_order_id", x["id"])));
                if (lis.Count == 0) throw new UserError("Bu siparişte gönderilecek ürün kalmamış.");
                var frid = U.O("line_items_by_fulfillment_order", lis, "notify_customer", true);
                // Tracking details are attached only when a tracking number is given; the carrier
                // and URL are sent exactly as provided, even when empty.
                if (b.Str("tracking").Length > 0) frid.Set("tracking_info", U.O("company", b.Str("carrier"), "number", b.Str("tracking"), "url", b.Str("trackingUrl")));
                Call("shopify", "POST", ShopHost(t) + "/admin/api/2025-07/fulfillments.json", ShopHdr(t), U.O("fulfillment", frid), "Erişim anahtarı hatalı.");
                return U.O("message", "Sipariş Shopify’da gönderildi olarak işaretlendi" + (b.Str("tracking").Length > 0 ? " (takip no " + b.Str("tracking") + ")." : "."));
            }
            throw new UserError("İşlem bulunamadı.");
        }

        #endregion

        #region İdeaSoft — admin API

        private string IdeaHost(JObj t)
        {
            var dom = Need(t, "store", "mağaza adresini (…myideasoft.com)").Trim().ToLowerInvariant().Replace("https://", "").Replace("http://", "").TrimEnd('/');
            if (!Regex.IsMatch(dom, @"^[a-z0-9.\-]+\.[a-z]{2,}$")) throw new UserError("Mağaza adresi geçersiz.");
            return "https://" + dom;
        }

        /// <summary>
        /// Access tokens are cached per store in _tok106 under "idea:" plus the store setting, each
        /// paired with its expiry time. The lock covers only the dictionary reads and writes, not
        /// the token request.
        /// </summary>
        private string IdeaToken(JObj t)
        {
            var key = "idea:" + t.Str("store");
            lock (_tok106) { if (_tok106.TryGetValue(key, out var c) && c.Value > DateTime.UtcNow) return c.Key; }
            var rt = Need(t, "refreshToken", "İdeaSoft yenileme anahtarını (refresh token)");
            var res = MpHttp("ideasoft", "İdeaSoft", "POST", IdeaHost(t) + "/oauth/v2/token", null,
                Form("grant_type", "refresh_token", "client_id", Need(t, "clientId", "İdeaSoft istemci kimliğini (client id)"), "client_secret", Need(t, "clientSecret", "İdeaSoft istemci gizli anahtarını"), "refresh_token", rt),
                "application/x-www-form-urlencoded", 30000);
            var tok = MpJson("İdeaSoft", res, "İstemci bilgileri ya da yenileme anahtarı hatalı; panelden yeni anahtar alın.") as JObj;
            var access = G(tok, "access_token");
            if (access.Length == 0) throw new UserError("İdeaSoft erişim anahtarı alınamadı.");
            // When the server returns a new refresh token, it is written back into t so the next
            // refresh uses it.
            if (G(tok, "refresh_token").Length > 0) t.Set("refreshToken", G(tok, "refresh_token"));
            // The cache lifetime is expires_in raised to at least 600 seconds, minus 120. For
            // example, 3600 gives 3480 seconds, and a missing value gives 480.
            lock (_tok106) { _tok106[key] = new KeyValuePair<string, DateTime>(access, DateTime.UtcNow.AddSeconds(Math.Max(600, N(tok, "expires_in")) - 120)); }
            return access;
        }

        /// <summary>
        /// Every call gets a token first, which usually comes from the cache, and rebuilds the host
        /// before adding /admin-api to the path.
        /// </summary>
        private object IdeaCall(JObj t, string method, string path, object body)
        {
            var hdrs = new Dictionary<string, string> { { "Authorization", "Bearer " + IdeaToken(t) } };
            return Call("ideasoft", method, IdeaHost(t) + "/admin-api" + path, hdrs, body, "Erişim anahtarı geçersiz.");
        }

        private object Idea106(JObj t, string act)
        {
            if (act == "test")
            {
                IdeaCall(t, "GET", "/products?limit=1", null);
                return U.O("message", "İdeaSoft bağlantısı çalışıyor.");
            }
            if (act == "push")
            {
                var items = MpPushItems(t);
                var byBar = new Dictionary<string, JObj>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in items) { if (it.Str("barcode").Length > 0) byBar[it.Str("barcode")] = it; if (it.Str("code").Length > 0 && !byBar.ContainsKey(it.Str("code"))) byBar[it.Str("code")] = it; }
                int updated = 0;
                // Pages are numbered from 1, with 100 products per page and at most 100 pages. A
                // page with fewer than 100 products ends the loop.
                for (int page = 1; page <= 100; page++)
                {
                    var data = IdeaCall(t, "GET", "/products?limit=100&page=" + page, null);
                    var list = Arr(data);
                    foreach (var pr in list.Objs())
                    {
                        var key = (pr.Str("barcode").Length > 0 && byBar.ContainsKey(pr.Str("barcode"))) ? pr.Str("barcode") : (pr.Str("sku").Length > 0 && byBar.ContainsKey(pr.Str("sku")) ? pr.Str("sku") : null);
                        if (key == null) continue;
                        var it = byBar[key];
                        // Products whose stock and price already match within tolerance are
                        // skipped, so only changed products are sent.
                        if (Math.Abs(pr.Num("stockAmount") - it.Int("quantity")) < 0.001 && Math.Abs(pr.Num("price1") - it.Num("price")) < 0.004) continue;
                        // The fetched product object is changed in place and sent back whole with
                        // PUT, so all its other fields are resubmitted as they were read.
                        pr.Set("stockAmount", (double)it.Int("quantity")).Set("price1", it.Num("price"));
                        IdeaCall(t, "PUT", "/products/" + Json.ToStr(pr["id"]), pr);
                        updated++;
                    }
                    if (list.Count < 100) break;
                }
                t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)updated));
                return U.O("message", updated + " ürünün stok ve fiyatı İdeaSoft’ta güncellendi (değişmeyenler atlandı).");
            }
            if (act == "orders")
            {
                var ords = new JArr();
                // Only the 50 newest approved orders are read, sorted by descending id.
                var list = Arr(IdeaCall(t, "GET", "/orders?limit=50&sort=-id&status=approved", null));
                foreach (var o in list.Objs())
                {
                    var oid = G(o, "id");
                    var lines = new JArr();
                    // Line items need one extra request per order.
                    var items = Arr(IdeaCall(t, "GET", "/order_items?order=" + Uri.EscapeDataString(oid), null));
                    foreach (var li in items.Objs())
                    {
                        // Quantity and price each fall back to a second field name, and the
                        // quantity is floored at 1.
                        var q = Math.Max(1, N(li, "productQuantity", "quantity"));
                        lines.Add(MpLine(G(li, "productBarcode"), G(li, "productSku"), G(li, "productName"), q, N(li, "productPrice", "price")).Set("itemId", G(li, "id")));
                    }
                    var sh = o.Obj("shippingAddress") ?? new JObj();
                    // The displayed order number is transactionId, falling back to the order id.
                    ords.Add(Order(oid, G(o, "transactionId", "id"), G(o, "createdAt"), G(o, "status"), G(o, "customerFirstname") + " " + G(o, "customerSurname"), G(sh, "address"), G(sh, "location", "city"), G(sh, "subLocation", "district"), N(o, "finalAmount", "amount"), lines, ""));
                }
                return Orders(t, ords, "İdeaSoft");
            }
            throw new UserError("İşlem bulunamadı.");
        }
        #endregion

        #region Ticimax uyumlu web servisi

        private string TiciUrl(JObj t, string svc)
        {
            // Uses the same cleanup and pattern check as the İdeaSoft host, then builds the
            // service address under /Servis/ with a .svc suffix.
            var dom = Need(t, "domain", "mağaza alan adını (www.magazaniz.com)").Trim().ToLowerInvariant().Replace("https://", "").Replace("http://", "").TrimEnd('/');
            if (!Regex.IsMatch(dom, @"^[a-z0-9.\-]+\.[a-z]{2,}$")) throw new UserError("Alan adı geçersiz.");
            return "https://" + dom + "/Servis/" + svc + ".svc";
        }

        /// <summary>
        /// Puts the inner XML inside a method element in the tempuri namespace, with UyeKodu first
        /// after passing through X106. The SOAP action is built from that namespace, the interface
        /// and the method name. The parsed response comes back through doc, and the service URL is
        /// returned.
        /// </summary>
        private string TiciCall(JObj t, string svc, string iface, string method, string inner, out XDocument doc)
        {
            var url = TiciUrl(t, svc);
            var uye = Need(t, "uyeKodu", "Ticimax web servis yetki kodunu (UyeKodu)");
            doc = Soap("ticimax", url, "http://tempuri.org/" + iface + "/" + method,
                "<tem:" + method + " xmlns:tem=\"http://tempuri.org/\"><tem:UyeKodu>" + X(uye) + "</tem:UyeKodu>" + inner + "</tem:" + method + ">", "");
            return url;
        }
        #endregion
    }
}
