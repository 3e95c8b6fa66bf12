/*
 * Runs the shop program's request loop over a local HTTP listener. API calls pass through licence,
 * session, sector and role gates before reaching registered handlers, and the shared State is
 * saved whenever a request changed it. Open prepares the database at startup: it moves data, sets
 * an unreadable database aside and rebuilds it from legacy JSON or backups, and checks integrity
 * once a day. Save writes State to the Store and then starts a throttled daily JSON backup,
 * mirrored on a worker thread whose outcome comes back through fields. Barcode lookups try local
 * products, a cache kept in State, a pool, and finally online sources run as background tasks that
 * repeated requests poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Belrevex.Core;

namespace Belrevex.Engine
{
    /// <summary>Uygulamanın tamamı: veri, oturum ve HTTP dağıtımı.</summary>
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Returns the override when one is set; otherwise returns the "settings" object from
        /// State, creating it if it is missing.
        /// </summary>
        public JObj Settings { get { return _settingsOverride ?? State.ObjOrNew("settings"); } }
        public JObj Hardware { get { return State.ObjOrNew("hardware"); } }
        public JArr Arr(string key) { return State.ArrOrNew(key); }

        /// <summary>
        /// Reads without creating anything. A missing settings object, a missing key or a null
        /// value all return def; any other value is converted with Json.ToStr.
        /// </summary>
        public string SettingText(string name, string def = "")
        {
            JObj s = _settingsOverride ?? State.Obj("settings");
            if (s == null || !s.Has(name) || s[name] == null) return def;
            return Json.ToStr(s[name]);
        }

        /// <summary>
        /// Uses the same lookup as SettingText but converts with Json.ToBool. On a state that has
        /// no "barcodeLookup" key, SettingBool("barcodeLookup", true) returns true.
        /// </summary>
        public bool SettingBool(string name, bool def)
        {
            JObj s = _settingsOverride ?? State.Obj("settings");
            if (s == null || !s.Has(name) || s[name] == null) return def;
            return Json.ToBool(s[name]);
        }

        /// <summary>
        /// Both lookups search the live State arrays, so they see changes the current request has
        /// not saved yet.
        /// </summary>
        public JObj FindProduct(string id) { return Arr("products").FindByIdCi(id); }
        public JObj FindCustomer(string id) { return Arr("customers").FindByIdCi(id); }

        /// <summary>
        /// Terminal-capture requests skip the header and return TerminalUser as is. Otherwise the
        /// session token maps to a user id, and an unknown token leaves the id empty. Only an
        /// active user with a matching id is returned; an inactive user gives null, just like a
        /// missing one.
        /// </summary>
        public JObj SessionUser(Ctx c)
        {
            if (c.TerminalCapture) return c.TerminalUser;
            string token = c.Header("X-Belrevex-Session");
            string uid;
            if (!Sessions.TryGetValue(token, out uid)) uid = "";
            foreach (JObj user in Arr("users").Objs())
            {
                if (U.Eq(user.Str("id"), uid) && user.Bool("active")) return user;
            }
            return null;
        }

        /// <summary>
        /// Throws the same fixed UserError when there is no session user or when the user's role
        /// does not match under U.Eq, whatever role was asked for.
        /// </summary>
        public void AssertRole(Ctx c, string role)
        {
            JObj user = SessionUser(c);
            if (user == null || !U.Eq(user.Str("role"), role))
                throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
        }

        /// <summary>
        /// Checks in this order: a captured terminal with a user passes, then any path in OpenPaths
        /// passes. Otherwise the token must be non-blank, known in Sessions, mapped to an active
        /// user and not expired by SessionExpired36.
        /// </summary>
        public void AssertSession(Ctx c, string path)
        {
            if (c.TerminalCapture && c.TerminalUser != null) return;
            if (U.In(path, OpenPaths)) return;
            string token = c.Header("X-Belrevex-Session");
            if (String.IsNullOrWhiteSpace(token) || !Sessions.ContainsKey(token) || SessionUser(c) == null || SessionExpired36(token))
                throw new UserError("Oturum geçersiz veya süresi dolmuş. Yeniden giriş yapın.");
        }

        /// <summary>
        /// The token is two U.NewId values joined by a hyphen and maps to the user id in Sessions.
        /// No time is stored with it here.
        /// </summary>
        public string NewSession(string userId)
        {
            string token = U.NewId() + "-" + U.NewId();
            Sessions[token] = userId;
            return token;
        }

        public static string HashText(string t) { return U.Sha256Hex(t); }

        /// <summary>
        /// JNode.Clock is read before dispatch. A different value afterwards is taken as a sign
        /// that State was modified, and only then does Save run.
        /// </summary>
        public void Handle(Ctx c)
        {
            long clock = JNode.Clock;
            string path = c.Path;
            try
            {
                if (path.StartsWith("/api/", StringComparison.Ordinal)) HandleApi(c, path);
                else SendWebResource(c, path);
                if (JNode.Clock != clock) Save();
            }
            catch (Exception ex)
            {
                // Yarıda kalan değişiklikler kaydedilmez; durum veritabanından yeniden okunur.
                if (JNode.Clock != clock)
                {
                    // When a failed request had already changed State, State is reloaded from the
                    // Store so the half-applied edits are dropped instead of being saved by a
                    // later request.
                    try { State = Store.Load(); }
                    catch (Exception ex2) { Log("geri alma hatası: " + ex2.Message); }
                }
                // Reflection-wrapped exceptions are unwrapped so the message of the real cause is
                // used.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                string msg = inner.Message;
                // Format errors get a fixed data-format message, and common runtime exceptions get
                // a generic not-saved message. Every other exception, including UserError, sends
                // its own message to the client.
                if (inner is FormatException)
                    msg = "Dosya veya veri biçimi geçersiz. İşlem yapılmadı.";
                else if (inner is NullReferenceException || inner is InvalidCastException || inner is IndexOutOfRangeException
                    || inner is KeyNotFoundException || inner is ArgumentException || inner is OverflowException)
                    msg = "Beklenmeyen bir hata oluştu, işlem kaydedilmedi. Tekrar deneyin; sürerse Belrevex Bilişim'e bildirin.";
                // UserError is an expected user-facing failure and is not logged; any other
                // exception is logged with its full ToString.
                if (!(ex is UserError)) Log(path + " · " + ex);
                // Headers a handler set before failing are cleared so they do not go out with the
                // 500 JSON error.
                c.ResponseHeaders.Clear();
                c.SendJson(U.O("ok", false, "error", msg), 500);
            }
        }

        /// <summary>
        /// Per-request pipeline. It resets the licence status, then runs initialisation and pumps
        /// whose failures are ignored (only Sched37Pump's are logged) and cleans blank categories.
        /// Then come pre-session handlers, the licence gate, kiosk, session, sector lock, role and
        /// approval checks, and finally the handlers. The first handler that returns true ends the
        /// request; if none does, the result is a 404.
        /// </summary>
        private void HandleApi(Ctx c, string path)
        {
            RequestLicenseStatus = null;
            InitializeV24();
            try { OkcPump39(); } catch { }
            try { PoolUpdatePump43(); } catch { }
            try { Sched37Pump(); }
            catch (Exception ex) { Log("sched37: " + ex.Message); }
            try
            {
                JArr cats = State.Arr("categories");
                if (cats != null)
                {
                    // Blank entries are collected into a list first and removed afterwards, so the
                    // JArr is not changed while it is being enumerated.
                    List<object> empty = cats.Where(x => Json.ToStr(x).Trim().Length == 0).ToList();
                    foreach (object e in empty) cats.Remove(e);
                }
            }
            catch { }
            // Pre-session handlers run before any licence or session check and can answer the
            // request on their own.
            foreach (Handler h in _preSession)
                if (h(c, path, c.Method)) return;
            if (path == "/api/license/status" && c.Method == "GET")
            {
                LicenseStatusApi(c);
                return;
            }
            // These paths skip the licence gate so that a machine without a valid licence can
            // still bootstrap and activate.
            if (!U.In(path, new[] { "/api/auth/bootstrap", "/api/license/activate", "/api/license/apply", "/api/open-link" }))
            {
                RequestLicenseStatus = LicenseStatus();
                if (!RequestLicenseStatus.Bool("valid"))
                {
                    // An invalid licence logs every session out unless its reason is
                    // "unavailable", in which case existing sessions are kept.
                    if (RequestLicenseStatus.Str("reason") != "unavailable") Sessions.Clear();
                    c.SendJson(U.O("ok", false, "error", RequestLicenseStatus.Str("message"), "license", RequestLicenseStatus), 403);
                    return;
                }
            }
            if (HandleF26Kiosk(c, path)) return;
            AssertSession(c, path);
            try
            {
                JObj user = SessionUser(c);
                // F31User holds the current user's display name, or an empty string when there is
                // no user or the lookup throws.
                F31User = user != null ? user.Str("displayName") : "";
            }
            catch { F31User = ""; }
            SyncLicenseSector();
            // Until the sectorLocked setting is true, only the listed paths go on; every other API
            // call fails with a UserError.
            if (!Settings.Bool("sectorLocked") && !U.In(path, new[] { "/api/state", "/api/auth/bootstrap", "/api/auth/login",
                "/api/auth/logout", "/api/license/activate", "/api/business/sector", "/api/shutdown" }))
                throw new UserError("Lisansın iş kolunu merkezdeki Belrevex Lisans Panelinden atayın.");
            string method = c.Method;
            AssertEndpointRole36(c, path, method);
            // A true result from AssertF29Approval means that method has already answered the
            // request.
            if (AssertF29Approval(c, path, method)) return;
            foreach (Handler h in _handlers)
                if (h(c, path, method)) return;
            c.SendJson(U.O("ok", false, "error", "İstek bulunamadı."), 404);
        }

        public void PreSession(Handler h) { _preSession.Add(h); }
        public void On(Handler h) { _handlers.Add(h); }

        /// <summary>
        /// Requests are handled one at a time on this thread. While waiting, the loop wakes every
        /// 500 ms to run OnIdle and stops when Running is cleared or the process with nativePid has
        /// exited.
        /// </summary>
        public void Serve(HttpListener listener, int nativePid)
        {
            // Invariant culture keeps number and date formatting on this thread independent of the
            // machine's regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            while (Running && listener.IsListening)
            {
                IAsyncResult ar = listener.BeginGetContext(null, null);
                while (!ar.AsyncWaitHandle.WaitOne(500))
                {
                    OnIdle();
                    // Ana pencere süreci kapandıysa sunucu da durur.
                    if (nativePid > 0 && !ProcessAlive(nativePid)) { Running = false; break; }
                    if (!Running) break;
                }
                // This second check also catches a stop that happens during the wait, so no
                // further context is accepted.
                if (!Running) break;
                HttpListenerContext hc;
                // A context that fails to complete is skipped and the loop waits for the next one.
                try { hc = listener.EndGetContext(ar); }
                catch { continue; }
                try
                {
                    Ctx c = Ctx.FromListener(hc);
                    Handle(c);
                    c.WriteTo(hc.Response);
                }
                catch (Exception ex)
                {
                    Log("yanıt hatası: " + ex.Message);
                    // If handling or writing the response fails, the response is aborted so the
                    // client sees a dropped connection instead of a partial body.
                    try { hc.Response.Abort(); } catch { }
                }
            }
        }

        /// <summary>
        /// Any exception, such as no process with that id, counts as not alive.
        /// </summary>
        private static bool ProcessAlive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Idle errors are swallowed so the serve loop keeps polling.
        /// </summary>
        public void OnIdle()
        {
            try { IdleTasks(); } catch { }
        }

        /// <summary>
        /// Drains the completed online and EAdisyon results; Save runs once if either drain reports
        /// a change.
        /// </summary>
        private void IdleTasksImpl()
        {
            bool changed = false;
            if (!_onlineDone99.IsEmpty)
            {
                List<string> notes = new List<string>();
                int count = 0;
                OnlineDrain99(notes, ref count, ref changed);
            }
            if (!_eaDone106.IsEmpty && EAdisyonDrain106()) changed = true;
            if (changed) Save();
        }

        /// <summary>
        /// Each later idle task has its own try so that one failing does not skip the rest. An
        /// exception from IdleTasksImpl stops the others and is caught in OnIdle.
        /// </summary>
        private void IdleTasks()
        {
            IdleTasksImpl();
            try { TidyDataIdle(); } catch { }
            try { QrWebIdle(); } catch { }
            try { K16OfflineIdle(); } catch { }
        }

        public void Dispose()
        {
            if (Store != null) Store.Dispose();
        }

        /// <summary>
        /// Every read removes any barcodeNames42 entry and returns barcodeNames43, creating it if
        /// needed, so callers always get a live object stored in State.
        /// </summary>
        private JObj BarcodeCache42
        {
            get
            {
                if (State.Has("barcodeNames42")) State.Remove("barcodeNames42");
                JObj c = State.Obj("barcodeNames43");
                if (c == null) { c = new JObj(); State.Set("barcodeNames43", c); }
                return c;
            }
        }

        /// <summary>
        /// When TestHttpGet42 is set it replaces the network call entirely.
        /// </summary>
        private static string HttpGet42(string url, int timeoutMs)
        {
            if (TestHttpGet42 != null) return TestHttpGet42(url, "");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.AllowAutoRedirect = true;
            req.UserAgent = "BelvaTor (info@pos.example)";
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An HTTP error that has a response body returns that body as text, so the caller
                // parses it like a success. Only failures with no response, such as timeouts, are
                // rethrown.
                HttpWebResponse er = ex.Response as HttpWebResponse;
                if (er == null) throw;
                using (er)
                using (StreamReader r = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Tries each source in order: src[0] is a format template that takes the code, and src[1]
        /// is the label. A non-empty BELREVEX_BARCODE_TEST_BASE sends the request to
        /// base/label-without-spaces/code instead. Any exception moves on to the next source, and
        /// null means no source gave an acceptable product.
        /// </summary>
        private static App.BarcodeHit42 LookupOnline42(string code)
        {
            foreach (var src in BarcodeSources42)
            {
                try
                {
                    string baseUrl = Environment.GetEnvironmentVariable("BELREVEX_BARCODE_TEST_BASE");
                    string url = String.IsNullOrEmpty(baseUrl) ? String.Format(src[0], code)
                        : baseUrl + "/" + src[1].Replace(" ", "") + "/" + code;
                    JObj v = Json.Parse(HttpGet42(url, 3000)) as JObj;
                    // Only a JSON object whose status is 1 and that has a product object counts;
                    // anything else moves to the next source.
                    JObj p = (v != null && U.I(v["status"]) == 1) ? v.Obj("product") : null;
                    if (p == null) continue;
                    // The Turkish name is preferred, with product_name as the fallback; a product
                    // with neither is skipped.
                    string name = p.Str("product_name_tr").Trim();
                    if (name.Length == 0) name = p.Str("product_name").Trim();
                    if (name.Length == 0) continue;
                    bool hasBrand = p.Str("brands").Trim().Length > 0;
                    // Any of the three tag spellings counts as Turkish. For example, an 8-digit
                    // code with a brand but only an "en:france" tag is skipped below, while a
                    // 13-digit code with the same data is accepted.
                    bool isTurkishCode = (p.Arr("countries_tags") ?? new JArr())
                        .Select(x => Json.ToStr(x)).Any(x => x == "en:turkey" || x == "en:türkiye" || x == "en:turkiye");
                    // Kısa kodlarda hem marka hem Türkiye ülke bilgisi gerekir; 13 haneli kodlarda biri yeter.
                    if (code.Length < 13 ? !(hasBrand && isTurkishCode) : !(hasBrand || isTurkishCode)) continue;
                    // Brand keeps only the first comma-separated entry, so "A, B" becomes "A".
                    return new BarcodeHit42 { Name = name, Brand = p.Str("brands").Split(',')[0].Trim(), Quantity = p.Str("quantity").Trim(), Source = src[1] };
                }
                catch { continue; }
            }
            return null;
        }

        /// <summary>
        /// Puts the brand in front unless the name already contains it (case-insensitive) and
        /// appends the quantity unless its digits already appear in the name. For Name "Milk 1 L",
        /// Brand "Acme" and Quantity "1 L", the digit "1" is found, so the result is "Acme Milk 1
        /// L".
        /// </summary>
        private static string ComposeName42(BarcodeHit42 h)
        {
            string n = h.Name;
            if (h.Brand.Length > 0 && n.IndexOf(h.Brand, StringComparison.CurrentCultureIgnoreCase) < 0)
                n = h.Brand + " " + n;
            if (h.Quantity.Length > 0)
            {
                // All the digits are joined together, so "2 x 500 g" gives "2500". That string
                // seldom appears in the name, so such a quantity is usually appended.
                string digits = new string(h.Quantity.Where(Char.IsDigit).ToArray());
                if (digits.Length > 0 && n.IndexOf(digits, StringComparison.Ordinal) < 0)
                    n = n + " " + h.Quantity;
            }
            n = Regex.Replace(n, @"\s+", " ").Trim();
            // Whitespace runs become single spaces and the result is cut to at most 120
            // characters.
            return n.Length > 120 ? n.Substring(0, 120) : n;
        }

        private bool HandleBarcode42Api(Ctx c, string path, string method)
        {
            if (path == "/api/barcode/forget" && method == "POST")
            {
                string fc = c.Obj().Str("code").Trim();
                // Only codes of 6 to 14 digits are stored as rejected, with an empty name, so
                // later lookups report notfound without going online. The reply is ok even when
                // the code is invalid.
                if (Regex.IsMatch(fc, @"\A\d{6,14}\z"))
                { BarcodeCache42.Set(fc, U.O("name", "", "source", "", "at", U.NowIso(), "rejected", true)); Save(); }
                c.SendJson(U.O("ok", true), 200); return true;
            }
            if (path == "/api/barcode/pool") { c.SendJson(U.O("ok", true, "pool", PoolInfo43()), 200); return true; }
            if (path != "/api/barcode/lookup") return false;
            // A code in the query string wins over one in the JSON body.
            string code = (c.Q("code").Length > 0 ? c.Q("code") : c.Obj().Str("code")).Trim();
            if (!Regex.IsMatch(code, @"\A\d{6,14}\z"))
            { c.SendJson(U.O("ok", true, "status", "invalid"), 200); return true; }
            // A code already on a product reports exists before any cache, pool or online check.
            if (FindBarcodeProductAny42(code) != null)
            { c.SendJson(U.O("ok", true, "status", "exists"), 200); return true; }
            JObj cache = BarcodeCache42;
            JObj hit = cache.Obj(code);
            if (hit != null)
            {
                // A cached entry with an empty name, including a rejected one, reports notfound.
                c.SendJson(U.O("ok", true, "status", hit.Str("name").Length > 0 ? "found" : "notfound",
                    "name", hit.Str("name"), "source", hit.Str("source")), 200);
                return true;
            }
            BarcodePool43 pool = Pool43();
            string pooled = pool != null ? pool.Find(code) : null;
            if (pooled != null)
            {
                c.SendJson(U.O("ok", true, "status", "found", "name", pooled,
                    "source", "BelvaTor barkod havuzu"), 200);
                return true;
            }
            // While the pool is still loading the reply is pending, unless the request passes
            // wait=0; then it falls through to the online lookup.
            if (pool == null && _poolLoading43 && c.Q("wait") != "0")
            { c.SendJson(U.O("ok", true, "status", "pending"), 200); return true; }
            if (!SettingBool("barcodeLookup", true))
            { c.SendJson(U.O("ok", true, "status", "notfound"), 200); return true; }
            // Keyed by code, so repeated polls share one task. The client gets pending until a
            // poll finds the task complete. Only then is the task removed and its result cached,
            // and a faulted task counts as not found.
            Task<BarcodeHit42> job = _bcJobs42.GetOrAdd(code, k => Task.Run(() => LookupOnline42(k)));
            if (!job.IsCompleted) { c.SendJson(U.O("ok", true, "status", "pending"), 200); return true; }
            Task<BarcodeHit42> dummy;
            _bcJobs42.TryRemove(code, out dummy);
            BarcodeHit42 hit2 = job.IsFaulted ? null : job.Result;
            string name2 = hit2 != null ? ComposeName42(hit2) : "";
            // Önbellek en fazla 5.000 kayıt; on binlerce tanınmayan barkodla şişmesin.
            if (cache.Count > 5000)
                foreach (string k in cache.Keys.Take(1000).ToList()) cache.Remove(k);
            // When the cache holds more than 5000 entries, the first 1000 keys in JObj enumeration
            // order are removed before this insert, so 5001 entries drop to 4001.
            cache.Set(code, U.O("name", name2, "source", hit2 != null ? hit2.Source : "", "at", U.NowIso()));
            Save();
            c.SendJson(U.O("ok", true, "status", name2.Length > 0 ? "found" : "notfound",
                "name", name2, "source", hit2 != null ? hit2.Source : ""), 200);
            return true;
        }

        /// <summary>
        /// Matches the exact barcode string in products first, then asks K14FindByBarcode.
        /// </summary>
        private JObj FindBarcodeProductAny42(string code)
        {
            foreach (JObj p in Arr("products").Objs())
                if (p.Str("barcode") == code) return p;
            JObj k14 = K14FindByBarcode(code);
            if (k14 != null) return k14;
            return null;
        }

        /// <summary>
        /// Builds a fresh state with version 9, a trial starting now, one category, empty
        /// collections, sequence 1 and a single active admin user whose password hash is
        /// AdminDefaultHash.
        /// </summary>
        public JObj DefaultState()
        {
            string now = U.NowIso();
            JObj s = new JObj();
            s.Set("version", 9L).Set("createdAt", now);
            s.Set("settings", U.O(
                "businessName", "BELREVEX MARKET",
                "appLogo", "",
                "brandingVersion", 2L,
                "authFixVersion", 22L,
                "branchName", "MERKEZ ŞUBE",
                "address", "",
                "phone", "",
                "taxOffice", "",
                "taxNumber", "",
                "receiptFooter", "Bizi tercih ettiğiniz için teşekkür ederiz.",
                "paperWidth", "80",
                "printerName", "",
                "receiptMode", "ask",
                "receiptTopText", "",
                "receiptLineStyle", "-",
                "receiptShowBranch", true,
                "receiptShowAddress", true,
                "receiptShowPhone", true,
                "receiptShowTax", true,
                "receiptShowCashDetail", true,
                "receiptShowFooter", true,
                "shortcutColumns", 3L,
                "marketLayoutVersion", 1L,
                "lowStockWarning", true,
                "networkEnabled", false));
            s.Set("hardware", DefaultHardware());
            s.Set("license", U.O("trialStarted", now, "code", "", "customer", ""));
            s.Set("categories", new JArr(new object[] { "Tümü" }));
            JArr products = new JArr();
            s.Set("products", products);
            foreach (string k in new[] { "customers", "sales", "heldSales", "stockMovements", "cashShifts" })
                s.Set(k, new JArr());
            s.Set("activeShiftId", "");
            s.Set("suppliers", new JArr()).Set("purchaseReceipts", new JArr());
            s.Set("users", new JArr(new object[] { U.O("id", U.NewId(), "username", "admin", "displayName", "Yönetici",
                "role", "Yönetici", "passwordHash", AdminDefaultHash, "active", true) }));
            s.Set("sequence", 1L);
            return s;
        }

        /// <summary>
        /// The order matters: data is moved first, then the database is opened or recovered, legacy
        /// data is imported when needed, State is loaded, the daily integrity check runs, and
        /// migration runs last.
        /// </summary>
        public void Open()
        {
            // Web\surum.txt varsa ürün sürümü oradan okunur.
            try
            {
                string vf = Path.Combine(AppDir, "web", "surum.txt");
                string v = File.ReadAllText(vf).Trim();
                // The build text is used only when it is 1 to 19 characters long after trimming.
                if (v.Length > 0 && v.Length < 20) AppBuild = v;
            }
            catch { }
            // Veri önce taşınır; veritabanı sonra doğru yolda açılır.
            TidyDataMove();
            try { TidyAppDir(); } catch { }
            // Checked before the Store is constructed, so it reflects whether the database file
            // existed at startup.
            bool firstRun = !File.Exists(DbFile);
            try
            {
                Store = new Store(DbFile);
            }
            catch (Exception ex)
            {
                // Bozuk birincil veritabanı: aside al, programın açılabilmesi için
                // ilk açılıştaymış gibi kurup son yedekten içeri almayı dene.
                string bad = Path.Combine(BkBefore, "okunamayan_veritabani_" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss", U.Inv) + ".db");
                // If the move fails it is ignored, and a new Store is still opened on the same
                // path.
                try { File.Move(DbFile, bad); } catch { }
                Recovery = "Veritabanı açılamadı (" + ex.Message + "). Program son yedekten yeniden kuruldu; son işlemleri kontrol edin.";
                Store = new Store(DbFile);
                // Treating this as a first run sends it through the import block below.
                firstRun = true;
            }
            // İlk açılışta ya da boş veritabanında eski JSON kaydını (varsa) veritabanına aktar.
            if (firstRun || Store.IsEmpty)
            {
                JObj root = ReadLegacyState();
                if (root == null)
                {
                    State = DefaultState();
                    // The default state is imported with no archive months.
                    Store.ImportFrom(State, null);
                }
                else
                {
                    Store.ImportFrom(root, ReadArchiveMonths());
                    Store.SetMeta("importedFrom", DataFile);
                    Store.SetMeta("importedAt", U.NowIso());
                    // The legacy file is kept, and a copy with the .aktarildi suffix records that
                    // it was imported.
                    try { if (File.Exists(DataFile)) File.Copy(DataFile, DataFile + ".aktarildi", true); }
                    catch { }
                }
                // Geçici bağlantıyı kapatıp gerçek bağlantıyla aç.
                Store.Dispose();
                Store = new Store(DbFile);
            }
            // The when filter means that a load failure straight after a first-run import escapes
            // Open instead of starting another rebuild.
            try { State = Store.Load(); }
            catch (Exception ex) when (!firstRun)
            {
                // Bozuk dosyayı aside alıp son yedekten yeniden kur.
                Log("veritabanı okunamadı: " + ex);
                string bad = Path.Combine(BkBefore, "okunamayan_veritabani_" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss", U.Inv) + ".db");
                try { Store.Dispose(); } catch { }
                try
                {
                    File.Move(DbFile, bad);
                    // The WAL and shared-memory side files are moved along with the database, so
                    // the new database does not start next to the old database's journal.
                    foreach (string ex2 in new[] { "-wal", "-shm" })
                        if (File.Exists(DbFile + ex2)) File.Move(DbFile + ex2, bad + ex2);
                }
                catch { }
                Recovery = "Veritabanı okunamadı (" + ex.Message + "). Program son yedekten yeniden kuruldu; son işlemleri kontrol edin. Bozuk dosya Yedekler klasöründe saklandı.";
                Store = new Store(DbFile);
                JObj root = ReadLegacyState();
                // The rebuild uses the same legacy fallback as a first run and then reopens the
                // Store before loading State.
                if (root == null) { State = DefaultState(); Store.ImportFrom(State, null); }
                else Store.ImportFrom(root, ReadArchiveMonths());
                Store.Dispose();
                Store = new Store(DbFile);
                State = Store.Load();
            }
            // Günde bir kez veritabanı bütünlüğü denetlenir.
            try
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
                if (Store.Meta("lastCheck") != today)
                {
                    // lastCheck is written only when the result is "ok", so a failing check
                    // repeats at every Open that day. The check's message goes into Recovery only
                    // when no earlier message is already there.
                    string r = Convert.ToString(Store.Db.Scalar("PRAGMA quick_check"));
                    if (r != "ok") { Log("veritabanı denetimi: " + r); if (String.IsNullOrEmpty(Recovery)) Recovery = "Veritabanı denetiminde sorun bulundu. Hemen yedek alın ve Belrevex Bilişim'e bildirin; bilgisayarın diskini kontrol ettirin."; }
                    else Store.SetMeta("lastCheck", today);
                }
            }
            catch (Exception ex) { Log("veritabanı denetimi yapılamadı: " + ex.Message); }
            // State is saved only when migration reports a change.
            if (MigrateState()) Save();
        }

        /// <summary>
        /// Ana kayıt dosyası okunamazsa Yedekler altındaki JSON kopyalarına en yeniden en eskiye
        /// bakar ve bulduğu ilk okunabilir olanı alır.
        /// </summary>
        private JObj ReadLegacyState()
        {
            // Candidates in order: DataFile, its .bak file, then matching backup JSON files from
            // newest to oldest.
            List<string> cand = new List<string>();
            if (DataFile != null) { cand.Add(DataFile); cand.Add(DataFile + ".bak"); }
            try
            {
                var dir = new DirectoryInfo(BackupDir);
                if (dir.Exists)
                {
                    List<FileInfo> fs = new List<FileInfo>(dir.GetFiles("*.json", SearchOption.AllDirectories));
                    fs.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    foreach (FileInfo f in fs)
                        if (U.Match(f.Name, @"^(belvator_\d{8}|BelvaTor_Yedek_.+|before_restore_.+)\.json$"))
                            cand.Add(f.FullName);
                }
            }
            catch { }
            // Any candidate that is skipped before the one used causes a Recovery message naming
            // the file used. For example, if DataFile is missing and the .bak file is readable,
            // Recovery names the .bak file and its time.
            bool first = true;
            foreach (string f in cand)
            {
                try
                {
                    if (!File.Exists(f)) { first = false; continue; }
                    string t = File.ReadAllText(f, Encoding.UTF8);
                    if (String.IsNullOrWhiteSpace(t) || t.IndexOf('\0') >= 0) { first = false; continue; }
                    JObj root = Json.Parse(t) as JObj;
                    // A file must parse to an object that has both settings and products, or it
                    // counts as unreadable.
                    if (root == null || !root.Has("settings") || !root.Has("products")) { first = false; continue; }
                    if (!first)
                        Recovery = "Kayıt dosyası okunamadı. Program en son sağlam kopyadan açıldı: " + Path.GetFileName(f) +
                            " (" + File.GetLastWriteTime(f).ToString("dd.MM.yyyy HH:mm", U.Inv) + "). Bu saatten sonra yapılan işlemleri kontrol edin.";
                    JObj emb = root.Obj("belrevexArsiv");
                    // An embedded archive is removed from the root and kept in _pendingArchive for
                    // ReadArchiveMonths.
                    if (emb != null) { root.Remove("belrevexArsiv"); _pendingArchive = emb; }
                    return root;
                }
                catch { first = false; continue; }
            }
            return null;
        }

        /// <summary>Arşiv klasöründeki ve eski kayıt dosyasından çıkan arşiv aylarını verir.</summary>
        private IEnumerable<JObj> ReadArchiveMonths()
        {
            // Unparsable archive files and non-object contents are skipped silently. Object values
            // from _pendingArchive are added after the files.
            List<JObj> list = new List<JObj>();
            string dir = Path.Combine(DataDir, "Arsiv");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "kayit_*.json"))
                {
                    try
                    {
                        JObj m = Json.Parse(File.ReadAllText(f, Encoding.UTF8)) as JObj;
                        if (m != null) list.Add(m);
                    }
                    catch { }
                }
            if (_pendingArchive != null)
                foreach (KeyValuePair<string, object> kv in _pendingArchive)
                {
                    JObj m = kv.Value as JObj;
                    if (m != null) list.Add(m);
                }
            return list;
        }

        /// <summary>
        /// Kaydet: durumu veritabanına yazar, ardından günlük yedeği alır. Yedekte bir sorun
        /// çıkarsa ana kayıt işlemi bozulmaz.
        /// </summary>
        public void Save()
        {
            // DeferSave suppresses the whole save, the backup included.
            if (DeferSave) return;
            try { UpdateF31PriceLog(); } catch { }
            // Store.Save is outside any try, so a database write failure reaches Handle, which
            // then reloads State.
            Store.Save(State);
            // v25.9.9: arşive taşınabilir aylar
            try { InvokeF35Archive(false); } catch { }
            DailyBackup(false);
        }

        /// <summary>
        /// Günlük yedeği alır ve ayarlandıysa ayna klasörüne de kopyalar.
        /// </summary>
        public string DailyBackup(bool force)
        {
            // There is one file name per calendar day, so backups taken on the same day overwrite
            // one file.
            string file = Path.Combine(BkDaily,
                "belvator_" + DateTime.Now.ToString("yyyyMMdd", U.Inv) + ".json");
            try
            {
                // v25.9.9: arka plandan gelen aynalama sonucu ANA iş parçacığında işlenir.
                ApplyMirrorResult();
                // Yedek en fazla 10 dakikada bir yenilenir; arkada süren bir yedek varken yenisi başlatılmaz.
                if (!force && File.Exists(file) && (DateTime.Now - File.GetLastWriteTime(file)).TotalMinutes < 10) return file;
                // A second throttle uses the time of the last backup start kept in memory, in case
                // the file's write time was not updated.
                if (!force && (DateTime.Now - _lastDailyBackup).TotalMinutes < 10 && File.Exists(file)) return file;
                // While a background backup is running, a forced call returns null and an unforced
                // call returns the path without refreshing the file.
                if (_backupBusy) return force ? null : file;
                _lastDailyBackup = DateTime.Now;
                // Bugün henüz aynalanmadıysa yedek ayna klasörüne de kopyalanır.
                string mdir = State.Obj("f32") != null ? State.Obj("f32").Str("mirrorPath") : "";
                // mirrorDue is true when lastMirror already starts with today's date; mirrorDir is
                // then empty and mirroring is skipped.
                bool mirrorDue = State.Obj("f32") != null && State.Obj("f32").Str("lastMirror").StartsWith(DateTime.Now.ToString("yyyy-MM-dd", U.Inv), StringComparison.Ordinal);
                // A forced backup runs synchronously, never mirrors and does not set _backupBusy.
                if (force) { RunDailyBackup(file, ""); return file; }
                // Yedek ve aynalama arka planda yapılır; isteği yavaşlatmaz.
                _backupBusy = true;
                string mirrorDir = mirrorDue ? "" : mdir;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    // The worker clears _backupBusy in finally so a failed backup does not block
                    // later ones.
                    try { RunDailyBackup(file, mirrorDir); }
                    catch (Exception e) { Log("günlük yedek: " + e.Message); }
                    finally { _backupBusy = false; }
                });
                return file;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on the worker thread for unforced calls. It exports the database to the daily file,
        /// replaces DataFile with a copy, mirrors, then prunes old backups. Mirror results are
        /// written only to fields, and ApplyMirrorResult copies them into State later.
        /// </summary>
        private void RunDailyBackup(string file, string mirrorDir)
        {
            Store.ExportFile(DbFile, file);
            try
            {
                if (DataFile != null)
                {
                    // Copies to a .tmp file first, then deletes and moves, so DataFile is only
                    // ever replaced by a complete copy.
                    File.Copy(file, DataFile + ".tmp", true);
                    if (File.Exists(DataFile)) File.Delete(DataFile);
                    File.Move(DataFile + ".tmp", DataFile);
                }
            }
            catch { }
            if (mirrorDir.Length > 0)
            { string merr; if (MirrorFile(file, mirrorDir, out merr) != null) _mirrorResult = U.NowIso(); else _mirrorError = DateTime.Now.ToString("dd.MM.yyyy HH:mm", U.Inv) + " · " + merr; }

            List<FileInfo> files = new List<FileInfo>();
            // The strict pattern drops names that only match the wildcard, such as
            // belvator_old.json.
            foreach (FileInfo f in new DirectoryInfo(Path.GetDirectoryName(file)).GetFiles("belvator_*.json"))
                if (U.Match(f.Name, @"^belvator_[0-9]{8}\.json$")) files.Add(f);
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            // Newest first, so the newest KeepDaily files stay. With KeepDaily 7 and 10 files, the
            // 3 oldest are deleted.
            for (int i = KeepDaily; i < files.Count; i++)
                try { files[i].Delete(); } catch { }
        }

        private void ApplyMirrorResult()
        {
            // Each field is read once and then cleared. Success stamps lastMirror and clears
            // lastError; failure sets lastError.
            string r = _mirrorResult, e = _mirrorError;
            if (r != null) { _mirrorResult = null; State.ObjOrNew("f32").Set("lastMirror", r).Set("lastError", ""); }
            if (e != null) { _mirrorError = null; State.ObjOrNew("f32").Set("lastError", e); }
        }

        /// <summary>Durumun tam bir yedeğini belirtilen dosyaya yazar.</summary>
        public void WriteFullJson(string file, bool includeArchiveKey)
        {
            Store.ExportTo(file);
        }
    }
}
