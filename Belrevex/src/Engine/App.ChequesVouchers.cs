/*
 * Posts cheques and promissory notes to customer balances and supplier ledgers. It applies VAT
 * withholding and exemption codes to sales invoices, records expense vouchers with an ID-number
 * check and a deduction, and summarises card takings by POS account and day. Cheque saving runs in
 * order: K16ChequePrefill fills the party name, K16ChequeFields validates and copies fields, then
 * K16ChequeAfterSave posts to or reverses the account. Status and partial-payment changes go
 * through K16ChequeStatus and K16ChequePartial, which reuse K16ChequeApply and K16SupplierEntry.
 * The POS report relies on K16CardMoves to gather dated card movements, and on K16PosAccountFor to
 * route each one to a bank account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        // ---------------------------------------------------------------
        //  ÇEK / SENET PORTFÖYÜ
        // ---------------------------------------------------------------

        private void K16ChequeApply(JObj ch, int sign, string uname, string why)
        {
            // Posts a document to its party's account. A sign of 1 applies it and -1 reverses it.
            // Documents with no party id or a non-positive amount are skipped without error.
            string ptype = ch.Str("partyType");
            string pid = ch.Str("partyId");
            double amt = ch.Num("amount");
            if (pid.Length == 0 || amt <= 0) return;
            // Label used in ledger notes: the kind word ("Çek " or "Senet ") followed by the
            // document number.
            string knd = (ch.Str("kind") == "cek" ? "Çek " : "Senet ") + ch.Str("no");
            if (ptype == "customer")
            {
                JObj c = FindCustomer(pid); if (c == null) return;
                // Customer balance falls by sign*amount. For example, a balance of 1200 with a 500
                // cheque applied (sign 1) gives 700, and reversing it (sign -1) adds the 500 back.
                // The payment row stores the before and after balances for audit.
                double before = c.Num("balance"); double a = sign * amt;
                c.Set("balance", F26Money(before - a));
                // When applying, the method is the document kind. When reversing, it is the
                // caller's reason text, so corrections can be told apart from original postings.
                Arr("customerPayments").Add(U.O("id", U.NewId(), "date", U.NowIso(), "customerId", c.Str("id"), "customerName", c.Str("name"), "amount", a, "method", sign > 0 ? (ch.Str("kind") == "cek" ? "Çek" : "Senet") : why, "balanceBefore", before, "balanceAfter", c.Num("balance"), "user", uname, "source", "k16", "ref", ch.Str("id"), "note", knd));
            }
            else if (ptype == "supplier")
            {
                InitializeOperationsState();
                JObj s = Arr("suppliers").FindByIdCi(pid); if (s == null) return;
                // Supplier ledger amounts carry the opposite sign to the customer side: applying a
                // 500 note records -500 as "Ödeme", and reversing records +500 as "Düzeltme" with
                // the reason added to the note.
                Arr("supplierLedger").Add(U.O("id", U.NewId(), "date", U.NowIso(), "supplierId", s["id"], "supplierName", s["name"], "type", sign > 0 ? "Ödeme" : "Düzeltme", "amount", -sign * amt, "method", sign > 0 ? (ch.Str("kind") == "cek" ? "Çek" : "Senet") : why, "note", knd + (sign > 0 ? "" : " · " + why), "userName", uname, "reference", ch.Str("id")));
            }
        }

        /// <summary>
        /// Adds one supplier ledger row with the amount exactly as signed by the caller. Unlike
        /// K16ChequeApply, it throws a UserError when the supplier id is not found instead of
        /// returning silently.
        /// </summary>
        private void K16SupplierEntry(string supplierId, double signedAmount, string type, string method, string note, string uname, string reference)
        {
            InitializeOperationsState();
            JObj s = Arr("suppliers").FindByIdCi(supplierId);
            if (s == null) throw new UserError("Toptancı bulunamadı.");
            Arr("supplierLedger").Add(U.O("id", U.NewId(), "date", U.NowIso(), "supplierId", s["id"], "supplierName", s["name"], "type", type, "amount", signedAmount, "method", method, "note", note, "userName", uname, "reference", reference));
        }

        private void K16ChequePrefill(JObj b)
        {
            // Only fills the display name when the request left it blank but named a party id. A
            // name typed by the user is never overwritten here.
            if (b.Str("party").Trim().Length > 0 || b.Str("partyId").Length == 0) return;
            JObj p = b.Str("partyType") == "customer" ? FindCustomer(b.Str("partyId")) : b.Str("partyType") == "supplier" ? Arr("suppliers").FindByIdCi(b.Str("partyId")) : null;
            if (p != null) b.Set("party", p.Str("name"));
        }

        /// <summary>
        /// Validates the party fields of a cheque request b and copies them into the stored object
        /// o. The old copy, if any, supplies values the request must not change.
        /// </summary>
        private void K16ChequeFields(JObj b, JObj o, JObj old)
        {
            string ptype = b.Str("partyType");
            // Party type may be empty, meaning a document not tied to any account. In that case
            // the party id is forced to empty, so K16ChequeAfterSave will not post it.
            if (!U.In(ptype, "", "customer", "supplier")) throw new UserError("Cari türü geçersiz.");
            string pid = ptype.Length > 0 ? b.Str("partyId") : "";
            if (ptype == "customer")
            {
                JObj c = FindCustomer(pid);
                if (c == null) throw new UserError("Müşteriyi seçin.");
                // The stored party name falls back to the account name when either side is blank.
                if (o.Str("party").Length == 0 || b.Str("party").Trim().Length == 0) o.Set("party", c.Str("name"));
            }
            if (ptype == "supplier")
            {
                InitializeOperationsState();
                JObj s = Arr("suppliers").FindByIdCi(pid);
                if (s == null) throw new UserError("Toptancıyı seçin.");
                if (o.Str("party").Length == 0 || b.Str("party").Trim().Length == 0) o.Set("party", s.Str("name"));
            }
            // Direction must match the party: documents from customers are received ("alinan") and
            // documents to suppliers are issued ("verilen"). This keeps the sign conventions of
            // K16ChequeApply consistent.
            if (ptype == "customer" && o.Str("direction") != "alinan") throw new UserError("Müşteriden alınan evrak \"Alınan\" olmalıdır.");
            if (ptype == "supplier" && o.Str("direction") != "verilen") throw new UserError("Toptancıya verilen evrak \"Verilen\" olmalıdır.");
            o.Set("partyType", ptype).Set("partyId", pid);
            // Bank and owner details are trimmed and capped at 80 characters.
            foreach (string k in new[] { "place", "branch", "accountNo", "owner" }) o.Set(k, U.TrimMax(b.Str(k), 80));
            // Only "devir" survives as an origin. Any other value becomes empty, and devir
            // documents are never posted to accounts by K16ChequeAfterSave.
            o.Set("origin", b.Str("origin") == "devir" ? "devir" : "");
            // The paid amount and endorsement and posting flags come from the old record, never
            // from the request. Only K16ChequeStatus and K16ChequePartial move them.
            o.Set("paid", old != null ? old.Num("paid") : 0.0);
            if (old != null) foreach (string k in new[] { "endorsedTo", "endorsedToName", "cariApplied" }) if (old.Has(k)) o.Set(k, old[k]);
        }

        /// <summary>
        /// Keeps account postings in step with an edited document: it reverses the old posting when
        /// party or amount changed, then posts the new state once.
        /// </summary>
        private void K16ChequeAfterSave(JObj o, JObj oldCopy, string uname)
        {
            if (oldCopy != null && oldCopy.Bool("cariApplied"))
            {
                // Same party, an amount within half a cent, and a non-devir origin means the
                // existing posting is still correct, so nothing is reposted.
                if (oldCopy.Str("partyId") == o.Str("partyId") && Math.Abs(oldCopy.Num("amount") - o.Num("amount")) < .005 && o.Str("origin") != "devir") return;
                // Once a document has left the portfolio, its party or amount cannot be changed,
                // since later status postings were based on the old values.
                if (oldCopy.Str("status") != "Portföyde" && oldCopy.Str("status") != "") throw new UserError("Durumu değişmiş evrakın tutarı veya carisi değiştirilemez.");
                // Reverses using the old copy so the amount and party removed are exactly what was
                // posted earlier.
                K16ChequeApply(oldCopy, -1, uname, "Evrak düzeltme");
                o.Set("cariApplied", false);
            }
            // Posts only documents that have a party, are not devir, and are not already marked as
            // applied. The flag prevents a second posting on a later save.
            if (o.Str("origin") != "devir" && o.Str("partyId").Length > 0 && !o.Bool("cariApplied"))
            {
                K16ChequeApply(o, 1, uname, "");
                o.Set("cariApplied", true);
            }
        }

        /// <summary>
        /// Moves a document to status st and performs that status's side effects: cash entry, paid
        /// amount, supplier endorsement, or bounce reversal.
        /// </summary>
        private void K16ChequeStatus(JObj f, JObj ch, JObj b, string st, string uname)
        {
            bool incoming = ch.Str("direction") == "alinan";
            string knd = (ch.Str("kind") == "cek" ? "Çek " : "Senet ") + ch.Str("no") + " · " + ch.Str("party");
            // Remaining amount is the face value minus earlier partial payments. For example, 1000
            // with 600 paid leaves 400, which is what cash and endorsement entries use.
            double rem = F26Money(ch.Num("amount") - ch.Num("paid"));
            // A bounced ("Karşılıksız") document is final. Only re-setting the same status passes
            // this check.
            if (ch.Str("status") == "Karşılıksız" && st != "Karşılıksız") throw new UserError("Karşılıksız evrakın durumu değiştirilemez; yeni evrak girin.");
            // Moving between the three closing statuses is rejected, so a collected document
            // cannot also be endorsed, for example.
            if (U.In(ch.Str("status"), "Tahsil edildi", "Ödendi", "Ciro edildi") && U.In(st, "Tahsil edildi", "Ödendi", "Ciro edildi")) throw new UserError("Evrak zaten kapanmış.");
            if (U.In(st, "Tahsil edildi", "Ödendi") && b.Str("method") == "kasa" && rem > 0)
            {
                // A cash entry for the remaining amount is income for received documents and
                // expense for issued ones. The added hint in the rethrown message tells the user
                // the cash drawer needs an open shift.
                try { AddCashOperation(incoming ? "Gelir" : "Gider", rem, incoming ? "Çek / senet tahsilatı" : "Çek / senet ödemesi", knd, uname, ch.Str("id")); }
                catch (UserError x) { throw new UserError(x.Message + " (Kasadan işlem için vardiya açık olmalı.)"); }
                ch.Set("paid", ch.Num("amount"));
            }
            else if (U.In(st, "Tahsil edildi", "Ödendi") && U.B(b["accountId"])) ch.Set("paid", ch.Num("amount"));
            if (st == "Ciro edildi")
            {
                string to = b.Str("endorseTo");
                if (to.Length > 0)
                {
                    InitializeOperationsState();
                    JObj s = Arr("suppliers").FindByIdCi(to);
                    if (s == null) throw new UserError("Ciro edilecek toptancıyı seçin.");
                    // Endorsing a received document to a supplier reduces what is owed to that
                    // supplier by the remaining amount, recorded as a negative "Ödeme".
                    K16SupplierEntry(to, -rem, "Ödeme", "Ciro " + (ch.Str("kind") == "cek" ? "çek" : "senet"), knd, uname, ch.Str("id"));
                    // The endorsement target is stored so a later bounce can find the supplier to
                    // charge back.
                    ch.Set("endorsedTo", to).Set("endorsedToName", s.Str("name"));
                }
            }
            if (st == "Karşılıksız")
            {
                // On bounce, the original account posting is reversed and the flag cleared, so a
                // later save will not reverse it again.
                if (ch.Bool("cariApplied")) { K16ChequeApply(ch, -1, uname, "Karşılıksız " + (ch.Str("kind") == "cek" ? "çek" : "senet")); ch.Set("cariApplied", false); }
                // If the document had been endorsed, the supplier ledger gets +remaining back,
                // undoing the endorsement payment.
                if (ch.Str("endorsedTo").Length > 0 && ch.Str("status") != "Karşılıksız") K16SupplierEntry(ch.Str("endorsedTo"), rem, "Düzeltme", "Karşılıksız ciro", knd + " · ciro geri döndü", uname, ch.Str("id"));
            }
        }

        /// <summary>
        /// Records a partial collection or payment on a promissory note still in the portfolio, by
        /// bank or cash. The note closes once fully paid.
        /// </summary>
        private void K16ChequePartial(JObj f, JObj ch, JObj b, string uname)
        {
            if (ch.Str("kind") != "senet") throw new UserError("Kısmi tahsilat / ödeme yalnız senette yapılır.");
            if (!U.In(ch.Str("status"), "Portföyde", "")) throw new UserError("Yalnız portföydeki senette kısmi işlem yapılır.");
            bool incoming = ch.Str("direction") == "alinan";
            // The amount is read through OperationNumber with bounds 0.01 and 100000000.
            double a = F26Money(OperationNumber(b["amount"], .01, 100000000, "Tutar"));
            double remaining = F26Money(ch.Num("amount") - ch.Num("paid"));
            // Allows up to 0.004 over the remaining amount to absorb floating-point error. With
            // 400 remaining, 400.004 passes and 400.01 is rejected.
            if (a > remaining + .004) throw new UserError("Kalan tutar " + remaining.ToString("N2", U.Tr) + " TL.");
            string knd = "Senet " + ch.Str("no") + " · " + ch.Str("party") + " (kısmi)";
            if (b.Str("method") == "banka")
            {
                // The bank path needs a bank account id present in the banks list. Any other
                // method falls through to a cash operation.
                JObj ba = f.ArrOrNew("banks").FindByIdCi(b.Str("accountId"));
                if (ba == null) throw new UserError("Banka hesabını seçin.");
                f.ArrOrNew("bankTx").Add(BankTx(ba.Str("id"), incoming ? "in" : "out", a, knd, ch.Str("id"), uname));
            }
            else AddCashOperation(incoming ? "Gelir" : "Gider", a, incoming ? "Çek / senet tahsilatı" : "Çek / senet ödemesi", knd, uname, ch.Str("id"));
            // Paid amount accumulates across calls, and each partial payment adds a history row
            // showing the amount.
            ch.Set("paid", F26Money(ch.Num("paid") + a));
            ch.ArrOrNew("history").Add(U.O("date", U.NowIso(), "status", "Kısmi " + (incoming ? "tahsilat" : "ödeme"), "note", a.ToString("N2", U.Tr) + " TL", "userName", uname));
            // With the same 0.004 tolerance, the note closes automatically and a second history
            // row records that it closed through partial payments.
            if (ch.Num("paid") >= ch.Num("amount") - .004)
            {
                ch.Set("status", incoming ? "Tahsil edildi" : "Ödendi");
                ch.ArrOrNew("history").Add(U.O("date", U.NowIso(), "status", ch.Str("status"), "note", "Kısmi ödemelerle kapandı", "userName", uname));
            }
        }

        // ---------------------------------------------------------------
        //  TEVKİFATLI FATURA
        // ---------------------------------------------------------------

        public double K16Payable(JObj inv)
        {
            // Amount the customer owes on an invoice: the withholding-adjusted "payable" when
            // K16InvoiceTax set it, otherwise the invoice total.
            return inv.Has("payable") ? inv.Num("payable") : inv.Num("total");
        }

        /// <summary>
        /// Applies the withholding and exemption choices from request b to invoice inv. The
        /// withholding path also derives the withheld VAT and the payable amount.
        /// </summary>
        private void K16InvoiceTax(JObj b, JObj inv)
        {
            double vat = inv.Num("vat");
            string wc = b.Str("withholdingCode").Trim();
            if (wc.Length > 0)
            {
                // The withholding code must be three digits starting with 6, and only sales
                // invoices may carry it.
                if (!U.Match(wc, @"^6\d\d$")) throw new UserError("Tevkifat kodu 601–699 arasında olmalıdır.");
                if (inv.Str("type") != "sales") throw new UserError("Tevkifat yalnız satış faturasında seçilir.");
                double rate = U.D(b["withholdingRate"]);
                // Rate is in tenths of the VAT and must be a whole number from 1 to 10.
                if (U.Bad(rate) || rate < 1 || rate > 10 || rate != Math.Floor(rate)) throw new UserError("Tevkifat oranı 1/10 ile 10/10 arasında olmalıdır.");
                if (vat <= 0) throw new UserError("KDV'si olmayan faturada tevkifat uygulanamaz.");
                // Withheld VAT is vat*rate/10. For example, VAT 180 at rate 7 gives 126, so an
                // invoice total of 1180 leaves 1054 payable.
                double wAmount = F26Money(vat * rate / 10);
                inv.Set("withholdingCode", wc).Set("withholdingRate", (long)rate).Set("withholdingName", U.TrimMax(b.Str("withholdingName"), 160))
                   .Set("withholding", wAmount).Set("payable", F26Money(inv.Num("total") - wAmount));
            }
            string ec = b.Str("exemptionCode").Trim();
            if (ec.Length > 0)
            {
                // The exemption code must be three digits starting with 3 and is accepted only if
                // at least one invoice line has zero VAT.
                if (!U.Match(ec, @"^3\d\d$")) throw new UserError("KDV istisna kodu 301–351 arasında olmalıdır.");
                bool anyZero = inv.ArrOrNew("lines").Objs().Any(l => l.Num("vat") == 0);
                if (!anyZero) throw new UserError("İstisna kodu yalnız KDV'si %0 olan satır varsa seçilir.");
                // The name comes from the K16ExemptCodes table when the code is listed there,
                // otherwise from the submitted name, capped at 160 characters.
                inv.Set("exemptionCode", ec).Set("exemptionName", K16ExemptCodes.ContainsKey(ec) ? K16ExemptCodes[ec] : U.TrimMax(b.Str("exemptionName"), 160));
            }
        }

        /// <summary>
        /// Copies the invoice's exemption and withholding data into the outgoing document structure
        /// info and its lines.
        /// </summary>
        private void K16NvTaxes(JObj inv, JObj info, JArr lines)
        {
            // The exemption reason is written only when info already has that key.
            if (inv.Str("exemptionCode").Length > 0 && info.Has("TaxExemptionReasonInfo"))
                info.Set("TaxExemptionReasonInfo", U.O("KDVExemptionReasonCode", inv.Str("exemptionCode")));
            if (inv.Str("withholdingCode").Length == 0) return;
            double rate = U.D(inv["withholdingRate"]);
            double totalTax = 0;
            foreach (JObj l in lines.Objs())
            {
                // Each line's withholding is its KDVTotal times rate/10. The line's tax list is
                // replaced by a single withholding entry whose Percent is rate*10, so rate 7 gives
                // 70.
                double a = F26Money(l.Num("KDVTotal") * rate / 10);
                totalTax += a;
                string nameOrNew = "Taxes";
                JArr taxes = new JArr();
                taxes.Add(U.O("TaxCode", "9015", "Total", a, "Percent", rate * 10, "ReasonCode", inv.Str("withholdingCode"), "ReasonDesc", inv.Str("withholdingName").Length > 0 ? inv.Str("withholdingName") : "KDV tevkifatı"));
                l.Set(nameOrNew, taxes);
            }
            info.Set("InvoiceType", "TEVKIFAT");
            // The document type is switched and PayableAmount lowered by the sum of per-line
            // withholdings. The per-line sum can differ slightly from the invoice-level figure.
            info.Set("PayableAmount", F26Money(info.Num("PayableAmount") - totalTax));
        }

        // ---------------------------------------------------------------
        //  GİDER PUSULASI
        // ---------------------------------------------------------------

        private static bool K16Tckn(string t)
        {
            // Requires exactly 11 digits with a non-zero first digit.
            if (!U.Match(t, @"^[1-9]\d{10}$")) return false;
            int[] d = t.Select(ch => ch - '0').ToArray();
            int s1 = d[0] + d[2] + d[4] + d[6] + d[8], s2 = d[1] + d[3] + d[5] + d[7];
            // The tenth digit must equal (7 × the sum of digits 1,3,5,7,9 − the sum of digits
            // 2,4,6,8) mod 10. The +10 and second mod keep a negative remainder in 0–9. For
            // example, sums 25 and 20 give (175−20) mod 10 = 5.
            if (((s1 * 7 - s2) % 10 + 10) % 10 != d[9]) return false;
            // The eleventh digit must equal the sum of the first ten digits mod 10.
            return d.Take(10).Sum() % 10 == d[10];
        }

        /// <summary>
        /// Creates an expense voucher for a private seller. It validates the seller and lines,
        /// computes the deduction, posts the net to cash or bank, optionally adds stock, and stores
        /// the voucher in K16State.
        /// </summary>
        private JObj K16GpSave(JObj b, string uname)
        {
            JObj seller = b.Obj("seller") ?? new JObj();
            string name = U.TrimMax(seller.Str("name"), 100), tckn = seller.Str("tckn").Trim();
            if (name.Length < 3) throw new UserError("Satıcının adını soyadını yazın.");
            if (!K16Tckn(tckn)) throw new UserError("TC kimlik numarası geçersiz (11 hane).");
            // An empty date falls back to today in yyyy-MM-dd.
            string date = F26Date(b["date"], "Tarih"); if (date.Length == 0) date = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
            JArr lines = new JArr(); double total = 0;
            foreach (JObj l in (b.Arr("lines") ?? new JArr()).Objs())
            {
                // Lines with a blank description are skipped rather than rejected, so empty form
                // rows are ignored.
                string desc = U.TrimMax(l.Str("desc"), 120); if (desc.Length == 0) continue;
                double qty = OperationNumber(l["qty"], .001, 1e7, "Miktar"), price = OperationNumber(l["price"], 0, 1e8, "Birim fiyat");
                double t = F26Money(qty * price);
                // The product link is kept only when the id resolves to a product. Otherwise the
                // line stores an empty productId and is left out of stock updates.
                JObj p = U.B(l["productId"]) ? FindProduct(l.Str("productId")) : null;
                lines.Add(U.O("desc", desc, "qty", qty, "unit", U.TrimMax(l.Str("unit"), 20), "price", price, "total", t, "productId", p != null ? p.Str("id") : "")); total += t;
            }
            if (lines.Count == 0) throw new UserError("Pusulaya en az bir satır ekleyin.");
            if (lines.Count > 60) throw new UserError("Bir pusulada en fazla 60 satır olabilir.");
            double rate = U.D(b["stopajRate"]);
            if (U.Bad(rate) || rate < 0 || rate > 40) throw new UserError("Stopaj oranı 0–40 arasında olmalıdır.");
            // The deduction is gross × rate/100 and the net is gross minus deduction. A gross of
            // 1000 at rate 20 gives 200 deducted and 800 paid.
            total = F26Money(total); double stopaj = F26Money(total * rate / 100), net = F26Money(total - stopaj);
            // Any payment mode other than cash or bank becomes "yok", meaning nothing is posted to
            // cash or bank.
            string pay = b.Str("pay"); if (!U.In(pay, "kasa", "banka", "yok")) pay = "yok";
            JObj st = K16State; st.Set("gpSeq", (long)(U.I(st["gpSeq"]) + 1));
            // The voucher number is the incremented counter padded to six digits, so counter 42
            // gives GP000042. The new id ties the bank, cash and stock entries to this voucher.
            string no = "GP" + U.I(st["gpSeq"]).ToString("000000", U.Inv), id = U.NewId();
            JObj f = InitializeF26();
            if (pay == "banka")
            {
                JObj ba = f.ArrOrNew("banks").FindByIdCi(b.Str("accountId"));
                if (ba == null) throw new UserError("Banka hesabını seçin.");
                // Only the net is paid out. The bank entry's ref is the voucher id, which
                // K16GpCancel uses to find the account again.
                f.ArrOrNew("bankTx").Add(BankTx(ba.Str("id"), "out", net, "Gider pusulası " + no + " · " + name, id, uname));
            }
            if (pay == "kasa") AddCashOperation("Gider", net, "Gider pusulası", no + " · " + name, uname, id);
            bool stock = b.Bool("stock");
            if (stock)
                foreach (JObj l in lines.Objs())
                {
                    JObj p = FindProduct(l.Str("productId"));
                    // Stock is raised by each line's quantity, rounded to three decimals, with a
                    // matching stock movement.
                    if (p != null) { p.Set("stock", Math.Round(p.Num("stock") + l.Num("qty"), 3)); AddStockMovement(p.Str("id"), l.Num("qty"), "Giriş", "Gider pusulası " + no + " · " + name, id); }
                }
            JObj gp = U.O("id", id, "no", no, "date", date, "createdAt", U.NowIso(), "seller", U.O("name", name, "tckn", tckn, "address", U.TrimMax(seller.Str("address"), 200), "phone", U.TrimMax(seller.Str("phone"), 30)),
                "lines", lines, "gross", total, "stopajRate", rate, "stopaj", stopaj, "net", net, "pay", pay, "stock", stock,
                "note", U.TrimMax(b.Str("note"), 200), "userName", uname, "cancelled", false);
            st.ArrOrNew("gp").Add(gp);
            // The audit entry is best-effort: any failure there is swallowed, so the voucher stays
            // saved.
            try { InitializeOperationsState(); AddOperationAudit("Gider pusulası", uname, U.O("no", no, "satici", name, "net", net)); } catch { }
            return gp;
        }

        /// <summary>
        /// Cancels a voucher by posting opposite entries for its cash or bank payment and its
        /// stock, then marking it cancelled. A second cancel is refused.
        /// </summary>
        private void K16GpCancel(JObj gp, string uname)
        {
            if (gp.Bool("cancelled")) throw new UserError("Pusula zaten iptal.");
            // The cash refund is booked as income of the net amount. As when saving, it fails with
            // a shift hint if the cash drawer rejects it.
            if (gp.Str("pay") == "kasa") { try { AddCashOperation("Gelir", gp.Num("net"), "Gider pusulası iptali", gp.Str("no"), uname, gp.Str("id")); } catch (UserError x) { throw new UserError(x.Message + " (İade tutarını kasaya işlemek için vardiya açık olmalı.)"); } }
            if (gp.Str("pay") == "banka")
            {
                // The bank account is taken from the first bank entry whose ref is this voucher's
                // id. If none is found, no bank refund is written.
                JObj f = InitializeF26(); JObj m = f.ArrOrNew("bankTx").Objs().FirstOrDefault(t => t.Str("ref") == gp.Str("id"));
                if (m != null) f.ArrOrNew("bankTx").Add(BankTx(m.Str("accountId"), "in", gp.Num("net"), "Gider pusulası iptali " + gp.Str("no"), gp.Str("id"), uname));
            }
            if (gp.Bool("stock"))
                foreach (JObj l in gp.ArrOrNew("lines").Objs())
                {
                    JObj p = FindProduct(l.Str("productId"));
                    // Stock is lowered by the same quantities added at save, recorded as outgoing
                    // movements referencing the voucher.
                    if (p != null) { p.Set("stock", Math.Round(p.Num("stock") - l.Num("qty"), 3)); AddStockMovement(p.Str("id"), -l.Num("qty"), "Çıkış", "Gider pusulası iptali " + gp.Str("no"), gp.Str("id")); }
                }
            gp.Set("cancelled", true).Set("cancelledAt", U.NowIso()).Set("cancelledBy", uname);
        }

        // ---------------------------------------------------------------
        //  YAZARKASA / POS MUTABAKATI
        // ---------------------------------------------------------------

        private void K16BankPos(JObj b, JObj o, JObj old)
        {
            bool isPos = b["isPos"] != null ? U.B(b["isPos"]) : old != null && old.Bool("isPos");
            o.Set("isPos", isPos);
            if (!isPos) return;
            // A comma in the commission is replaced with a dot before conversion, so "1,75" is
            // handled like "1.75".
            double comm = b["posCommission"] != null ? U.D(Json.ToStr(b["posCommission"]).Replace(',', '.')) : old != null ? old.Num("posCommission") : 0;
            if (U.Bad(comm) || comm < 0 || comm > 20) throw new UserError("POS komisyonu %0 ile %20 arasında olmalıdır.");
            double valor = b["posValorDays"] != null ? U.D(b["posValorDays"]) : old != null ? old.Num("posValorDays") : 1;
            // Valor days is a whole number from 0 to 120 and sets how many days after the sale the
            // card money reaches the account.
            if (U.Bad(valor) || valor < 0 || valor > 120 || valor != Math.Floor(valor)) throw new UserError("Valör (hesaba geçme) günü 0–120 arasında tam sayı olmalıdır.");
            o.Set("posCommission", Math.Round(comm, 2)).Set("posValorDays", (long)valor)
             .Set("posDevice", U.TrimMax(b["posDevice"] != null ? b.Str("posDevice") : (old != null ? old.Str("posDevice") : ""), 60))
             .Set("posDefault", b["posDefault"] != null ? U.B(b["posDefault"]) : old != null && old.Bool("posDefault"));
            // Only one account may be the default POS account: marking this one clears the flag on
            // every other bank account, compared by id.
            if (o.Bool("posDefault")) foreach (JObj x in InitializeF26().ArrOrNew("banks").Objs()) if (!U.Eq(x.Str("id"), o.Str("id"))) x.Set("posDefault", false);
        }

        /// <summary>
        /// Collects card movements whose day key falls between from and to, inclusive. The range
        /// uses ordinal string comparison, which orders correctly for same-width yyyy-MM-dd keys.
        /// </summary>
        private List<JObj> K16CardMoves(string from, string to)
        {
            List<JObj> r = new List<JObj>(); Func<object, string> dk = v => U.DateKey(v);
            foreach (JObj s in Arr("sales").Objs())
            {
                if (s.Bool("cancelled")) continue;
                string day = dk(s["date"]); if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0) continue;
                // Card sales count their full total. Mixed and gift-voucher sales count only their
                // mixedCard part, and zero or negative card amounts are dropped.
                string pm = s.Str("payment"); double amt = pm == "Kart" ? s.Num("total") : U.In(pm, "Karma", "Hediye çeki") ? s.Num("mixedCard") : 0; if (amt <= 0) continue;
                // Device details come from the sale's okc39 object when present and are used later
                // to match a POS account.
                JObj o = s.Obj("okc39");
                r.Add(U.O("day", day, "amount", amt, "device", o != null ? o.Str("device") : "", "deviceName", o != null ? o.Str("deviceName") : "", "cardInfo", o != null ? o.Str("cardInfo") : "", "kind", "Satış"));
            }
            foreach (JObj p in Arr("customerPayments").Objs())
            {
                if (p.Str("method") != "Kart") continue;
                string day = dk(p["date"]); if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0) continue;
                // Card collections from customers carry no device, so they are routed to the
                // default or first POS account.
                r.Add(U.O("day", day, "amount", p.Num("amount"), "device", "", "deviceName", "", "cardInfo", "", "kind", "Tahsilat"));
            }
            foreach (JObj sr in Arr("saleReturns").Objs())
            {
                if (sr.Str("method") != "Kart") continue;
                string day = dk(sr["date"]); if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0) continue;
                // Card refunds enter as negative amounts, lowering that day's gross.
                r.Add(U.O("day", day, "amount", -sr.Num("total"), "device", "", "deviceName", "", "cardInfo", "", "kind", "İade"));
            }
            return r;
        }

        /// <summary>
        /// Chooses the POS account for a movement: an account whose device matches the movement's
        /// device, else the default account, else the first. Returns null when no account is marked
        /// as POS.
        /// </summary>
        private JObj K16PosAccountFor(List<JObj> posAccs, JObj move)
        {
            JObj a = move.Str("device").Length > 0 ? posAccs.FirstOrDefault(x => x.Str("posDevice").Length > 0 && U.Eq(x.Str("posDevice"), move.Str("device"))) : null;
            return a ?? posAccs.FirstOrDefault(x => x.Bool("posDefault")) ?? posAccs.FirstOrDefault();
        }

        private JObj K16PosReport(string from, string to)
        {
            List<JObj> posAccs = InitializeF26().ArrOrNew("banks").Objs().Where(a => a.Bool("isPos")).ToList();
            // Transfer keys use the same "accountId|day" form as the report rows, so a row is
            // flagged as transferred by a direct lookup.
            HashSet<string> transferred = new HashSet<string>(K16State.ArrOrNew("posTransfers").Objs().Select(t => t.Str("accountId") + "|" + t.Str("day")), StringComparer.Ordinal);
            List<JObj> moves = K16CardMoves(from, to);
            Dictionary<string, JObj> rows = new Dictionary<string, JObj>(StringComparer.Ordinal);
            Dictionary<string, double> dist = new Dictionary<string, double>(StringComparer.Ordinal);
            string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
            foreach (JObj m in moves)
            {
                // Distribution label: card info first, then device name, then a fallback text
                // chosen by movement kind.
                string dvName = m.Str("cardInfo").Length > 0 ? m.Str("cardInfo") : m.Str("deviceName").Length > 0 ? m.Str("deviceName") : (m.Str("kind") == "Satış" ? "Yazarkasa bilgisi yok" : m.Str("kind") == "Tahsilat" ? "Kartla tahsilat" : "Karta iade");
                dist[dvName] = (dist.ContainsKey(dvName) ? dist[dvName] : 0) + m.Num("amount");
                JObj pa = K16PosAccountFor(posAccs, m);
                // Movements without a POS account share an empty account id and group under "POS
                // hesabı tanımlı değil" per day.
                string accId = pa != null ? pa.Str("id") : "", key = accId + "|" + m.Str("day");
                if (!rows.ContainsKey(key))
                {
                    int valor = pa != null ? U.I(pa["posValorDays"]) : 0;
                    // The day must parse as yyyy-MM-dd. The valor date is that day plus the
                    // account's valor days, so valor 3 gives a date three days later.
                    DateTime d = DateTime.ParseExact(m.Str("day"), "yyyy-MM-dd", U.Inv);
                    rows[key] = U.O("accountId", accId, "accountName", pa != null ? pa.Str("name") : "POS hesabı tanımlı değil", "day", m.Str("day"), "gross", 0.0, "valorDate", d.AddDays(valor).ToString("yyyy-MM-dd", U.Inv), "commissionPct", pa != null ? pa.Num("posCommission") : 0.0, "transferred", transferred.Contains(key));
                }
                rows[key].Set("gross", F26Money(rows[key].Num("gross") + m.Num("amount")));
            }
            JArr arr = new JArr(); double pending = 0, matured = 0, commission = 0, gross = 0;
            foreach (JObj r in rows.Values.OrderBy(x => x.Str("day"), StringComparer.Ordinal))
            {
                // Commission is the row's gross × percent/100. A gross of 1000 at 1.5 gives 15
                // commission and 985 net.
                double c = F26Money(r.Num("gross") * r.Num("commissionPct") / 100), net = F26Money(r.Num("gross") - c);
                // A row has matured when its valor date is today or earlier.
                r.Set("commission", c).Set("net", net).Set("matured", string.CompareOrdinal(r.Str("valorDate"), today) <= 0);
                gross += r.Num("gross"); commission += c;
                if (!r.Bool("transferred"))
                {
                    // Only rows not yet transferred count toward matured or pending money. Gross
                    // and commission totals include every row.
                    if (r.Bool("matured")) matured += net; else pending += net;
                }
                arr.Add(r);
            }
            JArr darr = new JArr();
            // The distribution is listed from largest to smallest total.
            foreach (KeyValuePair<string, double> k in dist.OrderByDescending(x => x.Value)) darr.Add(U.O("name", k.Key, "total", F26Money(k.Value)));
            return U.O("rows", arr, "distribution", darr, "gross", F26Money(gross), "commission", F26Money(commission), "pending", F26Money(pending), "matured", F26Money(matured),
                "accounts", new JArr(posAccs.Select(a => (object)U.O("id", a["id"], "name", a["name"], "posCommission", a.Num("posCommission"), "posValorDays", a["posValorDays"], "posDefault", a.Bool("posDefault"), "posDevice", a.Str("posDevice")))));
        }
    }
}
