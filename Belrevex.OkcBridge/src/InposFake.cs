/*
 * Simulates a fiscal register for testing: every call reads the "mode" and "paper" files in the
 * folder, so editing them changes behaviour between calls. Each call also appends a line to
 * log.jsonl. StartSale, AddSaleItem, AddPayment and EndSale move the private state through a sale.
 * EndSale only schedules the close, and the close finishes inside Tick, which runs when
 * EcrSaleState or SaleState is polled. A finished close writes last.txt, which ReceiptData reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// Yazarkasa simülatörü. Davranışı klasördeki "mode" dosyasından seçilir:
    ///
    ///   mode:   approve | decline | noconn | login | nopaper | nopaper_pre | nopaper_end | limit
    ///
    /// approve      : satış başlar, ödeme tamamlanır, belge kapanır.
    /// decline      : kartlı kapanış reddedilir.
    /// noconn       : Initialize 2 döner.
    /// login        : cihaz yönetici modunda (4) başlar — oturum açma gerekir.
    /// nopaper      : "paper" dosyası yoksa EndSale 9 döner.
    /// nopaper_pre  : "paper" dosyası yoksa kâğıt yok sayılır.
    /// nopaper_end  : kapanışta "paper" dosyası yoksa belge yazdırma aşamasında bekler.
    /// limit        : toplam 100 TL'yi geçince kalem 7 ile reddedilir.
    /// </summary>
    public sealed class InposFake : IInposApi
    {
        /// <summary>
        /// Folder that holds the mode and paper files read here and the log.jsonl, last.txt,
        /// active.txt and meal.txt files written here.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Sale state reported by SaleState: 1 after StartSale, 6 while a card close waits, 15
        /// while a non-card close waits or paper is missing at the end, 7 after a rejected item,
        /// and 0 when idle.
        /// </summary>
        private int sale = InposCodes.SaleIdle;
        private ulong toPay, cash, card;
        private uint items;
        private bool connected;
        /// <summary>
        /// True between EndSale and the Tick that finishes or rejects the close; endAt is its
        /// deadline, and endCard records whether it was a card close.
        /// </summary>
        private bool ending;
        private DateTime endAt;
        private bool endCard;
        /// <summary>
        /// Set when a sale starts or closes without the paper file, and cleared in PaperIn once the
        /// file appears.
        /// </summary>
        private bool gone;
        /// <summary>
        /// Register state: 7 is the idle start value, StartSale accepts only 1 or 7 and sets 5, and
        /// Login moves 4 back to 7.
        /// </summary>
        private int ecr = InposCodes.EcrMainMenu;
        private uint z = 12, slip = 40;  // son fiş numarası — belge açıkken artmaz
        private readonly HashSet<string> inited = new HashSet<string>();
        private string active = "";

        public InposFake(string d) { dir = d; try { Directory.CreateDirectory(d); } catch { } }

        private string Mode()
        {
            // A missing or unreadable mode file falls back to approve.
            try { return File.ReadAllText(Path.Combine(dir, "mode")).Trim(); } catch { return "approve"; }
        }

        /// <summary>
        /// Modes that do not start with "nopaper" always have paper, and so does any mode while the
        /// paper file exists. Without the file, nopaper_pre reports no paper, and the other nopaper
        /// modes report no paper only after gone was set.
        /// </summary>
        private bool PaperIn()
        {
            string m = Mode();
            if (!m.StartsWith("nopaper")) return true;
            if (File.Exists(Path.Combine(dir, "paper"))) { gone = false; return true; }
            return m != "nopaper_pre" && !gone;
        }

        private void Log(string f, string a = "")
        {
            try { File.AppendAllText(Path.Combine(dir, "log.jsonl"),
                "{\"f\":\"" + f + "\",\"a\":\"" + a.Replace("\"", "'") + "\"}\n"); } catch { }
        }

        /// <summary>Periyodik sorgularda bekleyen kapanışın süresi dolmuş mu bakılır.</summary>
        private void Tick()
        {
            if (!ending) return;
            if (DateTime.Now < endAt) return;
            string m = Mode();
            // A declined card close reopens the sale as state 1 with ecr 5, so the register can
            // take payment again.
            if (endCard && m == "decline") { ending = false; ecr = InposCodes.EcrSale; sale = InposCodes.SaleInput; return; }
            // nopaper_end keeps ending true, so a later poll retries once the paper file exists.
            if (m == "nopaper_end" && !PaperIn()) { sale = InposCodes.SaleFinal; return; }
            ending = false; slip++; ecr = InposCodes.EcrMainMenu; sale = InposCodes.SaleIdle;
            // A card close takes the remainder, for example toPay 1200 and cash 200 give card
            // 1000; a cash close keeps the card total it already had.
            ulong rest = cash > toPay ? 0 : toPay - cash;
            card = endCard ? rest : card;
            // Writes slip|toPay|cash|remainder, the format that ReceiptData splits on '|'.
            File.WriteAllText(Path.Combine(dir, "last.txt"),
                slip + "|" + toPay + "|" + cash + "|" + rest);
        }

        public string Version() { return "fake-1.0"; }

        public int Initialize(uint t, string com, string ad, ushort p, uint to)
        {
            Log("initialize", t + "|" + com + "|" + ad + "|" + p);
            if (Mode() == "noconn") return InposCodes.Connection;
            connected = true; inited.Add(com); active = com;
            // In login mode the register starts in state 4, so StartSale returns 6 until Login
            // succeeds.
            if (Mode() == "login") ecr = InposCodes.EcrLogin;
            return InposCodes.NoError;
        }
        public int SetActive(string p)
        {
            Log("active", p);
            if (!inited.Contains(p)) return InposCodes.NotInitialized;
            active = p;
            try { File.WriteAllText(Path.Combine(dir, "active.txt"), p); } catch { }
            return InposCodes.NoError;
        }
        public void Close() { Log("close"); connected = false; }

        public int EcrSaleState(uint t, out int ecrState, out int saleState)
        {
            Tick(); ecrState = ecr;
            // The sale state is reported only while the register is in the in-sale state 5;
            // otherwise it is 0.
            saleState = ecr == InposCodes.EcrSale ? sale : InposCodes.SaleIdle;
            return connected ? InposCodes.NoError : InposCodes.NotInitialized;
        }

        public int Login(uint t)
        { Log("login"); if (ecr != InposCodes.EcrLogin) return InposCodes.InvalidOperation; ecr = InposCodes.EcrMainMenu; return InposCodes.NoError; }
        public int SetCashierName(uint t, string n) { Log("cashier", n); return InposCodes.NoError; }

        public int StartSale(uint t)
        {
            Log("start");
            if (ecr != InposCodes.EcrIdle && ecr != InposCodes.EcrMainMenu) return InposCodes.InvalidEcrState;
            ecr = InposCodes.EcrSale; sale = InposCodes.SaleInput;
            // Resets the totals for the new sale. In nopaper mode it marks paper as gone when the
            // file is missing, so EndSale later returns 9.
            toPay = cash = card = 0; items = 0; gone = Mode() == "nopaper" && !File.Exists(Path.Combine(dir, "paper"));
            return InposCodes.NoError;
        }

        public int AddSaleItem(uint t, ref InposItem it, ref InposTotals tt)
        {
            Log("item", Inpos.Str(it.name) + "|" + it.unitPrice + "|" + it.multiplier + "|" + it.section + "|" + it.discountAmount + "|" + it.unit);
            if (ecr != InposCodes.EcrSale) return InposCodes.InvalidEcrState;
            // A zero unit price is a discount line, capped at the current total: toPay 500 with
            // discount 800 gives d 500 and a total of 0.
            if (it.unitPrice == 0)
            {
                ulong d = Math.Min(toPay, it.discountAmount);
                toPay -= d;
            }
            else
            {
                // Multiplier is in thousandths: unitPrice 250 with multiplier 1500 gives 375, with
                // midpoints rounded away from zero.
                ulong price = (ulong)Math.Round((double)it.unitPrice * it.multiplier / 1000.0, MidpointRounding.AwayFromZero);
                // The rejected item leaves the total and the item count unchanged, for example
                // 9800 + 300 exceeds 10000.
                if (Mode() == "limit" && toPay + price > 10000)
                { sale = InposCodes.SaleLimit1; return InposCodes.InvalidSaleState; }
                toPay += price; items++;
            }
            tt.amountToPay = toPay; tt.totalAmount = toPay; tt.itemCount = items;
            return InposCodes.NoError;
        }

        public int SaleState(uint t, out int s, ref InposTotals tt, ref InposReceipt r)
        {
            Tick(); s = sale;
            tt.amountToPay = toPay; tt.cashPaymentAmount = cash; tt.creditCardPaymentAmount = card;
            r.zNo = z; r.receiptNo = slip + 1;   // belge açıkken artmaz
            return ecr == InposCodes.EcrSale ? InposCodes.NoError : InposCodes.InvalidEcrState;
        }

        public int AddPayment(int type, ulong amount)
        {
            Log("payment", type + "|" + amount);
            if (ecr != InposCodes.EcrSale) return InposCodes.InvalidEcrState;
            // Type 1 adds to cash, and every other type adds to card.
            if (type == InposCodes.PayCash) cash += amount; else card += amount;
            return InposCodes.NoError;
        }

        public int EndSale(int type)
        {
            Log("end", type.ToString());
            if (ecr != InposCodes.EcrSale) return InposCodes.InvalidEcrState;
            if (Mode() == "nopaper" && !PaperIn()) return InposCodes.NoPaper;
            if (Mode() == "nopaper_end") gone = !File.Exists(Path.Combine(dir, "paper"));
            // Types 0 and 2 are card closes; type 2 also writes the total to meal.txt.
            ending = true; endCard = (type == InposCodes.PayCard || type == InposCodes.PayMeal);
            if (type == InposCodes.PayMeal)
            {
                File.WriteAllText(Path.Combine(dir, "meal.txt"), toPay.ToString());
            }
            // A card close completes after 1500 ms and any other close after 600 ms, measured from
            // the next Tick that passes endAt.
            endAt = DateTime.Now.AddMilliseconds(endCard ? 1500 : 600);
            sale = endCard ? InposCodes.SaleWaitTx : InposCodes.SaleFinal;
            return InposCodes.NoError;
        }

        public int ReceiptData(uint t, ref InposReceipt r, ref InposTotals tt)
        {
            Log("receipt", r.zNo + "|" + r.receiptNo);
            try
            {
                string[] p = File.ReadAllText(Path.Combine(dir, "last.txt")).Split('|');
                // The data comes from the last completed close, not from r; a missing file or a
                // bad field returns 8.
                tt.totalAmount = tt.amountToPay = ulong.Parse(p[1]);
                tt.cashPaymentAmount = ulong.Parse(p[2]); tt.creditCardPaymentAmount = ulong.Parse(p[3]);
                return InposCodes.NoError;
            }
            catch { return InposCodes.InvalidOperation; }
        }

        public int CancelSale(uint t)
        {
            Log("cancel");
            if (ecr != InposCodes.EcrSale) return InposCodes.InvalidEcrState;
            if (ending && endCard) return InposCodes.InvalidSaleState;  // kart zaten gitti
            // Cancelling drops any pending non-card close and returns to idle without advancing
            // slip.
            ending = false; ecr = InposCodes.EcrMainMenu; sale = InposCodes.SaleIdle;
            return InposCodes.NoError;
        }

        public int SectionData(uint t, ref InposItem it)
        {
            int[] price = { 0, 0, 100, 1000, 2000, 0, 0, 0, 0 };
            if (it.section < 1 || it.section > 8) return InposCodes.InvalidOperation;
            // Sections 2 to 4 give multipliers 100, 1000 and 2000 and names such as "KDV10" for
            // section 3. Sections 1 and 5 to 8 get multiplier 0 and return 8.
            it.multiplier = (uint)price[it.section];
            it.name = Inpos.Z(price[it.section] > 0 ? ("KDV" + (price[it.section] / 100)) : "", 96);
            return price[it.section] > 0 ? InposCodes.NoError : InposCodes.InvalidOperation;
        }

        public int CheckPrinterPaper(uint t) { Log("paper"); return PaperIn() ? InposCodes.NoError : InposCodes.NoPaper; }

        public int XReport() { Log("x"); return InposCodes.NoError; }
        /// <summary>
        /// A Z report starts a new Z number and resets the slip counter to 0, so the next SaleState
        /// reports receipt 1.
        /// </summary>
        public int ZReport() { Log("z"); z++; slip = 0; return InposCodes.NoError; }
        public int CurrentZ(uint t, out uint n) { n = z; return InposCodes.NoError; }
        public int CurrentSlipNo(uint t, out uint n) { n = slip; return InposCodes.NoError; }
        public int ErrorDetail() { return 0; }
    }
}
