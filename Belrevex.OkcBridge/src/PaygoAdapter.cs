/*
 * Drives a fiscal cash register through the PayGo native library: installing and loading it,
 * opening a USB or network channel, pairing, checking the link, printing X/Z reports and issuing
 * fiscal receipts. Run queues every library call onto one background thread, and the public entry
 * points also hold OpLock, so only one operation reaches the device at a time. Load prepares the
 * library once, then Open builds a channel whose settings are remembered in _openKey so later
 * calls reuse it. A sale goes through DeptFor, Ready, document open, item batch, card then cash
 * payment and document close, voiding the open receipt when a step fails before money is taken.
 * Every library answer is wrapped in Res, which folds its response fields into a single error
 * code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// PayGo yazarkasa POS bağdaştırıcısı. PCPOS kitaplığı doğrudan DLL'den çağrılır.
    /// Tüm kitaplık çağrıları Run ile tek bir özel thread'den geçer.
    /// </summary>
    public sealed class PaygoAdapter : IOkcAdapter
    {
        /// <summary>
        /// Files[0] is the presence marker used by LoadCore, Install and Implemented, so it must
        /// stay first; the rest are copied along with it.
        /// </summary>
        private static readonly string[] Files =
        {
            "PAYGO_OKC.dll", "PAYGO_PCPOSOKC.dll", "libcrypto-1_1.dll",
            "PCPOSECR_TOOL.exe", "PCPOSECR_TOOL.exe.config"
        };

        /// <summary>
        /// Used whenever PairPort falls outside 1..65535, and always for the serial configuration
        /// in Open.
        /// </summary>
        public const int DefaultPort = 41200;
        private const string DevVendor = "NewLand";
        private const string DevModel = "EXTDEVICEDLL";
        private const string DevVersion = "001009";

        /// <summary>
        /// Set once by LoadCore and never cleared; null means not loaded. Do calls it without a
        /// null check, so every caller must have passed Load first.
        /// </summary>
        private static IPaygoApi _api;
        /// <summary>
        /// Last load failure text, shown by Detail and Step; cleared on a successful load.
        /// </summary>
        private static string _loadError = "";
        /// <summary>
        /// Key(c) of the channel currently believed open, or empty when none is. Open compares it
        /// to skip reconnecting, and it is cleared whenever the channel is closed or a failure
        /// suggests the link dropped.
        /// </summary>
        private static string _openKey = "";

        /// <summary>
        /// Unbounded work queue drained by the single worker thread, so library calls run one at a
        /// time in the order they were queued.
        /// </summary>
        private static readonly BlockingCollection<Action> Q = new BlockingCollection<Action>();
        private static Thread _worker;
        private static readonly object OpLock = new object();        // paygo_* çağrılarını ve açık bağlantıyı seriyalleştirir
        private static readonly Dictionary<int, string> DeptByVat = new Dictionary<int, string>();   // ürün KDV oranı (yüzde100) → PayGo kısım no
        /// <summary>
        /// Readable summary of the last VAT or department table read from the device, shown by
        /// Detail and the kdv test step.
        /// </summary>
        private static string _vatInfo = "";

        /// <summary>
        /// Creates the worker lazily; locking on Q makes concurrent first callers create only one
        /// thread. It is a background thread, so it does not keep the process alive. Actions queued
        /// by Run catch their own exceptions, so the catch here only keeps the loop alive for
        /// anything else that throws.
        /// </summary>
        private static void Start()
        {
            lock (Q)
            {
                if (_worker != null) return;
                _worker = new Thread(delegate ()
                {
                    foreach (Action a in Q.GetConsumingEnumerable())
                    {
                        try { a(); } catch (Exception e) { Bridge.Log("PayGo: " + e.Message); }
                    }
                }) { IsBackground = true, Name = "paygo" };
                _worker.Start();
            }
        }

        /// <summary>
        /// Blocks the caller until the worker has run f, then returns its result or rethrows its
        /// exception on the caller's thread. The wait is waitMs plus 20000 ms: the default 90000
        /// allows 110000 ms. On timeout the action stays queued or running and its result is
        /// dropped, and later calls line up behind it.
        /// </summary>
        private static T Run<T>(Func<T> f, int waitMs = 90000)
        {
            Start();
            T res = default(T);
            Exception err = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Q.Add(delegate () { try { res = f(); } catch (Exception e) { err = e; } finally { done.Set(); } });
            if (!done.Wait(waitMs + 20000))
                throw new TimeoutException("PayGo kitaplığı yanıt vermedi.");
            if (err != null) throw err;
            return res;
        }

        // ---- Kitaplığın iki kez yüklenmemesi için yükleme tek kapıdan yapılır
        private static readonly object LoadLock = new object();

        /// <summary>
        /// LoadLock makes concurrent first callers wait, so the library is never set up twice.
        /// </summary>
        private static bool Load()
        {
            lock (LoadLock) { return LoadCore(); }
        }

        /// <summary>
        /// The order matters: files are installed, checked and given key repairs before the working
        /// directory and DLL search path point at LibDir. The DLL is preloaded to capture the
        /// Windows error, then the wrapper is built on the worker. Any failure sets _loadError and
        /// returns false with _api still null, so the next call tries again.
        /// </summary>
        private static bool LoadCore()
        {
            if (_api != null) return true;
            // In fake mode PaygoFake gets the variable's value and nothing is installed or loaded
            // from disk.
            if (Fake)
            {
                _api = new PaygoFake(Environment.GetEnvironmentVariable("BELREVEX_FAKE_PAYGO"));
                return true;
            }
            try { Install(); }
            catch (Exception e)
            {
                _loadError = "PayGo kitaplığı hazırlanamadı: " + e.Message;
                return false;
            }
            // LibDir is where the library runs from; Bundled is only the install source.
            string dir = LibDir;
            if (!File.Exists(Path.Combine(dir, Files[0])))
            {
                _loadError = "PayGo kitaplığı bulunamadı: " + Path.Combine(dir, Files[0])
                    + ". Yazarkasa Bağlantısı’nı yeniden kurun.";
                return false;
            }
            try
            {
                // The library can only be loaded into a 32-bit process, where IntPtr.Size is 4.
                if (IntPtr.Size != 4)
                {
                    _loadError = "PayGo kitaplığı 32 bittir; Yazarkasa Bağlantısı 32 bit çalışmalı.";
                    return false;
                }
                RestoreKeys(dir);   // boşalmış anahtar dosyasını yedekten geri yükle
                MirrorKeys(dir);    // güncel anahtarları program klasöründe de tut
                // Both the process-wide current directory and the DLL search directory point at
                // LibDir, so the library's dependencies and the files it opens by relative name
                // resolve there.
                Directory.SetCurrentDirectory(dir);
                SetDllDirectory(dir);
                // Visual C++ 2015-2022 x86 çalışma zamanı eksikse net mesaj ver.
                if (LoadLibrary(Path.Combine(dir, "PAYGO_PCPOSOKC.dll")) == IntPtr.Zero)
                {
                    int le = Marshal.GetLastWin32Error();   // 126=MODULE_NOT_FOUND
                    _loadError = "PayGo kitaplığı yüklenemedi (Windows hata " + le.ToString() + ").";
                    if (le == 126) _loadError += " Microsoft Visual C++ 2015-2022 x86 (32 bit) çalışma zamanını kurun.";
                    return false;
                }
                CleanLogs(dir);                                      // 30 günden eski log dosyalarını temizle
                // The wrapper is built inside Run, so its constructor and first calls run on the
                // same worker thread as every later call. The current directory is set again there
                // before construction.
                _api = Run(delegate ()
                {
                    Directory.SetCurrentDirectory(dir);
                    PaygoNative api = new PaygoNative(dir);
                    Dictionary<string, string> _;
                    // Turns on the library's own logging; the response dictionary is discarded.
                    api.Call("paygo_SetLogStatus", new object[] { (object)true, "" }, out _);
                    // Cihaz bilgisi: BELREVEX_PAYGO_DEVINFO=Vendor|Model|Version verilmişse o, yoksa varsayılan
                    string di = Environment.GetEnvironmentVariable("BELREVEX_PAYGO_DEVINFO");
                    // The override must split into exactly three parts on '|'; "A|B" or "A|B|C|D"
                    // falls back to the built-in vendor, model and version.
                    string[] parts = string.IsNullOrEmpty(di) ? null : di.Split('|');
                    if (parts != null && parts.Length == 3)
                        api.Call("paygo_SetDeviceInfo", new object[] { parts[0], parts[1], parts[2] }, out _);
                    else
                        api.Call("paygo_SetDeviceInfo", new object[] { DevVendor, DevModel, DevVersion }, out _);
                    return (IPaygoApi)api;
                });
                _loadError = "";
                Bridge.Log("PayGo kitaplığı yüklendi (" + dir + ").");
                return true;
            }
            catch (Exception e)
            {
                // Missing-DLL and bad-image errors get the runtime hint appended, since both
                // appear when a dependency cannot be loaded.
                _loadError = "PayGo kitaplığı yüklenemedi: " + e.Message
                    + ((e is DllNotFoundException || e is BadImageFormatException)
                        ? " (Visual C++ 2015-2022 x86 çalışma zamanını kurun)" : "");
                return false;
            }
        }

        // ---- Dosyaları bridge ikilisinin yanına kur/yenile ------------
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);   // plugin dizini DLL arama yoluna ekle

        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError lets the caller read the Windows error
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        // Kitaplık dosyaları (.dll, .exe, .exe.config) bridge ile gelen sürümle değiştirilir;
        // Seeds dosyaları yalnızca eksikse kopyalanır, hiçbir zaman ezilmez.
        private static void Install()
        {
            // If the bundle lacks Files[0], nothing is copied and LibDir is used as it stands,
            // even when empty.
            string src = Bundled, dst = LibDir;
            if (!File.Exists(Path.Combine(src, Files[0]))) return;
            Directory.CreateDirectory(dst);
            foreach (string n in Files)
            {
                string s = Path.Combine(src, n), d = Path.Combine(dst, n);
                if (!File.Exists(s)) continue;
                // A library file is replaced when missing, when its size differs or when the
                // bundled copy was written later; e.g. same size but a newer source is still
                // copied.
                if (!File.Exists(d) || new FileInfo(s).Length != new FileInfo(d).Length
                    || File.GetLastWriteTimeUtc(s) > File.GetLastWriteTimeUtc(d))
                    File.Copy(s, d, true);
            }
            // Copy with overwrite false, so an existing pairing or connection file in LibDir is
            // never replaced.
            foreach (string n in Seeds)
            {
                string s = Path.Combine(src, n), d = Path.Combine(dst, n);
                if (File.Exists(s) && !File.Exists(d)) File.Copy(s, d, false);
            }
        }

        // Anahtar dosyasında (ilk 8 bayt sonrası) 40'tan az dolu bayt varsa boş sayılır; okunamazsa da boş
        private static bool KeysEmpty(string file)
        {
            // The first 8 bytes are skipped and the remaining non-zero bytes counted; e.g. a file
            // with 39 non-zero bytes after the header counts as empty. A read failure also counts
            // as empty, so RestoreKeys will try to restore it and MirrorKeys will skip it.
            try
            {
                byte[] data = File.ReadAllBytes(file);
                int filled = 0;
                for (int i = 8; i < data.Length; i++)
                    if (data[i] != 0) filled++;
                return filled < 40;
            }
            catch { return true; }
        }

        // GMP3 anahtar dosyası boşaldıysa yedek kopyadan geri yükle
        private static void RestoreKeys(string dir)
        {
            // Restores only when the backup holds keys and the live file is missing or empty, so a
            // filled key file is never overwritten. Errors are swallowed so loading carries on.
            try
            {
                string key = Path.Combine(dir, "GMP3PRMS.ECR"), bak = key + ".yedek";
                if (File.Exists(bak) && !KeysEmpty(bak) && (!File.Exists(key) || KeysEmpty(key)))
                {
                    File.Copy(bak, key, true);
                    Bridge.Log("PayGo: eşleşme bilgisi yedekten geri yüklendi.");
                }
            }
            catch { }
        }

        // Eşleşme ve bağlantı dosyaları program klasörüne de kopyalanır
        private static void MirrorKeys(string dir)
        {
            // Copies into the program's base directory. It is skipped when LibDir is that same
            // folder, comparing full paths without trailing separators and ignoring case. Failures
            // are only logged.
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                if (string.Equals(Path.GetFullPath(root).TrimEnd('\\', '/'),
                                  Path.GetFullPath(dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return;
                foreach (string n in new[] { "GMP3PRMS.ECR", "CommConfig.ini", "NPTEXTDEVICE.ECR" })
                {
                    string s = Path.Combine(dir, n), d = Path.Combine(root, n);
                    if (!File.Exists(s)) continue;
                    if (n == "GMP3PRMS.ECR" && KeysEmpty(s)) continue;   // boş anahtarı ana kopyanın üstüne yazma
                    File.Copy(s, d, true);
                }
            }
            catch (Exception e) { Bridge.Log("PayGo: eşleşme dosyası program klasörüne kopyalanamadı: " + e.Message); }
        }

        // PCPOS Log*.txt dosyaları üretiyor; 30 günden eski kayıtlar silinir
        private static void CleanLogs(string dir)
        {
            // Age is measured against local time; deletion errors are ignored so a locked log does
            // not stop loading.
            try
            {
                foreach (string f in Directory.GetFiles(dir, "Log*.txt"))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f);
            }
            catch { }
        }

        // ---- Yardımcılar ----------------------------------------------------------
        private static Dictionary<string, string> D(params string[] kv)
        {
            // Pairs alternating arguments as key and value; a trailing key without a value is
            // dropped, and a repeated key keeps its last value.
            Dictionary<string, string> d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        private static string G(Dictionary<string, string> d, string k)
        {
            // Returns the trimmed value, or "" for a null dictionary, a missing key or a null
            // value.
            string v; return d != null && d.TryGetValue(k, out v) && v != null ? v.Trim() : "";
        }

        private static int Num(string s)
        {
            // -1 signals "not a number", so a field that really holds "-1" cannot be told apart
            // from garbage.
            int n; return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        /// <summary>
        /// Converts TL to kuruş, rounding halves away from zero; e.g. 19.99 → 1998.9999… → 1999.
        /// </summary>
        private static long K(double tl) { return (long)Math.Round(tl * 100, MidpointRounding.AwayFromZero); }

        private static string Tl(long k) { return (k / 100.0).ToString("0.00", CultureInfo.InvariantCulture); }

        // Tutar metni: "5000" (kuruş) veya "50,00"/"50.00" (TL) → kuruş; hatalıysa -1
        private static long Amount(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return -1;
            if (s.IndexOf('.') >= 0 || s.IndexOf(',') >= 0)
            {
                double v; return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? K(v) : -1;
            }
            long n; return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        /// <summary>
        /// Two uppercase hex digits per UTF-8 byte, so a Turkish letter such as "Ş" takes two bytes
        /// and four characters.
        /// </summary>
        private static string Hex(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? "")) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Line breaks become spaces before trimming; the cut counts characters, not bytes.
        /// </summary>
        private static string Cut(string s, int max)
        {
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }

        /// <summary>
        /// Only the exact values "lan" and "wifi" select TCP; anything else, including null, means
        /// serial.
        /// </summary>
        private static bool Tcp(BridgeConfig c) { return c.Connection == "lan" || c.Connection == "wifi"; }
        /// <summary>
        /// e.g. PairPort 0 or 70000 gives 41200.
        /// </summary>
        private static int Port(BridgeConfig c) { return c.PairPort > 0 && c.PairPort < 65536 ? c.PairPort : DefaultPort; }

        /// <summary>
        /// Identity of a channel: TCP includes IP and port, serial the uppercased port name.
        /// Changing any of these makes Open rebuild the channel.
        /// </summary>
        private static string Key(BridgeConfig c) { return Tcp(c) ? "tcp|" + c.DeviceIp + "|" + Port(c) : "com|" + (c.ComPort ?? "").ToUpperInvariant(); }

        private static string Where(BridgeConfig c)
        {
            return Tcp(c) ? c.DeviceIp + ":" + Port(c) : (!string.IsNullOrEmpty(c.ComPort) ? "USB " + c.ComPort : "USB");
        }

        /// <summary>
        /// Pairs the library's transport return code with its response fields and derives the
        /// device error and receipt state from them.
        /// </summary>
        private sealed class Res
        {
            public int Rc;
            public Dictionary<string, string> Rsp = new Dictionary<string, string>();
            /// <summary>
            /// InternalErrNum is preferred, then groupDF6F.ErrRespCode. If neither is present the
            /// result is 998, which callers treat as "no answer"; a number is returned as is, other
            /// text gives 999. E.g. empty InternalErrNum and ErrRespCode "0004" → 4.
            /// </summary>
            public int Err { get { string s = G(Rsp, "InternalErrNum"); if (s.Length == 0) s = G(Rsp, "groupDF6F.ErrRespCode"); if (s.Length == 0) return PaygoCodes.NoReply; int n = Num(s); return n >= 0 ? n : (s.Length > 0 ? 999 : -1); } }
            public string Raw { get { return "kod " + (G(Rsp, "InternalErrNum").Length > 0 ? G(Rsp, "InternalErrNum") : "-") + (G(Rsp, "groupDF6F.ErrRespCode").Length > 0 ? ", GMP3 " + G(Rsp, "groupDF6F.ErrRespCode") : "") + (G(Rsp, "groupDF6F.status").Length > 0 ? ", durum " + G(Rsp, "groupDF6F.status") : ""); } }
            /// <summary>
            /// Receipt state from TranStatus, or -1 when missing; Ready, Void and the sale close
            /// read it.
            /// </summary>
            public int Doc { get { return Num(G(Rsp, "TranStatus")); } }
            /// <summary>
            /// Needs a good transport code and Err 0. A response without any error field yields
            /// 998, so it is never Ok.
            /// </summary>
            public bool Ok { get { return PaygoCodes.CommOk(Rc) && Err == PaygoCodes.Ok; } }
        }

        /// <summary>
        /// Runs one named library call on the worker; the response is copied out through the
        /// closure and replaced by an empty dictionary if the library returned none.
        /// </summary>
        private static Res Do(string m, int waitMs, params object[] a)
        {
            Res r = new Res();
            Dictionary<string, string> got = null;
            r.Rc = Run(delegate () { Dictionary<string, string> x; int c = _api.Call(m, a, out x); got = x; return c; }, waitMs);
            r.Rsp = got ?? new Dictionary<string, string>();
            // Hatalı ve GMP3 çağrıları arıza ayıklaması için log'a düşer
            if (!PaygoCodes.CommOk(r.Rc) || r.Err != PaygoCodes.Ok || m.Contains("GMP3"))
                Bridge.Log("PayGo " + m + ": dönüş " + r.Rc + ", " + r.Raw + ", belge " + G(r.Rsp, "TranStatus"));
            // İç hata numarası geldiyse cihazla iletişim kurulmuştur
            if (!PaygoCodes.CommOk(r.Rc) && G(r.Rsp, "InternalErrNum").Length > 0) r.Rc = 0;
            return r;
        }

        /// <summary>
        /// Transport failures get the communication text; otherwise the device error text plus the
        /// raw fields.
        /// </summary>
        private static string Why(Res r) { return PaygoCodes.CommOk(r.Rc) ? PaygoCodes.Ecr(r.Err) + " · " + r.Raw : PaygoCodes.Comm(r.Rc); }

        // Port başka bir program tarafından tutuluyorsa true
        private static bool PortBusy(string port)
        {
            // Briefly opens and closes the port: only UnauthorizedAccessException counts as "held
            // by another program". Other errors, such as a missing port, return false and leave
            // the real open to report them. Fake mode and an empty name never count as busy.
            if (Fake || string.IsNullOrEmpty(port)) return false;
            try { using (SerialPort p = new SerialPort(port)) { p.Open(); p.Close(); } return false; }
            catch (UnauthorizedAccessException) { return true; }
            catch (Exception) { return false; }
        }

        private static bool ToolRunning()
        {
            // Detected by process name only; if the process list cannot be read, the tool is
            // assumed not running.
            try { return Process.GetProcessesByName("PCPOSECR_TOOL").Length > 0; }
            catch { return false; }
        }

        // Eşleştirme için bağlantı: echo beklemeden kanal açılır
        private static string OpenForPair(BridgeConfig c)
        {
            // Used only for pairing: it opens the channel with OpenCommEx and no echo step, so
            // _openKey is set on the transport result alone.
            if (ToolRunning()) return ToolMsg;
            // Önceki açık bağlantıyı kapat
            try { Do("paygo_CloseComm", 10000); } catch { }
            _openKey = "";
            // Port girilmemişse ve bilgisayarda tek COM portu varsa o kullanılır; değilse portlar taranır
            if (!Tcp(c) && string.IsNullOrWhiteSpace(c.ComPort))
            {
                // Exactly one COM port is taken and written back into c; zero or several fall back
                // to Open(c, true), which scans ports with echo.
                string[] ports = new string[0];
                try { ports = SerialPort.GetPortNames(); } catch { }
                if (ports.Length == 1) c.ComPort = ports[0].ToUpperInvariant();
                else return Open(c, true);
            }
            // Port başkasındaysa PCPOS yanıltıcı hata veriyordu — ön eleme
            if (!Tcp(c) && PortBusy(c.ComPort))
                return c.ComPort + " başka bir program tarafından kullanılıyor (PayGo eşleştirme aracı açık olabilir). O programı kapatıp tekrar deneyin.";
            // Type 2 is TCP with an empty port name and the IP; type 1 is serial with the port
            // name and an empty IP. The same values go to the open call.
            Do("paygo_SetCommunicateConfig", 10000, Tcp(c) ? 2 : 1, Tcp(c) ? "" : c.ComPort,
                Tcp(c) ? c.DeviceIp.Trim() : "", Port(c));
            Res r = Do("paygo_OpenCommEx_ToDevice", 20000, Tcp(c) ? 2 : 1, Tcp(c) ? "" : c.ComPort,
                Tcp(c) ? c.DeviceIp.Trim() : "", Port(c).ToString(CultureInfo.InvariantCulture), 60);
            // _openKey is set only when the open succeeds, so a failed attempt leaves no channel
            // marked as open.
            if (!PaygoCodes.CommOk(r.Rc))
                return "PayGo cihazına " + Where(c) + " üzerinden bağlanılamadı (" + PaygoCodes.Comm(r.Rc) + ").";
            _openKey = Key(c);
            return "";
        }

        /// <summary>
        /// Without force, a channel opened with the same key is reused and nothing is sent.
        /// Otherwise the old channel is always closed first, and TCP opens through an echo call so
        /// success also proves the device answers.
        /// </summary>
        private static string Open(BridgeConfig c, bool force)
        {
            string key = Key(c);
            if (!force && _openKey == key && _openKey.Length > 0) return "";   // aynı ayarla açık kanal var
            if (ToolRunning()) return ToolMsg;
            // Önceki açık bağlantı kapatılıp temiz kurulsun
            try { Do("paygo_CloseComm", 10000); } catch { }
            _openKey = "";
            if (Tcp(c))
            {
                if (string.IsNullOrWhiteSpace(c.DeviceIp)) return "Cihazın IP adresi girilmedi.";
                Do("paygo_SetCommunicateConfig", 10000, 2, "", c.DeviceIp.Trim(), Port(c));
                Res r = Do("paygo_OpenTcpIpAndGMP3Echo_ToDevice", 40000, "", c.DeviceIp.Trim(), Port(c).ToString(CultureInfo.InvariantCulture));
                if (!PaygoCodes.CommOk(r.Rc))
                    return "Cihaza " + c.DeviceIp + ":" + Port(c) + " adresinden bağlanılamadı (" + PaygoCodes.Comm(r.Rc) + "). Cihaz açık ve aynı ağda mı?";
                _openKey = key;
                return "";
            }

            // Candidates are the configured port alone, or every system port uppercased,
            // de-duplicated and sorted as strings (COM10 before COM3).
            List<string> ports = new List<string>();
            if (!string.IsNullOrWhiteSpace(c.ComPort)) ports.Add(c.ComPort.Trim().ToUpperInvariant());
            else
            {
                try { ports.AddRange(SerialPort.GetPortNames().Select(x => x.ToUpperInvariant()).Distinct().OrderBy(x => x)); } catch { }
            }
            // Fake mode with no serial ports still gets a port to try, so it runs without
            // hardware.
            if (ports.Count == 0 && Fake) ports.Add("COM3");
            if (ports.Count == 0)
                return "Bilgisayarda COM portu bulunamadı. Cihazı USB kablosuyla takın; Windows cihazı tanıyınca Aygıt Yöneticisi › Bağlantı noktaları altında COM olarak görünür.";
            string last = "";
            // The busy check runs only for a single candidate; during a scan a busy port is simply
            // tried and fails.
            if (ports.Count == 1 && PortBusy(ports[0]))
                return ports[0] + " başka bir program tarafından kullanılıyor (PayGo eşleştirme aracı açık olabilir). O programı kapatıp tekrar deneyin.";
            foreach (string port in ports)
            {
                // The serial configuration always passes DefaultPort; PairPort only affects TCP.
                Do("paygo_SetCommunicateConfig", 10000, 1, port, "", DefaultPort);
                Res r = Do("paygo_OpenSerialPortAndGMP3Echo_ToDevice", 40000, port, "", DefaultPort.ToString(CultureInfo.InvariantCulture));
                if (PaygoCodes.CommOk(r.Rc))
                {
                    // The port where the device answered is stored in c.ComPort, so Key(c) and
                    // later opens try only that port.
                    if (!string.Equals(c.ComPort, port, StringComparison.OrdinalIgnoreCase))
                    {
                        c.ComPort = port;   // hangi portta bulunduğunu kaydet (sonraki açılışlar tek denemeyle olsun)
                        Bridge.Log("PayGo " + port + " portunda bulundu.");
                    }
                    _openKey = Key(c);
                    return "";
                }
                last = port + ": " + PaygoCodes.Comm(r.Rc);
                // Each failed port is closed so the next attempt starts without a half-open
                // channel.
                try { Do("paygo_CloseComm", 10000); } catch { }
            }
            // After a scan the message lists every port tried; for a single port it shows the last
            // reason. last has the form "COM3: reason", and the Substring keeps the text after ":
            // ".
            if (ports.Count != 1)
                return "PayGo cihazı COM portlarında bulunamadı (" + string.Join(", ", ports) + " denendi). Kabloyu çıkarıp takın, cihazın açık olduğundan emin olun.";
            return "PayGo cihazına " + ports[0] + " portundan ulaşılamadı (" + last.Substring(last.IndexOf(':') + 2) + "). Kablo takılı ve cihaz açık mı?";
        }

        /// <summary>
        /// Any non-empty BELREVEX_FAKE_PAYGO switches the whole adapter to PaygoFake.
        /// </summary>
        private static bool Fake { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELREVEX_FAKE_PAYGO")); } }

        // Kod 4 gelirse kasiyer girişi yapılıp komut yinelenir; bağlantı koptuysa kanal yeniden kurulup
        // komut bir kez daha denenir.
        private static Res Safe(BridgeConfig c, string m, int waitMs, params object[] a)
        {
            // Runs the call once and retries it at most once, by one of three branches. The
            // cashier login call is excluded from the login branch so it cannot recurse. A failed
            // login leaves the original error in r and stores the login message under
            // "belrevexLogin" for DeptFor to show.
            Res r = Do(m, waitMs, a);
            if (r.Err == PaygoCodes.InAdminMode && m != "paygo_CashierLogin_ToDevice")
            {
                string lerr = Login(c);
                if (lerr.Length == 0) r = Do(m, waitMs, a);
                else r.Rsp["belrevexLogin"] = lerr;
                return r;
            }
            // Rapor yazdırılamıyorsa cihazın modu değiştirilip yeniden denenir
            if (r.Err == PaygoCodes.InSaleMode && m == "paygo_PrintReport_ToDevice")
            {
                string mode = r.Err == PaygoCodes.InAdminMode ? "02" : "03";
                Res md = Do("paygo_ChangeEcrMode_ToDevice", 20000, mode);
                Bridge.Log("PayGo: cihaz " + (mode == "02" ? "satış" : "yönetici") + " moduna alındı (" + (md.Ok ? "tamam" : Why(md)) + ").");
                if (md.Ok) r = Do(m, waitMs, a);
                return r;
            }
            // A transport failure with no device error, or codes 5 and 13, forces a reconnect and
            // repeats the call. If the reconnect fails, the original result is returned without a
            // retry.
            if ((r.Err == PaygoCodes.NoReply && !PaygoCodes.CommOk(r.Rc)) || r.Err == PaygoCodes.NotEcho || r.Err == PaygoCodes.CounterOver)
            {
                if (Open(c, true).Length > 0) return r;        // cihaz gerçekten yok → boş satış yapma
                r = Do(m, waitMs, a);
            }
            return r;
        }

        /// <summary>
        /// Blank or "01" becomes "00", and a single digit is padded: "7" → "07". The password
        /// defaults to "0000". Returns "" on success or a message for the user.
        /// </summary>
        private static string Login(BridgeConfig c)
        {
            string cashier = string.IsNullOrWhiteSpace(c.PgCashier) || c.PgCashier.Trim() == "01"
                ? "00" : c.PgCashier.Trim();       // "01" yerine 00 kullanılır
            string pwd = string.IsNullOrWhiteSpace(c.PgCashierPwd) ? "0000" : c.PgCashierPwd.Trim();
            if (cashier.Length == 1) cashier = "0" + cashier;
            Res r = Do("paygo_CashierLogin_ToDevice", 15000, cashier, pwd);
            // 998 means no error field came back, so the login is repeated once as cashier "00"
            // with the same password.
            if (!r.Ok && r.Err == PaygoCodes.NoReply && cashier != "00")  // cevap yoksa kasiyer 00 denenir
            {
                Bridge.Log("PayGo: kasiyer " + cashier + " cevap almadı; kasiyer 00 deneniyor.");
                cashier = "00";
                r = Do("paygo_CashierLogin_ToDevice", 15000, cashier, pwd);
            }
            Bridge.Log("PayGo: kasiyer girişi (" + cashier + ") " + (r.Ok ? "tamam" : Why(r)));
            if (r.Ok) return "";
            if (r.Err == PaygoCodes.Password) return "Cihaz kasiyer şifresini kabul etmedi. Ayarlar › Yazarkasa POS › PayGo › Düzenle’den kasiyer no ve şifresini kontrol edin.";
            return "Cihazda kasiyer girişi yapılamadı (" + Why(r) + ").";
        }

        // Ürünün KDV oranı cihazdaki kısımlardan biriyle eşleşmeli; tanımlı olmayan oran için hata verilir.
        private static string DeptFor(BridgeConfig c, int vat100, out string err)
        {
            // Returns the department for a rate given in hundredths of a percent (20% → 2000),
            // from the cache when possible. On a miss it reads the VAT table, then the department
            // list, merges the result into the cache and looks again. Returns null with err set
            // when no department matches.
            err = "";
            lock (DeptByVat) { string dp; if (DeptByVat.TryGetValue(vat100, out dp)) return dp; }
            // Read through Safe, so a cashier-login demand is handled before the rates are parsed.
            Res vr = Safe(c, "paygo_GetVatRates_ToDevice", 20000);
            string vats = G(vr.Rsp, "VatRates");
            if (!vr.Ok || vats.Length < 4)
            {
                err = G(vr.Rsp, "belrevexLogin").Length > 0 ? G(vr.Rsp, "belrevexLogin")
                    : "Cihazdan KDV oranları okunamadı (" + Why(vr) + ").";
                return null;
            }
            Dictionary<int, string> map = new Dictionary<int, string>();
            List<string> info = new List<string>();
            // VatRates is read as up to eight 4-character groups, one per department in order.
            // E.g. "0000000100100020" gives 0 → dept 01, 1 → 100 → dept 02, 10 → 1000 → dept 03,
            // 20 → 2000 → dept 04. The first department with a rate keeps it.
            for (int i = 0; i + 4 <= vats.Length && i < 32; i += 4)
            {
                int v = Num(vats.Substring(i, 4));
                if (v < 0) continue;
                // Values under 100 are whole percents and are scaled; larger ones are taken as
                // hundredths already.
                int v100 = v < 100 ? v * 100 : v;        // 18 ya da 1800 → 1800
                string dep = (i / 4 + 1).ToString("00");
                if (!map.ContainsKey(v100)) map[v100] = dep;
                info.Add(dep + "=%" + (v100 / 100.0).ToString("0.##", CultureInfo.InvariantCulture));
            }
            _vatInfo = string.Join(", ", info);
            // Kısım listesi okunabilirse oranlar ve kısım numaraları oradan alınır
            try
            {
                // The department list is read with plain Do, without Safe's retries. Any line that
                // parses replaces the VAT-table map entirely; if none parse, the VAT-table map
                // stays in use.
                Res dl = Do("paygo_GetDepList_ToDevice", 20000);
                string dinfo = G(dl.Rsp, "DepartmentInfo");
                Bridge.Log("PayGo kısımlar: " + (dl.Ok ? dinfo.Replace("\r", " ").Replace("\n", " | ") : Why(dl)));
                Dictionary<int, string> dmap = new Dictionary<int, string>();
                List<string> dinfo2 = new List<string>();
                // Matches lines such as "3. GIDA  %10": group 1 is the department number, group 2
                // the name, group 3 the rate. Here dv is 10, v100 is 1000 and the department is
                // "03".
                var dm = Regex.Matches(dinfo ?? "", @"(?m)^\s*(\d{1,2})\.\s*(.*?)\s+%\s*(-?\d+(?:[.,]\d+)?)\s*$");
                foreach (Match m in dm)
                {
                    double dv;
                    if (!double.TryParse(m.Groups[3].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dv) || dv < 0) continue;
                    int v100 = (int)Math.Round(dv * 100);
                    string dno = int.Parse(m.Groups[1].Value).ToString("00");
                    if (!dmap.ContainsKey(v100)) dmap[v100] = dno;
                    // A trailing number is stripped from the name before it goes into the summary
                    // text.
                    dinfo2.Add(dno + " " + Regex.Replace(m.Groups[2].Value, @"\s+[\d.,]+$", "").Trim() + " %" + dv.ToString("0.##", CultureInfo.InvariantCulture));
                }
                if (dmap.Count > 0)
                {
                    map = dmap;                                        // kısım numaraları cihazdakiyle birebir
                    _vatInfo = "kısımlar " + string.Join(", ", dinfo2);
                }
            }
            catch (Exception e) { Bridge.Log("PayGo kısım listesi okunamadı: " + e.Message); }
            Bridge.Log("PayGo KDV grupları: " + _vatInfo);
            lock (DeptByVat)
            {
                // Merged into the cache without clearing it, so departments read earlier and
                // missing from this read are kept.
                foreach (KeyValuePair<int, string> kv in map) DeptByVat[kv.Key] = kv.Value;
                string dp; if (DeptByVat.TryGetValue(vat100, out dp)) return dp;
            }
            // The message lists the rates the device does have, sorted, e.g. "%1, %10, %20".
            err = "Cihazda %" + (vat100 / 100.0).ToString("0.##", CultureInfo.InvariantCulture)
                + " KDV oranlı kısım tanımlı değil. Cihazın kısım ayarlarına bu oranı ekletin (PayGo servis)."
                + (map.Count > 0 ? " Cihazdaki oranlar: " + string.Join(", ", map.Keys.OrderBy(x => x).Select(x => "%" + (x / 100.0).ToString("0.##", CultureInfo.InvariantCulture))) : "");
            return null;
        }

        // Satış öncesi el sıkışma: gerekirse kasiyer girişi yap, yarım kalmış fişi iptal et,
        // Z raporu / kâğıt durumlarını bildir.
        private static string Ready(BridgeConfig c, bool cancelLeftover)
        {
            // Checks the device state before a sale or report. No answer (transport failure or
            // 998) returns "", so the real command runs and reports the problem itself. Code 4
            // logs the cashier in and pings again. Codes 12 and 2 stop with a Z-report or paper
            // message.
            Res p = Do("paygo_Ping_ToDevice", 15000);
            if (!PaygoCodes.CommOk(p.Rc) || p.Err == PaygoCodes.NoReply) return "";   // cevap yoksa asıl komut denensin
            if (p.Err == PaygoCodes.InAdminMode) { string l = Login(c); if (l.Length > 0) return l; p = Do("paygo_Ping_ToDevice", 15000); if (!PaygoCodes.CommOk(p.Rc) || p.Err == PaygoCodes.NoReply) return ""; }
            if (p.Err == PaygoCodes.NotClearZ) return "Yazarkasa Z raporu bekliyor. Önce Z raporu alın.";
            if (p.Err == PaygoCodes.NoPaper) return "Yazarkasada kâğıt yok. Kâğıt rulosunu takıp tekrar deneyin.";
            // TranStatus 3 is an unfinished receipt: it is voided only when cancelLeftover is set.
            // States 4, 9 and 10 always block, since voiding could lose a payment. Reports pass
            // false, so state 3 then falls through and returns "".
            if (p.Doc == PaygoCodes.DocOpened && cancelLeftover)
            {
                Res v = Void();
                if (!v.Ok) return "Cihazda yarım kalmış bir fiş var ve iptal edilemedi (" + Why(v) + "). Cihaz ekranından fişi tamamlayın ya da iptal edin.";
                Bridge.Log("PayGo: cihazda yarım kalan fiş iptal edildi.");
            }
            else if (p.Doc == PaygoCodes.DocWaitClose || p.Doc == 9 || p.Doc == 10)
                return "Cihazda ödemesi alınmış ama kapanmamış bir fiş var. Cihaz ekranından fişi tamamlayın, sonra tekrar deneyin.";
            return "";
        }

        // Açık fişin tümünü iptal eder ve belgeyi kapatır
        private static Res Void()
        {
            // Sends an "AA - All Void" transaction; the document is closed only if that succeeded
            // and the state is still 3. A close failure with Rc -41 is tolerated. The void result
            // is returned, not the close result.
            Dictionary<string, string> req = D(
                "ProcessType", "AA - All Void", "DepartmentId", "--", "CollectionId", "00",
                "freeTextReqPrms.FreeText_Format", "01  - PRN_FONT_14", "freeTextReqPrms.FreeText_Duzen", "01 - Left Aligned",
                "freeTextReqPrms.FreeText_Msg", "");
            Res r = Do("paygo_DoTran_ToDevice", 30000, req);
            if (!r.Ok || r.Doc != PaygoCodes.DocOpened) return r;
            // Each use passes a fresh copy of NoText, so the shared static dictionary itself is
            // never handed to the library call.
            Res cl = Do("paygo_CloseDocument_ToDevice", 30000, new Dictionary<string, string>(NoText));
            if (!cl.Ok && cl.Rc != -41) return cl;
            return r;
        }

        // Fiş kapanışında serbest metin gönderilmez.
        private static readonly Dictionary<string, string> NoText = D(
            "FreeText_Format", "01 - PRN_FONT_14", "FreeText_Duzen", "01 - Left Aligned", "FreeText_Msg", "");

        // ---- Araçlı eşleştirme ---------
        private const string ToolMsg = "PayGo’nun kendi aracı (PCPOSECR_TOOL) açık; o da cihaza bağlanıp cevapları karıştırıyor. Görev Yöneticisi’nden PCPOSECR_TOOL’u kapatın (ya da bilgisayarı yeniden başlatın), sonra tekrar deneyin.";

        // PayGo'nun eşleştirme aracını kayıtlı bağlantı ayarlarıyla açar; eşleşme araçta yapılır.
        public static Dictionary<string, object> OpenPairingTool()
        {
            // Held under OpLock so no sale or test touches the device while the tool is being
            // prepared and started.
            lock (OpLock)
            {
                try { Install(); } catch (Exception e) { return MiniJson.O("ok", false, "error", "PayGo dosyaları hazırlanamadı: " + e.Message); }
                string exe = Path.Combine(LibDir, "PCPOSECR_TOOL.exe");
                if (!File.Exists(exe))
                    return MiniJson.O("ok", false, "error", "PayGo eşleştirme aracı bulunamadı: " + exe);

                // Önceki açık eşleştirme aracı varsa yeni başlatma
                if (ToolRunning())
                    return MiniJson.O("ok", true, "message", "PayGo eşleştirme aracı zaten açık (görev çubuğuna bakın). Tek pencere kullanın; işiniz bitince kapatın.");

                // Araç portu kendisi açtığı için bizim bağlantımız kapatılır
                if (_api != null && _openKey.Length > 0)
                    try { Do("paygo_CloseComm", 10000); } catch { }
                // Cleared even when no channel was open, so the next Open rebuilds the channel
                // after the tool has used the port.
                _openKey = "";

                // Kayıtlı bağlantı ayarları aracın CommConfig.ini dosyasına yazılır
                BridgeConfig c = Bridge.Find("", "paygo");
                // The saved bridge settings are written into CommConfig.ini, replacing its
                // contents, so the tool starts on the same port or address. Write errors are
                // ignored, and the tool then starts with whatever file is there.
                if (c != null && c.Vendor == "paygo")
                {
                    try
                    {
                        StringBuilder ini = new StringBuilder();
                        ini.Append("[COMMUNICATE]\r\nCOMMTYPE=").Append(Tcp(c) ? "2" : "1").Append("\r\nSERIALPORT=").Append(c.ComPort)
                           .Append("\r\nSERVERADDR=").Append(c.DeviceIp).Append("\r\nSERVERPORT=").Append(Port(c)).Append("\r\n");
                        // With no saved COM port and exactly one port on the machine, that port is
                        // filled in.
                        if (!Tcp(c) && string.IsNullOrEmpty(c.ComPort))
                        {
                            string[] ports = SerialPort.GetPortNames();
                            if (ports.Length == 1) ini = ini.Replace("SERIALPORT=\r\n", "SERIALPORT=" + ports[0] + "\r\n");
                        }
                        File.WriteAllText(Path.Combine(LibDir, "CommConfig.ini"), ini.ToString());
                    }
                    catch { }
                }
                try
                {
                    // Started through the shell with LibDir as working directory, so it finds the
                    // library and its files there.
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = LibDir });
                }
                catch (Exception e)
                {
                    return MiniJson.O("ok", false, "error", "PayGo eşleştirme aracı açılamadı: " + e.Message);
                }
                Bridge.Log("PayGo eşleştirme aracı açıldı.");
                return MiniJson.O("ok", true, "message", "PayGo eşleştirme aracı açıldı. Cihazda eşleşme ekranını açın, araçta COM portunu seçip Pair’e basın. Eşleşince aracı kapatın ve burada Eşleştir’e basın.");
            }
        }

        // ---- ADIM BAZLI TESTLER ---------------------------------------------------
        // Adımlar: baglan = bağlantı (echo), kasiyer = kasiyer girişi, kdv = KDV grupları,
        // satis = 1,00 TL deneme fişi.

        public static Dictionary<string, object> Step(string step, BridgeConfig c)
        {
            // Runs a single test step and returns ok, message and raw text. It needs the
            // registered PayGo adapter, a loaded library and a PayGo config; the step names are
            // matched exactly.
            lock (OpLock)
            {
                Func<bool, string, string, Dictionary<string, object>> Out =
                    delegate (bool ok, string msg, string raw) { return MiniJson.O("ok", ok, "message", msg, "raw", raw ?? ""); };
                PaygoAdapter a = Adapters.Get("paygo") as PaygoAdapter;
                if (a == null || !a.Implemented || !Load())
                    return Out(false, _loadError.Length > 0 ? _loadError : "PayGo kitaplığı bulunamadı.", "");
                if (c == null || c.Vendor != "paygo")
                    return Out(false, "PayGo cihazı kayıtlı değil.", "");
                try
                {
                    // Forces a new channel, then echoes, so a pass proves both the link and the
                    // pairing keys.
                    if (step == "baglan")
                    {
                        string oe = Open(c, true);
                        if (oe.Length > 0) return Out(false, oe, "");
                        Res r = Do("paygo_GMP3Echo_ToDevice", 30000);
                        return r.Ok
                            ? Out(true, "Bağlantı tamam: cihaz eşleşmeyi tanıdı.", r.Raw)
                            : Out(false, !PaygoCodes.CommOk(r.Rc) ? "Cihaz cevap vermedi. Cihazı kapatıp açın, USB kablosunu çıkarıp takın ve tekrar deneyin."
                                : "Cihaz eşleşmeyi tanımadı. Cihazda Servis menüsü › 27. Harici Cihaz Eşleştirme › USB’yi açıp Düzenle › Eşleştir’e basın.", "dönüş " + r.Rc + ", " + r.Raw);
                    }
                    // Repeats Login's cashier normalisation but calls the device once, with no
                    // fallback to cashier 00 and a longer timeout, so the result shows exactly
                    // what the device answered.
                    if (step == "kasiyer")
                    {
                        string oe = Open(c, false);
                        if (oe.Length > 0) return Out(false, oe, "");
                        string cashier = string.IsNullOrWhiteSpace(c.PgCashier) || c.PgCashier.Trim() == "01" ? "00" : c.PgCashier.Trim();
                        string pwd = string.IsNullOrWhiteSpace(c.PgCashierPwd) ? "0000" : c.PgCashierPwd.Trim();
                        if (cashier.Length == 1) cashier = "0" + cashier;
                        Res r = Do("paygo_CashierLogin_ToDevice", 35000, cashier, pwd);
                        return r.Ok ? Out(true, "Kasiyer girişi tamam (kasiyer " + cashier + ").", r.Raw)
                            : Out(false, r.Err == PaygoCodes.Password ? "Cihaz kasiyer şifresini kabul etmedi (kasiyer " + cashier + ")."
                                : !PaygoCodes.CommOk(r.Rc) || r.Err == PaygoCodes.NoReply ? "Cihaz kasiyer girişine cevap vermedi (kasiyer " + cashier + "). Cihaz ekranında bir şey soruluyor mu?" : "Kasiyer girişi olmadı: " + PaygoCodes.Ecr(r.Err) + ".", "dönüş " + r.Rc + ", " + r.Raw);
                    }
                    // The cache is cleared and the rates are read directly with Do. DeptFor is
                    // then called with 2000 only to refill the department cache and _vatInfo; its
                    // result is ignored.
                    if (step == "kdv")
                    {
                        string oe = Open(c, false);
                        if (oe.Length > 0) return Out(false, oe, "");
                        lock (DeptByVat) DeptByVat.Clear();
                        _vatInfo = "";
                        Res r = Do("paygo_GetVatRates_ToDevice", 30000);
                        string s = G(r.Rsp, "VatRates");
                        if (r.Ok && s.Length >= 4)
                        {
                            string err;
                            DeptFor(c, 2000, out err);
                            return Out(true, "KDV grupları okundu: " + (_vatInfo.Length > 0 ? _vatInfo : s) + ".", s);
                        }
                        return Out(false, r.Err == PaygoCodes.InAdminMode ? "Cihaz KDV sorusunu reddetti (kod 4: önce kasiyer girişi gerekiyor olabilir; 2. adımı deneyin)."
                            : "KDV oranları okunamadı: " + Why(r) + ".", "dönüş " + r.Rc + ", " + r.Raw);
                    }
                    if (step == "satis")
                    {
                        // If the cache is filled and lacks 20%, the highest positive cached rate
                        // is used, or the first key when none is positive. E.g. cached {0, 1000,
                        // 1800} → 1800.
                        int vat = 2000;   // KDV %20 varsayılan; cihazda yoksa tanımlı en yüksek KDV grubu
                        lock (DeptByVat)
                            if (DeptByVat.Count > 0 && !DeptByVat.ContainsKey(2000)) vat = DeptByVat.Keys.Where(k => k > 0).DefaultIfEmpty(DeptByVat.Keys.First()).Max();
                        SaleRequest sr = new SaleRequest { TxId = "deneme-" + DateTime.Now.Ticks, ReceiptNo = "DENEME", Total = 1, Cash = 1, Payment = "Nakit", Cashier = "BelvaTor" };
                        sr.Lines.Add(new SaleLine { Name = "DENEME", Qty = 1, UnitPrice = 1, Total = 1, Vat = vat / 100.0, Unit = "Adet" });
                        // A real 1,00 TL cash receipt goes through the full sale path; OpLock is
                        // already held here and Monitor locks are re-entrant.
                        SaleResult res = a.SaleCore(sr, c, CancellationToken.None);
                        return Out(res.Status == "approved", res.Status == "approved" ? "1,00 TL deneme fişi kesildi · fiş " + res.FiscalNo + " · Z " + res.ZNo + "." : res.Message, res.Status);
                    }
                }
                catch (Exception e) { return Out(false, "Deneme sırasında hata: " + e.Message, ""); }
                return Out(false, "Adım geçersiz.", "");
            }
        }

        // ---- arayüz ------------------------------------------------------------------------------
        public string Detail(BridgeConfig c)
        {
            // Builds the status line: library problems first, then address, pairing and channel
            // state, and the VAT summary once read.
            if (!Implemented) return "PayGo kitaplığı bulunamadı (" + Bundled + "). Yazarkasa Bağlantısı’nı yeniden kurun.";
            if (!Load()) return _loadError;
            return "PayGo · " + Where(c) + (c.Paired ? " · eşleşti" : " · eşleştirilmedi")
                + (_openKey.Length > 0 ? " · bağlı" : "") + (_vatInfo.Length > 0 ? " · KDV " + _vatInfo : "");
        }

        public SaleResult Pair(BridgeConfig c)
        {
            // OpLock keeps pairing from interleaving with sales, reports or tests.
            lock (OpLock) { return PairCore(c); }
        }

        /// <summary>
        /// Opens without echo, then tries an echo; only if that fails is a pairing requested, with
        /// a 60-second wait. On success the key file is backed up (only when filled) and mirrored.
        /// The config is marked paired, the department cache cleared and the serial taken from
        /// groupDF41.EcrSerial or else groupDF02.TermSerial.
        /// </summary>
        private SaleResult PairCore(BridgeConfig c)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            if (ToolRunning())
                return SaleResult.Of("failed", "PayGo eşleştirme aracı açık ve COM portunu kullanıyor. Aracı (bütün pencerelerini) kapatıp tekrar deneyin.");
            string oe = OpenForPair(c);
            if (oe.Length > 0) return SaleResult.Of("failed", oe);
            // Cihaz zaten eşleşmişse echo yeter; değilse eşleştirme istenir
            Res r = Do("paygo_GMP3Echo_ToDevice", 30000);
            if (!PaygoCodes.CommOk(r.Rc) || r.Err != PaygoCodes.Ok)
                r = Do("paygo_GMP3Pair_ToDevice", 60000);
            if (PaygoCodes.CommOk(r.Rc) && r.Err == PaygoCodes.Ok)
            {
                // Eşleşme anahtarının yedeğini al
                try
                {
                    string key = Path.Combine(LibDir, "GMP3PRMS.ECR");
                    if (File.Exists(key) && !KeysEmpty(key)) File.Copy(key, key + ".yedek", true);
                    MirrorKeys(LibDir);
                }
                catch { }
            }
            if (!PaygoCodes.CommOk(r.Rc))
                return SaleResult.Of("failed", "Eşleştirme yanıtı alınamadı (" + PaygoCodes.Comm(r.Rc) + "). Cihazda bir onay istendiyse onaylayıp tekrar deneyin.");
            if (r.Err != PaygoCodes.Ok)
                return SaleResult.Of("failed", "Cihaz eşleşmedi (" + r.Raw + "). Cihazda Servis menüsü › 27. Harici Cihaz Eşleştirme › USB’yi seçip cihaz “Waiting for command” beklerken hemen Eşleştir’e basın.");
            // PairedAt uses the round-trip "o" format.
            c.Paired = true;
            c.PairedAt = DateTime.Now.ToString("o");
            lock (DeptByVat) DeptByVat.Clear();
            _vatInfo = "";
            string serial = G(r.Rsp, "groupDF41.EcrSerial");
            if (serial.Length == 0) serial = G(r.Rsp, "groupDF02.TermSerial");
            if (serial.Length > 0) c.DeviceSerial = serial.ToUpperInvariant();
            return SaleResult.Of("approved", "PayGo eşleşti · " + Where(c) + (c.DeviceSerial.Length > 0 ? " · sicil " + c.DeviceSerial : "")
                + ". Cihazda servis menüsünden çıkıp (29. Servis konumundan çık) satış ekranına dönün.");
        }

        public SaleResult Check(BridgeConfig c)
        {
            lock (OpLock) { return CheckCore(c); }
        }

        /// <summary>
        /// Echoes on the existing channel and, if that fails, forces one reconnect and echoes
        /// again. No answer clears _openKey so the next operation reconnects; any other error means
        /// the pairing is not recognised.
        /// </summary>
        private SaleResult CheckCore(BridgeConfig c)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            if (!c.Paired) return SaleResult.Of("failed", "PayGo cihazı eşleştirilmedi.");
            string oe = Open(c, false);
            if (oe.Length > 0) return SaleResult.Of("failed", oe);
            Res r = Do("paygo_GMP3Echo_ToDevice", 15000);
            if (!r.Ok)
            {
                // Açık bildiğimiz kanal kopmuş olabilir — yeniden kurup bir kez daha dene
                oe = Open(c, true);
                if (oe.Length > 0) return SaleResult.Of("failed", oe);
                r = Do("paygo_GMP3Echo_ToDevice", 15000);
            }
            if (!PaygoCodes.CommOk(r.Rc) || r.Err == PaygoCodes.NoReply)
            {
                _openKey = "";
                return SaleResult.Of("failed", "PayGo cevap vermedi. Cihazı kapatıp açın, USB kablosunu çıkarıp takın.");
            }
            if (r.Err != PaygoCodes.Ok)
                return SaleResult.Of("failed", "PayGo eşleşmeyi tanımadı (" + r.Raw + "). Cihazda Servis menüsü › 27. Harici Cihaz Eşleştirme › USB’yi açıp Düzenle › Eşleştir’e basın.");
            return SaleResult.Of("approved", "PayGo bağlı · " + Where(c) + (c.DeviceSerial.Length > 0 ? " · sicil " + c.DeviceSerial : ""));
        }

        public SaleResult Report(string type, BridgeConfig c)
        {
            lock (OpLock) { return ReportCore(type, c); }
        }

        private SaleResult ReportCore(string type, BridgeConfig c)
        {
            // Only "X" and "Z" are accepted, checked before anything loads.
            if (type != "X" && type != "Z") return SaleResult.Of("failed", "Rapor türü geçersiz.");
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            string oe = Open(c, false);
            if (oe.Length > 0) return SaleResult.Of("failed", oe);
            // Leftover receipts are not voided for reports, and a waiting Z report does not block,
            // since the message containing "Z raporu" is let through.
            string re = Ready(c, false);
            if (re.Length > 0 && !re.Contains("Z raporu")) return SaleResult.Of("failed", re);   // Z bekleyen cihazdan rapor alınabilir
            // Formatted as lowercase hex of at least three digits: 1048576 → "100000" for X,
            // 2097152 → "200000" for Z.
            int code = type == "X" ? 1048576 : 2097152;
            Dictionary<string, string> req = D("ReportType", code.ToString("x3"));
            // Goes through Safe for login and mode retries; 180000 ms plus Run's margin allows up
            // to 200000 ms.
            Res r = Safe(c, "paygo_PrintReport_ToDevice", 180000, req);
            if (r.Ok) return SaleResult.Of("approved", type + " raporu cihaza gönderildi; cihazda yazdırılıyor.");
            return SaleResult.Of("failed", type + " raporu alınamadı: " + Why(r) + ".");
        }

        public SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            lock (OpLock) { return SaleCore(r, c, ct); }
        }

        /// <summary>
        /// Items are built and validated before the device state is checked. Then the document is
        /// opened, the items sent in one batch, card and then cash paid, and the document closed.
        /// Failures before payment void the receipt. Failures once money may have been taken return
        /// "unknown" so the cashier checks the device.
        /// </summary>
        private SaleResult SaleCore(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            if (!Implemented || !Load()) return SaleResult.Of("failed", Detail(c));
            if (!c.Paired) return SaleResult.Of("failed", "PayGo cihazı eşleştirilmedi. Ayarlar › Yazarkasa POS’tan eşleştirin.");
            string oe = Open(c, false);
            if (oe.Length > 0) return SaleResult.Of("failed", oe);

            // Kalemler toplu işlem metni olarak hazırlanır
            StringBuilder items = new StringBuilder();
            int count = 0;
            long linesSum = 0;
            foreach (SaleLine ln in r.Lines)
            {
                long lineTotal = K(ln.Total);
                // Lines with a zero or negative total are left off the receipt.
                if (lineTotal <= 0) continue;
                string derr;
                string dep = DeptFor(c, (int)Math.Round(ln.Vat * 100), out derr);
                if (dep == null) return SaleResult.Of("failed", derr);
                // Quantity is sent in thousandths: 1.5 → 1500.
                long qty = (long)Math.Round(ln.Qty * 1000);
                long price = K(ln.UnitPrice);
                // Adet × birim fiyat satır tutarını tutmuyorsa satır 1 adet × satır tutarı olarak gönderilir
                bool exact = qty > 0 && price > 0 && qty <= 99999999
                    && (long)Math.Round(price * qty / 1000.0, MidpointRounding.AwayFromZero) == lineTotal;
                if (!exact) { qty = 1000; price = lineTotal; }
                string name = Cut(ln.Name, 32);
                if (name.Length == 0) name = "URUN";
                string barcode = (ln.Barcode ?? "").Trim();
                // Only a 13-digit numeric barcode is passed; anything else is sent empty.
                if (barcode.Length != 13 || !barcode.All(char.IsDigit)) barcode = "";
                count++;
                Item(items, count, "A2", dep, qty.ToString("00000000"), price.ToString("000000000000"), barcode, Hex(name), "");
                linesSum += lineTotal;
            }
            if (count == 0) return SaleResult.Of("failed", "Fişte tutarı olan ürün yok.");
            long total = K(r.Total);
            long discount = linesSum - total;
            if (discount < 0)
                return SaleResult.Of("failed", "Fiş artırımı (toplamın üstüne ekleme) PayGo’ya gönderilemiyor. Artırımı ürün fiyatına yansıtıp tekrar deneyin.");
            // A receipt-level discount is added as an "A7" item followed by an "A4" item that
            // carries the amount in 12 digits.
            if (discount > 0)
            {
                count++;
                Item(items, count, "A7", "", "", "", "", "", "");
                count++;
                Item(items, count, "A4", "", "", "", "", "", discount.ToString("000000000000"));
            }
            // Counts the discount items too, so the limit covers every batch entry.
            if (count > 100)
                return SaleResult.Of("failed", "Fişte 98’den fazla kalem var; PayGo tek fişte en fazla 100 satır alıyor. Satışı ikiye bölün.");
            // The blank line ends the batch text.
            items.Append("\n\n");

            if (K(r.Meal) > 0)
                return SaleResult.Of("failed", "Yemek kartı ödemesi PayGo’ya henüz gönderilemiyor; nakit ya da kredi kartıyla alın.");
            if (K(r.Other) > 0)
                return SaleResult.Of("failed", "Bu ödeme türü PayGo’ya gönderilemiyor; nakit ya da kartla alın.");
            // The card share is clamped to 0..total and cash is the rest; r.Cash is not read. E.g.
            // total 15000 with card 20000 → card 15000, cash 0; card 5000 → cash 10000.
            long card = Math.Max(0, Math.Min(total, K(r.Card)));
            long cash = total - card;

            // Runs after the items are built, so validation errors return before any leftover
            // receipt is voided.
            string re = Ready(c, true);
            if (re.Length > 0) return SaleResult.Of("failed", re);

            // Fiş aç
            DateTime now = DateTime.Now;
            Dictionary<string, string> doc = D(
                "Amount", "",
                "TranDate", now.ToString("yyMMdd", CultureInfo.InvariantCulture),
                "TranTime", now.ToString("HHmmss", CultureInfo.InvariantCulture),
                "DocumentType", "00 - Fiscal Receipt",
                "Vkn", "", "BillSerialNo", "", "DispatchNote_value", "1", "OrderNo", "",
                "IsLaterOn_value", "1", "OwnerName", "", "MerchantNo", "", "IsTakeComm_value", "1",
                "Plate", "", "Title", "", "Commision", "");
            // Opened through Safe so a cashier-login demand or a dropped link is retried before
            // any receipt exists; a transport failure clears _openKey.
            Res op = Safe(c, "paygo_OpenDocument_ToDevice", 30000, doc);
            if (!PaygoCodes.CommOk(op.Rc))
            {
                _openKey = "";
                return SaleResult.Of("failed", "Cihazda fiş açılamadı (" + PaygoCodes.Comm(op.Rc) + "). Fiş kesilmedi; tekrar deneyin.");
            }
            if (op.Err == PaygoCodes.NoPaper) return SaleResult.Of("failed", "Yazarkasada kâğıt yok. Kâğıt takıp tekrar deneyin. Satış kaydedilmedi.");
            if (op.Err != PaygoCodes.Ok) return SaleResult.Of("failed", "Cihazda fiş açılamadı: " + PaygoCodes.Ecr(op.Err) + ".");
            // The receipt number here may be replaced by the batch response below.
            string zNo = G(op.Rsp, "ZNum");
            string receiptNo = G(op.Rsp, "ReceiptNum");
            string docId = G(op.Rsp, "ReceiptUniqueNumber");

            // Hata olursa açık fiş iptal edilir
            Func<string, SaleResult> fail = delegate (string why)
            {
                Res v = Void();
                return SaleResult.Of("failed", why + (v.Ok ? " Fiş cihazda iptal edildi; tekrar deneyebilirsiniz."
                    : " Fiş cihazda iptal edilemedi (" + Why(v) + "); cihaz ekranından iptal edin."));
            };

            // Kalemleri gönder
            Res br = Do("paygo_DoBatchTran_ToDevice", 60000,
                D("BatchItemCnt", count.ToString(CultureInfo.InvariantCulture), "strBatchTranItems", items.ToString()));
            if (!PaygoCodes.CommOk(br.Rc)) return fail("Ürünler cihaza gönderilemedi (" + PaygoCodes.Comm(br.Rc) + ").");
            if (br.Err == PaygoCodes.NoPaper) return fail("Yazarkasada kâğıt bitti.");
            if (br.Err != PaygoCodes.Ok) return fail("Ürünler cihaza eklenemedi: " + PaygoCodes.Ecr(br.Err) + ".");
            if (G(br.Rsp, "ReceiptNum").Length > 0) receiptNo = G(br.Rsp, "ReceiptNum");
            // Cancellation is checked only here, after the items and before any payment is
            // attempted.
            if (ct.IsCancellationRequested) return fail("İşlem kasiyer tarafından iptal edildi.");

            // Kart ödemesi
            string cardInfo = "";
            if (card > 0)
            {
                // Waits at least 60 seconds for the card, e.g. TimeoutSec 90 → 120000 ms; a zero
                // on the request falls back to the config's timeout.
                int wait = Math.Max(60, r.TimeoutSec > 0 ? r.TimeoutSec : c.TimeoutSec) * 1000 + 30000;
                Res kp = Do("paygo_DoPayment_ToDevice", wait,
                    D("PaymentType", "02 - Credit card", "Amount", card.ToString(CultureInfo.InvariantCulture),
                      "CurrencyIndex", "00", "ExcRate", "", "CurrencyFlag_value", "0"));
                // No answer during the card step returns "unknown" without voiding, since the card
                // may have been charged.
                if (!PaygoCodes.CommOk(kp.Rc))
                    return SaleResult.Of("unknown", "Kart ödemesi sırasında cihazdan yanıt alınamadı (" + PaygoCodes.Comm(kp.Rc) + "). Cihaz ekranından ödemenin alınıp alınmadığını kontrol edin.");
                if (kp.Err == PaygoCodes.NoReply)
                    return SaleResult.Of("unknown", "Kart ödemesinin sonucu cihazdan alınamadı. Cihaz ekranından ödemenin alınıp alınmadığını kontrol edin.");
                // Declined when the device reports an error or the remaining amount still equals
                // the total, e.g. RemainAmount "15000" with total 15000. The receipt is voided and
                // the status changed from failed to declined.
                if (kp.Err != PaygoCodes.Ok || Amount(G(kp.Rsp, "RemainAmount")) == total)
                {
                    SaleResult declined = fail("Kart ödemesi alınamadı: " + (kp.Err != PaygoCodes.Ok ? PaygoCodes.Ecr(kp.Err) : "onaylanmadı") + ".");
                    declined.Status = "declined";
                    return declined;
                }
                cardInfo = G(kp.Rsp, "PaymentName");
                if (cardInfo.Length == 0) cardInfo = "Kart";
                string acquirer = G(kp.Rsp, "AcquirerId");
                if (acquirer.Length > 0) cardInfo = cardInfo + " · banka " + acquirer;
            }

            // Nakit ödemesi
            if (cash > 0)
            {
                Res np = Do("paygo_DoPayment_ToDevice", 30000,
                    D("PaymentType", "01 - Cash", "Amount", cash.ToString(CultureInfo.InvariantCulture),
                      "CurrencyIndex", "00", "ExcRate", "", "CurrencyFlag_value", "0"));
                // 998 or a transport failure gives "unknown". After a card payment nothing is
                // voided, so the charged card is not reversed on the receipt. Only a plain device
                // error on a cash-only sale voids the receipt.
                if (!PaygoCodes.CommOk(np.Rc) || np.Err != PaygoCodes.Ok)
                {
                    if (np.Err == PaygoCodes.NoReply)
                        return SaleResult.Of("unknown", "Nakit ödemenin sonucu cihazdan alınamadı. Cihazdan fişin durumunu kontrol edin.");
                    if (card > 0)
                        return SaleResult.Of("unknown", "Kart ödemesi alındı ama nakit kısmı cihaza eklenemedi (" + Why(np) + "). Fişi cihaz ekranından nakitle tamamlayın.");
                    if (!PaygoCodes.CommOk(np.Rc))
                        return SaleResult.Of("unknown", "Nakit ödeme sırasında cihazdan yanıt alınamadı (" + PaygoCodes.Comm(np.Rc) + "). Cihazdan fişin durumunu kontrol edin.");
                    return fail("Nakit ödeme cihaza eklenemedi: " + PaygoCodes.Ecr(np.Err) + ".");
                }
            }

            // Fişi kapat
            Res cl = Do("paygo_CloseDocument_ToDevice", 30000, new Dictionary<string, string>(NoText));
            // Every close failure returns "unknown", because the payment is already recorded. A
            // TranStatus of 1 is accepted as success even when an error code came back.
            if (!PaygoCodes.CommOk(cl.Rc))
                return SaleResult.Of("unknown", "Fiş kapatılırken cihazdan yanıt alınamadı (" + PaygoCodes.Comm(cl.Rc) + "). Cihazdan fişin kesilip kesilmediğini kontrol edin.");
            if (cl.Err == PaygoCodes.NoReply && cl.Doc != PaygoCodes.DocClosed)
                return SaleResult.Of("unknown", "Fiş kapanışının sonucu cihazdan alınamadı. Cihazdan fişin kesilip kesilmediğini kontrol edin.");
            if (cl.Err != PaygoCodes.Ok && cl.Doc != PaygoCodes.DocClosed)
                return SaleResult.Of("unknown", "Ödeme alındı ama fiş kapatılamadı (" + PaygoCodes.Ecr(cl.Err) + "). Cihaz ekranından fişi tamamlayın.");

            // Positive numbers are padded to four digits ("37" → "0037"); anything else is
            // returned as the device sent it.
            int fiscal = Num(receiptNo);
            int z = Num(zNo);
            return new SaleResult
            {
                Status = "approved",
                Message = "Mali fiş kesildi (PayGo).",
                FiscalNo = fiscal > 0 ? fiscal.ToString("0000") : receiptNo,
                ZNo = z > 0 ? z.ToString("0000") : zNo,
                EkuNo = "",
                CardInfo = card > 0 ? cardInfo : "",
                DocId = docId
            };
        }

        // Toplu işlem metnine bir kalem ekler
        private static void Item(StringBuilder sb, int no, string type, string dep, string qty, string price, string barcode, string nameHex, string amount)
        {
            // Each item is a block of "Key:value" lines in fixed order, ending with '\r'. Only A2
            // sale items get CollId "00"; the caller supplies the value fields already formatted.
            sb.Append("No:").Append(no).Append('\n')
              .Append("ProType:").Append(type).Append('\n')
              .Append("DepId:").Append(dep).Append('\n')
              .Append("PLUId:\n")
              .Append("NONTAXId:\n")
              .Append("CollId:").Append(type == "A2" ? "00" : "").Append('\n')
              .Append("Quantity:").Append(qty).Append('\n')
              .Append("UnitPrice:").Append(price).Append('\n')
              .Append("Barcode:").Append(barcode).Append('\n')
              .Append("Rate:\n")
              .Append("ItemName:").Append(nameHex).Append('\n')
              .Append("Amount:").Append(amount).Append('\n')
              .Append("TranId:\n")
              .Append("FreeText:\n")
              .Append('\r');
        }

        public PaygoAdapter() { }
        public string Id { get { return "paygo"; } }
        public string Name { get { return "PayGo"; } }

        /// <summary>
        /// BELREVEX_PAYGO_DIR overrides the install source; otherwise the "paygo" folder beside the
        /// program is used.
        /// </summary>
        private static string Bundled { get { string e = Environment.GetEnvironmentVariable("BELREVEX_PAYGO_DIR"); return string.IsNullOrEmpty(e) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paygo") : e; } }

        /// <summary>
        /// Install target, working directory and DLL search path for the library.
        /// </summary>
        public static string LibDir { get { return Adapters.VendorDir("paygo"); } }
        private static readonly string[] Seeds = { "CommConfig.ini", "GMP3PRMS.ECR", "NPTEXTDEVICE.ECR" };   // ilk yüklemede eksikse kopyalanır (eşleşme anahtarı cihaza özel olduğundan üzerine yazılmaz)
        /// <summary>
        /// True in fake mode, or when the main DLL exists in either LibDir or the install source,
        /// so an uninstalled bundle still counts as available.
        /// </summary>
        public bool Implemented { get { return Fake || File.Exists(Path.Combine(LibDir, Files[0])) || File.Exists(Path.Combine(Bundled, Files[0])); } }
    }
}
