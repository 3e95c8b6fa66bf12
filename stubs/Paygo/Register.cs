/*
 * STAND-IN (stubs/Paygo): the register kept in memory behind the PAYGO_OKC stand-in. There is no
 * device here: EcrRegister plays one register with its cashier and mode, the open document, the
 * day's totals, the journal of closed documents, the Z records and the programmed departments,
 * PLUs, groups, header and currencies. Each operation returns the register's result code
 * (0 success; the other codes are those Utils.GetErrExplain explains) and leaves a short reason
 * in Reason. Amounts are whole kuruş, quantities thousandths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PAYGO_OKC.DataLayer;

namespace PAYGO_OKC.DataLayer
{
    /// <summary>
    /// Sales follow a fixed order of calls: Login puts a cashier in mode 02, Open starts a
    /// Document, Tran adds lines until the first Pay, Pay adds payments until the total is covered,
    /// and Close, or a Tran of type AA, moves the document into Journal. A document's Total and
    /// Sold are worked out again from its lines that are not voided on each read, so voiding a line
    /// lowers both at once. ZReport prints the totals of the documents carrying the current Z and
    /// keeps them as a ZRecord. It then moves Z on and resets receipt numbering, the drawer and PLU
    /// sales.
    /// </summary>
    public class SaleLine
    {
        public string Type, Name, Dep, Plu;
        public long Qty, Amount;
        public bool Voided;
    }

    public class Payment
    {
        public string Type, Name, Acquirer;
        public long Amount;
    }

    public class Document
    {
        public string Type;
        public int Z, No;
        public DateTime Time;
        public bool Voided;
        public List<SaleLine> Lines = new List<SaleLine>();
        public List<string> Notes = new List<string>();
        public List<Payment> Payments = new List<Payment>();
        public long Total { get { return Lines.Where(l => !l.Voided).Sum(l => l.Amount); } }
        public long Paid { get { return Payments.Sum(p => p.Amount); } }
        public int Sold { get { return Lines.Count(l => !l.Voided && l.Qty > 0); } }
    }

    public class ZRecord
    {
        public int Z, Receipts;
        public DateTime Time;
        public long Total;
        public string Text;
    }

    public class Department { public string Name; public int Vat; public long Price, Limit; }

    public class Plu { public string Barcode, Name, Group, StockControl; public long Price, Stock, Sold; }
}

namespace PAYGO_OKC.BusinessLogicLayer
{
    public class EcrRegister
    {
        public const int Ok = 0, Fail = 1, InSaleMode = 3, NotSaleMode = 4, NotEcho = 5, RemainAmount = 6,
            AlreadyVoided = 7, NotCloseDoc = 9, BadPayment = 11, Password = 203;

        public string Reason = "";
        public bool Paired;
        /// <summary>
        /// The serial number is a fixed value here, whereas a real register reports its own.
        /// </summary>
        public string Serial = "PGSIM0000001";
        public string Cashier;
        public string Mode = "03";
        public Document Doc;
        public int Z = 1, ReceiptNo, Trace;
        public long Drawer;
        public readonly List<Document> Journal = new List<Document>();
        public readonly List<ZRecord> ZRecords = new List<ZRecord>();
        public readonly string[] Header = new string[8];
        public readonly int[] Vat = { 1, 10, 20, 0, 0, 0, 0, 0 };
        public readonly Department[] Deps = new Department[8];
        public readonly SortedDictionary<int, Plu> Plus = new SortedDictionary<int, Plu>();
        public readonly Dictionary<string, string> Groups = new Dictionary<string, string>();
        public readonly string[,] Currencies = new string[8, 2];
        public readonly string[] Banks = { "0001 BANK 1", "0002 BANK 2" };
        public readonly string[] MealApps = { "MEAL CARD 1", "MEAL CARD 2" };

        public EcrRegister()
        {
            for (int i = 0; i < 8; i++) Deps[i] = new Department { Name = "DEPARTMENT " + (i + 1), Vat = i < 3 ? i + 1 : 1 };
        }

        private int R(int code, string why) { Reason = why; return code; }

        /// <summary>0 when a paired session with a cashier in sale mode can sell.</summary>
        public int SaleReady()
        {
            if (!Paired) return R(NotEcho, "NOT PAIRED");
            if (Cashier == null || Mode != "02") return R(NotSaleMode, "NO CASHIER IN SALE MODE");
            return Ok;
        }

        public int AdminReady()
        {
            if (!Paired) return R(NotEcho, "NOT PAIRED");
            if (Doc != null) return R(NotCloseDoc, "DOCUMENT OPEN");
            if (Mode != "03") return R(InSaleMode, "NOT IN ADMIN MODE");
            return Ok;
        }

        public int Login(string idx, string pwd)
        {
            if (!Paired) return R(NotEcho, "NOT PAIRED");
            if (pwd != "0000") return R(Password, "WRONG PASSWORD");
            Cashier = idx; Mode = "02";
            return R(Ok, "");
        }

        public int Logout()
        {
            if (Doc != null) return R(NotCloseDoc, "DOCUMENT OPEN");
            Cashier = null; Mode = "03";
            return R(Ok, "");
        }

        public int ChangeMode(string mode)
        {
            if (!Paired) return R(NotEcho, "NOT PAIRED");
            if (Doc != null) return R(NotCloseDoc, "DOCUMENT OPEN");
            if (mode != "02" && mode != "03") return R(Fail, "UNKNOWN MODE");
            if (mode == "02" && Cashier == null) return R(NotSaleMode, "NO CASHIER");
            Mode = mode;
            return R(Ok, "");
        }

        public static long Num(string s)
        {
            long v;
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        public static string Money(long v)
        {
            return (v < 0 ? "-" : "") + (Math.Abs(v) / 100) + "," + (Math.Abs(v) % 100).ToString("00");
        }

        public int Open(string type)
        {
            int rc = SaleReady();
            if (rc != Ok) return rc;
            if (Doc != null) return R(NotCloseDoc, "DOCUMENT ALREADY OPEN");
            string t = (type ?? "").Length >= 2 ? type.Substring(0, 2) : "";
            long n = Num(t);
            if (n < 0 || n > 8) return R(Fail, "UNKNOWN DOCUMENT TYPE");
            Doc = new Document { Type = t, Z = Z, No = ++ReceiptNo, Time = DateTime.Now };
            return R(Ok, "");
        }

        private int NeedDoc()
        {
            int rc = SaleReady();
            if (rc != Ok) return rc;
            if (Doc == null) return R(Fail, "NO OPEN DOCUMENT");
            if (Doc.Payments.Count > 0) return R(Fail, "PAYMENT STARTED");
            return Ok;
        }

        /// <summary>
        /// One transaction line: f holds the batch keys (ProType, DepId, PLUId, NONTAXId,
        /// Quantity, UnitPrice, Barcode, Rate, ItemName, Amount, FreeText); ItemName is plain text.
        /// </summary>
        public int Tran(Dictionary<string, string> f)
        {
            Func<string, string> g = k => f.ContainsKey(k) && f[k] != null ? f[k].Trim() : "";
            string type = g("ProType").Length >= 2 ? g("ProType").Substring(0, 2) : "";
            int rc = NeedDoc();
            if (rc != Ok) return rc;
            var live = Doc.Lines.Where(l => !l.Voided).ToList();
            long qty = g("Quantity").Length > 0 ? Num(g("Quantity")) : 1000;
            long price = g("UnitPrice").Length > 0 ? Num(g("UnitPrice")) : -1;
            long amount = g("Amount").Length > 0 ? Num(g("Amount")) : -1;
            switch (type)
            {
                case "A1":
                    Doc.Notes.Add(g("FreeText"));
                    return R(Ok, "");
                case "A2":
                case "A3":
                    string name, dep = "", plu = "";
                    if (type == "A2")
                    {
                        long d = Num(g("DepId"));
                        if (d < 1 || d > 8) return R(Fail, "UNKNOWN DEPARTMENT");
                        dep = d.ToString("00");
                        name = g("ItemName").Length > 0 ? g("ItemName") : Deps[d - 1].Name;
                        if (price < 0) price = amount >= 0 && g("Quantity").Length == 0 ? amount : Deps[d - 1].Price;
                    }
                    else
                    {
                        Plu p = null;
                        long pn = Num(g("PLUId"));
                        if (pn >= 0 && Plus.ContainsKey((int)pn)) p = Plus[(int)pn];
                        else if (g("Barcode").Length > 0) p = Plus.Values.FirstOrDefault(x => x.Barcode == g("Barcode"));
                        if (p == null) return R(Fail, "UNKNOWN PLU");
                        plu = Plus.First(x => x.Value == p).Key.ToString("0000");
                        name = p.Name;
                        if (price < 0) price = p.Price;
                        p.Sold += qty;
                        if (p.StockControl == "1") p.Stock -= qty / 1000;
                    }
                    if (qty <= 0 || price <= 0) return R(Fail, "NO PRICE OR QUANTITY");
                    long sum = (long)Math.Round(price * qty / 1000.0, MidpointRounding.AwayFromZero);
                    if (dep.Length > 0 && Deps[int.Parse(dep) - 1].Limit > 0 && sum > Deps[int.Parse(dep) - 1].Limit)
                        return R(Fail, "DEPARTMENT LIMIT EXCEEDED");
                    Doc.Lines.Add(new SaleLine { Type = type, Name = name, Dep = dep, Plu = plu, Qty = qty, Amount = sum });
                    return R(Ok, "");
                case "A4":
                case "A5":
                case "A6":
                    if (live.Count == 0) return R(Fail, "NO ITEM SOLD");
                    long adj = type == "A4" ? amount : (long)Math.Round(live.Last().Amount * Num(g("Rate")) / 100.0, MidpointRounding.AwayFromZero);
                    if (adj <= 0) return R(Fail, "NO AMOUNT OR RATE");
                    if (type != "A6" && adj > Doc.Total) return R(Fail, "DISCOUNT OVER TOTAL");
                    Doc.Lines.Add(new SaleLine { Type = type, Name = type == "A6" ? "INCREMENT" : "DISCOUNT", Amount = type == "A6" ? adj : -adj });
                    return R(Ok, "");
                case "A7":
                    Doc.Notes.Add("SUBTOTAL " + Money(Doc.Total));
                    return R(Ok, "");
                case "A8":
                case "A9":
                    SaleLine hit = type == "A8" ? Doc.Lines.LastOrDefault()
                        : live.LastOrDefault(l => l.Qty > 0 && ((g("DepId").Length > 0 && l.Dep == g("DepId").PadLeft(2, '0')) || (g("PLUId").Length > 0 && l.Plu == g("PLUId").PadLeft(4, '0'))));
                    if (hit == null) return R(Fail, "NO ITEM TO VOID");
                    if (hit.Voided) return R(AlreadyVoided, "ITEM ALREADY VOIDED");
                    hit.Voided = true;
                    return R(Ok, "");
                case "AA":
                    Doc.Voided = true;
                    Journal.Add(Doc);
                    Doc = null;
                    return R(Ok, "");
                case "AB":
                    if (amount <= 0) return R(Fail, "NO AMOUNT");
                    Doc.Lines.Add(new SaleLine { Type = type, Name = g("ItemName").Length > 0 ? g("ItemName") : "NON-TAX " + g("NONTAXId"), Qty = 1000, Amount = amount });
                    return R(Ok, "");
            }
            return R(Fail, "UNKNOWN PROCESS TYPE");
        }

        public int Pay(string type, string amount)
        {
            int rc = SaleReady();
            if (rc != Ok) return rc;
            if (Doc == null) return R(Fail, "NO OPEN DOCUMENT");
            if (Doc.Total <= 0) return R(Fail, "NO ITEM SOLD");
            long code = Num((type ?? "").Length >= 2 ? type.Substring(0, 2) : "");
            if (code < 1 || code > 7 + MealApps.Length) return R(BadPayment, "INVALID PAYMENT TYPE");
            long a = Num(amount);
            if (a <= 0) return R(Fail, "NO AMOUNT");
            if (Doc.Paid >= Doc.Total) return R(Fail, "ALREADY PAID");
            string[] names = { "CASH", "CREDIT CARD", "GIFT", "TRANSFER", "SOCIAL", "CHEQUE", "OPEN ACCOUNT" };
            Doc.Payments.Add(new Payment
            {
                Type = code.ToString("00"),
                Name = code <= 7 ? names[code - 1] : MealApps[code - 8],
                Acquirer = code == 2 ? Banks[0].Substring(0, 4) : "",
                Amount = a
            });
            if (code == 1) Drawer += Math.Min(a, Doc.Total - (Doc.Paid - a));
            return R(Ok, "");
        }

        public int Close(string note)
        {
            int rc = SaleReady();
            if (rc != Ok) return rc;
            if (Doc == null) return R(Fail, "NO OPEN DOCUMENT");
            if (Doc.Total > 0 && Doc.Paid < Doc.Total) return R(RemainAmount, "UNPAID AMOUNT REMAINS");
            if (!string.IsNullOrEmpty(note)) Doc.Notes.Add(note);
            Journal.Add(Doc);
            Doc = null;
            return R(Ok, "");
        }

        public string Text(Document d)
        {
            var sb = new StringBuilder();
            foreach (string h in Header) if (h != null) sb.Append(h).Append('\n');
            sb.Append(d.Time.ToString("dd.MM.yyyy HH:mm:ss")).Append("  DOC ").Append(d.Type).Append('\n');
            foreach (SaleLine l in d.Lines)
                sb.Append(l.Voided ? "VOID " : "").Append(l.Name)
                  .Append(l.Qty > 0 ? " " + (l.Qty / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " X" : "")
                  .Append("  ").Append(Money(l.Amount)).Append('\n');
            foreach (string n in d.Notes) sb.Append(n).Append('\n');
            sb.Append("TOTAL  ").Append(Money(d.Total)).Append('\n');
            foreach (Payment p in d.Payments) sb.Append(p.Name).Append("  ").Append(Money(p.Amount)).Append('\n');
            if (d.Paid > d.Total) sb.Append("CHANGE  ").Append(Money(d.Paid - d.Total)).Append('\n');
            if (d.Voided) sb.Append("*** VOIDED ***\n");
            sb.Append("Z NO ").Append(d.Z.ToString("0000")).Append("  RECEIPT NO ").Append(d.No.ToString("0000")).Append('\n');
            return sb.ToString();
        }

        public IEnumerable<Document> Today { get { return Journal.Where(d => d.Z == Z); } }

        public string Totals(string title)
        {
            var live = Today.Where(d => !d.Voided).ToList();
            var sb = new StringBuilder(title).Append('\n');
            sb.Append("DATE ").Append(DateTime.Now.ToString("dd.MM.yyyy HH:mm")).Append("  Z NO ").Append(Z.ToString("0000")).Append('\n');
            sb.Append("RECEIPTS ").Append(live.Count).Append("  VOIDED ").Append(Today.Count(d => d.Voided)).Append('\n');
            foreach (var g in live.SelectMany(d => d.Payments).GroupBy(p => p.Name))
                sb.Append(g.Key).Append("  ").Append(Money(g.Sum(p => p.Amount))).Append('\n');
            for (int v = 0; v < 8; v++)
            {
                long s = live.SelectMany(d => d.Lines).Where(l => !l.Voided && l.Dep.Length > 0 && Deps[int.Parse(l.Dep) - 1].Vat == v + 1).Sum(l => l.Amount);
                if (s != 0) sb.Append("VAT %").Append(Vat[v]).Append("  ").Append(Money(s)).Append('\n');
            }
            sb.Append("TOTAL  ").Append(Money(live.Sum(d => d.Total))).Append('\n');
            sb.Append("DRAWER  ").Append(Money(Drawer)).Append('\n');
            return sb.ToString();
        }

        public int ZReport(out string text)
        {
            text = Totals("Z REPORT");
            var rec = new ZRecord { Z = Z, Time = DateTime.Now, Receipts = Today.Count(d => !d.Voided), Total = Today.Where(d => !d.Voided).Sum(d => d.Total), Text = text };
            ZRecords.Add(rec);
            foreach (Plu p in Plus.Values) p.Sold = 0;
            Z++; ReceiptNo = 0; Drawer = 0;
            return R(Ok, "");
        }
    }
}
