/*
 * More per-host work of the services stand-in (see Server.cs): the shop back ends and the
 * accounting service, in the same in-memory data as Services.cs.
 *   Shopify (any *.myshopify.com host)  admin GraphQL (shop name, first location, product variants
 *       paged by cursor, inventorySetQuantities, productVariantsBulkUpdate with userErrors), open
 *       unfulfilled orders, fulfillment orders made per order, fulfillments with tracking
 *   İdeaSoft (paths /oauth/v2/token and /admin-api/ on the shop address)  refresh-token grant that
 *       turns the refresh token over, products paged and PUT back, approved orders, order items
 *   Ticimax (paths /Servis/<Service>.svc on the shop address)  ?singleWsdl naming the data-contract
 *       namespace, SelectSiparis, SelectUrun, StokAdediGuncelle, SaveVaryasyon; the filter and
 *       variant fields must come in that namespace
 *   Paraşüt (api.parasut.com)  password grant, accounts, contacts (search, create), sales invoices
 *       with their totals worked out, payments recorded against them (what remains may go below 0)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed partial class Services
    {
        /// <summary>
        /// Tokens stay valid for as long as the process runs, because the expires_in sent with them
        /// is never checked in this stub. The real services stop accepting an access token once
        /// that lifetime has passed.
        /// </summary>
        readonly Dictionary<string, string> bearerTokens = new Dictionary<string, string>();   // token → service
        const string TiciNs = "http://schemas.datacontract.org/2004/07/StandIn.Magaza";

        string Issue(string svc) { string t = Guid.NewGuid().ToString("N"); bearerTokens[t] = svc; return t; }
        bool Bearer(Request r, string svc) { string a = r.H("Authorization"), s; return a.StartsWith("Bearer ") && bearerTokens.TryGetValue(a.Substring(7), out s) && s == svc; }
        static Dictionary<string, string> FormOf(string body)
        {
            Dictionary<string, string> f = new Dictionary<string, string>();
            foreach (string kv in body.Split('&')) { int e = kv.IndexOf('='); if (e > 0) f[Uri.UnescapeDataString(kv.Substring(0, e))] = Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' ')); }
            return f;
        }
        static string F(Dictionary<string, string> f, string k) { string v; return f.TryGetValue(k, out v) ? v : ""; }
        static string Inv(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        // An order put in without a date counts as placed a minute before it is first read, so the
        // fetch that first reads it holds it even though the engine takes its end time before the call.
        JArr Dated(string svc, string field)
        {
            foreach (JObj o in Orders(svc).Objs()) if (o.Str(field).Length == 0) o.Set(field, svc == "amazon" ? DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            return Orders(svc);
        }

        // ------------------------------------------------------------ Shopify
        Reply Shopify(Request r)
        {
            if (r.H("X-Shopify-Access-Token") != Key("shopify")) return Reply.J(401, O("errors", "[API] Invalid API key or access token (unrecognized login or wrong password)"));
            JObj shop = d.ObjOrNew("shopify");
            JArr variants = shop.ArrOrNew("variants");
            Match api = Regex.Match(r.Path, "^/admin/api/[0-9-]+(/.*)$");
            string path = api.Success ? api.Groups[1].Value : "";
            if (r.Method == "POST" && path == "/graphql.json")
            {
                // The query is never parsed. It is routed by regex or substring, and each reply
                // has a fixed shape whatever fields the query selects. Shopify, by contrast,
                // returns only the selected fields and rejects malformed queries.
                JObj b = r.Json(); string q = b.Str("query"); JObj v = b.Obj("variables") ?? new JObj();
                if (Regex.IsMatch(q, @"^\{\s*shop\s*\{")) return Reply.J(200, O("data", O("shop", O("name", shop.Str("name")))));
                if (q.Contains("locations(")) return Reply.J(200, O("data", O("locations", O("nodes", new JArr(shop.ArrOrNew("locations").Objs().Take((int)Json.ToNum(Regex.Match(q, @"first:\s*(\d+)").Groups[1].Value)).Select(l => (object)O("id", l.Str("id"))))))));
                if (q.Contains("productVariants("))
                {
                    // The cursor in this stub is the plain decimal offset of the next variant,
                    // read back from variables.c. For example, a first page of 50 starting at 0
                    // gives endCursor "50". Real Shopify cursors are opaque strings.
                    int first = int.Parse(Regex.Match(q, @"first:\s*(\d+)").Groups[1].Value), from = v.Str("c").Length > 0 ? int.Parse(v.Str("c")) : 0;
                    var page = variants.Objs().Skip(from).Take(first).ToList();
                    return Reply.J(200, O("data", O("productVariants", O("pageInfo", O("hasNextPage", from + page.Count < variants.Count, "endCursor", (from + page.Count).ToString()),
                        "nodes", new JArr(page.Select(x => (object)O("id", x.Str("id"), "sku", x.Str("sku"), "barcode", x.Str("barcode"), "price", x.Str("price"), "product", O("id", x.Str("productId")),
                            "inventoryItem", O("id", x.Str("inventoryItemId"), "tracked", x.Bool("tracked")))))))));
                }
                if (q.Contains("inventorySetQuantities("))
                {
                    JObj i = v.Obj("i") ?? new JObj(); JArr errs = new JArr();
                    if (i.Str("name") != "available") errs.Add(O("field", new JArr("input", "name"), "message", "The quantity name must be available or on_hand."));
                    foreach (JObj qt in (i.Arr("quantities") ?? new JArr()).Objs())
                    {
                        JObj x = variants.Objs().FirstOrDefault(y => y.Str("inventoryItemId") == qt.Str("inventoryItemId"));
                        if (x == null || !shop.ArrOrNew("locations").Objs().Any(l => l.Str("id") == qt.Str("locationId"))) errs.Add(O("field", new JArr("input", "quantities"), "message", "The specified inventory item or location could not be found."));
                        else if (errs.Count == 0) x.Set("available", qt.Int("quantity"));
                    }
                    return Reply.J(200, O("data", O("inventorySetQuantities", O("userErrors", errs))));
                }
                if (q.Contains("productVariantsBulkUpdate("))
                {
                    JArr errs = new JArr();
                    foreach (JObj u in (v.Arr("v") ?? new JArr()).Objs())
                    {
                        JObj x = variants.Objs().FirstOrDefault(y => y.Str("id") == u.Str("id") && y.Str("productId") == v.Str("p"));
                        double price;
                        if (x == null) errs.Add(O("field", new JArr("variants", "id"), "message", "Product variant does not exist on the specified product."));
                        else if (!double.TryParse(u.Str("price"), NumberStyles.Float, CultureInfo.InvariantCulture, out price) || price < 0) errs.Add(O("field", new JArr("variants", "price"), "message", "Price is invalid."));
                        else x.Set("price", u.Str("price"));
                    }
                    return Reply.J(200, O("data", O("productVariantsBulkUpdate", O("userErrors", errs))));
                }
                return Reply.J(200, O("errors", new JArr(O("message", "Bu sorgu taklitte yok."))));
            }
            JArr orders = Orders("shopify");
            if (r.Method == "GET" && path == "/orders.json")
                return Reply.J(200, O("orders", new JArr(orders.Objs().Where(o => (r.Q("status") != "open" || o["closed_at"] == null && o["cancelled_at"] == null)
                    && (r.Q("fulfillment_status") != "unfulfilled" || o["fulfillment_status"] == null || o.Str("fulfillment_status") == "partial")).Take(Math.Max(1, (int)Json.ToNum(r.Q("limit")))).Cast<object>())));
            Match fo = Regex.Match(path, "^/orders/([0-9]+)/fulfillment_orders.json$");
            if (r.Method == "GET" && fo.Success)
            {
                JObj o = orders.Objs().FirstOrDefault(x => Json.ToStr(x["id"]) == fo.Groups[1].Value);
                if (o == null) return Reply.J(404, O("errors", "Not Found"));
                if (o.Arr("_fulfillmentOrders") == null) o.Set("_fulfillmentOrders", new JArr(O("id", ++seq, "order_id", o["id"], "status", "open", "line_items", o.Arr("line_items"))));
                return Reply.J(200, O("fulfillment_orders", o.Arr("_fulfillmentOrders")));
            }
            if (r.Method == "POST" && path == "/fulfillments.json")
            {
                JObj f = r.Json().Obj("fulfillment") ?? new JObj();
                List<JObj> fos = new List<JObj>();
                foreach (JObj x in (f.Arr("line_items_by_fulfillment_order") ?? new JArr()).Objs())
                {
                    JObj hit = orders.Objs().SelectMany(o => (o.Arr("_fulfillmentOrders") ?? new JArr()).Objs()).FirstOrDefault(y => y.Int("id") == x.Int("fulfillment_order_id"));
                    if (hit == null || !new[] { "open", "in_progress" }.Contains(hit.Str("status"))) return Reply.J(422, O("errors", new JArr("Fulfillment order " + x.Str("fulfillment_order_id") + " is not open.")));
                    fos.Add(hit);
                }
                if (fos.Count == 0) return Reply.J(422, O("errors", new JArr("line_items_by_fulfillment_order is required.")));
                foreach (JObj x in fos) { x.Set("status", "closed"); orders.Objs().First(o => Json.ToStr(o["id"]) == x.Str("order_id")).Set("fulfillment_status", "fulfilled"); }
                JObj done = O("id", ++seq, "order_id", fos[0]["order_id"], "status", "success", "tracking_company", (f.Obj("tracking_info") ?? new JObj()).Str("company"),
                    "tracking_number", (f.Obj("tracking_info") ?? new JObj()).Str("number"), "tracking_url", (f.Obj("tracking_info") ?? new JObj()).Str("url"), "notify_customer", f.Bool("notify_customer"));
                Log("shopifyFulfillments").Add(done);
                return Reply.J(201, O("fulfillment", done));
            }
            return Reply.J(404, O("errors", "Not Found"));
        }

        // ------------------------------------------------------------ İdeaSoft
        Reply IdeaSoft(Request r)
        {
            JObj shop = d.ObjOrNew("ideasoft");
            if (r.Method == "POST" && r.Path == "/oauth/v2/token")
            {
                Dictionary<string, string> f = FormOf(r.Body);
                if (F(f, "client_id") + ":" + F(f, "client_secret") != Key("ideasoft")) return Reply.J(401, O("error", "invalid_client", "error_description", "Client authentication failed."));
                if (F(f, "grant_type") != "refresh_token" || F(f, "refresh_token") != shop.Str("refreshToken")) return Reply.J(400, O("error", "invalid_grant", "error_description", "Refresh token is invalid."));
                shop.Set("refreshToken", Guid.NewGuid().ToString("N"));
                return Reply.J(200, O("access_token", Issue("ideasoft"), "expires_in", 3600L, "token_type", "bearer", "refresh_token", shop.Str("refreshToken")));
            }
            if (!r.Path.StartsWith("/admin-api/")) return Reply.J(404, O("message", "Yol bulunamadı."));
            if (!Bearer(r, "ideasoft")) return Reply.J(401, O("error", "invalid_token", "error_description", "The access token provided is invalid."));
            string path = r.Path.Substring(10);
            JArr products = shop.ArrOrNew("products");
            int limit = Math.Max(1, Math.Min(100, (int)Json.ToNum(r.Q("limit")))), page = Math.Max(1, (int)Json.ToNum(r.Q("page")));
            if (r.Method == "GET" && path == "/products") return Reply.J(200, new JArr(products.Objs().Skip((page - 1) * limit).Take(limit).Cast<object>()));
            Match pm = Regex.Match(path, "^/products/([0-9]+)$");
            if (r.Method == "PUT" && pm.Success)
            {
                JObj p = products.Objs().FirstOrDefault(x => Json.ToStr(x["id"]) == pm.Groups[1].Value), b = r.Json();
                if (p == null) return Reply.J(404, O("errorMessage", "Ürün bulunamadı."));
                if (Json.ToStr(b["id"]) != pm.Groups[1].Value || b.Num("price1") < 0 || b.Num("stockAmount") < 0) return Reply.J(400, O("errorMessage", "Ürün bilgileri geçersiz."));
                foreach (KeyValuePair<string, object> kv in b) p.Set(kv.Key, kv.Value);
                return Reply.J(200, p);
            }
            if (r.Method == "GET" && path == "/orders")
            {
                IEnumerable<JObj> os = Orders("ideasoft").Objs().Where(o => r.Q("status").Length == 0 || o.Str("status") == r.Q("status"));
                os = r.Q("sort") == "-id" ? os.OrderByDescending(o => o.Int("id")) : os.OrderBy(o => o.Int("id"));
                return Reply.J(200, new JArr(os.Skip((page - 1) * limit).Take(limit).Select(o => (object)Without(o, "orderItems"))));
            }
            if (r.Method == "GET" && path == "/order_items")
            {
                JObj o = Orders("ideasoft").Objs().FirstOrDefault(x => Json.ToStr(x["id"]) == r.Q("order"));
                return Reply.J(200, o == null ? new JArr() : o.ArrOrNew("orderItems"));
            }
            return Reply.J(404, O("errorMessage", "Yol bulunamadı."));
        }

        static JObj Without(JObj o, string key) { JObj c = new JObj(); foreach (KeyValuePair<string, object> kv in o) if (kv.Key != key) c.Set(kv.Key, kv.Value); return c; }

        // ------------------------------------------------------------ Ticimax
        static readonly Dictionary<string, string> TiciItems = new Dictionary<string, string> { { "Urunler", "WebSiparisUrun" }, { "Varyasyonlar", "Varyasyon" } };
        static string XmlOf(JObj o, Dictionary<string, string> items)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in o)
            {
                if (kv.Key.StartsWith("_")) continue;
                b.Append("<a:").Append(kv.Key).Append('>');
                if (kv.Value is JObj) b.Append(XmlOf((JObj)kv.Value, items));
                else if (kv.Value is JArr) foreach (JObj x in ((JArr)kv.Value).Objs()) b.Append("<a:").Append(items[kv.Key]).Append('>').Append(XmlOf(x, items)).Append("</a:").Append(items[kv.Key]).Append('>');
                else b.Append(Esc(kv.Value is bool ? ((bool)kv.Value ? "true" : "false") : Json.ToStr(kv.Value)));
                b.Append("</a:").Append(kv.Key).Append('>');
            }
            return b.ToString();
        }

        Reply Ticimax(Request r)
        {
            Match sm = Regex.Match(r.Path, "^/Servis/(SiparisServis|UrunServis).svc$");
            if (!sm.Success) return Reply.T(404, "Not Found");
            string[] types = sm.Groups[1].Value == "SiparisServis" ? new[] { "WebSiparisFiltre", "WebSiparisSayfalama", "WebSiparis", "WebSiparisUrun" } : new[] { "UrunFiltre", "UrunSayfalama", "UrunKarti", "Varyasyon", "VaryasyonAyar" };
            // The WSDL served here has only a types section: UyeKodu plus empty complex types for
            // the service's data contracts. A real WCF singleWsdl also describes the messages,
            // port types, bindings and service endpoint.
            if (r.Method == "GET" && r.Query.ContainsKey("singleWsdl"))
                return new Reply { Type = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><wsdl:definitions xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://tempuri.org/\"><wsdl:types>" +
                    "<xs:schema elementFormDefault=\"qualified\" targetNamespace=\"http://tempuri.org/\"><xs:element name=\"UyeKodu\" type=\"xs:string\"/></xs:schema><xs:schema elementFormDefault=\"qualified\" targetNamespace=\"" + TiciNs + "\">" +
                    string.Concat(types.Select(t => "<xs:complexType name=\"" + t + "\"/>")) + "</xs:schema></wsdl:types></wsdl:definitions>") };
            XElement m = SoapCall(r);
            if (m == null) return SoapFault("İstek okunamadı.");
            if (Leaf(m, "UyeKodu") != Key("ticimax")) return SoapFault("Yetkisiz erişim: üye kodu hatalı.");
            XNamespace a = TiciNs;
            Func<string, XElement> arg = n => m.Elements().FirstOrDefault(e => e.Name.LocalName == n);
            Func<XElement, string, string> v = (e, n) => { XElement x = e == null ? null : e.Element(a + n); return x == null ? "" : x.Value.Trim(); };
            Func<string, Reply> result = inner => SoapOk("<" + m.Name.LocalName + "Response xmlns=\"http://tempuri.org/\"><" + m.Name.LocalName + "Result xmlns:a=\"" + TiciNs + "\">" + inner + "</" + m.Name.LocalName + "Result></" + m.Name.LocalName + "Response>");
            XElement s = arg("s");
            int start = (int)Json.ToNum(v(s, "BaslangicIndex")), count = (int)Json.ToNum(v(s, "KayitSayisi"));
            if ((m.Name.LocalName == "SelectSiparis" || m.Name.LocalName == "SelectUrun") && (arg("f") == null || !arg("f").Elements().Any() || arg("f").Elements().Any(e => e.Name.Namespace != a) || count <= 0))
                return SoapFault("Filtre ya da sayfalama okunamadı (veri sözleşmesi ad alanı: " + TiciNs + ").");
            if (m.Name.LocalName == "SelectSiparis")
            {
                DateTime from = DateTime.Parse(v(arg("f"), "SiparisTarihiBas"), CultureInfo.InvariantCulture), to = DateTime.Parse(v(arg("f"), "SiparisTarihiSon"), CultureInfo.InvariantCulture);
                var os = Dated("ticimax", "SiparisTarihi").Objs().Where(o => { DateTime t = DateTime.Parse(o.Str("SiparisTarihi"), CultureInfo.InvariantCulture); return t >= from && t <= to; });
                os = v(s, "SiralamaYonu") == "DESC" ? os.OrderByDescending(o => o.Int("ID")) : os.OrderBy(o => o.Int("ID"));
                return result(string.Concat(os.Skip(start).Take(count).Select(o => "<a:WebSiparis>" + XmlOf(o, TiciItems) + "</a:WebSiparis>")));
            }
            JArr cards = d.ObjOrNew("ticimax").ArrOrNew("products");
            if (m.Name.LocalName == "SelectUrun") return result(string.Concat(cards.Objs().OrderBy(p => p.Int("ID")).Skip(start).Take(count).Select(p => "<a:UrunKarti>" + XmlOf(p, TiciItems) + "</a:UrunKarti>")));
            bool stock = m.Name.LocalName == "StokAdediGuncelle";
            if (!stock && m.Name.LocalName != "SaveVaryasyon") return SoapFault("Bilinmeyen işlem: " + m.Name.LocalName);
            XElement list = arg(stock ? "Urunler" : "Varyasyonlar");
            if (!stock && v(arg("Ayar"), "SatisFiyatiGuncelle") != "true") return result("");
            List<KeyValuePair<JObj, XElement>> changes = new List<KeyValuePair<JObj, XElement>>();
            foreach (XElement x in list == null ? Enumerable.Empty<XElement>() : list.Elements(a + "Varyasyon"))
            {
                JObj hit = cards.Objs().SelectMany(p => p.ArrOrNew("Varyasyonlar").Objs()).FirstOrDefault(y => y.Str("ID") == v(x, "ID"));
                if (hit == null) return SoapFault("Varyasyon bulunamadı: " + v(x, "ID"));
                changes.Add(new KeyValuePair<JObj, XElement>(hit, x));
            }
            if (changes.Count == 0) return SoapFault("Güncellenecek varyasyon yok.");
            foreach (var c in changes) c.Key.Set(stock ? "StokAdedi" : "SatisFiyati", Json.ToNum(v(c.Value, stock ? "StokAdedi" : "SatisFiyati")));
            return result("");
        }

        // ------------------------------------------------------------ Paraşüt
        Reply Parasut(Request r)
        {
            JObj ps = d.ObjOrNew("parasut");
            if (r.Method == "POST" && r.Path == "/oauth/token")
            {
                Dictionary<string, string> f = FormOf(r.Body);
                if (F(f, "client_id") + ":" + F(f, "client_secret") != Key("parasutApp")) return Reply.J(401, O("error", "invalid_client", "error_description", "Client authentication failed due to unknown client."));
                if (F(f, "grant_type") != "password" || F(f, "username") + ":" + F(f, "password") != Key("parasut")) return Reply.J(400, O("error", "invalid_grant", "error_description", "The provided authorization grant is invalid."));
                // The refresh_token handed out here is never stored, and only the password grant
                // is accepted, so a later refresh-token grant fails with invalid_grant. Paraşüt's
                // own OAuth server also accepts the refresh_token grant.
                return Reply.J(200, O("access_token", Issue("parasut"), "token_type", "bearer", "expires_in", 7200L, "refresh_token", Guid.NewGuid().ToString("N")));
            }
            Match m = Regex.Match(r.Path, "^/v4/([^/]+)(/.*)$");
            if (!m.Success) return Reply.J(404, O("errors", new JArr(O("title", "Not Found", "detail", "Yol bulunamadı."))));
            if (!Bearer(r, "parasut")) return Reply.J(401, O("error", "invalid_token"));
            if (m.Groups[1].Value != Key("parasutCompany")) return Reply.J(403, O("errors", new JArr(O("title", "Forbidden", "detail", "Bu firmaya erişim yetkiniz yok."))));
            string path = m.Groups[2].Value;
            JArr accounts = ps.ArrOrNew("accounts"), contacts = ps.ArrOrNew("contacts"), invoices = Log("parasutInvoices");
            Func<string, Reply> bad = msg => Reply.J(422, O("errors", new JArr(O("title", "Unprocessable Entity", "detail", msg))));
            int size = Math.Max(1, (int)Json.ToNum(r.Q("page[size]")));
            if (r.Method == "GET" && path == "/accounts")
                return Reply.J(200, O("data", new JArr(accounts.Objs().Take(size).Select(x => (object)O("id", x.Str("id"), "type", "accounts", "attributes", Without(x, "id"))))));
            if (r.Method == "GET" && path == "/contacts")
            {
                string name = r.Q("filter[name]");
                return Reply.J(200, O("data", new JArr(contacts.Objs().Where(x => x.Str("name").IndexOf(name, StringComparison.CurrentCultureIgnoreCase) >= 0).Take(size).Select(x => (object)O("id", x.Str("id"), "type", "contacts", "attributes", Without(x, "id"))))));
            }
            JObj data = r.Json().Obj("data") ?? new JObj(), at = data.Obj("attributes") ?? new JObj();
            if (r.Method == "POST" && path == "/contacts")
            {
                if (data.Str("type") != "contacts" || at.Str("name").Trim().Length == 0) return bad("İsim boş olamaz.");
                if (!new[] { "person", "company" }.Contains(at.Str("contact_type")) || !new[] { "customer", "supplier" }.Contains(at.Str("account_type"))) return bad("Kişi türü ya da hesap türü geçersiz.");
                JObj c = O("id", (++seq).ToString()); foreach (KeyValuePair<string, object> kv in at) c.Set(kv.Key, kv.Value);
                contacts.Add(c);
                return Reply.J(201, O("data", O("id", c.Str("id"), "type", "contacts", "attributes", at)));
            }
            if (r.Method == "POST" && path == "/sales_invoices")
            {
                JObj rel = data.Obj("relationships") ?? new JObj();
                string cid = ((rel.Obj("contact") ?? new JObj()).Obj("data") ?? new JObj()).Str("id");
                JArr det = (rel.Obj("details") ?? new JObj()).Arr("data") ?? new JArr();
                if (!contacts.Objs().Any(c => c.Str("id") == cid)) return bad("Müşteri bulunamadı.");
                if (det.Count == 0) return bad("Fatura kalemi yok.");
                if (!DateTime.TryParseExact(at.Str("issue_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _)) return bad("Fatura tarihi geçersiz.");
                double net = 0, vat = 0;
                foreach (JObj x in det.Objs())
                {
                    JObj xa = x.Obj("attributes") ?? new JObj();
                    if (xa.Num("quantity") <= 0 || xa.Num("unit_price") < 0 || !new[] { 0.0, 1, 8, 10, 18, 20 }.Contains(xa.Num("vat_rate"))) return bad("Fatura kalemi geçersiz.");
                    decimal n = Math.Round((decimal)xa.Num("quantity") * (decimal)xa.Num("unit_price"), 2, MidpointRounding.AwayFromZero); net += (double)n; vat += (double)Math.Round(n * (decimal)xa.Num("vat_rate") / 100, 2, MidpointRounding.AwayFromZero);
                }
                JObj inv = O("id", (++seq).ToString(), "contact_id", cid, "net_total", Math.Round(net, 2), "total_vat", Math.Round(vat, 2), "gross_total", Math.Round(net + vat, 2), "remaining", Math.Round(net + vat, 2), "payments", new JArr());
                foreach (KeyValuePair<string, object> kv in at) inv.Set(kv.Key, kv.Value);
                inv.Set("details", det);
                invoices.Add(inv);
                return Reply.J(201, O("data", O("id", inv.Str("id"), "type", "sales_invoices", "attributes", Without(Without(inv, "details"), "payments"))));
            }
            Match pay = Regex.Match(path, "^/sales_invoices/([^/]+)/payments$");
            if (r.Method == "POST" && pay.Success)
            {
                JObj inv = invoices.Objs().FirstOrDefault(x => x.Str("id") == pay.Groups[1].Value);
                if (inv == null) return Reply.J(404, O("errors", new JArr(O("title", "Not Found", "detail", "Fatura bulunamadı."))));
                if (!accounts.Objs().Any(x => x.Str("id") == at.Str("account_id"))) return bad("Kasa / banka hesabı bulunamadı.");
                if (at.Num("amount") <= 0) return bad("Tahsilat tutarı sıfırdan büyük olmalı.");
                inv.Set("remaining", Math.Round(inv.Num("remaining") - at.Num("amount"), 2));
                JObj p = O("id", (++seq).ToString()); foreach (KeyValuePair<string, object> kv in at) p.Set(kv.Key, kv.Value);
                inv.Arr("payments").Add(p);
                return Reply.J(201, O("data", O("id", p.Str("id"), "type", "payments", "attributes", at)));
            }
            return Reply.J(404, O("errors", new JArr(O("title", "Not Found", "detail", "Yol bulunamadı."))));
        }
    }
}
