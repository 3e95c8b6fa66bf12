/*
 * Integration tests that run in-process engines against a loopback TLS relay on port 48750,
 * covering till pairing, offline sale queueing, bridge licence checks, the local menu server and
 * patron sync. A self-signed certificate is built once and backs the Gateway. The Gateway reads
 * one message per TLS connection and passes it through Bridge into the main engine's Handle with
 * the host secret header. Licence state is injected by reflection into private App fields, so
 * tests that skip GiveLicence exercise the refusing path. The xUnit collection runs these tests
 * one at a time with any other class in that collection, because the gateway port is fixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Belrevex.Core;
using Belrevex.Desktop;
using Belrevex.Engine;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

// E21-E25, D4, D5, D6: extra tills over the TLS gateway, the offline queue, the waiter and mobile
// bridge, the QR menu server and the patron sync.
[Collection("gateway 48750")]
public class NetworkTests
{
    /// <summary>
    /// Flags used for reflection on App's private fields and properties, covering both public and
    /// non-public instance members.
    /// </summary>
    static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Built once per test run and shared. The Gateway authenticates with it, and Pair announces
    /// its fingerprint to the main engine, so both must use this same instance.
    /// </summary>
    internal static readonly X509Certificate2 Cert = MakeCert();
    /// <summary>
    /// A new dictionary on each access, so no call can alter the header set another call sees.
    /// </summary>
    static Dictionary<string, string> HostHeader => new Dictionary<string, string> { { "X-Belrevex-Host", App.HostSecret } };

    // Test double for the licence client (test code only): the engine calls GetStatus by name.
    sealed class ValidLicence
    {
        readonly string json;
        /// <summary>
        /// Serialises the status once; every GetStatus call returns the same JSON with valid set to
        /// true. When modules is left null, the JSON carries a null modules value.
        /// </summary>
        public ValidLicence(string sector, JObj modules) { json = Json.Write(U.O("valid", true, "sector", sector, "customer", "", "message", "", "modules", modules)); }
        public string GetStatus() { return json; }
        public void Refresh() { }
    }

    /// <summary>
    /// Makes an engine licensed for the given sector without any network access, by swapping in a
    /// ValidLicence and copying the stored licence code.
    /// </summary>
    static void GiveLicence(EngineHarness e, string sector, JObj modules = null)
    {
        // Replaces the private licence client; per the class comment, the engine calls GetStatus
        // by name, so any object with that method is accepted.
        typeof(App).GetField("_licClient", Any).SetValue(e.App, new ValidLicence(sector, modules));
        // The stored code is trimmed and upper-cased before being written, so the private field
        // holds the normalised form of state's license code.
        typeof(App).GetField("_licCode", Any).SetValue(e.App, e.App.State.ObjOrNew("license").Str("code").Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Generates a 2048-bit RSA key and a self-signed certificate (issuer equals subject), then
    /// round-trips it through PKCS#12 so the X509Certificate2 carries its private key, which
    /// AuthenticateAsServer needs.
    /// </summary>
    static X509Certificate2 MakeCert()
    {
        var gen = new RsaKeyPairGenerator(); gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair keys = gen.GenerateKeyPair();
        var b = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
        var name = new X509Name("CN=belvator-kasa");
        // The serial comes from the current tick count, so each run gets a different serial.
        b.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks)); b.SetIssuerDN(name); b.SetSubjectDN(name);
        // Backdating NotBefore by a day makes the certificate valid the moment it is created.
        b.SetNotBefore(DateTime.UtcNow.AddDays(-1)); b.SetNotAfter(DateTime.UtcNow.AddYears(1)); b.SetPublicKey(keys.Public);
        var cert = b.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("k", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
        // The password "t" only guards the in-memory PKCS#12 bytes between Save and the
        // X509Certificate2 constructor.
        using (var ms = new MemoryStream()) { store.Save(ms, "t".ToCharArray(), new SecureRandom()); return new X509Certificate2(ms.ToArray(), "t", X509KeyStorageFlags.Exportable); }
    }

    // The host's side of port 48750 as Host.HandleBugleConnection runs it, in front of an engine's
    // full Handle with the host secret header.
    sealed class Gateway : IDisposable
    {
        /// <summary>
        /// Bound to loopback only, on the fixed port that Pair announces to the main engine.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 48750);
        public Gateway(App main)
        {
            listener.Start();
            // The accept loop runs until Dispose stops the listener; AcceptTcpClient then throws
            // and the loop returns.
            Task.Run(delegate
            {
                while (true)
                {
                    TcpClient raw; try { raw = listener.AcceptTcpClient(); } catch { return; }
                    // Each connection carries exactly one request and one reply. A failed
                    // handshake or relay is swallowed, so one bad client does not end the loop.
                    using (raw) using (var tls = new SslStream(raw.GetStream(), false))
                        try
                        {
                            // Server-only TLS 1.2 with no client certificate and no revocation
                            // check. The till checks the server against the fingerprint it was
                            // given.
                            tls.AuthenticateAsServer(Cert, false, SslProtocols.Tls12, false);
                            Wire.WriteMessage(tls, Wire.Relay(Wire.ReadMessage(tls), body => Bridge(main, body)));
                        }
                        catch { }
                }
            });
        }
        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// Wraps a relayed body as a loopback POST to the bridge route with the host secret header, so
    /// it reaches the same Handle path the host would use.
    /// </summary>
    internal static string Bridge(App main, string body)
    {
        var c = new Ctx { Method = "POST", Path = "/api/waiter/bridge", RemoteAddress = "127.0.0.1" };
        c.SetBody(body); c.Headers["X-Belrevex-Host"] = App.HostSecret;
        // Locking on the App instance makes concurrent gateway connections handle their requests
        // one at a time.
        lock (main) main.Handle(c);
        return c.ResponseText;
    }

    static JObj AddProduct(EngineHarness e, string token, string name, double price)
    {
        // The barcode is "869" followed by the tick count modulo 10^10. Ticks ending in 0123456789
        // give "8690123456789", at most 13 characters. Fewer appear when the remainder has leading
        // zeros.
        JObj r = e.Api("POST", "/api/product/save", U.O("name", name, "barcode", "869" + DateTime.UtcNow.Ticks % 10000000000L, "category", "Genel", "unit", "Adet", "salePrice", price, "vat", 20, "stock", 10), token);
        Assert.True(r.Bool("ok"), r.Str("error"));
        return r.Obj("product");
    }

    /// <summary>
    /// A one-unit sale with exact payment. The offline test changes the payment field to show that
    /// the offline path refuses other payment types.
    /// </summary>
    static JObj Sale(string productId) { return U.O("items", new JArr(U.O("productId", productId, "qty", 1)), "payment", "Nakit", "payExact", true); }

    /// <summary>
    /// Announces the gateway to the main engine as ready on 48750, then creates an invite with the
    /// admin session. It returns the invite code and security code joined by "|", which callers
    /// split.
    /// </summary>
    static string Pair(EngineHarness main, EngineHarness till, string session)
    {
        // The host status call carries only the host secret header and no session token.
        main.Api("POST", "/api/waiter/host", U.O("fingerprint", Wire.Fingerprint(Cert), "addresses", new JArr("127.0.0.1"), "listening", true, "error", "", "port", 48750, "phase", "ready"), null, HostHeader);
        JObj invite = main.Api("POST", "/api/kasa37/invite", new JObj(), session);
        Assert.True(invite.Bool("ok"), invite.Str("error"));
        Assert.True(main.Api("GET", "/api/waiter/host", null, null, HostHeader).Bool("enabled"));
        return invite.Str("code") + "|" + invite.Str("security");
    }

    /// <summary>
    /// Full pairing life cycle. A wrong security code is refused, the right one pairs, and the
    /// till's login and sale land on the main engine. After a rename, a revoke makes the till's
    /// next request fail as unpaired.
    /// </summary>
    [Fact]
    public void ExtraTillPairsOverTlsSellsThroughTheMainAndIsRevoked()
    {
        using (var main = new EngineHarness())
        using (var till = new EngineHarness())
        using (new Gateway(main.App))
        {
            GiveLicence(main, "market");
            string admin = main.Login();
            JObj product = AddProduct(main, admin, "Çay", 12.5);
            string[] inv = Pair(main, till, admin).Split('|');
            // Twelve zeros never match the issued security code, so the error path is checked
            // before the real pairing.
            JObj wrong = till.Full("POST", "/api/kasa37/pair", U.O("server", "127.0.0.1", "code", inv[0], "security", "000000000000"));
            Assert.Contains("güvenlik kodu", wrong.Str("error"));
            JObj paired = till.Full("POST", "/api/kasa37/pair", U.O("server", "127.0.0.1", "code", inv[0], "security", inv[1], "name", "Kasa 2"));
            Assert.True(paired.Bool("ok"), paired.Str("error"));
            Assert.True(till.Full("GET", "/api/kasa37/client").Bool("client"));
            // The till's login and sale are the main's: its refusing licence never runs.
            JObj login = till.Full("POST", "/api/auth/login", U.O("username", "admin", "password", "1"));
            Assert.True(login.Bool("ok"), login.Str("error"));
            JObj sale = till.Full("POST", "/api/sale", Sale(product.Str("id")), login.Str("token"));
            Assert.True(sale.Bool("ok"), sale.Str("error"));
            // The sale is asserted on the main engine's state, which shows the till forwarded it
            // rather than storing it locally.
            Assert.Contains(main.App.State.Arr("sales").Objs(), s => s.Num("total") == 12.5);
            // rename and revoke on the main; the till is then told it is unpaired.
            string id = main.Api("GET", "/api/kasa37/state", null, admin).Arr("devices").Objs().Single().Str("id");
            Assert.True(main.Api("POST", "/api/kasa37/rename", U.O("id", id, "name", "Kapı kasası"), admin).Bool("ok"));
            Assert.Equal("Kapı kasası", main.Api("GET", "/api/kasa37/state", null, admin).Arr("devices").Objs().Single().Str("name"));
            Assert.True(main.Api("POST", "/api/kasa37/revoke", U.O("id", id), admin).Bool("ok"));
            // After revocation, any authenticated till call returns status 401 with unpaired set.
            JObj gone = till.Full("GET", "/api/state", null, login.Str("token"));
            Assert.Equal(401L, gone.Int("_status"));
            Assert.True(gone.Bool("unpaired"));
            // Unpairing asks for a restart, and the till then reports itself as no longer a
            // client.
            Assert.True(till.Full("POST", "/api/kasa37/unpair").Bool("restart"));
            Assert.False(till.Full("GET", "/api/kasa37/client").Bool("client"));
        }
    }

    /// <summary>
    /// The first gateway is disposed before the sale, so the main engine cannot be reached. The
    /// sale is queued on the till, and a second gateway on the same port and certificate lets the
    /// queue drain.
    /// </summary>
    [Fact]
    public void WithTheMainDownASaleIsQueuedAndSentWhenItIsBack()
    {
        using (var main = new EngineHarness())
        using (var till = new EngineHarness())
        {
            GiveLicence(main, "market");
            string admin = main.Login(), token;
            JObj product = AddProduct(main, admin, "Simit", 7);
            using (new Gateway(main.App))
            {
                string[] inv = Pair(main, till, admin).Split('|');
                Assert.True(till.Full("POST", "/api/kasa37/pair", U.O("server", "127.0.0.1", "code", inv[0], "security", inv[1])).Bool("ok"));
                token = till.Full("POST", "/api/auth/login", U.O("username", "admin", "password", "1")).Str("token");
                Assert.True(till.Full("GET", "/api/state", null, token).Bool("ok"));
            }
            // With the main engine down, the sale still returns its total (7) but is flagged
            // offline instead of failing.
            JObj offline = till.Full("POST", "/api/sale", Sale(product.Str("id")), token);
            Assert.True(offline.Bool("offline"), offline.Str("error"));
            Assert.Equal(7.0, offline.Obj("sale").Num("total"));
            JObj card = Sale(product.Str("id")); card.Set("payment", "Veresiye");
            Assert.Contains("yalnız nakit", till.Full("POST", "/api/sale", card, token).Str("error"));
            Assert.True(till.Full("GET", "/api/state", null, token).Bool("kasaOffline"));
            Assert.Single(till.Full("GET", "/api/kasa37/offline").Arr("pending"));
            // Nothing reaches the main engine while offline; the one queued sale stays pending on
            // the till.
            Assert.Empty(main.App.State.Arr("sales"));
            using (new Gateway(main.App))
            {
                // OnIdle drives the retry. After it, the pending list is empty, one item is
                // recorded as sent, and the main engine holds exactly one sale of 7.
                till.App.OnIdle();
                JObj queue = till.Full("GET", "/api/kasa37/offline");
                Assert.Empty(queue.Arr("pending"));
                Assert.Single(queue.Arr("sent"));
                Assert.Single(main.App.State.Arr("sales").Objs(), s => s.Num("total") == 7);
            }
        }
    }

    /// <summary>
    /// Each bridge message kind answers with its own refusal: first with no licence, then with a
    /// sector licence whose modules are absent. The manage views stay readable throughout.
    /// </summary>
    [Fact]
    public void BridgeRefusesWaiterMobileAndTillWithoutTheirLicences()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            // The refusing licence stand-in: each kind of bridge message answers its message.
            Assert.True(e.Api("POST", "/api/waiter/bridge", U.O("op", "login"), null, HostHeader).Bool("licenseRequired"));
            Assert.False(e.Api("POST", "/api/waiter/bridge", U.O("app", "fiyatgor", "op", "hello"), null, HostHeader).Bool("ok"));
            Assert.Contains("lisansı geçerli değil", e.Api("POST", "/api/waiter/bridge", U.O("kasa", "pair", "code", "12345678"), null, HostHeader).Str("error"));
            // Sent without the host secret header, so the refusal comes from the host-authority
            // check, not the licence.
            Assert.Contains("Yerel uygulama yetkisi", e.Api("POST", "/api/waiter/bridge", U.O("op", "login")).Str("error"));
            // With a valid branch licence but no modules, the module checks answer.
            GiveLicence(e, "restaurant");
            Assert.Contains("Garson lisansı", e.Api("POST", "/api/waiter/bridge", U.O("op", "login"), null, HostHeader).Str("error"));
            Assert.True(e.Api("POST", "/api/waiter/bridge", U.O("app", "fiyatgor", "op", "hello"), null, HostHeader).Bool("ok"));
            Assert.Contains("Lisans yok", e.Api("POST", "/api/waiter/bridge", U.O("app", "fiyatgor", "op", "login"), null, HostHeader).Str("error"));
            Assert.Contains("Patron lisansı", e.Api("POST", "/api/waiter/bridge", U.O("app", "patron", "op", "setup"), null, HostHeader).Str("error"));
            // Enabling features through admin routes hits the same module checks as the bridge,
            // while the manage GET routes still return ok.
            string admin = e.Login();
            Assert.Contains("Garson lisansı", e.Api("POST", "/api/waiter/enable", U.O("enabled", true), admin).Str("error"));
            Assert.Contains("Patron lisansı", e.Api("POST", "/api/patron/code", U.O("name", "Şube"), admin).Str("error"));
            Assert.Contains("Lisans kodu geçersiz", e.Api("POST", "/api/mobile/appcode", U.O("code", "KAPP1.x"), admin).Str("error"));
            Assert.True(e.Api("GET", "/api/waiter/manage", null, admin).Bool("ok"));
            Assert.True(e.Api("GET", "/api/mobile/manage", null, admin).Bool("ok"));
        }
    }

    /// <summary>
    /// Checks that the engine reports the menu to the host only once enabled, that LocalMenu serves
    /// that menu and the page from the web folder, and that host status written back appears in the
    /// admin settings.
    /// </summary>
    [Fact]
    public void LocalMenuServesThePageAndTheMenuFromTheHost()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            File.WriteAllText(Path.Combine(e.Root, "app", "web", "menu.html"), "<title>Menü</title>");
            GiveLicence(e, "restaurant");
            string admin = e.Login();
            Assert.True(e.Api("POST", "/api/product/save", U.O("name", "Mercimek", "salePrice", 90, "vat", 10, "stock", 5, "unit", "Adet"), admin).Bool("ok"));
            // Before enable, the host query reports the menu disabled even with a valid licence.
            Assert.False(e.Api("GET", "/api/qr-menu/host", null, null, HostHeader).Bool("enabled"));
            Assert.True(e.Api("POST", "/api/qr-menu/enable", U.O("enabled", true), admin).Bool("ok"));
            // The host asks the engine and, once enabled, serves its menu as PollMenu does.
            JObj host = e.Api("GET", "/api/qr-menu/host", null, null, HostHeader);
            Assert.True(host.Bool("enabled"), host.Str("error"));
            // Binding port 0 and stopping the listener picks a free ephemeral port, which
            // LocalMenu then binds.
            int port; var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (var menu = new LocalMenu(Path.Combine(e.Root, "app", "web"), port))
            using (var http = new HttpClient())
            {
                // The menu is pushed in the same ok/menu shape the host receives, which LocalMenu
                // serves from /api/menu.
                menu.Update(Json.Write(U.O("ok", true, "menu", host["menu"])));
                JObj got = Json.ParseObj(http.GetStringAsync("http://127.0.0.1:" + port + "/api/menu").Result);
                Assert.Equal("Mercimek", got.Obj("menu").Arr("products").Objs().Single().Str("name"));
                Assert.Contains("Menü", http.GetStringAsync("http://127.0.0.1:" + port + "/").Result);
                // System.Uri collapses the dot segment, so the request path is /Data/belvator.db.
                // Either way, a file outside the web folder must answer 404.
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("http://127.0.0.1:" + port + "/../Data/belvator.db").Result.StatusCode);
            }
            // The host reports its listening state back. The settings show listening as true and
            // expose the single address as address.
            Assert.True(e.Api("POST", "/api/qr-menu/host", U.O("addresses", new JArr("192.168.1.5"), "listening", true, "error", "", "port", 48751), null, HostHeader).Bool("ok"));
            JObj settings = e.Api("GET", "/api/qr-menu/manage", null, admin).Obj("settings");
            Assert.True(settings.Bool("listening"));
            Assert.Equal("192.168.1.5", settings.Str("address"));
        }
    }

    /// <summary>
    /// A PatronSync wired to the engine through the host header reports disabled with no stored
    /// link. After a link file is written and the sync ticks again, it still reports disabled but
    /// with a non-empty error, since no licence is given here.
    /// </summary>
    [Fact]
    public void PatronSyncReportsTheLinkStateToTheEngine()
    {
        using (var e = new EngineHarness())
        {
            // The sync's callback uses GET when the body is null and POST otherwise, prefixes "/"
            // to the path, and returns the engine's reply as JSON text.
            Func<string, string, string> local = (path, body) =>
                Json.Write(e.Api(body == null ? "GET" : "POST", "/" + path, body, null, HostHeader));
            var sync = new PatronSync(local);
            // The first tick runs with no patron.json, so the reported status stays disabled.
            sync.Tick();
            string admin = e.Login();
            Assert.False(e.Api("GET", "/api/patron/settings", null, admin).Obj("status").Bool("enabled"));
            // A stored link meets the refusing licence: the licence message is reported.
            File.WriteAllText(Path.Combine((string)typeof(App).GetProperty("SysDir", Any).GetValue(e.App), "patron.json"), Json.Write(U.O("connectionId", "c1", "branchId", "b1", "token", "t", "permissions", U.O("products", true))));
            sync.Tick();
            JObj status = e.Api("GET", "/api/patron/settings", null, admin).Obj("status");
            Assert.False(status.Bool("enabled"));
            Assert.NotEqual("", status.Str("error"));
        }
    }
}
