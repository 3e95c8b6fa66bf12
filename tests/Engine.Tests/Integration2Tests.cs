/*
 * Integration tests that drive a logged-in engine through its HTTP API while static transport
 * hooks on App answer every outbound call to a marketplace, messaging, delivery or licence
 * service. Each test installs a delegate that routes on platform, method and URL path, records
 * what the engine sends, and returns canned bodies, optionally prefixed with a status and a bar.
 * The engine's replies and its stored state are then asserted. The hooks are static and shared
 * with other test classes, so every test clears them in a finally block, and the class joins a
 * non-parallel collection. The last test serves a signed manifest from a local TCP listener rather
 * than through a hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Belrevex.Core;
using Belrevex.Engine;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

// E29 Hepsiburada and n11 through the engine's market transport hook, and the services that live
// on the licence centre (invoice-link publishing, QR web sync, barcode pool manifest), which stay
// refused. Same static hooks as IntegrationTests, so the same non-parallel collection.
[Collection("integration hooks")]
public class Integration2Tests
{
    /// <summary>
    /// Fails the test with the response's own error text when "ok" is false, then returns the same
    /// response so calls can be chained.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }
    /// <summary>
    /// Every accounting-module operation is a POST to /api/acc/ plus the operation name, sent with
    /// the login token; a missing body becomes an empty object.
    /// </summary>
    static JObj Acc(EngineHarness e, string t, string op, JObj body = null) { return e.Api("POST", "/api/acc/" + op, body ?? new JObj(), t); }
    /// <summary>
    /// Stores an integration's settings under its key and asserts that the save succeeded.
    /// </summary>
    static void Conf(EngineHarness e, string t, string key, JObj values) { Ok(Acc(e, t, "integrations/save", U.O("key", key, "values", values))); }
    /// <summary>
    /// Every product gets VAT 20 and stock 10, so the push tests below can expect the same stock
    /// and rate for each one.
    /// </summary>
    static void Product(EngineHarness e, string t, string name, double price, string barcode)
    {
        Ok(e.Api("POST", "/api/product/save", U.O("name", name, "salePrice", price, "vat", 20L, "stock", 10.0, "barcode", barcode), t));
    }
    /// <summary>
    /// Asserts success and returns result.message, the text the push and check operations report.
    /// </summary>
    static string Msg(JObj r) { return Ok(r).Obj("result").Str("message"); }

    // ---------------------------------------------------------------- E29 Hepsiburada
    [Fact]
    public void HepsiburadaPushHonoursListingLocksAndOrderLinesAreGroupedAndImported()
    {
        // Each entry is the last path segment of an upload, a space, then the uploaded body; later
        // asserts split on that first space.
        var uploads = new List<string>();
        // Every outbound Hepsiburada call reaches this delegate. Routes match on method and path,
        // and anything unmatched gets a 404 carried as "404|" before the body.
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            Assert.Equal("hepsiburada", platform);
            string path = new Uri(url).AbsolutePath;
            // Two of the three local barcodes are listed. The first listing has
            // priceIncreaseDisabled set and a price of 100, below the local 120, so raising it is
            // blocked. The third product is absent, which gives the "not listed" count in the push
            // message.
            if (method == "GET" && path == "/listings/merchantid/M1")
                return Json.Write(U.O("totalCount", 2L, "listings", new JArr(
                    U.O("merchantSku", "86900001", "hepsiburadaSku", "HBV1", "price", 100.0, "availableStock", 3L, "priceIncreaseDisabled", true),
                    U.O("merchantSku", "86900002", "hepsiburadaSku", "HBV2", "price", 50.0, "availableStock", 1L))));
            // Upload ids are numbered by arrival, so the first upload (prices) gets u1 and the
            // second (stocks) gets u2; the status routes below depend on that order.
            if (method == "POST" && path.EndsWith("-uploads")) { uploads.Add(path.Substring(path.LastIndexOf('/') + 1) + " " + body); return "{\"id\":\"u" + uploads.Count + "\"}"; }
            // u1 reports Done, while u2 reports Failed with one error for barcode 86900002; the
            // check message must list only the failed one.
            if (path.EndsWith("/price-uploads/id/u1")) return "{\"status\":\"Done\"}";
            if (path.EndsWith("/stock-uploads/id/u2")) return "{\"status\":\"Failed\",\"errors\":[{\"merchantSku\":\"86900002\",\"errors\":[\"Stok geçersiz\"]}]}";
            // Only the first page (offset=0) carries orders. The two rows share an order number,
            // so they must merge into one order. The second row names the marketplace SKU HBV2
            // instead of a merchant SKU and gives a unit price in place of a total.
            if (method == "GET" && path == "/orders/merchantid/M1" && url.Contains("offset=0"))
                return Json.Write(U.O("items", new JArr(
                    U.O("orderNumber", "HB-1", "packageNumber", "PK1", "orderDate", "2025-12-05T21:30:00Z", "customerName", "Ece Su", "merchantSku", "86900001", "productName", "Çay", "quantity", 2L,
                        "totalPrice", U.O("amount", 240.0), "shippingAddress", U.O("address", "Alsancak", "town", "Konak", "city", "İzmir")),
                    U.O("orderNumber", "HB-1", "sku", "HBV2", "productName", "Su", "quantity", 3L, "unitPrice", U.O("amount", 40.0)))));
            // A status and a bar ahead of the body stand for a non-200 reply; the engine's error
            // text is expected to show that status.
            return "404|{\"message\":\"no route\"}";
        };
        // The hook is static, so the finally must reset it even when an assert fails, or later
        // tests in the collection would see this delegate.
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login();
                Product(e, t, "Çay", 120, "86900001"); Product(e, t, "Su", 40, "86900002"); Product(e, t, "Kola", 30, "86900003");
                Conf(e, t, "hepsiburada", U.O("merchantId", "M1", "secretKey", "s"));
                // Counts traced: the 2 listed products are sent, the 1 unlisted one is skipped,
                // and the locked listing accounts for the 1 campaign restriction.
                string m = Msg(Acc(e, t, "hepsiburada/push"));
                Assert.Contains("2 ürünün stok ve fiyatı", m); Assert.Contains("1 ürün Hepsiburada'da listelenmediği", m); Assert.Contains("1 üründe kampanya kısıtı", m);
                // Çay's price would rise past a locked listing: only Su's price goes, both stocks go
                JObj price = Json.Parse(uploads[0].Substring(uploads[0].IndexOf(' '))) is JArr pa ? pa.Objs().Single() : null;
                // The price upload comes first and holds only 86900002 at its local price of 40;
                // the stock upload follows with both listed barcodes.
                Assert.StartsWith("price-uploads", uploads[0]); Assert.Equal("86900002", price.Str("merchantSku")); Assert.Equal(40.0, price.Num("price"));
                // The stock body is the text after the first space, parsed as an array; its two
                // entries are both listed products.
                Assert.StartsWith("stock-uploads", uploads[1]); Assert.Equal(2, ((JArr)Json.Parse(uploads[1].Substring(uploads[1].IndexOf(' ')))).Count);
                // The check reads u1 (done) and u2 (failed) and names each failed SKU with its
                // messages.
                Assert.Equal("1 gönderim tamamlandı. Hatalı ürünler: 86900002: Stok geçersiz", Msg(Acc(e, t, "hepsiburada/check")));

                JObj o = Ok(Acc(e, t, "hepsiburada/orders")).Obj("result").Arr("orders").Objs().Single();
                // The UTC order time 21:30 shows three hours later, at 00:30 on the next day. The
                // total is 240 from the first row plus 3 × 40 from the second, which is 360. The
                // district comes from the address's town field.
                Assert.Equal("2025-12-06 00:30", o.Str("date")); Assert.Equal(360.0, o.Num("total")); Assert.Equal("Konak", o.Str("district"));
                // The second row's HBV2 is mapped back through the listings to the merchant
                // barcode 86900002.
                Assert.Equal("86900002", o.Arr("lines").Objs().Last().Str("barcode"));
                // Import takes the order number and yields an invoice tagged with the marketplace
                // as its source and carrying the merged 360 total.
                JObj inv = Ok(Acc(e, t, "hepsiburada/import", U.O("id", "HB-1"))).Obj("result").Obj("invoice");
                Assert.Equal("hepsiburada", inv.Str("source")); Assert.Equal(360.0, inv.Num("total"));
                // fetched again, the order keeps its link to the invoice made from it
                Assert.Equal(inv.Str("id"), Ok(Acc(e, t, "hepsiburada/orders")).Obj("result").Arr("orders").Objs().Single().Str("invoiceId"));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    // ---------------------------------------------------------------- E29 n11
    [Fact]
    public void N11PushMatchesBarcodeOrStockCodeARejectedBatchIsNamedAndOrdersImport()
    {
        // reject flips the price-stock task response between refusal and acceptance, and sent
        // holds the payload of the latest update request.
        bool reject = true; JObj sent = null;
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            Assert.Equal("n11", platform);
            string path = new Uri(url).AbsolutePath;
            // One remote product has stock code CAY-1 plus the local barcode, and the other has
            // only a stock code that equals the local barcode 86900002. Both must match: the first
            // by barcode, the second by stock code.
            if (path == "/ms/product-query")
                return Json.Write(U.O("totalPages", 1L, "totalElements", 2L, "content", new JArr(U.O("stockCode", "CAY-1", "barcode", "86900001"), U.O("stockCode", "86900002"))));
            if (path == "/ms/product/tasks/price-stock-update")
            {
                sent = Json.ParseObj(body).Obj("payload");
                // The refusal's reasons are expected joined with a space in the error, giving
                // "Fiyat sınır dışında". Acceptance returns task id 77, which the check route
                // below answers.
                return reject ? "{\"status\":\"REJECT\",\"reasons\":[\"Fiyat\",\"sınır dışında\"]}" : "{\"id\":77,\"status\":\"IN_QUEUE\"}";
            }
            // Only task 77 has details: CAY-1 succeeded and 86900002 failed with two reasons,
            // which the check message joins the same way.
            if (path == "/ms/product/task-details/page-query" && Json.ParseObj(body).Int("taskId") == 77)
                return "{\"status\":\"PROCESSED\",\"skus\":{\"content\":[{\"itemCode\":\"CAY-1\",\"status\":\"SUCCESS\"},{\"itemCode\":\"86900002\",\"status\":\"FAIL\",\"reasons\":[\"Stok\",\"kilitli\"]}]}}";
            // Only the Created status query returns a package. The delivery type is Pickup, and
            // the billing address differs from the shipping address; the test expects customer and
            // city to come from billing.
            if (path == "/rest/delivery/v1/shipmentPackages")
                return url.Contains("status=Created") ? Json.Write(U.O("totalPages", 1L, "content", new JArr(U.O("id", 7001L, "orderNumber", "N11-1", "shipmentPackageStatus", "Created",
                    "totalAmount", 240.0, "deliveryAddressType", "Pickup", "shippingAddress", U.O("city", "İzmir"), "billingAddress", U.O("fullName", "Cem Ay", "address", "Atatürk Cd.", "district", "Çankaya", "city", "Ankara"),
                    "lines", new JArr(U.O("stockCode", "CAY-1", "barcode", "86900001", "productName", "Çay", "quantity", 2L, "sellerInvoiceAmount", 240.0)))))) : "{\"content\":[]}";
            return "404|{\"message\":\"no route\"}";
        };
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login();
                Product(e, t, "Çay", 120, "86900001"); Product(e, t, "Su", 40, "86900002");
                Conf(e, t, "n11", U.O("apiKey", "k", "apiSecret", "s"));
                // The payload is still sent on refusal, which is why the next line can inspect it.
                Assert.Contains("n11 güncellemeyi kabul etmedi: Fiyat sınır dışında", Acc(e, t, "n11/push").Str("error"));
                // Each SKU goes out under the remote stock code it was matched to, not under the
                // local barcode.
                Assert.Equal(new[] { "CAY-1", "86900002" }, sent.Arr("skus").Objs().Select(x => x.Str("stockCode")).ToArray());
                reject = false;
                Assert.Contains("2 ürünün stok ve fiyatı n11'e gönderildi", Msg(Acc(e, t, "n11/push")));
                Assert.Equal("1 ürün güncellendi, 1 ürün güncellenemedi: 86900002: Stok kilitli", Msg(Acc(e, t, "n11/check")));

                JObj o = Ok(Acc(e, t, "n11/orders")).Obj("result").Arr("orders").Objs().Single();
                Assert.Equal("Cem Ay", o.Str("customer")); Assert.Equal("Ankara", o.Str("city"));
                // The line's unit price is the seller invoice amount divided by quantity: 240 / 2
                // = 120.
                Assert.Equal(120.0, o.Arr("lines").Objs().Single().Num("unitPrice"));
                // n11 orders are imported by package id (7001), not by order number.
                Assert.Equal(240.0, Ok(Acc(e, t, "n11/import", U.O("id", "7001"))).Obj("result").Obj("invoice").Num("total"));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    // ---------------------------------------------------------------- E34 WhatsApp and İYS
    [Fact]
    public void WhatsAppTemplateCarriesNameAndTextAndIysKeepsEachCustomersVerdict()
    {
        // sent collects every outbound body in order. In the İYS reply, the error item keyed "2"
        // belongs to the second record, which the test later finds on the second customer.
        var sent = new List<JObj>(); string iys = "{\"code\":\"0\",\"uid\":\"U1\",\"erroritem\":{\"2\":{\"message\":\"Alıcı hatalı\"}}}";
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            sent.Add(Json.ParseObj(body));
            // Only the messages endpoint for the configured phone id 1234567 succeeds, so a wrong
            // phone id in the URL would fall through to 404.
            if (platform == "whatsapp" && url == "https://graph.facebook.com/v21.0/1234567/messages") return "{\"messages\":[{\"id\":\"wamid.1\"}]}";
            if (platform == "netgsm" && url == "https://api.netgsm.com.tr/iys/add") return iys;
            return "404|{}";
        };
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login();
                Ok(e.Api("POST", "/api/f26/wa/save", U.O("enabled", true, "phoneId", "1234567", "token", "tok", "templateName", "kampanya", "params", "name_text"), t));
                // The local number "0532 123 45 67" must reach the API as 905321234567, with
                // spaces and the leading zero removed and 90 added in front.
                Assert.Equal("1 WhatsApp mesajı gönderildi", Ok(e.Api("POST", "/api/f26/wa/test", U.O("phone", "0532 123 45 67"), t)).Obj("result").Str("result"));
                Assert.Equal("905321234567", sent[0].Str("to"));
                JObj tpl = sent[0].Obj("template");
                Assert.Equal("kampanya", tpl.Str("name"));
                // The "name_text" parameter setting yields two body parameters in that order: the
                // test recipient's name, then the message text.
                Assert.Equal(new[] { "Test", "BelvaTor test mesajı · BELREVEX MARKET" }, tpl.Arr("components").Objs().Single().Arr("parameters").Objs().Select(x => x.Str("text")).ToArray());

                Ok(e.Api("POST", "/api/f26/sms/save", U.O("user", "850111", "password", "gizli", "header", "DUKKAN", "iysBrandCode", "123456"), t));
                foreach (string ph in new[] { "05321234567", "05327654321" }) Ok(e.Api("POST", "/api/customer/save", U.O("name", "Müşteri " + ph, "phone", ph), t));
                // The customer list is copied with ToList before the loop because each consent
                // call changes state.
                foreach (JObj c in e.App.State.Arr("customers").Objs().ToList()) Ok(e.Api("POST", "/api/f26/customer/consent", U.O("id", c.Str("id"), "consent", true), t));
                // One record is accepted and the other, matched to the error item, is counted as
                // refused.
                Assert.Contains("1 kayıt İYS’ye gönderildi, 1 kayıt Netgsm tarafından reddedildi", Msg(e.Api("POST", "/api/f26/iys/sync", new JObj(), t)));
                // The İYS request is the last body sent; it carries the brand code in its header
                // and recipients in +90 form.
                JObj sentIys = sent.Last();
                Assert.Equal("123456", sentIys.Obj("header").Str("brandCode"));
                Assert.Equal("+905321234567", sentIys.Obj("body").Arr("data").Objs().First().Str("recipient"));
                JObj[] cs = e.App.State.Arr("customers").Objs().ToArray();
                // The successful customer stores the returned uid, and the refused one stores the
                // error message.
                Assert.Equal("U1", cs[0].Obj("iys").Str("uid")); Assert.Equal("Alıcı hatalı", cs[1].Obj("iys").Str("error"));
                // A response code of "60" must turn into the brand-code error rather than a
                // per-record result.
                iys = "{\"code\":\"60\"}";
                Assert.Equal("İYS marka kodu hatalı.", e.Api("POST", "/api/f26/iys/sync", new JObj(), t).Str("error"));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    // ---------------------------------------------------------------- E33 Getir
    [Fact]
    public void GetirOrderIsVerifiedAndAnExpiredTokenLogsInOnceMore()
    {
        // calls logs "METHOD path", logins counts successful logins, and live holds the token
        // issued last.
        var calls = new List<string>(); int logins = 0; string live = "";
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            string path = new Uri(url).AbsolutePath;
            calls.Add(method + " " + path);
            if (path == "/auth/login")
                return Json.ParseObj(body).Str("restaurantSecretKey") == "rs" ? "{\"token\":\"" + (live = "T" + ++logins) + "\"}" : "401|{\"message\":\"hatalı\"}";
            if (path == "/food-orders/periodic/unapproved")
                return Json.Write(new JArr(U.O("id", "G1", "confirmationId", "GTR-1", "totalPrice", 180.0, "paymentMethodText", U.O("tr", "Kapıda nakit"), "client", U.O("name", "Ada Kaya", "deliveryAddress", U.O("address", "Moda Cd. 7", "city", "İstanbul")),
                    "products", new JArr(U.O("product", "gp1", "name", U.O("tr", "Köfte"), "count", 2L, "totalPriceWithOption", 180.0)))));
            // the platform drops the first token before the order is verified
            if (path == "/food-orders/G1/verify") return live == "T1" ? "401|{\"message\":\"Token geçersiz\"}" : "{}";
            return "404|{}";
        };
        try
        {
            using (var e = new EngineHarness("restaurant"))
            {
                string t = e.Login();
                Conf(e, t, "getir", U.O("appSecret", "as", "restaurantSecret", "rs"));
                // force makes the poll fetch now; the single unapproved order must map its payment
                // text to "cash".
                JObj o = Ok(e.Api("POST", "/api/online99/poll", U.O("force", true), t)).Arr("orders").Objs().Single();
                Assert.Equal(180.0, o.Num("total")); Assert.Equal("cash", o.Str("payment"));
                // live is pinned to T1 so the first verify is refused. The accept must then log in
                // once more (T2) and repeat the verify, giving exactly two verify calls and two
                // logins.
                live = "T1";
                Assert.Contains("Sipariş kabul edildi", Ok(e.Api("POST", "/api/online99/accept", U.O("id", o.Str("id")), t)).Str("message"));
                Assert.Equal(2, calls.Count(c => c == "POST /food-orders/G1/verify")); Assert.Equal(2, logins);
                // The accepted order is stored under the restaurant's orders with item totals
                // summing to the platform's 180.
                Assert.Equal(180.0, e.App.State.Obj("restaurant").Arr("orders").Objs().Single().Arr("items").Objs().Sum(i => i.Num("total")));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    // ---------------------------------------------------------------- licence centre: refused
    [Fact]
    public void MarketplaceInvoiceLinkAndQrWebSyncStayRefusedByTheLicenceCentre()
    {
        // Each entry is "platform METHOD path", so later asserts can check which services were
        // called.
        var calls = new List<string>();
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            calls.Add(platform + " " + method + " " + new Uri(url).AbsolutePath);
            // Every licence-centre call is refused with 403 and an error message.
            if (platform == "belrevex") return "403|{\"ok\":false,\"error\":\"Lisans doğrulanamadı.\"}";
            // The e-invoice provider echoes the invoice UUID it was sent together with an invoice
            // number, and any non-POST returns the PDF text.
            if (platform == "nilvera" && method == "POST")
                return Json.Write(U.O("UUID", Json.ParseObj(body).Obj("ArchiveInvoice").Obj("InvoiceInfo").Str("UUID"), "InvoiceNumber", "BLV2026000000001"));
            if (platform == "nilvera") return "%PDF-1.4 fatura";
            if (platform == "hepsiburada" && url.Contains("/orders/merchantid/M1?offset=0"))
                return Json.Write(U.O("items", new JArr(U.O("orderNumber", "HB-1", "packageNumber", "PK1", "customerName", "Ece Su", "merchantSku", "86900001", "quantity", 1L, "totalPrice", U.O("amount", 120.0),
                    "shippingAddress", U.O("address", "Alsancak", "town", "Konak", "city", "İzmir")))));
            // Other Hepsiburada calls get empty lists; other platforms get 404.
            return platform == "hepsiburada" ? "{\"items\":[],\"listings\":[]}" : "404|{}";
        };
        // The QR web sync transport always answers with a licence error.
        App.TestQrWebTransport = (url, key, payload) => "{\"ok\":false,\"error\":\"Lisans doğrulanamadı.\"}";
        try
        {
            using (var e = new EngineHarness("restaurant"))
            {
                string t = e.Login();
                Product(e, t, "Çay", 120, "86900001");
                Conf(e, t, "efatura", U.O("provider", "Nilvera", "apiKey", "nv", "test", true));
                Conf(e, t, "hepsiburada", U.O("merchantId", "M1", "secretKey", "s"));
                Ok(Acc(e, t, "hepsiburada/orders"));
                // The invoice is issued, but its link upload goes through the licence centre, so
                // the operation fails with the 403 named in the message.
                Assert.Contains("Belrevex Lisans Merkezi isteği reddetti (403)", Acc(e, t, "hepsiburada/invoice", U.O("id", "HB-1")).Str("error"));
                Assert.Contains("belrevex POST /api/fatura/upload", calls);
                // After that refusal, the invoice link must never be sent to the marketplace with
                // a PUT, and the order must record no upload.
                Assert.DoesNotContain(calls, c => c.StartsWith("hepsiburada PUT"));
                Assert.Null(e.App.State.Obj("acc69").Obj("integrations").Obj("hepsiburada").Arr("orders").Objs().Single().Obj("invoiceUpload"));

                Assert.Equal("Lisans doğrulanamadı.", e.Api("POST", "/api/qrweb/connect", U.O("key", "KQR-0123456789ABCDEF01234567"), t).Str("error"));
                // A failed connect leaves the QR web state disconnected.
                Assert.False(Ok(e.Api("GET", "/api/qrweb/state", null, t)).Obj("state").Bool("connected"));
            }
        }
        finally { App.TestMarketTransport = null; App.TestQrWebTransport = null; }
    }

    [Fact]
    public void BarcodePoolManifestWithoutTheMakersSignatureIsRejected()
    {
        // The manifest payload the signatures below are made over.
        byte[] payload = Encoding.UTF8.GetBytes(Json.Write(U.O("product", "BelvaTor-Havuz", "version", 999L, "url", "http://127.0.0.1/havuz.tsv.gz", "sha256", "", "size", 0L)));
        // A key pair generated fresh on each run, so its signature can never match the key the
        // engine checks against.
        var gen = new Ed25519KeyPairGenerator(); gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        // The signer is fed the payload once; GenerateSignature below is called a single time for
        // the second case.
        var signer = new Ed25519Signer(); signer.Init(true, gen.GenerateKeyPair().Private); signer.BlockUpdate(payload, 0, payload.Length);
        string manifest = "";
        // the manifest is served over HTTP on this machine, the way the engine fetches it
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // The loop serves one connection at a time: it reads the request without parsing it and
        // answers with whatever manifest holds at that moment. Stopping the listener makes Accept
        // throw, which ends the loop through the empty catch, and IsBackground keeps the thread
        // from holding the process open.
        new Thread(() => { try { while (true) using (var c = l.AcceptTcpClient()) { var s = c.GetStream(); s.Read(new byte[4096], 0, 4096);
            byte[] b = Encoding.UTF8.GetBytes(manifest), h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(h, 0, h.Length); s.Write(b, 0, b.Length); } } catch { } }) { IsBackground = true }.Start();
        // The listener bound to port 0, so the system picked a free port; the environment variable
        // points the engine's manifest fetch at it.
        Environment.SetEnvironmentVariable("BELREVEX_POOL_MANIFEST", "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/havuz.json");
        try
        {
            // absent, then made with a key that is not the maker's
            foreach (byte[] sig in new[] { new byte[0], signer.GenerateSignature() })
            {
                // manifest is set before the engine starts, so its first fetch serves this
                // signature.
                manifest = Json.Write(U.O("payload", Convert.ToBase64String(payload), "signature", Convert.ToBase64String(sig)));
                using (var e = new EngineHarness())
                {
                    string t = e.Login(), status = "";
                    // The pool check runs in the background, so this polls up to 200 times at 20
                    // ms (about 4 s) until a status appears.
                    for (int i = 0; i < 200 && status.Length == 0; i++) { Thread.Sleep(20); status = Ok(e.Api("GET", "/api/barcode/pool", null, t)).Obj("pool").Str("status"); }
                    Assert.Equal("Havuz bildirimi imzası geçersiz.", status);
                }
            }
        }
        finally { Environment.SetEnvironmentVariable("BELREVEX_POOL_MANIFEST", null); l.Stop(); }
    }
}
