/*
 * STAND-IN (stubs/Token): the Beko / Token register library IntegrationHub.dll, which the bridge's
 * Token adapter (Belrevex.OkcBridge/src/TokenAdapter.cs) loads by reflection from uretici/token or from the path in
 * BELREVEX_TOKEN_DLL. The maker's library and the USB register are not available here. This is a
 * plain register kept in memory with only the members the adapter calls: the device reports itself
 * connected once the state callback is set, the fiscal info lists its VAT sections, a basket is
 * checked against those sections and its payments and closed as a receipt with the register's own
 * receipt and Z counters, and every reply goes back through the serial callback, in order, on a
 * thread of its own as a USB link would deliver it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IntegrationHub
{
    public delegate int DeviceStateCallback(bool connected, string fiscalId);
    public delegate int SerialInCallback(int type, string value);

    public sealed class POSCommunication
    {
        // Reply types on the serial link: 1 basket taken, 3 receipt closed, 10 payment taken.
        const int BasketReply = 1, ReceiptReply = 3, PaymentReply = 10;
        const string FiscalId = "TK30000001";
        // Sections: number, VAT id, rate times 100.
        static readonly long[][] Sections = { new long[] { 1, 1, 0 }, new long[] { 2, 2, 100 }, new long[] { 3, 3, 1000 }, new long[] { 4, 4, 2000 } };
        static readonly object Lk = new object();
        static POSCommunication _one;

        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        SerialInCallback serial;
        Task link = Task.FromResult(0);
        long receiptNo, zNo = 1, due, paid, txn = 100000;
        bool open;
        readonly List<Dictionary<string, object>> payments = new List<Dictionary<string, object>>();

        public static POSCommunication getInstance(string company)
        {
            if (string.IsNullOrEmpty(company)) throw new ArgumentException("company");
            lock (Lk) return _one ?? (_one = new POSCommunication());
        }

        public void setDeviceStateCallback(DeviceStateCallback cb)
        {
            // The register is already on the cable: it reports itself as soon as someone listens.
            lock (Lk) link = link.ContinueWith(_ => cb(true, FiscalId));
        }

        public void setSerialInCallback(SerialInCallback cb) { serial = cb; }

        /// <summary>0 is the X30TR, which takes the payments inside the basket.</summary>
        public int getActiveDeviceIndex() { return 0; }

        public string getFiscalInfo()
        {
            return js.Serialize(new Dictionary<string, object> {
                { "fiscalId", FiscalId },
                { "sections", Sections.Select(s => new Dictionary<string, object> { { "sectionNo", s[0] }, { "vatID", s[1] }, { "taxPercent", s[2] } }).ToList() } });
        }

        public int sendBasket(string json)
        {
            lock (Lk)
            {
                if (open) return 0;
                var b = js.Deserialize<Dictionary<string, object>>(json);
                var items = List(b, "items");
                if (items.Count == 0) return 0;
                long total = 0;
                foreach (var it in items)
                {
                    if (!Sections.Any(s => s[0] == N(it, "sectionNo") && s[2] == N(it, "taxPercent"))) return 0;
                    total += (long)Math.Round(N(it, "price") * N(it, "quantity") / 1000.0, MidpointRounding.AwayFromZero);
                }
                object adj;
                if (b.TryGetValue("adjust", out adj) && adj is Dictionary<string, object>)
                {
                    var a = (Dictionary<string, object>)adj;
                    total += N(a, "discountOrSurcharge") == 0 ? -N(a, "value") : N(a, "value");
                }
                if (total <= 0) return 0;
                open = true; due = total; paid = 0; payments.Clear();
                if (!b.ContainsKey("paymentItems")) { Reply(BasketReply, Status(0)); return 1; }
                foreach (var p in List(b, "paymentItems")) Pay(p);
                if (open) { open = false; Reply(ReceiptReply, new Dictionary<string, object> { { "status", 1L }, { "message", "Ödemeler fiş toplamını tutmuyor." } }); }
                return 1;
            }
        }

        public int sendPayment(string json)
        {
            lock (Lk)
            {
                var p = js.Deserialize<Dictionary<string, object>>(json);
                if (!open) return 0;
                object v;
                if (p.TryGetValue("isVoid", out v) && v is bool && (bool)v)
                {
                    open = false;
                    Reply(ReceiptReply, Status(99));
                    return 1;
                }
                Pay(p);
                if (open) Reply(PaymentReply, Status(0));
                return 1;
            }
        }

        // Takes one payment; the receipt closes when the amount due is covered.
        void Pay(Dictionary<string, object> p)
        {
            var item = new Dictionary<string, object>(p);
            if (N(p, "type") == 3) item["TxnNo"] = ++txn;
            payments.Add(item);
            paid += N(p, "amount");
            if (paid < due) return;
            open = false;
            receiptNo++;
            Reply(ReceiptReply, new Dictionary<string, object> {
                { "status", 0L }, { "receiptNo", receiptNo }, { "zNo", zNo }, { "UUID", Guid.NewGuid().ToString() },
                { "amount", due }, { "paymentItems", payments.ToList() } });
        }

        void Reply(int type, Dictionary<string, object> body)
        {
            string text = js.Serialize(body);
            SerialInCallback cb = serial;
            if (cb != null) link = link.ContinueWith(_ => cb(type, text));
        }

        static Dictionary<string, object> Status(long st) { return new Dictionary<string, object> { { "status", st } }; }

        static long N(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null && !(v is string) ? Convert.ToInt64(v) : 0;
        }

        static List<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is IEnumerable && !(v is string)
                ? ((IEnumerable)v).OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
        }
    }
}
