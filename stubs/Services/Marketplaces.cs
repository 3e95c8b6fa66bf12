/*
 * More per-host work of the services stand-in (see Server.cs): Hepsiburada (listing-external and
 * oms-external), n11 (REST and the SellerInvoiceService SOAP call), the Trendyol invoice-file
 * upload and the licence centre, which always refuses. Everything is kept in the same in-memory
 * data as Services.cs: listings and products pushed are changed in place, uploads and tasks are
 * recorded and read back by id.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed partial class Services
    {
        // ------------------------------------------------------------ Hepsiburada
        Reply Hepsiburada(Request r)
        {
            string[] key = Key("hepsiburada").Split(':');
            if (key.Length != 2 || r.H("Authorization") != BasicOf(Key("hepsiburada"))) return Reply.J(401, O("message", "Unauthorized"));
            string[] p = r.Path.Trim('/').Split('/');
            if (p.Length < 3 || p[1] != "merchantid") return Reply.J(404, O("message", "Yol bulunamadı."));
            if (p[2] != key[0]) return Reply.J(403, O("message", "Bu mağazaya yetkiniz yok."));
            JArr listings = d.ObjOrNew("hepsiburada").ArrOrNew("listings");
            if (r.Host.StartsWith("listing-external"))
            {
                if (r.Method == "GET" && p.Length == 3 && p[0] == "listings")
                {
                    int off = (int)Json.ToNum(r.Q("offset")), lim = Math.Max(1, (int)Json.ToNum(r.Q("limit")));
                    return Reply.J(200, O("listings", new JArr(listings.Objs().Skip(off).Take(lim).Cast<object>()), "totalCount", (long)listings.Count));
                }
                if (r.Method == "POST" && p.Length == 4 && (p[3] == "price-uploads" || p[3] == "stock-uploads"))
                {
                    string field = p[3] == "price-uploads" ? "price" : "availableStock";
                    JArr errors = new JArr();
                    foreach (JObj it in Json.Parse(r.Body) is JArr a ? a.Objs() : Enumerable.Empty<JObj>())
                    {
                        JObj l = listings.Objs().FirstOrDefault(x => x.Str("merchantSku") == it.Str("merchantSku"));
                        if (l == null) errors.Add(O("merchantSku", it.Str("merchantSku"), "errors", new JArr("Listeleme bulunamadı.")));
                        else l.Set(field, it[field]);
                    }
                    // Prices and stock are applied to the listings before this id is returned, and
                    // the upload is logged as Done straight away. The real Hepsiburada service
                    // processes uploads asynchronously, so a status poll there can find an upload
                    // still in progress; here it never does.
                    string id = Guid.NewGuid().ToString();
                    Log("hbUploads").Add(O("id", id, "kind", p[3], "status", "Done", "errors", errors));
                    return Reply.J(200, O("id", id));
                }
                if (r.Method == "GET" && p.Length == 6 && p[4] == "id")
                {
                    JObj up = Log("hbUploads").Objs().FirstOrDefault(x => x.Str("id") == p[5] && x.Str("kind") == p[3]);
                    return up == null ? Reply.J(404, O("message", "Yükleme bulunamadı.")) : Reply.J(200, up);
                }
            }
            if (r.Host.StartsWith("oms-external"))
            {
                if (r.Method == "GET" && p.Length == 3 && p[0] == "orders")
                {
                    int off = (int)Json.ToNum(r.Q("offset")), lim = Math.Max(1, (int)Json.ToNum(r.Q("limit")));
                    return Reply.J(200, O("items", new JArr(Orders("hepsiburada").Objs().Skip(off).Take(lim).Cast<object>())));
                }
                if (r.Method == "PUT" && p.Length == 6 && p[0] == "packages" && p[3] == "packagenumber" && p[5] == "invoice")
                {
                    if (!Orders("hepsiburada").Objs().Any(x => x.Str("packageNumber") == p[4])) return Reply.J(404, O("message", "Paket bulunamadı."));
                    if (Log("hbInvoices").Objs().Any(x => x.Str("packageNumber") == p[4])) return Reply.J(409, O("message", "Pakete fatura daha önce eklendi."));
                    Log("hbInvoices").Add(O("packageNumber", p[4], "invoice", r.Json()));
                    return Reply.J(200, new JObj());
                }
            }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ n11
        Reply N11(Request r)
        {
            if (r.Path == "/ws/SellerInvoiceService") return N11Soap(r);
            if (r.H("appKey") + ":" + r.H("appSecret") != Key("n11")) return Reply.J(401, O("message", "Yetkisiz erişim."));
            JArr products = d.ObjOrNew("n11").ArrOrNew("products");
            if (r.Method == "GET" && r.Path == "/ms/product-query")
            {
                int page = (int)Json.ToNum(r.Q("page")), size = Math.Max(1, (int)Json.ToNum(r.Q("size")));
                return Reply.J(200, O("content", new JArr(products.Objs().Skip(page * size).Take(size).Cast<object>()), "totalElements", (long)products.Count,
                    "totalPages", (long)((products.Count + size - 1) / size)));
            }
            if (r.Method == "POST" && r.Path == "/ms/product/tasks/price-stock-update")
            {
                JArr results = new JArr();
                foreach (JObj s in (r.Json().Obj("payload") ?? new JObj()).Arr("skus")?.Objs() ?? Enumerable.Empty<JObj>())
                {
                    JObj p = products.Objs().FirstOrDefault(x => x.Str("stockCode") == s.Str("stockCode"));
                    if (p == null || s.Num("salePrice") <= 0) { results.Add(O("itemCode", s.Str("stockCode"), "status", "FAIL", "reasons", new JArr(p == null ? "Stok kodu bulunamadı." : "Fiyat geçersiz."))); continue; }
                    p.Set("salePrice", s.Num("salePrice")).Set("listPrice", s.Num("listPrice")).Set("quantity", s.Num("quantity"));
                    results.Add(O("itemCode", s.Str("stockCode"), "status", "SUCCESS", "reasons", new JArr()));
                }
                // The SKUs above were already applied and the task logged as PROCESSED. The reply
                // still says IN_QUEUE, as n11's asynchronous task queue answers, so a page-query
                // on this id always returns the finished results.
                long id = ++seq;
                Log("n11Tasks").Add(O("id", id, "status", "PROCESSED", "skus", O("content", results)));
                return Reply.J(200, O("id", id, "status", "IN_QUEUE"));
            }
            if (r.Method == "POST" && r.Path == "/ms/product/task-details/page-query")
            {
                JObj task = Log("n11Tasks").Objs().FirstOrDefault(x => x.Int("id") == r.Json().Int("taskId"));
                return task == null ? Reply.J(404, O("message", "Görev bulunamadı.")) : Reply.J(200, task);
            }
            if (r.Method == "GET" && r.Path == "/rest/delivery/v1/shipmentPackages")
            {
                long from = (long)Json.ToNum(r.Q("startDate")), to = (long)Json.ToNum(r.Q("endDate"));
                int page = (int)Json.ToNum(r.Q("page")), size = Math.Max(1, (int)Json.ToNum(r.Q("size")));
                var list = Orders("n11").Objs().Where(o => o.Str("shipmentPackageStatus") == r.Q("status") && o.Int("lastModifiedDate") >= from && o.Int("lastModifiedDate") <= to).ToList();
                return Reply.J(200, O("content", new JArr(list.Skip(page * size).Take(size).Cast<object>()), "totalPages", (long)((list.Count + size - 1) / size)));
            }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        static string Tag(string xml, string name) { return System.Net.WebUtility.HtmlDecode(Regex.Match(xml, "<" + name + ">([^<]*)</" + name + ">").Groups[1].Value); }

        Reply N11Soap(Request r)
        {
            string head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><ns3:SaveLinkSellerInvoiceResponse xmlns:ns3=\"http://www.n11.com/ws/schemas\"><result>";
            string tail = "</result></ns3:SaveLinkSellerInvoiceResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            Func<string, Reply> fail = m => new Reply { Type = "text/xml; charset=utf-8", Body = System.Text.Encoding.UTF8.GetBytes(head + "<status>failure</status><errorMessage>" + System.Security.SecurityElement.Escape(m) + "</errorMessage>" + tail) };
            if (!r.Body.Contains("SaveLinkSellerInvoiceRequest")) return fail("Bilinmeyen istek.");
            if (Tag(r.Body, "appKey") + ":" + Tag(r.Body, "appSecret") != Key("n11")) return fail("Geçersiz api anahtarı.");
            string order = Tag(r.Body, "orderNumber"), url = Tag(r.Body, "url");
            if (!Orders("n11").Objs().Any(o => o.Str("orderNumber") == order)) return fail("Sipariş bulunamadı.");
            if (!url.StartsWith("https://")) return fail("Fatura bağlantısı geçersiz.");
            Log("n11Invoices").Add(O("orderNumber", order, "url", url));
            return new Reply { Type = "text/xml; charset=utf-8", Body = System.Text.Encoding.UTF8.GetBytes(head + "<status>success</status>" + tail) };
        }

        // ------------------------------------------------------------ Trendyol invoice file
        Reply TrendyolInvoiceFile(Request r)
        {
            string pkg = Regex.Match(r.Body, "name=\"shipmentPackageId\"\r\n\r\n([^\r]*)").Groups[1].Value;
            if (!Orders("trendyol").Objs().Any(o => Json.ToStr(o["shipmentPackageId"]) == pkg)) return Reply.J(404, O("errors", new JArr(O("message", "Paket bulunamadı."))));
            if (Log("trendyolInvoices").Objs().Any(x => x.Str("shipmentPackageId") == pkg)) return Reply.J(409, O("errors", new JArr(O("message", "Pakete fatura daha önce yüklendi."))));
            Log("trendyolInvoices").Add(O("shipmentPackageId", pkg, "fileName", Regex.Match(r.Body, "filename=\"([^\"]*)\"").Groups[1].Value, "bytes", (long)r.Body.Length));
            return Reply.J(201, new JObj());
        }

        // ------------------------------------------------------------ licence centre
        // The QR web sync, the invoice-link publishing and the barcode pool manifest live on the
        // licence centre; like the licence stand-in, it always refuses.
        static Reply LicenceCentre(Request r) { return Reply.J(403, O("ok", false, "error", "Lisans doğrulanamadı.")); }
    }
}
