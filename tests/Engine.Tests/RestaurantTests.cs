/*
 * Exercises the restaurant routes end to end on an engine with a restaurant licence. Open builds a
 * Shop: two products priced 150 and 25, one section with three tables, and a cash shift opened
 * with 100. Each test then posts to the /api/restaurant/ routes through Shop.Post and checks both
 * the replies and the engine's in-memory state. Each call built with Shop.Ref reads the order's
 * current revision from state just before it is sent, so the revision check passes unless a test
 * sends a stale revision on purpose.
 */
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
using Xunit;

// E19: the restaurant routes from a logged-in engine of a restaurant licence, behind the gate.
public class RestaurantTests
{
    /// <summary>
    /// Asserts success and passes the engine's error text as the failure message.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }

    /// <summary>
    /// Asserts a refusal whose error text contains the given fragment.
    /// </summary>
    static void Refused(JObj r, string text) { Assert.False(r.Bool("ok")); Assert.Contains(text, r.Str("error")); }

    /// <summary>
    /// Holds the harness, the login token, both product ids and the created tables. R reads the
    /// restaurant part of state straight from the engine rather than through the API.
    /// </summary>
    sealed class Shop
    {
        public EngineHarness E; public string T, Kofte, Ayran; public List<JObj> Tables;
        public JObj Post(string route, JObj body) { return E.Api("POST", "/api/restaurant/" + route, body, T); }
        public JObj R { get { return E.App.State.Obj("restaurant"); } }
        /// <summary>
        /// First throws if no order in state has this id.
        /// </summary>
        public JObj Order(string id) { return R.Arr("orders").Objs().First(x => x.Str("id") == id); }
        /// <summary>
        /// Builds the body for an order-changing call: the id, the revision the order has right
        /// now, then extra fields from more as name-value pairs. more must therefore have an even
        /// length, with string names at the even positions.
        /// </summary>
        public JObj Ref(string id, params object[] more) { JObj o = Order(id); JObj b = U.O("id", id, "revision", o["revision"]); for (int i = 0; i < more.Length; i += 2) b.Set((string)more[i], more[i + 1]); return b; }
        /// <summary>
        /// Reads stock from engine state, so tests see the stock changes made by payments and
        /// closes.
        /// </summary>
        public double Stock(string id) { return E.App.State.Arr("products").Objs().First(x => x.Str("id") == id).Num("stock"); }
        public JObj TableOrder(int table, params object[] items)
        {
            // items come in productId, qty pairs, as in Ref.
            var rows = new JArr(); for (int i = 0; i < items.Length; i += 2) rows.Add(U.O("productId", items[i], "qty", items[i + 1]));
            // The table is chosen by a 0-based index into the three tables Open made.
            return Ok(Post("order", U.O("type", "table", "tableId", Tables[table].Str("id"), "items", rows))).Obj("result");
        }
    }

