/*
 * The per-host work of the services stand-in (see Server.cs): each method answers one outside
 * service from the in-memory state made from the --data file. Nothing is canned: numbers, tokens
 * and statuses are issued here and read back from what the engine sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed partial class Services
    {
        readonly JObj d;
        readonly Dictionary<string, string> mngTokens = new Dictionary<string, string>();
        long seq;

        public Services(JObj data)
        {
            d = data;
            foreach (string k in new[] { "keys", "orders", "state" }) d.ObjOrNew(k);
            foreach (JObj o in Orders("n11").Objs()) Stamp(o);
            d.Obj("state").Set("incomingInvoices", Orders("nilvera")); // Nilvera's orders are the incoming invoices: flags and answers show here
        }

        public static JObj O(params object[] kv) { JObj o = new JObj(); for (int i = 0; i + 1 < kv.Length; i += 2) o.Set((string)kv[i], kv[i + 1]); return o; }

        string Key(string svc) { return d.Obj("keys").Str(svc); }
        JArr Orders(string svc) { return d.Obj("orders").ArrOrNew(svc); }
        JArr Log(string name) { return d.Obj("state").ArrOrNew(name); }
        // An n11 package put in without a date counts as changed when it was put in.
        static JObj Stamp(JObj o) { return o["lastModifiedDate"] != null ? o : o.Set("lastModifiedDate", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds); }
        static string BasicOf(string pair) { return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)); }

        public Reply Handle(Request r)
        {
            if (r.Path.StartsWith("/_admin/")) return Admin(r);
            if (r.Host.EndsWith("nilvera.com")) return Nilvera(r);
            if (r.Host.EndsWith("hepsiburada.com")) return Hepsiburada(r);
            if (r.Host == "api.n11.com") return N11(r);
            if (r.Host == "lisans.pos-vendor.example" || r.Host == "updates.example") return LicenceCentre(r);
            if (r.Host.EndsWith("trendyol.com")) return Trendyol(r);
            if (r.Host.EndsWith("tgoapis.com")) return Tgo(r);
            if (r.Host.EndsWith("mngkargo.com.tr")) return Mng(r);
            if (r.Host == "api.netgsm.com.tr") return r.Path == "/iys/add" ? Iys(r) : Netgsm(r);
            if (r.Host == "graph.facebook.com") return WhatsApp(r);
            if (r.Host == "food-external-api-gateway.getirapi.com") return Getir(r);
            if (r.Host.StartsWith("world.open") && r.Host.EndsWith("facts.org")) return OpenFacts(r);
            if (r.Path.StartsWith("/wp-json/wc/v3/")) return Woo(r);
            if (r.Host.EndsWith("yurticikargo.com")) return Yurtici(r);
            if (r.Host.EndsWith("araskargo.com.tr")) return Aras(r);
            if (r.Host.EndsWith("suratkargo.com.tr")) return Surat(r);
            if (r.Host == "api.parasut.com") return Parasut(r);
            if (r.Host.EndsWith(".myshopify.com")) return Shopify(r);
            if (r.Host.EndsWith("ciceksepeti.com")) return CicekSepeti(r);
            if (r.Host.EndsWith("pazarama.com")) return Pazarama(r);
            if (r.Host == "ws.pttavm.com") return PttAvm(r);
            if (r.Host == "api.amazon.com") return AmazonLwa(r);
            if (r.Host.EndsWith("sellingpartnerapi-eu.amazon.com")) return SpApi(r);
            if (r.Path == "/oauth/v2/token" || r.Path.StartsWith("/admin-api/")) return IdeaSoft(r);
            if (r.Path.StartsWith("/Servis/")) return Ticimax(r);
            return Reply.J(404, O("message", "Bu servis taklitte yok: " + r.Host + r.Path));
        }

        Reply Admin(Request r)
        {
            string[] p = r.Path.Split('/');
            if (r.Method == "GET" && r.Path == "/_admin/state") return Reply.J(200, d.Obj("state"));
            if (r.Method == "POST" && p.Length == 4 && p[3] == "orders") { Orders(p[2]).Add(p[2] == "n11" ? Stamp(r.Json()) : r.Json()); return Reply.J(200, O("ok", true, "count", (long)Orders(p[2]).Count)); }
            if (r.Method == "POST" && r.Path == "/_admin/mng/status")
            {
                JObj sh = Log("mngShipments").Objs().FirstOrDefault(x => x.Str("ref") == r.Json().Str("ref"));
                if (sh == null) return Reply.J(404, O("message", "gönderi yok"));
                sh.Set("status", r.Json().Str("status")); return Reply.J(200, sh);
            }
            if (r.Method == "POST" && p.Length == 4 && p[3] == "status" && new[] { "yurtici", "aras", "surat" }.Contains(p[2])) return CargoStatus(p[2], r.Json());
            return Reply.J(404, O("message", "yok"));
        }

        // ------------------------------------------------------------ Nilvera
        Reply Nilvera(Request r)
        {
            if (r.H("Authorization") != "Bearer " + Key("nilvera")) return Reply.J(401, O("Message", "Unauthorized"));
            string[] p = r.Path.Trim('/').Split('/');
            // The series list is fixed in this stub: one active default series, BLV, whatever the
            // account. Nilvera returns the series defined for the account.
            if (r.Method == "GET" && r.Path == "/earchive/Series") return Reply.J(200, O("Content", new JArr(O("Name", "BLV", "IsActive", true, "IsDefault", true))));
            if (r.Method == "GET" && r.Path.StartsWith("/general/GlobalCompany/GetGlobalCustomerInfo/"))
            {
                string alias = ((d.Obj("nilveraRegistered") ?? new JObj()).Obj(p[p.Length - 1]) ?? new JObj()).Str(r.Q("globalUserType"));
                return alias.Length == 0 ? Reply.J(404, O("Message", "Kayıtlı kullanıcı bulunamadı.")) : Reply.J(200, new JArr(O("Aliases", new JArr(O("Name", alias)))));
            }
            if (p.Length > 1 && p[0] == "einvoice" && p[1] == "Purchase") return NilveraPurchase(r, p);
            if (r.Method == "POST" && p.Length == 3 && p[1] == "Send" && p[2] == "Model")
            {
                JObj m = r.Json(), bill = m.Obj("Bill"), desp = m.Obj("EDespatch"), doc = m.Obj("ArchiveInvoice") ?? m.Obj("EInvoice") ?? bill ?? desp;
                if (doc == null) return Reply.J(422, O("Errors", new JArr(O("Code", "1000", "Description", "Belge modeli yok."))));
                JObj info = doc.Obj("InvoiceInfo") ?? doc.Obj("BillInfo") ?? doc.Obj("DespatchInfo"); string uuid = info.Str("UUID"), what = doc == bill ? "Bill" : doc == desp ? "Despatch" : "Invoice";
                if (Log("invoices").Objs().Any(x => x.Str("uuid") == uuid)) return Reply.J(409, O("Errors", new JArr(O("Code", "1001", "Description", "Bu ETTN ile belge gönderilmiş."))));
                string no = (what == "Invoice" ? "BLV" : info.Str(what + "SerieOrNumber")) + DateTime.Now.Year + (++seq).ToString("000000000");
                Log("invoices").Add(O("kind", p[0], "uuid", uuid, "number", no, "status", "succeed", "model", m));
                return Reply.J(200, O("UUID", uuid, what + "Number", no));
            }
            if (r.Method == "GET" && r.Path == "/ebill/Bills")
            {
                int size = Math.Max(1, (int)Json.ToNum(r.Q("PageSize"))), page = Math.Max(1, (int)Json.ToNum(r.Q("Page")));
                var bills = Log("invoices").Objs().Where(x => x.Str("kind") == "ebill").ToList();
                return Reply.J(200, O("Content", new JArr(bills.Skip((page - 1) * size).Take(size).Select(x => (object)O("UUID", x.Str("uuid"), "BillNumber", x.Str("number")))), "TotalCount", (long)bills.Count));
            }
            // e-mail: /einvoice/Sale/Email/Send or /earchive/Invoices/Email/Send {UUID, emailAddresses}, recorded on the document
            if (r.Method == "POST" && p.Length == 4 && p[2] == "Email" && p[3] == "Send")
            {
                JObj b = r.Json(), inv = Doc(p[0], b.Str("UUID"));
                if (inv == null) return Reply.J(404, O("Message", "Belge bulunamadı."));
                foreach (object a in b.Arr("emailAddresses") ?? new JArr()) inv.ArrOrNew("mails").Add(a);
                return Reply.J(200, new JObj());
            }
            if (p.Length == 4 && (r.Method == "GET" || r.Method == "PUT" && p[0] == "earchive" && p[3] == "Cancel"))
            {
                JObj inv = Doc(p[0], p[2]);
                if (inv == null) return Reply.J(404, O("Message", "Belge bulunamadı."));
                if (r.Method == "PUT") { inv.Set("cancelled", true); return Reply.J(200, new JObj()); }
                if (p[3] == "Details") return Reply.J(200, O("UUID", p[2], p[0] == "edespatch" ? "DespatchNumber" : "InvoiceNumber", inv.Str("number")));
                if (p[3] == "Status") return Reply.J(200, p[0] == "earchive" ? O("StatusCode", inv.Str("status"), "StatusDetail", "İşlendi", "ReportStatus", "Reported", "CancelStatus", inv.Bool("cancelled"))
                    : O(p[0] == "edespatch" ? "DespatchStatus" : "InvoiceStatus", O("Code", inv.Str("status"), "Description", "İşlendi")));
                // The PDF here is a one-page file with a single line of text naming the document
                // number. Nilvera returns the rendered invoice.
                if (p[3] == "pdf") return new Reply { Type = "application/pdf", Body = Pdf("Fatura " + inv.Str("number")) };
                if (p[3] == "html") return new Reply { Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(p[0] == "edespatch" ? DespatchHtml(inv) : Html(inv)) };
            }
            return Reply.J(404, O("Message", "Yol bulunamadı."));
        }

        // A sent document of one kind (earchive, einvoice, edespatch: the first path segment).
        JObj Doc(string kind, string uuid) { return Log("invoices").Objs().FirstOrDefault(x => x.Str("kind") == kind && x.Str("uuid") == uuid); }

        // Incoming e-invoices (Purchase): only the data file's, never a sent document.
        Reply NilveraPurchase(Request r, string[] p)
        {
            JArr inc = Dated("nilvera", "IssueDate");
            if (r.Method == "GET" && p.Length == 2)
            {
                int size = Math.Max(1, (int)Json.ToNum(r.Q("PageSize"))), page = Math.Max(1, (int)Json.ToNum(r.Q("Page")));
                string df = r.Q("DateFilterType"), col = r.Q("SortColumn");
                var rows = inc.Objs().Where(x => string.CompareOrdinal(x.Str(df), r.Q("StartDate")) >= 0 && string.CompareOrdinal(x.Str(df), r.Q("EndDate")) <= 0
                    && new[] { "InvoiceProfile", "AnswerCode" }.All(k => r.Q(k).Length == 0 || x.Str(k) == r.Q(k)));
                var list = (r.Q("SortType") == "DESC" ? rows.OrderByDescending(x => x.Str(col)) : rows.OrderBy(x => x.Str(col))).ToList();
                return Reply.J(200, O("Content", new JArr(list.Skip((page - 1) * size).Take(size).Select(x => (object)Purchase(x))), "TotalPages", (long)((list.Count + size - 1) / size), "TotalCount", (long)list.Count));
            }
            if (r.Method == "PUT" && p.Length == 4 && p[2] == "Operation" && (p[3] == "Read" || p[3] == "Transferred"))
            {
                var docs = (Json.Parse(r.Body) as JArr ?? new JArr()).Select(u => inc.Objs().FirstOrDefault(x => x.Str("UUID") == Json.ToStr(u))).ToList();
                if (docs.Count == 0 || docs.Contains(null)) return Reply.J(404, O("Message", "Belge bulunamadı."));
                foreach (JObj x in docs) x.Set(p[3] == "Read" ? "IsRead" : "IsTransfer", true);
                return Reply.J(200, new JObj());
            }
            if (r.Method == "POST" && p.Length == 3 && p[2] == "SendAnswer")
            {
                JObj b = r.Json(), x = inc.Objs().FirstOrDefault(y => y.Str("UUID") == b.Str("UUID"));
                if (x == null) return Reply.J(404, O("Message", "Belge bulunamadı."));
                if (x.Str("AnswerCode") != "waitingForApproval" || !new[] { "approved", "rejected" }.Contains(b.Str("AnswerCode"))) return Reply.J(422, O("Message", "Bu faturaya bu yanıt verilemez."));
                x.Set("AnswerCode", b.Str("AnswerCode")).Set("RejectNote", b["RejectNote"]);
                return Reply.J(200, new JObj());
            }
            JObj inv = p.Length == 4 && r.Method == "GET" ? inc.Objs().FirstOrDefault(x => x.Str("UUID") == p[2]) : null;
            if (inv == null) return Reply.J(404, O("Message", p.Length == 4 ? "Belge bulunamadı." : "Yol bulunamadı."));
            if (p[3] == "xml") return new Reply { Type = "application/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(Ubl(inv)) };
            if (p[3] == "html") return new Reply { Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes("<html><body><h1>Fatura " + Esc(inv.Str("InvoiceNumber")) + "</h1><p>" +
                Esc(inv.Str("SenderName")) + " · VKN " + Esc(inv.Str("SenderTaxNumber")) + "</p><p>Ödenecek: " + Esc(inv.Num("PayableAmount")) + " " + Esc(inv.Str("CurrencyCode")) + "</p></body></html>") };
            return Reply.J(404, O("Message", "Yol bulunamadı."));
        }

        // One row of the incoming list: the fields the engine reads.
        static JObj Purchase(JObj x)
        {
            JObj o = new JObj();
            foreach (string f in new[] { "UUID", "InvoiceNumber", "IssueDate", "SenderName", "SenderTaxNumber", "InvoiceProfile", "InvoiceType", "CurrencyCode", "AnswerCode" }) o.Set(f, x.Str(f));
            foreach (string f in new[] { "PayableAmount", "TaxExclusiveAmount", "TaxTotalAmount" }) o.Set(f, x.Num(f));
            return o.Set("IsRead", x.Bool("IsRead")).Set("IsTransfer", x.Bool("IsTransfer"));
        }

        // The incoming invoice as UBL-TR: its number, sender and totals.
        static string Ubl(JObj x)
        {
            // Only a few UBL-TR elements are written here: profile, number, UUID, date, type,
            // currency, sender and totals. There are no invoice lines, and none of the other
            // elements a real UBL-TR invoice is required to carry.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" " +
                "xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" + Els("cbc:ProfileID", x.Str("InvoiceProfile"), "cbc:ID", x.Str("InvoiceNumber"), "cbc:UUID", x.Str("UUID"),
                "cbc:IssueDate", x.Str("IssueDate").Split('T')[0], "cbc:InvoiceTypeCode", x.Str("InvoiceType"), "cbc:DocumentCurrencyCode", x.Str("CurrencyCode")) +
                "<cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification>" + Els("cbc:ID", x.Str("SenderTaxNumber")) + "</cac:PartyIdentification><cac:PartyName>" + Els("cbc:Name", x.Str("SenderName")) +
                "</cac:PartyName></cac:Party></cac:AccountingSupplierParty><cac:TaxTotal>" + Els("cbc:TaxAmount", x.Num("TaxTotalAmount")) + "</cac:TaxTotal><cac:LegalMonetaryTotal>" +
                Els("cbc:TaxExclusiveAmount", x.Num("TaxExclusiveAmount"), "cbc:PayableAmount", x.Num("PayableAmount")) + "</cac:LegalMonetaryTotal></Invoice>";
        }

        // The document as the engine sent it: buyer, lines and the amount due.
        static string Html(JObj inv)
        {
            JObj doc = inv.Obj("model").Obj("ArchiveInvoice") ?? inv.Obj("model").Obj("EInvoice"), info = doc.Obj("InvoiceInfo");
            StringBuilder b = new StringBuilder("<html><body><h1>Fatura " + Esc(inv.Str("number")) + "</h1><p>" + Esc(doc.Obj("CustomerInfo").Str("Name")) + "</p><table>");
            foreach (JObj l in doc.Arr("InvoiceLines").Objs()) b.Append("<tr>").Append(Els("td", l.Str("Name"), "td", l.Num("Quantity"), "td", l.Num("Price"), "td", "%" + l.Num("KDVPercent"), "td", l.Num("KDVTotal"))).Append("</tr>");
            return b.Append("</table><p>Ödenecek: ").Append(Esc(info.Num("PayableAmount"))).Append(" ").Append(Esc(info.Str("CurrencyCode"))).Append("</p></body></html>").ToString();
        }

        // The despatch as the engine sent it: receiver, lines delivered and the vehicle.
        static string DespatchHtml(JObj inv)
        {
            JObj doc = inv.Obj("model").Obj("EDespatch");
            StringBuilder b = new StringBuilder("<html><body><h1>İrsaliye " + Esc(inv.Str("number")) + "</h1><p>" + Esc(doc.Obj("DeliveryCustomerInfo").Str("Name")) + "</p><table>");
            foreach (JObj l in doc.Arr("DespatchLines").Objs()) b.Append("<tr>").Append(Els("td", l.Str("Name"), "td", l.Num("DeliveredQuantity"), "td", l.Str("DeliveredUnitType"))).Append("</tr>");
            return b.Append("</table><p>Araç: ").Append(Esc(doc.Obj("ShipmentDetail").Obj("ShipmentInfo").Str("LicensePlateID"))).Append("</p></body></html>").ToString();
        }

        static byte[] Pdf(string text)
        {
            string stream = "BT /F1 14 Tf 50 780 Td (" + text + ") Tj ET";
            string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            StringBuilder b = new StringBuilder("%PDF-1.4\n"); List<int> at = new List<int>();
            for (int i = 0; i < objs.Length; i++) { at.Add(b.Length); b.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int x = b.Length;
            b.Append("xref\n0 ").Append(objs.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int a in at) b.Append(a.ToString("0000000000")).Append(" 00000 n \n");
            b.Append("trailer\n<< /Size ").Append(objs.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(x).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(b.ToString());
        }

        // ------------------------------------------------------------ Trendyol
        Reply Trendyol(Request r)
        {
            if (r.H("Authorization") != BasicOf(Key("trendyol"))) return Reply.J(401, O("message", "Unauthorized"));
            if (r.Method == "GET" && r.Path.EndsWith("/v2/orders"))
            {
                string st = r.Q("status");
                JArr list = new JArr(Orders("trendyol").Objs().Where(o => st.Length == 0 || o.Str("status") == st).Cast<object>());
                // Every matching order is returned in one answer here, with no page or size
                // paging, unlike Trendyol's order list, which is paged.
                return Reply.J(200, O("content", list, "totalElements", (long)list.Count));
            }
            if (r.Method == "POST" && r.Path.EndsWith("/products/price-and-inventory"))
            {
                string id = Guid.NewGuid().ToString();
                Log("trendyolBatches").Add(O("batchRequestId", id, "items", r.Json().Arr("items")));
                return Reply.J(200, O("batchRequestId", id));
            }
            if (r.Method == "POST" && r.Path.EndsWith("/seller-invoice-file")) return TrendyolInvoiceFile(r);
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ Trendyol Go
        Reply Tgo(Request r)
        {
            if (r.H("Authorization") != BasicOf(Key("tgo"))) return Reply.J(401, O("message", "Unauthorized"));
            if (r.Method == "GET" && r.Path.EndsWith("/packages"))
            {
                string st = r.Q("packageStatuses");
                return Reply.J(200, O("content", new JArr(Orders("tgo").Objs().Where(o => o.Str("packageStatus") == st).Cast<object>())));
            }
            string[] p = r.Path.Trim('/').Split('/');
            if (r.Method == "PUT" && p.Length > 1 && p[p.Length - 2] == "packages" && new[] { "picked", "invoiced", "unsupplied" }.Contains(p[p.Length - 1]))
            {
                JObj b = r.Json(); JObj pk = Orders("tgo").Objs().FirstOrDefault(o => o.Str("id") == b.Str("packageId"));
                if (pk == null) return Reply.J(404, O("message", "Paket bulunamadı."));
                string act = p[p.Length - 1], st = pk.Str("packageStatus");
                if (act == "invoiced" ? st != "Picking" : act == "picked" ? st != "Created" : st != "Created" && st != "Picking") return Reply.J(409, O("message", "Paket durumu uygun değil."));
                if (act == "picked") pk.Set("packageStatus", "Picking").Set("preparationTime", b.Num("preparationTime"));
                else if (act == "invoiced") pk.Set("packageStatus", "Invoiced");
                else
                {
                    var items = pk.ArrOrNew("lines").Objs().SelectMany(l => l.ArrOrNew("items").Objs()).Select(i => i.Str("packageItemId")).ToList();
                    if (b.Num("reasonId") <= 0 || !(b.Arr("itemIdList") ?? new JArr()).Select(Json.ToStr).All(items.Contains)) return Reply.J(400, O("message", "Ürün ya da sebep geçersiz."));
                    pk.Set("packageStatus", "UnSupplied").Set("unsupplied", O("reasonId", b.Num("reasonId"), "itemIdList", b.Arr("itemIdList")));
                }
                return Reply.J(200, new JObj());
            }
            // own courier: manual-shipped (Invoiced → Shipped), manual-delivered (Shipped → Delivered)
            if (r.Method == "PUT" && p.Length > 2 && p[p.Length - 3] == "packages" && (p[p.Length - 1] == "manual-shipped" || p[p.Length - 1] == "manual-delivered"))
            {
                JObj pk = Orders("tgo").Objs().FirstOrDefault(o => o.Str("id") == p[p.Length - 2]); bool ship = p[p.Length - 1] == "manual-shipped";
                if (pk == null) return Reply.J(404, O("message", "Paket bulunamadı."));
                if (pk.Str("deliveryType") == "GO" || pk.Str("packageStatus") != (ship ? "Invoiced" : "Shipped")) return Reply.J(409, O("message", "Paket durumu uygun değil."));
                pk.Set("packageStatus", ship ? "Shipped" : "Delivered");
                return Reply.J(200, new JObj());
            }
            JArr stores = d.ObjOrNew("tgo").ArrOrNew("stores");
            if (r.Method == "GET" && p[p.Length - 1] == "stores")
            {
                int size = Math.Max(1, (int)Json.ToNum(r.Q("size"))), page = (int)Json.ToNum(r.Q("page"));
                return Reply.J(200, O("content", new JArr(stores.Objs().Skip(page * size).Take(size).Select(s => (object)O("id", s["id"], "name", s["name"], "workingStatus", s["workingStatus"]))), "totalElements", (long)stores.Count));
            }
            // a store's menu (products with id, name, sellingPrice, status) and a product's status in it
            if (r.Method == "GET" && p.Length > 2 && p[p.Length - 3] == "stores" && p[p.Length - 1] == "products")
            {
                JObj s = stores.Objs().FirstOrDefault(x => Json.ToStr(x["id"]) == p[p.Length - 2]);
                return s == null ? Reply.J(404, O("message", "Mağaza bulunamadı.")) : Reply.J(200, O("products", s.ArrOrNew("products")));
            }
            if (r.Method == "PUT" && p.Length > 4 && p[p.Length - 5] == "stores" && p[p.Length - 3] == "products" && p[p.Length - 1] == "status")
            {
                JObj pr = stores.Objs().Where(x => Json.ToStr(x["id"]) == p[p.Length - 4]).SelectMany(x => x.ArrOrNew("products").Objs()).FirstOrDefault(x => Json.ToStr(x["id"]) == p[p.Length - 2]);
                string want = r.Json().Str("status");
                if (pr == null) return Reply.J(404, O("message", "Ürün bulunamadı."));
                if (want != "ACTIVE" && want != "PASSIVE") return Reply.J(400, O("message", "Ürün durumu geçersiz."));
                pr.Set("status", want);
                return Reply.J(200, new JObj());
            }
            // prices go in one batch, applied at once to the products of the restaurant given (or of
            // every store); the batch then reads as COMPLETED with each item SUCCESS or FAILED
            if (r.Method == "POST" && p.Length > 1 && p[p.Length - 2] == "products" && p[p.Length - 1] == "price")
            {
                string id = Guid.NewGuid().ToString(); JArr items = new JArr();
                foreach (JObj it in (r.Json().Arr("items") ?? new JArr()).Objs())
                {
                    var hit = stores.Objs().Where(s => it["restaurantId"] == null || Json.ToStr(s["id"]) == Json.ToStr(it["restaurantId"])).SelectMany(s => s.ArrOrNew("products").Objs()).Where(x => Json.ToStr(x["id"]) == Json.ToStr(it["productId"])).ToList();
                    bool ok = hit.Count > 0 && it.Num("sellingPrice") > 0;
                    if (ok) foreach (JObj x in hit) x.Set("sellingPrice", it.Num("sellingPrice"));
                    items.Add(O("requestItem", it, "status", ok ? "SUCCESS" : "FAILED"));
                }
                Log("tgoBatches").Add(O("batchRequestId", id, "status", "COMPLETED", "items", items));
                return Reply.J(200, O("batchRequestId", id));
            }
            if (r.Method == "GET" && p.Length > 1 && p[p.Length - 2] == "batch-requests")
            {
                JObj bt = Log("tgoBatches").Objs().FirstOrDefault(x => x.Str("batchRequestId") == p[p.Length - 1]);
                return bt == null ? Reply.J(404, O("message", "İşlem bulunamadı.")) : Reply.J(200, bt);
            }
            if (r.Method == "PUT" && p.Length > 2 && p[p.Length - 3] == "stores" && p[p.Length - 1] == "status")
            {
                JObj s = stores.Objs().FirstOrDefault(x => Json.ToStr(x["id"]) == p[p.Length - 2]); string want = r.Json().Str("status");
                if (s == null) return Reply.J(404, O("message", "Mağaza bulunamadı."));
                if (want != "OPEN" && want != "CLOSED") return Reply.J(400, O("message", "Mağaza durumu geçersiz."));
                s.Set("workingStatus", want);
                return Reply.J(200, new JObj());
            }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ MNG
        Reply Mng(Request r)
        {
            string[] app = Key("mngApp").Split(':');
            if (app.Length != 2 || r.H("X-IBM-Client-Id") != app[0] || r.H("X-IBM-Client-Secret") != app[1]) return Reply.J(401, O("message", "Invalid client id or secret."));
            string path = r.Path.StartsWith("/mngapi/api") ? r.Path.Substring(11) : r.Path;
            if (path == "/token")
            {
                JObj b = r.Json();
                if (b.Str("customerNumber") + ":" + b.Str("password") != Key("mng")) return Reply.J(401, O("message", "Müşteri bilgileri hatalı."));
                string tok = Guid.NewGuid().ToString("N"); mngTokens[tok] = b.Str("customerNumber");
                return Reply.J(200, O("jwt", tok));
            }
            string auth = r.H("Authorization");
            if (!auth.StartsWith("Bearer ") || !mngTokens.ContainsKey(auth.Substring(7))) return Reply.J(401, O("message", "Token geçersiz."));
            if (r.Method == "POST" && path == "/standardcmdapi/createOrder")
            {
                JObj b = r.Json(); string rf = b.Obj("order").Str("referenceId");
                if (Log("mngShipments").Objs().Any(x => x.Str("ref") == rf)) return Reply.J(400, O("message", "Bu referans ile sipariş var."));
                string inv = "MNG" + (++seq).ToString("0000000");
                Log("mngShipments").Add(O("ref", rf, "orderInvoiceId", inv, "status", "Sipariş alındı", "request", b));
                return Reply.J(200, new JArr(O("orderInvoiceId", inv, "referenceId", rf)));
            }
            if (r.Method == "POST" && path == "/barcodecmdapi/createbarcode")
            {
                JObj b = r.Json(); JObj o = Log("mngShipments").Objs().FirstOrDefault(x => x.Str("ref") == b.Str("referenceId"));
                if (o == null) return Reply.J(400, O("message", "Bu referans ile sipariş bulunamadı."));
                JObj to = o.Obj("request").Obj("recipient"); JArr codes = new JArr(); int n = 0;
                foreach (JObj pc in (b.Arr("orderPieceList") ?? new JArr()).Objs())
                {
                    string code = o.Str("orderInvoiceId") + (++n).ToString("00");
                    codes.Add(O("pieceNumber", (long)n, "barcode", code, "value", "^XA^FO40,40^BCN,100,Y^FD" + code + "^FS^FO40,180^A0N,28^FD" + to.Str("fullName") + " " + to.Str("districtName") + "/" + to.Str("cityName") + "^FS^FO40,220^A0N,24^FD" + pc.Str("barcode") + "^FS^XZ"));
                }
                if (n == 0) return Reply.J(400, O("message", "Parça listesi boş."));
                o.Set("barcodes", codes);
                return Reply.J(200, O("referenceId", o.Str("ref"), "invoiceId", o.Str("orderInvoiceId"), "barcodes", codes));
            }
            JObj sh = Log("mngShipments").Objs().FirstOrDefault(x => path.EndsWith("/" + x.Str("ref")));
            if (sh == null) return Reply.J(404, O("message", "Gönderi bulunamadı."));
            if (r.Method == "GET" && path.StartsWith("/standardqueryapi/getshipmentstatus/"))
                return Reply.J(200, new JArr(O("shipmentStatus", sh.Str("status"), "shipmentId", sh.Str("orderInvoiceId"))));
            if (r.Method == "PUT" && path.StartsWith("/standardcmdapi/cancelorder/")) { sh.Set("status", "İptal edildi"); return Reply.J(200, new JObj()); }
            return Reply.J(404, O("message", "Yol bulunamadı."));
        }

        // ------------------------------------------------------------ Netgsm
        Reply Netgsm(Request r)
        {
            if (r.Path != "/sms/send/get") return Reply.T(404, "70");
            if (r.Q("usercode") + ":" + r.Q("password") != Key("netgsm")) return Reply.T(200, "30");
            if (r.Q("message").Length == 0) return Reply.T(200, "20");
            if (!(d.Obj("keys").Arr("netgsmHeaders") ?? new JArr()).Select(Json.ToStr).Contains(r.Q("msgheader"))) return Reply.T(200, "40");
            string job = (++seq).ToString("000000000");
            Log("sms").Add(O("job", job, "to", r.Q("gsmno"), "message", r.Q("message"), "header", r.Q("msgheader"), "iysfilter", r.Q("iysfilter")));
            return Reply.T(200, "00 " + job);
        }

        // ------------------------------------------------------------ WooCommerce
        Reply Woo(Request r)
        {
            // Only the consumer_key and consumer_secret query parameters are checked here.
            // WooCommerce over HTTPS also accepts them through HTTP Basic authentication, and that
            // is refused here.
            if (r.Q("consumer_key") + ":" + r.Q("consumer_secret") != Key("woocommerce"))
                return Reply.J(401, O("code", "woocommerce_rest_authentication_error", "message", "Consumer key is invalid."));
            string path = r.Path.Substring("/wp-json/wc/v3".Length);
            JArr products = d.ObjOrNew("woocommerce").ArrOrNew("products");
            if (r.Method == "GET" && path == "/products")
            {
                int per = Math.Max(1, (int)Json.ToNum(r.Q("per_page"))), page = Math.Max(1, (int)Json.ToNum(r.Q("page")));
                // When per_page is missing it comes to 1 here, because the parsed value is 0 and
                // is raised to 1. WooCommerce defaults to 10.
                return Reply.J(200, new JArr(products.Objs().Skip((page - 1) * per).Take(per).Cast<object>()));
            }
            if (r.Method == "POST" && path == "/products/batch")
            {
                JArr done = new JArr();
                foreach (JObj up in (r.Json().Arr("update") ?? new JArr()).Objs())
                {
                    JObj p = products.Objs().FirstOrDefault(x => x.Int("id") == up.Int("id"));
                    if (p == null) continue;
                    foreach (KeyValuePair<string, object> kv in up) if (kv.Key != "id") p.Set(kv.Key, kv.Value);
                    done.Add(p);
                }
                return Reply.J(200, O("update", done));
            }
            if (r.Method == "GET" && path == "/orders")
            {
                string[] st = r.Q("status").Split(',');
                // A request with no status splits to a single empty string, so only orders with an
                // empty status match here. WooCommerce treats a missing status as any status and
                // returns all orders.
                return Reply.J(200, new JArr(Orders("woocommerce").Objs().Where(o => st.Contains(o.Str("status"))).Cast<object>()));
            }
            string[] p2 = path.Trim('/').Split('/');
            JObj order = p2.Length >= 2 && p2[0] == "orders" ? Orders("woocommerce").Objs().FirstOrDefault(o => Json.ToStr(o["id"]) == p2[1]) : null;
            if (order == null) return Reply.J(404, O("code", "woocommerce_rest_shop_order_invalid_id", "message", "Invalid ID."));
            if (r.Method == "POST" && p2.Length == 3 && p2[2] == "notes") { order.ArrOrNew("notes").Add(r.Json().Str("note")); return Reply.J(201, r.Json()); }
            if (r.Method == "PUT" && p2.Length == 2) { order.Set("status", r.Json().Str("status")); return Reply.J(200, order); }
            return Reply.J(404, O("message", "No route was found matching the URL and request method."));
        }
    }
}
