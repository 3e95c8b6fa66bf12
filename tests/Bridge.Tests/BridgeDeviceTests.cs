/*
 * Integration tests that run the static Bridge end to end over HTTP on a free loopback port. Each
 * test gets a fresh data folder and config.json, then posts JSON to /api endpoints and checks
 * fields of the reply. Device behaviour is set from outside: the İnpos and PayGo fakes read a mode
 * file under a shared temp folder, and the Hugin tests run a HuginStub device on its own local
 * port. The helpers build on each other: Send makes the raw request, Post requires 200, Sale
 * builds a 100.00 basket, and Pair saves a vendor and requires an approved pairing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Belrevex.OkcBridge;
using Xunit;

// Every class here drives the one static Bridge, so they run one after another.
[CollectionDefinition("bridge", DisableParallelization = true)]
public class BridgeCollection { }

// Starts the bridge as Program.Main does, in a fresh data folder per test, with the İnpos and PayGo
// fakes and the Token stand-in switched on through the environment the adapters read.
[Collection("bridge")]
public class BridgeDeviceTests : IDisposable
{
    /// <summary>
    /// Shared by all tests of the class and not removed by Dispose; each fake keeps its mode and
    /// paper files in its own subfolder here.
    /// </summary>
    static readonly string Fakes = Path.Combine(Path.GetTempPath(), "bridge-fakes-" + Guid.NewGuid().ToString("N"));
    readonly string dir = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A static constructor runs before the first instance is built, so these variables are already
    /// set when any test's Bridge.Start runs.
    /// </summary>
    static BridgeDeviceTests()
    {
        Environment.SetEnvironmentVariable("BELREVEX_FAKE_INPOS", Path.Combine(Fakes, "inpos"));
        Environment.SetEnvironmentVariable("BELREVEX_FAKE_PAYGO", Path.Combine(Fakes, "paygo"));
        // Points at token/IntegrationHub.dll beside the test binaries.
        Environment.SetEnvironmentVariable("BELREVEX_TOKEN_DLL", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "token", "IntegrationHub.dll"));
        Directory.CreateDirectory(Path.Combine(Fakes, "inpos")); Directory.CreateDirectory(Path.Combine(Fakes, "paygo"));
    }

    public BridgeDeviceTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("BELREVEX_OKC_BRIDGE_DIR", dir);
        // Binding port 0 lets the OS pick a free loopback port; the probe is stopped at once so
        // the bridge can bind that number from config.json.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"vendor\":\"simulator\",\"listenPort\":" + port + "}");
        // LoadConfig must come before Start, and before Send, which takes the port from
        // Bridge.Config.ListenPort.
        Bridge.LoadConfig(); Bridge.LoadJournal(); Bridge.Start();
    }

    /// <summary>
    /// The bridge is stopped before its folder is deleted; a failed delete is ignored so cleanup
    /// cannot fail the test.
    /// </summary>
    public void Dispose() { Bridge.Stop(); try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// For example, Mode("inpos", "decline") writes "decline" to the mode file in the inpos
    /// subfolder of Fakes.
    /// </summary>
    static void Mode(string fake, string mode) { File.WriteAllText(Path.Combine(Fakes, fake, "mode"), mode); }

    /// <summary>
    /// Returns the HTTP status and parses the body as a JSON object whatever the status. A null
    /// token sends no key header, and a non-null origin adds an Origin header.
    /// </summary>
    static int Send(string method, string path, string body, out Dictionary<string, object> reply, string token, string origin = null)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Bridge.Config.ListenPort + path);
        r.Method = method; r.Proxy = null; r.Timeout = 60000; r.ContentType = "application/json";
        if (token != null) r.Headers["X-Belrevex-Bridge"] = token;
        if (origin != null) r.Headers["Origin"] = origin;
        if (body != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(body); r.ContentLength = b.Length;
            using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        // Error statuses arrive as a WebException that carries a Response; catching it keeps 4xx
        // bodies readable. Errors without a response still propagate.
        try { resp = (HttpWebResponse)r.GetResponse(); } catch (WebException we) when (we.Response != null) { resp = (HttpWebResponse)we.Response; }
        using (resp) using (var rd = new StreamReader(resp.GetResponseStream()))
        { reply = MiniJson.Obj(rd.ReadToEnd()); return (int)resp.StatusCode; }
    }

    /// <summary>
    /// kv holds alternating keys and values. Any status other than 200 fails the test at this call.
    /// </summary>
    static Dictionary<string, object> Post(string path, params object[] kv)
    {
        Dictionary<string, object> reply;
        Assert.Equal(200, Send("POST", path, MiniJson.Write(MiniJson.O(kv)), out reply, Bridge.Config.Token));
        return reply;
    }

    // A sale of two lines at 10 % VAT, 100.00 in all, with the given card part.
    static Dictionary<string, object> Sale(string txId, double card, string device = "")
    {
        var items = new List<object> {
            MiniJson.O("name", "Çay", "unit", "adet", "qty", 2.0, "unitPrice", 20.0, "total", 40.0, "vat", 10.0),
            MiniJson.O("name", "Simit", "unit", "adet", "qty", 3.0, "unitPrice", 20.0, "total", 60.0, "vat", 10.0) };
        // Payment is "kart" when there is a card part and "nakit" otherwise; cash is the rest, so
        // card 30 gives cash 70.
        return Post("/api/sale", "txId", txId, "receiptNo", "F-" + txId, "payment", card > 0 ? "kart" : "nakit",
            "total", 100.0, "cash", 100.0 - card, "card", card, "device", device, "items", items);
    }

    /// <summary>
    /// settings may be null, as in the Token test. Both the reply and Bridge.Config must show the
    /// device as paired.
    /// </summary>
    static void Pair(string vendor, Dictionary<string, object> settings)
    {
        Post("/api/vendor", "vendor", vendor, "settings", settings);
        var p = Post("/api/pair");
        Assert.True("approved" == p.S("pairStatus"), p.S("pairMessage"));
        Assert.True(Bridge.Config.Paired);
    }

    [Fact]
    public void RequestsNeedTheBridgeKeyAndNoOrigin()
    {
        Dictionary<string, object> o;
        // Ping needs no key. A key with its first character replaced gets 401, and the right key
        // sent with an Origin gets 403. A GET on the sale path gets 404, and the unknown vendor
        // "yok" gets 400.
        Assert.Equal(200, Send("GET", "/api/ping", null, out o, null));
        Assert.Equal(401, Send("GET", "/api/status", null, out o, "x" + Bridge.Config.Token.Substring(1)));
        Assert.Equal(403, Send("GET", "/api/status", null, out o, Bridge.Config.Token, "http://example.test"));
        Assert.Equal(404, Send("GET", "/api/sale", null, out o, Bridge.Config.Token));
        Assert.Equal(400, Send("POST", "/api/vendor", "{\"vendor\":\"yok\"}", out o, Bridge.Config.Token));
    }

    [Fact]
    public void MakerWithoutDriverSellsOnlyInTestMode()
    {
        Post("/api/vendor", "vendor", "diger");
        try
        {
            // With the variable cleared, a sale fails. Set to "1", both pairing and the sale are
            // approved. The finally clears it again so later tests start without it.
            Environment.SetEnvironmentVariable("BELREVEX_OKC_SIM", null);
            Assert.Equal("failed", Sale("v-1", 0).S("status"));
            Environment.SetEnvironmentVariable("BELREVEX_OKC_SIM", "1");
            Assert.Equal("approved", Post("/api/pair").S("pairStatus"));
            Assert.Equal("approved", Sale("v-2", 0).S("status"));
        }
        finally { Environment.SetEnvironmentVariable("BELREVEX_OKC_SIM", null); }
    }

    [Fact]
    public void InposFakeSellsAfterPairing()
    {
        Mode("inpos", "approve");
        var settings = MiniJson.O("serialNo", "SD0012345678", "appNo", "1", "pcIp", "127.0.0.1");
        Post("/api/vendor", "vendor", "inpos", "settings", settings);
        // The first sale runs before pairing and must fail.
        Assert.Equal("failed", Sale("i-0", 0).S("status"));   // not paired yet
        Pair("inpos", settings);
        var s = Sale("i-1", 0);
        Assert.True("approved" == s.S("status"), s.S("message"));
        Assert.NotEqual("", s.S("fiscalNo"));
        // Saving the same settings again with the app number left empty (it means 1) keeps the pairing.
        Post("/api/vendor", "vendor", "inpos", "settings", MiniJson.O("serialNo", "SD0012345678", "appNo", "", "pcIp", "127.0.0.1"));
        // Resaving settings that mean the same must not drop the pairing.
        Assert.True(Bridge.Config.Paired);
    }

    [Fact]
    public void PaygoFakeSellsMixedPayment()
    {
        // "ok" mode, with a card part of 30 out of 100, gives a mixed cash and card sale.
        Mode("paygo", "ok");
        Pair("paygo", MiniJson.O("conn", "lan", "host", "127.0.0.1"));
        var s = Sale("p-1", 30);
        Assert.True("approved" == s.S("status"), s.S("message"));
        Assert.NotEqual("", s.S("fiscalNo"));
    }

    [Fact]
    public void PaygoPairingToolStartsFromTheFolderBesideTheBridge()
    {
        // pgrep -f matches the full command line, so the tool only counts as running when it was
        // started from PaygoAdapter.LibDir. Exit code 0 means a match was found.
        string pattern = Path.Combine(PaygoAdapter.LibDir, "PCPOSECR_TOOL.exe");
        Func<bool> running = () =>
        {
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pgrep", "-f '" + pattern + "'") { UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode == 0;
        };
        var r = Post("/api/paygo/tool");
        try
        {
            Assert.True(true.Equals(r["ok"]), r.S("error"));
            // Polls up to 100 times, 100 ms apart, which is about 10 seconds.
            for (int i = 0; i < 100 && !running(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(running(), "the tool did not start from " + pattern);
        }
        finally { System.Diagnostics.Process.Start("pkill", "-f '" + pattern + "'").WaitForExit(); }
    }

    [Fact]
    public void TokenStandInSellsByCard()
    {
        Pair("token", null);
        Assert.Equal("TK30000001", Bridge.Config.DeviceSerial);
        var s = Sale("t-1", 100);
        Assert.True("approved" == s.S("status"), s.S("message"));
        Assert.NotEqual("", s.S("authCode"));
    }

    static HuginStub.Device Hugin(out Dictionary<string, object> settings)
    {
        var d = new HuginStub.Device("HG00000042", "DENEME MAGAZA");
        // The stub binds port 0 and returns the port it got. That port is sent as a double, like
        // the other numbers the tests post.
        settings = MiniJson.O("mode", "local", "host", "127.0.0.1", "port", (double)d.Start(0), "softwareId", "1234567890", "hardwareId", "02:00:00:00:00:01");
        return d;
    }

    [Fact]
    public void HuginStandInPairsAndSells()
    {
        Dictionary<string, object> settings;
        var d = Hugin(out settings);
        try
        {
            Pair("hugin", settings);
            Assert.Equal("HG00000042", Bridge.Config.HgSerial);
            Assert.Equal("approved", Post("/api/check").S("status"));
            var s = Sale("h-1", 40);
            Assert.True("approved" == s.S("status"), s.S("message"));
            // On a fresh stub the first sale opens Z 0001 with fiscal number 0001.
            Assert.Equal("0001", s.S("zNo"));
            Assert.Equal("0001", s.S("fiscalNo"));
            Assert.NotEqual("", s.S("cardInfo"));
        }
        finally { d.Stop(); }
    }

    [Fact]
    public void HuginXAndZReportsKeepAndCloseTheDay()
    {
        Dictionary<string, object> settings;
        var d = Hugin(out settings);
        try
        {
            Pair("hugin", settings);
            // Trace: z-1 takes fiscal 0001. The X report leaves the day open, so z-2 takes 0002.
            // The Z report closes the day, so z-3 lands in Z 0002 with fiscal 0001 again. The
            // unknown type Y fails.
            Assert.Equal("approved", Sale("z-1", 0).S("status"));
            Assert.Equal("approved", Post("/api/report", "type", "X").S("status"));
            Assert.Equal("0002", Sale("z-2", 0).S("fiscalNo"));
            Assert.Equal("approved", Post("/api/report", "type", "Z").S("status"));
            var after = Sale("z-3", 0);
            Assert.Equal("0002", after.S("zNo"));
            Assert.Equal("0001", after.S("fiscalNo"));
            Assert.Equal("failed", Post("/api/report", "type", "Y").S("status"));
        }
        finally { d.Stop(); }
    }

    [Fact]
    public void DeclinedCardIsReportedAsDeclined()
    {
        Mode("inpos", "decline");
        Pair("inpos", MiniJson.O("serialNo", "SD0012345678", "appNo", "1", "pcIp", "127.0.0.1"));
        // Decline mode with the full 100 on card.
        Assert.Equal("declined", Sale("d-1", 100).S("status"));
        Assert.Equal("declined", Sale("d-1", 100).S("status"));   // a repeat answers from the journal
    }

    [Fact]
    public void PaperOutLeavesTheReceiptOpenUntilResumed()
    {
        string paper = Path.Combine(Fakes, "inpos", "paper");
        // Deleted first so a file left from an earlier run cannot let the receipt finish.
        File.Delete(paper);
        Mode("inpos", "nopaper");
        Pair("inpos", MiniJson.O("serialNo", "SD0012345678", "appNo", "1", "pcIp", "127.0.0.1"));
        var s = Sale("r-1", 0);
        Assert.Equal("paper", s.S("status"));
        // While the paper file is missing, resuming the open receipt, named by the docId from the
        // first reply, still answers "paper".
        Assert.Equal("paper", Post("/api/resume", "txId", "r-1", "docId", s.S("docId")).S("status"));
        // Creating the file lets the fake print, so the next resume completes the receipt.
        File.WriteAllText(paper, "");
        try
        {
            var done = Post("/api/resume", "txId", "r-1", "docId", s.S("docId"));
            Assert.True("approved" == done.S("status"), done.S("message"));
            // A repeat sale with the same txId then reports approved.
            Assert.Equal("approved", Sale("r-1", 0).S("status"));
        }
        finally { File.Delete(paper); }
    }

    [Fact]
    public async Task CancelStopsTheRunningSaleOnly()
    {
        // With no sale running, cancel reports false.
        Assert.False(Post("/api/cancel", "txId", "c-1").B("cancelled"));
        var sale = Task.Run(() => Sale("c-1", 0));
        bool cancelled = false;
        // The sale runs on another thread, so cancel is retried up to 50 times, 20 ms apart, until
        // it catches the sale in progress.
        for (int i = 0; i < 50 && !cancelled; i++) { await Task.Delay(20); cancelled = Post("/api/cancel", "txId", "c-1").B("cancelled"); }
        Assert.True(cancelled);
        // The cancelled sale ends as failed.
        Assert.Equal("failed", (await sale).S("status"));
    }
}
