/*
 * Runs sales from a logged-in engine through the fiscal bridge to several register vendors and
 * checks each job's result on the sale. The fake vendors are steered through files under the
 * shared fakes folder: a mode file per vendor, and for inpos a paper file. Each test gets a new
 * bridge folder, a config on a free loopback port, a running bridge, then a new engine with one
 * product and an open cash drawer. Tests poll the job endpoint until a job leaves "pending", then
 * compare it with the stored sale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Belrevex.Core;
using Belrevex.OkcBridge;
using Xunit;

// E20 fiscal register: a logged-in engine sends its sales to the bridge program (Belrevex.OkcBridge, started
// in-process as Program.Main does, in a temp data folder the engine finds through
// BELREVEX_OKC_BRIDGE_DIR) and follows each job to its result on the sale. The bridge is one
// static program, so these run alone, after the parallel classes.
[CollectionDefinition("fiscal", DisableParallelization = true)]
public class FiscalCollection { }

[Collection("fiscal")]
public class FiscalTests : IDisposable
{
    /// <summary>
    /// Static, so every test instance and both fake vendors share one folder per run; dir below is
    /// new for each test.
    /// </summary>
    static readonly string Fakes = Path.Combine(Path.GetTempPath(), "fiscal-fakes-" + Guid.NewGuid().ToString("N"));
    readonly string dir = Path.Combine(Path.GetTempPath(), "fiscal-bridge-" + Guid.NewGuid().ToString("N"));
    readonly EngineHarness e;
    readonly string t, pid;

    /// <summary>
    /// Runs once before the first instance, so the fake folders and the token DLL path under the
    /// test output folder are set before any bridge or engine starts.
    /// </summary>
    static FiscalTests()
    {
        Environment.SetEnvironmentVariable("BELREVEX_FAKE_INPOS", Path.Combine(Fakes, "inpos"));
        Environment.SetEnvironmentVariable("BELREVEX_FAKE_PAYGO", Path.Combine(Fakes, "paygo"));
        Environment.SetEnvironmentVariable("BELREVEX_TOKEN_DLL", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "token", "IntegrationHub.dll"));
        Directory.CreateDirectory(Path.Combine(Fakes, "inpos")); Directory.CreateDirectory(Path.Combine(Fakes, "paygo"));
    }

    public FiscalTests()
    {
        Directory.CreateDirectory(dir);
        // Set before the EngineHarness is built further down.
        Environment.SetEnvironmentVariable("BELREVEX_OKC_BRIDGE_DIR", dir);
        // Port 0 lets the OS pick a free loopback port; the probe is stopped so the bridge can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"vendor\":\"simulator\",\"listenPort\":" + port + "}");
        // LoadConfig reads the config.json written just above, so it has to come after that write
        // and before Start.
        Bridge.LoadConfig(); Bridge.LoadJournal(); Bridge.Start();
        e = new EngineHarness();
        t = e.Login();
        // At 10.00 a unit with 50 in stock, the two-unit sale in Sale costs 20.00, which equals
        // its received amount.
        Ok(e.Api("POST", "/api/product/save", U.O("name", "Su", "barcode", "8690000000011", "salePrice", 10.0, "vat", 20L, "stock", 50.0), t));
        // Only one product is saved, so the first one is the product just created.
        pid = e.App.State.Arr("products").Objs().First().Str("id");
        // The opening cash of 100 is what the close amounts below are based on.
        Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 100.0), t));
    }

    public void Dispose() { e.Dispose(); Bridge.Stop(); try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// The engine's error text becomes the assertion message, and the reply is returned for
    /// chaining.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }
    /// <summary>
    /// Writes the mode for a fake vendor. These tests use approve, ok, nopaper, decline and
    /// noreply-pay.
    /// </summary>
    static void Mode(string fake, string mode) { File.WriteAllText(Path.Combine(Fakes, fake, "mode"), mode); }
    JObj Post(string path, params object[] kv) { return e.Api("POST", path, U.O(kv), t); }

    // A sale of two at 10.00 (20.00 in all) sent to the given register; returns the sale id.
    string Sale(string payment, string device)
    {
        JObj r = Ok(Post("/api/sale", "items", new JArr { U.O("productId", pid, "qty", 2.0) }, "payment", payment, "received", 20.0, "okcDevice", device));
        Assert.Equal("pending", r.Obj("okc").Str("status"));
        return r.Obj("sale").Str("id");
    }

    // Follows /api/okc39/job until the register's answer has reached the sale.
    JObj Job(string id)
    {
        // At most 121 reads, 250 ms apart (about 30 s). The job is returned even if still pending,
        // so the caller's assertion shows its status instead of hanging.
        for (int i = 0; ; i++)
        {
            JObj job = Ok(e.Api("GET", "/api/okc39/job?id=" + id, null, t)).Obj("job");
            if (job.Str("status") != "pending" || i == 120) return job;
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// First throws if no sale has that id.
    /// </summary>
    JObj SaleRecord(string id) { return e.App.State.Arr("sales").Objs().First(s => s.Str("id") == id); }

    void AssertDone(JObj job)
    {
        Assert.True("done" == job.Str("status"), job.Str("message"));
        Assert.NotEqual("", job.Str("fiscalNo"));
        // The register's fiscal number must also be stored on the sale's okc39 object.
        Assert.Equal(job.Str("fiscalNo"), SaleRecord(job.Str("saleId")).Obj("okc39").Str("fiscalNo"));
    }

    [Fact]
    public void SaleGoesThroughTheBridgeToItsSimulatorAndCancelStopsARunningOne()
    {
        // The device is paired with the token provider, then the bridge is set to the simulator
        // vendor and paired.
        Ok(Post("/api/okc39/device/pair", "provider", "token", "name", "Kasa 1"));
        Ok(Post("/api/okc39/bridge/setup", "vendor", "simulator"));
        Assert.Equal("approved", Ok(Post("/api/okc39/bridge/pair")).Str("pairStatus"));
        Assert.Equal("simulator", Ok(e.Api("GET", "/api/okc39/bridge", null, t)).Obj("status").Str("vendor"));

        string first = Sale("Kart", "1");
        JObj job = Job(first);
        AssertDone(job);
        Assert.Equal("**** 4242", job.Str("cardInfo"));
        Assert.Contains(Ok(e.Api("GET", "/api/okc39/list", null, t)).Arr("items").Objs(), x => x.Str("saleId") == first && x.Str("status") == "done");

        string second = Sale("Nakit", "1");
        // Waits up to about 2 s for the bridge to pick up the cash sale, so the cancel hits a job
        // that is running.
        for (int i = 0; i < 100 && !Bridge.Busy; i++) Thread.Sleep(20);
        Assert.True(Bridge.Busy);
        Ok(Post("/api/okc39/cancel", "id", second));
        Assert.Equal("failed", Job(second).Str("status"));
        Assert.True(SaleRecord(second).Bool("cancelled"));
    }

    [Theory]
    [InlineData("inpos")]
    [InlineData("paygo")]
    [InlineData("token")]
    public void EachBridgeAdapterPairsAndSells(string vendor)
    {
        // Both fake modes are set whatever the vendor. The token vendor gets null settings.
        Mode("inpos", "approve"); Mode("paygo", "ok");
        JObj settings = vendor == "inpos" ? U.O("serialNo", "sd0012345678", "pcIp", "127.0.0.1")
            : vendor == "paygo" ? U.O("conn", "lan", "host", "127.0.0.1") : null;
        JObj pair = Ok(Post("/api/okc39/device/pair", "provider", vendor, "settings", settings));
        Assert.True(pair.Arr("devices").Objs().Single().Bool("paired"));
        Assert.Equal(vendor, Ok(e.Api("GET", "/api/okc39/config", null, t)).Obj("config").Str("provider"));
        // the administrator saves the settings as loaded: the main device keeps its pairing data
        Ok(e.Api("POST", "/api/okc39/save", Ok(e.Api("GET", "/api/okc39/config", null, t)).Obj("config"), t));
        // The device's JSON before and after the save must match, so saving the loaded config left
        // its pairing data unchanged.
        Assert.Equal(Json.Write(pair.Arr("devices").Objs().Single()), Json.Write(Ok(e.Api("GET", "/api/okc39/config", null, t)).Obj("config").Arr("devices").Objs().Single()));
        Ok(Post("/api/okc39/test", "device", "1"));
        // D7: the desktop host starts the bridge in the background when the engine asks for it.
        Assert.True(e.Api("GET", "/api/okc39/host", null, null, new Dictionary<string, string> { { "X-Belrevex-Host", "test-host-secret" } }).Bool("bridge"));
        AssertDone(Job(Sale("Kart", "1")));
    }

    [Fact]
    public void HuginPairsSellsAndTakesXAndZReports()
    {
        var hugin = new HuginStub.Device("HG00000042", "DENEME MAGAZA");
        // Start(0) returns the port the stub is listening on, and the pair request uses it.
        int port = hugin.Start(0);
        try
        {
            // Before any Hugin device is paired, a report request fails with an error that
            // mentions "rapor".
            Assert.Contains("rapor", Post("/api/okc39/hugin/report", "type", "X").Str("error"));
            JObj pair = Ok(Post("/api/okc39/hugin/pair", "softwareId", "1234567890", "host", "127.0.0.1", "port", (long)port, "name", "Hugin 1"));
            Assert.Equal("HG00000042", pair.Str("serialNo"));
            Ok(Post("/api/okc39/hugin/status", "device", "1"));
            JObj job = Job(Sale("Kart", "1"));
            AssertDone(job);
            // The first sale gets Z number 0001; after the Z report below, the next sale gets
            // 0002.
            Assert.Equal("0001", job.Str("zNo"));
            Ok(Post("/api/okc39/hugin/report", "type", "X", "device", "1"));
            Ok(Post("/api/okc39/hugin/report", "type", "Z", "device", "1"));
            Assert.Equal("0002", Job(Sale("Nakit", "1")).Str("zNo"));
        }
        finally { hugin.Stop(); }
    }

    [Fact]
    public void PaperOutHoldsCloseAndZUntilResumedAndAbortVoidsTheSale()
    {
        // With mode nopaper and no paper file, the job stops in "paper" instead of finishing.
        Mode("inpos", "nopaper");
        File.Delete(Path.Combine(Fakes, "inpos", "paper"));
        Ok(Post("/api/okc39/device/pair", "provider", "inpos", "settings", U.O("serialNo", "SD0012345678", "pcIp", "127.0.0.1")));
        string id = Sale("Nakit", "1");
        Assert.Equal("paper", Job(id).Str("status"));
        // While a job waits for paper, closing the drawer, taking a Z report and deleting the
        // device are all refused.
        Assert.Contains("bekleyen", Post("/api/cash/close", "closingCash", 120.0).Str("error"));
        Assert.Contains("bekleyen", Post("/api/okc39/hugin/report", "type", "Z").Str("error"));
        Assert.Contains("bekleyen", Post("/api/okc39/device/delete", "device", "1").Str("error"));

        // Putting the paper file back lets resume send the job again as pending, and it then
        // completes.
        File.WriteAllText(Path.Combine(Fakes, "inpos", "paper"), "");
        Assert.Equal("pending", Ok(Post("/api/okc39/resume", "id", id)).Obj("okc").Str("status"));
        AssertDone(Job(id));
        Assert.False(SaleRecord(id).Bool("cancelled"));

        // Paper is removed again so the second sale gets stuck, and this time it is aborted.
        File.Delete(Path.Combine(Fakes, "inpos", "paper"));
        string lost = Sale("Nakit", "1");
        Assert.Equal("paper", Job(lost).Str("status"));
        Assert.Equal("failed", Ok(Post("/api/okc39/abort", "id", lost)).Obj("job").Str("status"));
        Assert.True(SaleRecord(lost).Bool("cancelled"));
        // 120 is the opening 100 plus the one cash sale of 20 that completed; the aborted sale is
        // cancelled.
        Ok(Post("/api/cash/close", "closingCash", 120.0));
    }

    [Fact]
    public void DeclinedCardVoidsTheSaleAndAnUnknownResultWaitsForTheCashier()
    {
        Mode("paygo", "decline");
        Ok(Post("/api/okc39/device/pair", "provider", "paygo", "settings", U.O("conn", "lan", "host", "127.0.0.1")));
        string declined = Sale("Kart", "1");
        Assert.Equal("declined", Job(declined).Str("status"));
        Assert.True(SaleRecord(declined).Bool("cancelled"));

        // In noreply-pay mode the payment gets no answer, so the job ends as "unknown" and blocks
        // closing.
        Mode("paygo", "noreply-pay");
        string unknown = Sale("Kart", "1");
        Assert.Equal("unknown", Job(unknown).Str("status"));
        Assert.Contains("belirsiz", Post("/api/cash/close", "closingCash", 100.0).Str("error"));
        // The cashier settles the unknown result by hand, giving the fiscal number, and the sale
        // stays valid.
        JObj done = Ok(Post("/api/okc39/resolve", "saleId", unknown, "done", true, "fiscalNo", "0077")).Obj("job");
        Assert.Equal("done", done.Str("status"));
        Assert.Equal("0077", done.Str("fiscalNo"));
        Assert.False(SaleRecord(unknown).Bool("cancelled"));
        // Both sales were by card, so the drawer closes at the opening 100.
        Ok(Post("/api/cash/close", "closingCash", 100.0));
    }
}
