/*
 * Hosts a local checkout engine inside a borderless, maximized window. Start launches the engine
 * and waits for its loopback URL. It then points a WebView2 at that URL and limits both navigation
 * and every resource request to that one authority. A second WebView2 on another monitor reuses
 * the same environment and gets data relayed from the main page. Page messages in
 * OnWebMessageReceived change the window, the customer display or helper processes. Every three
 * seconds PollServices runs the waiter gateway, QR menu, patron sync and fiscal bridge checks in
 * parallel, and each check talks to the engine through Local.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Belrevex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Belrevex.Desktop
{
    public sealed class Host : Form
    {
        public const string Version = "26.13";
        /// <summary>
        /// app is the parent of the executable's folder and holds web, native and tool files; root
        /// is the per-user data folder; secret is sent as the X-Belrevex-Host header on every Local
        /// call.
        /// </summary>
        private readonly string app, root, secret, exe;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Caps concurrent waiter connections at 32; a connection that cannot get a slot within 10
        /// seconds is dropped.
        /// </summary>
        private readonly SemaphoreSlim clients = new SemaphoreSlim(32);
        /// <summary>
        /// Drives PollServices every 3000 ms on the UI thread; it is only started once Start has
        /// fully succeeded.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// StartupNote is called from pool threads and engine callbacks, so appends and rotation
        /// are serialized on this lock.
        /// </summary>
        private readonly object startupLogLock = new object();
        /// <summary>
        /// Stays null until the engine reports its URL; OnEngineExited uses that to ignore exits
        /// during startup, which Start handles itself.
        /// </summary>
        private string url;
        private CoreWebView2Environment webEnv;
        private Form musteriForm;
        private WebView2 musteriWeb;
        private EngineHost engine;
        private X509Certificate2 cert;
        /// <summary>
        /// Certificate fingerprint reported to the engine; it stays empty until the gateway is
        /// first enabled and the certificate is loaded.
        /// </summary>
        private string fp = "";
        private TcpListener gateway;
        private string networkError = "";
        private string lastNetworkLog = "";
        private string lastServiceError = "";
        private string allowedAuthority = "";
        private LocalMenu menuServer;
        private PatronSync patronSync;
        private string startupStage = "Başlangıç";
        /// <summary>
        /// canClose lets OnClosing pass a close through, closing drops repeat close attempts while
        /// page scripts run, and polling stops ticks from overlapping.
        /// </summary>
        private bool canClose, closing, polling;
        /// <summary>
        /// Earliest UTC time PollOkcBridge may query the engine again; it is moved 20 seconds ahead
        /// on each query.
        /// </summary>
        private DateTime okcNext = DateTime.MinValue;

        public Host(string exePath)
        {
            // With an exe at C:\X\bin\app.exe, app becomes C:\X, so install files are resolved one
            // level above the executable's folder.
            exe = exePath; app = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exePath), "..")); root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTor V9"); secret = Wire.Secret();
            Text = "BelvaTor"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            // Starts on the primary working area before a handle exists; any failure keeps the
            // default bounds.
            try { Rectangle wa = Screen.PrimaryScreen.WorkingArea; Bounds = wa; } catch { }
            ApplyWorkArea();
            // SystemEvents fire off the UI thread, so handlers marshal with BeginInvoke; toggling
            // Normal then Maximized makes the window take the recomputed MaximizedBounds after a
            // display change.
            WindowState = FormWindowState.Maximized; SystemEvents.DisplaySettingsChanged += delegate { try { BeginInvoke((Action)delegate { ApplyWorkArea(); if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; } }); } catch { } }; SystemEvents.UserPreferenceChanged += delegate { try { BeginInvoke((Action)delegate { ApplyWorkArea(); }); } catch { } }; Move += delegate { ApplyWorkArea(); }; MinimumSize = new Size(1000, 650); Controls.Add(web);
            try { Icon = Icon.ExtractAssociatedIcon(exePath); } catch { }
            // Start waits for Shown so the handle exists for BeginInvoke and the WebView2 control.
            Shown += async delegate { await Start(); }; FormClosing += OnClosing;
            // Teardown order: stop polling, close the menu server, stop the listener so the Accept
            // loop ends, then give the engine up to 15 seconds to stop.
            FormClosed += delegate { timer.Stop(); if (menuServer != null) menuServer.Dispose(); if (gateway != null) { try { gateway.Stop(); } catch { } } if (engine != null) engine.Stop(15000); };
        }

        private string StartupLog { get { return Path.Combine(root, "belvator_startup.log"); } }

        public void StartupNote(string text)
        {
            lock (startupLogLock)
            {
                try
                {
                    // A log above 128 KiB is renamed with a millisecond timestamp so a fresh file
                    // starts; all I/O errors are swallowed so logging can never break startup.
                    if (File.Exists(StartupLog) && new FileInfo(StartupLog).Length > 128 * 1024)
                        File.Move(StartupLog, StartupLog + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    File.AppendAllText(StartupLog, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        private async Task Start()
        {
            try
            {
                // startupStage is set before each phase so the catch block can tell which phase
                // failed.
                Directory.CreateDirectory(root);
                startupStage = "Kurulum dosyaları";
                StartupNote("BelvaTor 26.13 başlangıcı.");
                // Missing install files abort startup before the engine is launched.
                foreach (string required in new[] { "web/index.html", "web/app.js", "web/terminal-manager39.js", "native/BelvaTor.Licensing.dll" })
                    if (!File.Exists(Path.Combine(app, required)))
                        throw new Exception("Kurulum dosyası eksik: " + required + ". BelvaTor kurulumunu mevcut programın üzerine yeniden çalıştırın.");
                startupStage = "Kasa motoru";
                // ExitedEvent is hooked before Start so an immediate exit is still seen.
                engine = new EngineHost(app, root, secret, exe, StartupNote); engine.ExitedEvent += OnEngineExited; engine.Start();
                // Polls every 100 ms up to 1200 times, so about 120 seconds, stopping early on a
                // URL, a failure or an exit.
                for (int i = 0; i < 1200 && engine.Url == null && engine.Failure == null && !engine.Exited; i++) await Task.Delay(100);
                if (engine.Failure != null) throw new Exception("Kasa motoru başlatılamadı.\n\n" + engine.Failure);
                if (engine.Url == null) throw new Exception("Kasa motoru hazırlanamadı. Programı yeniden başlatın.");
                url = engine.Url; Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Host != "127.0.0.1") throw new Exception("Yerel adres geçersiz.");
                startupStage = "Görüntü bileşeni";
                StartupNote("Kasa motoru hazır.");
                // These browser switches turn off background network traffic from the embedded
                // browser.
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync --no-pings"
                };
                // The user data folder lives under root; the environment is kept in webEnv so the
                // customer display shares it.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "WebView2-Local63"), options);
                await web.EnsureCoreWebView2Async(environment);
                webEnv = environment;
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false;
                BelrevexDialogs.Attach(core, this);
                // Set before the handlers are attached, so the first navigation is already checked
                // against it.
                allowedAuthority = u.GetLeftPart(UriPartial.Authority);
                // Unparsable targets and any other authority are cancelled, so the page cannot
                // leave the engine origin.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { Uri target; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || target.GetLeftPart(UriPartial.Authority) != allowedAuthority) e.Cancel = true; };
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                // Every request passes through AllowsResource; refused ones get an empty 403
                // response and never reach the network.
                core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) { if (!AllowsResource(e.Request.Uri, allowedAuthority)) e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "External network disabled", "Content-Type: text/plain"); };
                // Popups are swallowed instead of opening a new window.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                // A page-side window close only closes the form once the engine has exited;
                // otherwise the close is ignored.
                core.WindowCloseRequested += delegate { if (engine.Exited) { canClose = true; Close(); } };
                core.WebMessageReceived += OnWebMessageReceived;
                core.DocumentTitleChanged += delegate { if (!IsDisposed && web.CoreWebView2 != null) Text = web.CoreWebView2.DocumentTitle; };
                // Created before the timer starts, so PollServices does not report that patron
                // sync is not ready.
                patronSync = new PatronSync(Local);
                web.Source = u;
                // A saved preference opens the customer display after 2.5 seconds through a
                // one-shot timer that stops and disposes itself.
                if (MusteriTercih())
                {
                    var mt = new System.Windows.Forms.Timer { Interval = 2500 };
                    mt.Tick += delegate { mt.Stop(); mt.Dispose(); MusteriEkraniAc(true); };
                    mt.Start();
                }
                StartupNote("Masaüstü bileşeni hazır.");
                // The timer is started last, so polling never runs against a half-built host.
                timer.Tick += async delegate { if (!IsDisposed && !Disposing) await PollServices(); };
                timer.Start();
            }
            catch (Exception ex)
            {
                StartupNote(startupStage + ": " + ex);
                // The reinstall hint is added only when the WebView stage failed; the log path is
                // always shown.
                MessageBox.Show("BelvaTor açılamadı (" + startupStage + "): " + ex.Message + (startupStage == "Görüntü bileşeni" ? "\n\nBelvaTor kurulumunu yeniden çalıştırın; gerekli bileşenler kendiliğinden kurulur." : "") + "\n\nHata kaydı: " + StartupLog, "BelvaTor");
                // canClose bypasses OnClosing, which would otherwise wait for page logic that
                // never loaded.
                canClose = true; Close();
            }
        }

        /// <summary>
        /// otomatik true reports a silent "tek-ekran" code when no second screen exists, while a
        /// manual request gets a readable message. The target is the first screen whose device name
        /// differs from the main window's screen.
        /// </summary>
        private async void MusteriEkraniAc(bool otomatik)
        {
            try
            {
                var ekranlar = Screen.AllScreens;
                Screen ana = Screen.FromControl(this);
                Screen hedef = ekranlar.FirstOrDefault(x => !x.DeviceName.Equals(ana.DeviceName, StringComparison.OrdinalIgnoreCase));
                if (hedef == null)
                {
                    if (otomatik) PostToPage("musteri86", false, "tek-ekran");
                    else PostToPage("musteri86", false, "İkinci ekran bulunamadı. Müşteri ekranını (ikinci monitörü) bağlayıp Windows'ta \"Genişlet\" seçeneğini açın.");
                    return;
                }
                // An existing display form is moved, shown and placed again instead of being
                // recreated.
                if (musteriForm != null && !musteriForm.IsDisposed)
                {
                    MusteriYerlestir(musteriForm, hedef);
                    musteriForm.Show(); MusteriYerlestir(musteriForm, hedef);
                    PostToPage("musteri86", true, null);
                    return;
                }
                // The display cannot open before Start has set the environment and URL, so it
                // returns without telling the page.
                if (webEnv == null || url == null) return;
                Form form = new Form();
                form.FormBorderStyle = FormBorderStyle.None;
                form.StartPosition = FormStartPosition.Manual;
                form.ShowInTaskbar = false;
                form.Text = "BelvaTor Müşteri Ekranı";
                form.BackColor = Color.FromArgb(238, 240, 246);
                try { form.Icon = Icon; } catch { }
                // Initial placement inside the target screen; MusteriYerlestir then maximizes it
                // there.
                form.Location = new Point(hedef.WorkingArea.Left + 40, hedef.WorkingArea.Top + 40);
                form.Size = new Size(800, 600);
                WebView2 wv = new WebView2();
                wv.Dock = DockStyle.Fill;
                form.Controls.Add(wv);
                // Closing the display clears both references and tells the main page it is off.
                form.FormClosed += delegate { musteriForm = null; musteriWeb = null; PostToPage("musteri86", false, null); };
                musteriForm = form; musteriWeb = wv;
                form.Show(this);
                MusteriYerlestir(form, hedef);
                // Re-places the display on the current non-main screen whenever the monitor layout
                // changes.
                SystemEvents.DisplaySettingsChanged += delegate
                {
                    try { if (!form.IsDisposed) form.BeginInvoke((Action)delegate { Screen s = Screen.AllScreens.FirstOrDefault(x => !x.DeviceName.Equals(Screen.FromControl(this).DeviceName, StringComparison.OrdinalIgnoreCase)); if (s != null) MusteriYerlestir(form, s); }); } catch { }
                };
                // Reuses the main environment, so both views share one browser profile and
                // process.
                await wv.EnsureCoreWebView2Async(webEnv);
                CoreWebView2 core = wv.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false; core.Settings.IsZoomControlEnabled = false;
                // The same navigation, resource and popup restrictions as the main view.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { Uri target; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || target.GetLeftPart(UriPartial.Authority) != allowedAuthority) e.Cancel = true; };
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) { if (!AllowsResource(e.Request.Uri, allowedAuthority)) e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "External network disabled", "Content-Type: text/plain"); };
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                // The only message taken from the display page is "musteri86:iste", forwarded to
                // the main page as an "iste" request.
                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    string msg = null;
                    try { msg = e.TryGetWebMessageAsString(); } catch { }
                    if (msg == "musteri86:iste") PostToPage("musteri86", true, "iste");
                };
                // Loads musteri-ekrani.html from the engine's root path.
                wv.Source = new Uri(url.TrimEnd('/') + "/musteri-ekrani.html");
                PostToPage("musteri86", true, null);
            }
            catch (Exception ex) { StartupNote("Müşteri ekranı: " + ex.Message); PostToPage("musteri86", false, "Müşteri ekranı açılamadı: " + ex.Message); }
        }

        // Form'u Normal modda hedef ekrana taşır, sonra tam ekran yapar.
        private static void MusteriYerlestir(Form f, Screen hedef)
        {
            try
            {
                // Location only takes effect in Normal state; the 40-pixel offset keeps the
                // top-left corner inside the target so maximizing happens on that screen.
                f.WindowState = FormWindowState.Normal;
                f.Location = new Point(hedef.Bounds.Left + 40, hedef.Bounds.Top + 40);
                f.WindowState = FormWindowState.Maximized;
                if (!Screen.FromControl(f).DeviceName.Equals(hedef.DeviceName, StringComparison.OrdinalIgnoreCase))
                { // Hâlâ yanlış ekranda — Normal modda ekranın sınırlarını ver
                    f.WindowState = FormWindowState.Normal;
                    f.Bounds = hedef.Bounds;
                }
            }
            catch { }
        }

        private string MusteriDosya { get { return Path.Combine(root, "musteri-ekrani.txt"); } }
        /// <summary>
        /// True only when the file exists and holds exactly "1" after trimming; a missing or
        /// unreadable file counts as off.
        /// </summary>
        private bool MusteriTercih()
        {
            try { return File.Exists(MusteriDosya) && File.ReadAllText(MusteriDosya).Trim() == "1"; }
            catch { return false; }
        }
        /// <summary>
        /// Stores the preference as "1" or "0", creating root if needed.
        /// </summary>
        private void MusteriTercih(bool acik)
        {
            try { Directory.CreateDirectory(root); File.WriteAllText(MusteriDosya, acik ? "1" : "0"); }
            catch { }
        }

        private void MusteriEkraniKapat()
        {
            // The display's own FormClosed handler also clears the references and notifies the
            // page; clearing here covers a Close that throws.
            try { if (musteriForm != null && !musteriForm.IsDisposed) musteriForm.Close(); } catch { }
            musteriForm = null; musteriWeb = null;
        }

        private static bool AllowsResource(string uri, string authority)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(authority)) return false;
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
            if (uri == "about:blank" || uri == "about:srcdoc") return true;
            if (uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) uri = uri.Substring(5);
            Uri parsed;
            return Uri.TryCreate(uri, UriKind.Absolute, out parsed) && parsed.Scheme == "http" && parsed.UserInfo == "" && parsed.GetLeftPart(UriPartial.Authority) == authority;
        }

        private void OnEngineExited()
        {
            // Marshals to the UI thread and closes only when url is set; exits during startup are
            // left to Start's wait loop.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate { if (!IsDisposed && url != null) { canClose = true; Close(); } }); } catch { }
        }

        private void PostToPage(string type, bool ok, string message)
        {
            // Sends {type, ok, message} as JSON to the main page; it does nothing once the form or
            // view is disposed and logs send failures.
            if (IsDisposed || Disposing || web.IsDisposed) return;
            try { var core = web.CoreWebView2; if (core != null) core.PostWebMessageAsJson(Json.Write(U.O("type", type, "ok", ok, "message", message))); }
            catch (Exception ex) { StartupNote("Arayüz bildirimi: " + ex.Message); }
        }

        private void ApplyWorkArea()
        {
            try
            {
                Screen s = IsHandleCreated ? Screen.FromHandle(Handle) : Screen.PrimaryScreen;
                // For a screen at X=1920 that is 1080 pixels tall with a 40-pixel bottom taskbar,
                // the resulting bounds are (0,0,1920,1040).
                Rectangle wa = s.WorkingArea;
                Rectangle d = s.Bounds;
                // Yerel çalışma alanını, WinForms'un beklediği ekrana göre göreli koordinata çevir.
                Rectangle bounds = new Rectangle(wa.X - d.X, wa.Y - d.Y, wa.Width, wa.Height);
                // Assigned only on change, because this runs on every Move.
                if (MaximizedBounds != bounds) MaximizedBounds = bounds;
            }
            catch { }
        }

        /// <summary>
        /// Changing the border style only resizes correctly after dropping to Normal and maximizing
        /// again; SuspendLayout hides the step in between. If the style already matches, only
        /// maximizing is ensured.
        /// </summary>
        private void SetKiosk(bool on)
        {
            try
            {
                ApplyWorkArea();
                FormBorderStyle want = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
                if (FormBorderStyle == want) { if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized; return; }
                SuspendLayout(); WindowState = FormWindowState.Normal; FormBorderStyle = want; WindowState = FormWindowState.Maximized; ResumeLayout();
            }
            catch (Exception ex) { StartupNote("Tam ekran: " + ex.Message); }
        }

        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only messages from the main page's root URL or its index.html are handled; any other
            // source, such as the customer display, is ignored.
            if (e.Source != url && e.Source != url + "index.html") return;
            string msg;
            // Non-string messages make TryGetWebMessageAsString throw and are ignored.
            try { msg = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (msg == "kiosk:1" || msg == "kiosk:0") { SetKiosk(msg == "kiosk:1"); return; }
            else if (msg == "minimize") { try { WindowState = FormWindowState.Minimized; } catch { } return; }
            else if (msg == "musteri86:ac") { MusteriTercih(true); MusteriEkraniAc(false); return; }
            else if (msg == "musteri86:auto")
            {
                if (MusteriTercih()) MusteriEkraniAc(true);
                return;
            }
            else if (msg == "musteri86:kapat") { MusteriTercih(false); MusteriEkraniKapat(); PostToPage("musteri86", false, null); return; }
            else if (msg.StartsWith("musteri86:veri:", StringComparison.Ordinal)) { try { if (musteriWeb != null && !musteriWeb.IsDisposed && musteriWeb.CoreWebView2 != null) musteriWeb.CoreWebView2.PostWebMessageAsString(msg.Substring(15)); } catch { } return; }
            else if (msg == "okcbridge") { StartOkcBridge(true); return; }
            else if (msg == "okcbridge-bg") { StartOkcBridge(false); return; }
            else if (msg == "openUpdater60") { try { string tool = Path.Combine(app, "BelvaTor Guncelle.exe"); if (!File.Exists(tool)) throw new Exception("Güncelleme aracı bulunamadı. BelvaTor kurulumunu yeniden çalıştırın."); Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true, WorkingDirectory = app }); PostToPage("updaterOpened60", true, null); } catch (Exception ex) { StartupNote("Güncelleme: " + ex.Message); PostToPage("updaterOpened60", false, ex.Message); } }
            else if (msg == "openBackupTool62") { try { string tool = Path.Combine(app, "BelvaTor Yedekleme.exe"); if (!File.Exists(tool)) throw new Exception("Yedekleme programı bulunamadı."); Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true, WorkingDirectory = app }); } catch (Exception ex) { StartupNote("Yedekleme: " + ex.Message); } }
            else if (msg == "openAlpemix53") { PostToPage("alpemixOpened53", false, "Ana kasada internet üzerinden uzak destek kapalıdır."); }
            else if (msg == "openBackupFolder46") { try { string folder = Path.Combine(app, "Yedekler"); Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + folder + "\"") { UseShellExecute = true }); PostToPage("backupFolderOpened46", true, null); } catch (Exception ex) { PostToPage("backupFolderOpened46", false, ex.Message); } }
            else if (msg == "openDataFolder46") { try { string folder = Path.Combine(app, "Data"); if (!Directory.Exists(folder)) throw new Exception("Data klasörü bulunamadı."); Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + folder + "\"") { UseShellExecute = true }); PostToPage("dataFolderOpened46", true, null); } catch (Exception ex) { StartupNote("Veri klasörü: " + ex); PostToPage("dataFolderOpened46", false, ex.Message); } }
            else if (msg == "firewall")
            {
                // Runs an elevated copy of the executable with --firewall on a pool thread,
                // waiting up to 120 seconds. A return of -1223 becomes its own error, 0 counts as
                // success and any other code as failure.
                try { int rc = await Task.Run(() => WinNet.RunElevated(exe, "--firewall", 120000)); if (rc == -1223) throw new Exception("Windows yönetici onayı verilmedi."); PostToPage("networkPermission", rc == 0, rc == 0 ? "Ağ izni hazırlandı. Telefonlar aynı Wi-Fi ağından kasaya bağlanabilir." : "Ağ izni verilemedi. Windows yönetici onayını kontrol edin."); }
                catch (Exception ex) { StartupNote("Ağ izni: " + ex); PostToPage("networkPermission", false, "Ağ izni tamamlanamadı: " + ex.Message); }
            }
        }

        private async void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The first close request is cancelled, and the page decides. A logged-in user goes
            // through closeProgram30; otherwise the page is sent 'exit-login'.
            if (canClose) return; e.Cancel = true; if (closing) return; closing = true;
            try
            {
                if (web.CoreWebView2 != null)
                {
                    await web.ExecuteScriptAsync(
                        "if(typeof closeProgram30==='function'&&typeof currentUser!=='undefined'&&currentUser){closeProgram30();}else{chrome.webview.postMessage('exit-login');}");
                    // ExecuteScriptAsync returns JSON text, so "false" means no user remains and
                    // the form may close. If a user remains, the form stays open until the page or
                    // an engine exit closes it.
                    if (await web.ExecuteScriptAsync("Boolean(typeof currentUser!=='undefined'&&currentUser)") == "false") { canClose = true; Close(); return; }
                }
                else if (MessageBox.Show(this, "Başlatma iptal edilsin mi?", "BelvaTor", MessageBoxButtons.YesNo) == DialogResult.Yes) { canClose = true; Close(); }
            }
            catch { }
            finally { closing = false; }
        }
        private void PollOkcBridge()
        {
            // Throttles engine queries to one every 20 seconds; the next time is set before the
            // call, so failures are also throttled.
            if (DateTime.UtcNow < okcNext) return; okcNext = DateTime.UtcNow.AddSeconds(20);
            // A background bridge is started only when the engine returns a boolean bridge flag
            // set to true; other replies and errors are ignored.
            try { JObj h = Json.ParseObj(Local("api/okc39/host", null)); if (h != null && h["bridge"] is bool && (bool)h["bridge"]) StartOkcBridge(false); } catch { }
        }
        private void StartOkcBridge(bool ui)
        {
            try
            {
                string path = Path.Combine(app, "native", "BelvaTor.OkcBridge.exe");
                if (!File.Exists(path)) { StartupNote("ÖKC Köprüsü dosyası bulunamadı: " + path); return; }
                // Process handles found by name are disposed right away, since only their
                // existence matters.
                if (!ui) { bool running = false; foreach (Process existing in Process.GetProcessesByName("BelvaTor.OkcBridge")) { running = true; existing.Dispose(); } if (running) return; }
                Process.Start(new ProcessStartInfo(path, ui ? "--ui" : "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            }
            catch (Exception ex) { StartupNote("ÖKC Köprüsü başlatılamadı: " + ex.Message); }
        }
        private async Task PollServices()
        {
            // The flag is set and checked on the UI thread, so a tick that arrives while the
            // previous run is awaiting returns at once.
            if (polling) return; polling = true;
            try
            {
                PatronSync sync = patronSync;
                if (sync == null) throw new Exception("Patron bağlantı hizmeti henüz hazır değil.");
                // The four checks run in parallel on pool threads, so shared fields such as
                // gateway, menuServer and networkError are only touched from these tasks between
                // ticks.
                await Task.WhenAll(
                    Task.Run(delegate { PollGateway(); }),
                    Task.Run(delegate { PollMenu(); }),
                    Task.Run(delegate { sync.Tick(); }),
                    Task.Run(delegate { PollOkcBridge(); }));
                lastServiceError = "";
            }
            catch (Exception ex) { string detail = ex.ToString(); if (detail != lastServiceError) { lastServiceError = detail; StartupNote("Arka plan bağlantıları: " + detail); } }
            finally { polling = false; }
        }
        private string Local(string path, string body)
        {
            // GET when body is null, otherwise a UTF-8 JSON POST, with no proxy, 35-second
            // timeouts and the secret header.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url + path);
            r.Proxy = null;
            r.Timeout = 35000;
            r.ReadWriteTimeout = 35000;
            r.Headers["X-Belrevex-Host"] = secret;
            r.Method = body == null ? "GET" : "POST";
            if (body != null)
            {
                r.ContentType = "application/json; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                r.ContentLength = bytes.Length;
                using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            try { using (WebResponse response = r.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd(); }
            catch (WebException ex) { if (ex.Response == null) throw; using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) return reader.ReadToEnd(); }
        }
        private static string[] Addresses()
        {
            List<string> values = new List<string>();
            // Collects addresses from interfaces that are up and not loopback, keeping those
            // Wire.PrivateAddress accepts; a failing interface is skipped, and duplicates are
            // removed at the end.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                        if (Wire.PrivateAddress(address.Address) && !IPAddress.IsLoopback(address.Address)) values.Add(address.Address.ToString());
                }
                catch { }
            }
            return values.Distinct().ToArray();
        }
        private void ReportNetwork(string[] addresses, string phase)
        {
            // Tells the engine the fingerprint, addresses, listening state, last error and port;
            // phase is starting, ready, error or off.
            Local("api/waiter/host", Json.Write(U.O("fingerprint", fp, "addresses", addresses, "listening", gateway != null, "error", networkError, "port", PatronBuglePort, "phase", phase)));
        }
        private void LogNetwork(string text)
        {
            // Repeated identical messages are written once; the file is deleted rather than
            // rotated past 64 KiB.
            if (text == lastNetworkLog) return; lastNetworkLog = text;
            try
            {
                string file = Path.Combine(root, "waiter-network.log");
                if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024) File.Delete(file);
                File.AppendAllText(file, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
        private const int PatronBuglePort = 48750;
        private void PollGateway()
        {
            string[] addresses = new string[0];
            try
            {
                // A missing or false ok field throws, and the outer catch reports phase "error" to
                // the engine.
                JObj health = Json.ParseObj(Local("api/waiter/host", null));
                if (health == null || !(health["ok"] is bool) || !(bool)health["ok"]) throw new Exception("Kasa bağlantı hizmeti yanıt vermedi. Programı yeniden açın.");
                bool enabled = health["enabled"] is bool && (bool)health["enabled"];
                addresses = Addresses();
                // The listener is created only once while enabled; an earlier failure leaves
                // gateway null, so the next tick retries.
                if (enabled && gateway == null)
                {
                    try
                    {
                        ReportNetwork(addresses, "starting");
                        if (cert == null)
                        {
                            // The certificate is loaded or created on first enable and kept for
                            // later restarts.
                            cert = WinNet.LoadOrCreateCertificate(root);
                            fp = Wire.Fingerprint(cert);
                        }
                        TcpListener listener = new TcpListener(IPAddress.Any, PatronBuglePort);
                        // Listens on all interfaces with a backlog of 16.
                        listener.Start(16);
                        gateway = listener; networkError = "";
                        // The accept loop runs unawaited and ends once gateway no longer refers to
                        // this listener.
                        Task.Run(() => Accept(listener));
                    }
                    catch (SocketException ex) { networkError = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? "Kasa bağlantı noktası (48750) başka bir uygulama tarafından kullanılıyor. Diğer kasa pencerelerini kapatıp yeniden deneyin." : "Yerel ağ bağlantısı açılamadı: " + ex.Message; }
                    catch (Exception ex) { networkError = ex.Message; }
                }
                // Disabling stops and clears the listener, which makes the pending accept throw
                // and the loop exit.
                if (!enabled) { networkError = ""; if (gateway != null) { gateway.Stop(); gateway = null; } }
                // Enabled and listening gives ready, enabled without a listener gives error, and
                // disabled gives off.
                ReportNetwork(addresses, enabled ? gateway != null ? "ready" : "error" : "off");
                if (networkError != "") LogNetwork(networkError);
            }
            catch (Exception ex) { networkError = "Kasa bağlantı hizmeti: " + ex.Message; LogNetwork(networkError); try { ReportNetwork(addresses, "error"); } catch { } }
        }
        private async Task Accept(TcpListener listener)
        {
            while (gateway == listener)
            {
                TcpClient accepted;
                try { accepted = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { break; }
                IPEndPoint remote = accepted.Client.RemoteEndPoint as IPEndPoint;
                // Peers whose address Wire.PrivateAddress refuses are closed at once.
                if (remote == null || !Wire.PrivateAddress(remote.Address)) { accepted.Close(); continue; }
                TcpClient connected = accepted;
                // Each connection gets its own pool task and is disposed when handling ends.
                _ = Task.Run(delegate { using (connected) HandleBugleConnection(connected); });
            }
        }
        private void HandleBugleConnection(TcpClient raw)
        {
            // Waits up to 10 seconds for one of the 32 slots; the slot is always released in
            // finally.
            if (!clients.Wait(10000)) { try { raw.Close(); } catch { } return; }
            try
            {
                raw.ReceiveTimeout = 15000;
                raw.SendTimeout = 60000;
                using (SslStream tls = new SslStream(raw.GetStream(), false))
                {
                    tls.ReadTimeout = 15000;
                    tls.WriteTimeout = 60000;
                    // TLS 1.2 server handshake with the gateway certificate and no client
                    // certificate. Exactly one message is read, relayed through Wire.Relay to the
                    // engine's api/waiter/bridge endpoint, and the reply written back. Errors end
                    // the connection silently.
                    tls.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    string request = Wire.ReadMessage(tls);
                    Wire.WriteMessage(tls, Wire.Relay(request, delegate(string body) { return Local("api/waiter/bridge", body); }));
                }
            }
            catch { }
            finally { clients.Release(); }
        }
        private void PollMenu()
        {
            string error = ""; string[] addresses = Addresses();
            try
            {
                JObj settings = Json.ParseObj(Local("api/qr-menu/host", null));
                // The menu server is kept only while the engine returns ok and enabled as true;
                // each tick pushes the current menu into it.
                if (settings != null && settings["ok"] is bool && (bool)settings["ok"] && settings["enabled"] is bool && (bool)settings["enabled"])
                {
                    // Created once on port 48751, serving the web folder.
                    if (menuServer == null) menuServer = new LocalMenu(Path.Combine(app, "web"), 48751);
                    menuServer.Update(Json.Write(U.O("ok", true, "menu", settings["menu"])));
                }
                else { if (menuServer != null) { menuServer.Dispose(); menuServer = null; } if (settings != null && settings.Has("error")) error = Json.ToStr(settings["error"]); }
            }
            catch (SocketException ex) { error = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? "QR menü bağlantı noktası (48751) başka bir uygulama tarafından kullanılıyor." : ex.Message; }
            catch (Exception ex) { error = ex.Message; }
            // Any error also disposes the server so the next tick rebuilds it; the engine is then
            // told the addresses, listening state and error, and a failed report is ignored.
            try { if (error != "" && menuServer != null) { menuServer.Dispose(); menuServer = null; } Local("api/qr-menu/host", Json.Write(U.O("addresses", addresses, "listening", menuServer != null, "error", error, "port", 48751))); } catch { }
        }
    }
}
