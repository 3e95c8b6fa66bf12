/*
 * Serves three back-office features from the shared App State. Entries from the field app pass
 * through InvokeF28Mobile into InvokeF28Sync and then InvokeF28Entry, which either posts directly
 * or goes through the delivery and sale handlers, and every outcome is logged. Supplier invoices
 * and ledger rows go through HandleF30Api into InvokeF30; each change adjusts product stock and
 * the supplierLedger array and then calls Save. The F32 settings give a folder where MirrorFile
 * keeps a hash-checked copy of one backup per day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        #region F28 saha satış / sipariş
        /// <summary>
        /// Applies one synced entry and returns its log row, building it from AddF28Log.
        /// </summary>
        private JObj InvokeF28Entry(JObj user, JObj e)
        {
            JObj root = InitializeF28();
            string id = e.Str("id");
            // Entry ids must be 8 to 64 letters, digits or hyphens, because the id is what makes a
            // resend recognisable.
            if (!U.Match(id, "\\A[A-Za-z0-9-]{8,64}\\z")) throw new UserError("Kayıt kimliği geçersiz.");
            // An id already logged with status "ok" returns that earlier row without posting
            // again, so a phone that resends after a lost reply does not double a sale or payment.
            // Failed attempts are not matched, so they can be retried.
            JObj done = root.ArrOrNew("log").Objs()
                .FirstOrDefault(x => U.Eq(x.Str("id"), id) && x.Str("status") == "ok");
            if (done != null) return done;

            // user2 is the name stamped on cash, audit, delivery and sale records, which keeps
            // field work apart from till staff.
            string type = e.Str("type"), user2 = "Saha · " + user.Str("name");
            JObj customer = null;
            // A customer id that is given must exist on the till. The till's customer name then
            // replaces any name the phone sent.
            if (U.B(e["customerId"])) { customer = FindCustomer(e.Str("customerId")); if (customer == null) throw new UserError("Müşteri kasada bulunamadı."); }
            if (customer != null) e.Set("customerName", customer.Str("name"));
            // syncNote is copied into order and sale notes. The phone's own note is cut to 160
            // characters.
            string syncNote = "Saha " + (type == "order" ? "siparişi" : "satışı") + " · " + user.Str("name") +
                (U.B(e["note"]) ? " · " + ReadRestaurantText(e["note"], 160, false) : "");

            switch (type)
            {
                case "collection":
                    if (customer == null) throw new UserError("Tahsilat için müşteri gerekli.");
                    // Accepts amounts from 0.01 to 100,000,000.
                    double amount = OperationNumber(e["amount"], 0.01, 100000000, "Tahsilat tutarı");
                    // The balance is clamped at zero: a balance of 50 and a payment of 80 give 0,
                    // and the extra 30 is not kept.
                    customer.Set("balance", F26Money(Math.Max(0, customer.Num("balance") - amount)));
                    // Anything other than "Kart" counts as cash. The normalised value is written
                    // back, so the log shows it.
                    string pay = e.Str("payment") == "Kart" ? "Kart" : "Nakit"; e.Set("payment", pay);
                    string warn = "";
                    // Only cash goes into the till cash book. If AddCashOperation throws, the
                    // balance change still stands and the warning is appended to the log message.
                    if (pay == "Nakit") { try { AddCashOperation("Gelir", amount, "Saha tahsilatı", customer.Str("name") + " · " + user.Str("name"), user2, id); } catch { warn = " (kasa vardiyası kapalı; kasaya işlenmedi)"; } }
                    AddOperationAudit("Saha tahsilatı", user2, U.O("customerId", customer["id"], "amount", amount));
                    Save(); var r1 = AddF28Log(user, e, "ok", "Tahsilat kaydedildi" + warn, "", amount); return r1;
                case "order":
                    // Orders go into the delivery queue, so restaurant mode refuses them.
                    if (U.Eq(Settings.Str("businessSector"), "restaurant")) throw new UserError("Saha siparişi Market ve Mağaza iş kolunda çalışır.");
                    // An unknown payment type falls back to cash here, whereas a sale rejects it.
                    string pay2 = e.Str("payment"); if (!U.In(pay2, "Nakit", "Kart", "Veresiye")) pay2 = "Nakit";
                    var rows = new JArr();
                    foreach (JObj item in (e.Arr("items") ?? new JArr()).Objs())
                        rows.Add(U.O("productId", item.Str("productId"), "qty", item["qty"]));
                    // The delivery address is the customer address, else the customer note, else a
                    // fixed text.
                    string addr = customer != null ? (U.B(customer["address"]) ? customer.Str("address") : (U.B(customer["note"]) ? customer.Str("note") : "Saha siparişi")) : "Saha siparişi";
                    // The price level is clamped to 1–3, so 5 becomes 3 and 0 becomes 1.
                    // "Veresiye" (credit) is sent to the delivery as cash, and the created order
                    // is flagged fieldCredit just below.
                    var dp = U.O("customerId", customer != null ? customer["id"] : "",
                        "customerName", customer != null ? customer["name"] : ReadRestaurantText(e["customerName"], 80, true),
                        "phone", customer != null && U.B(customer["phone"]) ? customer.Str("phone") : "-",
                        "address", addr, "note", syncNote, "payment", pay2 == "Veresiye" ? "Nakit" : pay2,
                        "priceLevel", Math.Min(3, Math.Max(1, U.I(e["priceLevel"]))), "items", rows);
                    // Creates the delivery with a cashier role under the field user's name.
                    JObj o = InvokeF26("delivery/save", dp, U.O("displayName", user2, "role", "Kasiyer")).Obj("result");
                    // Needs its own Save because the delivery record was already stored by
                    // InvokeF26.
                    if (pay2 == "Veresiye" && o != null) { o.Set("fieldCredit", true).Set("note", o.Str("note") + " · Veresiye (teslimde müşteri hesabına)"); Save(); }
                    var r2 = AddF28Log(user, e, "ok", "Sipariş paket servise düştü: " + o.Str("no"), o.Str("no"), o.Num("total")); return r2;
                case "sale":
                    string pay3 = e.Str("payment");
                    // A sale rejects unknown payment types, and credit sales need a customer whose
                    // account can carry them.
                    if (!U.In(pay3, "Nakit", "Kart", "Veresiye")) throw new UserError("Ödeme türü geçersiz.");
                    if (pay3 == "Veresiye" && customer == null) throw new UserError("Veresiye satış için müşteri gerekli.");
                    long level = Math.Min(3, Math.Max(1, U.I(e["priceLevel"])));
                    var saleItems = new JArr();
                    foreach (JObj item in (e.Arr("items") ?? new JArr()).Objs())
                    {
                        // Every product must exist. One missing product aborts the whole sale
                        // before anything is posted.
                        JObj p = FindProduct(item.Str("productId"));
                        if (p == null) throw new UserError("Satıştaki bir ürün kasada bulunamadı.");
                        // Quantities range from 0.001 to 100,000, and each line carries the
                        // clamped price level.
                        saleItems.Add(U.O("productId", p.Str("id"), "qty", OperationNumber(item["qty"], 0.001, 100000, "Miktar"), "priceLevel", level));
                    }
                    if (saleItems.Count == 0) throw new UserError("Satışta ürün yok.");
                    double discount = F26Number(e["discount"], 0, 100000000, "İndirim", 0);
                    // A positive discount is sent as a fixed amount. Zero is sent as percent mode
                    // with value 0. With payExact set and received at 0, no cash tendering is
                    // involved.
                    JObj sp = U.O("payment", pay3, "customerId", customer != null ? customer["id"] : "", "received", 0, "payExact", true,
                        "mixedCash", 0, "mixedCard", 0, "discountMode", discount > 0 ? "amount" : "percent", "discountValue", discount, "discountPercent", 0,
                        "note", syncNote, "print", false, "items", saleItems);
                    // Runs the same /api/sale handler as the till through an internal context.
                    // TerminalUser gives the receipt a "saha-" prefixed id and username, so it is
                    // attributed to the field user.
                    var c = Ctx.Internal("POST", "/api/sale", sp); c.F26Internal = true;
                    c.TerminalUser = U.O("id", "saha-" + user.Str("id"), "displayName", user2, "role", "Kasiyer", "username", "saha-" + user.Str("username"));
                    HandleApi(c, "/api/sale");
                    JObj payload = c.JsonValue as JObj;
                    // The handler's reply, left in c.JsonValue, decides the outcome. Its error
                    // text is passed through to the phone.
                    if (payload == null || !payload.Bool("ok")) throw new UserError(payload != null && U.B(payload["error"]) ? payload.Str("error") : "Satış kaydedilemedi.");
                    JObj s2 = payload.Obj("sale");
                    var r3 = AddF28Log(user, e, "ok", "Satış kaydedildi · Fiş " + s2.Str("receiptNo"), s2.Str("receiptNo"), s2.Num("total"));
                    // The log row is added before Save, so both are stored together.
                    Save(); return r3;
                default: throw new UserError("Kayıt türü geçersiz.");
            }
        }

        /// <summary>
        /// Processes a batch of synced entries. Only the first 300 are taken, and each is applied
        /// on its own, so one failure does not stop the rest. The reply is fresh F28Data plus one
        /// result per entry id.
        /// </summary>
        private JObj InvokeF28Sync(JObj user, JObj b)
        {
            if (U.Eq(Settings.Str("businessSector"), "restaurant")) throw new UserError("BelvaTor Saha Satış Market ve Mağaza iş kolunda çalışır.");
            var results = new JArr();
            foreach (JObj entry in (b.Arr("entries") ?? new JArr()).Objs().Take(300).ToList())
            {
                // Snapshot of JNode.Clock, compared after a failure to see whether the entry
                // changed anything before it threw.
                long clock = JNode.Clock;
                try { results.Add(U.O("id", entry.Str("id"), "ok", true, "row", InvokeF28Entry(user, entry))); }
                catch (Exception error)
                {
                    // A UserError shows its own text. Other exceptions prefer the inner message.
                    string message = error is UserError ? error.Message : (error.InnerException != null ? error.InnerException.Message : error.Message);
                    // If the state moved during the failed entry, State is reloaded from Store, so
                    // half-applied changes are dropped rather than saved along with the error log.
                    if (JNode.Clock != clock) { try { State = Store.Load(); } catch { } }
                    // Failing to log or save is swallowed, so the remaining entries still run.
                    try { AddF28Log(user, entry, "error", message, "", entry.Num("total")); Save(); } catch { }
                    results.Add(U.O("id", entry.Str("id"), "ok", false, "error", message));
                }
            }
            JObj data = F28Data(user); data.Set("results", results); return data;
        }

        /// <summary>
        /// Entry point for the phone. "data" returns only the data view, and "sync" applies
        /// entries. Any other op asks the user to update the app.
        /// </summary>
        public JObj InvokeF28Mobile(JObj user, string op, JObj b)
        {
            switch (op)
            {
                case "data":
                    if (U.Eq(Settings.Str("businessSector"), "restaurant")) throw new UserError("BelvaTor Saha Satış Market ve Mağaza iş kolunda çalışır.");
                    break;
                case "sync": return InvokeF28Sync(user, b);
                default: throw new UserError("İşlem desteklenmiyor. Uygulamayı güncelleyin.");
            }

            return F28Data(user);
        }

        /// <summary>
        /// Answers only /api/f28/state, returning at most the newest 2000 log rows. With 2500 rows,
        /// rows 500 to 2499 are sent.
        /// </summary>
        private bool HandleF28Api(Ctx c, string path, string method)
        {
            if (path != "/api/f28/state") return false;
            var rowsL = InitializeF28().ArrOrNew("log").ToList();
            if (rowsL.Count > 2000) rowsL = rowsL.GetRange(rowsL.Count - 2000, 2000);
            c.SendJson(U.O("ok", true, "log", new JArr(rowsL)));
            return true;
        }
        #endregion

        #region F30 toptancı / iade / borç
        /// <summary>
        /// Makes sure the invoice, ledger and supplier arrays exist before any F30 operation reads
        /// them. Invoices live under "f30", while supplierLedger and suppliers sit at the top level
        /// of State and are reached through Arr.
        /// </summary>
        private JObj InitializeF30()
        {
            InitializeOperationsState();
            JObj root = State.ObjOrNew("f30");
            if (!(root["invoices"] is JArr)) root.Set("invoices", new JArr());
            if (!(State["supplierLedger"] is JArr)) State.Set("supplierLedger", new JArr());
            if (!(State["suppliers"] is JArr)) State.Set("suppliers", new JArr());
            return root;
        }

        private JObj F30Supplier(string id) { return Arr("suppliers").Objs().FirstOrDefault(s => U.Eq(s.Str("id"), id)); }

        /// <summary>
        /// Accepts only strings of the form yyyy-MM-dd that are real calendar days, so a 30th of
        /// February is rejected. The trimmed string is returned as is, which keeps stored dates
        /// comparable with ordinal string comparison.
        /// </summary>
        private static string F30Date(object v)
        {
            string s = Json.ToStr(v).Trim();
            DateTime d;
            if (!U.Match(s, "^\\d{4}-\\d{2}-\\d{2}$") ||
                !DateTime.TryParseExact(s, "yyyy-MM-dd", U.Inv, System.Globalization.DateTimeStyles.None, out d)) throw new UserError("Fatura tarihi geçersiz.");
            return s;
        }

        // Fatura girer/çıkarır. Alış faturası stoğu artırır, iade faturası azaltır; silerken ters işlenir.
        private void AddF30Stock(JObj inv, int sign, string why)
        {
            bool ret = inv.Str("kind") == "iade";
            // dir is the stock direction. A return of 5 units applied with sign 1 gives dir -1 and
            // stock -5. Deleting it with sign -1 gives dir +1 and stock +5.
            int dir = (ret ? -1 : 1) * sign;
            foreach (JObj row in (inv.Arr("items") ?? new JArr()).Objs())
            {
                // Free-text lines without a product, and products removed since, get no stock
                // effect.
                if (!U.B(row["productId"])) continue;
                JObj p = FindProduct(row.Str("productId"));
                if (p == null) continue;
                double q = row.Num("qty") * dir;
                // Stock is rounded to 3 decimals. The movement is tied to the invoice id.
                p.Set("stock", Math.Round(p.Num("stock") + q, 3));
                AddStockMovement(p.Str("id"), q, ret ? "İade faturası" : "Alış faturası", why + " · " + inv.Str("supplierName") + " / " + inv.Str("invoiceNo"), inv.Str("id"));
            }
        }

        /// <summary>
        /// Keeps exactly one ledger row per invoice. Rows whose reference equals the invoice id are
        /// removed, then one row is added. Purchases are positive and returns negative, and the row
        /// is dated at noon of the invoice date.
        /// </summary>
        private void SetF30Ledger(JObj inv, string userName)
        {
            JArr led = Arr("supplierLedger");
            led.RemoveAll(x => x is JObj && U.Eq(((JObj)x).Str("reference"), inv.Str("id")));
            bool ret = inv.Str("kind") == "iade";
            double amount = F26Money(inv.Num("total"));
            if (ret) amount = -amount;
            led.Add(U.O("id", U.NewId(), "date", inv.Str("date") + "T12:00:00", "supplierId", inv.Str("supplierId"), "supplierName", inv.Str("supplierName"),
                "type", ret ? "İade faturası" : "Alış faturası", "amount", amount, "method", "Fatura", "note", "Fatura no: " + inv.Str("invoiceNo"), "userName", userName, "reference", inv.Str("id")));
        }

        /// <summary>
        /// Validates and prices the invoice, reverses the old stock effect when editing, applies
        /// the new one, optionally updates purchase prices, writes the ledger row, records an
        /// optional immediate payment, then saves.
        /// </summary>
        private JObj SaveF30Invoice(JObj b, string userName)
        {
            JObj root = InitializeF30();
            JObj sup = F30Supplier(b.Str("supplierId"));
            if (sup == null) throw new UserError("Toptancı seçin.");
            string no = ReadRestaurantText(b["invoiceNo"], 60, true);
            string date = F30Date(b["date"]);
            // Anything other than "iade" is a purchase ("alis").
            string kind = b.Str("kind") == "iade" ? "iade" : "alis";
            bool incl = b.Bool("vatIncluded");
            JArr itemsIn = b.Arr("items") ?? new JArr();
            if (itemsIn.Count == 0) throw new UserError("Faturaya en az bir ürün ekleyin.");
            // An invoice must have between 1 and 1000 lines.
            if (itemsIn.Count > 1000) throw new UserError("Bir faturada en fazla 1000 satır olabilir.");

            var rows = new JArr(); double subtotal = 0, vat = 0;
            foreach (JObj it in itemsIn.Objs())
            {
                string name = ReadRestaurantText(it["name"], 160, true);
                double qty = OperationNumber(it["qty"], 0.001, 1000000, "Miktar (" + name + ")");
                double price = OperationNumber(it["price"], 0, 100000000, "Birim fiyat (" + name + ")");
                // A blank VAT rate counts as 0. The allowed range is 0 to 100.
                double rate = OperationNumber(it["vat"] == null || it.Str("vat") == "" ? 0L : it["vat"], 0, 100, "KDV (" + name + ")");
                string productId = it.Str("productId"); JObj p = null;
                // productId is optional. A given id that is not found aborts the save.
                if (productId.Length > 0) { p = FindProduct(productId); if (p == null) throw new UserError("Ürün bulunamadı: " + name); }
                double line = qty * price, net, lineVat;
                // With VAT included, a line of 118 at 18% gives net 100 and VAT 18. Without VAT
                // included, a line of 100 at 18% gives net 100 and VAT 18.
                if (incl) { net = line / (1 + rate / 100.0); lineVat = line - net; }
                else { net = line; lineVat = line * rate / 100.0; }
                subtotal += net; vat += lineVat;
                rows.Add(U.O("productId", p != null ? p.Str("id") : "", "name", name, "barcode", p != null ? p.Str("barcode") : it.Str("barcode"),
                    "unit", p != null ? p.Str("unit") : ReadRestaurantText(it["unit"], 20, false), "qty", Math.Round(qty, 3), "price", Math.Round(price, 4), "vat", rate,
                    "net", F26Money(net), "vatAmount", F26Money(lineVat), "total", F26Money(net + lineVat)));
            }
            double discount = 0;
            if (b["discount"] != null && b.Str("discount") != "") discount = OperationNumber(b["discount"], 0, 100000000, "İskonto");
            // Total is subtotal plus VAT minus discount, rounded by F26Money. A discount larger
            // than the sum is rejected.
            double total = F26Money(subtotal + vat - discount);
            if (total < 0) throw new UserError("İskonto fatura toplamından büyük olamaz.");

            // Invoice numbers must be unique per supplier, compared without case. The invoice
            // being edited is excluded by its id.
            if (root.ArrOrNew("invoices").Objs().Any(x => U.Eq(x.Str("supplierId"), sup.Str("id")) && x.Str("invoiceNo").ToUpperInvariant() == no.ToUpperInvariant() && !U.Eq(x.Str("id"), b.Str("id"))))
                throw new UserError("Bu toptancıda " + no + " numaralı fatura zaten kayıtlı.");
            JObj editing = null;
            if (U.B(b["id"]))
            {
                editing = root.ArrOrNew("invoices").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), b.Str("id")));
                if (editing == null) throw new UserError("Fatura bulunamadı.");
            }
            // The old stock is reversed before the new stock is applied, so only the difference
            // remains: old qty 10 and new qty 12 give -10 then +12, a net +2.
            if (editing != null) AddF30Stock(editing, -1, "Fatura düzeltme (geri alma)");
            string dueDate = "";
            if (U.B(b["dueDate"]))
            {
                dueDate = F30Date(b["dueDate"]);
                // Ordinal comparison is enough because both values are yyyy-MM-dd strings.
                if (string.CompareOrdinal(dueDate, date) < 0) throw new UserError("Vade tarihi fatura tarihinden önce olamaz.");
            }
            // Editing keeps the id and createdAt, so existing stock movements and ledger
            // references still point at this invoice.
            JObj inv = U.O("id", editing != null ? editing.Str("id") : U.NewId(), "supplierId", sup.Str("id"), "supplierName", sup.Str("name"),
                "invoiceNo", no, "date", date, "dueDate", dueDate, "kind", kind, "vatIncluded", incl, "items", rows,
                "subtotal", F26Money(subtotal), "vatTotal", F26Money(vat), "discount", F26Money(discount), "total", total,
                "note", ReadRestaurantText(b["note"], 300, false), "createdAt", editing != null ? editing.Str("createdAt") : U.NowIso(), "updatedAt", U.NowIso(), "userName", userName);
            AddF30Stock(inv, 1, editing != null ? "Fatura düzeltme" : "Fatura girişi");
            // Purchase price is stored with VAT included. A price of 100 at 18%, entered without
            // VAT, becomes 118.
            if (kind == "alis" && b.Bool("updatePurchasePrice"))
                foreach (JObj r in rows.Objs())
                    if (U.B(r["productId"])) { JObj p = FindProduct(r.Str("productId")); if (p != null) { double cost = incl ? r.Num("price") : r.Num("price") * (1 + r.Num("vat") / 100.0); p.Set("purchasePrice", Math.Round(cost, 2)); } }
            JArr list = root.ArrOrNew("invoices");
            // The edited invoice is replaced at the same position, keeping list order.
            if (editing != null) { int ix = list.ToList().IndexOf(editing); list.RemoveAt(ix); list.Insert(ix, inv); }
            else list.Add(inv);
            SetF30Ledger(inv, userName);
            string payNow = b.Str("payNow"), warning = "";
            // An immediate payment is only offered for new purchase invoices. It is dated one
            // second after the invoice row, and its "pay:" reference keeps it out of the
            // reference-based removals in SetF30Ledger and RemoveF30Invoice.
            if (editing == null && kind == "alis" && U.In(payNow, "Nakit", "Banka"))
            {
                var pay = U.O("id", U.NewId(), "date", date + "T12:00:01", "supplierId", sup.Str("id"), "supplierName", sup.Str("name"),
                    "type", "Ödeme", "amount", -total, "method", payNow, "note", "Fatura " + no + " ödemesi", "userName", userName, "reference", "pay:" + inv.Str("id"));
                // The cash book entry is keyed by the payment row id. If it throws, the payment is
                // still recorded and a warning is returned.
                if (payNow == "Nakit") { try { AddCashOperation("Gider", total, "Toptancı ödemesi", sup.Str("name") + " · " + no, userName, pay.Str("id")); } catch { warning = "Kasa vardiyası açık olmadığı için ödeme kasaya işlenmedi."; } }
                Arr("supplierLedger").Add(pay);
            }
            AddOperationAudit(editing != null ? "Toptancı faturası düzeltildi" : "Toptancı faturası", userName, U.O("supplier", sup.Str("name"), "invoiceNo", no, "total", total));
            Save();
            return U.O("invoice", inv, "warning", warning);
        }

        /// <summary>
        /// Reverses the stock, drops the invoice and drops ledger rows whose reference equals the
        /// invoice id. A payment row made at save time carries "pay:" plus the id, so it is not
        /// matched.
        /// </summary>
        private void RemoveF30Invoice(JObj b, string userName)
        {
            JObj root = InitializeF30();
            JObj inv = root.ArrOrNew("invoices").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), b.Str("id")));
            if (inv == null) throw new UserError("Fatura bulunamadı.");
            AddF30Stock(inv, -1, "Fatura silindi");
            root.ArrOrNew("invoices").RemoveAll(x => x is JObj && U.Eq(((JObj)x).Str("id"), inv.Str("id")));
            Arr("supplierLedger").RemoveAll(x => x is JObj && U.Eq(((JObj)x).Str("reference"), inv.Str("id")));
            AddOperationAudit("Toptancı faturası silindi", userName, U.O("supplier", inv.Str("supplierName"), "invoiceNo", inv.Str("invoiceNo"), "total", inv.Num("total")));
            Save();
        }

        /// <summary>
        /// Records a manual supplier ledger row such as a payment, carry-over or correction. The
        /// amount is signed by type, and cash payments or receipts also go into the cash book.
        /// </summary>
        private JObj SaveF30Entry(JObj b, string userName)
        {
            InitializeF30();
            JObj sup = F30Supplier(b.Str("supplierId"));
            if (sup == null) throw new UserError("Toptancı seçin.");
            // Sign per type, using the same convention as invoice rows: purchase-like amounts are
            // positive and payment-like amounts negative.
            var types = new Dictionary<string, int>() { { "Ödeme", -1 }, { "Alacak tahsilatı", 1 }, { "Devir borcu", 1 }, { "Devir alacağı", -1 }, { "Borç düzeltme", 1 }, { "Alacak düzeltme", -1 } };
            string type = b.Str("type");
            if (!types.ContainsKey(type)) throw new UserError("İşlem türü geçersiz.");
            double amount = F26Money(OperationNumber(b["amount"], 0.01, 100000000, "Tutar"));
            string method = b.Str("method");
            if (!U.In(method, "Nakit", "Banka", "Kart", "Çek / senet", "Devir", "Diğer")) throw new UserError("Ödeme yöntemi geçersiz.");
            // A chosen date gets the current clock time. Without a date, the current timestamp is
            // used.
            string date = U.B(b["date"]) ? (F30Date(b["date"]) + "T" + DateTime.Now.ToString("HH:mm:ss", U.Inv)) : U.NowIso();
            string note = ReadRestaurantText(b["note"], 200, false);
            // Correction types ("düzeltme") require a note.
            if (type.IndexOf("düzeltme", StringComparison.OrdinalIgnoreCase) >= 0 && note.Length == 0) throw new UserError("Düzeltme için açıklama yazın.");
            JObj e = U.O("id", U.NewId(), "date", date, "supplierId", sup.Str("id"), "supplierName", sup.Str("name"), "type", type, "amount", amount * types[type],
                "method", method, "note", note, "userName", userName, "reference", "f30:" + U.NewId());
            string warning = "";
            if (method == "Nakit" && (type == "Ödeme" || type == "Alacak tahsilatı"))
            {
                try { AddCashOperation(type == "Ödeme" ? "Gider" : "Gelir", amount, type == "Ödeme" ? "Toptancı ödemesi" : "Toptancıdan tahsilat", sup.Str("name"), userName, e.Str("id")); }
                catch { warning = "Kasa vardiyası açık olmadığı için kasaya işlenmedi."; }
            }
            Arr("supplierLedger").Add(e);
            AddOperationAudit("Toptancı " + type, userName, U.O("supplier", sup.Str("name"), "amount", amount));
            Save();
            return U.O("entry", e, "warning", warning);
        }

        private void RemoveF30Entry(JObj b, string userName)
        {
            InitializeF30();
            JObj e = Arr("supplierLedger").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), b.Str("id")));
            if (e == null) throw new UserError("Kayıt bulunamadı.");
            // Invoice-made rows have method "Fatura" and may only change through their invoice,
            // which keeps ledger and invoice in step.
            if (e.Str("method") == "Fatura") throw new UserError("Fatura kaydı buradan silinmez; faturayı Faturalar bölümünden düzeltin veya silin.");
            Arr("supplierLedger").RemoveAll(x => x is JObj && U.Eq(((JObj)x).Str("id"), e.Str("id")));
            AddOperationAudit("Toptancı hesap kaydı silindi", userName, U.O("supplier", e.Str("supplierName"), "type", e.Str("type"), "amount", e.Num("amount")));
            Save();
        }

        /// <summary>
        /// The full F30 view returned after every operation, so the client replaces its copy at
        /// once.
        /// </summary>
        private JObj F30Public() { JObj root = InitializeF30(); return U.O("invoices", root.ArrOrNew("invoices"), "ledger", Arr("supplierLedger"), "suppliers", Arr("suppliers")); }

        private JObj InvokeF30(string op, JObj b, JObj user)
        {
            // Without a session user, records are attributed to "Yönetici".
            string by = user != null ? user.Str("displayName") : "Yönetici";
            object result = null;
            switch (op)
            {
                case "state": break;
                case "invoice/save": result = SaveF30Invoice(b, by); break;
                case "invoice/delete": RemoveF30Invoice(b, by); break;
                case "entry/save": result = SaveF30Entry(b, by); break;
                case "entry/delete": RemoveF30Entry(b, by); break;
                case "supplier/save":
                    {
                        InitializeF30();
                        string name = ReadRestaurantText(b["name"], 120, true);
                        JObj s = null;
                        if (U.B(b["id"])) { s = F30Supplier(b.Str("id")); if (s == null) throw new UserError("Toptancı bulunamadı."); }
                        // Only a new supplier is checked for a duplicate name.
                        if (s == null && Arr("suppliers").Objs().Any(x => U.Eq(x.Str("name"), name))) throw new UserError("Bu adla bir toptancı zaten var.");
                        if (s == null) { s = U.O("id", U.NewId(), "name", "", "phone", "", "note", ""); Arr("suppliers").Add(s); }
                        // Phone is cut to 40 characters and the note to 300. The business fields
                        // below are cut to 200.
                        s.Set("name", name).Set("phone", ReadRestaurantText(b["phone"], 40, false)).Set("note", ReadRestaurantText(b["note"], 300, false));
                        // Toptancı iş bilgisi (vergi dairesi / vergi kimlik no ve adres).
                        foreach (string key in new[] { "taxOffice", "taxNumber", "address" }) s.Set(key, ReadRestaurantText(b[key], 200, false));
                        Save(); result = s;
                        break;
                    }
                default: throw new UserError("İşlem bulunamadı.");
            }
            return U.O("ok", true, "result", result, "f30", F30Public());
        }

        private bool HandleF30Api(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/f30/", StringComparison.Ordinal)) return false;
            // Capture terminals may not use supplier operations unless the call is internal.
            if (c.TerminalCapture && !c.F26Internal) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
            JObj user = SessionUser(c);
            // GET requests get an empty body, so only "state" is useful without POST.
            JObj b = method == "POST" ? (c.ObjOrNull() ?? new JObj()) : new JObj();
            // Substring(9) strips "/api/f30/", leaving ops such as "invoice/save".
            c.SendJson(InvokeF30(path.Substring(9), b, user));
            return true;
        }
        #endregion

        #region F32 otomatik yedek hafızası / ikinci konum
        /// <summary>
        /// Lazily creates the F32 settings in State and fills any missing key with an empty string,
        /// so callers can read every field without null checks.
        /// </summary>
        private JObj F32 { get { JObj f = State.Obj("f32"); if (f == null) State.Set("f32", f = U.O("mirrorPath", "", "lastMirror", "", "lastError", "")); foreach (string k in new[] { "mirrorPath", "lastMirror", "lastError" }) if (!f.Has(k)) f.Set(k, ""); return f; } }

        /// <summary>
        /// Hash of the file contents as a dash-separated hex string, used only to compare two
        /// files.
        /// </summary>
        private static string FileSha(string path) { using (var h = SHA256.Create()) using (var s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)); }

        /// <summary>
        /// Copies one backup into dir and returns the target path, or null with error set. The
        /// method never throws.
        /// </summary>
        public static string MirrorFile(string source, string dir, out string error)
        {
            error = "";
            try
            {
                Directory.CreateDirectory(dir);
                // One name per day, so a second copy on the same day overwrites the first.
                string target = Path.Combine(dir, "BelvaTor_Yedek_" + DateTime.Now.ToString("yyyyMMdd", U.Inv) + ".json");
                string tmp = target + ".tmp";
                File.Copy(source, tmp, true);
                // The copy goes to a .tmp file and is hash-checked, so a bad copy never replaces a
                // good target.
                if (FileSha(source) != FileSha(tmp)) { try { File.Delete(tmp); } catch { } throw new IOException("Kopya doğrulanamadı."); }
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
                // Keeps the KeepDaily newest backup files by write time and deletes the rest. A
                // file that cannot be deleted is skipped.
                foreach (var old in new DirectoryInfo(dir).GetFiles("BelvaTor_Yedek_*.json").OrderByDescending(x => x.LastWriteTime).ToList().Skip(KeepDaily))
                    try { old.Delete(); } catch { }
                return target;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Copies the day's backup to the second location. Returns null when no folder is set, or
        /// when today's copy exists and force is false.
        /// </summary>
        public string InvokeF32Mirror(string source, bool force)
        {
            JObj f = F32; string dir = f.Str("mirrorPath");
            if (dir.Length == 0) return null;
            string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
            // lastMirror is compared by prefix with today's yyyy-MM-dd.
            if (!force && f.Str("lastMirror").StartsWith(today, StringComparison.Ordinal)) return null;
            // If no source file is given, the state is saved and a full JSON file for today is
            // written into BkDaily, then copied.
            if (source == null || !File.Exists(source)) { source = Path.Combine(BkDaily, "belvator_" + DateTime.Now.ToString("yyyyMMdd", U.Inv) + ".json"); Save(); WriteFullJson(source, false); }
            string error;
            string target = MirrorFile(source, dir, out error);
            if (target != null) { f.Set("lastMirror", U.NowIso()).Set("lastError", ""); return target; }
            // The error is kept with its time in lastError. Only forced runs throw; scheduled runs
            // return null.
            f.Set("lastError", DateTime.Now.ToString("dd.MM.yyyy HH:mm", U.Inv) + " · " + error);
            if (force) throw new UserError("İkinci yedek konumuna yazılamadı: " + error);
            return null;
        }
        #endregion
    }
}
