/*
 * Turns quote and order documents into new orders, waybills or sales/purchase invoices, and
 * changes product stock. It also builds read-only reports from the shared State and from the
 * objects returned by Acc69 and InitializeF26. Conversion works on the live objects: it appends
 * the new document to the "docs" array and rewrites the status of the source and linked documents.
 * The ledger gathers entries from several stores for one party, sorts them and keeps a running
 * balance. Profit/loss and cash flow sum the same stores over an inclusive date range, while aging
 * and the calendar measure against the current clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine {
    public sealed partial class App : System.IDisposable {
        // Faturaya / siparişe dönüştür: teklifin (JSON kopyası) gerekli alanları uyarlanır, orijinaldeki "kaynağı" alanı bağlanır.
        JObj AccConvertDoc(JObj a, JObj b, string uname) {
            JObj d = a.Arr("docs").FindByIdCi(b.Str("id")) ?? throw new UserError("Belge bulunamadı.");
            string to = b.Str("to");
            // Invoiced, cancelled and rejected documents are final, so every conversion path is
            // blocked for them before any state changes.
            if (U.In(d.Str("status"), "Faturalandı", "İptal", "Reddedildi")) {
                throw new UserError($"Bu belge dönüştürülemez ({d.Str("status")}).");
            }
            if (to == "order" || to == "waybill") {
                // Allowed moves: a quote can become an order or a waybill, and an order can become
                // a waybill. A waybill is never converted this way, and an order cannot become
                // another order.
                if (d.Str("kind") == "waybill" || (to == "order" && d.Str("kind") != "quote")) {
                    throw new UserError("Bu dönüşüm yapılamaz.");
                }
                // The document is copied by writing it to JSON and parsing it back, so setting
                // fields on the copy leaves the source document unchanged.
                var o = (JObj)Json.Parse(Json.Write(d));
                // The source id and number are removed so the copy does not carry them into
                // AccBuildDoc. The "sourceId" link is what the invoice path later uses to find
                // related documents.
                o.Set("kind", to).Set("sourceId", d.Str("id")); o.Remove("id"); o.Remove("no");
                JObj so = AccBuildDoc(a, o, null, uname);
                // Stock is lowered (sign -1) only for a waybill when the request asks for it. The
                // "stockApplied" flag marks this so a later invoice from the same chain does not
                // lower stock a second time.
                if (to == "waybill" && b.Bool("stock")) { AccApplyDocStock(so, -1, $"İrsaliye {so.Str("no")}"); so.Set("stockApplied", true); }
                a.Arr("docs").Add(so);
                // Source status after conversion: a quote becomes "Siparişe dönüştü" and an order
                // becomes "Teslim edildi". Any other kind keeps its status.
                d.Set("status", d.Str("kind") == "quote" ? "Siparişe dönüştü" : (d.Str("kind") == "order" ? "Teslim edildi" : d.Str("status")));
                // This runs after the general update, so a quote turned directly into a waybill
                // ends as "Onaylandı" and not "Siparişe dönüştü".
                if (to == "waybill" && d.Str("kind") == "quote") d.Set("status", "Onaylandı");
                return so;
            } else if (to == "invoice") {
                JObj s = InitializeF26();
                // A missing or non-positive exchange rate falls back to 1, so document amounts are
                // then used as they are.
                double rate = d.Num("rate") > 0 ? d.Num("rate") : 1;
                // Stock was already moved if this document applied it or if any waybill sourced
                // from it did. In that case the invoice is told not to move stock again.
                bool sr = d.Bool("stockApplied") || a.Arr("docs").Objs().Any(x => x.Str("kind") == "waybill" && U.Eq(x.Str("sourceId"), d.Str("id")) && x.Bool("stockApplied"));
                var lines = new JArr();
                foreach (JObj l in d.Arr("lines").Objs()) {
                    // The unit price is taken back from the line net and scaled by the rate. For
                    // example, net 200 for qty 4 at rate 30 gives 200/4*30 = 1500. Lines with zero
                    // or negative qty get price 0, which avoids a division by zero.
                    double pl = l.Num("qty") > 0 ? l.Num("net") / l.Num("qty") * rate : 0;
                    lines.Add(U.O(new object[] { "desc", l.Str("desc"), "qty", l.Num("qty"), "unit", l.Str("unit"), "price", Math.Round(pl, 4), "vat", l.Num("vat"), "productId", l.Str("productId") }));
                }
                // A supplier document becomes a purchase invoice and anything else becomes a sales
                // invoice. The note adds the currency and rate for non-TRY documents, and Trim
                // drops the leading or trailing separators left when parts are empty.
                JObj io = U.O(new object[] {
                    "type", d.Str("partyType") == "supplier" ? "purchase" : "sales", "date", AccToday(), "dueDate", F26Date(b["dueDate"], "Vade tarihi", false),
                    "partyType", d.Str("partyType"), "partyId", d.Str("partyId"), "partyName", d.Str("partyName"), "partyTax", d.Str("partyTax"), "partyAddress", d.Str("partyAddress"),
                    "lines", lines, "note", $"{d.Str("note")}{(d.Str("currency") != "TRY" ? $" · {d.Str("currency")} kuru {rate.ToString("0.####", U.Inv)}" : "")} · Kaynak {d.Str("no")}".Trim(' ', '·'),
                    "post", b.Bool("post"), "stock", b.Bool("stock") && !sr });
                // The invoice is saved first, so its id and number exist before they are written
                // back onto the source documents.
                JObj inv = SaveF26Invoice(s, io, uname);
                d.Set("status", "Faturalandı").Set("invoiceId", inv.Str("id")).Set("invoiceNo", inv.Str("no"));
                // Marks as invoiced both the document this one was made from and every document
                // made from it, for example the quote behind an order and the order's waybill.
                // Cancelled or rejected ones keep their status.
                foreach (JObj x in a.Arr("docs").Objs()) {
                    if (U.Eq(x.Str("id"), d.Str("sourceId")) || U.Eq(x.Str("sourceId"), d.Str("id"))) {
                        if (!U.In(x.Str("status"), "İptal", "Reddedildi")) {
                            x.Set("status", "Faturalandı").Set("invoiceId", inv.Str("id")).Set("invoiceNo", inv.Str("no"));
                        }
                    }
                }
                return inv;
            }
            // Any "to" value other than order, waybill or invoice ends here without changing
            // state.
            throw new UserError("Dönüşüm türü geçersiz.");
        }
        /// <summary>
        /// Changes stock by sign*qty for every line whose product can be found, and records a
        /// movement for each change. A positive sign reverses an earlier waybill deduction. Lines
        /// without a product id, or with an unknown product, are skipped.
        /// </summary>
        void AccApplyDocStock(JObj d, int sign, string note) {
            foreach (JObj l in d.Arr("lines").Objs()) {
                if (U.B(l["productId"])) {
                    JObj prod = FindProduct(l.Str("productId"));
                    if (prod != null) {
                        double delta = sign * l.Num("qty");
                        // Stock is rounded to three decimals so repeated fractional quantities do
                        // not build up floating-point noise.
                        prod.Set("stock", Math.Round(prod.Num("stock") + delta, 3));
                        AddStockMovement(prod.Str("id"), delta, delta < 0 ? "İrsaliye" : "İrsaliye iptali", note, State["sequence"]);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a party statement (customer, supplier or employee). It collects debit/credit rows
        /// from every relevant store and derives an opening carry-over from the party's stored
        /// balance. It returns the rows inside the inclusive from–to window with running balances.
        /// Empty from or to means no bound on that side.
        /// </summary>
        JObj AccLedger(string pt, string pid, string from, string to) {
            JObj m = Acc69();
            JObj s = InitializeF26();
            InitializeOperationsState();
            var rows = new List<AccRow>();
            JObj p;
            double snapshot;
            // Each row keeps the raw timestamp as its sort key, so entries on the same day follow
            // their recorded time.
            void Add(object recordedAt, string type, string desc, string doc, double debit, double credit) {
                string key = Json.ToStr(recordedAt);
                rows.Add(new AccRow { Date = AccDay(key), Key = key, Type = type, Desc = desc, Doc = doc, Debit = AccR(debit), Credit = AccR(credit) });
            }
            // Refines the sort key of the row just added. If its key is only a date and the
            // record's creation timestamp falls on that same day, the timestamp is used. Otherwise
            // the row is pushed to the end of its day with "T23:59:59", so date-only rows sort
            // after timed rows of that day.
            void Created(JObj recordedFrom, string created) {
                AccRow cur = rows[rows.Count - 1];
                string meta = Json.ToStr(recordedFrom[created]);
                if (cur.Key.Length <= 10 && meta.Length > 10 && meta.StartsWith(cur.Date, StringComparison.Ordinal)) cur.Key = meta;
                else if (cur.Key.Length <= 10) cur.Key = cur.Date + "T23:59:59";
            }
            if (pt == "customer") {
                p = FindCustomer(pid) ?? throw new UserError("Müşteri bulunamadı.");
                // The customer's stored balance is the reference. Sales and invoices are debit;
                // payments and collections are credit.
                snapshot = p.Num("balance");
                foreach (JObj sale in Arr("sales").Objs()) {
                    if (sale.Str("payment") == "Veresiye" && U.Eq(sale.Str("customerId"), pid) && !sale.Bool("cancelled")) {
                        Add(sale["date"], "Satış", "Veresiye satış" + (sale.Str("restaurantOrderId").Length > 0 ? " (adisyon)" : ""), sale.Str("receiptNo"), sale.Num("total"), 0);
                    }
                }
                foreach (JObj c in Arr("customerPayments").Objs()) {
                    if (U.Eq(c.Str("customerId"), pid)) {
                        Add(c["date"], "Tahsilat", $"Tahsilat · {c.Str("method")}", "", 0, c.Num("amount"));
                    }
                }
                // Field collections come from the f28 log when it exists. Only "collection"
                // entries with status "ok" for this customer count, dated by createdAt with date
                // as the fallback.
                var f28 = State.Obj("f28");
                if (f28 != null && f28.Arr("log") != null) foreach (JObj z in f28.Arr("log").Objs()) {
                    if (z.Str("type") == "collection" && z.Str("status") == "ok" && U.Eq(z.Str("customerId"), pid)) {
                        Add(z["createdAt"] ?? z["date"], "Tahsilat", "Saha tahsilatı", "", 0, z.Num("amount"));
                    }
                }
                // Only posted invoices reach the statement. Their own recorded payments are listed
                // as separate credit rows carrying the invoice number.
                foreach (JObj inv in s.ArrOrNew("invoices").Objs()) {
                    if (inv.Bool("posted") && inv.Str("partyType") == "customer" && U.Eq(inv.Str("partyId"), pid)) {
                        Add(inv["date"], "Fatura", inv.Str("type") == "sales" ? "Satış faturası" : "Alış faturası", inv.Str("no"), inv.Num("total"), 0);
                        Created(inv, "createdAt");
                        foreach (JObj pay in (inv.Arr("payments") ?? new JArr()).Objs()) {
                            Add(pay["date"], "Tahsilat", $"Fatura tahsilatı · {pay.Str("method")}", inv.Str("no"), 0, pay.Num("amount"));
                        }
                    }
                }
                // For customers, "odeme" moves (payments or refunds made to the customer) are
                // debit. "dekont" moves take their side from direction: "borc" is debit and
                // "alacak" is credit.
                foreach (JObj mo in m.Arr("moves").Objs()) {
                    if (mo.Str("partyType") == "customer" && U.Eq(mo.Str("partyId"), pid)) {
                        if (mo.Str("type") == "odeme") {
                            Add(mo["date"], "Ödeme", $"Ödeme / iade · {mo.Str("accountName")}" + (mo.Str("note").Length > 0 ? $" · {mo.Str("note")}" : ""), mo.Str("docNo"), mo.Num("amount"), 0);
                        }
                        if (mo.Str("type") == "odeme") Created(mo, "createdAt");
                        else if (mo.Str("type") == "dekont") {
                            Add(mo["date"], "Dekont", AccMoveTitle(mo) + " · " + mo.Str("note"), mo.Str("docNo"), mo.Str("direction") == "borc" ? mo.Num("amount") : 0, mo.Str("direction") == "alacak" ? mo.Num("amount") : 0);
                            Created(mo, "createdAt");
                        }
                    }
                }
            } else if (pt == "supplier") {
                p = Arr("suppliers").FindByIdCi(pid) ?? throw new UserError("Tedarikçi bulunamadı.");
                foreach (JObj e in Arr("supplierLedger").Objs()) {
                    if (U.Eq(e.Str("supplierId"), pid)) {
                        double v = e.Num("amount");
                        // Supplier ledger signs are flipped into columns: a negative amount is
                        // shown as debit and a positive amount as credit, both as positive
                        // numbers.
                        Add(e["date"], e.Str("type"), e.Str("type") + (e.Str("method").Length > 0 && e.Str("method") != "Devir" ? $" · {e.Str("method")}" : "") + (e.Str("note").Length > 0 ? $" · {e.Str("note")}" : ""), "", v < 0 ? -v : 0, v > 0 ? v : 0);
                    }
                }
                // The balance helpers are negated so the supplier and employee snapshots use the
                // same debit-minus-credit sign as the rows.
                snapshot = -AccSupplierBalance(pid);
            } else if (pt == "employee") {
                p = m.Arr("employees").FindByIdCi(pid) ?? throw new UserError("Personel bulunamadı.");
                // Salary accruals are credited to the employee, while salary and advance payments
                // are debited.
                foreach (JObj a in m.Arr("accruals").Objs()) {
                    if (U.Eq(a.Str("employeeId"), pid)) {
                        Add(a["date"], "Tahakkuk", $"Maaş tahakkuku {a.Str("month")}", "", 0, a.Num("amount"));
                        Created(a, "createdAt");
                    }
                }
                foreach (JObj mo in m.Arr("moves").Objs()) {
                    if (mo.Str("partyType") == "employee" && U.Eq(mo.Str("partyId"), pid)) {
                        if (mo.Str("type") == "maas" || mo.Str("type") == "avans") {
                            Add(mo["date"], mo.Str("type") == "maas" ? "Maaş" : "Avans", AccMoveTitle(mo) + $" · {mo.Str("accountName")}" + (mo.Str("note").Length > 0 ? $" · {mo.Str("note")}" : ""), mo.Str("docNo"), mo.Num("amount"), 0);
                            Created(mo, "createdAt");
                        } else if (mo.Str("type") == "dekont") {
                            Add(mo["date"], "Dekont", AccMoveTitle(mo) + " · " + mo.Str("note"), mo.Str("docNo"), mo.Str("direction") == "borc" ? mo.Num("amount") : 0, mo.Str("direction") == "alacak" ? mo.Num("amount") : 0);
                            Created(mo, "createdAt");
                        }
                    }
                }
                snapshot = -AccEmployeeBalance(m, pid);
            } else {
                throw new UserError("Cari türü geçersiz.");
            }
            // Ordinal order by day, then by key, so ties on a day follow the refined timestamps
            // from Created.
            rows = rows.OrderBy(r => r.Date, StringComparer.Ordinal).ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
            double movementDebit = AccR(rows.Sum(r => r.Debit - r.Credit));
            double opening = AccR(snapshot - movementDebit);
            // Whatever the listed movements do not explain is put into a carry-over row at the
            // top, dated like the first row or today. For example, a balance of 500 with net
            // movements of 300 gives a 200 debit "Devir" row. Differences under 0.01 are ignored.
            if (Math.Abs(opening) >= 0.01) rows.Insert(0, new AccRow { Date = rows.Count > 0 ? rows[0].Date : AccToday(), Key = "", Type = "Devir", Desc = "Devir / açılış bakiyesi", Doc = "", Debit = opening > 0 ? opening : 0, Credit = opening < 0 ? -opening : 0 });
            double openingBal = 0, runDebit = 0, periodDebit = 0, periodCredit = 0;
            JArr outRows = new JArr();
            // The running balance goes through every row, including those outside the window. Rows
            // before "from" only move openingBal, and rows after "to" are hidden but still
            // counted.
            foreach (AccRow r in rows) {
                runDebit = AccR(runDebit + r.Debit - r.Credit);
                if (from.Length > 0 && string.CompareOrdinal(r.Date, from) < 0) { openingBal = runDebit; continue; }
                if (to.Length > 0 && string.CompareOrdinal(r.Date, to) > 0) continue;
                periodDebit += r.Debit; periodCredit += r.Credit;
                outRows.Add(U.O(new object[] { "date", r.Date, "type", r.Type, "desc", r.Desc, "doc", r.Doc, "debit", r.Debit, "credit", r.Credit, "balance", runDebit }));
            }
            // Closing is opening plus in-window debit minus credit. It equals the running balance
            // of the last listed row when rows exist.
            double closing = AccR(openingBal + periodDebit - periodCredit);
            return U.O(new object[] { "party", U.O(new object[] { "type", pt, "id", p.Str("id"), "name", p.Str("name"), "phone", p.Str("phone"), "address", p.Str("address"), "taxNumber", p.Str("taxNumber"), "taxOffice", p.Str("taxOffice"), "limit", p.Num("limit") }),
                "from", from, "to", to, "opening", AccR(openingBal), "rows", outRows, "debit", AccR(periodDebit), "credit", AccR(periodCredit), "closing", closing });
        }
        /// <summary>
        /// Factor that spreads any difference between a sale's total and the sum of its item
        /// totals, such as a discount, across the items. Items summing to 120 on a sale of 108 give
        /// 0.9. A sale with no items, or a non-positive sum, gives 1.
        /// </summary>
        double AccSaleNetRatio(JObj s) {
            double g = 0;
            foreach (JObj it in (s.Arr("items") ?? new JArr()).Objs()) g += it.Num("total");
            return g > 0 ? s.Num("total") / g : 1;
        }
        /// <summary>
        /// Cash-drawer expenses are "Gider" entries whose category is neither supplier payment nor
        /// invoice payment, so those two payment categories are never counted as expenses here.
        /// </summary>
        static bool AccIsExpenseCashEntry(JObj e) { return e.Str("type") == "Gider" && !U.In(e.Str("category"), "Tedarikçi ödemesi", "Fatura ödemesi"); }
        /// <summary>
        /// Profit and loss over an inclusive date range. Revenue is sales net of VAT plus
        /// sales-invoice net. Gross profit subtracts item cost. Net profit adds other income and
        /// subtracts expenses and salary accruals.
        /// </summary>
        JObj AccProfitLoss(string from, string to) {
            JObj m = Acc69();
            JObj s = InitializeF26();
            InitializeOperationsState();
            // Date filter compares strings ordinally. An empty bound is open, and both ends are
            // inclusive.
            Func<string, bool> inR = (d) => (from.Length == 0 || string.CompareOrdinal(d, from) >= 0) && (to.Length == 0 || string.CompareOrdinal(d, to) <= 0);
            double gross = 0, net = 0, vat = 0, cost = 0, r3 = 0, oi = 0, sal = 0;
            int n = 0;
            var exp = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Expense categories are merged without regard to case. A blank category is filed
            // under "Diğer".
            Action<string, double> addExp = (k, v) => { if (k.Length == 0) k = "Diğer"; exp.TryGetValue(k, out double x); exp[k] = x + v; };
            foreach (JObj sa in Arr("sales").Objs()) {
                if (sa.Bool("cancelled") || !inR(AccDay(sa["date"]))) continue;
                double ratio = AccSaleNetRatio(sa);
                n++;
                gross += sa.Num("total");
                foreach (JObj it in (sa.Arr("items") ?? new JArr()).Objs()) {
                    // Each item total is scaled by the sale ratio, then VAT is taken out at its
                    // rate. For example, 60 * 0.9 = 54 at 20% VAT gives net 45 and VAT 9. Cost
                    // uses qty*cost and is not scaled.
                    double tot = it.Num("total") * ratio;
                    double vr = it.Num("vat");
                    double nn = vr > 0 ? tot / (1 + vr / 100.0) : tot;
                    net += nn; vat += tot - nn; cost += it.Num("qty") * it.Num("cost");
                }
            }
            foreach (JObj inv in s.ArrOrNew("invoices").Objs()) {
                if (inv.Str("type") == "sales" && inR(AccDay(inv["date"]))) oi += inv.Num("net");
            }
            foreach (JObj e in m.Arr("moves").Objs()) {
                if (!inR(AccDay(e["date"]))) continue;
                if (e.Str("type") == "masraf") addExp(e.Str("category"), e.Num("amount"));
                else if (e.Str("type") == "gelir") r3 += e.Num("amount");
            }
            foreach (JObj e in Arr("cashEntries").Objs()) {
                if (AccIsExpenseCashEntry(e) && inR(AccDay(e["date"]))) addExp(e.Str("category").Length > 0 ? e.Str("category") : "Kasa gideri", e.Num("amount"));
            }
            foreach (JObj e in m.Arr("accruals").Objs()) if (inR(AccDay(e["date"]))) sal += e.Num("amount");
            double expenses = exp.Values.Sum();
            // Margins are rounded to one decimal percent and reported as 0 when revenue is not
            // positive, which avoids dividing by zero.
            double revenue = net + oi, gp = revenue - cost;
            double result = gp + r3 - expenses - sal;
            // The expense breakdown is sorted from largest to smallest amount.
            var list = new JArr(exp.OrderByDescending(x => x.Value).Select(x => (object)U.O(new object[] { "category", x.Key, "amount", AccR(x.Value) })));
            return U.O(new object[] { "from", from, "to", to, "salesCount", (long)n, "salesGross", AccR(gross), "salesNet", AccR(net), "salesVat", AccR(vat), "invoiceNet", AccR(oi), "revenue", AccR(revenue), "cogs", AccR(cost), "grossProfit", AccR(gp), "grossMargin", revenue > 0 ? Math.Round(gp / revenue * 100, 1) : 0, "otherIncome", AccR(r3), "expenses", AccR(expenses), "expenseList", list, "salaries", AccR(sal), "netProfit", AccR(result), "netMargin", revenue > 0 ? Math.Round(result / revenue * 100, 1) : 0 });
        }
        /// <summary>
        /// Cash in and out over an inclusive date range. Credit sales are not counted when made,
        /// only when collected through customer payments, field collections or invoice payments.
        /// </summary>
        JObj AccCashFlow(string from, string to) {
            JObj m = Acc69();
            JObj s = InitializeF26();
            InitializeOperationsState();
            Func<string, bool> inR = (d) => (from.Length == 0 || string.CompareOrdinal(d, from) >= 0) && (to.Length == 0 || string.CompareOrdinal(d, to) <= 0);
            double posCash = 0, posCard = 0, coll = 0, invIn = 0, otherIn = 0, supPay = 0, invOut = 0, exp = 0, sal = 0;
            foreach (JObj sa in Arr("sales").Objs()) {
                if (sa.Bool("cancelled") || !inR(AccDay(sa["date"]))) continue;
                // Mixed-payment sales add their cash and card parts to separate totals; other
                // payment kinds add nothing here.
                string pm = sa.Str("payment");
                if (pm == "Nakit") posCash += sa.Num("total");
                else if (pm == "Kart") posCard += sa.Num("total");
                else if (pm == "Karma") { posCash += sa.Num("mixedCash"); posCard += sa.Num("mixedCard"); }
            }
            foreach (JObj c in Arr("customerPayments").Objs()) if (inR(AccDay(c["date"]))) coll += c.Num("amount");
            var f28 = State.Obj("f28");
            if (f28 != null && f28.Arr("log") != null) foreach (JObj ze in f28.Arr("log").Objs()) {
                if (ze.Str("type") == "collection" && ze.Str("status") == "ok") {
                    if (inR(AccDay(ze["createdAt"] ?? ze["date"]))) coll += ze.Num("amount");
                }
            }
            // Invoice payments are dated by the payment, not the invoice. Sales-invoice payments
            // are inflow and all other invoice types are outflow.
            foreach (JObj inv in s.ArrOrNew("invoices").Objs()) {
                foreach (JObj pay in (inv.Arr("payments") ?? new JArr()).Objs()) {
                    if (!inR(AccDay(pay["date"]))) continue;
                    if (inv.Str("type") == "sales") invIn += pay.Num("amount"); else invOut += pay.Num("amount");
                }
            }
            // Only negative "Ödeme" entries in the supplier ledger count as money paid, added as
            // positive amounts.
            foreach (JObj e in Arr("supplierLedger").Objs()) if (e.Num("amount") < 0 && U.In(e.Str("type"), "Ödeme") && inR(AccDay(e["date"]))) supPay += -e.Num("amount");
            // A customer "odeme" move lowers other income, so refunds to customers reduce inflow
            // instead of appearing as an outflow line.
            foreach (JObj e in m.Arr("moves").Objs()) {
                if (!inR(AccDay(e["date"]))) continue;
                if (e.Str("type") == "masraf") exp += e.Num("amount");
                else if (e.Str("type") == "gelir") otherIn += e.Num("amount");
                else if (e.Str("type") == "maas" || e.Str("type") == "avans") sal += e.Num("amount");
                else if (e.Str("type") == "odeme" && e.Str("partyType") == "customer") otherIn -= e.Num("amount");
            }
            foreach (JObj e in Arr("cashEntries").Objs()) {
                if (AccIsExpenseCashEntry(e) && inR(AccDay(e["date"]))) exp += e.Num("amount");
            }
            double inflow = posCash + posCard + coll + invIn + otherIn;
            double outflow = supPay + invOut + exp + sal;
            return U.O(new object[] { "from", from, "to", to, "posCash", AccR(posCash), "posCard", AccR(posCard), "collections", AccR(coll), "invoiceIn", AccR(invIn), "otherIn", AccR(otherIn), "supplierPay", AccR(supPay), "invoiceOut", AccR(invOut), "expenses", AccR(exp), "salaries", AccR(sal), "inflow", AccR(inflow), "outflow", AccR(outflow), "net", AccR(inflow - outflow) });
        }
        /// <summary>
        /// Splits each indebted customer's balance into 0–30, 31–60, 61–90 and 90+ day buckets, and
        /// returns customers ordered by balance, largest first. Customers with a balance under 0.01
        /// are left out.
        /// </summary>
        JArr AccAging() {
            DateTime today = DateTime.Now.Date;
            var rows = new JArr();
            foreach (JObj c in Arr("customers").Objs()) {
                double bal = c.Num("balance");
                if (bal < 0.01) continue;
                double[] b = new double[4];
                double rem = bal;
                string oldest = "";
                // The balance is matched against credit sales from newest to oldest. For example,
                // a balance of 150 with sales of 100 (10 days ago) and 80 (45 days ago) puts 100
                // in d30 and 50 in d60.
                foreach (JObj s in Arr("sales").Objs().Where(x => x.Str("payment") == "Veresiye" && U.Eq(x.Str("customerId"), c.Str("id")) && !x.Bool("cancelled")).OrderByDescending(x => x.Str("date"), StringComparer.Ordinal)) {
                    if (rem < 0.01) break;
                    double part = Math.Min(rem, s.Num("total"));
                    rem -= part;
                    int age = (int)(today - U.ParseDate(s["date"], today).Date).TotalDays;
                    // "oldest" ends as the day of the last sale used, meaning the oldest sale
                    // still making up the balance.
                    oldest = AccDay(s["date"]);
                    int idx = age <= 30 ? 0 : age <= 60 ? 1 : age <= 90 ? 2 : 3;
                    b[idx] += part;
                }
                // Balance that the listed credit sales cannot explain is placed in the 90+ bucket.
                if (rem >= 0.01) b[3] += rem;
                rows.Add(U.O(new object[] { "id", c.Str("id"), "name", c.Str("name"), "phone", c.Str("phone"), "balance", AccR(bal), "d30", AccR(b[0]), "d60", AccR(b[1]), "d90", AccR(b[2]), "d90p", AccR(b[3]), "oldest", oldest, "limit", c.Num("limit") }));
            }
            return new JArr(rows.Objs().OrderByDescending(x => x.Num("balance")).Cast<object>());
        }
        /// <summary>
        /// Lists upcoming dated items from today up to the given number of days ahead, sorted by
        /// date. Past-due invoices, cheques and quotes stay in the list with no lower bound and are
        /// flagged overdue.
        /// </summary>
        JArr AccCalendar(int days) {
            JObj m = Acc69();
            JObj s = InitializeF26();
            string today = AccToday();
            string horizon = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd", U.Inv);
            var rows = new List<JObj>();
            foreach (JObj i in s.ArrOrNew("invoices").Objs()) {
                // Only invoices with an open amount of at least 0.01 and a due date are listed,
                // showing the unpaid part.
                double bal = AccR(i.Num("total") - i.Num("paid"));
                string dd = i.Str("dueDate");
                if (bal < 0.01 || dd.Length == 0 || string.CompareOrdinal(dd, horizon) > 0) continue;
                rows.Add(U.O(new object[] { "date", dd, "kind", i.Str("type") == "sales" ? "in" : "out", "type", "Fatura", "title", (i.Str("type") == "sales" ? "Satış faturası " : "Alış faturası ") + i.Str("no"), "party", i.Str("partyName"), "amount", bal, "ref", i.Str("id"), "overdue", string.CompareOrdinal(dd, today) < 0 }));
            }
            foreach (JObj cq in s.ArrOrNew("cheques").Objs()) {
                // Only cheques and notes with status "Portföyde" are listed. Received ones are
                // inflow and issued ones are outflow.
                if (cq.Str("status") != "Portföyde" || string.CompareOrdinal(cq.Str("dueDate"), horizon) > 0) continue;
                rows.Add(U.O(new object[] { "date", cq.Str("dueDate"), "kind", cq.Str("direction") == "alinan" ? "in" : "out", "type", cq.Str("kind") == "cek" ? "Çek" : "Senet", "title", (cq.Str("kind") == "cek" ? "Çek " : "Senet ") + cq.Str("no"), "party", cq.Str("party"), "amount", cq.Num("amount"), "ref", cq.Str("id"), "overdue", string.CompareOrdinal(cq.Str("dueDate"), today) < 0 }));
            }
            foreach (JObj r in m.Arr("recurring").Objs()) {
                if (!r.Bool("active")) continue;
                // The day of month is clamped to 1–28, so the DateTime constructor never fails on
                // short months.
                int day = Math.Min(28, Math.Max(1, (int)r.Int("day")));
                var due = new DateTime(DateTime.Now.Year, DateTime.Now.Month, day);
                // If the recurring item was already handled this month, the next due date moves to
                // next month. Otherwise it stays in this month even when the day has passed.
                if (r.Str("lastMonth") == DateTime.Now.ToString("yyyy-MM", U.Inv)) due = due.AddMonths(1);
                string ds = due.ToString("yyyy-MM-dd", U.Inv);
                if (string.CompareOrdinal(ds, horizon) > 0) continue;
                rows.Add(U.O(new object[] { "date", ds, "kind", "out", "type", "Masraf", "title", r.Str("name"), "party", r.Str("category"), "amount", r.Num("amount"), "ref", r.Str("id"), "overdue", false }));
            }
            foreach (JObj e in m.Arr("employees").Objs()) {
                if (!e.Bool("active") || e.Num("salary") <= 0) continue;
                int day = Math.Min(28, Math.Max(1, (int)(e.Int("payDay") > 0 ? e.Int("payDay") : 1)));
                var due = new DateTime(DateTime.Now.Year, DateTime.Now.Month, day);
                // A pay day already passed this month moves to next month, so salary rows are
                // never overdue.
                if (due.Date < DateTime.Now.Date) due = due.AddMonths(1);
                string ds = due.ToString("yyyy-MM-dd", U.Inv);
                if (string.CompareOrdinal(ds, horizon) > 0) continue;
                rows.Add(U.O(new object[] { "date", ds, "kind", "out", "type", "Maaş", "title", "Maaş · " + e.Str("name"), "party", e.Str("position"), "amount", e.Num("salary"), "ref", e.Str("id"), "overdue", false }));
            }
            foreach (JObj d in m.Arr("docs").Objs()) {
                if (d.Str("kind") != "quote") continue;
                // Quotes still in draft or sent status show their validity end as an informational
                // row, with no cash direction.
                if (!U.In(d.Str("status"), "Taslak", "Gönderildi") || d.Str("validUntil").Length == 0 || string.CompareOrdinal(d.Str("validUntil"), horizon) > 0) continue;
                rows.Add(U.O(new object[] { "date", d.Str("validUntil"), "kind", "info", "type", "Teklif", "title", $"Teklif {d.Str("no")} geçerlilik sonu", "party", d.Str("partyName"), "amount", d.Num("totalTry"), "ref", d.Str("id"), "overdue", string.CompareOrdinal(d.Str("validUntil"), today) < 0 }));
            }
            // Ordinal sorting on "yyyy-MM-dd" strings gives date order.
            return new JArr(rows.OrderBy(x => x.Str("date"), StringComparer.Ordinal).Cast<object>());
        }
    }
}
