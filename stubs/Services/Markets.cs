/*
 * More per-host work of the services stand-in (see Server.cs): the remaining marketplaces, in the
 * same in-memory data as Services.cs.
 *   ÇiçekSepeti (apis / sandbox-apis.ciceksepeti.com)  x-api-key; order rows by date and page;
 *       price-and-stock batches applied to the products by stock code (unknown codes skipped)
 *   Pazarama (isortagimgiris / isortagimapi.pazarama.com)  client-credentials token with Basic
 *       key:secret; stock and price updates by product code; orders by date and page
 *   PTT AVM (ws.pttavm.com on port 93, /service.svc)  WS-Security user name and password; order
 *       list by date; stock and price updates by barcode
 *   Amazon (api.amazon.com LWA, sellingpartnerapi-eu / sandbox)  refresh-token grant, access token
 *       checked; marketplace participations, orders and their items; feed document with a signed
 *       upload address on this server, the upload, and the listings feed applied to the listings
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
        static DateTime When(string s) { DateTime t; return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out t) ? t : DateTime.MinValue; }

        // ------------------------------------------------------------ ÇiçekSepeti
        Reply CicekSepeti(Request r)
        {
            if (r.H("x-api-key") != Key("ciceksepeti")) return Reply.J(401, O("message", "Api key is invalid."));
            if (r.Method == "POST" && r.Path == "/api/v1/Order/GetOrders")
            {
                JObj b = r.Json(); int size = (int)b.Int("pageSize"), page = (int)b.Int("page");
                if (size < 1 || size > 100) return Reply.J(400, O("message", "pageSize 1 ile 100 arasında olmalı."));
                DateTime from = When(b.Str("startDate")), to = When(b.Str("endDate"));
                var rows = Dated("ciceksepeti", "orderCreateDate").Objs().Where(o => When(o.Str("orderCreateDate")) >= from && When(o.Str("orderCreateDate")) <= to).ToList();
                return Reply.J(200, O("orderListCount", (long)rows.Count, "supplierOrderListWithBranch", new JArr(rows.Skip(page * size).Take(size).Cast<object>())));
            }
            if (r.Method == "PUT" && r.Path == "/api/v1/Products/price-and-stock")
            {
                JArr products = d.ObjOrNew("ciceksepeti").ArrOrNew("products"), results = new JArr();
                JArr items = r.Json().Arr("items") ?? new JArr();
                if (items.Count == 0 || items.Count > 200) return Reply.J(400, O("message", "items 1 ile 200 arasında olmalı."));
                foreach (JObj it in items.Objs())
                {
                    JObj p = products.Objs().FirstOrDefault(x => x.Str("stockCode") == it.Str("stockCode"));
                    if (p == null) { results.Add(O("stockCode", it.Str("stockCode"), "status", "Skipped", "message", "Stok kodu bulunamadı.")); continue; }
                    if (it.Num("salePrice") <= 0 || it.Num("listPrice") < it.Num("salePrice")) { results.Add(O("stockCode", it.Str("stockCode"), "status", "Failed", "message", "Fiyat geçersiz.")); continue; }
                    p.Set("stockQuantity", it.Int("stockQuantity") > 0 ? it.Int("stockQuantity") : it.Int("quantity")).Set("listPrice", it.Num("listPrice")).Set("salesPrice", it.Num("salePrice"));
                    results.Add(O("stockCode", it.Str("stockCode"), "status", "Success"));
                }
                string id = Guid.NewGuid().ToString();
                Log("ciceksepetiBatches").Add(O("batchId", id, "items", results));
                return Reply.J(200, O("batchId", id));
            }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ Pazarama
        Reply Pazarama(Request r)
        {
            if (r.Host == "isortagimgiris.pazarama.com")
            {
                if (r.Method != "POST" || r.Path != "/connect/token") return Reply.J(404, O("message", "Yol bulunamadı."));
                if (r.H("Authorization") != BasicOf(Key("pazarama"))) return Reply.J(400, O("error", "invalid_client"));
                if (F(FormOf(r.Body), "grant_type") != "client_credentials") return Reply.J(400, O("error", "unsupported_grant_type"));
                return Reply.J(200, O("access_token", Issue("pazarama"), "expires_in", 3600L, "token_type", "Bearer", "scope", F(FormOf(r.Body), "scope")));
            }
            if (!Bearer(r, "pazarama")) return Reply.J(401, O("message", "Unauthorized"));
            JObj b = r.Json();
            JArr products = d.ObjOrNew("pazarama").ArrOrNew("products");
            if (r.Method == "POST" && (r.Path == "/product/updateStock-v2" || r.Path == "/product/updatePrice-v2"))
            {
                bool stock = r.Path.Contains("Stock");
                JArr items = b.Arr("items") ?? new JArr(), failed = new JArr();
                if (items.Count == 0 || items.Count > 1000) return Reply.J(200, O("success", false, "message", "Ürün listesi 1 ile 1000 arasında olmalı.", "data", null));
                foreach (JObj it in items.Objs())
                {
                    JObj p = products.Objs().FirstOrDefault(x => x.Str("code") == it.Str("code"));
                    if (p == null) { failed.Add(O("code", it.Str("code"), "message", "Ürün bulunamadı.")); continue; }
                    if (stock ? it.Num("stockCount") < 0 : it.Num("salePrice") <= 0 || it.Num("listPrice") < it.Num("salePrice")) { failed.Add(O("code", it.Str("code"), "message", stock ? "Stok geçersiz." : "Fiyat geçersiz.")); continue; }
                    if (stock) p.Set("stockCount", it.Int("stockCount")); else p.Set("listPrice", it.Num("listPrice")).Set("salePrice", it.Num("salePrice"));
                }
                Log("pazaramaUpdates").Add(O("kind", stock ? "stock" : "price", "count", (long)items.Count, "failed", failed));
                return Reply.J(200, O("success", true, "message", "", "data", O("failed", failed)));
            }
            if (r.Method == "POST" && r.Path == "/order/getOrdersForApi")
            {
                int size = (int)b.Int("pageSize"), page = (int)b.Int("pageNumber");
                if (size < 1 || size > 100 || page < 1) return Reply.J(200, O("success", false, "message", "Sayfa bilgisi geçersiz.", "data", null));
                DateTime from = When(b.Str("startDate")), to = When(b.Str("endDate")).AddDays(1);
                var list = Dated("pazarama", "orderDate").Objs().Where(o => When(o.Str("orderDate")) >= from && When(o.Str("orderDate")) < to).ToList();
                return Reply.J(200, O("success", true, "message", "", "data", new JArr(list.Skip((page - 1) * size).Take(size).Cast<object>())));
            }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ PTT AVM
        static readonly Dictionary<string, string> PttItems = new Dictionary<string, string> { { "SiparisUrunler", "SiparisUrun" } };
        Reply PttAvm(Request r)
        {
            if (r.Path != "/service.svc") return Reply.T(404, "Not Found");
            XDocument doc = XDocument.Parse(r.Body);
            XElement tok = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "UsernameToken");
            if (Leaf(tok, "Username") + ":" + Leaf(tok, "Password") != Key("pttavm")) return SoapFault("Kullanıcı adı veya şifre hatalı.");
            XElement m = SoapCall(r);
            if (m == null) return SoapFault("İstek okunamadı.");
            Func<string, Reply> result = inner => SoapOk("<" + m.Name.LocalName + "Response xmlns=\"http://tempuri.org/\"><" + m.Name.LocalName + "Result xmlns:a=\"http://schemas.datacontract.org/2004/07/ePttAVMService.Model\">" + inner + "</" + m.Name.LocalName + "Result></" + m.Name.LocalName + "Response>");
            if (m.Name.LocalName == "SiparisKontrolListesiV2")
            {
                DateTime from = When(Leaf(m, "BaslangicTarihi")), to = When(Leaf(m, "BitisTarihi")).AddDays(1);
                bool active = Leaf(m, "AktifSiparisler") == "1";
                var list = Dated("pttavm", "SiparisTarihi").Objs().Where(o => When(o.Str("SiparisTarihi")) >= from && When(o.Str("SiparisTarihi")) < to && (!active || !new[] { "Teslim Edildi", "İptal" }.Contains(o.Str("SiparisDurumu"))));
                return result(string.Concat(list.Select(o => "<a:Siparis>" + XmlOf(o, PttItems) + "</a:Siparis>")));
            }
            if (m.Name.LocalName == "UpdateProductsStockPrice")
            {
                JArr products = d.ObjOrNew("pttavm").ArrOrNew("products"), errors = new JArr();
                var reqs = m.Descendants().Where(e => e.Name.LocalName == "ProductStockPriceRequest").ToList();
                if (reqs.Count == 0 || reqs.Count > 1000) return SoapFault("Ürün listesi 1 ile 1000 arasında olmalı.");
                foreach (XElement x in reqs)
                {
                    JObj p = products.Objs().FirstOrDefault(y => y.Str("Barkod") == Leaf(x, "Barcode"));
                    double price = Json.ToNum(Leaf(x, "PriceWithVAT")), qty = Json.ToNum(Leaf(x, "Quantity"));
                    if (p == null || price <= 0 || qty < 0 || qty > 9999) { errors.Add(O("Barkod", Leaf(x, "Barcode"), "Mesaj", p == null ? "Barkod bulunamadı." : "Fiyat ya da adet geçersiz.")); continue; }
                    p.Set("KdvDahilFiyat", price).Set("Stok", (long)qty);
                }
                string id = Guid.NewGuid().ToString();
                Log("pttUpdates").Add(O("TakipNo", id, "count", (long)reqs.Count, "errors", errors));
                return result(Els("a:Basarili", "true", "a:TakipNo", id, "a:HataliUrunSayisi", errors.Count));
            }
            return SoapFault("Bilinmeyen işlem: " + m.Name.LocalName);
        }

        // ------------------------------------------------------------ Amazon (LWA + SP-API)
        Reply AmazonLwa(Request r)
        {
            if (r.Method != "POST" || r.Path != "/auth/o2/token") return Reply.J(404, O("error", "not_found"));
            string[] key = Key("amazon").Split(':');          // client id : client secret : refresh token
            Dictionary<string, string> f = FormOf(r.Body);
            if (key.Length != 3 || F(f, "client_id") != key[0] || F(f, "client_secret") != key[1]) return Reply.J(401, O("error", "invalid_client", "error_description", "Client authentication failed"));
            if (F(f, "grant_type") != "refresh_token" || F(f, "refresh_token") != key[2]) return Reply.J(400, O("error", "invalid_grant", "error_description", "The request has an invalid grant parameter : refresh_token"));
            return Reply.J(200, O("access_token", "Atza|" + Issue("amazon"), "refresh_token", key[2], "token_type", "bearer", "expires_in", 3600L));
        }

        Reply SpApi(Request r)
        {
            JObj amz = d.ObjOrNew("amazon");
            Func<int, string, string, Reply> err = (st, code, msg) => Reply.J(st, O("errors", new JArr(O("code", code, "message", msg, "details", ""))));
            Match up = Regex.Match(r.Path, "^/feeds-upload/([^/]+)$");
            if (r.Method == "PUT" && up.Success)
            {
                JObj doc = Log("amazonDocuments").Objs().FirstOrDefault(x => x.Str("feedDocumentId") == up.Groups[1].Value);
                if (doc == null || r.Q("X-Amz-Signature") != doc.Str("signature")) return Reply.T(403, "SignatureDoesNotMatch");
                if (r.H("Content-Type") != doc.Str("contentType")) return Reply.T(403, "SignatureDoesNotMatch: Content-Type");
                doc.Set("content", r.Body); return Reply.T(200, "");
            }
            string a = r.H("x-amz-access-token");
            if (!a.StartsWith("Atza|") || !bearerTokens.TryGetValue(a.Substring(5), out string svc) || svc != "amazon") return err(403, "Unauthorized", "Access to requested resource is denied.");
            JArr markets = amz.Arr("marketplaceIds") ?? new JArr("A33AVAJ2PDY3EV");
            // Every marketplace id, taken from the stored data or from a single default, is
            // reported as participating with no suspended listings. The real SP-API call reports
            // the seller's actual participations.
            if (r.Method == "GET" && r.Path == "/sellers/v1/marketplaceParticipations")
                return Reply.J(200, O("payload", new JArr(markets.Select(m => (object)O("marketplace", O("id", Json.ToStr(m)), "participation", O("isParticipating", true, "hasSuspendedListings", false))))));
            if (r.Method == "GET" && r.Path == "/orders/v0/orders")
            {
                string[] ids = r.Q("MarketplaceIds").Split(','), st = r.Q("OrderStatuses").Split(',');
                if (r.Q("MarketplaceIds").Length == 0 || ids.Any(x => !markets.Select(Json.ToStr).Contains(x))) return err(400, "InvalidInput", "Invalid MarketplaceIds.");
                // Only CreatedAfter is accepted as the date bound here, whereas SP-API getOrders
                // also accepts LastUpdatedAfter in its place.
                if (r.Q("CreatedAfter").Length == 0) return err(400, "InvalidInput", "CreatedAfter is required.");
                DateTime after = When(r.Q("CreatedAfter"));
                var list = Dated("amazon", "PurchaseDate").Objs().Where(o => ids.Contains(o.Str("MarketplaceId")) && When(o.Str("PurchaseDate")) >= after && (r.Q("OrderStatuses").Length == 0 || st.Contains(o.Str("OrderStatus"))));
                // Only the first MaxResultsPerPage matches are returned and no NextToken is ever
                // given, so later pages cannot be reached. SP-API returns a NextToken when more
                // orders remain.
                return Reply.J(200, O("payload", O("Orders", new JArr(list.Take(Math.Max(1, (int)Json.ToNum(r.Q("MaxResultsPerPage")))).Select(o => (object)Without(o, "OrderItems"))))));
            }
            Match oi = Regex.Match(r.Path, "^/orders/v0/orders/([^/]+)/orderItems$");
            if (r.Method == "GET" && oi.Success)
            {
                JObj o = Orders("amazon").Objs().FirstOrDefault(x => x.Str("AmazonOrderId") == oi.Groups[1].Value);
                return o == null ? err(404, "NotFound", "Order not found.") : Reply.J(200, O("payload", O("AmazonOrderId", o.Str("AmazonOrderId"), "OrderItems", o.ArrOrNew("OrderItems"))));
            }
            if (r.Method == "POST" && r.Path == "/feeds/2021-06-30/documents")
            {
                string ct = r.Json().Str("contentType");
                if (ct.Length == 0) return err(400, "InvalidInput", "contentType is required.");
                JObj doc = O("feedDocumentId", "amzn1.tortuga.4." + Guid.NewGuid().ToString("N"), "contentType", ct, "signature", Guid.NewGuid().ToString("N"));
                Log("amazonDocuments").Add(doc);
                // The upload address points back at this server's /feeds-upload path with a
                // signature stored in the document record, where SP-API gives a presigned address
                // on Amazon's own storage. The PUT branch above checks that signature and the
                // Content-Type against the stored record.
                return Reply.J(201, O("feedDocumentId", doc.Str("feedDocumentId"), "url", "https://" + r.Host + "/feeds-upload/" + doc.Str("feedDocumentId") + "?X-Amz-Signature=" + doc.Str("signature")));
            }
            if (r.Method == "POST" && r.Path == "/feeds/2021-06-30/feeds")
            {
                JObj b = r.Json();
                JObj doc = Log("amazonDocuments").Objs().FirstOrDefault(x => x.Str("feedDocumentId") == b.Str("inputFeedDocumentId"));
                if (b.Str("feedType") != "JSON_LISTINGS_FEED") return err(400, "InvalidInput", "Unsupported feedType.");
                if (doc == null || doc.Str("content").Length == 0) return err(400, "InvalidInput", "The feed document has not been uploaded.");
                JObj content = Json.ParseObj(doc.Str("content")); JArr issues = new JArr(); JArr listings = amz.ArrOrNew("listings");
                if ((content.Obj("header") ?? new JObj()).Str("sellerId") != amz.Str("sellerId")) issues.Add(O("messageId", 0L, "code", "4000001", "severity", "ERROR", "message", "The seller ID in the header does not match."));
                else foreach (JObj msg in (content.Arr("messages") ?? new JArr()).Objs())
                {
                    JObj l = listings.Objs().FirstOrDefault(x => x.Str("sku") == msg.Str("sku"));
                    // Only PATCH messages for existing SKUs are applied. SP-API's JSON listings
                    // feed also takes UPDATE, PARTIAL_UPDATE and DELETE, which this stub reports
                    // with the unknown-SKU message. Only the first value of each patch is read,
                    // and only the availability and offer paths change a listing.
                    if (l == null || msg.Str("operationType") != "PATCH") { issues.Add(O("messageId", msg["messageId"], "code", "4000003", "severity", "ERROR", "message", "The SKU does not exist.")); continue; }
                    foreach (JObj p in (msg.Arr("patches") ?? new JArr()).Objs())
                    {
                        JObj v = (p.Arr("value") ?? new JArr()).Objs().FirstOrDefault() ?? new JObj();
                        if (p.Str("path") == "/attributes/fulfillment_availability") l.Set("quantity", v.Int("quantity"));
                        if (p.Str("path") == "/attributes/purchasable_offer") l.Set("price", ((((v.Arr("our_price") ?? new JArr()).Objs().FirstOrDefault() ?? new JObj()).Arr("schedule") ?? new JArr()).Objs().FirstOrDefault() ?? new JObj()).Num("value_with_tax"));
                    }
                }
                string id = (++seq).ToString("00000000000");
                // The feed is applied within the createFeed call and logged as DONE at once.
                // SP-API processes feeds asynchronously, moving through IN_QUEUE and IN_PROGRESS
                // before a processing report can be fetched.
                Log("amazonFeeds").Add(O("feedId", id, "processingStatus", "DONE", "marketplaceIds", b.Arr("marketplaceIds"), "issues", issues));
                return Reply.J(202, O("feedId", id));
            }
            return err(404, "NotFound", "Resource not found.");
        }
    }
}
