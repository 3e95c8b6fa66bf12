/*
 * Runs the sale side of the engine through its own handlers, on a fresh data folder for each test.
 * It covers users and permissions, state snapshots and deltas, and sales with their effect on
 * stock, balances and the shift. It also covers cancels and returns behind the approval password,
 * voided basket lines, and the cash shift, day-end, expense vouchers and POS transfer. The helpers
 * build requests: Product saves a product (20% VAT and 50 stock unless given), Items turns
 * productId-quantity pairs into sale lines, Cashier adds and logs in a cashier, and Approve or
 * Pass supply the approval header. Assertions read both the route replies and e.App.State, and
 * each figure checked follows from the prices set at the start of its test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
using Xunit;

// E2 users, E3 state, E4 sale and hold, E5 cancel/return/void log with the approval password,
// E9 cash shift, day-end, expense vouchers and POS transfer: behind the licence gate, through the
// engine's own handlers, from a fresh data folder.
public class SaleTests
{
    /// <summary>
    /// The approval password the engine accepts until /api/f29/password changes it, as the cancel
    /// test shows.
    /// </summary>
    static readonly Dictionary<string, string> Approve = new Dictionary<string, string> { { "X-Belrevex-Approve", "1453" } };

    /// <summary>
    /// Builds the approval header with any password, for the wrong-password and changed-password
    /// cases.
    /// </summary>
    static Dictionary<string, string> Pass(string p) { return new Dictionary<string, string> { { "X-Belrevex-Approve", p } }; }

    static JArr Items(params object[] pidQty)
    {
        var a = new JArr();
        for (int i = 0; i < pidQty.Length; i += 2) a.Add(U.O("productId", pidQty[i], "qty", Convert.ToDouble(pidQty[i + 1])));
        return a;
    }

    /// <summary>
    /// price2 0 means no second price. The price-level test relies on this to fall back to the list
    /// price.
    /// </summary>
    static string Product(EngineHarness e, string t, string name, double price, long vat = 20, double stock = 50, double price2 = 0)
    {
        JObj r = e.Api("POST", "/api/product/save", U.O("name", name, "salePrice", price, "salePrice2", price2, "vat", vat, "stock", stock), t);
        Assert.True(r.Bool("ok"), r.Str("error"));
        return r.Obj("product").Str("id");
    }

    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }

    static double Stock(EngineHarness e, string pid) { return e.App.State.Arr("products").Objs().First(p => p.Str("id") == pid).Num("stock"); }

    /// <summary>
    /// Always creates username kasa1 with password 2, so it is called at most once per engine; a
    /// second call would hit the duplicate-username refusal.
    /// </summary>
    static string Cashier(EngineHarness e, string t, object perms = null)
    {
        Ok(e.Api("POST", "/api/user/save", U.O("username", "kasa1", "displayName", "Kasiyer Bir", "role", "Kasiyer", "active", true, "password", "2", "perms", perms), t));
        return e.Login("kasa1", "2");
    }

    // ---------------------------------------------------------------- E2
    [Fact]
    public void UsersSaveListAndPasswordsAndACashierIsRefusedAdminRoutes()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // saleCancel false takes the cancel permission away from this cashier.
            string ct = Cashier(e, t, U.O("saleCancel", false));
            JArr users = Ok(e.Api("GET", "/api/user/list", null, t)).Arr("users");
            JObj cu = users.Objs().Single(u => u.Str("username") == "kasa1");
            Assert.Equal("Kasiyer", cu.Str("role"));
            Assert.False(cu.Obj("perms").Bool("saleCancel"));
            // The user list never carries password hashes.
            Assert.DoesNotContain(users.Objs(), u => u.Has("passwordHash"));

            foreach (string admin in new[] { "/api/user/list", "/api/user/save", "/api/f29/password", "/api/settings/save" })
                Assert.Contains("yönetici yetkisi", e.Api(admin == "/api/user/list" ? "GET" : "POST", admin, new JObj(), ct).Str("error"));
            // Even with the approval header, the cashier lacks the cancel permission.
            Assert.Contains("yetkiniz yok", e.Api("POST", "/api/sale/cancel", U.O("id", "x"), ct, Approve).Str("error"));
            // Usernames clash regardless of case, so KASA1 is refused because kasa1 exists.
            Assert.Contains("zaten kullanılıyor", e.Api("POST", "/api/user/save", U.O("username", "KASA1", "displayName", "X", "role", "Kasiyer", "active", true, "password", "9"), t).Str("error"));
            // Changing the first user, the admin, to Kasiyer is refused.
            Assert.Contains("pasifleştiremez", e.Api("POST", "/api/user/save", U.O("id", e.App.State.Arr("users").Objs().First().Str("id"), "username", "admin", "displayName", "Yönetici", "role", "Kasiyer", "active", true), t).Str("error"));

            // own password: the current one must match; the change signs the user out
            Assert.Contains("Mevcut parola", e.Api("POST", "/api/auth/password", U.O("currentPassword", "yanlis", "password", "3"), ct).Str("error"));
            Ok(e.Api("POST", "/api/auth/password", U.O("currentPassword", "2", "password", "3"), ct));
            // After its own password change, the cashier's old token no longer works: the state
            // call fails with status 500.
            Assert.Equal(500L, e.Api("GET", "/api/state", null, ct).Int("_status"));
            // the admin resets it; only the new one logs in
            Ok(e.Api("POST", "/api/user/password", U.O("id", cu.Str("id"), "password", "4"), t));
            // The admin reset replaced password 3, so only 4 logs in.
            Assert.False(e.Api("POST", "/api/auth/login", U.O("username", "kasa1", "password", "3")).Bool("ok"));
            Assert.Equal("Kasiyer Bir", Ok(e.Api("POST", "/api/auth/login", U.O("username", "kasa1", "password", "4"))).Obj("user").Str("displayName"));
        }
    }

    // ---------------------------------------------------------------- E3
    [Fact]
    public void StateComesFullLightAndAsDeltaSinceAStamp()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            Product(e, t, "Ekmek", 5);
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart"), t));

            JObj full = Ok(e.Api("GET", "/api/state", null, t));
            Assert.Single(full.Obj("state").Arr("sales"));
            // The full state leaves out f29. On a fresh folder both security flags are true.
            Assert.False(full.Obj("state").Has("f29"));
            Assert.True(full.Obj("security").Bool("approveDefault"));
            Assert.True(full.Obj("security").Bool("adminDefault"));
            JObj lite = Ok(e.Api("GET", "/api/state?lite=1", null, t));
            // lite=1 drops sales but keeps the products, here both of them.
            Assert.False(lite.Obj("state").Has("sales"));
            Assert.Equal(2, lite.Obj("state").Arr("products").Count);

            Ok(e.Api("POST", "/api/product/save", U.O("id", pid, "name", "Su 1L", "salePrice", 12.0), t));
            // since is the stamp of the light snapshot and boot is its engine id. After one
            // product edit, the delta carries only that product.
            JObj delta = Ok(e.Api("GET", "/api/state?lite=1&since=" + lite.Int("stamp") + "&boot=" + lite.Str("boot"), null, t)).Obj("state");
            Assert.Equal(lite.Int("stamp"), delta.Int("deltaSince"));
            // products is replaced by productsDelta plus productsCount, which still gives the full
            // count of 2.
            Assert.False(delta.Has("products"));
            Assert.Equal("Su 1L", Assert.Single(delta.Arr("productsDelta").Objs()).Str("name"));
            Assert.Equal(2L, delta.Int("productsCount"));
            Assert.Empty(delta.Arr("customersDelta"));
            // another boot id (an engine restarted since) gets the whole light state
            Assert.True(Ok(e.Api("GET", "/api/state?lite=1&since=" + lite.Int("stamp") + "&boot=eski", null, t)).Obj("state").Has("products"));
        }
    }

    // ---------------------------------------------------------------- E4
    [Fact]
    public void CashCardMixedAndCreditSalesMoveStockBalanceAndShift()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            string cid = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Ali"), t)).Obj("customer").Str("id");
            // The opening cash of 100 is the base of expectedCash below.
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 100.0), t));

            // 2 × 10 = 20 paid with 50 leaves 30 change. Receipt numbers start at 000001.
            JObj cash = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 2), "payment", "Nakit", "received", 50.0), t)).Obj("sale");
            Assert.Equal("000001", cash.Str("receiptNo"));
            Assert.Equal(20.0, cash.Num("total"));
            Assert.Equal(30.0, cash.Num("change"));
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart"), t));
            // 3 × 10 = 30, split into 10 cash and 20 card.
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 3), "payment", "Karma", "mixedCash", 10.0, "mixedCard", 20.0), t));
            JObj credit = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Veresiye", "customerId", cid), t)).Obj("sale");
            Assert.Equal("000004", credit.Str("receiptNo"));
            Assert.Equal("Ali", credit.Str("customerName"));
            // The 10 credit sale puts the customer's balance at 10, and the sale echoes that
            // balance.
            Assert.Equal(10.0, credit.Num("customerBalanceAfter"));

            // 50 − 2 − 1 − 3 − 1 = 43.
            Assert.Equal(43.0, Stock(e, pid));
            Assert.Equal(10.0, e.App.State.Arr("customers").Objs().Single().Num("balance"));
            JObj shift = Ok(e.Api("GET", "/api/cash/active", null, t)).Obj("active");
            // Expected cash is 100 opening + 20 cash + the 10 cash part of the mixed sale = 130.
            // Card is 10 + 20 = 30, credit is 10, and four sales are counted.
            Assert.Equal(130.0, shift.Num("expectedCash"));
            Assert.Equal(30.0, shift.Num("cardTotal"));
            Assert.Equal(10.0, shift.Num("creditTotal"));
            Assert.Equal(4L, shift.Int("salesCount"));
            Assert.Equal(4, e.App.State.Arr("stockMovements").Objs().Count(m => m.Str("type") == "Satış"));

            // the same clientRequestId with the same items is answered from the stored sale
            JObj first = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart", "clientRequestId", "r1"), t));
            JObj again = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart", "clientRequestId", "r1"), t));
            Assert.True(again.Bool("duplicate"));
            Assert.Equal(first.Obj("sale").Str("id"), again.Obj("sale").Str("id"));
            // Stock falls only once for the two identical requests, from 43 to 42.
            Assert.Equal(42.0, Stock(e, pid));

            // A held basket stores its items and discount but leaves stock untouched.
            string held = Ok(e.Api("POST", "/api/sale/hold", U.O("items", Items(pid, 2), "discountPercent", 5.0), t)).Obj("held").Str("id");
            Assert.Equal(2.0, e.App.State.Arr("heldSales").Objs().Single().Arr("items").Objs().Single().Num("qty"));
            Assert.Equal(42.0, Stock(e, pid));
            Ok(e.Api("POST", "/api/sale/held/delete", U.O("id", held), t));
            Assert.Empty(e.App.State.Arr("heldSales"));
        }
    }

    [Fact]
    public void PriceLevelsDiscountsAndCouponsGiveTheTotalAndItsVatBreakdown()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // Su has list price 10, second price 8 and 20% VAT; Ekmek has list price 5, no second
            // price and 1% VAT.
            string su = Product(e, t, "Su", 10, 20, 50, 8);
            string ekmek = Product(e, t, "Ekmek", 5, 1);
            var items = new JArr { U.O("productId", su, "qty", 3.0, "priceLevel", 2L), U.O("productId", ekmek, "qty", 2.0, "priceLevel", 3L) };
            // Su at level 2 is 3 × 8 = 24. Ekmek at level 3 falls back to 5, so 2 × 5 = 10. The
            // subtotal is 34, 10% off is 3.4, and the total is 30.6.
            JObj s = Ok(e.Api("POST", "/api/sale", U.O("items", items, "payment", "Kart", "discountPercent", 10.0), t)).Obj("sale");
            Assert.Equal(8.0, s.Arr("items").Objs().First().Num("unitPrice"));
            Assert.Equal(5.0, s.Arr("items").Objs().Last().Num("unitPrice"));   // no 3rd price: list price
            Assert.Equal(34.0, s.Num("subtotal"));
            Assert.Equal(3.4, s.Num("discountAmount"));
            Assert.Equal(30.6, s.Num("total"));
            JObj[] vat = s.Arr("vatBreakdown").Objs().ToArray();
            // The breakdown is ordered by rate. At 1%: 10 less 10% = 9.0, with base 9 / 1.01 =
            // 8.91. At 20%: 24 less 10% = 21.6, with base 21.6 / 1.2 = 18 and VAT 3.6.
            Assert.Equal(new[] { 1.0, 20.0 }, vat.Select(v => v.Num("rate")));
            Assert.Equal(9.0, vat[0].Num("total"));
            Assert.Equal(8.91, vat[0].Num("base"));
            Assert.Equal(21.6, vat[1].Num("total"));
            Assert.Equal(18.0, vat[1].Num("base"));
            Assert.Equal(3.6, vat[1].Num("vat"));

            // an amount discount, then a coupon: the breakdown still adds up to what was paid
            Ok(e.Api("POST", "/api/f91/coupon/save", U.O("code", "YAZ5", "type", "amount", "amount", 5.0, "active", true), t));
            // 3 × 10 = 30, minus the 5 amount discount and the 5 coupon, gives 20.
            s = Ok(e.Api("POST", "/api/sale", U.O("items", Items(su, 3), "payment", "Kart", "discountMode", "amount", "discountValue", 5.0, "couponCode", "YAZ5"), t)).Obj("sale");
            Assert.Equal(5.0, s.Num("couponDiscount"));
            Assert.Equal(20.0, s.Num("total"));
            // Compared to 2 decimal places.
            Assert.Equal(20.0, s.Arr("vatBreakdown").Objs().Sum(v => v.Num("total")), 2);
        }
    }

    [Fact]
    public void SalesAreRefusedWithoutChangingStockOrBalances()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // Only 2 in stock, for the stock-limit check below.
            string pid = Product(e, t, "Su", 10, 20, 2);
            // A credit limit of 15, for the credit-limit check below.
            string cid = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Ali", "limit", 15.0), t)).Obj("customer").Str("id");
            Func<JObj, string> sale = b => e.Api("POST", "/api/sale", b, t).Str("error");
            // Each of these sales is refused before anything changes; the figures checked at the
            // end of the test prove it.
            Assert.Equal("Sepet boş.", sale(U.O("items", new JArr(), "payment", "Nakit")));
            Assert.Equal("Geçersiz ödeme türü.", sale(U.O("items", Items(pid, 1), "payment", "Çek")));
            // 9.99 received is below the 10 total.
            Assert.Contains("düşük olamaz", sale(U.O("items", Items(pid, 1), "payment", "Nakit", "received", 9.99)));
            // 5 + 10 = 15 does not equal the 2 × 10 = 20 total.
            Assert.Contains("toplamı satış tutarına eşit", sale(U.O("items", Items(pid, 2), "payment", "Karma", "mixedCash", 5.0, "mixedCard", 10.0)));
            Assert.Contains("müşteri seçin", sale(U.O("items", Items(pid, 1), "payment", "Veresiye")));
            Assert.Contains("100 değerini geçemez", sale(U.O("items", Items(pid, 1), "payment", "Kart", "discountPercent", 120.0)));
            // An amount discount of 11 exceeds the subtotal of 10.
            Assert.Contains("ara toplamı geçemez", sale(U.O("items", Items(pid, 1), "payment", "Kart", "discountMode", "amount", "discountValue", 11.0)));
            Assert.Contains("miktarı geçersiz", sale(U.O("items", Items(pid, 0), "payment", "Kart")));

            Ok(e.Api("POST", "/api/settings/save", U.O("negativeStockMode", "block", "creditLimitMode", "block"), t));
            // Two lines for the same product are summed against stock, 1 + 1.5 = 2.5 > 2. The sale
            // is refused only after negativeStockMode is set to block.
            Assert.Contains("stok yetersiz", sale(U.O("items", Items(pid, 1, pid, 1.5), "payment", "Kart")));
            // 2 × 10 = 20 on account exceeds the limit of 15.
            Assert.Contains("limitini aşıyor", sale(U.O("items", Items(pid, 2), "payment", "Veresiye", "customerId", cid)));

            string ct = Cashier(e, t, U.O("maxDiscount", 5.0, "credit", false));
            // The cashier's maxDiscount of 5 refuses 6% and allows exactly 5%.
            Assert.Contains("en fazla %5", e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart", "discountPercent", 6.0), ct).Str("error"));
            Assert.Contains("Veresiye satış için yetkiniz yok", e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Veresiye", "customerId", cid), ct).Str("error"));
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart", "discountPercent", 5.0), ct));

            // Only the cashier's sale went through: stock is 2 − 1 = 1, the balance is untouched,
            // and there is one sale.
            Assert.Equal(1.0, Stock(e, pid));
            Assert.Equal(0.0, e.App.State.Arr("customers").Objs().Single().Num("balance"));
            Assert.Single(e.App.State.Arr("sales"));
        }
    }

    // ---------------------------------------------------------------- E5
    [Fact]
    public void CancelAsksTheApprovalPasswordThenReversesStockBalanceAndShift()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            string cid = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Ali"), t)).Obj("customer").Str("id");
            // Opening cash is 0, so every shift figure should be back at 0 after the cancels.
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 0.0), t));
            // 2 × 10 = 20 on account, then 3 × 10 = 30 split into 10 cash and 20 card.
            string credit = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 2), "payment", "Veresiye", "customerId", cid), t)).Obj("sale").Str("id");
            string mixed = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 3), "payment", "Karma", "mixedCash", 10.0, "mixedCard", 20.0), t)).Obj("sale").Str("id");

            // Without the header the route answers 403 and names the action that needs approval. A
            // wrong password is flagged and cancels nothing.
            JObj ask = e.Api("POST", "/api/sale/cancel", U.O("id", credit), t);
            Assert.Equal(403L, ask.Int("_status"));
            Assert.Equal("Satış iptali", ask.Obj("approval").Str("action"));
            JObj wrong = e.Api("POST", "/api/sale/cancel", U.O("id", credit), t, Pass("0000"));
            Assert.True(wrong.Obj("approval").Bool("wrong"));
            Assert.False(e.App.State.Arr("sales").Objs().First().Bool("cancelled"));

            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", credit, "reason", "yanlış"), t, Approve));
            // A cancel without a reason is accepted too.
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", mixed), t, Approve));
            Assert.Contains("daha önce iptal", e.Api("POST", "/api/sale/cancel", U.O("id", mixed), t, Approve).Str("error"));
            Assert.Equal(50.0, Stock(e, pid));
            Assert.Equal(0.0, e.App.State.Arr("customers").Objs().Single().Num("balance"));
            JObj shift = Ok(e.Api("GET", "/api/cash/active", null, t)).Obj("active");
            Assert.Equal(0.0, shift.Num("expectedCash"));
            Assert.Equal(0.0, shift.Num("cardTotal"));
            Assert.Equal(0.0, shift.Num("creditTotal"));
            Assert.Equal(0L, shift.Int("salesCount"));
            Assert.Equal(2L, shift.Int("cancelCount"));
            // Both sales are reversed: stock is back to 50, the balance is 0, and the shift totals
            // are 0. Two cancels worth 20 + 30 = 50 are recorded.
            Assert.Equal(50.0, shift.Num("cancelTotal"));

            // a new approval password replaces the default one
            Assert.Contains("Mevcut işlem şifresi", e.Api("POST", "/api/f29/password", U.O("current", "1", "new", "2468", "repeat", "2468"), t).Str("error"));
            Ok(e.Api("POST", "/api/f29/password", U.O("current", "1453", "new", "2468", "repeat", "2468"), t));
            string card = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart"), t)).Obj("sale").Str("id");
            // After the change, the old header value is treated as a wrong password.
            Assert.True(e.Api("POST", "/api/sale/cancel", U.O("id", card), t, Approve).Obj("approval").Bool("wrong"));
            Ok(e.Api("POST", "/api/sale/cancel", U.O("id", card), t, Pass("2468")));
        }
    }

    [Fact]
    public void ReturnRefundsTheDiscountedShareAndCapsTheQuantity()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 0.0), t));
            // 3 × 10 less 10% = 27, paid exactly in cash, so each unit's discounted share is 9.
            string sid = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 3), "payment", "Nakit", "payExact", true, "discountPercent", 10.0), t)).Obj("sale").Str("id");
            Func<double, JObj> ret = q => e.Api("POST", "/api/sale/return", U.O("saleId", sid, "lines", new JArr { U.O("index", 0L, "qty", q) }), t, Approve);

            // Without the approval header the request is stopped with 403 before its lines are
            // checked.
            Assert.Equal(403L, e.Api("POST", "/api/sale/return", U.O("saleId", sid), t).Int("_status"));
            // A quantity of 0 counts as no lines.
            Assert.Contains("ürün ve adet", ret(0).Str("error"));
            // two lines for one item share the cap
            Assert.Contains("en fazla 1", e.Api("POST", "/api/sale/return", U.O("saleId", sid, "lines", new JArr { U.O("index", 0L, "qty", 2.0), U.O("index", 0L, "qty", 2.0) }), t, Approve).Str("error"));
            // The refused calls left stock at 50 − 3 = 47.
            Assert.Equal(47.0, Stock(e, pid));
            JObj r1 = Ok(ret(2)).Obj("ret");
            // 2 × 9 = 18 is refunded in the sale's own method, cash, under return number I000001.
            Assert.Equal(18.0, r1.Num("total"));
            Assert.Equal("Nakit", r1.Str("method"));
            Assert.Equal("I000001", r1.Str("returnNo"));
            // Only 1 unit is left to return.
            Assert.Contains("en fazla 1", ret(2).Str("error"));
            JObj last = Ok(ret(1));
            Assert.Equal(9.0, last.Obj("ret").Num("total"));
            // The last unit refunds 9 and marks the sale fully returned. Further returns are
            // refused, and so is a cancel once a return exists.
            Assert.True(last.Obj("sale").Bool("fullyReturned"));
            Assert.Contains("daha önce iade", ret(1).Str("error"));
            Assert.Contains("iadesi yapılmış", e.Api("POST", "/api/sale/cancel", U.O("id", sid), t, Approve).Str("error"));

            Assert.Equal(50.0, Stock(e, pid));
            JObj shift = Ok(e.Api("GET", "/api/cash/active", null, t)).Obj("active");
            Assert.Equal(0.0, shift.Num("expectedCash"));
            // 27 taken in and 27 refunded leave expected cash at 0, with a return total of 27.
            Assert.Equal(27.0, shift.Num("returnTotal"));
        }
    }

    [Fact]
    public void ShiftWaitsForTheRegisterAndAReturnOfAFiscalSaleWarns()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            // The simulator provider gives each sale a fiscal record that starts as pending.
            Ok(e.Api("POST", "/api/okc39/save", U.O("provider", "simulator"), t));
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 0.0), t));
            string sid = Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart"), t)).Obj("sale").Str("id");
            // Closing the shift is refused while one fiscal job is pending.
            Assert.Contains("bekleyen 1 işlem", e.Api("POST", "/api/cash/close", U.O("closingCash", 0.0), t).Str("error"));
            Func<JObj> okc = () => e.App.State.Arr("sales").Objs().Single().Obj("okc39");
            // Polls up to 100 times at 100 ms, about 10 seconds, until the sale's okc39 status
            // leaves pending. Each poll also calls the active-shift route.
            for (int i = 0; i < 100 && okc().Str("status") == "pending"; i++) { System.Threading.Thread.Sleep(100); e.Api("GET", "/api/cash/active", null, t); }
            Assert.NotEmpty(okc().Str("fiscalNo"));
            JObj r = Ok(e.Api("POST", "/api/sale/return", U.O("saleId", sid, "lines", new JArr { U.O("index", 0L, "qty", 1.0) }), t, Approve));
            // Returning a sale that has a fiscal number is allowed but comes with a warning.
            Assert.Contains(r.Arr("warnings").Select(Json.ToStr), w => w.Contains("yazarkasa fişi var"));
        }
    }

    [Fact]
    public void VoidedLinesAreLoggedAndCashiersNeedThePasswordWhenSet()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            string ct = Cashier(e, t);
            // With voidApproval set to cashier, cashiers need the approval password to void lines.
            Ok(e.Api("POST", "/api/settings/save", U.O("voidApproval", "cashier"), t));
            // The first line is 2.5 × 4.1 = 10.25; the second has quantity 0.
            JObj body = U.O("items", new JArr { U.O("productId", pid, "qty", 2.5, "unitPrice", 4.1), U.O("productId", pid, "qty", 0.0) }, "reason", "vazgeçti");

            Assert.Equal("Sepetten ürün silme", e.Api("POST", "/api/k14/void", body, ct).Obj("approval").Str("action"));
            // With approval, the request writes one log record.
            Assert.Equal(1L, Ok(e.Api("POST", "/api/k14/void", body, ct, Approve)).Int("logged"));
            // The admin voids without the header, and whole marks the basket as cleared.
            Assert.Equal(1L, Ok(e.Api("POST", "/api/k14/void", U.O("items", Items(pid, 1), "whole", "1"), t)).Int("logged"));
            Assert.Contains("Silinen ürün yok", e.Api("POST", "/api/k14/void", U.O("items", new JArr()), t).Str("error"));

            // Filtering from today returns both records in the order written: 10.25 voided by the
            // cashier as a deleted line, then the cleared basket. A to date far in the past
            // returns none.
            JObj[] rows = Ok(e.Api("GET", "/api/k14/voids?from=" + DateTime.Now.ToString("yyyy-MM-dd"), null, t)).Arr("rows").Objs().ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal(10.25, rows[0].Num("total"));
            Assert.Equal("Kasiyer Bir", rows[0].Str("user"));
            Assert.Equal("Satır silindi", rows[0].Str("kind"));
            Assert.Equal("Sepet temizlendi", rows[1].Str("kind"));
            Assert.Empty(Ok(e.Api("GET", "/api/k14/voids?to=2000-01-01", null, t)).Arr("rows"));
        }
    }

    // ---------------------------------------------------------------- E9
    [Fact]
    public void ShiftDayEndExpenseVoucherAndPosTransfer()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Su", 10);
            // Before any shift is open, active is null and both vouchers and closing are refused.
            Assert.Null(Ok(e.Api("GET", "/api/cash/active", null, t))["active"]);
            Assert.Contains("önce kasa vardiyasını", e.Api("POST", "/api/k16/gp/save", Voucher("kasa"), t).Str("error"));
            Assert.Contains("Kapatılacak açık kasa", e.Api("POST", "/api/cash/close", U.O("closingCash", 0.0), t).Str("error"));
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 100.0), t));
            Assert.Contains("zaten var", e.Api("POST", "/api/cash/open", U.O("openingCash", 100.0), t).Str("error"));
            // 2 × 10 = 20 paid exactly in cash, then 10 by card.
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 2), "payment", "Nakit", "payExact", true), t));
            Ok(e.Api("POST", "/api/sale", U.O("items", Items(pid, 1), "payment", "Kart"), t));

            // A seller identity number the engine rejects.
            JObj bad = Voucher("kasa"); bad.Obj("seller").Set("tckn", "12345678901");
            Assert.Contains("TC kimlik", e.Api("POST", "/api/k16/gp/save", bad, t).Str("error"));
            // 10 × 3 = 30, 2% stopaj = 0.6 and net 29.4, numbered GP000001.
            JObj gp = Ok(e.Api("POST", "/api/k16/gp/save", Voucher("kasa"), t)).Obj("gp");
            Assert.Equal("GP000001", gp.Str("no"));
            Assert.Equal(0.6, gp.Num("stopaj"));
            Assert.Equal(29.4, gp.Num("net"));
            // Listing by the voucher's own date finds it.
            Assert.Single(Ok(e.Api("GET", "/api/k16/gp/list?from=" + gp.Str("date") + "&to=" + gp.Str("date"), null, t)).Arr("rows"));

            JObj day = Ok(e.Api("GET", "/api/k16/dayend", null, t)).Obj("report");
            Assert.Equal(2L, day.Int("salesCount"));
            Assert.Equal(30.0, day.Num("sales"));
            Assert.Equal(20.0, day.Num("cashSales"));
            Assert.Equal(10.0, day.Num("cardSales"));
            Assert.Equal(29.4, day.Num("gpTotal"));
            // 20 of cash sales less the 29.4 voucher paid from the register gives −9.4.
            Assert.Equal(-9.4, day.Num("netCash"));

            // A 2% commission with 0 value days makes the card sales available at once: 10 − 0.2 =
            // 9.8.
            string bank = Ok(e.Api("POST", "/api/f26/bank/save", U.O("name", "POS", "isPos", true, "posCommission", 2.0, "posValorDays", 0L), t)).Obj("result").Str("id");
            JObj pos = Ok(e.Api("GET", "/api/k16/pos", null, t)).Obj("report");
            Assert.Equal(9.8, pos.Num("matured"));
            // Transfers the single day row into the bank account: 9.8 net, 0.2 commission and one
            // bank movement of 9.8. Sending the same day again is refused because nothing is left
            // to transfer.
            JObj moved = Ok(e.Api("POST", "/api/k16/pos/transfer", U.O("accountId", bank, "days", new JArr { pos.Arr("rows").Objs().Single().Str("day") }), t));
            Assert.Equal(9.8, moved.Num("net"));
            Assert.Equal(0.2, moved.Num("commission"));
            Assert.Equal(9.8, e.App.State.Obj("f26").Arr("bankTx").Objs().Single().Num("amount"));
            Assert.Contains("aktarılacak", e.Api("POST", "/api/k16/pos/transfer", U.O("accountId", bank, "days", new JArr { pos.Arr("rows").Objs().Single().Str("day") }), t).Str("error"));

            JObj closed = Ok(e.Api("POST", "/api/cash/close", U.O("closingCash", 95.0), t)).Obj("shift");
            // Expected cash is 100 opening + 20 cash − 29.4 voucher = 90.6. Counting 95 gives 4.4
            // over.
            Assert.Equal(90.6, closed.Num("expectedCash"));
            Assert.Equal(4.4, closed.Num("difference"));
            Assert.True(closed.Bool("closed"));
            Assert.Null(Ok(e.Api("GET", "/api/cash/active", null, t))["active"]);
        }
    }

    /// <summary>
    /// Builds a voucher body: one line of 10 × 3 with 2% stopaj, paid by the given method. The
    /// day-end test changes the seller's tckn on one copy for the refusal case.
    /// </summary>
    static JObj Voucher(string pay)
    {
        return U.O("seller", U.O("name", "Ahmet Yılmaz", "tckn", "10000000146"), "lines", new JArr { U.O("desc", "Yumurta", "qty", 10.0, "price", 3.0) }, "stopajRate", 2.0, "pay", pay);
    }
}
