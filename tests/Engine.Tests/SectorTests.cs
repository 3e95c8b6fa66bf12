/*
 * Runs the engine's sector and operations routes end to end through an in-process EngineHarness.
 * Each test logs in, seeds products, customers and shifts through the same API, drives the routes
 * under test, and then checks both the JSON replies and the engine's shared state collections. The
 * small static helpers turn a POST, a success or refusal check, or a state lookup into one line.
 * Each test creates and disposes its own harness, so the tests share no data.
 */
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
using Xunit;

// E16 f28 field sales, f29 approval password, f30 supplier invoices; E17 f91; E18 s22 sector
// records and the operations routes: each run from a logged-in engine behind the licence gate.
public class SectorTests
{
    /// <summary>
    /// Asserts the reply's ok flag and uses its error text as the failure message, so a refused
    /// call shows why it failed. It returns the reply so callers can chain Obj(...) onto it.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }

    /// <summary>
    /// Matches only a fragment of the error text, so the test holds as long as that fragment is
    /// still in the engine's message.
    /// </summary>
    static void Refused(JObj r, string text) { Assert.False(r.Bool("ok")); Assert.Contains(text, r.Str("error")); }

    /// <summary>
    /// Creates a product with 20% VAT and unit Adet through the normal save route and returns the
    /// new id.
    /// </summary>
    static string Product(EngineHarness e, string t, string name, double price, double stock)
    {
        return Ok(P(e, t, "/api/product/save", "name", name, "salePrice", price, "vat", 20L, "stock", stock, "unit", "Adet")).Obj("product").Str("id");
    }

    /// <summary>
    /// Reads stock straight from the engine state rather than through the API, so the check sees
    /// exactly what a route wrote.
    /// </summary>
    static double Stock(EngineHarness e, string id) { return Find(e, "products", id).Num("stock"); }

    /// <summary>
    /// Returns expectedCash of the active cash shift, so it is only meaningful after
    /// /api/cash/open.
    /// </summary>
    static double Cash(EngineHarness e, string t) { return e.Api("GET", "/api/cash/active", null, t).Obj("active").Num("expectedCash"); }

    /// <summary>
    /// Uses LINQ First, so it throws if no record with that id exists.
    /// </summary>
    static JObj Find(EngineHarness e, string coll, string id) { return e.App.State.Arr(coll).Objs().First(x => x.Str("id") == id); }

    /// <summary>
    /// Builds the request body from alternating key and value arguments and posts it under the
    /// given session.
    /// </summary>
    static JObj P(EngineHarness e, string session, string path, params object[] body) { return e.Api("POST", path, U.O(body), session); }

    /// <summary>
    /// Builds the header that carries the operation password for routes guarded by approval.
    /// </summary>
    static Dictionary<string, string> Approve(string pass) { return new Dictionary<string, string> { { "X-Belrevex-Approve", pass } }; }

