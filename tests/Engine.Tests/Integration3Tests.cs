/*
 * Integration tests for shop, marketplace, SOAP courier and accounting connectors, each driving a
 * logged-in engine while the static market transport hook answers its outbound requests. Run
 * installs a delegate, runs a job against a fresh harness, and clears the hook again. The
 * delegates route on URL, method or the SOAP operation inside Body, and they keep what they
 * receive. The job then checks both the engine's reply and those recorded requests. The helpers
 * read SOAP bodies by local name, build SOAP and fault replies, and parse form-encoded bodies, so
 * each test's routes stay short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Belrevex.Core;
using Belrevex.Engine;
using Xunit;

// E29 shops and marketplaces (Shopify, İdeaSoft, Ticimax, ÇiçekSepeti, Pazarama, PTT AVM, Amazon),
// E30 SOAP carriers (Yurtiçi, Aras, Sürat) and E32 Paraşüt, through the engine's market transport,
// from a logged-in engine behind the licence gate. Each fake keeps what it is sent.
[Collection("integration hooks")]
public class Integration3Tests
{
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }
    static JObj Acc(EngineHarness e, string t, string op, JObj b = null) { return e.Api("POST", "/api/acc/" + op, b ?? new JObj(), t); }
    /// <summary>
    /// Asserts success and returns the operation's result object.
    /// </summary>
    static JObj Res(EngineHarness e, string t, string op, JObj b = null) { return Ok(Acc(e, t, op, b)).Obj("result"); }
    /// <summary>
    /// Returns the error text without asserting, for calls expected to fail.
    /// </summary>
    static string Err(EngineHarness e, string t, string op, JObj b = null) { return Acc(e, t, op, b).Str("error"); }
    static void Conf(EngineHarness e, string t, string key, JObj v) { Ok(Acc(e, t, "integrations/save", U.O("key", key, "values", v))); }
    /// <summary>
    /// Returns the new product's id. A non-empty code is written straight into state, because the
    /// save API sets no code; the matching tests rely on it.
    /// </summary>
    static string Product(EngineHarness e, string t, string name, double price, string barcode, double stock, string code = "", long vat = 20)
    {
        string id = Ok(e.Api("POST", "/api/product/save", U.O("name", name, "salePrice", price, "vat", vat, "stock", stock, "barcode", barcode), t)).Obj("product").Str("id");
        if (code.Length > 0) e.App.State.Arr("products").Objs().Single(p => p.Str("id") == id).Set("code", code);   // the ERP code comes from imports
        return id;
    }
    /// <summary>
    /// The hook is static and shared, so it is cleared in finally even if the job throws. Each job
    /// gets a fresh harness and token.
    /// </summary>
    static void Run(Func<string, string, string, string, string> fake, Action<EngineHarness, string> job)
    {
        App.TestMarketTransport = fake;
        try { using (var e = new EngineHarness()) job(e, e.Login()); }
        finally { App.TestMarketTransport = null; }
    }
    /// <summary>
    /// Returns the operation element, the first child of the SOAP Body, found by local name so any
    /// namespace prefix works.
    /// </summary>
    static XElement Call(string body) { return XDocument.Parse(body).Descendants().First(x => x.Name.LocalName == "Body").Elements().First(); }
    /// <summary>
    /// Returns the value of the first descendant with the given local name, or "" when there is
    /// none, so an absent field compares as empty.
    /// </summary>
    static string Leaf(XElement e, string n) { var x = e.Descendants().FirstOrDefault(z => z.Name.LocalName == n); return x == null ? "" : x.Value; }
    /// <summary>
    /// Lets JSON be written with single quotes inside C# strings; every apostrophe becomes a double
    /// quote.
    /// </summary>
    static string J(string json) { return json.Replace('\'', '"'); }
    static string Soap(string inner) { return "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + inner + "</s:Body></s:Envelope>"; }
    /// <summary>
    /// A SOAP fault carried with status 500; the engine's error must show its faultstring.
    /// </summary>
    static string Fault(string msg) { return "500|" + Soap("<s:Fault><faultstring>" + msg + "</faultstring></s:Fault>"); }
    /// <summary>
    /// Splits the form body on &amp; and =, unescaping values only; the tests use it to read token
    /// grant parameters.
    /// </summary>
    static Dictionary<string, string> Form(string body) { return body.Split('&').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1])); }
    /// <summary>
    /// Shared recipient for every courier test; tests that add fields DeepCopy it first so the
    /// shared object keeps its fields. Two pieces gives the Aras test its two barcodes.
    /// </summary>
    static readonly JObj To = U.O("name", "Ayşe Kaya", "address", "Kordon 1 Alsancak", "city", "İzmir", "district", "Konak", "phone", "0532 111 22 33", "pieces", 2L, "desi", 2.5);

    // ---------------------------------------------------------------- E30
    [Fact]
    public void YurticiShipmentIsCreatedCancelledAndTrackedToDelivery()
    {
        // code maps each cargo key to the operation code that tracking and cancelling will see;
        // sent keeps each create request.
        var code = new Dictionary<string, int>(); var sent = new List<XElement>();
        Run((p, m, url, body) =>
        {
            var c = Call(body);
            // Any request with the wrong password gets outFlag 2 and a message, which the engine
            // must show after a "Yurtiçi Kargo: " prefix.
            if (Leaf(c, "wsPassword") != "pw") return Soap("<r><outFlag>2</outFlag><outResult>Kullanıcı adı veya şifre hatalı.</outResult></r>");
            // A new shipment starts at code 0 (not yet handled), which allows cancelling; jobId 77
            // must be stored on the shipment.
            if (c.Name.LocalName == "createShipment") { sent.Add(c); code[Leaf(c, "cargoKey")] = 0; return Soap("<r><outFlag>0</outFlag><jobId>77</jobId></r>"); }
            // Cancelling succeeds only at code 0; any other code returns error 82510 with a
            // message.
            if (c.Name.LocalName == "cancelShipment") return code[Leaf(c, "cargoKeys")] == 0 ? Soap("<r><operationCode>3</operationCode><errCode>0</errCode></r>") : Soap("<r><errCode>82510</errCode><errMessage>Gönderi işlem görmüş.</errMessage></r>");
            // An unknown key gets error 82500; otherwise tracking replies with the stored code, a
            // document id and two events.
            int k; if (!code.TryGetValue(Leaf(c, "keys"), out k)) return Soap("<r><outFlag>0</outFlag><errCode>82500</errCode></r>");
            return Soap("<r><operationCode>" + k + "</operationCode><docId>1001</docId><i><eventName>Yolda</eventName><eventDate>05.12</eventDate><unitName>İzmir</unitName></i><i><eventName>Teslim</eventName><eventDate>06.12</eventDate><unitName>Konak</unitName></i></r>");
        }, (e, t) =>
        {
            Conf(e, t, "yurtici", U.O("username", "u", "password", "yanlis"));
            Assert.Equal("Yurtiçi Kargo: Kullanıcı adı veya şifre hatalı.", Err(e, t, "yurtici/test"));
            // Only the password is saved again; the route checks no other field.
            Conf(e, t, "yurtici", U.O("password", "pw"));
            // Cash on delivery of 150 must go out as "150.00" in ttInvoiceAmount, and the invoice
            // number as waybillNo.
            JObj sh = Res(e, t, "yurtici/create", To.DeepCopy().Set("cod", true).Set("codAmount", 150.0).Set("invoiceNo", "SF1")).Obj("shipment");
            XElement vo = sent.Single();
            Assert.Equal(sh.Str("ref"), Leaf(vo, "cargoKey")); Assert.Equal("SF1", Leaf(vo, "waybillNo"));
            Assert.Equal("150.00", Leaf(vo, "ttInvoiceAmount")); Assert.Equal("77", sh.Str("jobId"));
            Assert.Equal("İptal edildi", Res(e, t, "yurtici/cancel", U.O("id", sh.Str("id"))).Obj("shipment").Str("status"));

            string id = Res(e, t, "yurtici/create", To).Obj("shipment").Str("id");
            // The second shipment's key is set to 5. Tracking then reports it delivered, and a
            // later cancel falls into the refused branch.
            code[sent.Last().Descendants().First(x => x.Name.LocalName == "cargoKey").Value] = 5;
            JObj tr = Res(e, t, "yurtici/track", U.O("id", id)).Obj("shipment");
            Assert.True(tr.Bool("delivered")); Assert.Equal("Teslim edildi", tr.Str("status"));
            // lastEvent joins the last event's date, name and unit; the tracking URL ends with the
            // returned document id.
            Assert.Equal("06.12 Teslim Konak", tr.Str("lastEvent")); Assert.EndsWith("code=1001", tr.Str("trackUrl"));
            Assert.Equal("Yurtiçi Kargo iptal etmedi: Gönderi işlem görmüş.", Err(e, t, "yurtici/cancel", U.O("id", id)));
        });
    }

    [Fact]
    public void ArasOrderCarriesOnePieceBarcodeEachAndTrackingReadsTheJsonTable()
    {
        // orders keeps accepted create calls, and trackUser records the user name the tracking
        // query logged in with.
        var orders = new List<XElement>(); string trackUser = "";
        Run((p, m, url, body) =>
        {
            var c = Call(body);
            if (c.Name.LocalName == "GetQueryJSON")
            {
                // loginInfo holds an XML document as text, so it is parsed a second time to read
                // UserName.
                trackUser = Leaf(XElement.Parse(Leaf(c, "loginInfo")), "UserName");
                // Two rows share one tracking number; the reported status must be the later row's,
                // which marks delivery.
                string json = J("{'QueryResult':{'Cargo':{'Table':[{'KARGO_TAKIP_NO':'A1','DURUMU':'Yolda'},{'KARGO_TAKIP_NO':'A1','DURUMU':'Teslim edildi'}]}}}");
                // The JSON is escaped so it can sit as text inside the XML result element.
                return Soap("<GetQueryJSONResponse><GetQueryJSONResult>" + System.Security.SecurityElement.Escape(json) + "</GetQueryJSONResult></GetQueryJSONResponse>");
            }
            // A wrong password returns code 935, which the error message must show in brackets
            // after the text.
            if (Leaf(c, "password") != "pw") return Soap("<r><ResultCode>935</ResultCode><ResultMessage>Hatalı şifre</ResultMessage></r>");
            orders.Add(c); return Soap("<r><ResultCode>0</ResultCode><ResultMessage>Başarılı</ResultMessage></r>");
        }, (e, t) =>
        {
            Conf(e, t, "aras", U.O("username", "u", "password", "yanlis"));
            Assert.Equal("Aras Kargo gönderiyi kabul etmedi: Hatalı şifre (935)", Err(e, t, "aras/create", To));
            // Tracking uses its own credentials, which the next create and track calls must keep
            // apart.
            Conf(e, t, "aras", U.O("password", "pw", "trackUser", "tu", "trackPassword", "tp"));
            JObj sh = Res(e, t, "aras/create", To).Obj("shipment");
            string rf = sh.Str("ref");
            // One barcode per piece, built as the shipment ref plus a two-digit piece number: with
            // 2 pieces, ref01 and ref02.
            Assert.Equal(new[] { rf + "01", rf + "02" }, orders.Single().Descendants().Where(x => x.Name.LocalName == "BarcodeNumber").Select(x => x.Value).ToArray());
            Assert.Equal(rf, Leaf(orders[0], "IntegrationCode"));
            JObj tr = Res(e, t, "aras/track", U.O("id", sh.Str("id"))).Obj("shipment");
            Assert.Equal("tu", trackUser);
            Assert.Equal("Teslim edildi", tr.Str("status")); Assert.Equal("A1", tr.Str("tracking")); Assert.True(tr.Bool("delivered"));
        });
    }

    [Fact]
    public void SuratShipmentTakesTheBarcodeAndTrackingTheLastMovement()
    {
        var sent = new List<XElement>();
        Run((p, m, url, body) =>
        {
            var c = Call(body); string n = c.Name.LocalName;
            // Tracking returns a general status and two movements; the test expects the last
            // movement's description to win over the general status.
            if (n == "KargoTakipHareketDetayliV2")
                return Soap("<R><KargoTakipNo>S1</KargoTakipNo><Durum>Yolda</Durum><Hareketler><Hareket><IslemAciklama>Çıkış şubesinde</IslemAciklama></Hareket><Hareket><IslemAciklama>Dağıtımda</IslemAciklama></Hareket></Hareketler></R>");
            sent.Add(c);
            // The result element is named after the operation plus Result. With the right password
            // it holds a barcode; otherwise it is bare text, which the engine must treat as the
            // error.
            return Soap("<" + n + "Result>" + (Leaf(c, "Sifre") == "pw" ? "<Sonuc>Tamam</Sonuc><Barkod>S1</Barkod>" : "Hata: şifre geçersiz") + "</" + n + "Result>");
        }, (e, t) =>
        {
            Conf(e, t, "surat", U.O("username", "c1", "password", "yanlis"));
            Assert.Equal("Sürat Kargo gönderiyi kabul etmedi: Hata: şifre geçersiz", Err(e, t, "surat/create", To));
            Conf(e, t, "surat", U.O("password", "pw"));
            // The order number must travel as SiparisKodu, and the returned barcode becomes the
            // tracking number.
            JObj sh = Res(e, t, "surat/create", To.DeepCopy().Set("orderNumber", "W-9")).Obj("shipment");
            Assert.Equal("S1", sh.Str("tracking")); Assert.Equal("W-9", Leaf(sent.Last(), "SiparisKodu"));
            Assert.Equal("Dağıtımda", Res(e, t, "surat/track", U.O("id", sh.Str("id"))).Obj("shipment").Str("status"));
        });
    }

    // ---------------------------------------------------------------- E29 shops
    [Fact]
    public void ShopifyPushGroupsPricesPerProductOrdersReadAndShipFulfilsOpenOrders()
    {
        // calls holds each GraphQL body and each fulfillment body, in order; refuse makes only the
        // price mutation report a user error.
        var calls = new List<JObj>(); bool refuse = false;
        Run((p, m, url, body) =>
        {
            // Fulfillment order 11 is open and 12 is closed, so only 11 may be fulfilled.
            if (url.EndsWith("/fulfillment_orders.json")) return J("{'fulfillment_orders':[{'id':11,'status':'open'},{'id':12,'status':'closed'}]}");
            if (url.EndsWith("/fulfillments.json")) { calls.Add(Json.ParseObj(body)); return "201|{}"; }
            if (url.Contains("/orders.json")) return J("{'orders':[{'id':4501,'name':'#1001','phone':'5321112233','total_price':'240.00','customer':{'first_name':'Ali','last_name':'Veli'},'shipping_address':{'address1':'Kordon 1','city':'İzmir'},'line_items':[{'id':1,'barcode':'86900001','title':'Çay','quantity':2,'price':'120.00'}]}]}");
            // Every other request is GraphQL and is told apart by the text of its query.
            JObj b = Json.ParseObj(body); string q = b.Str("query"); calls.Add(b);
            if (q.Contains("locations(")) return J("{'data':{'locations':{'nodes':[{'id':'gid://shopify/Location/5'}]}}}");
            // V1 matches by barcode and has tracked inventory; V2 matches by SKU CODE-2 with
            // untracked inventory; V3 matches nothing. That gives 2 matches, 1 stock update (the
            // tracked one) and 2 prices, both differing from the local 120 and 50.
            if (q.Contains("productVariants(")) return J("{'data':{'productVariants':{'pageInfo':{'hasNextPage':false},'nodes':[{'id':'V1','barcode':'86900001','price':'90.00','product':{'id':'P1'},'inventoryItem':{'id':'I1','tracked':true}},{'id':'V2','sku':'CODE-2','price':'45.00','product':{'id':'P1'},'inventoryItem':{'id':'I2','tracked':false}},{'id':'V3','sku':'YOK','price':'1.00','product':{'id':'P2'}}]}}}");
            string mut = q.Contains("inventorySetQuantities") ? "inventorySetQuantities" : "productVariantsBulkUpdate";
            return J("{'data':{'" + mut + "':{'userErrors':" + (refuse && mut != "inventorySetQuantities" ? "[{'message':'Price is invalid.'}]" : "[]") + "}}}");
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10); Product(e, t, "Kahve", 50, "86900002", 4, "CODE-2");
            Conf(e, t, "shopify", U.O("shop", "belvator-test", "accessToken", "shpat_1"));
            // One quantity is set: item I1, the single location, and the local stock of 10.
            Assert.Equal("2 ürün eşleşti: 1 stok, 2 fiyat güncellendi.", Res(e, t, "shopify/push").Str("message"));
            JObj qty = calls.Single(c => c.Str("query").Contains("inventorySetQuantities")).Obj("variables").Obj("i");
            Assert.Equal("I1|gid://shopify/Location/5|10", string.Join(";", qty.Arr("quantities").Objs().Select(x => x.Str("inventoryItemId") + "|" + x.Str("locationId") + "|" + x.Int("quantity"))));
            JObj bulk = calls.Single(c => c.Str("query").Contains("productVariantsBulkUpdate")).Obj("variables");
            // Both matched variants belong to product P1, so one bulk update carries both prices
            // in variant order.
            Assert.Equal("P1", bulk.Str("p")); Assert.Equal("120.00,50.00", string.Join(",", bulk.Arr("v").Objs().Select(x => x.Str("price"))));

            JObj o = Res(e, t, "shopify/orders").Arr("orders").Objs().Single();
            Assert.Equal("Ali Veli", o.Str("customer")); Assert.Equal("5321112233", o.Str("phone"));
            // Ship must request the fulfillment orders and fulfil only the open one with the given
            // tracking number.
            Ok(Acc(e, t, "shopify/ship", U.O("id", "4501", "carrier", "Yurtiçi Kargo", "tracking", "1001")));
            JObj f = calls.Last().Obj("fulfillment");
            Assert.Equal(11L, f.Arr("line_items_by_fulfillment_order").Objs().Single().Int("fulfillment_order_id")); Assert.Equal("1001", f.Obj("tracking_info").Str("number"));
            refuse = true;
            Assert.Equal("Shopify hatası: Price is invalid.", Err(e, t, "shopify/push"));
        });
    }

    [Fact]
    public void IdeaSoftRefreshTokenTurnsOverAndOnlyChangedProductsArePutBackWhole()
    {
        // Only the current refresh token is accepted, and each use replaces it with R2; puts
        // records the URL and body of each PUT.
        string refresh = "R1"; var puts = new List<string>();
        Run((p, m, url, body) =>
        {
            // A wrong refresh token returns 400 with an error description, which the error message
            // must repeat together with the status.
            if (url.EndsWith("/oauth/v2/token")) { if (Form(body)["refresh_token"] != refresh) return "400|{\"error\":\"invalid_grant\",\"error_description\":\"Refresh token is invalid.\"}"; refresh = "R2"; return J("{'access_token':'A','refresh_token':'R2','expires_in':3600}"); }
            if (m == "PUT") { puts.Add(url + " " + body); return body; }
            // Product 21 equals the local stock of 10 and price of 120, so it must be skipped.
            // Product 22 matches CODE-2 with stock 1 and price 40, so it must be updated.
            if (url.Contains("/products?")) return J("[{'id':21,'barcode':'86900001','stockAmount':10,'price1':120.0},{'id':22,'sku':'CODE-2','name':'Kahve X','stockAmount':1,'price1':40.0}]");
            if (url.Contains("/orders?")) return J("[{'id':601,'transactionId':'IS-601','customerFirstname':'Can','customerSurname':'Er','finalAmount':240.0,'shippingAddress':{'address':'Bağdat Cd.','location':'İstanbul'}}]");
            return url.EndsWith("/order_items?order=601") ? J("[{'id':1,'productBarcode':'86900001','productName':'Çay','productQuantity':2,'productPrice':120.0}]") : "404|{}";
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10); Product(e, t, "Kahve", 50, "86900002", 4, "CODE-2");
            Conf(e, t, "ideasoft", U.O("store", "is-test.myideasoft.com", "clientId", "c", "clientSecret", "s", "refreshToken", "R0"));
            Assert.Equal("İdeaSoft hatası (400): Refresh token is invalid.", Err(e, t, "ideasoft/test"));
            Conf(e, t, "ideasoft", U.O("refreshToken", "R1"));
            // Push must save the rotated refresh token in state, or the next call would send the
            // spent R1.
            Assert.Contains("1 ürünün stok ve fiyatı", Res(e, t, "ideasoft/push").Str("message"));
            Assert.Equal("R2", e.App.State.Obj("acc69").Obj("integrations").Obj("ideasoft").Str("refreshToken"));
            JObj put = Json.ParseObj(puts.Single().Split(new[] { ' ' }, 2)[1]);
            Assert.StartsWith("https://is-test.myideasoft.com/admin-api/products/22 ", puts[0]);
            // The PUT sends the whole remote record: the remote name is kept and only stock (4)
            // and price (50) take local values.
            Assert.Equal("Kahve X", put.Str("name")); Assert.Equal(4.0, put.Num("stockAmount")); Assert.Equal(50.0, put.Num("price1"));
            JObj o = Res(e, t, "ideasoft/orders").Arr("orders").Objs().Single();
            // The order number comes from transactionId, and the line comes from the separate
            // order_items call.
            Assert.Equal("IS-601", o.Str("orderNumber")); Assert.Equal("Can Er", o.Str("customer")); Assert.Equal(120.0, o.Arr("lines").Objs().Single().Num("unitPrice"));
        });
    }

    [Fact]
    public void TicimaxWritesInTheNamespaceItsServiceDescriptionNames()
    {
        var calls = new List<XElement>();
        Run((p, m, url, body) =>
        {
            // The GET fetches the service description; its targetNamespace urn:tcx is the
            // namespace the request's filter elements must use.
            if (m == "GET") return "<definitions><types><schema targetNamespace=\"urn:tcx\"><complexType name=\"WebSiparisFiltre\"/><complexType name=\"UrunFiltre\"/><complexType name=\"Varyasyon\"/><complexType name=\"VaryasyonAyar\"/></schema></types></definitions>";
            var c = Call(body); calls.Add(c);
            // A wrong member code returns a SOAP fault, and its faultstring becomes the error.
            if (Leaf(c, "UyeKodu") != "UK") return Fault("Yetkisiz erişim.");
            // V1 matches by barcode with the same stock but price 100, below the local 120, so
            // only its price changes. V2 matches CODE-2 with the same price but stock 1 against 4,
            // so only its stock changes. Each call carries one item.
            if (c.Name.LocalName == "SelectUrun") return Soap("<R xmlns:a=\"urn:tcx\"><a:UrunKarti><a:Varyasyonlar><a:Varyasyon><a:ID>V1</a:ID><a:Barkod>86900001</a:Barkod><a:StokAdedi>10</a:StokAdedi><a:SatisFiyati>100</a:SatisFiyati></a:Varyasyon>" +
                "<a:Varyasyon><a:ID>V2</a:ID><a:StokKodu>CODE-2</a:StokKodu><a:StokAdedi>1</a:StokAdedi><a:SatisFiyati>50</a:SatisFiyati></a:Varyasyon></a:Varyasyonlar></a:UrunKarti></R>");
            return Soap("<R/>");
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10); Product(e, t, "Kahve", 50, "86900002", 4, "CODE-2");
            Conf(e, t, "ticimax", U.O("domain", "tcx-test.example.com", "uyeKodu", "yanlis"));
            Assert.Equal("Ticimax hatası: Yetkisiz erişim.", Err(e, t, "ticimax/test"));
            Conf(e, t, "ticimax", U.O("uyeKodu", "UK"));
            Assert.Equal("Ticimax: 1 stok, 1 fiyat güncellendi (değişmeyenler atlandı).", Res(e, t, "ticimax/push").Str("message"));
            XNamespace a = "urn:tcx";
            XElement st = calls.Single(c => c.Name.LocalName == "StokAdediGuncelle").Descendants(a + "Varyasyon").Single(), pr = calls.Single(c => c.Name.LocalName == "SaveVaryasyon");
            Assert.Equal("V2", st.Element(a + "ID").Value); Assert.Equal("4", st.Element(a + "StokAdedi").Value);
            // The price is formatted with two decimals, and its update flag is set to "true".
            Assert.Equal("120.00", pr.Descendants(a + "SatisFiyati").Single().Value); Assert.Equal("true", pr.Descendants(a + "SatisFiyatiGuncelle").Single().Value);
            Assert.Equal("urn:tcx", calls.First(c => c.Name.LocalName == "SelectUrun").Elements().First(x => x.Name.LocalName == "f").Elements().First().Name.NamespaceName);
        });
    }

    // ---------------------------------------------------------------- E29 marketplaces
    [Fact]
    public void CicekSepetiPushesEveryPriceFieldAndGroupsOrderRowsByOrder()
    {
        // pushed keeps the body of the last PUT.
        JObj pushed = null;
        Run((p, m, url, body) =>
        {
            if (m == "PUT") { pushed = Json.ParseObj(body); return "{\"batchId\":\"b1\"}"; }
            // Rows 1 and 2 share order 801, and row 3 is order 802 with no known product. Order
            // 801 totals 240 + 90 = 330, with unit prices 240 / 2 = 120 and 90 / 3 = 30.
            return J("{'supplierOrderListWithBranch':[{'orderId':801,'orderItemId':1,'receiverName':'Deniz Ak','barcode':'86900001','quantity':2,'totalPrice':240.0},{'orderId':801,'orderItemId':2,'code':'CODE-2','quantity':3,'totalPrice':90.0},{'orderId':802,'orderItemId':3,'name':'Yok','totalPrice':10.0}]}");
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10); Product(e, t, "Kahve", 50, "86900002", 4, "CODE-2");
            // With useCode on, a product that has a code is pushed under it (CODE-2), and one
            // without is pushed under its barcode.
            Conf(e, t, "ciceksepeti", U.O("apiKey", "k", "useCode", true));
            Assert.Contains("2 ürünün stok ve fiyatı Çiçeksepeti’ne gönderildi (1 parça)", Res(e, t, "ciceksepeti/push").Str("message"));
            // List price and sale price both carry the local price; both items fit in a single
            // batch.
            Assert.Equal("86900001|10|120|120;CODE-2|4|50|50", string.Join(";", pushed.Arr("items").Objs().Select(x => x.Str("stockCode") + "|" + x.Int("stock") + "|" + x.Num("listPrice") + "|" + x.Num("salePrice"))));
            JObj[] os = Res(e, t, "ciceksepeti/orders").Arr("orders").Objs().ToArray();
            Assert.Equal(2, os.Length); Assert.Equal(330.0, os[0].Num("total"));
            Assert.Equal("120;30|True", string.Join(";", os[0].Arr("lines").Objs().Select(l => l.Num("unitPrice").ToString())) + "|" + os[0].Arr("lines").Objs().All(l => l.Bool("matched")));
        });
    }

    [Fact]
    public void PazaramaTokenIsReusedStockGoesBeforePriceAndARefusalIsNamed()
    {
        var calls = new List<string>(); bool refuse = false;
        Run((p, m, url, body) =>
        {
            // Only the last path segment is recorded, including its leading slash.
            calls.Add(url.Substring(url.LastIndexOf('/')));
            // A token is issued only for the client_credentials grant.
            if (url.EndsWith("/connect/token")) return Form(body)["grant_type"] == "client_credentials" ? "{\"data\":{\"accessToken\":\"T\",\"expiresIn\":3600}}" : "400|{}";
            if (url.EndsWith("updatePrice-v2") && refuse) return "{\"success\":false,\"userMessage\":\"Fiyat aralık dışı.\"}";
            if (!url.EndsWith("getOrdersForApi")) return "{\"success\":true}";
            return J("{'success':true,'data':[{'orderNumber':'PZ-9','customerName':'Cem Ay','shipmentAddress':{'cityName':'Ankara'},'items':[{'quantity':4,'totalPrice':100.0,'product':{'code':'86900001','name':'Çay'}},{'quantity':3,'salePrice':20.0,'product':{'name':'Yok'}}]}]}");
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10);
            Conf(e, t, "pazarama", U.O("apiKey", "pz-" + Guid.NewGuid().ToString("N"), "apiSecret", "s"));
            Ok(Acc(e, t, "pazarama/push")); Ok(Acc(e, t, "pazarama/push"));
            // Two pushes but one token call, so the token is reused. Each push updates stock
            // before price.
            Assert.Equal("/token,/updateStock-v2,/updatePrice-v2,/updateStock-v2,/updatePrice-v2", string.Join(",", calls));
            JObj o = Res(e, t, "pazarama/orders").Arr("orders").Objs().Single();
            // Unit price is totalPrice / quantity when a total exists (100 / 4 = 25); otherwise it
            // is salePrice (20). The total is 100 + 3 × 20 = 160.
            Assert.Equal(160.0, o.Num("total")); Assert.Equal("25|20", string.Join("|", o.Arr("lines").Objs().Select(l => l.Num("unitPrice"))));
            refuse = true;
            Assert.Equal("Pazarama hatası: Fiyat aralık dışı.", Err(e, t, "pazarama/push"));
        });
    }

    [Fact]
    public void PttAvmSendsTheSecurityHeaderCapsQuantityAndMergesOrderRows()
    {
        var pushes = new List<XElement>();
        Run((p, m, url, body) =>
        {
            // The password is read from anywhere in the envelope, including its security header,
            // before the operation is looked at.
            var doc = XDocument.Parse(body);
            if (doc.Descendants().First(x => x.Name.LocalName == "Password").Value != "pw") return Fault("Kullanıcı adı veya şifre hatalı.");
            var c = Call(body);
            if (c.Name.LocalName == "UpdateProductsStockPrice") { pushes.Add(c); return Soap("<R/>"); }
            // Both rows belong to order P1 with quantity 3; the second amount uses a decimal
            // comma, "30,5".
            Func<string, string, string> row = (bc, amt) => "<Siparis><SiparisNo>P1</SiparisNo><MusteriAdi>Ada</MusteriAdi><MusteriSoyadi>Kaya</MusteriSoyadi><SiparisIli>Bursa</SiparisIli><Barkod>" + bc + "</Barkod><ToplamIslemAdedi>3</ToplamIslemAdedi><KdvDahilToplamTutar>" + amt + "</KdvDahilToplamTutar></Siparis>";
            return Soap("<R>" + row("86900001", "100") + row("86900002", "30,5") + "</R>");
        }, (e, t) =>
        {
            // A stock of 12000 is expected to go out as 9999.
            Product(e, t, "Çay", 120, "86900001", 12000);
            Conf(e, t, "pttavm", U.O("username", "u", "password", "yanlis"));
            Assert.Equal("PTT AVM hatası: Kullanıcı adı veya şifre hatalı.", Err(e, t, "pttavm/test"));
            Conf(e, t, "pttavm", U.O("password", "pw"));
            Ok(Acc(e, t, "pttavm/push"));
            Assert.Equal("9999|120.00", Leaf(pushes.Single(), "Quantity") + "|" + Leaf(pushes[0], "PriceWithVAT"));
            JObj o = Res(e, t, "pttavm/orders").Arr("orders").Objs().Single();
            // The rows merge into one order: 100 + 30.5 = 130.5.
            Assert.Equal("Ada Kaya", o.Str("customer")); Assert.Equal(130.5, o.Num("total"));
            // Unit prices are each row's amount divided by 3, rounded to two places: 33.33 and
            // 10.17.
            Assert.Equal("33.33|10.17", string.Join("|", o.Arr("lines").Objs().Select(l => l.Num("unitPrice").ToString(System.Globalization.CultureInfo.InvariantCulture))));
        });
    }

    [Fact]
    public void AmazonFeedIsUploadedWithoutTheTokenAndSubmittedAndOrdersReadTheirItems()
    {
        string uploaded = null; bool refuse = false;
        Run((p, m, url, body) =>
        {
            if (url.EndsWith("/auth/o2/token")) return Form(body)["client_secret"] == "s" ? "{\"access_token\":\"Atza|1\",\"expires_in\":3600}" : "401|{\"error\":\"invalid_client\"}";
            // The feed body is uploaded to the URL the documents call returned; refuse turns that
            // upload into a 403.
            if (url.StartsWith("https://upload.example/")) { uploaded = body; return refuse ? "403|SignatureDoesNotMatch" : "200|"; }
            if (url.EndsWith("/documents")) return "{\"feedDocumentId\":\"D1\",\"url\":\"https://upload.example/D1\"}";
            // The feed is accepted only when it names the uploaded document D1, and it returns
            // feed id F1.
            if (url.EndsWith("/feeds")) return Json.ParseObj(body).Str("inputFeedDocumentId") == "D1" ? "202|{\"feedId\":\"F1\"}" : "400|{}";
            if (url.Contains("/orderItems")) return J("{'payload':{'OrderItems':[{'SellerSKU':'86900001','Title':'Çay','QuantityOrdered':2,'ItemPrice':{'Amount':'240.00'}}]}}");
            return J("{'payload':{'Orders':[{'AmazonOrderId':'405-1','OrderStatus':'Unshipped','OrderTotal':{'Amount':'240.00'},'ShippingAddress':{'City':'İstanbul'}}]}}");
        }, (e, t) =>
        {
            Product(e, t, "Çay", 120, "86900001", 10);
            string cid = "amzn1." + Guid.NewGuid().ToString("N");
            Conf(e, t, "amazon", U.O("clientId", cid, "clientSecret", "s", "refreshToken", "Atzr|r", "sellerId", "A1S"));
            Assert.Contains("gönderim no F1", Res(e, t, "amazon/push").Str("message"));
            JObj feed = Json.ParseObj(uploaded), msg = feed.Arr("messages").Objs().Single();
            Assert.Equal("A1S", feed.Obj("header").Str("sellerId")); Assert.Equal("86900001", msg.Str("sku"));
            // The feed id of the last push is kept in the integration's state.
            Assert.Equal("F1", e.App.State.Obj("acc69").Obj("integrations").Obj("amazon").Obj("lastPush").Str("feedId"));
            JObj o = Res(e, t, "amazon/orders").Arr("orders").Objs().Single();
            // The unit price is the item price divided by quantity, 240 / 2 = 120, and the line
            // matches the local product by SellerSKU, which is its barcode.
            Assert.Equal(120.0, o.Arr("lines").Objs().Single().Num("unitPrice")); Assert.True(o.Arr("lines").Objs().Single().Bool("matched"));
            refuse = true;
            Assert.Equal("Amazon’a ürün listesi yüklenemedi (403).", Err(e, t, "amazon/push"));
        });
    }

    // ---------------------------------------------------------------- E32
    [Fact]
    public void ParasutDayBecomesOneInvoiceLinePerVatRateWithItsPayments()
    {
        // Each POST is stored as the path after "/v4/", a space, then the body.
        var posts = new List<string>(); string user = "muhasebe-" + Guid.NewGuid().ToString("N") + "@dukkan.example";
        Run((p, m, url, body) =>
        {
            if (url.EndsWith("/oauth/token")) return Form(body)["password"] == "pw" ? "{\"access_token\":\"T\",\"expires_in\":7200}" : "401|{\"error\":\"invalid_grant\"}";
            // Every GET returns an empty list. No contact is found, so the first POST creates one
            // (c9), the second is the invoice, and the rest are payments.
            if (m == "GET") return "{\"data\":[]}";
            posts.Add(url.Substring(url.IndexOf("/v4/") + 4) + " " + body);
            return url.EndsWith("/contacts") ? "{\"data\":{\"id\":\"c9\"}}" : url.EndsWith("/sales_invoices") ? "{\"data\":{\"id\":\"inv1\"}}" : "{\"data\":{\"id\":\"pay\"}}";
        }, (e, t) =>
        {
            // Çay is 120 at VAT 20 and Kek is 110 at VAT 10. One is sold for cash and the other by
            // card, one sale each.
            string a = Product(e, t, "Çay", 120, "86900001", 10), b = Product(e, t, "Kek", 110, "86900002", 10, "", 10);
            Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", a, "qty", 1.0)), "payment", "Nakit", "received", 120.0), t));
            Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", b, "qty", 1.0)), "payment", "Kart", "received", 110.0), t));
            Conf(e, t, "parasut", U.O("clientId", "c", "clientSecret", "s", "username", user, "password", "yanlis", "companyId", "115", "cashAccountId", "501", "bankAccountId", "502"));
            Assert.Contains("Paraşüt kimlik doğrulaması başarısız", Err(e, t, "parasut/test"));
            Conf(e, t, "parasut", U.O("password", "pw"));
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.EndsWith("(satış faturası inv1). Tahsilat: Nakit 120,00, Kredi kartı 110,00.", Res(e, t, "parasut/day", U.O("date", day)).Str("message"));
            JObj inv = Json.ParseObj(posts[1].Substring(posts[1].IndexOf(' ') + 1)).Obj("data");
            Assert.Equal("c9", inv.Obj("relationships").Obj("contact").Obj("data").Str("id"));
            // One line per VAT rate, carrying the net unit price: 110 / 1.10 = 100 at 10 and 120 /
            // 1.20 = 100 at 20, in rising rate order.
            Assert.Equal("10:100;20:100", string.Join(";", inv.Obj("relationships").Obj("details").Arr("data").Objs().Select(x => x.Obj("attributes").Num("vat_rate") + ":" + x.Obj("attributes").Num("unit_price"))));
            // Cash goes to account 501 and card to 502, with the amounts taken in.
            Assert.Equal(new[] { "501:120", "502:110" }, posts.Skip(2).Select(x => Json.ParseObj(x.Substring(x.IndexOf(' ') + 1)).Obj("data").Obj("attributes")).Select(x => x.Str("account_id") + ":" + x.Num("amount")).ToArray());
            Assert.Contains("inv1/payments", posts[2]);
            // Sending the same day a second time is refused.
            Assert.Contains("daha önce aktarıldı", Err(e, t, "parasut/day", U.O("date", day)));
        });
    }

    [Fact]
    public void ParasutTakesBothPartsOfAMixedPaymentWithinTheInvoiceAsTheServiceRoundsIt()
    {
        decimal left = 0;   // the service rounds each line and its VAT to kuruş, half away from zero
        Run((p, m, url, body) =>
        {
            // GET returns an existing contact, so only the invoice and payment requests reach the
            // branch below.
            if (url.EndsWith("/oauth/token")) return "{\"access_token\":\"T\",\"expires_in\":7200}";
            if (m == "GET") return "{\"data\":[{\"id\":\"c9\"}]}";
            JObj d = Json.ParseObj(body).Obj("data");
            if (url.EndsWith("/sales_invoices"))
                foreach (JObj x in d.Obj("relationships").Obj("details").Arr("data").Objs().Select(x => x.Obj("attributes")))
                {
                    // Each line's net is rounded half away from zero, then its VAT. For instance,
                    // a unit price of 545.4545 gives 545.45, with VAT 54.545 rounding to 54.55,
                    // 600.00 in all.
                    decimal n = Math.Round((decimal)x.Num("quantity") * (decimal)x.Num("unit_price"), 2, MidpointRounding.AwayFromZero);
                    left += n + Math.Round(n * (decimal)x.Num("vat_rate") / 100, 2, MidpointRounding.AwayFromZero);
                }
            else if ((decimal)d.Obj("attributes").Num("amount") > left) return "422|{\"errors\":[{\"detail\":\"Tahsilat tutarı faturada kalan tutarı aşıyor.\"}]}";
            else left -= (decimal)d.Obj("attributes").Num("amount");
            return "{\"data\":{\"id\":\"inv1\"}}";
        }, (e, t) =>
        {
            string a = Product(e, t, "Tepsi", 600, "86900003", 10, "", 10);
            // One 600 sale at VAT 10, paid 510 in cash and 90 by card.
            Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", a, "qty", 1.0)), "payment", "Karma", "mixedCash", 510.0, "mixedCard", 90.0), t));
            Conf(e, t, "parasut", U.O("clientId", "c", "clientSecret", "s", "username", "u@dukkan.example", "password", "pw", "companyId", "115", "cashAccountId", "501", "bankAccountId", "502"));
            Assert.EndsWith("Tahsilat: Nakit 510,00, Kredi kartı 90,00.", Res(e, t, "parasut/day", U.O("date", DateTime.Now.ToString("yyyy-MM-dd"))).Str("message"));
            // Both payments fit the rounded invoice exactly, leaving nothing open.
            Assert.Equal(0m, left);
        });
    }
}
