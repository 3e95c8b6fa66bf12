/*
 * Checks for and installs a newer point-of-sale release in a single wizard window. It reads the
 * installed version, fetches a release manifest from the primary server (falling back to the
 * mirror), and downloads the installer into a temp work folder while hashing it. It then launches
 * the installer once the running program is closed. Control runs through the static state field:
 * Check leads to "uptodate", "error" or Download, which ends in Ready ("ready") and then
 * StartInstall. Network work runs on Task.Run and UI changes are handed back through wiz.Post.
 * StartInstall relies on latest and downloaded having been set by an earlier Check and Download.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Belrevex.Tools
{
    // BelvaTor Güncelle: kurulu sürümü okur, merkezdeki güncel sürümü (stable.json)
    // denetler, doğrulanmış kurulum paketini indirir ve kurulumu başlatır.
    public static class Updater
    {
        /// <summary>
        /// Mirror manifest, tried only after the primary fails, with a 20-second timeout.
        /// </summary>
        const string ManifestUrl = "https://raw.githubusercontent.com/example-owner/pos-guncelleme/main/stable.json";
        /// <summary>
        /// Primary manifest, tried first with an 8-second timeout.
        /// </summary>
        const string ServerManifestUrl = "https://lisans.pos-guncelleme.example/guncelleme/stable.json";
        /// <summary>
        /// Current-user uninstall key whose DisplayVersion value is the preferred source of the
        /// installed version.
        /// </summary>
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvaTorV9";
        const string Agent = "BelvaTor-Guncelle/3.0";

        static Wizard wiz;
        static Label lblStatus;
        static ProgressBar bar;
        /// <summary>
        /// Holds "", "checking", "downloading", "uptodate", "error" or "ready". It drives the
        /// button labels, what Next does and whether Cancel asks first. While it is still empty,
        /// Next does nothing.
        /// </summary>
        static string state = "";
        /// <summary>
        /// installed is empty when neither the registry nor surum.txt gives a value. downloaded is
        /// set only once a file has passed verification.
        /// </summary>
        static string installed, appDir, downloaded;
        static Manifest latest;

        [STAThread]
        public static void Main()
        {
            // A second copy shows the message and exits before any network or UI setup.
            if (!Win.SingleInstance(@"Local\ZentaVio2"))
            {
                MessageBox.Show("Güncelleme penceresi zaten açık.", "BelvaTor Güncelle",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Application.EnableVisualStyles();
            // The OR adds TLS 1.2 to the enabled protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                // Any failure while setting proxy credentials is ignored, so the updater still
                // runs.
                if (WebRequest.DefaultWebProxy != null)
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            catch { }

            appDir = Path.GetDirectoryName(Application.ExecutablePath);
            installed = InstalledVersion();

            wiz = new Wizard("BelvaTor Güncelle", Res.Bytes("logo.png"));
            wiz.Footer = "© Belrevex Bilişim Teknolojileri";
            wiz.SideTitle = "BelvaTor";
            wiz.SideLines = "Güncelleme";
            WizardPage p0 = wiz.NewPage(false, "BelvaTor Güncelle", "Ürünleriniz, satışlarınız ve lisansınız korunur.");
            int x0, y0, w0, h0;
            wiz.Origin(p0, out x0, out y0, out w0, out h0);
            wiz.Label(p0, x0, y0, w0, 34,
                "BelvaTor Güncelleme, kullandığınız BelvaTor programına eklenen yeni özelliklerden " +
                "ve düzeltmelerden hemen yararlanmanızı sağlar.", 0);
            wiz.Label(p0, x0, y0 + 40, w0, 48,
                "DİKKAT: Güncelleme sırasında internet bağlantınızı kesmeyin, bilgisayarı kapatmayın " +
                "ve güncelleme tamamlanana kadar BelvaTor'u açmayın.", 1).ForeColor = Color.FromArgb(176, 52, 20);
            wiz.Label(p0, x0, y0 + 94, w0, 34,
                "Güncelleme ürünlerinizi, satışlarınızı ve ayarlarınızı silmez; yine de başlamadan önce yedek almanız önerilir.", 0);
            lblStatus = wiz.Label(p0, x0, y0 + 140, w0, 46, "Güncellemeler kontrol ediliyor…", 0);
            bar = wiz.Progress(p0, x0, y0 + 190, w0, 18);

            // Next is routed through Action according to state. Back has no effect.
            wiz.OnNext = delegate { Action(); };
            wiz.OnBack = delegate { };
            // Only an active download asks for confirmation. Returning true lets the window close.
            wiz.OnCancel = delegate
            {
                if (state == "downloading")
                    return wiz.Ask("Güncelleme sürüyor. Pencere kapatılsın mı?");
                return true;
            };
            // The first check starts once the window is shown, after lblStatus and bar exist.
            wiz.Shown += delegate { Check(); };
            wiz.RunWizard();
        }

        static string InstalledVersion()
        {
            // Registry first, then the surum.txt file. Any read failure yields "", which Check
            // treats as "always update".
            string v = Win.RegString(RegistryHive.CurrentUser, RegistryView.Default, UninstKey, "DisplayVersion");
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            try { return File.ReadAllText(Path.Combine(appDir, "web", "surum.txt")).Trim(); }
            catch { return ""; }
        }

        static void SetState(string s, string status)
        {
            state = s;
            lblStatus.Text = status;
            // Both busy states leave Next disabled with a waiting caption, so Action cannot start
            // a second check or download.
            if (s == "checking" || s == "downloading")
            {
                wiz.Busy = false;
                wiz.SetButtons("", "Lütfen bekleyin", "Kapat");
                wiz.NextButton.Enabled = false;
            }
            else if (s == "uptodate") { wiz.Busy = false; wiz.SetButtons("", "Tekrar kontrol et", "Kapat"); }
            else if (s == "error") { wiz.Busy = false; wiz.SetButtons("", "Tekrar dene", "Kapat"); }
            else if (s == "ready") { wiz.Busy = false; wiz.SetButtons("", "Güncelle", "Kapat"); }
        }

        static void Action()
        {
            // From "uptodate" or "error", Next runs a fresh check. From "ready", it installs.
            if (state == "uptodate" || state == "error") Check();
            else if (state == "ready") StartInstall();
        }

        // ----------------------------------------------------------------- akış
        static void Check()
        {
            SetState("checking", "Güncellemeler kontrol ediliyor…");
            Wizard.SetProgress(bar, 0);
            Task.Run(delegate
            {
                Manifest m = null;
                string err = null;
                // Minutes since the Unix epoch, e.g. 1,700,000,000 s / 60 = 28,333,333. The ?t=
                // value changes once a minute, so a cached copy keyed on the URL is never reused
                // past that minute.
                long stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
                // A primary failure is only logged. Only the mirror's error reaches the user.
                try { m = UpdateCore.Parse(Get(ServerManifestUrl + "?t=" + stamp, 8000)); }
                catch (Exception ex) { Log("Belrevex sunucusu kullanılamadı, GitHub deneniyor: " + ex.Message); m = null; }
                if (m == null)
                {
                    try { m = UpdateCore.Parse(Get(ManifestUrl + "?t=" + stamp, 20000)); }
                    catch (Exception ex2) { err = ex2.Message; }
                }
                wiz.Post(delegate
                {
                    if (err != null) { Log("kontrol hatası: " + err); SetState("error", "Güncelleme kontrolü tamamlanamadı: " + err); return; }
                    latest = m;
                    // A manifest version equal to or older than the installed one ends as
                    // "uptodate". An empty installed version always proceeds to Download.
                    if (!string.IsNullOrEmpty(installed) && UpdateCore.CompareVersions(m.Version, installed) <= 0)
                    {
                        SetState("uptodate", "Programınız güncel."); return;
                    }
                    Download();
                });
            });
        }

        static HttpWebRequest Request(string url, int timeout)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = Agent;
            r.Headers["Cache-Control"] = "no-cache";
            // The same limit covers getting the response and each stream read.
            r.Timeout = timeout; r.ReadWriteTimeout = timeout;
            r.AllowAutoRedirect = true; r.MaximumAutomaticRedirections = 5;
            return r;
        }

        /// <summary>
        /// Turns a WebException into a user-facing Turkish message. HTTP status is checked first,
        /// then trust failure and timeout, else a generic connectivity message. For example, a 503
        /// gives "HTTP 503 verdi".
        /// </summary>
        static Exception NetError(Exception ex)
        {
            WebException we = ex as WebException;
            if (we != null && we.Response is HttpWebResponse)
            {
                int code = (int)((HttpWebResponse)we.Response).StatusCode;
                if (code == 404) return new Exception("güncelleme dosyası bulunamadı (HTTP 404). Bir süre sonra tekrar deneyin");
                if (code == 403 || code == 429) return new Exception("güncelleme merkezi şu an yanıt vermiyor (HTTP " + code + "). Birkaç dakika sonra tekrar deneyin");
                return new Exception("güncelleme merkezi HTTP " + code + " verdi");
            }
            if (we != null && we.Status == WebExceptionStatus.TrustFailure)
                return new Exception("güvenli bağlantı kurulamadı. Bilgisayarın tarih/saatini kontrol edin");
            if (we != null && we.Status == WebExceptionStatus.Timeout)
                return new Exception("bağlantı zaman aşımına uğradı. Tekrar deneyin");
            return new Exception("güncelleme merkezine ulaşılamadı. İnternet bağlantısını kontrol edin");
        }

        static byte[] Get(string url, int timeout)
        {
            try
            {
                using (WebResponse resp = Request(url, timeout).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // Checked against the final address after redirects, so a redirect that ends
                    // on plain http is refused even though following it is allowed.
                    if (resp.ResponseUri.Scheme != "https") throw new Exception("güvensiz yönlendirme");
                    byte[] buf = new byte[16384]; int n;
                    // Reads in 16 KiB chunks and stops once the buffer passes 262144 bytes, so at
                    // most 278528 bytes are returned.
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 262144) break; }
                    return ms.ToArray();
                }
            }
            catch (WebException ex) { throw NetError(ex); }
        }

        static string WorkDir()
        {
            // One shared temp folder holds installers, .part files and the log, and is created on
            // demand.
            string d = Path.Combine(Path.GetTempPath(), "ZentaViome");
            Directory.CreateDirectory(d);
            return d;
        }

        static void Download()
        {
            Manifest m = latest;
            // Dots in the version become underscores, e.g. 9.4.2 gives "_V9_4_2_Kurulum.exe".
            string target = Path.Combine(WorkDir(), "BelvaTor_V" + m.Version.Replace(".", "_") + "_Kurulum.exe");
            // A verified copy from an earlier run is reused without downloading.
            if (VerifyFile(target, m)) { downloaded = target; Wizard.SetProgress(bar, 1000); Ready(); return; }
            SetState("downloading", "Güncelleniyor…");
            Task.Run(delegate
            {
                string err = null;
                Action<long> progress = delegate(long done)
                {
                    // Progress is counted per mille: 25,000,000 of 50,000,000 bytes gives 500,
                    // shown as %50.
                    int pm = (int)(done * 1000 / m.Size);
                    wiz.Post(delegate { Wizard.SetProgress(bar, pm); lblStatus.Text = "Güncelleniyor… %" + (pm / 10); });
                };
                try { FetchFile(m, target, progress); }
                catch (Exception ex) { err = ex.Message; }
                // Only a primary-server URL gets a retry. The part after the primary prefix is
                // appended to the mirror's updates folder.
                if (err != null && m.Url.StartsWith("https://lisans.pos-guncelleme.example/guncelleme/", StringComparison.Ordinal))
                {
                    Log("sunucudan indirme hatası: " + err + " — GitHub deneniyor");
                    // The copy differs only in Url, so the retry is checked against the same size
                    // and hash.
                    Manifest fb = new Manifest(); fb.Product = m.Product; fb.Channel = m.Channel; fb.Version = m.Version;
                    fb.Sha256 = m.Sha256; fb.Size = m.Size; fb.Notes = m.Notes; fb.Date = m.Date;
                    fb.Url = "https://raw.githubusercontent.com/example-owner/pos-guncelleme/main/updates/" +
                        m.Url.Substring("https://lisans.pos-guncelleme.example/guncelleme/".Length);
                    // Cleared so that only the retry's outcome decides success.
                    err = null;
                    try { FetchFile(fb, target, progress); } catch (Exception ex2) { err = ex2.Message; }
                }
                wiz.Post(delegate
                {
                    if (err != null) { Log("indirme hatası: " + err); SetState("error", "Güncelleme tamamlanamadı: " + err + "."); return; }
                    downloaded = target; Ready();
                });
            });
        }

        static void Ready()
        {
            SetState("ready", "Güncelleniyor…");
            // If the desktop executable isn't running, install starts at once without asking.
            // Otherwise it waits for the user to press Güncelle.
            if (Win.OwnedProcesses(appDir).Find(delegate(ProcInfo pp) { return string.Equals(pp.Name, "BelvaTor.Desktop.exe", StringComparison.OrdinalIgnoreCase); }) == null)
            { StartInstall(); return; }
            lblStatus.Text = "Güncelleme hazır. Açık satışınızı bitirin, sonra Güncelle düğmesine basın.\r\n" +
                "BelvaTor sizin onayınızla kapatılır.";
        }

        static void FetchFile(Manifest m, string target, Action<long> progress)
        {
            // Bytes go to a .part file that is renamed only after verification. This keeps target
            // from holding a partial or unverified file, which the reuse check in Download relies
            // on.
            string tmp = target + ".part";
            try
            {
                using (WebResponse resp = Request(m.Url, 1800000).GetResponse())
                {
                    if (resp.ResponseUri.Scheme != "https") throw new Exception("güvensiz yönlendirme");
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream fs = File.Create(tmp))
                    using (SHA256 sha = SHA256.Create())
                    {
                        byte[] buf = new byte[65536]; long done = 0; int n;
                        DateTime last = DateTime.UtcNow;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            done += n;
                            // Stops as soon as more bytes arrive than the manifest states.
                            if (done > m.Size) throw new Exception("indirilen dosya boyutu farklı");
                            fs.Write(buf, 0, n);
                            // Hashing runs as data streams in, so the file is never read back.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            // Updates are throttled to one per 150 ms. The call after the loop
                            // always reports the final count.
                            if ((DateTime.UtcNow - last).TotalMilliseconds > 150) { progress(done); last = DateTime.UtcNow; }
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        progress(done);
                        // BitConverter gives dash-separated hex; dashes are removed and compared
                        // case-insensitively with the manifest hash.
                        if (done != m.Size ||
                            !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), m.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("indirilen dosya doğrulanamadı");
                    }
                }
                // File.Move fails if the destination exists, so an older file is removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            catch (WebException ex) { TryDelete(tmp); throw NetError(ex); }
            catch (IOException) { TryDelete(tmp); throw new Exception("indirme yarıda kesildi, internet bağlantısını kontrol edin"); }
            catch { TryDelete(tmp); throw; }
        }

        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        static bool VerifyFile(string path, Manifest m)
        {
            try
            {
                // The cheap length check runs before hashing. Any exception, such as a missing or
                // locked file, counts as unverified.
                if (!File.Exists(path) || new FileInfo(path).Length != m.Size) return false;
                using (FileStream fs = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""), m.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static void StartInstall()
        {
            // Verifies again just before launch, so a file changed since download is not run.
            if (!VerifyFile(downloaded, latest))
            {
                SetState("error", "İndirilen dosya doğrulanamadı. Tekrar dene ile yeniden indirin.");
                return;
            }
            // Unlike Ready, any process Win.OwnedProcesses returns for appDir counts here, and all
            // of them are ended after consent.
            if (Win.OwnedProcesses(appDir).Count > 0)
            {
                if (!wiz.Ask("BelvaTor şu anda açık.\r\n\r\n" +
                    "Açık satış veya masa siparişi kalmadığından emin olun. BelvaTor kapatılıp güncelleme yapılsın mı?"))
                    return;
                lblStatus.Text = "Güncelleniyor…";
                foreach (ProcInfo pp in Win.OwnedProcesses(appDir)) Win.Kill(pp.Pid);
                // Gives the ended processes time to exit before the installer starts.
                System.Threading.Thread.Sleep(1500);
            }
            try
            {
                // Launched through the shell with the "/guncelle" argument. A failure is logged,
                // shown, and leaves the window open.
                Process.Start(new ProcessStartInfo(downloaded, "/guncelle") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("kurulum başlatılamadı: " + ex.Message);
                wiz.Error("Güncelleme başlatılamadı: " + ex.Message);
                return;
            }
            Log("güncelleme başlatıldı: " + latest.Version);
            wiz.Busy = false;
            // Busy is cleared before closing, so the wizard closes only after the installer has
            // started.
            wiz.CloseNow();
        }

        static void Log(string line)
        {
            // Appends a local-time stamped line. Errors are swallowed so logging never stops an
            // update.
            try { File.AppendAllText(Path.Combine(WorkDir(), "guncelleme.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n"); }
            catch { }
        }
    }
}
