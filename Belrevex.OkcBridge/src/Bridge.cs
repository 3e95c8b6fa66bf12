/*
 * Runs an HTTP service on the loopback address that turns JSON requests into calls on register
 * drivers looked up through Adapters. It also keeps the register settings, a transaction journal
 * and daily logs under one data folder. Serve reads one request per connection, checks the shared
 * key against device 1's Token, and dispatches to the sale, resume, abort, cancel, pairing, report
 * and settings handlers. One lock object guards the device list, the journal, the
 * running-transaction table and log writes. LoadConfig sets the key and port that Start and Serve
 * read, and LoadJournal fills the history that Sale checks, so both belong before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// Köprü: 127.0.0.1'de dinleyen ve tarayıcı sayfasından gelen satış isteklerini
    /// yerel yazarkasa cihazına ileten uygulama.
    /// </summary>
    public static class Bridge
    {
        public const string Version = "2.7.0";
        public const string AppName = "BelvaTor Yazarkasa Bağlantısı";

        /// <summary>
        /// Data folder: the BELREVEX_OKC_BRIDGE_DIR environment variable when it is set and
        /// non-empty, otherwise a fixed subfolder of the machine-wide application data folder. It
        /// is read again on every access.
        /// </summary>
        public static string Dir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("BELREVEX_OKC_BRIDGE_DIR");
                return string.IsNullOrEmpty(d)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaTor", "OkcKoprusu")
                    : d;
            }
        }

        /// <summary>
        /// Raised after settings are saved and after each sale, resume or abort attempt.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot lead to a null call. Exceptions from subscribers are
        /// swallowed, so a failing window never breaks a save or a sale.
        /// </summary>
        private static void OnChanged()
        {
            try { Action a = Changed; if (a != null) a(); } catch { }
        }

        // ==== Cihaz listesi ====
        private static readonly object Lk = new object();
        /// <summary>
        /// Device 1 always lives here, apart from Devices. Lk guards both. Because C# lock is
        /// re-entrant, methods such as Find and Append can be called from code that already holds
        /// it.
        /// </summary>
        public static BridgeConfig Config = new BridgeConfig();              // koddaki kimlik 1
        public static List<BridgeConfig> Devices = new List<BridgeConfig>(); // 2+
        /// <summary>
        /// Message of the last sale or resume that was not approved. An approved one clears it to
        /// empty.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// A device id takes precedence over vendor: "1" maps to Config, and any other id maps to
        /// the matching entry in Devices, or null if there is none. Without an id, an empty vendor
        /// or Config's own vendor gives Config; otherwise it is the first device with that vendor,
        /// falling back to Config. Only the device-id path can return null.
        /// </summary>
        public static BridgeConfig Find(string device, string vendor)
        {
            lock (Lk)
            {
                if (!string.IsNullOrEmpty(device))
                    return device == "1" ? Config : Devices.FirstOrDefault(x => x.Id == device);
                if (string.IsNullOrEmpty(vendor) || vendor == Config.Vendor) return Config;
                return Devices.FirstOrDefault(x => x.Vendor == vendor) ?? Config;
            }
        }
        public static IEnumerable<BridgeConfig> All()
        {
            // Returns a snapshot list taken under the lock, so callers can enumerate it while
            // devices are added or removed.
            lock (Lk) return new[] { Config }.Concat(Devices).ToList();
        }

        /// <summary>
        /// Replaces Config and Devices from config.json. A missing file leaves the current values
        /// in place. A read or parse error is logged, and execution still reaches the key check at
        /// the end.
        /// </summary>
        public static void LoadConfig()
        {
            Directory.CreateDirectory(Dir);
            string f = Path.Combine(Dir, "config.json");
            try
            {
                if (File.Exists(f))
                {
                    Dictionary<string, object> o = MiniJson.Obj(File.ReadAllText(f, Encoding.UTF8));
                    Config = BridgeConfig.From(o);
                    // The top-level object always becomes device 1, whatever id it stores.
                    Config.Id = "1";
                    Devices.Clear();
                    object ds;
                    if (o.TryGetValue("devices", out ds) && ds is List<object>)
                        foreach (object dv in (List<object>)ds)
                        {
                            Dictionary<string, object> d = dv as Dictionary<string, object>;
                            if (d == null) continue;
                            BridgeConfig b = BridgeConfig.From(d);
                            // Entries with id "1" or with an id already loaded are skipped, so the
                            // first occurrence of each id wins.
                            if (b.Id == "1" || Devices.Any(e => e.Id == b.Id)) continue;
                            b.Token = ""; // ayrı köprü jetonu yok; yerelde zorunlu değil
                            Devices.Add(b);
                        }
                    // Top-level vendor2 fields describe a second register. They become device "2",
                    // copied from device 1's settings, unless the devices array already held a
                    // "2".
                    if (MiniJson.S(o, "vendor2").Length > 0 && MiniJson.S(o, "vendor2") != "none" &&
                        !Devices.Any(e => e.Id == "2"))
                    {
                        BridgeConfig b = Config.Copy();
                        b.Id = "2"; b.Name = ""; b.Token = "";
                        b.Vendor = MiniJson.S(o, "vendor2");
                        b.Paired = MiniJson.B(o, "paired2");
                        b.PairedAt = MiniJson.S(o, "pairedAt2");
                        b.DeviceSerial = MiniJson.S(o, "deviceSerial2");
                        Devices.Add(b);
                    }
                }
            }
            catch (Exception ex) { Log("Ayar dosyası okunamadı: " + ex.Message); }
            // Runs even when no file exists. A key shorter than 32 characters is replaced with a
            // fresh one and saved, which also creates config.json on first start.
            if (Config.Token.Length < 32) { Config.Token = NewToken(); SaveConfig(); }
        }
        public static void SaveConfig()
        {
            lock (Lk)
            {
            Directory.CreateDirectory(Dir);
            string f = Path.Combine(Dir, "config.json");
            string tmp = f + ".tmp";
            Dictionary<string, object> o = Config.ToJson();
            o["devices"] = Devices.Select(x => (object)x.DeviceJson()).ToList();
            // Device 1's fields sit at the top level, and every other device is stored through
            // DeviceJson inside the "devices" array.
            File.WriteAllText(tmp, MiniJson.Write(o), new UTF8Encoding(false));
            // The file is written to .tmp first and then swapped in with File.Replace, or Move
            // when none exists yet. Readers therefore see either the old or the new config.json,
            // never a half-written one.
            if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
            }
            // Changed is raised only after the lock is released.
            OnChanged();
        }
        private static string NewToken()
        {
            byte[] b = new byte[24];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            // 24 bytes from the system cryptographic generator become 48 lowercase hex characters.
            // BitConverter gives "0A-1B-…", and dropping the dashes leaves two characters per
            // byte, which passes the 32-character minimum in LoadConfig.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        // ==== Yerel kayıt ====
        public static void Log(string msg)
        {
            // Appends a timestamped line to a per-day file under kayitlar. Every failure is
            // swallowed, so logging can never break a request.
            try
            {
                lock (Lk)
                {
                    string d = Path.Combine(Dir, "kayitlar");
                    Directory.CreateDirectory(d);
                    File.AppendAllText(Path.Combine(d, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                    // File names are yyyy-MM-dd.log, so descending string order is newest first.
                    // Everything beyond the 60 newest files is deleted on each write.
                    foreach (string old in Directory.GetFiles(d, "*.log").OrderByDescending(x => x).Skip(60))
                        try { File.Delete(old); } catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Reads only today's file and returns up to n lines, newest first. A missing or unreadable
        /// file gives an empty array.
        /// </summary>
        public static string[] RecentLog(int n)
        {
            try
            {
                string f = Path.Combine(Dir, "kayitlar", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                return File.Exists(f) ? File.ReadAllLines(f, Encoding.UTF8).Reverse().Take(n).ToArray() : new string[0];
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// The journal file is append-only JSON lines. One transaction id can appear on several
        /// lines, and the last one read wins.
        /// </summary>
        private static string JournalPath { get { return Path.Combine(Dir, "islemler.jsonl"); } }

        public static void LoadJournal()
        {
            // The in-memory journal is emptied first, so a reload never keeps entries that are not
            // in the file.
            Journal.Clear();
            try
            {
                if (!File.Exists(JournalPath)) return;
                // Only the last 20000 lines are taken, then put back in file order. A later "done"
                // line therefore overwrites the earlier "started" line for the same id.
                // Unparseable lines and lines without a txId are skipped.
                foreach (string line in File.ReadAllLines(JournalPath, Encoding.UTF8).Reverse().Take(20000).Reverse())
                {
                    try
                    {
                        Dictionary<string, object> o = MiniJson.Obj(line);
                        string id = MiniJson.S(o, "txId");
                        if (id.Length > 0) Journal[id] = o;
                    }
                    catch { }
                }
                // Yarım kalanları belirsiz kapat; "tamam"ı biz bulamıyoruz, kendi "gönderdim"imizi bulduk
                foreach (var kv in Journal.Where(x => MiniJson.S(x.Value, "state") == "started").ToList())
                    Append(MiniJson.O("txId", kv.Key, "state", "done", "at", DateTime.Now.ToString("o"),
                        "result", SaleResult.Of("unknown", "Köprü programı işlem sırasında kapandı. Cihazdan fişin kesilip kesilmediğini kontrol edin.").ToJson()));
            }
            catch (Exception ex) { Log("İşlem defteri okunamadı: " + ex.Message); }
        }
        /// <summary>
        /// Updates the in-memory entry and appends the same object as one line, both under the
        /// lock. Memory and file stay in step, and concurrent appends do not interleave.
        /// </summary>
        private static void Append(Dictionary<string, object> o)
        {
            lock (Lk)
            {
                Journal[MiniJson.S(o, "txId")] = o;
                File.AppendAllText(JournalPath, MiniJson.Write(o) + "\n", new UTF8Encoding(false));
            }
        }

        // ==== Satış ====
        public static SaleResult Sale(SaleRequest r)
        {
            // Transaction ids must be 1 to 64 characters.
            if (r.TxId.Length == 0 || r.TxId.Length > 64) return SaleResult.Of("failed", "İşlem kimliği eksik.");
            CancellationTokenSource cts; BridgeConfig cfg; IOkcAdapter a;
            // Several steps happen under one lock: the duplicate check, the driver lookup,
            // registration in Running and the "started" record. Two requests with the same id
            // therefore cannot both reach the driver.
            lock (Lk)
            {
                // Ağı koparmış olsak da bu tanımlayıcı için cihazda son durum ne ise bizimki de o.
                Dictionary<string, object> prev;
                if (Journal.TryGetValue(r.TxId, out prev))
                {
                    if (MiniJson.S(prev, "state") == "started") return SaleResult.Of("unknown", "Bu işlem cihazda sürüyor.");
                    Dictionary<string, object> pr = prev["result"] as Dictionary<string, object>;
                    // A repeat of a finished id returns its stored result with " (önceki sonuç)"
                    // appended, and the device is not called. An entry without a result object
                    // falls through, and the sale runs.
                    if (pr != null) { SaleResult s = SaleResult.From(pr); s.Message = (s.Message + " (önceki sonuç)").Trim(); return s; }
                }
                cfg = Find(r.Device, r.Vendor);
                if (cfg == null) return SaleResult.Of("failed", "Yazarkasa Bağlantısı programında bu cihaz kayıtlı değil. Ayarlar › Yazarkasa POS’tan eşleştirin.");
                a = Adapters.Get(cfg.Vendor);
                if (a == null || !a.Implemented) return SaleResult.Of("failed", (a != null ? a.Name : "Cihaz") + " sürücüsü henüz etkin değil.");
                // The token source lets Cancel signal the driver through cts.Token while the sale
                // runs.
                cts = new CancellationTokenSource(); Running[r.TxId] = cts;
                // Written before the driver is called. If the process dies mid-sale, LoadJournal
                // finds this "started" line and closes it as unknown.
                Append(MiniJson.O("txId", r.TxId, "state", "started", "at", DateTime.Now.ToString("o"), "total", r.Total, "receiptNo", r.ReceiptNo));
            }
            Log("Satış: fiş " + r.ReceiptNo + " · " + r.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " TL · " + r.Payment + " · " + Label(cfg));
            SaleResult res;
            // A null result or a driver exception is recorded as "unknown" rather than "failed",
            // because the device may already have printed the receipt.
            try { res = a.Sale(r, cfg, cts.Token) ?? SaleResult.Of("unknown", "Sürücü sonuç döndürmedi."); }
            catch (Exception ex) { res = SaleResult.Of("unknown", "Sürücü hatası: " + ex.Message); }
            // The id leaves Running before the "done" line is written. From then on, a repeat
            // request gets this stored result.
            lock (Lk) { Running.Remove(r.TxId); }
            Append(MiniJson.O("txId", r.TxId, "state", "done", "at", DateTime.Now.ToString("o"), "result", res.ToJson()));
            Log("Sonuç: fiş " + r.ReceiptNo + " → " + StatusText(res.Status) +
                (res.FiscalNo.Length > 0 ? " (mali fiş " + res.FiscalNo + ")" : "") +
                (res.Message.Length > 0 ? " · " + res.Message : ""));
            // LastTx and LastError feed Status, which reports them to the page.
            LastTx = MiniJson.O("receiptNo", r.ReceiptNo, "total", r.Total, "status", res.Status, "message", res.Message, "fiscalNo", res.FiscalNo, "at", DateTime.Now.ToString("o"));
            LastError = res.Status == "approved" ? "" : res.Message;
            OnChanged();
            return res;
        }

        public static Dictionary<string, object> LastTx;
        /// <summary>
        /// Example: Name "Kasa 2" with a driver whose Name is "X" gives "Kasa 2 (X)". Without a
        /// name it gives just "X". With no driver for the vendor, the raw vendor string is used.
        /// </summary>
        public static string Label(BridgeConfig c)
        {
            IOkcAdapter a = Adapters.Get(c.Vendor);
            string b = a != null ? a.Name : c.Vendor;
            return c.Name.Length > 0 ? c.Name + " (" + b + ")" : b;
        }
        /// <summary>
        /// Maps status codes to the words used in log lines. Any other code is returned unchanged.
        /// </summary>
        public static string StatusText(string st)
        {
            switch (st)
            {
                case "approved": return "tamam";
                case "declined": return "reddedildi";
                case "failed": return "olmadı";
                case "unknown": return "belirsiz";
                case "paper": return "kâğıt bitti, belge açık";
                default: return st;
            }
        }

        /// <summary>
        /// Continues a document left open when paper ran out. Only drivers implementing
        /// IPaperResumable support it, and docId may be up to 80 characters.
        /// </summary>
        public static SaleResult Resume(string txId, string docId, string vendor = "", string device = "")
        {
            if ((txId ?? "").Length == 0 || txId.Length > 64 || (docId ?? "").Length == 0 || docId.Length > 80)
                return SaleResult.Of("failed", "İşlem kimliği eksik.");
            BridgeConfig cfg = Find(device, vendor);
            if (cfg == null) return SaleResult.Of("failed", "Cihaz bulunamadı.");
            IPaperResumable ad = Adapters.Get(cfg.Vendor) as IPaperResumable;
            if (ad == null) return SaleResult.Of("failed", "Kâğıt bitince devam etme bu cihazda desteklenmiyor.");
            lock (Lk)
            {
                // Refuses while the same id is in Running, the same guard Sale relies on. Unlike
                // Sale, it does not look at the journal first.
                if (Running.ContainsKey(txId)) return SaleResult.Of("unknown", "Bu işlem cihazda sürüyor.");
                Running[txId] = new CancellationTokenSource();
            }
            Log("Aktif Belge Devam: belge " + docId);
            SaleResult res;
            try { res = ad.Resume(cfg, txId, docId) ?? SaleResult.Of("unknown", "Sürücü sonuç döndürmedi."); }
            catch (Exception ex) { res = SaleResult.Of("paper", "Sürücü hatası: " + ex.Message); res.DocId = docId; }
            lock (Lk) { Running.Remove(txId); }
            // This "done" line replaces the journal result for the id, so a later Sale with the
            // same id returns the resumed outcome. LastTx is not updated here.
            Append(MiniJson.O("txId", txId, "state", "done", "at", DateTime.Now.ToString("o"), "result", res.ToJson()));
            Log("Devam sonucu → " + StatusText(res.Status) + (res.FiscalNo.Length > 0 ? " (mali fiş " + res.FiscalNo + ")" : "") + (res.Message.Length > 0 ? " · " + res.Message : ""));
            LastError = res.Status == "approved" ? "" : res.Message;
            OnChanged();
            return res;
        }

        /// <summary>
        /// An empty message from the driver means the open document was cancelled. Any text,
        /// including an exception message, means it was not.
        /// </summary>
        public static Dictionary<string, object> Abort(string txId, string docId, string vendor = "", string device = "")
        {
            BridgeConfig cfg = Find(device, vendor);
            if (cfg == null) return MiniJson.O("ok", true, "cancelled", false, "message", "Cihaz bulunamadı.");
            IPaperResumable ad = Adapters.Get(cfg.Vendor) as IPaperResumable;
            if (ad == null) return MiniJson.O("ok", true, "cancelled", false, "message", "Bu cihazda desteklenmiyor.");
            string msg;
            try { msg = ad.Abort(cfg, docId) ?? ""; } catch (Exception ex) { msg = ex.Message; }
            bool ok = msg.Length == 0;
            // Only on success is the id recorded as failed, so a repeated Sale with this id
            // returns that failure instead of printing.
            if (ok) Append(MiniJson.O("txId", txId ?? "", "state", "done", "at", DateTime.Now.ToString("o"),
                "result", SaleResult.Of("failed", "Kâğıt bittiği için belge iptal edildi.").ToJson()));
            Log("Kâğıt bitti, belge iptali: " + (ok ? "tamam" : msg));
            OnChanged();
            // "ok" is true whenever the request was handled, and "cancelled" carries the outcome.
            return MiniJson.O("ok", true, "cancelled", ok, "message", msg);
        }

        /// <summary>
        /// True while any sale or resume holds an entry in Running.
        /// </summary>
        public static bool Busy { get { lock (Lk) return Running.Count > 0; } }

        /// <summary>
        /// Keyed by transaction id with ordinal comparison, so ids that differ only in case are
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> Journal = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, CancellationTokenSource> Running = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);

        public static bool Cancel(string txId)
        {
            lock (Lk)
            {
                CancellationTokenSource c;
                // Only signals the token of a transaction currently running, and then returns
                // true. A null or unknown id returns false. Whether the device actually stops
                // depends on the driver watching the token.
                if (Running.TryGetValue(txId ?? "", out c)) { c.Cancel(); return true; }
            }
            return false;
        }

        // ==== Denetim ====
        public static Dictionary<string, object> Status()
        {
            // The top-level fields describe device 1. The nested settings object reports only
            // whether a TSM token is set, as a boolean, never its value. Every other device is
            // added through DeviceStatus.
            IOkcAdapter a = Adapters.Get(Config.Vendor);
            string detail = a != null ? a.Detail(Config) : "Cihaz seçilmedi.";
            List<BridgeConfig> ds;
            lock (Lk) ds = Devices.ToList();
            return MiniJson.O("ok", true, "app", AppName, "version", Version,
                "vendor", Config.Vendor, "vendorName", a != null ? a.Name : "Seçilmedi",
                "implemented", a != null && a.Implemented, "paired", Config.Paired,
                "pairedAt", Config.PairedAt, "deviceSerial", Config.DeviceSerial, "connection", Config.Connection,
                "detail", detail, "lastError", LastError, "lastTx", LastTx,
                "hugin", MiniJson.O("mode", Config.HgMode, "host", Config.HgHost, "port", (long)Config.HgPort,
                    "softwareId", Config.HgVkn, "hardwareId", Config.HgHw, "gatewayUrl", Config.HgGateway,
                    "hasTsmToken", Config.HgTsm.Length > 0, "serialNo", Config.HgSerial, "merchant", Config.HgMerchant),
                "devices", ds.Select(x => (object)DeviceStatus(x)).ToList());
        }
        public static Dictionary<string, object> DeviceStatus(BridgeConfig v)
        {
            // Same shape for each extra device, plus its COM port. An unknown vendor shows as
            // "Seçilmedi" with an empty detail.
            IOkcAdapter a = Adapters.Get(v.Vendor);
            return MiniJson.O("id", v.Id, "name", v.Name, "vendor", v.Vendor,
                "vendorName", a != null ? a.Name : "Seçilmedi", "implemented", a != null && a.Implemented,
                "paired", v.Paired, "pairedAt", v.PairedAt, "deviceSerial", v.DeviceSerial, "connection", v.Connection,
                "comPort", v.ComPort, "detail", a != null ? a.Detail(v) : "",
                "hugin", MiniJson.O("mode", v.HgMode, "host", v.HgHost, "port", (long)v.HgPort,
                    "softwareId", v.HgVkn, "serialNo", v.HgSerial, "merchant", v.HgMerchant, "hasTsmToken", v.HgTsm.Length > 0));
        }

        // ==== HTTP ====
        private static TcpListener _listener;
        /// <summary>
        /// Set by the hosting window. The /api/ui route calls it from a connection's pool thread,
        /// not the UI thread.
        /// </summary>
        public static Action ShowUi;

        public static void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Config.ListenPort);
            _listener.Start(16);
            Log("BelvaTor Yazarkasa Bağlantısı " + Version + " başladı · 127.0.0.1:" + Config.ListenPort + " · cihaz: " + (Adapters.Get(Config.Vendor) != null ? Adapters.Get(Config.Vendor).Name : "seçilmedi"));
            // The accept loop runs on the thread pool, and Start returns immediately.
            Task.Run(() => AcceptLoop(_listener));
        }
        /// <summary>
        /// Stopping the listener makes the pending accept throw, which breaks AcceptLoop.
        /// </summary>
        public static void Stop() { try { if (_listener != null) _listener.Stop(); } catch { } }

        private static async Task AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { break; }
                // Each connection gets its own variable for the lambda and is served on its own
                // pool task, so a slow device call does not block accepting.
                TcpClient cc = c;
                Task.Run(() => Serve(cc));
            }
        }

        private static void Serve(TcpClient c)
        {
            // Handles exactly one request per connection and then disposes it, matching the
            // Connection: close header in every reply. Any exception, including a malformed JSON
            // body, is logged, and the connection closes without a reply.
            using (c)
            {
                try
                {
                    // 15-second socket timeouts. Routes that talk to a device raise the send
                    // timeout further down.
                    c.ReceiveTimeout = 15000; c.SendTimeout = 15000;
                    NetworkStream ns = c.GetStream();
                    string head = ReadHead(ns);
                    // ReadHead returns null on a closed stream or on headers over 16 KB, and the
                    // request is dropped silently.
                    if (head == null) return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] req = lines[0].Split(' ');
                    if (req.Length < 2) return;
                    string method = req[0].ToUpperInvariant();
                    // Any query string is cut off, so "/api/status?x=1" routes as "/api/status".
                    string path = req[1].Split('?')[0];
                    Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string ln in lines.Skip(1))
                    {
                        int i = ln.IndexOf(':');
                        // Header names are case-insensitive. A repeated header keeps its last
                        // value, and lines without a colon are ignored.
                        if (i > 0) h[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                    }
                    int clen = 0; string cl;
                    // A missing or unparsable Content-Length counts as 0. Negative values or
                    // values above 4 MiB get 413.
                    if (h.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out clen);
                    if (clen < 0 || clen > 4 * 1024 * 1024) { Reply(ns, 413, MiniJson.O("ok", false, "error", "İstek çok büyük.")); return; }
                    byte[] body = new byte[clen];
                    int read = 0;
                    // Reads until the declared length or until the stream ends. A short body is
                    // decoded as far as it arrived.
                    while (read < clen) { int n = ns.Read(body, read, clen - read); if (n <= 0) break; read += n; }
                    string json = Encoding.UTF8.GetString(body, 0, read);

                    string origin;
                    // Any request with a non-empty Origin header is refused with 403 before
                    // routing, the ping included.
                    if (h.TryGetValue("Origin", out origin) && origin.Length > 0) { Reply(ns, 403, MiniJson.O("ok", false, "error", "İzin yok.")); return; }
                    // The ping is the only route answered without the key.
                    if (path == "/api/ping")
                    { Reply(ns, 200, MiniJson.O("ok", true, "app", AppName, "version", Version)); return; }

                    string tok;
                    h.TryGetValue("X-Belrevex-Bridge", out tok);
                    // The key must come in the X-Belrevex-Bridge header and equal device 1's
                    // Token. No other device has its own key.
                    if (string.IsNullOrEmpty(tok) || !FixedEq(tok, Config.Token))
                    { Reply(ns, 401, MiniJson.O("ok", false, "error", "Köprü anahtarı geçersiz.")); return; }

                    // An empty body becomes an empty object, so the MiniJson.S lookups below get
                    // their defaults.
                    Dictionary<string, object> body2 = json.Length > 0 ? MiniJson.Obj(json) : new Dictionary<string, object>();
                    switch (method + " " + path)
                    {
                        case "GET /api/status":
                            Reply(ns, 200, Status()); return;
                        case "POST /api/sale":
                            // The send timeout only bounds writing the reply, which happens after
                            // the driver call has returned.
                            c.SendTimeout = 60000;
                            { Dictionary<string, object> o = Sale(SaleRequest.From(body2)).ToJson(); o["ok"] = true; Reply(ns, 200, o); }
                            return;
                        case "POST /api/cancel":
                            Reply(ns, 200, MiniJson.O("ok", true, "cancelled", Cancel(MiniJson.S(body2, "txId"))));
                            return;
                        case "POST /api/resume":
                            c.SendTimeout = 60000;
                            { Dictionary<string, object> o = Resume(MiniJson.S(body2, "txId"), MiniJson.S(body2, "docId"), MiniJson.S(body2, "vendor"), MiniJson.S(body2, "device")).ToJson(); o["ok"] = true; Reply(ns, 200, o); }
                            return;
                        case "POST /api/abort":
                            c.SendTimeout = 60000;
                            Reply(ns, 200, Abort(MiniJson.S(body2, "txId"), MiniJson.S(body2, "docId"), MiniJson.S(body2, "vendor"), MiniJson.S(body2, "device")));
                            return;
                        case "POST /api/vendor":
                        {
                            string want = MiniJson.S(body2, "vendor");
                            // The vendor must name a known driver.
                            IOkcAdapter a = Adapters.Get(want);
                            if (a == null) { Reply(ns, 400, MiniJson.O("ok", false, "error", "Cihaz seçimi geçersiz.")); return; }
                            object st; body2.TryGetValue("settings", out st);
                            string dev = MiniJson.S(body2, "device");
                            bool single = a.Id == "token";
                            // Any device id other than empty or "1" edits or creates an entry in
                            // Devices. Otherwise Config is edited.
                            if (dev.Length > 0 && dev != "1")
                            {
                                // Extra device ids are 1 to 16 lowercase ASCII letters or digits.
                                if (!System.Text.RegularExpressions.Regex.IsMatch(dev, "\\A[a-z0-9]{1,16}\\z")) { Reply(ns, 400, MiniJson.O("ok", false, "error", "Cihaz kimliği geçersiz.")); return; }
                                BridgeConfig b;
                                lock (Lk)
                                {
                                    // The "token" vendor may be held by only one device in total,
                                    // device 1 included.
                                    if (single && (Config.Vendor == "token" || Devices.Any(x => x.Id != dev && x.Vendor == "token"))) { Reply(ns, 400, MiniJson.O("ok", false, "error", "Beko / Token bilgisayara USB ile bağlanır; bir bilgisayarda bir tane olabilir.")); return; }
                                    b = Devices.FirstOrDefault(x => x.Id == dev);
                                    // Unknown ids are created on the spot. 30 extra devices plus
                                    // device 1 reach the limit of 31.
                                    if (b == null) { if (Devices.Count >= 30) { Reply(ns, 400, MiniJson.O("ok", false, "error", "En çok 31 yazarkasa kaydedilebilir.")); return; } b = new BridgeConfig { Id = dev, Token = "" }; Devices.Add(b); }
                                    // Switching vendor clears the pairing fields. Sending the same
                                    // vendor again keeps them.
                                    if (b.Vendor != a.Id) { b.Vendor = a.Id; b.Paired = false; b.PairedAt = ""; b.DeviceSerial = ""; }
                                    // The name changes only when the key is present. It is trimmed
                                    // and cut to 40 characters, so a 45-character name keeps its
                                    // first 40.
                                    if (body2.ContainsKey("name")) { string nm = MiniJson.S(body2, "name").Trim(); b.Name = nm.Length > 40 ? nm.Substring(0, 40) : nm; }
                                    b.Apply(st as Dictionary<string, object>);
                                }
                                // SaveConfig takes the lock itself, so it runs after the block.
                                SaveConfig(); Log("Cihaz ayarı (BelvaTor): " + Label(b)); Reply(ns, 200, Status()); return;
                            }
                            // For device 1, only Devices is checked for another "token" vendor,
                            // since Config is the one being set.
                            if (single && Devices.Any(x => x.Vendor == "token")) { Reply(ns, 400, MiniJson.O("ok", false, "error", "Beko / Token bilgisayara USB ile bağlanır; bir bilgisayarda bir tane olabilir.")); return; }
                            if (Config.Vendor != a.Id) { Config.Vendor = a.Id; Config.Paired = false; Config.PairedAt = ""; Config.DeviceSerial = ""; }
                            if (body2.ContainsKey("name")) { string nm = MiniJson.S(body2, "name").Trim(); Config.Name = nm.Length > 40 ? nm.Substring(0, 40) : nm; }
                            Config.Apply(st as Dictionary<string, object>);
                            SaveConfig(); Log("Cihaz ayarı (BelvaTor): " + a.Name); Reply(ns, 200, Status()); return;
                        }
                        case "POST /api/device/delete":
                        {
                            string dev = MiniJson.S(body2, "device");
                            BridgeConfig rm;
                            // Device 1 is not in Devices, so deleting "1" gets the same 400 as an
                            // unknown id.
                            lock (Lk) { rm = Devices.FirstOrDefault(x => x.Id == dev); if (rm != null) Devices.Remove(rm); }
                            if (rm == null) { Reply(ns, 400, MiniJson.O("ok", false, "error", "Cihaz bulunamadı.")); return; }
                            SaveConfig(); Log("Cihaz silindi (BelvaTor): " + Label(rm)); Reply(ns, 200, Status()); return;
                        }
                        case "POST /api/pair":
                        {
                            c.SendTimeout = 60000;
                            // With no device id, Find returns device 1.
                            BridgeConfig cfg = Find(MiniJson.S(body2, "device"), "");
                            IOkcAdapter a = cfg != null ? Adapters.Get(cfg.Vendor) : null;
                            SaleResult pr;
                            if (a == null) pr = SaleResult.Of("failed", "Önce cihaz seçin.");
                            else
                            {
                                try { pr = a.Pair(cfg); }
                                catch (Exception pex) { pr = SaleResult.Of("failed", pex.Message); }
                            }
                            // Saved whatever the outcome, so anything the driver wrote into cfg
                            // during pairing is kept.
                            SaveConfig();
                            Log("Eşleştirme (BelvaTor): " + StatusText(pr.Status) + " · " + pr.Message);
                            // The reply is the full status plus pairStatus, pairMessage and, when
                            // a device was found, that device's own status.
                            Dictionary<string, object> so = Status(); so["pairStatus"] = pr.Status; so["pairMessage"] = pr.Message; if (cfg != null) so["device"] = DeviceStatus(cfg);
                            Reply(ns, 200, so); return;
                        }
                        case "POST /api/check":
                        case "POST /api/report":
                        {
                            // Exceptions from Check or Report are not caught here. They reach the
                            // outer handler and are logged there.
                            c.SendTimeout = 150000;
                            BridgeConfig cfg = Find(MiniJson.S(body2, "device"), MiniJson.S(body2, "vendor"));
                            IOkcAdapter a = cfg != null ? Adapters.Get(cfg.Vendor) : null;
                            SaleResult res = a == null ? SaleResult.Of("failed", "Önce cihaz seçin.") : (path == "/api/check" ? a.Check(cfg) : a.Report(MiniJson.S(body2, "type"), cfg));
                            // Only reports are written to the log, not checks.
                            if (path == "/api/report") Log(MiniJson.S(body2, "type") + " raporu: " + StatusText(res.Status) + " · " + res.Message);
                            Dictionary<string, object> so = res.ToJson(); so["ok"] = true; Reply(ns, 200, so); return;
                        }
                        case "POST /api/inpos/gmp3":
                            Reply(ns, 200, InposAdapter.OpenPairingTool());
                            return;
                        case "POST /api/paygo/tool":
                            Reply(ns, 200, PaygoAdapter.OpenPairingTool());
                            return;
                        case "POST /api/paygo/step":
                        {
                            c.SendTimeout = 120000;
                            // With no device id, this finds the first device registered with that
                            // vendor id, or device 1.
                            BridgeConfig pcfg = Find(MiniJson.S(body2, "device"), "paygo");
                            Dictionary<string, object> pro = PaygoAdapter.Step(MiniJson.S(body2, "step"), pcfg);
                            // Saved after every step, so any change the step made to pcfg is kept.
                            SaveConfig();
                            Log("PayGo deneme (" + MiniJson.S(body2, "step") + "): " + MiniJson.S(pro, "message"));
                            Reply(ns, 200, pro);
                            return;
                        }
                        case "POST /api/ui":
                        {
                            // The delegate is copied before the null check, and the reply is sent
                            // only after ShowUi returns.
                            Action u = ShowUi; if (u != null) u();
                            Reply(ns, 200, MiniJson.O("ok", true));
                            return;
                        }
                        default:
                            // Unknown method/path pairs get 404, including a known path called
                            // with the wrong method.
                            Reply(ns, 404, MiniJson.O("ok", false, "error", "Bulunamadı."));
                            return;
                    }
                }
                catch (Exception ex) { Log("İstek hatası: " + ex.Message); }
            }
        }

        /// <summary>
        /// Different lengths return at once. For equal lengths, every character pair is XORed into
        /// d, so the loop always runs to the end. Example: "ab" against "ac" leaves d = 'b'^'c' =
        /// 1, which is false.
        /// </summary>
        private static bool FixedEq(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }
        private static string ReadHead(NetworkStream ns)
        {
            List<byte> acc = new List<byte>();
            int m = 0;
            while (acc.Count < 16384)
            {
                int b = ns.ReadByte(); if (b < 0) return null;
                acc.Add((byte)b);
                // m holds the last bytes read. When its low 32 bits equal 0x0D0A0D0A, the last
                // four bytes were CR LF CR LF, the end of the headers. The int.MaxValue mask drops
                // only the top bit, and the first 0x0D has that bit clear, so the match still
                // works.
                m = ((m << 8) | b) & int.MaxValue;
                // The header text is returned without its four terminator bytes. 16384 bytes
                // without a terminator gives null.
                if ((m & 0xFFFFFFFFL) == 0x0D0A0D0A) return Encoding.ASCII.GetString(acc.ToArray(), 0, acc.Count - 4);
            }
            return null;
        }
        /// <summary>
        /// The reason phrase is "OK" for 200 and "Error" for everything else. Content-Length counts
        /// the UTF-8 bytes of the body, not its characters.
        /// </summary>
        private static void Reply(NetworkStream ns, int code, object json)
        {
            byte[] body = Encoding.UTF8.GetBytes(MiniJson.Write(json));
            string head = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            ns.Write(hb, 0, hb.Length); ns.Write(body, 0, body.Length); ns.Flush();
        }

        public static string[] LocalIps()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString())
                    .Where(s => s.StartsWith("192.168.") || s.StartsWith("10.") || Regex.IsMatch(s, @"^172\.(1[6-9]|2\d|3[01])\."))
                    .Distinct().ToArray();
            }
            catch { return new string[0]; }
        }
    }
}