    [Fact]
    public void FieldSalesSyncPostsEachEntryOnceAndLogsFailures()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string p = Product(e, t, "Şeker", 20, 50);
            Ok(P(e, t, "/api/cash/open", "openingCash", 100));
            string cid = Ok(P(e, t, "/api/customer/save", "name", "Veli")).Obj("customer").Str("id");
            e.App.State.Arr("customers").Objs().First().Set("balance", 50.0);
            var user = U.O("id", "m1", "name", "Ali", "username", "ali");
            var entries = new JArr(
                U.O("id", "entry-0001", "type", "collection", "customerId", cid, "amount", 80, "payment", "Nakit"),
                U.O("id", "entry-0002", "type", "order", "customerId", cid, "payment", "Veresiye", "items", new JArr(U.O("productId", p, "qty", 2))),
                U.O("id", "bad", "type", "collection", "customerId", cid, "amount", 1),
                // a field sale re-enters the full /api/sale pipeline, whose licence gate refuses here
                U.O("id", "entry-0003", "type", "sale", "payment", "Nakit", "items", new JArr(U.O("productId", p, "qty", 1))));
            // Calls the mobile sync with a user object directly instead of going through a session
            // route.
            JObj r = e.App.InvokeF28Mobile(user, "sync", U.O("entries", entries));
            JArr res = r.Arr("results");
            // Results come back in entry order: the 80 collection and the 2 × 20 credit order
            // succeed, and the entry with id bad is rejected for its id.
            Assert.True(res.Objs().ElementAt(0).Bool("ok") && res.Objs().ElementAt(1).Bool("ok"));
            Assert.Equal("Kayıt kimliği geçersiz.", res.Objs().ElementAt(2).Str("error"));
            Assert.False(res.Objs().ElementAt(3).Bool("ok"));
            Assert.Empty(e.App.State.Arr("sales"));
            // Takes a fresh session before reading the results back through the API.
            t = e.Login();
            // the balance is clamped at zero; only cash goes into the open shift
            Assert.Equal(0.0, Find(e, "customers", cid).Num("balance"));
            // 100 opening cash plus the 80 cash collection; the credit order adds nothing to the
            // drawer.
            Assert.Equal(180.0, Cash(e, t));
            JObj delivery = e.App.State.Obj("f26").Arr("deliveries").Objs().Single();
            Assert.True(delivery.Bool("fieldCredit"));
            // The credit order becomes one f26 delivery flagged fieldCredit, with total 2 × 20 =
            // 40.
            Assert.Equal(40.0, delivery.Num("total"));
            // a resend of an entry already done answers the same row and posts nothing again
            e.App.InvokeF28Mobile(user, "sync", U.O("entries", new JArr(entries.Objs().First())));
            Assert.Equal(180.0, Cash(e, t));
            // The log count and the final error status are checked after both sync calls.
            JObj st = Ok(e.Api("GET", "/api/f28/state", null, t));
            Assert.Equal(4, st.Arr("log").Count);
            Assert.Equal("error", st.Arr("log").Objs().Last().Str("status"));
        }
    }

    [Fact]
    public void ApprovalPasswordGuardsProtectedRoutesAndCanBeChanged()
    {
        using (var e = new EngineHarness())
        {
            // The approval password starts out as 1453, the value used as "current" below and for
            // cancels in the other tests.
            string t = e.Login();
            string p = Product(e, t, "Çay", 10, 5);
            // Without the header the delete is answered with status 403 and an approval object
            // naming the action, not carried out.
            JObj ask = P(e, t, "/api/product/delete", "id", p);
            Assert.Equal(403L, ask.Int("_status"));
            Assert.Equal("Ürün silme", ask.Obj("approval").Str("action"));
            Assert.True(e.Api("POST", "/api/product/delete", U.O("id", p), t, Approve("yanlis")).Obj("approval").Bool("wrong"));
            // A password change needs the correct current password and a matching repeat.
            Refused(P(e, t, "/api/f29/password", "current", "yanlis", "new", "5678", "repeat", "5678"), "Mevcut işlem şifresi hatalı");
            Refused(P(e, t, "/api/f29/password", "current", "1453", "new", "5678", "repeat", "5679"), "aynı değil");
            Ok(P(e, t, "/api/f29/password", "current", "1453", "new", "5678", "repeat", "5678"));
            Ok(e.Api("POST", "/api/product/delete", U.O("id", p), t, Approve("5678")));
            Assert.Empty(e.App.State.Arr("products"));
            // five wrong passwords lock even the right one out
            for (int i = 0; i < 5; i++) e.Api("POST", "/api/product/delete", U.O("id", p), t, Approve("x" + i));
            Assert.True(e.Api("POST", "/api/product/delete", U.O("id", p), t, Approve("5678")).Obj("approval").Bool("locked"));
        }
    }

    [Fact]
    public void SupplierInvoiceMovesStockAndLedgerAndIsReversedOnEditAndDelete()
    {
        using (var e = new EngineHarness())
        {
            // Payments are stored as negative ledger amounts and invoices as signed amounts, so
            // the ledger sum is the supplier balance.
            string t = e.Login();
            string p = Product(e, t, "Şeker", 20, 50);
            string sid = Ok(P(e, t, "/api/f30/supplier/save", "name", "Toptan A")).Obj("result").Str("id");
            var inv = U.O("supplierId", sid, "invoiceNo", "F1", "date", "2026-01-05", "vatIncluded", false, "updatePurchasePrice", true, "discount", 10,
                "items", new JArr(U.O("productId", p, "name", "Şeker", "qty", 10, "price", 5, "vat", 20)));
            JObj saved = Ok(e.Api("POST", "/api/f30/invoice/save", inv, t)).Obj("result").Obj("invoice");
            // The expected 50 matches 10 × 5 = 50 net, 60 with 20% VAT, less the discount of 10.
            Assert.Equal(50.0, saved.Num("total"));
            // The purchase raises stock from 50 to 60.
            Assert.Equal(60.0, Stock(e, p));
            // Saving the same supplier and invoice number again without an id is refused as
            // already registered.
            Refused(e.Api("POST", "/api/f30/invoice/save", inv, t), "zaten kayıtlı");
            // Setting the id turns the save into an edit. The kind becomes a return (iade) with
            // qty 4 and no discount.
            inv.Set("id", saved.Str("id")).Set("kind", "iade").Set("discount", 0).Arr("items").Objs().First().Set("qty", 4);
            JObj f30 = Ok(e.Api("POST", "/api/f30/invoice/save", inv, t)).Obj("f30");
            // The edit first undoes the original +10 and then applies the return of −4: 50 − 4 =
            // 46.
            Assert.Equal(46.0, Stock(e, p));
            // The return's single ledger row is −(4 × 5 × 1.2) = −24. It replaces the original
            // invoice row rather than adding a second one.
            Assert.Equal(-24.0, f30.Arr("ledger").Objs().Single().Num("amount"));
            Refused(P(e, t, "/api/f30/entry/delete", "id", f30.Arr("ledger").Objs().Single().Str("id")), "Fatura kaydı buradan silinmez");
            // The 30 cash payment is stored as −30. With no cash shift open here, the reply
            // carries a warning about the shift.
            JObj entry = Ok(P(e, t, "/api/f30/entry/save", "supplierId", sid, "type", "Ödeme", "amount", 30, "method", "Nakit")).Obj("result");
            Assert.Equal(-30.0, entry.Obj("entry").Num("amount"));
            Assert.Contains("vardiyası", entry.Str("warning"));
            // Deleting the invoice reverses the return's −4, bringing stock back to 50. It removes
            // the invoice's ledger row and leaves only the payment.
            f30 = Ok(P(e, t, "/api/f30/invoice/delete", "id", saved.Str("id"))).Obj("f30");
            Assert.Equal(50.0, Stock(e, p));
            Assert.Empty(f30.Arr("invoices"));
            Assert.Single(f30.Arr("ledger"));
        }
    }

    [Fact]
    public void CouponsGiftChequesSerialsAndInstallmentsFollowTheSaleAndItsCancel()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string phone = Product(e, t, "Telefon", 100, 5), sugar = Product(e, t, "Şeker", 20, 50);
            Ok(P(e, t, "/api/cash/open", "openingCash", 100));
            // The limit of 10000 lets the 200 credit sale of phones below pass.
            string cid = Ok(P(e, t, "/api/customer/save", "name", "Veli", "limit", 10000)).Obj("customer").Str("id");
            Ok(P(e, t, "/api/f91/coupon/save", "code", "yaz-10", "type", "amount", "amount", 30, "maxUses", 1, "minTotal", 20));
            // The code check ignores case and the dash. A fixed 30 coupon on a total of 20 is
            // capped at 19.99, so 0.01 is still payable.
            Assert.Equal(19.99, Ok(P(e, t, "/api/f91/coupon/check", "couponCode", "YAZ10", "total", 20)).Obj("result").Num("amount"));
            // Two sugars are 40; the 30 coupon leaves a total of 10.
            JObj s1 = Ok(P(e, t, "/api/sale", "payment", "Nakit", "couponCode", "yaz10", "payExact", true, "items", new JArr(U.O("productId", sugar, "qty", 2)))).Obj("sale");
            Assert.Equal(10.0, s1.Num("total"));
            // With maxUses 1, a second use is refused while the first sale stands.
            Refused(P(e, t, "/api/sale", "payment", "Nakit", "couponCode", "YAZ10", "payExact", true, "items", new JArr(U.O("productId", sugar, "qty", 2))), "hakkı bitti");
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", s1.Str("id")), t, Approve("1453")));
            // Cancelling the sale gives the coupon use back, so the count returns to 0.
            Assert.Equal(0L, e.App.InitializeF91().Arr("coupons").Objs().Single().Int("uses"));

            string code = Ok(P(e, t, "/api/f91/gift/issue", "amount", 30, "payment", "Kart")).Obj("result").Str("code");
            // The 40 sale paid with the 30 gift cheque uses up its whole balance, shown as
            // giftPaid 30.
            JObj s2 = Ok(P(e, t, "/api/sale", "payment", "Hediye çeki", "giftCode", code, "payExact", true, "items", new JArr(U.O("productId", sugar, "qty", 2)))).Obj("sale");
            Assert.Equal(30.0, s2.Num("giftPaid"));
            Refused(P(e, t, "/api/f91/gift/check", "giftCode", code), "bakiye kalmadı");
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", s2.Str("id")), t, Approve("1453")));
            // The cancel restores the cheque's full 30 balance.
            Assert.Equal(30.0, Ok(P(e, t, "/api/f91/gift/check", "giftCode", code)).Obj("result").Num("balance"));

            // The unknown id yok in the list does not make the call fail.
            Ok(P(e, t, "/api/f91/serial/products", "ids", new JArr(phone, "yok")));
            JObj s3 = Ok(P(e, t, "/api/sale", "payment", "Veresiye", "customerId", cid, "items", new JArr(U.O("productId", phone, "qty", 2, "serials", new JArr("SN1", "SN2"))))).Obj("sale");
            // Serial lookup ignores case, so sn2 matches the SN2 already sold on credit.
            Refused(P(e, t, "/api/sale", "payment", "Nakit", "payExact", true, "items", new JArr(U.O("productId", phone, "qty", 1, "serials", new JArr("sn2")))), "daha önce satılmış");
            Assert.Equal("Telefon", Ok(P(e, t, "/api/f91/serial/find", "serial", "sn1")).Obj("result").Str("productName"));

            JObj plan = Ok(P(e, t, "/api/f91/inst/create", "saleId", s3.Str("id"), "count", 3, "firstDate", "2026-01-31", "intervalDays", 30)).Obj("result");
            // The 200 credit sale is split into three parts of 66.66. The last part takes the
            // rest: 200 − 133.32 = 66.68.
            Assert.Equal(new[] { 66.66, 66.66, 66.68 }, plan.Arr("parts").Objs().Select(x => x.Num("amount")));
            // The due dates step by calendar month and stick to the month's last day. Adding a raw
            // 30 days to 31 January would give 2 March, not 28 February.
            Assert.Equal(new[] { "2026-01-31", "2026-02-28", "2026-03-31" }, plan.Arr("parts").Objs().Select(x => x.Str("due")));
            // A sale that already has a plan cannot get another one.
            Refused(P(e, t, "/api/f91/inst/create", "saleId", s3.Str("id"), "firstDate", "2026-02-01"), "zaten taksitlendirilmiş");
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", s3.Str("id")), t, Approve("1453")));
            // The cancel marks the plan İptal and removes the 200 from the customer balance.
            Assert.Equal("İptal", e.App.InitializeF91().Arr("installments").Objs().Single().Str("status"));
            Assert.Equal(0.0, Find(e, "customers", cid).Num("balance"));
        }
    }

    [Fact]
    public void TimeClockWarehousesBonusAndTheManagerOnlyOperations()
    {
        // The logged-in account is the first user, while a second account with role Kasiyer is
        // created for the permission checks.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string p = Product(e, t, "Şeker", 20, 10);
            Ok(P(e, t, "/api/user/save", "username", "kasa", "displayName", "Kasiyer K", "role", "Kasiyer", "password", "1234", "active", true));
            string k = e.Login("kasa", "1234");
            foreach (string op in new[] { "coupon/save", "wh/save" })
                Refused(e.Api("POST", "/api/f91/" + op, new JObj(), k), "yönetici yetkisi");
            JObj shift = Ok(e.Api("POST", "/api/f91/time/in", new JObj(), k)).Obj("result");
            // The shift takes the user's displayName, not the username.
            Assert.Equal("Kasiyer K", shift.Str("userName"));
            // A second clock-in without a clock-out is refused.
            Refused(e.Api("POST", "/api/f91/time/in", new JObj(), k), "zaten başlatılmış");
            Ok(e.Api("POST", "/api/f91/time/out", new JObj(), k));
            // A manager edit whose out time is earlier than its in time is refused.
            Refused(P(e, t, "/api/f91/time/edit", "id", shift.Str("id"), "in", "2026-01-05T10:00", "out", "2026-01-05T09:00"), "Çıkış girişten önce");

            string wh = Ok(P(e, t, "/api/f91/wh/save", "name", "Depo")).Obj("result").Str("id");
            // main names the product's own stock of 10, so moving 11 is refused.
            Refused(P(e, t, "/api/f91/wh/transfer", "from", "main", "to", wh, "items", new JArr(U.O("productId", p, "qty", 11))), "yeterli stok yok");
            // two lines of one product are checked together against the source stock
            Refused(P(e, t, "/api/f91/wh/transfer", "from", "main", "to", wh, "items", new JArr(U.O("productId", p, "qty", 6), U.O("productId", p, "qty", 6))), "yeterli stok yok");
            // Both refused transfers left the stock untouched.
            Assert.Equal(10.0, Stock(e, p));
            JObj f91 = Ok(P(e, t, "/api/f91/wh/transfer", "from", "main", "to", wh, "items", new JArr(U.O("productId", p, "qty", 4)))).Obj("f91");
            // The warehouse's stock is kept in whStock, keyed by warehouse id and then product id.
            Assert.Equal(4.0, f91.Obj("whStock").Obj(wh).Num(p));
            Assert.Equal(6.0, Stock(e, p));
            // Moving stock out of main also writes a stock movement of −4.
            Assert.Contains(e.App.State.Arr("stockMovements").Objs(), m => m.Str("productId") == p && m.Num("quantity") == -4);
            // A warehouse that still holds stock cannot be deleted, so the 4 units are moved back
            // first.
            Refused(P(e, t, "/api/f91/wh/delete", "id", wh), "Depoda ürün var");
            Ok(P(e, t, "/api/f91/wh/transfer", "from", wh, "to", "main", "items", new JArr(U.O("productId", p, "qty", 4))));
            Assert.Empty(Ok(P(e, t, "/api/f91/wh/delete", "id", wh)).Obj("f91").Arr("warehouses"));

            string uid = e.App.State.Arr("users").Objs().First().Str("id");
            // Rates keyed by an unknown user id are dropped, so only the real user keeps a rate.
            JObj rates = Ok(P(e, t, "/api/f91/prim/save", "rates", U.O(uid, 5, "yok", 7))).Obj("f91").Obj("primRates");
            Assert.Equal(new[] { uid }, rates.Keys.ToArray());
        }
    }

    [Fact]
    public void SectorRecordsNumberLinkToTheSaleDrawLotsAndUndoOnCancel()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string p = Product(e, t, "İlaç", 10, 20);
            // With no sector chosen, the kind reported is market.
            Assert.Equal("market", Ok(e.Api("GET", "/api/s22/kinds", null, t)).Str("kind"));
            // An appointment needs a time as well as a date.
            Refused(P(e, t, "/api/s22/save", "col", "appointments", "item", U.O("date", "2026-01-05")), "saatini");
            JObj ap = Ok(P(e, t, "/api/s22/save", "col", "appointments", "item", U.O("date", "2026-01-05", "time", "10:00", "customerName", "Ali"))).Obj("item");
            // The first appointment is numbered RND-000001.
            Assert.Equal("RND-000001", ap.Str("no"));
            string a = Ok(P(e, t, "/api/s22/save", "col", "lots", "item", U.O("productId", p, "lot", "A", "expiry", "2026-03-01", "qty", 3))).Obj("item").Str("id");
            string b = Ok(P(e, t, "/api/s22/save", "col", "lots", "item", U.O("productId", p, "lot", "B", "expiry", "2026-01-01", "qty", 10))).Obj("item").Str("id");
            // Selling 12 with lot A and a reference that links the appointment, marking it
            // Tamamlandı.
            JObj sale = Ok(P(e, t, "/api/sale", "payment", "Nakit", "payExact", true, "s22Ref", U.O("col", "appointments", "id", ap.Str("id"), "status", "Tamamlandı"),
                "items", new JArr(U.O("productId", p, "qty", 12, "lot", "A")))).Obj("sale");
            JArr lots = Ok(P(e, t, "/api/s22/list", "col", "lots")).Arr("items");
            // Lot A gives all of its 3 units and the other 9 come from lot B, leaving 10 − 9 = 1.
            Assert.Equal(new[] { 0.0, 1.0 }, lots.Objs().Select(x => x.Num("qty")));
            JObj linked = Ok(P(e, t, "/api/s22/list", "col", "appointments")).Arr("items").Objs().Single();
            Assert.Equal(sale.Str("id"), linked.Str("saleId"));
            // An appointment linked to a sale cannot be deleted while that sale stands.
            Refused(P(e, t, "/api/s22/delete", "col", "appointments", "id", ap.Str("id")), "Satışı yapılmış");
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", sale.Str("id")), t, new Dictionary<string, string> { { "X-Belrevex-Approve", "1453" } }));
            lots = Ok(P(e, t, "/api/s22/list", "col", "lots")).Arr("items");
            // The cancel puts 3 and 10 back into the lots and frees the appointment for deletion.
            Assert.Equal(new[] { 3.0, 10.0 }, lots.Objs().Select(x => x.Num("qty")));
            Ok(P(e, t, "/api/s22/delete", "col", "appointments", "id", ap.Str("id")));
            string svc = Ok(P(e, t, "/api/s22/service", "name", "Tıraş")).Obj("product").Str("id");
            // A service name that differs only in case returns the existing product instead of
            // creating a new one.
            Assert.Equal(svc, Ok(P(e, t, "/api/s22/service", "name", "tıraş")).Obj("product").Str("id"));
        }
    }

    [Fact]
    public void OperationsRoutesBatchCountProduceOrderAndCash()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string a = Product(e, t, "Çay", 10, 5), b = Product(e, t, "Şeker", 12.5, 50);
            string sid = Ok(P(e, t, "/api/f30/supplier/save", "name", "Toptan A")).Obj("result").Str("id");
            // The id a is listed twice but raised once: 10 → 11 rather than 12.1, and 12.5 →
            // 13.75.
            Ok(P(e, t, "/api/operations/products/batch", "ids", new JArr(a, b, a), "mode", "price", "field", "salePrice", "operation", "percent", "value", 10));
            Assert.Equal(new[] { 11.0, 13.75 }, new[] { Find(e, "products", a).Num("salePrice"), Find(e, "products", b).Num("salePrice") });
            // The count carries the stock the counter saw. An expectedStock of 4 against the
            // actual 5 is refused as changed stock.
            Refused(P(e, t, "/api/operations/inventory/save", "items", new JArr(U.O("productId", a, "quantity", 7, "expectedStock", 4))), "Stok değişti");
            Ok(P(e, t, "/api/operations/inventory/save", "items", new JArr(U.O("productId", a, "quantity", 7, "expectedStock", 5))));
            Assert.Equal(7.0, Stock(e, a));
            // One unit of a uses 0.5 of b.
            Ok(P(e, t, "/api/operations/recipe/save", "productId", a, "items", new JArr(U.O("productId", b, "quantity", 0.5))));
            // Producing 101 needs 50.5 of b, more than the 50 in stock.
            Refused(P(e, t, "/api/operations/recipe/save", "productId", a, "action", "produce", "quantity", 101), "stoğu yetersiz");
            Ok(P(e, t, "/api/operations/recipe/save", "productId", a, "action", "produce", "quantity", 4));
            // Producing 4 gives 7 + 4 = 11 of a and uses 4 × 0.5 = 2 of b, leaving 48.
            Assert.Equal(new[] { 11.0, 48.0 }, new[] { Stock(e, a), Stock(e, b) });
            // 3 × 4.1666 = 12.4998, which is expected back as 12.5.
            Assert.Equal(12.5, Ok(P(e, t, "/api/operations/order/save", "supplierId", sid, "items", new JArr(U.O("productId", b, "quantity", 3, "price", 4.1666)))).Obj("order").Num("total"));
            // A cash expense needs an open cash shift.
            Refused(P(e, t, "/api/operations/cash/entry", "type", "Gider", "amount", 5, "category", "Çay"), "vardiyasını açın");
            Ok(P(e, t, "/api/cash/open", "openingCash", 100));
            Ok(P(e, t, "/api/operations/cash/entry", "type", "Gider", "amount", 20.5, "category", "Çay"));
            // The supplier owes nothing yet, so a payment of 10 would exceed the debt.
            Refused(P(e, t, "/api/operations/supplier/entry", "supplierId", sid, "type", "Ödeme", "amount", 10, "method", "Nakit"), "borcunu aşamaz");
            Ok(P(e, t, "/api/operations/supplier/entry", "supplierId", sid, "type", "Devir borcu", "amount", 100, "method", "Devir", "note", "açılış"));
            Ok(P(e, t, "/api/operations/supplier/entry", "supplierId", sid, "type", "Ödeme", "amount", 40, "method", "Nakit"));
            // 100 opening − 20.5 expense − 40 supplier payment = 39.5.
            Assert.Equal(39.5, Cash(e, t));
            // The 100 opening debt less the 40 payment stored as −40 gives 60.
            Assert.Equal(60.0, e.App.State.Arr("supplierLedger").Objs().Sum(x => x.Num("amount")));
            // The print-center and label settings only have to save without error.
            Ok(P(e, t, "/api/operations/print-center/save", "version", 1, "shelf", new JObj()));
            Ok(P(e, t, "/api/operations/labels/save", "width", 50, "height", 30, "margin", 2, "gap", 2, "fontSize", 9, "priceSize", 16, "paper", "Roll", "format", "EAN13", "priceLevel", 2));
        }
    }

    [Fact]
    public void EInvoiceImportAddsProductsAndStockOnlyOnce()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string p = Product(e, t, "Şeker", 20, 50);
            // The first line names a new product; the second adds 5 to the existing one.
            var body = U.O("invoiceNo", "abc2026", "invoiceDate", "2026-01-05", "supplierName", "Tedarik AŞ", "supplierTaxId", "1234567890", "fileHash", new string('a', 64), "currency", "TRY", "reviewed", true,
                "items", new JArr(U.O("name", "Yeni Ürün", "quantity", 3, "purchasePrice", 7, "vat", 10, "unit", "Adet", "salePrice", 12, "sourceCode", "K-1"),
                    U.O("productId", p, "quantity", 5, "purchasePrice", 9, "vat", 20, "unit", "Adet")));
            JObj r = Ok(e.Api("POST", "/api/operations/invoice/import", body, t));
            // Only the line without a productId creates a product.
            Assert.Equal(1L, r.Int("newProducts"));
            Assert.Equal(55.0, Stock(e, p));
            // The new product gets the invoice's 3 units and the category Faturadan Gelen.
            Assert.Contains(e.App.State.Arr("products").Objs(), x => x.Str("name") == "Yeni Ürün" && x.Num("stock") == 3 && x.Str("category") == "Faturadan Gelen");
            // Only the file hash changes, yet the import is refused as already done, and stock
            // stays at 55.
            body.Set("fileHash", new string('b', 64));
            Refused(e.Api("POST", "/api/operations/invoice/import", body, t), "daha önce aktarıldı");
            Assert.Equal(55.0, Stock(e, p));
        }
    }
}
