/*
 * Drives a fiscal cash register through the vendor's 32-bit native library and gives the bridge
 * pairing, status checks, X/Z reports, sales, paper-out resume and abort. Every library call goes
 * through Run, which queues it onto one background worker thread and blocks the caller until it
 * finishes, so the native code only ever runs on that thread. Each public operation takes OpLock,
 * loads the library, uses Connect to make the configured serial the active device, and uses Ready
 * to bring the device to a state that accepts work. Sale turns request lines into items whose
 * sections are looked up by VAT rate, opens the sale, adds items, discount and payments, then
 * polls the device in Wait until it reaches a receipt, decline, paper-out or timeout. Requests
 * left open by paper-out stay in Pending so that Resume can finish them or Abort can cancel them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belrevex.OkcBridge
{
    // İnpos M530 (inposext.dll). x86 DLL — 32 bit süreçten çağrılır; kitaplık çağrıları tek bir iş parçacığında sırayla yürütülür.
    public sealed class InposAdapter : IOkcAdapter, IPaperResumable
    {
        /// <summary>
        /// Shared by all instances. Load sets it once to the fake or the native implementation and
        /// nothing here clears it, so a failed load is simply tried again on the next call.
        /// </summary>
        private static IInposApi _api;
        private const uint T = 5000;      // cihaz işlemleri için zaman aşımı
        private const uint TQ = 1000;     // hızlı sorgular
        /// <summary>
        /// Used by Port whenever the configured port is out of range.
        /// </summary>
        public const ushort DefaultPort = 59000;

        /// <summary>
        /// Holds the last reason Load failed, which Detail, Resume and Abort return. A successful
        /// native load clears it.
        /// </summary>
        private static string _loadError = "";
        /// <summary>
        /// Holds the jobs for the single worker thread; Run adds closures here and waits on each
        /// one's completion event.
        /// </summary>
        private static readonly BlockingCollection<Action> Q = new BlockingCollection<Action>();
        /// <summary>
        /// Created once in Start under the lock on Q. It is a background thread, so it does not
        /// keep the process alive.
        /// </summary>
        private static Thread _worker;
        /// <summary>
        /// Kept in a field so the timer stays referenced; it calls KeepAlive every 60 seconds,
        /// starting 60 seconds after Start.
        /// </summary>
        private static System.Threading.Timer _alive;
        /// <summary>
        /// Maps a device serial to the "app|serial|address|port" key it was initialized with; if
        /// the key changes, Connect closes and reinitializes. Connect and KeepAlive change it only
        /// inside Run jobs, under lock (Conns), which Detail takes to read it; KeepAlive's guard
        /// reads it from the calling thread.
        /// </summary>
        private static readonly Dictionary<string, string> Conns = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The serial the library currently addresses; empty means none. KeepAlive and the section
        /// cache work through it.
        /// </summary>
        private static string _active = "";
        /// <summary>
        /// Time of the last successful status reply, set by Connect and KeepAlive.
        /// </summary>
        private static DateTime _lastOk = DateTime.MinValue;
        /// <summary>
        /// Serializes the public operations. KeepAlive only tries to enter it, so a background poll
        /// never waits behind a running sale.
        /// </summary>
        private static readonly object OpLock = new object();
        /// <summary>
        /// One section cache per serial. Connect removes a device's entry after a fresh Initialize
        /// so that SectionFor reads the sections from the device again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, byte>> SecBySerial = new Dictionary<string, Dictionary<int, byte>>(StringComparer.Ordinal);
        /// <summary>
        /// Sales whose receipt may still be open after a paper-out, keyed by TxId; Resume reads the
        /// payment split from here. The map lives only in memory, so after a restart Resume cannot
        /// find the entry and tells the user.
        /// </summary>
        private static readonly Dictionary<string, SaleRequest> Pending = new Dictionary<string, SaleRequest>();

        public string Id { get { return "inpos"; } }
        public string Name { get { return "İnpos M530"; } }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        // etkin cihazın KDV oranı (yüzde × 100) → kısım numarası önbelleği
        private static Dictionary<int, byte> Sections
        {
            // Creates the map for whatever _active holds at the moment of the call, under the
            // SecBySerial lock. Callers lock the returned map separately.
            get
            {
                lock (SecBySerial)
                {
                    Dictionary<int, byte> map;
                    if (!SecBySerial.TryGetValue(_active, out map))
                    {
                        map = new Dictionary<int, byte>();
                        SecBySerial[_active] = map;
                    }
                    return map;
                }
            }
        }

        public static string LibDir
        {
            get
            {
                // Looks in this order: the BELREVEX_INPOS_DIR variable, then the vendor package
                // folder if it holds the DLL, then an "inpos" folder next to the executable. The
                // last folder is returned even when it has no DLL; Implemented and Load check
                // that.
                string fromEnv = Environment.GetEnvironmentVariable("BELREVEX_INPOS_DIR");
                if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
                string pkg = Adapters.VendorDir("inpos");
                if (System.IO.File.Exists(System.IO.Path.Combine(pkg, "inposext.dll"))) return pkg;
                return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inpos");
            }
        }

        private static bool Fake
        {
            // Any non-empty value switches to InposFake, which receives that value. It also lifts
            // the 12-character serial check in Connect.
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELREVEX_FAKE_INPOS")); }
        }

        public bool Implemented { get { return Fake || File.Exists(Path.Combine(LibDir, "inposext.dll")); } }

        /// <summary>
        /// Safe to call repeatedly: the first caller creates the worker and the keep-alive timer,
        /// and later calls return at the null check.
        /// </summary>
        private static void Start()
        {
            lock (Q)
            {
                if (_worker != null) return;
                _worker = new Thread(() =>
                {
                    // Blocks until a job arrives. CompleteAdding is never called, so the loop runs
                    // for the whole life of the process. A throwing job is logged and the loop
                    // carries on.
                    foreach (Action job in Q.GetConsumingEnumerable())
                    {
                        try { job(); }
                        catch (Exception x) { Bridge.Log("İnpos: " + x.Message); }
                    }
                }) { IsBackground = true, Name = "inpos" };
                _worker.Start();
                _alive = new System.Threading.Timer(_ => KeepAlive(), null, 60000, 60000);
            }
        }

        /// <summary>
        /// Queues f for the worker and blocks until it finishes, rethrowing f's exception on the
        /// calling thread. On timeout the caller gets TimeoutException while the job stays queued
        /// or running, its result is discarded, and later jobs wait behind it.
        /// </summary>
        private static TR Run<TR>(Func<TR> f, int waitMs = 120000)
        {
            Start();
            TR res = default(TR);
            Exception err = null;
            var done = new ManualResetEventSlim();
            Q.Add(() =>
            {
                try { res = f(); }
                catch (Exception x) { err = x; }
                finally { done.Set(); }
            });
            if (!done.Wait(waitMs)) throw new TimeoutException("İnpos kitaplığı yanıt vermedi.");
            if (err != null) throw err;
            return res;
        }

        private static bool Load()
        {
            // After the first success this is the only work done, so repeated operations do not
            // reload anything.
            if (_api != null) return true;
            if (Fake)
            {
                _api = new InposFake(Environment.GetEnvironmentVariable("BELREVEX_FAKE_INPOS"));
                return true;
            }
            string dir = LibDir;
            string dll = Path.Combine(dir, "inposext.dll");
            if (!File.Exists(dll))
            {
                _loadError = "İnpos kitaplığı (inposext.dll) bulunamadı: " + dir;
                return false;
            }
            try
            {
                // IntPtr.Size is 4 only in a 32-bit process, and the library is x86.
                if (IntPtr.Size != 4)
                {
                    _loadError = "İnpos kitaplığı 32 bittir; Yazarkasa Bağlantısı 32 bit çalışmalı.";
                    return false;
                }
                // Adds the library folder to the DLL search path, so DLLs that inposext.dll
                // depends on in that folder can be found. The return value is ignored.
                SetDllDirectory(dir);
                // Loads the DLL by full path before any P/Invoke call. SetLastError = true on the
                // import makes GetLastWin32Error valid here.
                if (LoadLibrary(dll) == IntPtr.Zero)
                {
                    int code = Marshal.GetLastWin32Error();
                    // Only code 126 gets the extra hint about the x86 C++ runtimes.
                    _loadError = "İnpos kitaplığı yüklenemedi (Windows hata " + code + "). "
                        + (code == 126 ? "Microsoft Visual C++ 2010, 2012, 2013 ve 2015-2022 x86 (32 bit) çalışma zamanlarını kurun." : "");
                    return false;
                }
                InposNative native = new InposNative();
                // Even this first call goes through Run, so the native library is first used on
                // the worker thread. _api is set only after that call returns.
                string version = Run(() => native.Version());
                _api = native;
                _loadError = "";
                Bridge.Log("İnpos kitaplığı yüklendi (inposext " + version + ").");
                return true;
            }
            catch (Exception x)
            {
                // A missing dependency or wrong-bitness image surfaces here as
                // DllNotFoundException or BadImageFormatException, and gets the runtime hint.
                _loadError = "İnpos kitaplığı yüklenemedi: " + x.Message
                    + (x is DllNotFoundException || x is BadImageFormatException ? " (Visual C++ x86 çalışma zamanlarını kurun)" : "");
                return false;
            }
        }

        private static string Serial(BridgeConfig c)
        {
            // A null serial becomes empty; " sd0012345678 " becomes "SD0012345678".
            return (c.DeviceSerial ?? "").Trim().ToUpperInvariant();
        }

        private static uint AppNo(BridgeConfig c)
        {
            uint n;
            // Empty, non-numeric, negative or zero input falls back to 1: "3" gives 3, "x" gives
            // 1, "0" gives 1.
            if (!uint.TryParse((c.AppNo ?? "").Trim(), out n) || n <= 0) return 1;
            return n;
        }

        private static ushort Port(BridgeConfig c)
        {
            // Keeps only 1–65535; 0 or 70000 gives 59000.
            if (c.PairPort <= 0 || c.PairPort >= 65536) return DefaultPort;
            return (ushort)c.PairPort;
        }

        private static string Addr(BridgeConfig c)
        {
            // An empty address is sent to the library as 0.0.0.0.
            if (!string.IsNullOrWhiteSpace(c.PcIp)) return c.PcIp.Trim();
            return "0.0.0.0";
        }

        /// <summary>
        /// Returns "" on success or a user-facing error. The reuse check, close and reinitialize
        /// all run inside one Run job, so no other library call can slip between them. The Run wait
        /// is waitMs plus 15 s, so the library's own Initialize timeout (at least 1000 ms) should
        /// expire first.
        /// </summary>
        private static string Connect(BridgeConfig c, int waitMs)
        {
            string sn = Serial(c);
            string key = AppNo(c) + "|" + sn + "|" + Addr(c) + "|" + Port(c);
            // The serial is checked before queueing, so an invalid serial never reaches the
            // library.
            if (sn.Length != 12 && !Fake)
                return "Cihaz sicil numarası 12 karakter olmalı (ör. SD0012345678). Cihazın etiketinde ya da fiş altında yazar.";
            return Run(() =>
            {
                string known;
                if (Conns.TryGetValue(sn, out known))
                {
                    // A connection is reused only when its settings are unchanged, the serial is
                    // already active or becomes active, and a quick status poll answers.
                    if (known == key && (_active == sn || _api.SetActive(sn) == InposCodes.NoError))
                    {
                        _active = sn;
                        int ecr, sale;
                        if (_api.EcrSaleState(TQ, out ecr, out sale) == InposCodes.NoError)
                        {
                            _lastOk = DateTime.Now;
                            return "";
                        }
                    }
                    // A stale or silent connection is made active only so that Close acts on it,
                    // and then it is forgotten.
                    if (_api.SetActive(sn) == InposCodes.NoError) _api.Close();
                    lock (Conns) Conns.Remove(sn);
                    if (_active == sn) _active = "";
                }
                // Every failure path above ends here with a fresh Initialize using the current
                // settings.
                int e = _api.Initialize(AppNo(c), sn, Addr(c), Port(c), (uint)Math.Max(1000, waitMs));
                if (e != InposCodes.NoError) return InposCodes.Error(e) + DetailText();
                // SetActive is called only when other devices are already connected.
                if (Conns.Count > 0) _api.SetActive(sn);
                lock (Conns) Conns[sn] = key;
                _active = sn;
                _lastOk = DateTime.Now;
                // The next sale reads this device's sections again.
                lock (SecBySerial) SecBySerial.Remove(sn);
                Bridge.Log("İnpos cihazına bağlanıldı (sicil " + sn + ", port " + Port(c) + ").");
                return "";
            }, waitMs + 15000);
        }

        private static string DetailText()
        {
            try
            {
                // The extra detail code is appended only when it is non-zero; any exception from
                // the call yields no text.
                int d = _api.ErrorDetail();
                return d == 0 ? "" : " (ayrıntı " + d + ")";
            }
            catch { return ""; }
        }

        private static void KeepAlive()
        {
            // Skips when nothing is loaded or connected, when the bridge is busy, or when an
            // operation holds OpLock. Returning here happens before the try, so Monitor.Exit runs
            // only after a successful TryEnter.
            if (_api == null || Conns.Count == 0 || Bridge.Busy || !Monitor.TryEnter(OpLock)) return;
            try
            {
                Run(() =>
                {
                    // The active serial may have been cleared by the time the job runs.
                    if (_active.Length == 0) return 0;
                    int ecr, sale;
                    if (_api.EcrSaleState(TQ, out ecr, out sale) == InposCodes.NoError)
                        _lastOk = DateTime.Now;
                    else
                    {
                        // A failed poll closes and forgets the active connection, so the next
                        // operation's Connect calls Initialize again.
                        _api.Close();
                        lock (Conns) Conns.Remove(_active);
                        _active = "";
                        Bridge.Log("İnpos bağlantısı koptu; ilk işlemde yeniden bağlanılacak.");
                    }
                    return 0;
                }, 10000);
            }
            catch { }
            finally { Monitor.Exit(OpLock); }
        }

        private static string ConnHelp(BridgeConfig c)
        {
            // Appended to connection errors. It fills in this config's app number and port so the
            // user can compare them with the device menu.
            return " Cihaz bu bilgisayara bağlanmadı. Kontrol edin: cihaz açık ve ağa bağlı mı; cihazda Servis › Diğer › Harici Uygulamalar › Uygulama Bilgileri’nde uygulama "
                + AppNo(c) + " etkin mi ve IP/port bu bilgisayarın IP adresi ile " + Port(c)
                + " mu; Windows Güvenlik Duvarı " + Port(c) + " portuna izin veriyor mu.";
        }

        /// <summary>
        /// Returns the library's return code. The values pass through locals because a lambda
        /// cannot capture out parameters.
        /// </summary>
        private static int State(out int ecr, out int sale)
        {
            int e = 0, s = 0;
            int rc = Run(() => _api.EcrSaleState(TQ, out e, out s), 15000);
            ecr = e;
            sale = s;
            return rc;
        }

        /// <summary>
        /// Returns "" when the device is in state 1 or 7; otherwise it returns a message. State 4
        /// is answered with a cashier login and a new poll after 500 ms. States 5 and 6 are
        /// cancelled only when cancelLeftover is set, which Sale does and Pair and Report do not.
        /// </summary>
        private static string Ready(BridgeConfig c, bool cancelLeftover)
        {
            int ecr, sale;
            int rc = State(out ecr, out sale);
            if (rc != InposCodes.NoError) return InposCodes.Error(rc);
            if (ecr == InposCodes.EcrLogin)
            {
                int login = Run(delegate { return _api.Login(T); });
                if (login != InposCodes.NoError)
                    return "Cihazda kasiyer girişi yapılamadı (" + InposCodes.Error(login) + "). Cihazda kasiyer girişi yapın.";
                Thread.Sleep(500);
                State(out ecr, out sale);
            }
            if ((ecr == InposCodes.EcrSale || ecr == InposCodes.EcrSaleWithInvoice) && cancelLeftover)
            {
                if (Run(delegate { return _api.CancelSale(T); }) != InposCodes.NoError)
                    return "Cihazda yarım kalmış bir satış var ve iptal edilemedi. Cihaz ekranından satışı tamamlayın ya da iptal edin, sonra tekrar deneyin.";
                Bridge.Log("İnpos: cihazda yarım kalan satış iptal edildi.");
                Thread.Sleep(800);
                State(out ecr, out sale);
            }
            // ReportCore recognizes this message by its "Z raporu" text and still allows the
            // report.
            if (ecr == InposCodes.EcrZRequired) return "Yazarkasa Z raporu bekliyor. Önce Z raporu alın.";
            if (ecr == InposCodes.EcrIdle || ecr == InposCodes.EcrMainMenu) return "";
            return "Cihaz şu an " + InposCodes.Ecr(ecr) + ". Cihazı satış ekranına ya da kasiyer ana menüsüne getirip tekrar deneyin.";
        }

        /// <summary>
        /// Maps a VAT rate in hundredths (20 % → 2000) to a device section from 1 to 8. It returns
        /// 0 and sets err when no section has that rate. On a cache miss it reads all eight
        /// sections from the device and caches every rate it finds.
        /// </summary>
        private static byte SectionFor(int vat100, out string err)
        {
            err = "";
            Dictionary<int, byte> cache = Sections;
            lock (cache)
            {
                byte known;
                // The lookup goes back through the Sections property instead of the captured map;
                // both refer to the same map unless _active changed in between.
                if (Sections.TryGetValue(vat100, out known)) return known;
            }
            var found = new Dictionary<int, byte>();
            for (byte s = 1; s <= 8; s++)
            {
                byte section = s;
                InposItem it = new InposItem { name = new byte[97], section = section };
                // A section whose read fails is left out, and the loop goes on.
                if (Run(delegate { return _api.SectionData(T, ref it); }) == InposCodes.NoError)
                {
                    int rate = (int)it.multiplier;
                    // Device rates below 100 are taken as whole percent and scaled, unless they
                    // already equal the requested value: request 2000 with device 20 gives 2000;
                    // request 10 with device 10 stays 10. A 0 % section stays 0.
                    if (rate < 100 && rate > 0 && rate != vat100) rate *= 100;
                    // When two sections share a rate, the lower section number wins.
                    if (!found.ContainsKey(rate)) found[rate] = section;
                }
            }
            cache = Sections;
            lock (cache)
            {
                // Merges rather than replaces, so entries cached earlier stay even if the device
                // no longer reports them.
                foreach (KeyValuePair<int, byte> kv in found) Sections[kv.Key] = kv.Value;
                byte sec;
                if (Sections.TryGetValue(vat100, out sec)) return sec;
            }
            // The message lists the rates found, sorted, e.g. "%1, %10, %20".
            err = "Cihazda %" + (vat100 / 100.0).ToString("0.##", CultureInfo.InvariantCulture)
                + " KDV oranlı kısım tanımlı değil. Cihazın kısım ayarlarına bu oranı ekletin (Yönetici › Programlama › Kısımlar)."
                + (found.Count > 0
                    ? " Cihazdaki oranlar: " + string.Join(", ", found.Keys.OrderBy(x => x)
                        .Select(x => "%" + (x / 100.0).ToString("0.##", CultureInfo.InvariantCulture)))
                    : "");
            return 0;
        }

        private static long K(double tl)
        {
            // Converts lira to kuruş, rounding halves away from zero: 19.99 gives 1999 and 0.125
            // gives 13.
            return (long)Math.Round(tl * 100, MidpointRounding.AwayFromZero);
        }

        private static int Unit(string u)
        {
            // Checks run in order: "kilogram" matches the "kilo" rule first and gives 2; "ml" is
            // checked before "m"; any unknown or empty unit gives 0.
            string s = (u ?? "").Trim().ToLowerInvariant();
            if (s == "kg" || s.StartsWith("kilo")) return 2;
            if (s == "gr" || s == "g" || s.StartsWith("gram")) return 1;
            if (s == "lt" || s == "l" || s.StartsWith("litre")) return 5;
            if (s == "ml") return 4;
            if (s == "m" || s == "metre") return 6;
            if (s.StartsWith("porsiyon")) return 8;
            return 0;
        }

        public static Dictionary<string, object> OpenPairingTool()
        {
            // Looks in the gmp3 subfolder first, then directly in LibDir.
            string tool = Path.Combine(LibDir, "gmp3", "inposgmp3.exe");
            if (!File.Exists(tool)) tool = Path.Combine(LibDir, "inposgmp3.exe");
            // The running executable's path is returned so the user can select this program as the
            // PC application in the tool.
            string self = Process.GetCurrentProcess().MainModule.FileName;
            if (!File.Exists(tool))
                return MiniJson.O(new object[] { "ok", false, "error", "İnpos eşleştirme aracı bulunamadı: " + tool });
            try
            {
                Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(tool) });
            }
            catch (Exception x)
            {
                return MiniJson.O(new object[] { "ok", false, "error", "İnpos eşleştirme aracı açılamadı: " + x.Message });
            }
            Bridge.Log("İnpos eşleştirme aracı açıldı.");
            return MiniJson.O(new object[] { "ok", true, "message", "İnpos eşleştirme aracı açıldı. PC uygulaması olarak şunu seçin: " + self, "app", self });
        }

        public string Detail(BridgeConfig c)
        {
            // Returns the first unmet condition: library file, load, then serial. Otherwise it
            // returns a summary that says whether a connection to this serial exists.
            if (!Implemented) return "İnpos kitaplığı bulunamadı (" + LibDir + "). Yazarkasa Bağlantısı’nı yeniden kurun.";
            if (!Load()) return _loadError;
            if (Serial(c).Length == 0) return "İnpos cihaz sicil no, uygulama no ve port girilip eşleştirilmeli.";
            bool on; lock (Conns) on = Conns.ContainsKey(Serial(c));
            return "İnpos M530 · sicil " + Serial(c) + " · uygulama " + AppNo(c) + " · port " + Port(c)
                   + (on ? " · bağlı" : " · bağlantı bekleniyor");
        }

        public SaleResult Pair(BridgeConfig c)
        {
            lock (OpLock) return PairCore(c);
        }

        /// <summary>
        /// Pairing succeeds as soon as Connect works, even if the device is not ready; Ready's
        /// message is only appended. Paired and a round-trip ("o") timestamp are written to the
        /// config object.
        /// </summary>
        private SaleResult PairCore(BridgeConfig c)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            string err = Connect(c, 30000);
            if (err.Length > 0) return SaleResult.Of("failed", err + ConnHelp(c));
            string st = Ready(c, false);
            c.Paired = true; c.PairedAt = DateTime.Now.ToString("o");
            return SaleResult.Of("approved", "İnpos M530 bağlandı · sicil " + Serial(c) + (st.Length == 0 ? " · satışa hazır." : " · " + st));
        }

        public SaleResult Check(BridgeConfig c)
        {
            lock (OpLock) return CheckCore(c);
        }

        private SaleResult CheckCore(BridgeConfig c)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            // Unlike Pair, this refuses an unpaired config before connecting.
            if (!c.Paired) return SaleResult.Of("failed", "İnpos cihazı eşleştirilmedi.");
            string err = Connect(c, 8000);
            if (err.Length > 0) return SaleResult.Of("failed", err + ConnHelp(c));
            int ecr, sale;
            int iSt = State(out ecr, out sale);
            if (iSt != InposCodes.NoError) return SaleResult.Of("failed", InposCodes.Error(iSt));
            // A paper code of 9 only adds a note; the check still reports approved.
            int paper = Run(delegate { return _api.CheckPrinterPaper(T); });
            string note = paper == InposCodes.NoPaper ? " · KÂĞIT YOK" : "";
            return SaleResult.Of("approved", "İnpos M530 bağlı · sicil " + Serial(c) + " · cihaz " + InposCodes.Ecr(ecr) + note);
        }

        public SaleResult Report(string type, BridgeConfig c)
        {
            lock (OpLock) return ReportCore(type, c);
        }

        private SaleResult ReportCore(string type, BridgeConfig c)
        {
            // Anything but "X" or "Z" is rejected before the library is touched.
            if (type != "X" && type != "Z") return SaleResult.Of("failed", "Rapor türü geçersiz.");
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            string err = Connect(c, 8000);
            if (err.Length > 0) return SaleResult.Of("failed", err + ConnHelp(c));
            string rd = Ready(c, false);
            // The waiting-for-Z state is let through so a Z report can clear it; an X report also
            // passes in that state.
            if (rd.Length > 0 && !rd.Contains("Z raporu")) return SaleResult.Of("failed", rd);
            int paperCheck = Run(delegate { return _api.CheckPrinterPaper(T); });
            if (paperCheck == InposCodes.NoPaper) return SaleResult.Of("failed", "Yazarkasada kâğıt yok. Kâğıt takıp tekrar deneyin.");
            // Success only means the device accepted the command; the printout happens on the
            // device.
            int rep = Run(delegate { return type == "X" ? _api.XReport() : _api.ZReport(); });
            if (rep != InposCodes.NoError) return SaleResult.Of("failed", type + " raporu alınamadı: " + InposCodes.Error(rep));
            return SaleResult.Of("approved", type + " raporu cihaza gönderildi; cihazda yazdırılıyor.");
        }

        public SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            lock (OpLock) return SaleCore(r, c, ct);
        }

        private SaleResult SaleCore(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            if (!c.Paired) return SaleResult.Of("failed", "İnpos cihazı eşleştirilmedi. Ayarlar › Yazarkasa POS’tan eşleştirin.");
            string err = Connect(c, 15000);
            if (err.Length > 0) return SaleResult.Of("failed", err + ConnHelp(c));
            // Passing true cancels any half-finished sale left on the device before a new one
            // starts.
            string st = Ready(c, true);
            if (st.Length > 0) return SaleResult.Of("failed", st);
            // Paper is checked before StartSale, so an empty roll fails without opening a sale.
            int paperNow = Run(delegate { return _api.CheckPrinterPaper(T); });
            if (paperNow == InposCodes.NoPaper) return SaleResult.Of("failed", "Yazarkasada kâğıt yok. Kâğıt rulosunu takıp tekrar deneyin. Satış kaydedilmedi.");

            // kalemleri çevir
            var items = new List<InposItem>();
            long totalK = 0;
            foreach (var line in r.Lines)
            {
                long tk = K(line.Total);
                // Lines with a zero or negative total are skipped entirely, and they do not count
                // toward totalK.
                if (tk <= 0) continue;
                string secErr;
                // Vat is a percentage, so 20 becomes 2000, and 8.5 becomes 850.
                byte section = SectionFor((int)Math.Round(line.Vat * 100), out secErr);
                if (section == 0) return SaleResult.Of("failed", secErr);
                // Miktar binde birdir: unitPrice×multiplier/1000 = tutar. Tutmazsa tek adet × satır tutarı gönderilir.
                long qty = (long)Math.Round(line.Qty * 1000);
                long up = K(line.UnitPrice);
                int unit = Unit(line.Unit);
                // Qty 2.5 at 4.00 with total 10.00: 400×2500/1000 = 1000 matches. Qty 3 at 3.33
                // with total 10.00: 999 ≠ 1000, so the line goes as 1 × 10.00 with unit 0. The
                // uint check keeps the quantity within the multiplier field.
                if (qty <= 0 || up <= 0 || (long)Math.Round(up * qty / 1000.0, MidpointRounding.AwayFromZero) != tk || qty > uint.MaxValue)
                { qty = 1000; up = tk; unit = 0; }
                string lineName = (line.Name ?? "").Trim();
                // A blank name is replaced so the device never gets an empty item name.
                if (lineName.Length == 0) lineName = "URUN";
                items.Add(new InposItem { unitPrice = (ulong)up, multiplier = (uint)qty, name = Inpos.Z(lineName, 96),
                                          section = section, unit = unit });
                totalK += tk;
            }
            if (items.Count == 0) return SaleResult.Of("failed", "Fişte tutarı olan ürün yok.");

            long paidK = K(r.Total);
            // This is the gap between the summed line totals and the amount to pay: lines of
            // 105.00 against a total of 100.00 give a 500 kuruş discount.
            long discountK = totalK - paidK;
            if (discountK < 0)
                return SaleResult.Of("failed", "Fiş artırımı (toplamın üstüne ekleme) İnpos’a gönderilemiyor. Artırımı ürün fiyatına yansıtıp tekrar deneyin.");
            // Meal is capped at the paid amount and card at what remains; cash is the rest after
            // Other. Paid 10000 with card 4000 gives card 4000 and cash 6000.
            long mealK = Math.Max(0, Math.Min(paidK, K(r.Meal)));
            long cardK = Math.Max(0, Math.Min(paidK - mealK, K(r.Card)));
            long cashK = Math.Max(0, paidK - cardK - mealK - K(r.Other));
            if (K(r.Other) > 0) return SaleResult.Of("failed", "Bu ödeme türü İnpos’a gönderilemiyor; nakit ya da kartla alın.");
            if (mealK > 0 && cardK > 0) return SaleResult.Of("failed", "Aynı fişte yemek kartı ve kredi kartı birlikte alınamıyor; parçalı ödemeyle ayrı fişlere bölün.");
            int nonCash = mealK > 0 ? InposCodes.PayMeal : InposCodes.PayCard;   // 2 = yemek kartı, 0 = kredi kartı
            // From here on, a meal amount takes the card path: cardK holds the meal sum and the
            // end-sale type is 2.
            if (mealK > 0) cardK = mealK;

            int r1 = Run(delegate { return _api.StartSale(T); });
            if (r1 != InposCodes.NoError) return SaleResult.Of("failed", "Cihazda satış başlatılamadı: " + InposCodes.Error(r1) + ".");
            // satış açıldı — hata dönüşlerinde satış cihazda iptal edilir
            Func<string, SaleResult> abort = delegate (string why)
            {
                Run(delegate { return _api.CancelSale(T); });
                return SaleResult.Of("failed", why + " Satış cihazda iptal edildi; tekrar deneyebilirsiniz.");
            };

            if (!string.IsNullOrWhiteSpace(r.Cashier))
                Run(delegate { return _api.SetCashierName(T, r.Cashier); });

            // The device's running totals build up in tot as it is passed by ref to each
            // AddSaleItem, and tot is checked against paidK after the items.
            InposTotals tot = new InposTotals();
            foreach (InposItem item in items)
            {
                // Copied to a local because a foreach variable cannot be passed by ref.
                InposItem it = item;
                int e = Run(delegate { return _api.AddSaleItem(T, ref it, ref tot); });
                if (e != InposCodes.NoError)
                {
                    int ecr, sale;
                    // After a failed item, the sale state tells a limit overrun (7 or 8) apart
                    // from paper (9) and from other errors.
                    State(out ecr, out sale);
                    if (sale == InposCodes.SaleLimit1 || sale == InposCodes.SaleLimit2)
                        return abort("Satış tutarı cihazdaki satış limitini aşıyor; bu satış için fatura kesilmeli.");
                    if (e == InposCodes.NoPaper) return abort("Yazarkasada kâğıt bitti.");
                    return abort("Ürün cihaza eklenemedi (" + Inpos.Str(item.name) + "): " + InposCodes.Error(e) + ".");
                }
                // Cancellation is only checked between items; once payment starts, only Wait
                // reacts to it.
                if (ct.IsCancellationRequested) return abort("İşlem kasiyer tarafından iptal edildi.");
            }
            // fiş indirimi ilk kalemin kısmına yazılır
            if (discountK > 0)
            {
                // A zero-price item with multiplier 1000 (one unit on the thousandths scale)
                // carrying the whole receipt discount.
                InposItem disc = new InposItem { unitPrice = 0, multiplier = 1000, discountAmount = (ulong)discountK,
                                                 name = Inpos.Z("INDIRIM", 96), section = items[0].section };
                int de = Run(delegate { return _api.AddSaleItem(T, ref disc, ref tot); });
                if (de != InposCodes.NoError) return abort("Fiş indirimi cihaza eklenemedi: " + InposCodes.Error(de) + ".");
            }
            // The device's amount to pay must equal the request total; a zero from the device is
            // taken without comparison.
            if ((long)tot.amountToPay != paidK && tot.amountToPay != 0)
                return abort("Cihazın hesapladığı toplam (" + (tot.amountToPay / 100.0).ToString("0.00", CultureInfo.InvariantCulture)
                    + ") BelvaTor toplamından (" + (paidK / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + ") farklı.");

            // The request is registered before any payment, so a paper-out during payment can
            // still be resumed or aborted.
            lock (Pending) Pending[r.TxId] = r;
            // For a mixed payment, cash is added first and EndSale with the non-cash type takes
            // the remainder.
            if (cashK > 0 && cardK > 0)
            {
                int rp1 = Run(delegate { return _api.AddPayment(InposCodes.PayCash, (ulong)cashK); }); // 1 = nakit
                // A paper-out leaves the sale open and the request in Pending, for Resume.
                if (rp1 == InposCodes.NoPaper) return Paper(r, "nakit ödeme alınamadı");
                if (rp1 != InposCodes.NoError) { lock (Pending) Pending.Remove(r.TxId); return abort("Nakit ödeme cihaza eklenemedi: " + InposCodes.Error(rp1) + "."); }
            }
            // 1 = nakit
            int r2 = Run(delegate { return _api.EndSale(cardK > 0 ? nonCash : InposCodes.PayCash); });
            if (r2 == InposCodes.NoPaper) return Paper(r, "fiş kapatılamadı");
            if (r2 != InposCodes.NoError) { lock (Pending) Pending.Remove(r.TxId); return abort("Satış cihazda sonlandırılamadı: " + InposCodes.Error(r2) + "."); }

            // Waits at least 30 s; a positive timeout on the request wins over the config's.
            return Wait(r, c, ct, cardK > 0, Math.Max(30, r.TimeoutSec > 0 ? r.TimeoutSec : c.TimeoutSec));
        }

        private static SaleResult Paper(SaleRequest r, string why)
        {
            // Status "paper" tells the caller to offer continue or abort. The DocId prefix is what
            // AbortCore strips to find the Pending entry.
            var res = SaleResult.Of("paper", "Yazarkasada kâğıt bitti (" + why + "). Kâğıdı takın, sonra “Devam et” ile satışı tamamlayın.");
            res.DocId = "inpos:" + r.TxId;
            return res;
        }

        /// <summary>
        /// Polls every 700 ms until the deadline. States 1, 7 and 10 finish, 13 declines, and 11,
        /// 12, 14 or sale state 6 mark the payment as progressed. After that point neither a user
        /// cancel nor a card-timeout decline is tried. Sale state 1 starts a give-up timer, and
        /// sale states 0 and 15 start a paper-check timer.
        /// </summary>
        private SaleResult Wait(SaleRequest r, BridgeConfig c, CancellationToken ct, bool card, int timeoutSec)
        {
            DateTime began = DateTime.Now, until = began.AddSeconds(timeoutSec);
            DateTime printing = DateTime.MinValue;   // "satış: ödeme bekleniyor" başlangıcı
            DateTime fEnd = DateTime.MinValue;       // "fiş basılıyor" başlangıcı
            bool confirmedAfter = false;             // ödeme cihazda ilerledi; artık iptal denenmez
            bool cancelled = false;
            int last = -1;
            while (DateTime.Now < until)
            {
                Thread.Sleep(700);
                int ecr, sale; int rc;
                // If the poll throws, including a Run timeout, that round is skipped.
                try { rc = State(out ecr, out sale); } catch { continue; }
                if (rc == InposCodes.Connection || rc == InposCodes.NotInitialized) // cevapsız ya da geçici
                {
                    // Return codes 1 and 2 trigger a reconnect. If it fails more than 20 s into
                    // the wait, the paper-check timer starts.
                    if (Connect(c, 8000).Length > 0 && DateTime.Now > began.AddSeconds(20))
                    { if (fEnd == DateTime.MinValue) fEnd = DateTime.Now; }
                    continue;
                }
                if (rc != InposCodes.NoError) continue;
                // Logs only when the device state changes, so the log is not flooded every 700 ms.
                if (ecr != last) { Bridge.Log("İnpos: cihaz " + InposCodes.Ecr(ecr) + (ecr == InposCodes.EcrSale ? " (satış durumu " + sale + ")" : "")); last = ecr; }
                // State 10 finishes like 1 and 7 but adds the merchant-copy hint.
                if (ecr == InposCodes.EcrIdle || ecr == InposCodes.EcrMainMenu || ecr == InposCodes.EcrMerchantSlip) return Done(r, card, ecr == InposCodes.EcrMerchantSlip);
                if (ecr == InposCodes.EcrCardCanceled) return Declined(r, (r.Meal > 0 ? "Yemek kartı" : "Kart") + " ödemesi cihazda iptal edildi ya da onaylanmadı.");
                if (ecr == InposCodes.EcrMealSelect || ecr == InposCodes.EcrPaymentApp || ecr == InposCodes.EcrCardCheck) { confirmedAfter = true; printing = DateTime.MinValue; continue; }
                if (ecr == InposCodes.EcrSale)
                {
                    if (sale == InposCodes.SaleWaitTx) { confirmedAfter = true; printing = DateTime.MinValue; }
                    else if (sale == InposCodes.SaleInput)
                    {
                        if (printing == DateTime.MinValue) printing = DateTime.Now;
                        // Card: gives up 6 s after sale state 1 first appears, or on the next poll
                        // once confirmedAfter is set. Cash: gives up after 8 s. Paper is checked
                        // first in both cases.
                        if (card && (confirmedAfter || DateTime.Now - printing > TimeSpan.FromSeconds(6)) || !card && DateTime.Now - printing > TimeSpan.FromSeconds(8))
                        {
                            if (Run(delegate { return _api.CheckPrinterPaper(T); }) == InposCodes.NoPaper) return Paper(r, card ? "kart ödemesi sonrası" : "fiş basılırken");
                            if (!card) return Unknown(r, "Cihaz satışı sonlandırmadı; satış ekranında bekliyor.");
                            return Declined(r, (r.Meal > 0 ? "Yemek kartı" : "Kart") + " ödemesi onaylanmadı.");
                        }
                    }
                    else if (sale == InposCodes.SaleFinal || sale == InposCodes.SaleIdle)
                    {
                        // Sale states 15 and 0 only lead to a paper check after 6 s; otherwise
                        // polling just goes on.
                        if (fEnd == DateTime.MinValue) fEnd = DateTime.Now;
                        if (DateTime.Now - fEnd > TimeSpan.FromSeconds(6))
                        { if (Run(delegate { return _api.CheckPrinterPaper(T); }) == InposCodes.NoPaper) return Paper(r, "fiş basılırken"); }
                    }
                }
                // Tries a cancel only once. If CancelSale fails, polling goes on and the sale may
                // still finish.
                if (ct.IsCancellationRequested && !cancelled && !confirmedAfter)
                {
                    cancelled = true;
                    if (Run(delegate { return _api.CancelSale(T); }) == InposCodes.NoError)
                    { lock (Pending) Pending.Remove(r.TxId); return SaleResult.Of("failed", "İşlem iptal edildi; yazarkasada fiş kesilmedi. Sepet duruyor, tekrar deneyebilirsiniz."); }
                }
            }
            // Reaching the deadline gives "unknown" and drops the Pending entry.
            return Unknown(r, "İnpos cihazından zamanında sonuç alınamadı. Cihazdan fişin kesilip kesilmediğini kontrol edin.");
        }

        private SaleResult Done(SaleRequest r, bool card, bool merchantSlip)
        {
            // Reads the current Z and receipt numbers after the sale; if they cannot be read they
            // stay 0 and are shown empty.
            lock (Pending) Pending.Remove(r.TxId);
            uint z = 0, slip = 0;
            Run(delegate { return _api.CurrentZ(T, out z); });
            Run(delegate { return _api.CurrentSlipNo(T, out slip); });
            string diff = "";
            if (slip > 0)
            {
                InposReceipt rc = new InposReceipt { zNo = z, receiptNo = slip };
                InposTotals tot = new InposTotals();
                // A receipt amount that differs from the request total is logged and added to the
                // message, but the result stays approved.
                if (Run(delegate { return _api.ReceiptData(T, ref rc, ref tot); }) == InposCodes.NoError && tot.totalAmount > 0 && (long)tot.amountToPay != K(r.Total))
                {
                    diff = " · cihazdaki fiş tutarı " + (tot.amountToPay / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
                    Bridge.Log("İnpos: fiş " + slip + " tutarı farklı" + diff);
                }
            }
            string note = "Mali fiş kesildi (İnpos)" + (merchantSlip ? "; iş yeri nüshası için cihazda Giriş’e basın" : "") + "." + diff;
            // Numbers get at least four digits: 42 becomes "0042" and 12345 stays "12345".
            return new SaleResult { Status = "approved",
                Message = note, FiscalNo = slip > 0 ? slip.ToString("0000") : "", ZNo = z > 0 ? z.ToString("0000") : "",
                CardInfo = card ? (r.Meal > 0 ? "Yemek kartı" + (string.IsNullOrWhiteSpace(r.MealBrand) ? "" : " " + r.MealBrand) : "Kart") : "" };
        }

        private SaleResult Declined(SaleRequest r, string why)
        {
            // Tries to cancel the open sale; the message tells the user whether that worked.
            lock (Pending) Pending.Remove(r.TxId);
            int rc = Run(delegate { return _api.CancelSale(T); });
            return SaleResult.Of("declined", why + (rc == InposCodes.NoError ? " Satış cihazda iptal edildi." : " Cihaz ekranından satışı iptal edin."));
        }

        private SaleResult Unknown(SaleRequest r, string why)
        {
            // Used when the outcome on the device cannot be known; the caller has to check the
            // device.
            lock (Pending) Pending.Remove(r.TxId);
            return SaleResult.Of("unknown", why);
        }

        // ---- satış sonlanamadı (kâğıt) → cihaz satışı açık bekliyor → devam et ----
        public SaleResult Resume(BridgeConfig c, string txId, string docId)
        {
            lock (OpLock) return ResumeCore(c, txId, docId);
        }

        /// <summary>
        /// Checks only Load, not Implemented. Connection and paper failures return "paper" so the
        /// user can press continue again. A finished sale goes to Done. Sale state 1 re-sends
        /// EndSale, choosing the type from Pending and the device totals. Any other state is polled
        /// for 25 s.
        /// </summary>
        private SaleResult ResumeCore(BridgeConfig c, string txId, string docId)
        {
            if (!Load()) return SaleResult.Of("failed", _loadError);
            SaleRequest pending;
            lock (Pending) Pending.TryGetValue(txId, out pending);
            Func<string, SaleResult> paper = delegate (string msg)
            {
                SaleResult p = SaleResult.Of("paper", msg);
                p.DocId = docId;
                return p;
            };
            string err = Connect(c, 10000);
            if (err.Length > 0) return paper(err + " Bağlantı kurulunca tekrar “Devam et”e basın.");
            if (Run(delegate { return _api.CheckPrinterPaper(T); }) == InposCodes.NoPaper)
                return paper("Yazarkasada hâlâ kâğıt yok. Kâğıt rulosunu takıp kapağı kapatın, sonra “Devam et”e basın.");
            int ecr, sale;
            State(out ecr, out sale);
            if (ecr == InposCodes.EcrIdle || ecr == InposCodes.EcrMainMenu || ecr == InposCodes.EcrMerchantSlip)
                return Done(pending ?? new SaleRequest { TxId = txId }, pending != null && (pending.Card > 0 || pending.Meal > 0), ecr == InposCodes.EcrMerchantSlip);
            if (ecr == InposCodes.EcrSale && sale == InposCodes.SaleInput)
            {
                if (pending == null) return paper("Satışın ödeme bilgisi bulunamadı (program yeniden başlatıldı). "
                                                  + "Satışı cihaz ekranından tamamlayın ya da iptal edin.");
                InposTotals tot = new InposTotals();
                InposReceipt rc = new InposReceipt();
                int saleState;
                Run(delegate { return _api.SaleState(T, out saleState, ref tot, ref rc); });
                // Meal 50.00 gives 5000 owed and 0 counted as paid, so the end type is 2. Card
                // 30.00 with 30.00 already paid per the device gives 3000 > 3000 false, so the end
                // type is 1.
                long card = K(pending.Meal) > 0 ? K(pending.Meal) : K(pending.Card);
                long paidCard = K(pending.Meal) > 0 ? 0 : (long)tot.creditCardPaymentAmount;
                int end = Run(delegate { return _api.EndSale(card > paidCard ? (K(pending.Meal) > 0 ? InposCodes.PayMeal : InposCodes.PayCard) : InposCodes.PayCash); });
                if (end == InposCodes.NoPaper) return paper("Yazarkasada hâlâ kâğıt yok.");
                if (end != InposCodes.NoError) return paper("Satış sonlandırılamadı: " + InposCodes.Error(end) + ".");
                // Waits with no cancellation token, for the config timeout but at least 30 s.
                return Wait(pending, c, CancellationToken.None, card > paidCard, Math.Max(30, c.TimeoutSec));
            }
            // States other than finished or waiting for payment get 25 s to finish on their own.
            DateTime until = DateTime.Now.AddSeconds(25);
            while (DateTime.Now < until)
            {
                Thread.Sleep(800);
                State(out ecr, out sale);
                if (ecr == InposCodes.EcrIdle || ecr == InposCodes.EcrMainMenu || ecr == InposCodes.EcrMerchantSlip)
                    return Done(pending ?? new SaleRequest { TxId = txId }, pending != null && (pending.Card > 0 || pending.Meal > 0), ecr == InposCodes.EcrMerchantSlip);
            }
            return paper("Cihaz satışı henüz tamamlamadı (cihaz " + InposCodes.Ecr(ecr) + "). Cihaz ekranını kontrol edip tekrar “Devam et”e basın.");
        }

        public string Abort(BridgeConfig c, string docId)
        {
            lock (OpLock) return AbortCore(c, docId);
        }

        private string AbortCore(BridgeConfig c, string docId)
        {
            if (!Load()) return _loadError;
            string err = Connect(c, 10000);
            if (err.Length > 0) return err;
            // Cancels whatever sale is open. The Pending entry is removed whether or not the
            // cancel worked.
            int rc = Run(delegate { return _api.CancelSale(T); });
            // "inpos:abc" gives "abc"; a docId without the prefix removes nothing.
            string tid = (docId ?? "").StartsWith("inpos:") ? docId.Substring(6) : "";
            if (tid.Length > 0) lock (Pending) Pending.Remove(tid);
            if (rc == InposCodes.NoError) return "";
            int ecr, sale;
            State(out ecr, out sale);
            // A failed cancel still counts as success when the device is already back at state 1
            // or 7.
            if (ecr == InposCodes.EcrIdle || ecr == InposCodes.EcrMainMenu) return "";
            return "Cihazdaki satış iptal edilemedi (" + InposCodes.Error(rc) + "). Kart ödemesi alındıysa satış iptal edilemez; cihaz ekranından tamamlayın.";
        }
    }
}
