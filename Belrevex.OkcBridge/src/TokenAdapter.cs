/*
 * Drives a Beko / Token fiscal register through a vendor .NET library that is loaded by reflection
 * at run time, behind the IOkcAdapter contract. Load creates one process-wide POSCommunication
 * object and registers two callbacks. The state callback keeps the connected flag, the fiscal
 * number and the tax sections current, and the serial callback pushes every device reply into a
 * bounded queue. Sale builds a basket JSON from the request and sends it, optionally sends the
 * payments one by one, then waits on that queue for a receipt reply. All adapter state is static,
 * so every TokenAdapter instance shares one device session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// TokenAdapter reports every outcome as a SaleResult status instead of throwing: approved,
    /// failed, declined or unknown, where unknown means a receipt may already have been printed on
    /// the device.
    /// </summary>
    public interface IOkcAdapter
    {
        string Id { get; }
        string Name { get; }
        bool Implemented { get; }
        string Detail(BridgeConfig c);
        SaleResult Pair(BridgeConfig c);
        SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct);
        SaleResult Check(BridgeConfig c);
        SaleResult Report(string type, BridgeConfig c);
    }

    public interface IPaperResumable
    {
        SaleResult Resume(BridgeConfig c, string txId, string docId);
        string Abort(BridgeConfig c, string docId);
    }

    public interface IPaygoApi
    {
        int Call(string method, object[] args, out Dictionary<string, string> rsp);
    }

    // Ödeme EndSale tipleri: 01 nakit, 03 kart, 07 yemek kartı.
    public sealed class TokenAdapter : IOkcAdapter
    {
        /// <summary>
        /// Passed as the only argument to the library's getInstance factory when the library is
        /// loaded.
        /// </summary>
        public const string Company = "BELREVEX BILISIM";
        /// <summary>
        /// Serializes Load and the replacement of the cached section list.
        /// </summary>
        static readonly object Lk = new object();
        static object _comm;                 // POSCommunication instance
        static Type _type;
        /// <summary>
        /// Last load failure text, shown by Detail, Check, Pair and Sale; it is cleared after a
        /// successful load.
        /// </summary>
        static string _loadError = "";
        /// <summary>
        /// Set by the connect callback, which also resets _fiscalAt to MinValue so that the next
        /// non-forced Fiscal call refreshes the sections.
        /// </summary>
        static string _fiscalId = "";
        static List<Dictionary<string, object>> _sections = new List<Dictionary<string, object>>();
        static DateTime _fiscalAt = DateTime.MinValue;
        static Delegate _stateCb, _serialCb;                 // GC'den korunsun
        /// <summary>
        /// Replies keyed by the device's reply type, bounded to 256 entries; TryAdd never blocks
        /// the library callback, and a reply that arrives while the queue is full is not queued.
        /// </summary>
        static readonly System.Collections.Concurrent.BlockingCollection<KeyValuePair<int, string>> Inbox =
            new System.Collections.Concurrent.BlockingCollection<KeyValuePair<int, string>>(256);
        /// <summary>
        /// Volatile because the library's callback writes it and WaitConnected polls it from
        /// another thread.
        /// </summary>
        static volatile bool _connected;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string path);

        public string Id { get { return "token"; } }
        public string Name { get { return "Beko / Token (X30TR, 300TR)"; } }

        // Ortam değişkeni verilmişse kütüphanenin mutlak yolu olarak kullanılır.
        public static string DllPath { get { return System.IO.Path.Combine(Belrevex.OkcBridge.Adapters.VendorDir("token"), "IntegrationHub.dll"); } }
        static string ResolveDll() { string p = Environment.GetEnvironmentVariable("BELREVEX_TOKEN_DLL"); return string.IsNullOrEmpty(p) ? DllPath : p; }
        /// <summary>
        /// Only checks that the file exists, so Load can still fail afterwards, for example with a
        /// bitness mismatch.
        /// </summary>
        public bool Implemented { get { return System.IO.File.Exists(ResolveDll()); } }

        /// <summary>
        /// Idempotent: after the first success it returns true at once, and the lock keeps
        /// concurrent callers from creating two instances or registering callbacks twice.
        /// </summary>
        static bool Load()
        {
            lock (Lk)
            {
                if (_comm != null) return true;
                string dll = ResolveDll();
                if (!System.IO.File.Exists(dll)) { _loadError = "Token kütüphanesi (IntegrationHub.dll) bulunamadı: " + System.IO.Path.GetDirectoryName(dll); return false; }
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(dll);
                    // Lets Windows resolve native libraries that sit next to IntegrationHub.dll
                    // when the assembly loads them.
                    try { SetDllDirectory(dir); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
                    var asm = System.Reflection.Assembly.LoadFrom(dll);
                    // The true argument makes a missing type throw, so the failure is reported
                    // through the catch below.
                    _type = asm.GetType("IntegrationHub.POSCommunication", true);
                    _comm = _type.GetMethod("getInstance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                                 .Invoke(null, new object[] { Company });
                    _stateCb = Hook("setDeviceStateCallback", "OnState");
                    _serialCb = Hook("setSerialInCallback", "OnSerial");
                    _loadError = "";
                    Bridge.Log("Token kütüphanesi yüklendi (" + asm.GetName().Version + ").");
                    return true;
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown inside getInstance, so the inner one
                    // carries the useful message.
                    var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    _comm = null;
                    _loadError = "Token kütüphanesi yüklenemedi: " + inner.Message + (inner is BadImageFormatException ? " (32/64 bit uyumsuzluğu: kütüphanenin x86 / x64 sürümünü kontrol edin)" : "");
                    Bridge.Log(_loadError);
                    return false;
                }
            }
        }

        // Callback tipi int dönüyorsa "I", dönmüyorsa "V" işleyicisi bağlanır.
        static Delegate Hook(string setter, string handler)
        {
            // The delegate type is read from the setter's first parameter, so the handler
            // signature must match whatever the loaded library declares; the delegate is returned
            // so the caller can keep it referenced.
            var set = _type.GetMethod(setter);
            Type dt = set.GetParameters()[0].ParameterType;
            bool returnsInt = dt.GetMethod("Invoke").ReturnType == typeof(int);
            var m = typeof(TokenAdapter).GetMethod(handler + (returnsInt ? "I" : "V"), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Delegate d = Delegate.CreateDelegate(dt, m);
            set.Invoke(_comm, new object[] { d });
            return d;
        }
        static void OnStateV(bool connected, string id) { OnStateI(connected, id); }
        /// <summary>
        /// Runs on the library's thread and returns 1 to it; fiscal info is fetched on a background
        /// task so the callback returns promptly, and failures there are only logged.
        /// </summary>
        static int OnStateI(bool connected, string id)
        {
            _connected = connected;
            if (connected) { _fiscalId = id ?? ""; _fiscalAt = DateTime.MinValue; }
            Bridge.Log("Token cihazı " + (connected ? "bağlandı · mali no " + id : "ayrıldı") + ".");
            if (connected) System.Threading.Tasks.Task.Run(() => { try { Fiscal(true); } catch (Exception ex) { Bridge.Log("Mali bilgi alınamadı: " + ex.Message); } });
            return 1;
        }
        static void OnSerialV(int type, string value) { OnSerialI(type, value); }
        static int OnSerialI(int type, string value)
        {
            string v = value == null ? "" : new string(value.ToCharArray());
            Bridge.Log("Token yanıtı tür " + type + ": " + (v.Length > 300 ? v.Substring(0, 300) + "…" : v));
            // Every reply is queued, whatever its type, and Next discards the types a caller is
            // not waiting for.
            Inbox.TryAdd(new KeyValuePair<int, string>(type, v));
            return 1;
        }

        /// <summary>
        /// Looks up the member by name on each call, so any exception from the library arrives
        /// wrapped in TargetInvocationException.
        /// </summary>
        static object Call(string name, params object[] args) { return _type.GetMethod(name).Invoke(_comm, args); }

        /// <summary>
        /// Any failure counts as 0; elsewhere 1 is shown as 300TR and selects the two-step payment
        /// flow in Sale.
        /// </summary>
        static int DeviceIndex()
        {
            try { return Convert.ToInt32(Call("getActiveDeviceIndex")); } catch { return 0; }
        }

        static void Fiscal(bool force)
        {
            // A non-forced call reuses sections fetched within the last 30 minutes, but only if at
            // least one was found.
            if (!force && _fiscalAt > DateTime.Now.AddMinutes(-30) && _sections.Count > 0) return;
            var t = System.Threading.Tasks.Task.Run(() => Call("getFiscalInfo"));
            // On timeout the getFiscalInfo task keeps running in the background, and its result is
            // ignored.
            if (!t.Wait(20000)) throw new Exception("Cihaz mali bilgileri 20 saniyede göndermedi.");
            var json = t.Result as string;
            if (string.IsNullOrEmpty(json)) throw new Exception("Cihaz mali bilgileri boş döndü.");
            var r = MiniJson.Obj(json);
            var secs = new List<Dictionary<string, object>>();
            object o;
            if (r.TryGetValue("sections", out o) && o is List<object>)
                foreach (var s in (List<object>)o) { var sd = s as Dictionary<string, object>; if (sd != null) secs.Add(sd); }
            // The list is swapped as a whole, so readers see either the old set or the new one.
            lock (Lk) { _sections = secs; _fiscalAt = DateTime.Now; }
        }

        static bool WaitConnected(int ms)
        {
            // Polls every 200 ms until the callback reports a connection or the time runs out.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!_connected && DateTime.Now < end) Thread.Sleep(200);
            return _connected;
        }

        public string Detail(BridgeConfig c)
        {
            if (!Implemented) return "Token kütüphanesi (IntegrationHub.dll) şu klasöre konmalı: " + Belrevex.OkcBridge.Adapters.VendorDir("token") + ". Kütüphane Token geliştirici sayfasından (Token X Connect Kablolu) alınır.";
            if (!Load()) return _loadError;
            if (!_connected) return "Cihaz bağlı değil. USB kablosunu takın, cihaz satış ekranında olsun; cihazda çıkan bağlantı iznini onaylayın.";
            // taxPercent is stored times 100, so sections of 1800 and 1800 collapse into a single
            // "%18".
            string rates = string.Join(", ", _sections.Select(s => "%" + (MiniJson.N(s, "taxPercent") / 100.0).ToString("0.##", CultureInfo.InvariantCulture)).Distinct().ToArray());
            return (DeviceIndex() == 1 ? "300TR" : "X30TR") + " bağlı · Mali no " + _fiscalId + (rates.Length > 0 ? " · KDV " + rates : "");
        }

        // Hızlı (cihaza yazmadan): kütüphane yüklü + cihaz bağlı + eşleştirilmiş mi.
        public SaleResult Check(BridgeConfig c)
        {
            // Never writes to the device; unlike Pair it waits only 3 seconds and does not refresh
            // the sections.
            if (!Implemented) return SaleResult.Of("failed", Detail(c));
            if (!Load()) return SaleResult.Of("failed", _loadError);
            if (!WaitConnected(3000)) return SaleResult.Of("failed", "Beko / Token cihazı bağlı değil. USB kablosunu ve cihazın açık olduğunu kontrol edin.");
            return SaleResult.Of(c.Paired ? "approved" : "failed", c.Paired ? Detail(c) : "Cihaz bağlı ama eşleştirilmedi. " + Detail(c));
        }

        public SaleResult Report(string type, BridgeConfig c)
        {
            return SaleResult.Of("failed", "Beko / Token cihazında X ve Z raporunu cihazın kendi menüsünden alın.");
        }

        public SaleResult Pair(BridgeConfig c)
        {
            if (!Implemented) return SaleResult.Of("failed", Detail(c));
            if (!Load()) return SaleResult.Of("failed", _loadError);
            if (!WaitConnected(15000)) return SaleResult.Of("failed", "Cihaz bulunamadı. USB kablosunu takın, cihazda bağlantı iznini onaylayın ve cihazın satış ekranında olduğundan emin olun.");
            try { Fiscal(true); } catch (Exception ex) { return SaleResult.Of("failed", "Cihaz bağlı ama mali bilgiler alınamadı: " + ex.Message); }
            // Mutates the passed config; DeviceSerial takes the fiscal number reported by the last
            // connect callback.
            c.Paired = true; c.PairedAt = DateTime.Now.ToString("o"); c.DeviceSerial = _fiscalId;
            return SaleResult.Of("approved", "Eşleşti · " + Detail(c));
        }

        // --- sepet / ödeme kurgu ---
        static long K(double tl) { return (long)Math.Round(tl * 100.0, MidpointRounding.AwayFromZero); }

        static Dictionary<string, object> SectionFor(double vat)
        {
            // A rate of 18 becomes 1800 and is matched exactly against taxPercent; a rate with no
            // section returns null.
            long want = (long)Math.Round(vat * 100);
            lock (Lk) return _sections.FirstOrDefault(s => (long)MiniJson.N(s, "taxPercent") == want);
        }

        /// <summary>
        /// A section lookup that returns null aborts the whole basket with an error rather than
        /// skipping the line.
        /// </summary>
        public static Dictionary<string, object> Basket(SaleRequest r, Func<double, Dictionary<string, object>> section, bool withPayments, out string error)
        {
            error = "";
            var items = new List<object>();
            long netSum = 0;
            foreach (var l in r.Lines)
            {
                long amt = K(l.Total);
                // Lines whose total rounds to zero kuruş are dropped before the section check, so
                // their VAT rate needs no section.
                if (amt == 0) continue;
                var sec = section(l.Vat);
                if (sec == null) { error = "Cihazda %" + l.Vat.ToString("0.##", CultureInfo.InvariantCulture) + " KDV oranlı kısım tanımlı değil. Cihazın kısım (departman) ayarlarına bu oranı ekletin."; return null; }
                // A blank name becomes URUN, and names are cut to 32 characters.
                string nm = ((l.Name ?? "").Trim().Length == 0) ? "URUN" : (l.Name ?? "").Trim();
                if (nm.Length > 32) nm = nm.Substring(0, 32);
                long qty = (long)Math.Round(l.Qty * 1000.0);     // miktar = adet x1000
                long up = K(l.UnitPrice);
                // Keeps quantity times price only if it reproduces the line total: 1.5 at 3.33
                // gives 1500 and 333, and 333 × 1500 / 1000 = 499.5 rounds to 500, matching 5.00;
                // otherwise the line is sent as quantity 1 at the line total.
                if (qty <= 0 || up <= 0 || (long)Math.Round(up * qty / 1000.0, MidpointRounding.AwayFromZero) != amt) { qty = 1000; up = amt; }
                items.Add(MiniJson.O(
                    "barcode", l.Barcode ?? "", "name", nm, "pluNo", 0L,
                    "price", up, "sectionNo", (long)MiniJson.N(sec, "sectionNo"), "taxPercent", (long)MiniJson.N(sec, "taxPercent"),
                    "type", 0L, "unit", string.IsNullOrEmpty(l.Unit) ? "Adet" : l.Unit, "vatID", (long)MiniJson.N(sec, "vatID"), "limit", 0L,
                    "quantity", qty, "paymentType", 0L));
                netSum += amt;
            }
            if (items.Count == 0) { error = "Fişte tutarı olan ürün yok."; return null; }
            long gross = K(r.Total);
            var basket = MiniJson.O(
                "basketID", Guid.NewGuid().ToString(),
                "createInvoice", false, "documentType", 0L, "taxFreeAmount", 0L, "isVoid", false,
                "items", items, "isWayBill", false,
                "note", r.ReceiptNo.Length > 0 ? "BelvaTor Fis: " + r.ReceiptNo : "");
            // Lines summing to 10500 against a total of 10000 give adj 500, sent as a discount; a
            // negative difference is sent as a surcharge.
            long adj = netSum - gross;                 // >0 iskonto, <0 artırım
            if (adj != 0)
                basket["adjust"] = MiniJson.O(
                    "description", adj > 0 ? "INDIRIM" : "ARTIRIM",
                    "discountOrSurcharge", adj > 0 ? 0L : 1L,
                    "type", 0L, "value", Math.Abs(adj));
            // Left out when payments are sent one by one after the basket is confirmed.
            if (withPayments) basket["paymentItems"] = Payments(r).Cast<object>().ToList();
            return basket;
        }

        /// <summary>
        /// Unknown or null brands give 0, which Sale rejects before talking to the device.
        /// </summary>
        public static int MealOperator(string brand)
        {
            switch ((brand ?? "").ToLowerInvariant())
            {
                case "setcard": return 1003;
                case "pluxee": return 1004;
                case "token flex": return 1005;
                case "metropol": return 1006;
                default: return 0;
            }
        }

        public static List<Dictionary<string, object>> Payments(SaleRequest r)
        {
            // The meal amount is capped at what the card leaves: total 100.00, card 30.00 and meal
            // 50.00 give 5000 meal, 2000 cash and 3000 card, and cash is always the remainder.
            long total = K(r.Total);                  // gerçek tutar (kart + nakit + yemek kartı)
            long card = K(r.Card);
            long meal = Math.Min(total - card, K(r.Meal));
            long cash = total - card - meal;
            var list = new List<Dictionary<string, object>>();
            if (meal > 0) list.Add(MiniJson.O("description", "YEMEK KARTI", "amount", meal, "type", 7L, "operatorId", (long)MealOperator(r.MealBrand)));
            if (cash > 0) list.Add(MiniJson.O("description", "NAKIT", "amount", cash, "type", 1L));
            if (card > 0) list.Add(MiniJson.O("description", "KREDI KARTI", "amount", card, "type", 3L));
            // A zero total still sends one cash payment of the full amount.
            if (list.Count == 0) list.Add(MiniJson.O("description", "NAKIT", "amount", total, "type", 1L));
            return list;
        }

        // Cihazın yanıt kuyruğundan bekle (iptal kontrolü aralıklı)
        static KeyValuePair<int, string>? Next(CancellationToken ct, DateTime end, params int[] types)
        {
            while (DateTime.Now < end)
            {
                KeyValuePair<int, string> kv;
                int ms = (int)Math.Max(1, Math.Min(500, (end - DateTime.Now).TotalMilliseconds));
                if (Inbox.TryTake(out kv, ms))
                { if (types.Contains(kv.Key)) return kv; }
                else if (ct.IsCancellationRequested) return null;
            }
            return null;
        }

        /// <summary>
        /// Reply JSON that cannot be parsed gives unknown, because the receipt may have been
        /// printed anyway.
        /// </summary>
        static SaleResult FromReceipt(string json)
        {
            Dictionary<string, object> r;
            try { r = MiniJson.Obj(json); } catch { return SaleResult.Of("unknown", "Cihaz yanıtı okunamadı. Cihazdan fişin kesilip kesilmediğini kontrol edin."); }
            long st = (long)MiniJson.N(r, "status");
            // Status 99 counts as a cancelled receipt and any other non-zero status as a decline,
            // with the device's message when it sends one.
            if (st == 99) return SaleResult.Of("failed", "Fiş cihazda iptal edildi.");
            if (st != 0) return SaleResult.Of("declined", MiniJson.S(r, "message").Length > 0 ? MiniJson.S(r, "message") : "Ödeme cihazda tamamlanmadı.");
            var sr = new SaleResult
            {
                Status = "approved",
                Message = "Mali fiş kesildi.",
                FiscalNo = ((long)MiniJson.N(r, "receiptNo")).ToString("0000"),
                ZNo = ((long)MiniJson.N(r, "zNo")).ToString("0000"),
                EkuNo = MiniJson.S(r, "UUID")
            };
            object o;
            if (r.TryGetValue("paymentItems", out o) && o is List<object>)
                foreach (var pio in (List<object>)o)
                {
                    var pi = pio as Dictionary<string, object>;
                    // Only card payments (type 3) give an auth code, taken from TxnNo; if several
                    // are present, the last one wins.
                    if (pi != null && (long)MiniJson.N(pi, "type") == 3) { sr.AuthCode = ((long)MiniJson.N(pi, "TxnNo")).ToString(); sr.CardInfo = MiniJson.S(pi, "description"); }
                }
            return sr;
        }

        /// <summary>
        /// Results before sendBasket succeeds are failed; after that, a missing or unclear reply
        /// gives unknown, since the device may have printed the receipt.
        /// </summary>
        public SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            if (!Implemented) return SaleResult.Of("failed", "Token kütüphanesi kurulu değil.");
            // Half a kuruş or less of meal payment counts as none, so a zero meal amount never
            // needs a known brand.
            if (r.Meal > 0.004 && MealOperator(r.MealBrand) == 0)
                return SaleResult.Of("failed", r.MealBrand + " yemek kartı bu yazarkasaya henüz gönderilemiyor; ödemeyi cihazdaki yemek kartı uygulamasından alıp satışı nakit/kart olarak kaydedin.");
            if (!Load()) return SaleResult.Of("failed", _loadError);
            if (!WaitConnected(3000)) return SaleResult.Of("failed", "Beko / Token cihazı bağlı değil. USB kablosunu ve cihazın açık olduğunu kontrol edin.");
            try { Fiscal(false); } catch (Exception ex) { return SaleResult.Of("failed", "Cihaz mali bilgileri alınamadı: " + ex.Message); }
            bool isVisionDevice = DeviceIndex() == 1;
            var pays = Payments(r);
            // Only the 300TR takes payments one at a time, and only when there is more than one;
            // otherwise they go inside the basket.
            bool twoSteps = isVisionDevice && pays.Count > 1;
            string bErr;
            var basket = Basket(r, SectionFor, !twoSteps, out bErr);
            if (basket == null) return SaleResult.Of("failed", bErr);
            KeyValuePair<int, string> junk;
            // Drains replies left from earlier sales so that they cannot be mistaken for this
            // sale's answer.
            while (Inbox.TryTake(out junk)) { }
            // The request's timeout overrides the config's, and either is raised to at least 10
            // seconds; one deadline covers every wait below.
            var end = DateTime.Now.AddSeconds(Math.Max(10, r.TimeoutSec > 0 ? r.TimeoutSec : c.TimeoutSec));
            int sent;
            try { sent = Convert.ToInt32(Call("sendBasket", MiniJson.Write(basket))); }
            catch (Exception ex) { return SaleResult.Of("unknown", "Cihazla iletişim kesildi: " + (ex.InnerException ?? ex).Message + ". Cihazdan fişin durumunu kontrol edin."); }
            if (sent != 1)
                return SaleResult.Of("failed", "Cihaz sepeti kabul etmedi. Cihazın satış ekranında olduğundan emin olup tekrar deneyin.");
            if (twoSteps)
            {
                try
                {
                // Reply 1 acknowledges the basket, and 9 means the sale screen is not open.
                var bk = Next(ct, end, 1, 9);
                if (bk == null) return SaleResult.Of("unknown", "Cihaz sepet onayı vermedi.");
                if (bk.Value.Key == 9) return SaleResult.Of("failed", "Cihazda satış ekranı açık değil. Cihazı satış ekranına getirip tekrar deneyin.");
                if ((long)MiniJson.N(MiniJson.Obj(bk.Value.Value), "status") != 0) return SaleResult.Of("failed", "Cihaz sepeti işleyemedi.");
                // Reply type 10 confirms a single payment, and a type 3 receipt may arrive before
                // all payments are sent.
                foreach (var pj in pays)
                {
                    if (Convert.ToInt32(Call("sendPayment", MiniJson.Write(pj))) != 1) return SaleResult.Of("unknown", "Ödeme cihaza gönderilemedi. Cihazdan fişin durumunu kontrol edin.");
                    var pk = Next(ct, end, 10, 3, 9);
                    if (pk == null) return SaleResult.Of("unknown", "Cihazdan ödeme yanıtı alınamadı.");
                    if (pk.Value.Key == 3) return FromReceipt(pk.Value.Value);
                    if (pk.Value.Key == 9) return SaleResult.Of("unknown", "Cihaz ödeme sırasında satış ekranından çıktı. Fişin durumunu cihazdan kontrol edin.");
                    if ((long)MiniJson.N(MiniJson.Obj(pk.Value.Value), "status") != 0) return SaleResult.Of("declined", "Ödeme onaylanmadı (" + MiniJson.S(pj, "description") + ").");
                }
                }
                catch (Exception ex) { return SaleResult.Of("unknown", "Cihazla iletişim kesildi: " + (ex.InnerException ?? ex).Message + ". Cihazdan fişin durumunu kontrol edin."); }
            }
            // Reached both after embedded payments and after a two-step loop that ended without a
            // receipt.
            var fk = Next(ct, end, 3, 9);
            if (fk == null)
            {
                // İptal istendiyse fiş sendPayment({"isVoid": true}) ile iptal edilir.
                if (ct.IsCancellationRequested && isVisionDevice)
                    try
                    {
                        Call("sendPayment", "{\"isVoid\": true}");
                        var ack = Next(CancellationToken.None, DateTime.Now.AddSeconds(15), 3);
                        if (ack != null) return FromReceipt(ack.Value.Value);
                    }
                    catch { }
                return SaleResult.Of("unknown", ct.IsCancellationRequested ? "İşlem iptal istendi; cihazdan fişin kesilip kesilmediğini kontrol edin." : "Cihazdan zamanında yanıt gelmedi.");
            }
            // A 9 here means the device left or never opened its sale screen, so no receipt was
            // issued.
            if (fk.Value.Key == 9) return SaleResult.Of("failed", "Cihazda satış ekranı açık değil. Cihazı satış ekranına getirip tekrar deneyin.");
            return FromReceipt(fk.Value.Value);
        }
    }
}
