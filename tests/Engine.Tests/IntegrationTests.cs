/*
 * Exercises the engine end to end: bank-statement import, accounting export, and its shop,
 * marketplace, carrier, e-document, SMS, barcode and food-delivery integrations. The integrations
 * run against in-memory fakes plugged into the engine's static HTTP test hooks. Each test builds a
 * fresh EngineHarness, logs in for a token and drives the engine through its JSON API with the Api
 * and Acc helpers. Replies are checked with Ok, and the test then reads the engine's state or the
 * requests the fake recorded. The market-transport fakes signal an HTTP error by prefixing the
 * body with a status code and a bar. Each hook a test installs is cleared in a finally block, so a
 * later test never inherits it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Belrevex.Core;
using Belrevex.Engine;
using Xunit;

// E31 bank statements and E32 accounting export (no server); E26, E28-E30, E33, E34 through the
// engine's own test hooks, behind the licence gate, from a logged-in engine.
// The engine's test hooks are static, so this class runs alone.
[CollectionDefinition("integration hooks", DisableParallelization = true)]
public class IntegrationHooks { }

/// <summary>
/// The tests share no instance state. Each one creates and disposes its own harness, so only the
/// static hooks tie them together.
/// </summary>
[Collection("integration hooks")]
public class IntegrationTests
{
    /// <summary>
    /// Fails the test with the reply's own error text as the assertion message when "ok" is false.
    /// Otherwise it hands back the same reply, so a call can be chained straight into
    /// Obj("result").
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }

    /// <summary>
    /// Posts to the accounting API under the given operation with token t. An error reply comes
    /// back as a value, not an exception, so refusal checks read Str("error") directly and skip Ok.
    /// </summary>
    static JObj Acc(EngineHarness e, string t, string op, JObj body) { return e.Api("POST", "/api/acc/" + op, body, t); }

    /// <summary>
    /// The file travels as base64 together with its file name. An empty bankId, as in the content
    /// test, still lets the import through.
    /// </summary>
    static JObj Import(EngineHarness e, string t, string name, byte[] data, string bankId)
    {
        return Acc(e, t, "bank/import", U.O("fileName", name, "base64", Convert.ToBase64String(data), "bankId", bankId));
    }

    static string Bank(EngineHarness e, string t)
    {
        Ok(e.Api("POST", "/api/f26/bank/save", U.O("name", "Ana hesap", "bank", "Ziraat"), t));
        // Relies on the save appending to the banks array: the id of the last entry is taken as
        // the account just created.
        return e.App.State.Obj("f26").Arr("banks").Objs().Last().Str("id");
    }

    /// <summary>
    /// The opening balance is 1000.00 credit. There is one debit of 125.50 and two credits, 300.00
    /// and 40.00, so in = 340, out = 125.5, and the closing balance is 1000 − 125.5 + 340 =
    /// 1214.50, which matches the 62F record.
    /// </summary>
    const string Mt940 = ":20:STMT1\r\n:25:TR330006100519786457841326\r\n:28C:1/1\r\n:60F:C251201TRY1000,00\r\n" +
        ":61:2512011201D125,50NTRFREF1//B1\r\n:86:ENERJISA ELEKTRIK FATURA\r\n" +
        ":61:2512021202C300,00NTRFREF2\r\n:86:POS GUN SONU YATIS\r\n" +
        ":61:2512031203C40,00NTRFREF3\r\n:86:HAVALE GELEN\r\n:62F:C251203TRY1214,50\r\n-";

    // ---------------------------------------------------------------- E31
    [Fact]
    public void Mt940StatementImportsListsWithSuggestionsAppliesIgnoresAndGuardsDelete()
    {
        // Disposing the harness at the end of the block discards the engine and its state, so each
        // test starts empty.
        using (var e = new EngineHarness())
        {
            string t = e.Login(), bank = Bank(e, t);
            // The message counts three moves, one for each :61: record in the fixture.
            JObj imp = Ok(Import(e, t, "ekstre.sta", Encoding.UTF8.GetBytes(Mt940), bank)).Obj("result");
            Assert.Contains("MT940 ekstresinden 3 hareket", imp.Str("message"));
            // Single() also proves that one file produced exactly one statement.
            JObj st = Ok(Acc(e, t, "bank/list", new JObj())).Obj("result").Arr("statements").Objs().Single();
            Assert.Equal(340.0, st.Num("in")); Assert.Equal(125.5, st.Num("out"));
            JObj[] lines = st.Arr("lines").Objs().ToArray();
            // A D (debit) record becomes a negative amount, and the compact record date comes back
            // in ISO form.
            Assert.Equal(-125.5, lines[0].Num("amount"));
            Assert.Equal("2025-12-01", lines[0].Str("date"));
            // The category and kind suggestions can only come from the :86: description text under
            // each record, since nothing else in the fixture differs between the lines.
            Assert.Equal("Fatura", lines[0].Obj("suggest").Str("category"));
            Assert.Equal("pos", lines[1].Obj("suggest").Str("kind"));
            // The last line's running balance equals the closing balance: 1214.50 as traced above.
            Assert.Equal(1214.5, lines[2].Num("balance"));

            // the same file again: every line is a repeat
            Assert.Contains("hepsi daha önce aktarılmış", Import(e, t, "ekstre.sta", Encoding.UTF8.GetBytes(Mt940), bank).Str("error"));

            // apply: an expense posts a bank move; an income with the wrong sign is refused for that line only
            string sid = imp.Str("statementId");
            // The second line is a credit of +300 sent as an expense. Only that line is refused
            // for its sign, so the reply reports one posted move and the mismatch together.
            JObj ap = Ok(Acc(e, t, "bank/apply", U.O("statementId", sid, "lines", new JArr(
                U.O("id", lines[0].Str("id"), "kind", "expense", "category", "Fatura"),
                U.O("id", lines[1].Str("id"), "kind", "expense"))))).Obj("result");
            Assert.Contains("1 hareket muhasebeye işlendi", ap.Str("message"));
            Assert.Contains("uyuşmuyor", ap.Str("message"));
            // Single() shows that the refused line posted nothing. The one move carries the
            // expense type, the absolute amount and the bank account chosen at import.
            JObj move = e.App.State.Obj("acc69").Arr("moves").Objs().Single();
            Assert.Equal("masraf", move.Str("type")); Assert.Equal(125.5, move.Num("amount")); Assert.Equal(bank, move.Str("accountId"));
            Assert.Contains("1 hareket yok sayıldı", Ok(Acc(e, t, "bank/ignore", U.O("statementId", sid, "lines", new JArr(U.O("id", lines[2].Str("id")))))).Obj("result").Str("message"));
            // With lines already posted, deleting the statement is expected to be refused, so the
            // reply is read without Ok.
            Assert.Contains("silinemez", Acc(e, t, "bank/delete", U.O("statementId", sid)).Str("error"));
        }
    }

    [Fact]
    public void CamtCsvAndXlsxStatementsAreReadByContent()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // The DBIT indicator turns the 250.00 entry into −250. The booking date sits inside
            // BookgDt.
            string camt = "<?xml version=\"1.0\"?><Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:camt.053.001.02\"><BkToCstmrStmt><Stmt>" +
                "<Ntry><Amt Ccy=\"TRY\">250.00</Amt><CdtDbtInd>DBIT</CdtDbtInd><BookgDt><Dt>2025-12-05</Dt></BookgDt><AcctSvcrRef>C1</AcctSvcrRef>" +
                "<NtryDtls><TxDtls><RmtInf><Ustrd>KIRA ODEMESI</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry></Stmt></BkToCstmrStmt></Document>";
            Assert.Contains("CAMT.053 ekstresinden 1", Ok(Import(e, t, "a.xml", Encoding.UTF8.GetBytes(camt), "")).Obj("result").Str("message"));
            // A title line comes before the real header row. The amounts use a dot for thousands
            // and a comma for decimals, so 1.500,00 in the debit column becomes −1500 and 2.000,00
            // in the credit column becomes +2000.
            string csv = "Ziraat Bankası hesap hareketleri, Aralık 2025\r\nTarih;Açıklama;Borç;Alacak;Bakiye\r\n05.12.2025;Kira ödemesi;1.500,00;;8.500,00\r\n06.12.2025;Tahsilat;;2.000,00;10.500,00\r\n";
            Assert.Contains("CSV ekstresinden 2", Ok(Import(e, t, "a.csv", Encoding.UTF8.GetBytes(csv), "")).Obj("result").Str("message"));
            // The workbook is built in memory with a single signed amount column, so −7.5 keeps
            // its sign without separate debit and credit columns.
            byte[] xlsx = ExcelIO.NewXlsx(new List<JObj> { U.O("name", "E", "headers", new JArr(new object[] { "İşlem Tarihi", "Açıklama", "Tutar" }),
                "rows", new JArr(new object[] { new JArr(new object[] { "07.12.2025", "EFT UCRETI", -7.5 }) })) });
            Assert.Contains("Excel ekstresinden 1", Ok(Import(e, t, "a.xlsx", xlsx, "")).Obj("result").Str("message"));
            // Flattens the lines of every stored statement in import order: CAMT, then the two CSV
            // rows, then the Excel row.
            JObj[] all = e.App.State.Obj("acc69").Obj("integrations").Obj("bank").Arr("statements").Objs().SelectMany(s => s.Arr("lines").Objs()).ToArray();
            Assert.Equal(new[] { -250.0, -1500.0, 2000.0, -7.5 }, all.Select(l => l.Num("amount")).ToArray());
            Assert.Equal("2025-12-05", all[1].Str("date"));
            // The CSV balance 8.500,00 is parsed with the same separator rules as the amounts,
            // giving 8500.
            Assert.Equal(8500.0, all[1].Num("balance"));
            // Two columns with no recognisable header names make the import fail with a not-found
            // error.
            Assert.Contains("bulunamadı", Import(e, t, "b.csv", Encoding.UTF8.GetBytes("a;b\r\n1;2\r\n"), "").Str("error"));
        }
    }
    /// <summary>
    /// Every product is saved at 20% VAT with a default stock of 10. The export test shows the sale
    /// price is treated as VAT-inclusive.
    /// </summary>
    static string Product(EngineHarness e, string t, string name, double price, string barcode, double stock = 10)
    {
        return Ok(e.Api("POST", "/api/product/save", U.O("name", name, "salePrice", price, "vat", 20L, "stock", stock, "barcode", barcode), t)).Obj("product").Str("id");
    }

    static JObj Sale(EngineHarness e, string t, string pid, double qty, string payment = "Nakit")
    {
        // The amount received is far above any total these tests produce, so a cash sale is never
        // short.
        return Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(new object[] { U.O("productId", pid, "qty", qty) }), "payment", payment, "received", 10000.0), t)).Obj("sale");
    }

    /// <summary>
    /// Stores an integration's settings under its key. Later tests resend only the fields they
    /// change.
    /// </summary>
    static void Conf(EngineHarness e, string t, string key, JObj values) { Ok(Acc(e, t, "integrations/save", U.O("key", key, "values", values))); }

    static string Query(string url, string name)
    {
        // Returns the first parameter whose name matches exactly, with percent escapes undone, or
        // an empty string when it is absent.
        foreach (string kv in new Uri(url).Query.TrimStart('?').Split('&')) if (kv.StartsWith(name + "=")) return Uri.UnescapeDataString(kv.Substring(name.Length + 1));
        return "";
    }

    // ---------------------------------------------------------------- E32
    [Fact]
    public void AccountingExportWritesLucaMikroAndLogoVouchersForTheDaysSales()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login(), pid = Product(e, t, "Çay", 120, "86900001");
            Sale(e, t, pid, 1); Sale(e, t, pid, 2, "Kart");
            // The sale date comes from the local clock, so the export range is set to today to
            // take in the two sales just made.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            JObj body = U.O("from", day, "to", day);
            JObj d = Ok(Acc(e, t, "accexport/preview", body)).Obj("result").Arr("days").Objs().Single();
            // Gross sales are 120 cash + 2 × 120 card = 360. The debit side and credit2 both total
            // 360, so the voucher balances.
            Assert.Equal(2.0, d.Num("count")); Assert.Equal(360.0, d.Num("debit")); Assert.Equal(360.0, d.Num("credit2"));

            JObj luca = Ok(Acc(e, t, "accexport/file", body.Set("format", "luca"))).Obj("result");
            Assert.Equal("Luca_Fis_" + day + ".xlsx", luca.Str("fileName"));
            List<string[]> rows = ExcelIO.XlsxToTable(Convert.FromBase64String(luca.Str("base64")));
            Assert.Equal("Hesap Kodu", rows[0][3]);
            // Columns 3, 7 and 8 are the account code, debit and credit. The cash sale debits 120
            // and the card sale 240. The credit side splits 360 into 300 base and 60 VAT, because
            // 360 / 1.2 = 300.
            Assert.Equal(new[] { "100.01|120|0", "108.01|240|0", "600.20|0|300", "391.20|0|60" }, rows.Skip(1).Select(r => r[3] + "|" + r[7] + "|" + r[8]).ToArray());

            string mikro = Encoding.UTF8.GetString(Convert.FromBase64String(Ok(Acc(e, t, "accexport/file", body.Set("format", "mikro"))).Obj("result").Str("base64")));
            // This format is semicolon-separated text with CRLF line ends, and its amounts use a
            // decimal comma.
            Assert.Contains(";600.20;Satış %20 matrah;0,00;300,00\r\n", mikro);
            byte[] logo = Convert.FromBase64String(Ok(Acc(e, t, "accexport/file", body.Set("format", "logo"))).Obj("result").Str("base64"));
            var x = System.Xml.Linq.XDocument.Load(new MemoryStream(logo));
            Assert.Equal(new[] { "100.01", "108.01", "600.20", "391.20" }, x.Descendants("GLACCCODE").Select(g => g.Value).ToArray());
            // This format is XML with a dot as the decimal separator. The last credit element is
            // the 60.00 VAT line.
            Assert.Equal("60.00", x.Descendants("CREDIT").Last().Value);
            Assert.Equal("Satış %20 matrah", x.Descendants("DESCRIPTION").ElementAt(2).Value);

            // A range with no sales gives no file.
            Assert.Contains("satış yok", Acc(e, t, "accexport/file", U.O("from", "2020-01-01", "to", "2020-01-02", "format", "mikro")).Str("error"));
            // A preview range longer than three months is refused before any data is read.
            Assert.Contains("3 aylık", Acc(e, t, "accexport/preview", U.O("from", "2020-01-01", "to", "2020-06-01")).Str("error"));
        }
    }
    // ---------------------------------------------------------------- E29 + E30
    // A shop (WooCommerce) and a carrier (MNG) kept in memory behind the engine's market transport.
    sealed class ShopAndCarrier
    {
        /// <summary>
        /// Batch updates below change these objects in place, so the test can read back the stock
        /// and price the engine pushed.
        /// </summary>
        public readonly Dictionary<long, JObj> Products = new Dictionary<long, JObj>();
        public readonly List<JObj> Orders = new List<JObj>();
        /// <summary>
        /// Keyed by the reference id sent on create. The tracking call looks up the same key.
        /// </summary>
        public readonly Dictionary<string, JObj> Shipments = new Dictionary<string, JObj>();
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Routes by platform and then by path below the API prefix. Anything unmatched falls
        /// through to a 404 reply.
        /// </summary>
        public string Handle(string platform, string method, string url, string body)
        {
            var u = new Uri(url);
            if (platform == "woocommerce")
            {
                // Every shop call must carry the configured key and secret in its query string.
                // Otherwise the reply is the platform's authentication error, which the test later
                // expects to see named.
                if (Query(url, "consumer_key") != "ck_1" || Query(url, "consumer_secret") != "cs_1") return "401|{\"code\":\"woocommerce_rest_authentication_error\",\"message\":\"Consumer key is invalid.\"}";
                string path = u.AbsolutePath.Substring("/wp-json/wc/v3".Length);
                if (method == "GET" && path == "/products") return Json.Write(new JArr(Products.Values.Cast<object>()));
                if (method == "POST" && path == "/products/batch")
                {
                    // Copies each field of every update entry onto the stored product, including
                    // the id itself.
                    foreach (JObj up in Json.ParseObj(body).Arr("update").Objs()) { JObj p = Products[up.Int("id")]; foreach (var kv in up) p.Set(kv.Key, kv.Value); }
                    return "{}";
                }
                // Lists only orders in processing status. Once the shipment sets an order to
                // completed, that order drops out of this list.
                if (method == "GET" && path == "/orders") return Json.Write(new JArr(Orders.Where(o => o.Str("status") == "processing").Cast<object>()));
                // Anything that is not a product or order-list call is matched to an order by path
                // prefix. Notes and status changes then act on that order, and an unknown id gets
                // the platform's 404 message.
                JObj order = Orders.FirstOrDefault(o => path.StartsWith("/orders/" + o.Int("id")));
                if (order == null) return "404|{\"message\":\"Invalid ID.\"}";
                if (method == "POST" && path.EndsWith("/notes")) { Notes.Add(Json.ParseObj(body).Str("note")); return "{}"; }
                if (method == "PUT") { order.Set("status", Json.ParseObj(body).Str("status")); return Json.Write(order); }
            }
            if (platform == "mng")
            {
                string path = u.AbsolutePath.Substring("/mngapi/api".Length);
                // Issues a token only for the expected customer number and password. Any other
                // pair gets a 401.
                if (path == "/token") { JObj b = Json.ParseObj(body); return b.Str("customerNumber") == "777" && b.Str("password") == "p" ? "{\"jwt\":\"tok-777\"}" : "401|{\"message\":\"Unauthorized\"}"; }
                if (path == "/standardcmdapi/createOrder")
                {
                    JObj b = Json.ParseObj(body); string r = b.Obj("order").Str("referenceId");
                    // The shipment id is numbered from the count before insertion, so the first
                    // shipment becomes MNG1, which the tracking check expects.
                    Shipments[r] = U.O("order", b, "shipmentStatus", "Kargo kabul edildi", "shipmentId", "MNG" + (Shipments.Count + 1));
                    return "[{\"orderInvoiceId\":\"INV-" + r + "\"}]";
                }
                if (path.StartsWith("/standardqueryapi/getshipmentstatus/"))
                {
                    // 36 is the length of the status-query prefix, so the remainder is the
                    // unescaped reference id.
                    JObj sh; return Shipments.TryGetValue(Uri.UnescapeDataString(path.Substring(36)), out sh) ? Json.Write(new JArr(new object[] { U.O("shipmentStatus", sh.Str("shipmentStatus"), "shipmentId", sh.Str("shipmentId")) })) : "404|{\"message\":\"Gönderi bulunamadı\"}";
                }
            }
            return "404|{\"message\":\"no route\"}";
        }
    }

    [Fact]
    public void ShopPushOrdersImportAndShipmentWithTrackingAgainstTheMarketTransport()
    {
        var fake = new ShopAndCarrier();
        // Product 11 is a simple product whose SKU equals the local barcode. Product 12 is a
        // variable product, which the push counts separately.
        fake.Products[11] = U.O("id", 11L, "sku", "86900001", "type", "simple");
        fake.Products[12] = U.O("id", 12L, "sku", "V1", "type", "variable");
        // The line total 200.00 plus 40.00 tax gives 240 for a quantity of 2, so the unit price
        // works out to 120.
        fake.Orders.Add(U.O("id", 501L, "number", "501", "status", "processing", "date_created", "2025-12-05T10:00:00", "total", "240.00",
            "billing", U.O("first_name", "Ayşe", "last_name", "Kaya", "phone", "5321112233", "city", "İzmir"), "shipping", U.O("address_1", "Kordon 1", "city", "İzmir", "state", "Konak"),
            "line_items", new JArr(new object[] { U.O("id", 1L, "sku", "86900001", "name", "Çay", "quantity", 2L, "total", "200.00", "total_tax", "40.00") })));
        App.TestMarketTransport = fake.Handle;
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login(), pid = Product(e, t, "Çay", 120, "86900001");
                Conf(e, t, "woocommerce", U.O("siteUrl", "127.0.0.1", "consumerKey", "ck_1", "consumerSecret", "cs_1"));
                // Only the simple product matched by SKU receives stock and price. The reply names
                // the one variable product apart.
                Assert.Contains("1 ürünün stok ve fiyatı WooCommerce’e gönderildi. 1 varyasyonlu", Ok(Acc(e, t, "woocommerce/push", new JObj())).Obj("result").Str("message"));
                // Local stock 10 and price 120 arrive as the whole number 10 and the two-decimal
                // text "120.00".
                Assert.Equal(10L, fake.Products[11].Int("stock_quantity")); Assert.Equal("120.00", fake.Products[11].Str("regular_price"));

                JObj o = Ok(Acc(e, t, "woocommerce/orders", new JObj())).Obj("result").Arr("orders").Objs().Single();
                Assert.Equal("Ayşe Kaya", o.Str("customer")); Assert.True(o.Arr("lines").Objs().Single().Bool("matched"));
                // (200 + 40) / 2 = 120, so the unit price includes tax.
                Assert.Equal(120.0, o.Arr("lines").Objs().Single().Num("unitPrice"));
                JObj inv = Ok(Acc(e, t, "woocommerce/import", U.O("id", "501"))).Obj("result").Obj("invoice");
                Assert.Equal(240.0, inv.Num("total"));
                // Importing the order takes its quantity 2 off the matched product: 10 − 2 = 8.
                Assert.Equal(8.0, e.App.State.Arr("products").Objs().Single(p => p.Str("id") == pid).Num("stock"));
                // A second import of the same order id is refused.
                Assert.Contains("daha önce aktarıldı", Acc(e, t, "woocommerce/import", U.O("id", "501")).Str("error"));

                Conf(e, t, "mng", U.O("customerNumber", "777", "password", "p", "clientId", "c", "clientSecret", "s"));
                // Two pieces are requested, and the order is linked back to its shop source and to
                // the invoice just created.
                JObj sh = Ok(Acc(e, t, "mng/create", U.O("name", "Ayşe Kaya", "address", "Kordon 1", "city", "İzmir", "district", "Konak", "phone", "0532 111 22 33", "pieces", 2L, "desi", 3.0,
                    "sourceKey", "woocommerce", "sourceId", "501", "invoiceNo", inv.Str("no")))).Obj("result").Obj("shipment");
                JObj sent = fake.Shipments[sh.Str("ref")].Obj("order");
                Assert.Equal(inv.Str("no"), sent.Obj("order").Str("billOfLandingId"));
                // Each piece gets a barcode made of the reference and a 1-based piece number.
                Assert.Equal(new[] { sh.Str("ref") + "_1", sh.Str("ref") + "_2" }, sent.Arr("orderPieceList").Objs().Select(x => x.Str("barcode")).ToArray());
                // The phone given with spaces and a leading zero reaches the carrier as ten bare
                // digits.
                Assert.Equal("5321112233", sent.Obj("recipient").Str("mobilePhoneNumber"));
                Assert.True(sh.Bool("platformNotified"));
                // Creating the shipment also tells the shop: the order is set to completed and one
                // note carrying the tracking reference is added.
                Assert.Equal("completed", fake.Orders[0].Str("status"));
                Assert.Contains("Takip no: " + sh.Str("ref"), fake.Notes.Single());

                // Changing the fake's status stands in for the carrier moving the parcel. The
                // track call must read this value to report delivery.
                fake.Shipments[sh.Str("ref")].Set("shipmentStatus", "Teslim edildi");
                JObj tr = Ok(Acc(e, t, "mng/track", U.O("id", sh.Str("id")))).Obj("result").Obj("shipment");
                Assert.True(tr.Bool("delivered")); Assert.Equal("MNG1", tr.Str("tracking"));

                // refusals: a wrong key, and a platform error mapped to its message
                Conf(e, t, "mng", U.O("password", "yanlis"));
                Assert.Contains("kimlik doğrulaması başarısız: Müşteri numarası", Acc(e, t, "mng/test", new JObj()).Str("error"));
                Conf(e, t, "woocommerce", U.O("consumerKey", "ck_2"));
                Assert.Contains("WooCommerce kimlik doğrulaması başarısız", Acc(e, t, "woocommerce/test", new JObj()).Str("error"));
                // The authentication failure is also kept as lastError on the integration's stored
                // settings.
                Assert.Contains("kimlik doğrulaması", e.App.State.Obj("acc69").Obj("integrations").Obj("woocommerce").Str("lastError"));
                Conf(e, t, "woocommerce", U.O("consumerKey", "ck_1"));
                // After the key is restored, an unknown order id reaches the fake's 404 route, and
                // the reply text is passed on with its status.
                Assert.Contains("WooCommerce hatası (404): Invalid ID.", Acc(e, t, "woocommerce/ship", U.O("id", "999")).Str("error"));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    [Fact]
    public void TrendyolPushOrdersAndImportThroughItsTransport()
    {
        var pushed = new List<JObj>();
        // Records every pushed price-and-inventory item. Only Created orders for this seller
        // return a package, other statuses return an empty list, and every other URL gets an HTML
        // page.
        App.TestTrendyolTransport = (method, url, body) =>
        {
            if (url.Contains("/products/price-and-inventory")) { pushed.AddRange(Json.ParseObj(body).Arr("items").Objs()); return "{\"batchRequestId\":\"b-" + pushed.Count + "\"}"; }
            if (url.Contains("/sellers/4242/v2/orders?status=Created"))
                return Json.Write(U.O("content", new JArr(new object[] { U.O("shipmentPackageId", 9001L, "orderNumber", "TY-1", "status", "Created", "orderDate", 1764928800000L,
                    "customerFirstName", "Can", "customerLastName", "Er", "packageTotalPrice", 240.0, "shipmentAddress", U.O("fullAddress", "Bağdat Cd.", "city", "İstanbul", "district", "Kadıköy"),
                    "lines", new JArr(new object[] { U.O("barcode", "86900001", "productName", "Çay", "quantity", 2L, "lineUnitPrice", 120.0) })) })));
            if (url.Contains("/v2/orders?status=")) return "{\"content\":[]}";
            return "<html>bakımda</html>";
        };
        try
        {
            using (var e = new EngineHarness())
            {
                // A fractional stock of 7.6 checks how the pushed quantity is rounded.
                string t = e.Login(); Product(e, t, "Çay", 100, "86900001", 7.6);
                Conf(e, t, "trendyol", U.O("sellerId", "4242", "apiKey", "k", "apiSecret", "s", "markup", 20L, "reserve", 2L));
                Ok(Acc(e, t, "trendyol/push", new JObj()));
                // The price 100 plus a 20% markup gives 120. Stock 7.6 less the reserve of 2 gives
                // 5, so the fraction is dropped.
                Assert.Equal(120.0, pushed.Single().Num("salePrice")); Assert.Equal(5L, pushed.Single().Int("quantity"));
                JObj o = Ok(Acc(e, t, "trendyol/orders", new JObj())).Obj("result").Arr("orders").Objs().Single();
                // The epoch-millisecond order date becomes date-and-minute text, and the district
                // comes from the shipment address.
                Assert.Equal("2025-12-05 10:00", o.Str("date")); Assert.Equal("Kadıköy", o.Str("district"));
                JObj inv = Ok(Acc(e, t, "trendyol/import", U.O("id", "9001"))).Obj("result").Obj("invoice");
                Assert.Equal("trendyol", inv.Str("source")); Assert.Equal(240.0, inv.Num("total"));
                // The test call falls through to the HTML reply, which the engine reports as a
                // reply it could not understand.
                Assert.Contains("anlaşılmayan yanıt", Acc(e, t, "trendyol/test", new JObj()).Str("error"));
            }
        }
        finally { App.TestTrendyolTransport = null; }
    }

    // ---------------------------------------------------------------- E28
    [Fact]
    public void EArchiveInvoiceFromASaleCarriesTheFiscalReceiptAndAProviderErrorIsKept()
    {
        var sent = new List<JObj>(); var marks = new List<string>();
        // refuse makes every send fail, and bare makes the next send reply without an invoice
        // number. nu and du record the UUIDs used by the later detail and status routes.
        bool refuse = false, bare = false; string du = "", nu = "";
        const string Iu = "6f1c2e0a-4b7d-4c1e-9a55-0d3b2f8e7a11";
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            Assert.Equal("nilvera", platform);
            if (method == "POST" && url == "https://apitest.nilvera.com/earchive/Send/Model")
            {
                // A 422 with an error list whose code and description the engine is expected to
                // show as "[code] description".
                if (refuse) return "422|{\"Errors\":[{\"Code\":\"2012\",\"Description\":\"Seri tanımlı değil.\"}]}";
                JObj m = Json.ParseObj(body); sent.Add(m);
                // One-shot: the flag clears itself, so only the next invoice comes back with no
                // number.
                if (bare) { bare = false; nu = m.Obj("ArchiveInvoice").Obj("InvoiceInfo").Str("UUID"); return Json.Write(U.O("UUID", nu)); }
                // The number is built from the send count, so the first send becomes BLV2026
                // followed by 000000001.
                return Json.Write(U.O("UUID", m.Obj("ArchiveInvoice").Obj("InvoiceInfo").Str("UUID"), "InvoiceNumber", "BLV2026" + sent.Count.ToString("000000000")));
            }
            // Answers only after a bare send has set nu. This is where the engine finds the
            // missing number without posting again.
            if (method == "GET" && nu.Length > 0 && url == "https://apitest.nilvera.com/earchive/Invoices/" + nu + "/Details") return "{\"InvoiceNumber\":\"BLV2026000000003\"}";
            if (method == "GET" && sent.Count > 0 && url == "https://apitest.nilvera.com/earchive/Invoices/" + sent[0].Obj("ArchiveInvoice").Obj("InvoiceInfo").Str("UUID") + "/html") return "<html>Fatura BLV2026000000001</html>";
            if (method == "GET" && url == "https://apitest.nilvera.com/ebill/Bills?PageSize=1&Page=1") return "{\"Content\":[],\"TotalCount\":0}";
            if (method == "POST" && url == "https://apitest.nilvera.com/ebill/Send/Model") { sent.Add(Json.ParseObj(body)); return "{\"UUID\":\"" + sent.Last().Obj("Bill").Obj("BillInfo").Str("UUID") + "\",\"BillNumber\":\"ADS2026000000001\"}"; }
            if (url.StartsWith("https://apitest.nilvera.com/einvoice/Purchase?Page=1&PageSize=50&") && url.EndsWith("&InvoiceProfile=TICARIFATURA&AnswerCode=waitingForApproval"))
                return "{\"Content\":[{\"UUID\":\"" + Iu + "\",\"SenderName\":\"Toptancı\",\"PayableAmount\":1200,\"AnswerCode\":\"waitingForApproval\"}],\"TotalCount\":1}";
            // The document arrives as a JSON-quoted string, and the engine must unquote it to
            // return the bare XML.
            if (url == "https://apitest.nilvera.com/einvoice/Purchase/" + Iu + "/xml") return "\"<Invoice/>\"";
            // Both the mark-as-read body and the answer body are recorded in order, and the test
            // checks them by index.
            if (method == "PUT" && url.EndsWith("/einvoice/Purchase/Operation/Read") || method == "POST" && url.EndsWith("/einvoice/Purchase/SendAnswer")) { marks.Add(body); return "{}"; }
            // The alias lookup answers only for the tax number given to the refused third sale.
            // That invoice is the one sent as a despatch later.
            if (url.EndsWith("/GetGlobalCustomerInfo/1234567890?globalUserType=DespatchAdvice")) return "[{\"Aliases\":[{\"Name\":\"urn:mail:irsaliyepk@alici.example\"}]}]";
            if (method == "POST" && url == "https://apitest.nilvera.com/edespatch/Send/Model") { sent.Add(Json.ParseObj(body)); du = sent.Last().Obj("EDespatch").Obj("DespatchInfo").Str("UUID"); return "{\"DespatchNumber\":\"IRS2026000000001\"}"; }
            if (url == "https://apitest.nilvera.com/edespatch/Sale/" + du + "/Status") return "{\"DespatchStatus\":{\"Code\":\"succeed\",\"Description\":\"Alıcıya ulaştı\"}}";
            return "404|{\"Message\":\"yok\"}";
        };
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login(), pid = Product(e, t, "Çay", 120, "86900001");
                JObj sale = Sale(e, t, pid, 1);
                // Fiscal receipt data is set straight on the stored sale, with no device step. The
                // invoice must copy the fiscal number into OKCInfo.
                e.App.State.Arr("sales").Objs().Single().Set("okc39", U.O("status", "done", "fiscalNo", "0042", "zNo", "7"));
                Conf(e, t, "efatura", U.O("provider", "Nilvera", "apiKey", "nv", "test", true));
                JObj r = Ok(Acc(e, t, "efatura/fromSale", U.O("saleId", sale.Str("id"), "name", "Ali Veli", "address", "Kordon 1 Konak/İzmir"))).Obj("result");
                Assert.Contains("e-Arşiv fatura gönderildi: BLV2026000000001", r.Str("message"));
                Assert.Equal("waiting", r.Obj("edoc").Str("status"));
                JObj info = sent.Single().Obj("ArchiveInvoice").Obj("InvoiceInfo");
                Assert.Equal("0042", info.Obj("OKCInfo").Str("ID"));
                // A second invoice for the same sale is refused.
                Assert.Contains("zaten kesildi", Acc(e, t, "efatura/fromSale", U.O("saleId", sale.Str("id"), "name", "Ali Veli")).Str("error"));
                Assert.Equal("<html>Fatura BLV2026000000001</html>", Ok(Acc(e, t, "efatura/html", U.O("id", r.Str("invoiceId")))).Obj("result").Str("html"));

                // the e-receipt of the same sale names the e-archive invoice as its related document
                Assert.Contains("e-Adisyon servisi çalışıyor", Ok(Acc(e, t, "eadisyon/test", new JObj())).Obj("result").Str("message"));
                Assert.Contains("e-Adisyon gönderildi: ADS2026000000001", Ok(Acc(e, t, "eadisyon/send", U.O("saleId", sale.Str("id")))).Obj("result").Str("message"));
                JObj bill = sent.Last().Obj("Bill");
                Assert.Equal(info.Str("UUID"), bill.Obj("BillInfo").Obj("RelatedDocument").Str("Code"));
                // A VAT-inclusive 120 at 20% carries 20 VAT, because 120 − 120 / 1.2 = 20.
                Assert.Equal(20.0, bill.Arr("BillLines").Objs().Single().Num("KDVTotal"));

                // a reply without a number leaves the invoice waiting; sending it again asks the provider and issues no second one
                bare = true;
                // This send takes the bare reply, so the invoice stays waiting with no number.
                string bareId = Ok(Acc(e, t, "efatura/fromSale", U.O("saleId", Sale(e, t, pid, 1).Str("id"), "name", "Ali Veli", "address", "Kordon 1 Konak/İzmir"))).Obj("result").Str("invoiceId");
                int posts = sent.Count;
                // Resending asks the provider for the number via the details route. An unchanged
                // send count proves no second invoice was posted.
                Assert.Contains("yeniden kesilmedi", Ok(Acc(e, t, "efatura/send", U.O("id", bareId))).Str("result"));
                Assert.Equal(posts, sent.Count);

                refuse = true;
                JObj sale2 = Sale(e, t, pid, 1);
                // The refusal comes back as an error, yet an invoice is still created and linked
                // to the sale.
                Assert.Contains("[2012] Seri tanımlı değil.", Acc(e, t, "efatura/fromSale", U.O("saleId", sale2.Str("id"), "name", "Ali Veli", "taxNumber", "1234567890", "address", "Kordon 1 Konak/İzmir")).Str("error"));
                string invId = e.App.State.Arr("sales").Objs().Single(s => s.Str("id") == sale2.Str("id")).Str("invoiceId");
                // The failed invoice stays stored with its e-document status set to error.
                Assert.Equal("error", e.App.State.Obj("f26").Arr("invoices").FindByIdCi(invId).Obj("edoc").Str("status"));

                // incoming: the list of those waiting for an answer, one's XML (marked read), its rejection
                JObj item = Ok(Acc(e, t, "efatura/incoming", U.O("waiting", true))).Obj("result").Arr("items").Objs().Single();
                Assert.Equal("Toptancı", item.Str("supplier")); Assert.Equal(1200.0, item.Num("total")); Assert.Equal("waitingForApproval", item.Str("answer"));
                Assert.Equal("<Invoice/>", Ok(Acc(e, t, "efatura/incomingXml", U.O("uuid", Iu))).Obj("result").Str("xml"));
                Assert.Equal("Fatura reddedildi.", Ok(Acc(e, t, "efatura/answer", U.O("uuid", Iu, "answer", "rejected", "note", "Fiyat farkı"))).Str("result"));
                // The first mark is a JSON array holding the UUID that was read. The second is the
                // answer body carrying the rejection note.
                Assert.Equal("[\"" + Iu + "\"]", marks[0]); Assert.Equal("Fiyat farkı", Json.ParseObj(marks[1]).Str("RejectNote"));

                // the buyer of that invoice takes e-despatch: the despatch goes to its alias, then its status
                Assert.Equal("e-İrsaliye gönderildi: IRS2026000000001.", Ok(Acc(e, t, "efatura/despatch", U.O("id", invId, "plate", "35 abc 123", "driverName", "Can Er", "driverTc", "12345678901"))).Str("result"));
                // The despatch goes to the alias found for the invoice buyer's tax number.
                Assert.Equal("urn:mail:irsaliyepk@alici.example", sent.Last().Str("CustomerAlias"));
                // The status code is shown as its Turkish word, followed by the provider's
                // description.
                Assert.Equal("IRS2026000000001: Başarılı · Alıcıya ulaştı", Ok(Acc(e, t, "efatura/despatchStatus", U.O("id", invId))).Str("result"));
            }
        }
        finally { App.TestMarketTransport = null; }
    }

    // ---------------------------------------------------------------- E34
    [Fact]
    public void SmsTestGoesToNetgsmAndAnErrorCodeIsNamed()
    {
        string reply = "00 123456", seen = "";
        // Captures the last request URL and returns whatever reply the test sets. "00" followed by
        // an id is the success case.
        App.TestSmsHttp = url => { seen = url; return reply; };
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login();
                Ok(e.Api("POST", "/api/f26/sms/save", U.O("enabled", true, "user", "850111", "password", "gizli", "header", "DUKKAN"), t));
                JObj log = Ok(e.Api("POST", "/api/f26/sms/test", U.O("phone", "0532 123 45 67"), t)).Obj("result");
                Assert.Equal(1L, log.Int("count"));
                // The spaced number with a leading zero is sent as ten digits, with the password
                // as given and the filter parameter set to "0".
                Assert.Equal("5321234567", Query(seen, "gsmno")); Assert.Equal("gizli", Query(seen, "password")); Assert.Equal("0", Query(seen, "iysfilter"));
                // An error code reply is turned into a named message, and the failed attempt is
                // still written to the log with ok false.
                reply = "30";
                Assert.Contains("kullanıcı adı / şifre hatalı", e.Api("POST", "/api/f26/sms/test", U.O("phone", "5321234567"), t).Str("error"));
                Assert.False(e.App.State.Obj("f26").Arr("smsLog").Objs().Last().Bool("ok"));
            }
        }
        finally { App.TestSmsHttp = null; }
    }

    // ---------------------------------------------------------------- E26
    [Fact]
    public void BarcodeLookupAsksTheOnlineSourcesAndCachesTheName()
    {
        var asked = new List<string>();
        App.TestHttpGet42 = (url, _) =>
        {
            asked.Add(url);
            // The first source reports no product and every other source returns one, so a hit
            // needs exactly two requests.
            return url.Contains("openfoodfacts") ? "{\"status\":0}" : Json.Write(U.O("status", 1L, "product", U.O("product_name", "Şampuan", "brands", "Elidor,X", "quantity", "500 ml", "countries_tags", new JArr(new object[] { "en:turkey" }))));
        };
        try
        {
            using (var e = new EngineHarness())
            {
                string t = e.Login();
                JObj r = null;
                // With wait=0 the lookup may answer pending while it runs in the background.
                // Polling at 20 ms for at most 100 tries bounds the wait.
                for (int i = 0; i < 100 && (r == null || r.Str("status") == "pending"); i++) { if (r != null) System.Threading.Thread.Sleep(20); r = Ok(e.Api("GET", "/api/barcode/lookup?code=8690000000012&wait=0", null, t)); }
                Assert.Equal("found", r.Str("status")); Assert.Equal("Open Beauty Facts", r.Str("source"));
                Assert.Contains("Şampuan", r.Str("name"));
                // One miss and one hit give two requests.
                Assert.Equal(2, asked.Count);
                Assert.Equal("found", Ok(e.Api("GET", "/api/barcode/lookup?code=8690000000012", null, t)).Str("status"));
                // The repeat lookup is answered from the cache, so no further request is made.
                Assert.Equal(2, asked.Count);
                // A code with letters is rejected as invalid.
                Assert.Equal("invalid", Ok(e.Api("GET", "/api/barcode/lookup?code=12ab", null, t)).Str("status"));
            }
        }
        finally { App.TestHttpGet42 = null; }
    }
    // ---------------------------------------------------------------- E33
    [Fact]
    public void TrendyolGoOrderIsPolledAcceptedIntoARestaurantOrderAndThePlatformIsTold()
    {
        var calls = new List<string>();
        // Builds a package with one line priced 150 that has two item ids, the given id and that
        // id plus "b". The line is therefore worth 2 × 150 = 300.
        Func<string, string, JObj> pkg = (id, item) => U.O("id", id, "orderNumber", "TG-" + id, "packageStatus", "Created", "totalPrice", 300.0,
            "customer", U.O("firstName", "Deniz", "lastName", "Ak"), "address", U.O("address1", "Moda Cd. 5", "city", "İstanbul", "district", "Kadıköy", "phone", "5321112233"),
            "lines", new JArr(new object[] { U.O("productId", 555L, "name", "Köfte", "unitSellingPrice", 150.0, "items", new JArr(new object[] { U.O("packageItemId", item), U.O("packageItemId", item + "b") })) }));
        // Logs every call as method, URL and body. For each package PUT it answers "{}", and batch
        // status reports the one price item as FAILED.
        App.TestMarketTransport = (platform, method, url, body) =>
        {
            calls.Add(method + " " + url + " " + body);
            if (url.Contains("packageStatuses=Created")) return Json.Write(U.O("content", new JArr(new object[] { pkg("P1", "i1"), pkg("P2", "i3") })));
            if (url.Contains("packageStatuses=Cancelled")) return "{\"content\":[]}";
            if (url.Contains("/stores?")) return "{\"content\":[{\"id\":3210,\"name\":\"Moda\",\"workingStatus\":\"OPEN\"}]}";
            if (url.EndsWith("/stores/3210/products")) return "{\"products\":[{\"id\":555,\"name\":\"Köfte\",\"sellingPrice\":140,\"status\":\"ACTIVE\"}]}";
            if (url.EndsWith("/products/price")) return "{\"batchRequestId\":\"B1\"}";
            if (url.Contains("/batch-requests/")) return "{\"status\":\"COMPLETED\",\"items\":[{\"status\":\"FAILED\",\"requestItem\":{\"productId\":555}}]}";
            return method == "PUT" && (url.Contains("/packages/") || url.EndsWith("/stores/3210/status") || url.EndsWith("/products/555/status")) ? "{}" : "404|{\"message\":\"no route\"}";
        };
        try
        {
            using (var e = new EngineHarness("restaurant"))
            {
                string t = e.Login();
                Conf(e, t, "tgo", U.O("supplierId", "321", "apiKey", "k", "apiSecret", "s"));
                // The store list yields one restaurant, with the name and id the test expects.
                Assert.Contains("1 restoran bulundu: Moda (3210)", Ok(Acc(e, t, "tgo/test", new JObj())).Obj("result").Str("message"));
                JObj poll = Ok(e.Api("POST", "/api/online99/poll", U.O("force", true), t));
                // Both Created packages are added on the forced poll.
                Assert.Equal(2L, poll.Int("added"));
                JObj o = poll.Arr("orders").Objs().Single(x => x.Str("extId") == "P1");
                Assert.Equal(300.0, o.Num("total"));
                JObj acc = Ok(e.Api("POST", "/api/online99/accept", U.O("id", o.Str("id"), "prepMin", 25L), t));
                Assert.Contains("Sipariş kabul edildi", acc.Str("message"));
                string put = calls.Single(c => c.StartsWith("PUT "));
                // Accepting is the first and only PUT at this point. It goes to the picked route
                // with the package id and the 25 minutes of preparation.
                Assert.StartsWith("PUT https://api.tgoapis.com/integrator/order/meal/suppliers/321/packages/picked ", put);
                JObj told = Json.ParseObj(put.Substring(put.IndexOf('{')));
                Assert.Equal("P1", told.Str("packageId")); Assert.Equal(25L, told.Int("preparationTime"));
                JObj rest = e.App.State.Obj("restaurant").Arr("orders").Objs().Single();
                // The restaurant order's items total 300, the two units at 150 each.
                Assert.Equal(300.0, rest.Arr("items").Objs().Sum(i => i.Num("total")));
                Assert.Equal("accepted", acc.Arr("orders").Objs().Single(x => x.Str("extId") == "P1").Str("status"));
                // A second accept is refused once the order is no longer waiting.
                Assert.Contains("Bu sipariş artık beklemede değil", e.Api("POST", "/api/online99/accept", U.O("id", o.Str("id")), t).Str("error"));

                // ready, reject and closing the store each reach the platform
                long rev = Ok(e.Api("POST", "/api/restaurant/status", U.O("id", rest.Str("id"), "revision", rest["revision"], "status", "Hazır"), t)).Obj("result").Int("revision");
                Ok(e.Api("POST", "/api/online99/reject", U.O("id", poll.Arr("orders").Objs().Single(x => x.Str("extId") == "P2").Str("id"), "reason", "busy"), t));
                Ok(e.Api("POST", "/api/online99/store", U.O("platform", "tgo", "open", false), t));
                // Skip(1) leaves out the earlier picked call. Cutting after the five characters of
                // "/321/" keeps the route and body, and the rejection lists both item ids of P2.
                Assert.Equal(new[] { "packages/invoiced {\"packageId\":\"P1\"}", "packages/unsupplied {\"packageId\":\"P2\",\"itemIdList\":[\"i3\",\"i3b\"],\"reasonId\":624}", "stores/3210/status {\"status\":\"CLOSED\"}" },
                    calls.Where(c => c.StartsWith("PUT ")).Skip(1).Select(c => c.Substring(c.IndexOf("/321/") + 5)).ToArray());

                // own courier: on the way, then closing the bill delivers; the menu, availability and price push
                rev = Ok(e.Api("POST", "/api/restaurant/status", U.O("id", rest.Str("id"), "revision", rev, "status", "Yolda"), t)).Obj("result").Int("revision");
                Ok(e.Api("POST", "/api/restaurant/payment", U.O("id", rest.Str("id"), "revision", rev, "requestId", "req-0000000000000001", "mode", "all", "payment", "Kart"), t));
                JObj row = Ok(Acc(e, t, "tgo/menu", new JObj())).Obj("result").Arr("items").Objs().Single();
                // The menu row pairs platform product 555 at its platform price of 140 with the
                // local product used on the restaurant order.
                Assert.Equal(new object[] { "555", 140.0, true, rest.Arr("items").Objs().Single().Str("productId") }, new object[] { row.Str("id"), row.Num("price"), row.Bool("active"), row.Str("productId") });
                Assert.Contains("satışa kapatıldı: Trendyol Go", e.Api("POST", "/api/online99/avail", U.O("productId", row.Str("productId"), "available", false), t).Str("message"));
                // The first push sends the local 150 against the platform's 140 and reports batch
                // B1.
                Assert.Contains("(işlem B1)", Ok(Acc(e, t, "tgo/prices", new JObj())).Obj("result").Str("message"));
                // The second push first reads batch B1. Its FAILED item makes the price go out
                // again, and the message counts that one product.
                Assert.StartsWith("1 ürünün fiyatı", Ok(Acc(e, t, "tgo/prices", new JObj())).Obj("result").Str("message"));
                // Only the calls after the store was closed are listed, in order. GET calls have
                // no body, so their text ends in a space.
                Assert.Equal(new[] { "PUT packages/P1/manual-shipped {}", "PUT packages/P1/manual-delivered {}", "GET stores/3210/products ", "PUT stores/3210/products/555/status {\"status\":\"PASSIVE\"}",
                    "POST products/price {\"items\":[{\"productId\":555,\"sellingPrice\":150,\"restaurantId\":3210}]}", "GET batch-requests/B1 ", "POST products/price {\"items\":[{\"productId\":555,\"sellingPrice\":150,\"restaurantId\":3210}]}" },
                    calls.Skip(calls.FindIndex(c => c.Contains("/stores/3210/status")) + 1).Select(c => c.Split(' ')[0] + " " + c.Substring(c.IndexOf("/321/") + 5)).ToArray());
            }
        }
        finally { App.TestMarketTransport = null; }
    }
}
