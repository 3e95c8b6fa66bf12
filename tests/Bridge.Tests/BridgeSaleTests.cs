/*
 * Runs the bridge with the simulator vendor in a fresh temp folder on a free loopback port. It
 * checks that posting the same sale twice approves both times, with the second answer coming from
 * the journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belrevex.OkcBridge;
using Xunit;

// Starts the bridge the way Program.Main does, in a temp data folder, and talks to its own listener.
[Collection("bridge")]
public class BridgeSaleTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, so every test starts with an empty journal.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));

    public BridgeSaleTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("BELREVEX_OKC_BRIDGE_DIR", dir);
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"vendor\":\"simulator\",\"listenPort\":" + port + "}");
        Bridge.LoadConfig(); Bridge.LoadJournal(); Bridge.Start();
    }

    public void Dispose() { Bridge.Stop(); try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Unlike the other test class, there is no status handling here: GetResponse throws on any
    /// error status, and that fails the test.
    /// </summary>
    Dictionary<string, object> Post(string path, string body)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Bridge.Config.ListenPort + path);
        r.Method = "POST"; r.Proxy = null; r.Timeout = 20000; r.ContentType = "application/json";
        r.Headers["X-Belrevex-Bridge"] = Bridge.Config.Token;
        byte[] b = Encoding.UTF8.GetBytes(body); r.ContentLength = b.Length;
        using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        using (var resp = r.GetResponse()) using (var rd = new StreamReader(resp.GetResponseStream()))
            return MiniJson.Obj(rd.ReadToEnd());
    }

    [Fact]
    public void SimulatorSaleIsApprovedAndRepeatAnswersFromJournal()
    {
        // One item of 12.50, paid fully in cash.
        string sale = "{\"txId\":\"t-1\",\"total\":12.5,\"cash\":12.5,\"items\":[{\"name\":\"Ekmek\",\"qty\":1,\"unitPrice\":12.5,\"total\":12.5,\"vat\":1}]}";
        var first = Post("/api/sale", sale);
        Assert.Equal("approved", first.S("status"));
        Assert.False(string.IsNullOrEmpty(first.S("fiscalNo")));
        var again = Post("/api/sale", sale);
        Assert.Equal("approved", again.S("status"));
        // The same fiscal number and the "önceki sonuç" message mark the reply as coming from the
        // journal.
        Assert.Equal(first.S("fiscalNo"), again.S("fiscalNo"));
        Assert.Contains("önceki sonuç", again.S("message"));
    }
}