    static Shop Open(EngineHarness e)
    {
        var s = new Shop { E = e, T = e.Login() };
        // Köfte costs 150 a portion and Ayran 25 each, both with 10% VAT and stock 20 and 50.
        // Every total below is built from these prices.
        s.Kofte = Ok(e.Api("POST", "/api/product/save", U.O("name", "Köfte", "salePrice", 150.0, "vat", 10L, "stock", 20.0, "unit", "Porsiyon"), s.T)).Obj("product").Str("id");
        s.Ayran = Ok(e.Api("POST", "/api/product/save", U.O("name", "Ayran", "salePrice", 25.0, "vat", 10L, "stock", 50.0, "unit", "Adet"), s.T)).Obj("product").Str("id");
        string sec = Ok(s.Post("layout", U.O("action", "section", "name", "Salon"))).Obj("restaurant").Arr("sections").Objs().First().Str("id");
        // start 1 and count 3 give Masa 1 to Masa 3, the names later assertions use.
        s.Tables = Ok(s.Post("layout", U.O("action", "tables", "sectionId", sec, "prefix", "Masa", "start", 1, "count", 3, "seats", 4))).Obj("restaurant").Arr("tables").Objs().ToList();
        // Payments are recorded into this shift, so the shift's cash starts from 100.
        Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 100), s.T));
        return s;
    }

    [Fact]
    public void TableOrderIsPaidInPartsAndClosesWithStockAndShiftTotals()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            Shop s = Open(e);
            // 2 × 150 + 3 × 25 = 375, and the first order is numbered R000001.
            JObj o = s.TableOrder(0, s.Kofte, 2, s.Ayran, 3);
            Assert.Equal("R000001", o.Str("number"));
            Assert.Equal(375.0, o.Num("total"));
            // A table that already has an open order refuses a second new order.
            Refused(s.Post("order", U.O("type", "table", "tableId", s.Tables[0].Str("id"), "items", new JArr(U.O("productId", s.Ayran, "qty", 1)))), "açık sipariş var");
            // Paying by items: 2 Ayran cost 50 of the 100 received, and those 2 Ayran leave stock
            // at once, 50 to 48.
            JObj pay1 = Ok(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000001", "mode", "items", "items", new JArr(U.O("productId", s.Ayran, "qty", 2)), "payment", "Nakit", "received", 100)));
            Assert.Equal(50.0, pay1.Obj("receipt").Num("amount"));
            Assert.Equal(48.0, s.Stock(s.Ayran));
            // After 2 Ayran were paid, resending the order with 1 Ayran instead of 3 is refused.
            Refused(s.Post("order", s.Ref(o.Str("id"), "type", "table", "tableId", s.Tables[0].Str("id"), "items", new JArr(U.O("productId", s.Kofte, "qty", 2), U.O("productId", s.Ayran, "qty", 1)))), "azaltılamaz");
            // the same request id answers the stored payment without a second sale
            Assert.True(Ok(s.Post("paymentStatus", U.O("requestId", "req-0000000000000001"))).Bool("duplicate"));
            // Paying an amount: 375 − 50 − 100 = 225 remains. An amount payment moves no stock, so
            // Köfte stays at 20.
            JObj pay2 = Ok(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000002", "mode", "amount", "amount", 100, "payment", "Kart")));
            Assert.Equal(225.0, pay2.Obj("receipt").Num("remaining"));
            Assert.Equal(20.0, s.Stock(s.Kofte));
            // An equal split of 225 between 2 is 112.5 a person, so a stated 100 is refused. The
            // same request id is reused in the refused tries and still works for the accepted
            // payment below.
            Refused(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000003", "mode", "equal", "equalPeople", 2, "amount", 100, "payment", "Kart")), "Kişi başına tutar değişti");
            // A mixed payment for the rest must add up to 225: 100 + 100 is refused, and 125 + 100
            // closes the order.
            Refused(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000003", "mode", "all", "payment", "Karma", "mixedCash", 100, "mixedCard", 100)), "eşit olmalıdır");
            JObj pay3 = Ok(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000003", "mode", "all", "payment", "Karma", "mixedCash", 125, "mixedCard", 100)));
            Assert.True(pay3.Bool("closed"));
            Assert.Equal("Tamamlandı", s.Order(o.Str("id")).Str("status"));
            // Closing takes the unpaid 2 Köfte and 1 Ayran from stock: 20 − 2 = 18 and 48 − 1 =
            // 47.
            Assert.Equal(new[] { 18.0, 47.0 }, new[] { s.Stock(s.Kofte), s.Stock(s.Ayran) });
            JObj shift = e.Api("GET", "/api/cash/active", null, s.T).Obj("active");
            // Expected cash is 100 opening + 50 + 125 = 275, and card is 100 + 100 = 200. Each of
            // the three payments counts as a sale.
            Assert.Equal(new[] { 275.0, 200.0, 3.0 }, new[] { shift.Num("expectedCash"), shift.Num("cardTotal"), shift.Num("salesCount") });
        }
    }

    [Fact]
    public void CancellingTheLastPaymentReopensTheOrderAndCancelRefusesAPaidOrder()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            Shop s = Open(e);
            string cid = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Veli", "limit", 1000), s.T)).Obj("customer").Str("id");
            JObj o = s.TableOrder(1, s.Kofte, 1);
            // A Veresiye payment without a customerId is refused.
            Refused(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000010", "mode", "all", "payment", "Veresiye")), "müşteri seçin");
            // 50 of the 150 order goes on the customer's account, so the balance becomes 50.
            JObj pay = Ok(s.Post("payment", s.Ref(o.Str("id"), "requestId", "req-0000000000000010", "mode", "amount", "amount", 50, "payment", "Veresiye", "customerId", cid)));
            Assert.Equal(50.0, e.App.State.Arr("customers").Objs().First().Num("balance"));
            // An order with a payment taken cannot be cancelled through the status route.
            Refused(s.Post("status", s.Ref(o.Str("id"), "status", "İptal", "reason", "x")), "Ödeme alınmış adisyon iptal edilemez");
            // Cancelling the payment's sale with approval removes the account charge and reopens
            // the order.
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", pay.Obj("receipt").Str("id")), s.T, new Dictionary<string, string> { { "X-Belrevex-Approve", "1453" } }));
            Assert.Equal(0.0, e.App.State.Arr("customers").Objs().First().Num("balance"));
            // the reopened order stands at "Serviste", from where only a cancel is allowed
            Assert.Equal("Serviste", s.Order(o.Str("id")).Str("status"));
            // From Serviste, going back to Hazırlanıyor is refused as an invalid transition.
            Refused(s.Post("status", s.Ref(o.Str("id"), "status", "Hazırlanıyor")), "geçişi geçersiz");
            Ok(s.Post("status", s.Ref(o.Str("id"), "status", "İptal", "reason", "Müşteri vazgeçti")));
            Assert.True(s.Order(o.Str("id")).Bool("closed"));
            // The cancel is logged in voids89 as kind adisyon, with the order's full 150.
            Assert.Contains(s.R.Arr("voids89").Objs(), v => v.Str("kind") == "adisyon" && v.Num("amount") == 150);
        }
    }

    [Fact]
    public void MoveTransferMergeComplimentaryAndGuestsKeepTheBillRight()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            Shop s = Open(e);
            // Order a is 375 on Masa 1; order b is 1 Ayran = 25 on Masa 2.
            JObj a = s.TableOrder(0, s.Kofte, 2, s.Ayran, 3), b = s.TableOrder(1, s.Ayran, 1);
            // Moving onto a table that holds another open order is refused.
            Refused(s.Post("move", s.Ref(b.Str("id"), "tableId", s.Tables[0].Str("id"))), "Hedef masa dolu");
            // Tables[2] is Masa 3, which now holds b.
            Assert.Equal("Masa 3", Ok(s.Post("move", s.Ref(b.Str("id"), "tableId", s.Tables[2].Str("id")))).Obj("result").Str("tableName"));
            // Moving 1 Köfte to Masa 3 adds it to b, the order already there: the source drops to
            // 375 − 150 = 225 and the target rises to 25 + 150 = 175.
            JObj moved = Ok(s.Post("transfer", s.Ref(a.Str("id"), "tableId", s.Tables[2].Str("id"), "items", new JArr(U.O("productId", s.Kofte, "qty", 1))))).Obj("result");
            Assert.Equal(new[] { 225.0, 175.0 }, new[] { moved.Obj("source").Num("total"), moved.Obj("target").Num("total") });
            // A merge needs the revisions of both orders. b's revision is read from state here,
            // the same way Ref reads a's.
            Ok(s.Post("merge", s.Ref(a.Str("id"), "sourceId", b.Str("id"), "sourceRevision", s.Order(b.Str("id"))["revision"])));
            // 225 + 175 = 400. b is kept with status Birleştirildi rather than removed.
            Assert.Equal(400.0, s.Order(a.Str("id")).Num("total"));
            Assert.Equal("Birleştirildi", s.Order(b.Str("id")).Str("status"));
            // Making one Ayran complimentary lowers the total by its 25, to 375.
            JObj c = Ok(s.Post("complimentary", s.Ref(a.Str("id"), "productId", s.Ayran, "qty", 1, "reason", "Müdavim"))).Obj("result");
            Assert.Equal(375.0, c.Num("total"));
            // Once a complimentary has been applied, transferring that product is refused.
            Refused(s.Post("transfer", s.Ref(a.Str("id"), "tableId", s.Tables[1].Str("id"), "items", new JArr(U.O("productId", s.Ayran, "qty", 1)))), "ikram uygulanmış");
            Assert.Equal(3L, Ok(s.Post("guests", s.Ref(a.Str("id"), "guests", 3))).Obj("result").Int("guests"));
            // Revision 1 is stale after the changes above, so the move is refused.
            Refused(s.Post("move", U.O("id", a.Str("id"), "revision", 1, "tableId", s.Tables[1].Str("id"))), "başka bir işlemde değişti");
            // The preview applies a 10% discount to 375, shown as 37,50, and lists the
            // complimentary Ayran as −25,00.
            JArr lines = Ok(s.Post("adisyonPreview", s.Ref(a.Str("id"), "discountMode", "percent", "discountPercent", 10))).Arr("lines");
            Assert.Contains(lines.Cast<string>(), l => l.StartsWith("İSKONTO") && l.Contains("37,50"));
            Assert.Contains(lines.Cast<string>(), l => l.Contains("İKRAM 1 Adet") && l.Contains("-25,00"));
        }
    }

    [Fact]
    public void DeliveryFillsTheAddressBookTakesACourierAndPrintsItsSlip()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            Shop s = Open(e);
            // A delivery without a phone and an address is refused.
            Refused(s.Post("order", U.O("type", "delivery", "customerName", "Mehmet", "items", new JArr(U.O("productId", s.Kofte, "qty", 1)))), "Gerekli alanı");
            JObj d = Ok(s.Post("order", U.O("type", "delivery", "customerName", "Mehmet", "phone", "+90 532 111 22 33", "address", "Cad. 1", "payPlan45", "Kart", "items", new JArr(U.O("productId", s.Kofte, "qty", 1))))).Obj("result");
            // The same phone number written in another format, with its result left unchecked. The
            // address book keeps one entry for both, holding this later name and address.
            s.Post("order", U.O("type", "delivery", "customerName", "Mehmet B", "phone", "0532 111 22 33", "address", "Cad. 2", "items", new JArr(U.O("productId", s.Ayran, "qty", 1))));
            JObj entry = s.R.Arr("addresses").Objs().Single();
            Assert.Equal(new[] { "Mehmet B", "Cad. 2" }, new[] { entry.Str("name"), entry.Str("address") });
            // Courier assignment is refused until the courier feature is switched on.
            Refused(s.Post("courier", s.Ref(d.Str("id"), "courier", "Can")), "Kurye takibi özelliği kapalı");
            Ok(s.Post("features", U.O("courier", true, "reservations", true)));
            Assert.Equal("Can", Ok(s.Post("courier", s.Ref(d.Str("id"), "courier", "Can"))).Obj("result").Str("courier89"));
            // Equal warning and late minute values are refused.
            Refused(s.Post("features", U.O("warnMinutes", 30, "lateMinutes", 30)), "sarı uyarı");
            // The status moves one step at a time: Hazırlanıyor, then Hazır, then Yolda.
            Ok(s.Post("status", s.Ref(d.Str("id"), "status", "Hazırlanıyor")));
            Ok(s.Post("status", s.Ref(d.Str("id"), "status", "Hazır")));
            Assert.Equal("Yolda", Ok(s.Post("status", s.Ref(d.Str("id"), "status", "Yolda"))).Obj("result").Str("status"));
            // the slip and the preparation slip print on the default printer (the CUPS queue)
            Ok(s.Post("deliverySlip", U.O("id", d.Str("id"))));
            // Printing the delivery slip stamps slipPrintedAt45 on the order.
            Assert.True(s.Order(d.Str("id")).Has("slipPrintedAt45"));
            Ok(s.Post("print", U.O("id", d.Str("id"))));
            JObj adr = Ok(s.Post("address", U.O("name", "Zeynep", "phone", "05550000000", "address", "Sok. 2"))).Obj("result");
            // Deleting the address just added leaves only the single entry made by the two
            // deliveries.
            Ok(s.Post("addressDelete", U.O("id", adr.Str("id"))));
            Assert.Single(s.R.Arr("addresses"));
            JObj r = Ok(s.Post("reservation", U.O("name", "Ayşe", "guests", 4, "at", "2026-12-20 19:30", "tableId", s.Tables[2].Str("id")))).Obj("result");
            // The reservation time is sent with a space and comes back with a T between the date
            // and the time.
            Assert.Equal("2026-12-20T19:30", r.Str("at"));
            // statusOnly changes just the status of the existing reservation.
            Assert.Equal("Geldi", Ok(s.Post("reservation", U.O("id", r.Str("id"), "statusOnly", true, "status", "Geldi"))).Obj("result").Str("status"));
        }
    }

    [Fact]
    public void LayoutAndColoursAreForTheManagerAndAMarketLicenceIsRefused()
    {
        using (var e = new EngineHarness("restaurant"))
        {
            Shop s = Open(e);
            s.TableOrder(0, s.Ayran, 1);
            // A table with an open order cannot be deleted.
            Refused(s.Post("layout", U.O("action", "tableDelete", "id", s.Tables[0].Str("id"))), "Açık adisyonu bulunan masa");
            // start 3 with count 2 would create Masa 3 and Masa 4. Masa 3 already exists, so the
            // request is refused and the error names it.
            Refused(s.Post("layout", U.O("action", "tables", "sectionId", s.Tables[0].Str("sectionId"), "prefix", "Masa", "start", 3, "count", 2, "seats", 4)), "Masa 3 zaten var");
            // Tables[1], Masa 2, has no order and can be deleted.
            Ok(s.Post("layout", U.O("action", "tableDelete", "id", s.Tables[1].Str("id"))));
            // Colours must be hex: "red" is refused, and upper-case hex is stored in lower case.
            Refused(s.Post("colors", U.O("free", "#00ff00", "occupied", "red", "ready", "#0000ff")), "geçerli bir renk");
            Assert.Equal("#00ff00", Ok(s.Post("colors", U.O("free", "#00FF00", "occupied", "#ff0000", "ready", "#0000ff"))).Obj("restaurant").Obj("tableColors").Str("free"));
            // Switching the business to market is refused while restaurant orders are open.
            Refused(e.Api("POST", "/api/business/sector", U.O("sector", "market"), s.T), "açık restoran siparişlerini");
            // A Kasiyer user, for whom colours and layout are refused as manager-only.
            Ok(e.Api("POST", "/api/user/save", U.O("username", "garson", "displayName", "Garson G", "role", "Kasiyer", "password", "1234", "active", true), s.T));
            string k = e.Login("garson", "1234");
            Refused(e.Api("POST", "/api/restaurant/colors", U.O("free", "#00ff00", "occupied", "#ff0000", "ready", "#0000ff"), k), "yönetici");
            Refused(e.Api("POST", "/api/restaurant/layout", U.O("action", "options", "columns", 4), k), "yönetici");
        }
        // An engine with a market licence refuses even reading the restaurant state.
        using (var e = new EngineHarness("market"))
        {
            string t = e.Login();
            Refused(e.Api("GET", "/api/restaurant/state", null, t), "Restoran iş koluna ait değil");
        }
    }
}
