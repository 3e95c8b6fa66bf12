/*
 * Routes named e-document operations to the provider's HTTP API and records each result on the
 * invoice's JSON object. InvokeEDoc99 is the entry point. It hands the operation name and request
 * body to InvokeEDoc99Core, which dispatches by fixed strings. Outgoing invoices and despatch
 * notes keep their state in the invoice's "edoc" and "edespatch" objects. Each send stores a
 * "sending" record and saves it before posting, so a lost reply still leaves a UUID that later
 * sends check against the provider. NvStatus refreshes those fields in place and leaves saving to
 * its caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // --- e-belge (Nilvera) ------------------------------------------------
        // Fatura GİB'e Nilvera üzerinden gönderilir. Alıcı sisteme kayıtlıysa — vergi
        // numarasından sorgulanır — e-Fatura, değilse e-Arşiv gider. Burada gönderim,
        // durum, iptal/iade, gelen faturalar, e-İrsaliye ve HTML/e-posta görüntüleme var.

        // Belgenin türüne göre Nilvera'daki yolunu döndürür.
        private string NvDocPath(JObj e)
        {
            // Only the exact kind "efatura" selects the e-invoice sales path. Any other value, an
            // empty kind included, falls to the e-archive invoices path. Callers append the UUID
            // and a suffix such as "/Details", "/Status" or "/html" to the result.
            return e.Str("kind") == "efatura" ? NvBase("einvoice") + "/Sale/" : NvBase("earchive") + "/Invoices/";
        }
        /// <summary>
        /// Looks the document up by its UUID and copies the provider's invoice number into e when
        /// one is present. It returns false only on a 404, meaning the provider has no document
        /// with that UUID. Any other response returns true even if no number came back, so true
        /// does not guarantee that e now has a number.
        /// </summary>
        private bool NvFillNumber(JObj e)
        {
            var r = NvHttp("GET", NvDocPath(e) + e.Str("uuid") + "/Details", null);
            if (r.Status == 404) return false; // Nilvera'da böyle bir belge yok

            // A reply that is not an object becomes an empty object, so no number is copied and
            // the result is still true.
            var d = NvJson(r) as JObj ?? new JObj();
            if (d.Str("InvoiceNumber").Length > 0) e.Set("number", d.Str("InvoiceNumber"));
            return true;
        }
        // Nilvera'daki durumu okuyup veriyi döndürür.
        private JObj NvStatus(JObj inv)
        {
            var e = inv.Obj("edoc");
            if (e == null || e.Str("uuid").Length == 0) throw new UserError("Bu fatura henüz gönderilmedi.");
            // A record without a number is first checked against details. If the provider has no
            // such UUID, the record is marked error and returned without a status query. Error is
            // one of the statuses under which a later send reuses the same UUID.
            if (e.Str("number").Length == 0 && !NvFillNumber(e))
            {
                e.Set("status", "error").Set("statusText", "Nilvera’da bu ETTN ile belge yok; fatura gönderilmemiş. Tekrar gönderebilirsiniz.").Set("checkedAt", U.NowIso());
                return e;
            }

            var d = NvJson(NvHttp("GET", NvDocPath(e) + e.Str("uuid") + "/Status", null)) as JObj ?? new JObj();
            string code; string det;
            // The two kinds return different shapes. E-invoice nests the code and descriptions
            // under InvoiceStatus and may carry the buyer's answer. E-archive has flat fields plus
            // report and cancel flags.
            if (e.Str("kind") == "efatura")
            {
                var s = d.Obj("InvoiceStatus") ?? new JObj();
                code = s.Str("Code");
                det = (s.Str("Description") + " " + s.Str("DetailDescription")).Trim();
                var an = d.Obj("Answer"); // alıcının e-Fatura için verdiği yanıt
                if (an != null && an.Str("AnswerCode").Length > 0) e.Set("answer", an.Str("AnswerCode"));
            }
            else
            {
                code = d.Str("StatusCode");
                det = d.Str("StatusDetail");
                e.Set("reported", d.Str("ReportStatus") == "Reported");
                // The cancel flag overrides whatever code came back, so a cancelled e-archive
                // document always reads as "cancelled".
                if (d.Bool("CancelStatus")) code = "cancelled";
            }
            // An empty code is stored as "unknown". The send branch treats that status as possibly
            // delivered, not as failed.
            e.Set("status", code.Length > 0 ? code : "unknown").Set("statusText", Clip98(det, 300)).Set("checkedAt", U.NowIso());
            return e;
        }
        /// <summary>
        /// Reads NvStatusTr as consecutive pairs: the element at each even index is a code, and the
        /// element after it is that code's text. If the code matches element 2, element 3 is
        /// returned. The bound i + 1 &lt; Length skips a trailing unpaired element, and an
        /// unmatched code is returned unchanged.
        /// </summary>
        private static string NvStatusText(string s)
        {
            for (var i = 0; i + 1 < NvStatusTr.Length; i += 2) if (NvStatusTr[i] == s) return NvStatusTr[i + 1];
            return s;
        }

        /// <summary>
        /// Converts provider errors (NvError) into UserError with the same message. Other exception
        /// types pass through as they are.
        /// </summary>
        private object InvokeEDoc99(string op, JObj b, string uname)
        {
            try
            {
                return InvokeEDoc99Core(op, b, uname);
            }
            catch (NvError ne)
            {
                throw new UserError(ne.Message);
            }
        }
        /// <summary>
        /// Every branch calls NvReady before reaching the provider. conf is read once per call. An
        /// op that matches no branch ends in a UserError.
        /// </summary>
        private object InvokeEDoc99Core(string op, JObj b, string uname)
        {
            var conf = NvConf();
            if (op == "efatura/test")
            {
                NvReady();
                var s = NvJson(NvHttp("GET", NvBase("earchive") + "/Series", null)) as JObj ?? new JObj();
                var arr = s.Arr("Content") ?? new JArr();
                // A series with no IsActive field counts as active, and series with empty names
                // are dropped. For example, series with no flag, with IsActive false, and active
                // but unnamed give a list holding only the first.
                var names = arr.Objs().Where(x => !x.Has("IsActive") || x.Bool("IsActive")).Select(x => x.Str("Name")).Where(n => n.Length > 0).ToList();
                // Fills the e-archive series only when none is configured and at least one active
                // name exists. It prefers the series flagged IsDefault, then the first active
                // name, and it never replaces a configured series.
                if (conf.Str("earsivSerie").Length == 0 && names.Count > 0)
                {
                    var def = arr.Objs().FirstOrDefault(x => x.Bool("IsDefault") && (!x.Has("IsActive") || x.Bool("IsActive")) && x.Str("Name").Length > 0);
                    conf.Set("earsivSerie", def != null ? def.Str("Name") : names[0]);
                }
                return "Nilvera bağlantısı çalışıyor" + (conf.Bool("test") ? " (test hesabı)" : "") + ". " +
                    (names.Count > 0 ? "e-Arşiv serileri: " + string.Join(", ", names) + "." : "Nilvera Portal’da e-Arşiv serisi tanımlı değil; önce seri ekleyin.");
            }
            if (op == "efatura/send")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var cur = inv.Obj("edoc");
                // Refuses a resend only when the record has a number and a status meaning pending,
                // succeeded, sending or unclear. An errored record, or one without a number, goes
                // on to the recovery check and a new attempt.
                if (cur != null && U.In(cur.Str("status"), "waiting", "succeed", "sending", "unknown") && cur.Str("number").Length > 0)
                    throw new UserError("Bu fatura zaten gönderildi: " + cur.Str("number") + ".");
                if (inv.Num("total") <= 0) throw new UserError("Tutarı sıfır olan fatura gönderilemez.");
                // A record left in waiting, succeed, sending or unknown with no number may have reached the provider
                // before its reply was lost. Checking details first avoids a second invoice: if
                // the provider knows the UUID, the record becomes waiting and the send stops. If
                // not, it is marked error so the UUID can be reused below.
                if (cur != null && U.In(cur.Str("status"), "waiting", "succeed", "sending", "unknown") && cur.Str("number").Length == 0 && cur.Str("uuid").Length > 0)
                {
                    if (NvFillNumber(cur))
                    {
                        cur.Set("status", "waiting").Set("statusText", "");
                        Save();
                        return "Bu fatura daha önce gönderilmiş" + (cur.Str("number").Length > 0 ? ": " + cur.Str("number") : "") + "; yeniden kesilmedi.";
                    }
                    cur.Set("status", "error"); // Nilvera'ya gitmemiş; aynı ETTN ile tekrar denenebilir
                }
                var cust = NvCustomer(inv, conf);
                string alias; string kind;
                // A return goes out on the channel of the invoice it reverses. If returnOf is
                // missing, it goes as e-archive. The alias is looked up again only when an
                // e-invoice original has no stored alias.
                if (inv.Str("type") == "return")
                {
                    // İade faturası aslına uygun kanaldan gider.
                    var orig = inv.Obj("returnOf") ?? new JObj();
                    kind = orig.Str("kind") == "efatura" ? "efatura" : "earsiv";
                    alias = kind == "efatura" ? orig.Str("alias") : "";
                    if (kind == "efatura" && alias.Length == 0) alias = NvAlias(cust.Str("TaxNumber"));
                }
                else
                {
                    // For a normal sale, a registered alias for the buyer's tax number is what
                    // selects e-invoice. An empty alias means e-archive.
                    alias = NvAlias(cust.Str("TaxNumber"));
                    kind = alias.Length > 0 ? "efatura" : "earsiv";
                }
                // The old UUID is reused only for an unnumbered attempt of the same kind whose
                // status is error, sending or unknown, so a resend after a lost reply carries the
                // same identifier. For example, an errored unnumbered e-archive record resends
                // with its old UUID. If the buyer has since registered, the kind becomes efatura
                // and a new GUID is made.
                var uuid = cur != null && cur.Str("uuid").Length > 0 && cur.Str("number").Length == 0 && cur.Str("kind") == kind && U.In(cur.Str("status"), "error", "sending", "unknown")
                    ? cur.Str("uuid") : Guid.NewGuid().ToString();
                // The previous record is replaced as a whole, so fields such as answer or
                // checkedAt from an earlier attempt are dropped.
                cur = U.O("provider", "Nilvera", "kind", kind, "uuid", uuid, "number", "", "status", "sending", "statusText", "",
                          "sentAt", U.NowIso(), "userName", uname, "test", conf.Bool("test"),
                          "taxNumber", cust.Str("TaxNumber"), "alias", alias);
                // Stores the sending record before the POST, so a crash or timeout still leaves
                // the UUID for the recovery check above.
                inv.Set("edoc", cur);
                Save(); // göndermeden önce kaydet
                // The alias reaches the payload builder through a temporary field on cust, which
                // is removed right after the payload is built.
                cust.Set("_alias", alias);
                var payload = NvInvoicePayload(inv, cust, kind, uuid, conf);
                cust.Remove("_alias");
                var ep = kind == "efatura" ? NvBase("einvoice") + "/Send/Model" : NvBase("earchive") + "/Send/Model";
                try
                {
                    // On success the provider's number is stored and the status becomes waiting. A
                    // UUID in the reply replaces the one generated here.
                    var r = NvJson(NvHttp("POST", ep, Json.Write(payload))) as JObj ?? new JObj();
                    cur.Set("number", r.Str("InvoiceNumber")).Set("status", "waiting").Set("statusText", "");
                    if (r.Str("UUID").Length > 0) cur.Set("uuid", r.Str("UUID"));
                }
                catch (NvError ne)
                {
                    // This conflict is handled as success, leaving status waiting. The number and
                    // status are then fetched on a best-effort basis, and any failure there is
                    // swallowed.
                    if (ne.Status == 409 && ne.Code == "1001")
                    {
                        cur.Set("status", "waiting"); // Nilvera: bu ETTN ile gönderilmiş
                        try { NvFillNumber(cur); NvStatus(inv); } catch { }
                    }
                    else if (ne.Status >= 500)
                    {
                        // Nilvera'ya ulaşmış olabilir; kör tekrar yok — sorularak ilerlenir.
                        cur.Set("status", "unknown").Set("statusText", ne.Message);
                        Save();
                        throw new UserError(ne.Message + " Fatura Nilvera’ya ulaşmış olabilir; “Durumu sor” ile kontrol edin. Tekrar gönderirseniz önce bu kontrol yapılır.");
                    }
                    else
                    {
                        // Other provider errors mark the record as error. The next send then
                        // reuses the same UUID, since the kind and the empty number still match.
                        cur.Set("status", "error").Set("statusText", ne.Message);
                        Save();
                        throw new UserError(ne.Message);
                    }
                }
                catch (UserError ue)
                {
                    // A UserError during the POST leaves delivery unclear. Status unknown makes
                    // the next send check details before issuing anything.
                    cur.Set("status", "unknown").Set("statusText", ue.Message);
                    Save();
                    throw new UserError(ue.Message + " Fatura gönderilmiş olabilir; “Durumu sor” ile kontrol edin, tekrar gönderimde aynı ETTN kullanılır.");
                }
                // Reached on success and on the conflict case. The message names the channel, says
                // whether it was a return, and notes when the buyer is e-invoice registered.
                Save();
                return (inv.Str("type") == "return"
                    ? (kind == "efatura" ? "e-Fatura iade faturası" : "e-Arşiv iade faturası")
                    : (kind == "efatura" ? "e-Fatura" : "e-Arşiv fatura")) +
                    " gönderildi" + (cur.Str("number").Length > 0 ? ": " + cur.Str("number") : "") +
                    (kind == "efatura" ? " (alıcı e-Fatura mükellefi)" : "") + ".";
            }
            // Creates an invoice from the sale and saves it, so the send branch can find it by id.
            // It then runs that branch through the core method. A send failure therefore surfaces
            // as UserError after the new invoice is already stored. The cast holds because the
            // send branch returns only strings.
            if (op == "efatura/fromSale")
            {
                NvReady();
                var inv = InvoiceFromSale99(b, uname);
                Save();
                var sent = (string)InvokeEDoc99Core("efatura/send", U.O("id", inv.Str("id")), uname);
                return U.O("message", sent, "invoiceId", inv.Str("id"), "invoiceNo", inv.Str("no"), "edoc", inv["edoc"]);
            }
            // --- Gelen e-Fatura (alım) -------------------------------------------
            if (op == "efatura/incoming")
            {
                NvReady();
                DateTime from, to;
                // Missing or malformed dates, which must be yyyy-MM-dd, default to a window of the
                // last 30 days ending today.
                if (!DateTime.TryParseExact(b.Str("from"), "yyyy-MM-dd", U.Inv, DateTimeStyles.None, out from)) from = DateTime.Today.AddDays(-30);
                if (!DateTime.TryParseExact(b.Str("to"), "yyyy-MM-dd", U.Inv, DateTimeStyles.None, out to)) to = DateTime.Today;
                // Spans over 366 days are refused, so a full year that includes a leap day still
                // fits.
                if ((to - from).TotalDays > 366) throw new UserError("En fazla bir yıllık aralık seçin.");
                // Page numbers below 1 become 1. The query asks for 50 rows per page, newest issue
                // date first, and covers whole days from midnight to 23:59:59.
                int pg = Math.Max(1, U.I(b["page"]));
                string q = "?Page=" + pg + "&PageSize=50&SortColumn=IssueDate&SortType=DESC&DateFilterType=IssueDate&StartDate=" + from.ToString("yyyy-MM-dd", U.Inv) + "T00:00:00&EndDate=" + to.ToString("yyyy-MM-dd", U.Inv) + "T23:59:59";
                // "Onay bekleyenler": ticari faturada alıcının vereceği yanıtı bekleyenler.
                if (b.Bool("waiting")) q += "&InvoiceProfile=TICARIFATURA&AnswerCode=waitingForApproval";
                var lst = NvJson(NvHttp("GET", NvBase("einvoice") + "/Purchase" + q, null)) as JObj ?? new JObj();
                var outItems = new JArr();
                // Each provider row is mapped to a flat object with supplier, amounts, answer code
                // and read and transferred flags.
                foreach (var x in (lst.Arr("Content") ?? new JArr()).Objs())
                    outItems.Add(U.O("uuid", x.Str("UUID"), "number", x.Str("InvoiceNumber"), "date", Clip98(x.Str("IssueDate"), 10),
                        "supplier", x.Str("SenderName"), "supplierTax", x.Str("SenderTaxNumber"), "profile", x.Str("InvoiceProfile"),
                        "type", x.Str("InvoiceType"), "currency", x.Str("CurrencyCode"), "total", x.Num("PayableAmount"), "net", x.Num("TaxExclusiveAmount"),
                        "vat", x.Num("TaxTotalAmount"), "answer", x.Str("AnswerCode"), "read", x.Bool("IsRead"), "transferred", x.Bool("IsTransfer")));
                // A missing or zero TotalPages becomes 1, so the client always sees at least one
                // page.
                return U.O("items", outItems, "page", (long)pg, "totalPages", (long)Math.Max(1, U.I(lst["TotalPages"])), "total", (long)U.I(lst["TotalCount"]));
            }
            if (op == "efatura/incomingXml")
            {
                NvReady();
                string iu = b.Str("uuid");
                // The UUID must be exactly 36 hex digits or hyphens before it goes into the URL
                // path. Hyphen positions are not checked.
                if (!Regex.IsMatch(iu, "^[0-9a-fA-F-]{36}$")) throw new UserError("Fatura kimliği geçersiz.");
                var rr = NvHttp("GET", NvBase("einvoice") + "/Purchase/" + iu + "/xml", null);
                // Error replies go through NvJson and its result is discarded, so any error it
                // raises ends the operation here.
                if (rr.Status >= 400) NvJson(rr);
                // XML çıplak ya da JSON metni olarak dönebiliyor — saran tırnakları çöz
                string xt = rr.Text, tr = xt.TrimStart();
                // The unwrapping runs in order. First a JSON string wrapper is removed. Then, if
                // the text still does not start with a tag, base64 is tried. Each failed step
                // silently keeps the text as it was.
                if (tr.StartsWith("\"")) { try { xt = Json.ToStr(Json.Parse(tr)); } catch { } }
                // Nilvera XML çıktısını base64 string olarak döndürebiliyor.
                if (!xt.TrimStart().StartsWith("<"))
                {
                    try { xt = Encoding.UTF8.GetString(Convert.FromBase64String(xt.Trim().Trim('"'))); } catch { }
                }
                // A leading byte-order mark and whitespace are stripped so that the tag test
                // works. The text must also contain "Invoice" somewhere.
                xt = xt.TrimStart((char)0xFEFF, ' ', '\r', '\n', '\t');
                if (!xt.StartsWith("<") || !xt.Contains("Invoice")) throw new UserError("Nilvera fatura XML'i alınamadı.");
                // Okundu olarak işaretle; hatası yutulur — işaretlemek önemsiz
                try { NvHttp("PUT", NvBase("einvoice") + "/Purchase/Operation/Read", Json.Write(new JArr { iu })); } catch { }
                return U.O("xml", xt.TrimStart((char)0xFEFF));
            }
            if (op == "efatura/incomingHtml")
            {
                NvReady();
                string iu = b.Str("uuid");
                if (!Regex.IsMatch(iu, "^[0-9a-fA-F-]{36}$")) throw new UserError("Fatura kimliği geçersiz.");
                var rr = NvHttp("GET", NvBase("einvoice") + "/Purchase/" + iu + "/html", null);
                if (rr.Status >= 400) NvJson(rr);
                string ht = rr.Text;
                // HTML only gets the JSON-string unwrapping, not the base64 step used for the XML.
                if (ht.TrimStart().StartsWith("\"")) { try { ht = Json.ToStr(Json.Parse(ht)); } catch { } }
                return U.O("html", ht);
            }
            if (op == "efatura/incomingTransferred")
            {
                NvReady();
                string iu = b.Str("uuid");
                if (!Regex.IsMatch(iu, "^[0-9a-fA-F-]{36}$")) throw new UserError("Fatura kimliği geçersiz.");
                // The body is a one-element JSON array holding the UUID.
                NvJson(NvHttp("PUT", NvBase("einvoice") + "/Purchase/Operation/Transferred", Json.Write(new JArr { iu })));
                return "Aktarıldı olarak işaretlendi.";
            }
            if (op == "efatura/answer")
            {
                NvReady();
                string iu = b.Str("uuid");
                if (!Regex.IsMatch(iu, "^[0-9a-fA-F-]{36}$")) throw new UserError("Fatura kimliği geçersiz.");
                string ans = b.Str("answer");
                // Only approved and rejected are accepted. The note is read with a limit of 250
                // and is required only for a rejection. On approval it is sent as null.
                if (!U.In(ans, "approved", "rejected")) throw new UserError("Kabul ya da ret seçin.");
                string note = ReadRestaurantText(b["note"], 250, false);
                if (ans == "rejected" && note.Length == 0) throw new UserError("Ret nedenini yazın.");
                NvJson(NvHttp("POST", NvBase("einvoice") + "/Purchase/SendAnswer", Json.Write(U.O("UUID", iu, "AnswerCode", ans,
                    "RejectNote", ans == "rejected" ? note : null))));
                return ans == "approved" ? "Fatura kabul edildi." : "Fatura reddedildi.";
            }
            // --- e-İrsaliye -------------------------------------------------------
            if (op == "efatura/despatch")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var cur = inv.Obj("edespatch");
                // An existing despatch blocks a new one only if it has a number and is not in
                // error, so a numbered errored note can be sent again.
                if (cur != null && cur.Str("number").Length > 0 && cur.Str("status") != "error")
                    throw new UserError("Bu faturanın e-İrsaliyesi zaten gönderildi: " + cur.Str("number") + ".");
                // As with invoices, an unnumbered record in sending or unknown is looked up first.
                // Any status other than 404 counts as delivered, so the number is taken from
                // details and no second note is sent. A 404 falls through, and the old UUID is
                // reused below.
                if (cur != null && cur.Str("number").Length == 0 && U.In(cur.Str("status"), "sending", "unknown"))
                {
                    var chk = NvHttp("GET", NvBase("edespatch") + "/Sale/" + cur.Str("uuid") + "/Details", null);
                    if (chk.Status != 404)
                    {
                        var dd = NvJson(chk) as JObj ?? new JObj();
                        cur.Set("number", dd.Str("DespatchNumber")).Set("status", "waiting");
                        Save();
                        return "Bu e-İrsaliye daha önce gönderilmiş" + (cur.Str("number").Length > 0 ? ": " + cur.Str("number") : "") + "; yeniden gönderilmedi.";
                    }
                }
                // Plaka, sürücü ve T.C. kimlik numarası denetlenir.
                string plate = ReadRestaurantText(b["plate"], 15, false).ToUpperInvariant().Replace(" ", "");
                string driver = ReadRestaurantText(b["driverName"], 80, false);
                // Only the digits of the identity number are kept, and exactly 11 must remain.
                string tc = NvDigits(b.Str("driverTc"));
                if (!Regex.IsMatch(plate, @"^\d{2}[A-ZÇĞİÖŞÜ]{1,3}\d{2,5}$")) throw new UserError("Araç plakasını yazın (ör. 34ABC123).");
                // The last word of the driver's name becomes the surname and all earlier words the
                // first name. For example, "A B C" gives first name "A B" and surname "C".
                var parts = driver.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) throw new UserError("Sürücünün adını ve soyadını yazın.");
                if (tc.Length != 11) throw new UserError("Sürücünün T.C. kimlik numarası 11 hane olmalı.");
                var cust = NvCustomer(inv, conf);
                // A buyer whose tax number equals AnonTaxNo99 is refused before any alias lookup.
                if (cust.Str("TaxNumber") == AnonTaxNo99) throw new UserError("e-İrsaliye için alıcının vergi / T.C. kimlik numarası gerekli.");
                // An empty DespatchAdvice alias means the buyer is not registered for e-despatch,
                // and nothing is sent.
                var prefix = NvAlias(cust.Str("TaxNumber"), "DespatchAdvice");
                if (prefix.Length == 0)
                    throw new UserError("Alıcı e-İrsaliye mükellefi değil; bu alıcıya kâğıt (matbu) irsaliye kesilir.");
                DateTime when;
                // An unparsable date falls back to now. It sets only the actual despatch time; the
                // issue date is always the current time.
                if (!DateTime.TryParse(b.Str("date"), U.Inv, DateTimeStyles.AssumeLocal, out when)) when = DateTime.Now;
                // Unlike invoices, the UUID of any unnumbered record is reused whatever its
                // status.
                var euuid = cur != null && cur.Str("uuid").Length > 0 && cur.Str("number").Length == 0 ? cur.Str("uuid") : Guid.NewGuid().ToString();
                var lines = new JArr();
                double tot = 0;
                foreach (var l in inv.ArrOrNew("lines").Objs())
                {
                    // A line with a discount uses its stored net. Otherwise net is quantity times
                    // price through R2, for example qty 3 and price 12.5 give 37.5. The running
                    // sum becomes PayableAmount.
                    double net = l.Has("discount") ? l.Num("net") : R2(l.Num("qty") * l.Num("price"));
                    tot += net;
                    var pd = FindProduct(l.Str("productId"));
                    // The seller code prefers the product's barcode, then its id. It is empty when
                    // the product is not found.
                    lines.Add(U.O("Name", Clip98(l.Str("desc"), 250),
                        "SellerCode", pd != null ? (pd.Str("barcode").Length > 0 ? pd.Str("barcode") : pd.Str("id")) : "",
                        "DeliveredQuantity", l.Num("qty"), "DeliveredUnitType", NvUnit(l.Str("unit")),
                        "QuantityPrice", l.Num("price"), "LineTotal", net));
                }
                // Uses series "IRS" when none is configured.
                var serie = conf.Str("despatchSerie"); if (serie.Length == 0) serie = "IRS";
                var buyer = U.O("TaxNumber", cust.Str("TaxNumber"), "Name", cust.Str("Name"), "TaxOffice", cust.Str("TaxOffice"),
                    "Address", cust.Str("Address"), "District", cust.Str("District"), "City", cust.Str("City"),
                    "Country", "Türkiye", "Email", cust.Str("Mail"), "Phone", cust.Str("Phone"));
                // Supplier info is sent as null, amounts as TRY, and a note links the invoice
                // number and, when one exists, its e-document number.
                var payload = U.O("EDespatch", U.O(
                    "DespatchInfo", U.O("UUID", euuid, "DespatchType", "SEVK", "DespatchProfile", "TEMELIRSALIYE",
                        "DespatchSerieOrNumber", serie, "IssueDate", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv),
                        "ActualDespatchDateTime", when.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv), "CurrencyCode", "TRY", "PayableAmount", R2(tot)),
                    "DespatchSupplierInfo", null,
                    "DeliveryCustomerInfo", buyer,
                    "Notes", new JArr { "Fatura: " + inv.Str("no") + (inv.Obj("edoc") != null && inv.Obj("edoc").Str("number").Length > 0 ? " / " + inv.Obj("edoc").Str("number") : "") },
                    "DespatchLines", lines,
                    "ShipmentDetail", U.O("ShipmentInfo", U.O(
                        "DriverPerson", new JArr { U.O("FirstName", String.Join(" ", parts.Take(parts.Length - 1)), "LastName", parts[parts.Length - 1], "TaxNumber", tc) },
                        "LicensePlateID", plate),
                        "Delivery", U.O("AddressInfo", U.O("Address", cust.Str("Address"), "District", cust.Str("District"), "City", cust.Str("City"), "Country", "Türkiye")))),
                    "CustomerAlias", prefix
                );
                // The sending record is stored before the POST, so a lost reply leaves the UUID
                // for the recovery check above.
                cur = U.O("uuid", euuid, "number", "", "status", "sending", "sentAt", U.NowIso(), "userName", uname, "plate", plate, "driver", driver, "alias", prefix, "test", conf.Bool("test"));
                inv.Set("edespatch", cur);
                Save();
                try
                {
                    var r = NvJson(NvHttp("POST", NvBase("edespatch") + "/Send/Model", Json.Write(payload))) as JObj ?? new JObj();
                    cur.Set("number", r.Str("DespatchNumber")).Set("status", "waiting");
                    if (r.Str("UUID").Length > 0) cur.Set("uuid", r.Str("UUID"));
                }
                catch (NvError ne)
                {
                    // Errors of 500 or above are recorded as unknown, so the next attempt checks
                    // details first. Lower codes are recorded as error.
                    cur.Set("status", ne.Status >= 500 ? "unknown" : "error").Set("statusText", ne.Message);
                    Save();
                    throw new UserError(ne.Message);
                }
                catch (UserError ue)
                {
                    cur.Set("status", "unknown").Set("statusText", ue.Message);
                    Save();
                    // Rethrows the same UserError, keeping its message and stack trace.
                    throw;
                }
                Save();
                return "e-İrsaliye gönderildi" + (cur.Str("number").Length > 0 ? ": " + cur.Str("number") : "") + ".";
            }
            if (op == "efatura/despatchStatus")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var ed = inv.Obj("edespatch");
                if (ed == null || ed.Str("uuid").Length == 0) throw new UserError("Bu faturanın e-İrsaliyesi yok.");
                var dd = NvJson(NvHttp("GET", NvBase("edespatch") + "/Sale/" + ed.Str("uuid") + "/Status", null)) as JObj ?? new JObj();
                // Takes the status object from DespatchStatus, then Status, then the reply itself.
                // A missing Code falls back to a top-level StatusCode, so each of these reply
                // shapes yields a code.
                var st = dd.Obj("DespatchStatus") ?? dd.Obj("Status") ?? dd;
                var code = st.Str("Code"); if (code.Length == 0) code = dd.Str("StatusCode");
                ed.Set("status", code.Length > 0 ? code : "unknown")
                  .Set("statusText", Clip98((st.Str("Description") + " " + st.Str("DetailDescription")).Trim(), 300))
                  .Set("checkedAt", U.NowIso());
                Save();
                // Joins the number, the translated status and the detail, leaving out empty parts.
                return (ed.Str("number").Length > 0 ? ed.Str("number") + ": " : "")
                    + NvStatusText(ed.Str("status")) + (ed.Str("statusText").Length > 0 ? " · " + ed.Str("statusText") : "");
            }
            if (op == "efatura/despatchHtml")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var ed = inv.Obj("edespatch");
                if (ed == null || ed.Str("uuid").Length == 0) throw new UserError("Bu faturanın e-İrsaliyesi yok.");
                var rr = NvHttp("GET", NvBase("edespatch") + "/Sale/" + ed.Str("uuid") + "/html", null);
                if (rr.Status >= 400) NvJson(rr);
                string h = rr.Text;
                if (h.TrimStart().StartsWith("\"")) { try { h = Json.ToStr(Json.Parse(h)); } catch { } }
                return U.O("html", h, "number", ed.Str("number"));
            }
            // --- İade faturası ---------------------------------------------------
            if (op == "efatura/returnInvoice") { NvReady(); return ReturnInvoice99(b, uname); }
            if (op == "efatura/status")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                // NvStatus updates edoc in place, and the Save that follows keeps it. The message
                // adds the buyer's answer when one was recorded.
                var e = NvStatus(inv);
                Save();
                return (e.Str("number").Length > 0 ? e.Str("number") + ": " : "") + NvStatusText(e.Str("status")) + (e.Str("statusText").Length > 0 ? " · " + e.Str("statusText") : "") + (e.Str("answer").Length > 0 ? " · Alıcı yanıtı: " + e.Str("answer") : "");
            }
            if (op == "efatura/cancel")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var e = inv.Obj("edoc");
                if (e == null || e.Str("uuid").Length == 0) throw new UserError("Bu fatura gönderilmedi.");
                // E-invoices are refused here without any provider call. Only e-archive documents
                // are cancelled through the provider.
                if (e.Str("kind") == "efatura") throw new UserError("e-Fatura iptal edilemez; alıcı TİCARİ faturayı 8 gün içinde reddedebilir, aksi halde iade faturası kesilir.");
                // The PUT carries an empty body. The local status changes only after this call
                // returns without an exception.
                NvJson(NvHttp("PUT", NvBase("earchive") + "/Invoices/" + e.Str("uuid") + "/Cancel", ""));
                // The cancel note records the user name and the local time as dd.MM.yyyy HH:mm.
                e.Set("status", "cancelled").Set("statusText", "İptal: " + uname + " · " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", U.Inv));
                Save();
                return "e-Arşiv fatura iptal edildi: " + e.Str("number") + ".";
            }
            if (op == "efatura/html")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var e = inv.Obj("edoc");
                if (e == null || e.Str("uuid").Length == 0) throw new UserError("Bu fatura gönderilmedi.");
                var rr = NvHttp("GET", NvDocPath(e) + e.Str("uuid") + "/html", null);
                if (rr.Status >= 400) NvJson(rr);
                string html = rr.Text;
                // yanıt çıplak HTML olabilir ya da JSON metni olarak gelebilir
                if (html.TrimStart().StartsWith("\"")) { try { html = Json.ToStr(Json.Parse(html)); } catch { } }
                return U.O("html", html, "number", e.Str("number"));
            }
            if (op == "efatura/email")
            {
                NvReady();
                var inv = NvFindInvoice(b);
                var e = inv.Obj("edoc");
                if (e == null || e.Str("uuid").Length == 0) throw new UserError("Bu fatura gönderilmedi.");
                var addr = b.Str("email").Trim();
                if (!Regex.IsMatch(addr, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new UserError("Geçerli bir e-posta adresi yazın.");
                // The mail endpoint follows the stored kind, just as NvDocPath does for the other
                // lookups.
                var ep = e.Str("kind") == "efatura" ? NvBase("einvoice") + "/Sale/Email/Send" : NvBase("earchive") + "/Invoices/Email/Send";
                NvJson(NvHttp("POST", ep, Json.Write(U.O("UUID", e.Str("uuid"), "emailAddresses", new JArr { addr }))));
                return "Fatura " + addr + " adresine gönderildi.";
            }
            // Reached only when op matches none of the branches above.
            throw new UserError("e-Belge işlemi geçersiz.");
        }
    }
}
