using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Belrevex.Core;
using Belrevex.Desktop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// D3: the page's messages to the host. The host window starts as the program starts it (engine
// included) under Xvfb; each message is raised on the WebView2 stand-in's CoreWebView2 as a page
// post would raise it, and its effect on the window, the files or the started programs is checked.
// Starts the host window once, as Program does (Mono runs one WinForms UI thread per process), in
// a temp install folder with stand-in tools, and closes it after the tests.
public sealed class HostFixture : IDisposable
{
    public Host Host; public string App, Marker, Root, Dir;
    readonly Thread ui;

    // A stand-in program: a shell script under the tool's name that notes how it was started.
    static void Tool(string path, string marker)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> '" + marker + "'\n");
        Process.Start("chmod", "+x '" + path + "'").WaitForExit();
    }

    public HostFixture()
    {
        Dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N")); App = Path.Combine(Dir, "app"); Marker = Path.Combine(Dir, "started.txt");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "local"));
        foreach (string f in new[] { "web/index.html", "web/app.js", "web/terminal-manager39.js", "native/BelvaTor.Licensing.dll" })
        { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(App, f))); File.WriteAllText(Path.Combine(App, f), "<title>BelvaTor</title>"); }
        string exe = Path.Combine(App, "native", "BelvaTor.Desktop.exe");
        Tool(exe, Marker); Tool(Path.Combine(App, "native", "BelvaTor.OkcBridge.exe"), Marker); Tool(Path.Combine(App, "BelvaTor Yedekleme.exe"), Marker);
        ui = new Thread(() => { Host = new Host(exe); Application.Run(Host); });
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        for (int i = 0; i < 600 && (Host == null || HostMessageTests.Field(Host, "patronSync") == null); i++) Thread.Sleep(100);
        if (Host != null) Root = (string)HostMessageTests.Field(Host, "root");
    }

    public void Dispose()
    {
        if (Host != null) try { Host.Invoke((Action)delegate { Host.GetType().GetField("canClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Host, true); Host.Close(); }); } catch { }
        ui.Join(30000);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[Collection("gateway 48750")]
public class HostMessageTests : IClassFixture<HostFixture>
{
    static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    readonly HostFixture f;
    public HostMessageTests(HostFixture f) { this.f = f; Assert.True(f.Host != null && Field(f.Host, "patronSync") != null, "The host did not start: " + (f.Root != null && File.Exists(Path.Combine(f.Root, "belvator_startup.log")) ? File.ReadAllText(Path.Combine(f.Root, "belvator_startup.log")) : "")); }
    internal static object Field(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }

    [Fact]
    public void PageMessagesChangeTheWindowDisplayToolsAndFolders()
    {
        Host host = f.Host; string app = f.App, marker = f.Marker;
        {
            string url = (string)Field(host, "url"), root = (string)Field(host, "root");
            var web = (WebView2)Field(host, "web");
            Func<CoreWebView2, string> lastOf = core => (string)typeof(CoreWebView2).GetProperty("LastMessage", Any).GetValue(core);
            Func<string, string> send = msg => (string)host.Invoke((Func<string>)delegate
            {
                var core = web.CoreWebView2;
                var args = (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs), Any, null, new object[] { url, msg }, null);
                ((EventHandler<CoreWebView2WebMessageReceivedEventArgs>)typeof(CoreWebView2).GetField("WebMessageReceived", Any).GetValue(core))(core, args);
                return lastOf(core);
            });
            Func<string> last = () => (string)host.Invoke((Func<string>)(() => lastOf(web.CoreWebView2)));

            send("kiosk:0");
            Assert.Equal(FormBorderStyle.Sizable, host.Invoke((Func<FormBorderStyle>)(() => host.FormBorderStyle)));
            send("kiosk:1");
            Assert.Equal(FormBorderStyle.None, host.Invoke((Func<FormBorderStyle>)(() => host.FormBorderStyle)));
            // "minimize" needs a window manager to iconify, which Xvfb lacks: not checked here.

            // Customer display: Xvfb has one screen, so opening says so; the choice is kept.
            Assert.Contains("İkinci ekran bulunamadı", send("musteri86:ac"));
            Assert.Equal("1", File.ReadAllText(Path.Combine(root, "musteri-ekrani.txt")));
            Assert.Contains("tek-ekran", send("musteri86:auto"));
            Assert.Equal("{\"type\":\"musteri86\",\"ok\":false,\"message\":null}", send("musteri86:kapat"));
            Assert.Equal("0", File.ReadAllText(Path.Combine(root, "musteri-ekrani.txt")));
            var display = new WebView2();
            host.Invoke((Action)delegate { display.EnsureCoreWebView2Async(web.CoreWebView2.Environment).Wait(); host.GetType().GetField("musteriWeb", Any).SetValue(host, display); });
            send("musteri86:veri:{\"total\":12.5}");
            Assert.Equal("{\"total\":12.5}", host.Invoke((Func<string>)(() => lastOf(display.CoreWebView2))));

            // Tools: the bridge with its window and in the background, the backup tool, the
            // updater (missing here, so the page is told), and the elevated firewall step.
            send("okcbridge"); send("okcbridge-bg"); send("openBackupTool62");
            Assert.Contains("Güncelleme aracı bulunamadı", send("openUpdater60"));
            Assert.Contains("uzak destek kapalıdır", send("openAlpemix53"));
            send("firewall");
            for (int i = 0; i < 100 && !last().Contains("networkPermission"); i++) Thread.Sleep(100);
            Assert.Contains("\"ok\":true", last());
            for (int i = 0; i < 50 && (!File.Exists(marker) || File.ReadAllLines(marker).Length < 4); i++) Thread.Sleep(100);
            string[] started = File.ReadAllLines(marker).Select(l => l.Trim()).ToArray();
            Assert.Contains("BelvaTor.OkcBridge.exe --ui", started);
            Assert.Contains("BelvaTor.OkcBridge.exe", started);
            Assert.Contains("BelvaTor Yedekleme.exe", started);
            Assert.Contains("BelvaTor.Desktop.exe --firewall", started);

            // Folders: the backup folder is made; explorer.exe is Windows-only, so its error is
            // what the page is told here.
            Assert.Contains("backupFolderOpened46", send("openBackupFolder46"));
            Assert.True(Directory.Exists(Path.Combine(app, "Yedekler")));
            Assert.Contains("dataFolderOpened46", send("openDataFolder46"));
        }
    }

    static void CertMgr(string args)
    {
        using (var p = Process.Start(new ProcessStartInfo("certmgr", args) { UseShellExecute = false, RedirectStandardOutput = true }))
        { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
    }

    [Fact]
    public void GatewayRelaysATillMessageOverTlsToTheEngine()
    {
        // The certificate is placed in the CurrentUser My store as the README says for Linux
        // (Mono's certmgr, key and certificate), and named in waiter-cert.txt for WinNet to reuse.
        string pfx = Path.Combine(f.Dir, "waiter.pfx"), cer = Path.Combine(f.Dir, "waiter.cer"), thumb = NetworkTests.Cert.Thumbprint;
        File.WriteAllBytes(pfx, NetworkTests.Cert.Export(X509ContentType.Pkcs12, "t")); File.WriteAllBytes(cer, NetworkTests.Cert.RawData);
        // certmgr puts the key in Mono's key pairs folder, where nothing removes it; the files it
        // adds there are noted so that the test leaves the store as it found it.
        string keyPairs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
        string[] keysBefore = Directory.Exists(keyPairs) ? Directory.GetFiles(keyPairs) : new string[0];
        CertMgr("-importKey -c -p t My '" + pfx + "'"); CertMgr("-add -c My '" + cer + "'");
        string[] keysAdded = Directory.GetFiles(keyPairs).Except(keysBefore).ToArray();
        try
        {
            // The store as this process sees it, which is where the host looks.
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                Assert.True(found.Count == 1 && found[0].HasPrivateKey, "certmgr did not place the certificate with its key in the store");
            }
            Host host = f.Host;
            {
                File.WriteAllText(Path.Combine(f.Root, "waiter-cert.txt"), thumb);
                // An open extra-till invite makes the engine ask for the gateway.
                object engine = Field(Field(host, "engine"), "engine");
                Type inviteType = engine.GetType().GetNestedType("KasaInvite37", Any);
                object invite = Activator.CreateInstance(inviteType, true);
                inviteType.GetField("Hash").SetValue(invite, "-"); inviteType.GetField("Expires").SetValue(invite, DateTime.UtcNow.AddMinutes(5));
                host.Invoke((Action)(() => ((System.Collections.IList)Field(engine, "_kasaInvites37")).Add(invite)));
                // The host starts it on its next round of background checks, which waits for all four.
                for (int i = 0; i < 300 && Field(host, "gateway") == null; i++) Thread.Sleep(100);
                Assert.True(Field(host, "gateway") != null, (string)Field(host, "networkError"));
                string seen = null;
                using (var tcp = new TcpClient("127.0.0.1", 48750))
                using (var tls = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => { seen = Wire.Fingerprint(new X509Certificate2(c)); return true; }))
                {
                    tls.AuthenticateAsClient("belvator-kasa", null, SslProtocols.Tls12, false);
                    Wire.WriteMessage(tls, Json.Write(U.O("action", "kasa", "kasa", "pair", "code", "12345678")));
                    // The engine behind the gateway runs with the refusing licence stand-in.
                    Assert.Contains("lisansı geçerli değil", Wire.ReadMessage(tls));
                }
                Assert.Equal(Field(host, "fp"), seen);
            }
        }
        finally
        {
            // certmgr -del names a certificate by Mono's own hash, so the store API removes it here.
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false)) store.Remove(c);
            }
            foreach (string key in keysAdded) File.Delete(key);
        }
    }
}
