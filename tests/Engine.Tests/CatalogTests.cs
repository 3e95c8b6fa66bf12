/*
 * Exercises catalogue, account, stock-slip, backup, sample-data, image and scheduled-change
 * endpoints by sending JSON through an EngineHarness and then reading the engine's in-memory state
 * to see what each handler wrote. Every test builds its own harness in a using block, logs in for
 * a session token and passes that token into each call. The static helpers wrap the repeated calls
 * and turn the reply's ok flag into an assertion. Calls to approval-guarded routes add the Approve
 * header. Two tests set or read private App fields by reflection to control timing-dependent
 * background work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Belrevex.Core;
using Xunit;

// E6, E7, E8, E12, E27, E35 through the engine's own handlers, behind the licence gate, from a
// fresh data folder, logged in as the page is.
public class CatalogTests
{
    /// <summary>
    /// Extra request header for routes that need the approval password; the same calls sent without
    /// it come back with status 403 below.
    /// </summary>
    static readonly Dictionary<string, string> Approve = new Dictionary<string, string> { { "X-Belrevex-Approve", "1453" } };

    /// <summary>
    /// Fails the test when the reply's ok flag is false, using the handler's error text as the
    /// failure message, and otherwise returns the reply for chaining.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }

    /// <summary>
    /// Asserts that the call was refused and returns the error text, so the caller can check which
    /// rule refused it by a word in the message.
    /// </summary>
    static string Refused(JObj r) { Assert.False(r.Bool("ok")); return r.Str("error"); }

    /// <summary>
    /// Saves a new product whose purchase price is half its sale price, so a product selling at 20
    /// costs 10; the slip cost and stock value checks further down depend on that half.
    /// </summary>
    static JObj Product(EngineHarness e, string t, string name, double price, double stock, string barcode = "", string category = "Gıda", long vat = 10)
    {
        return Ok(e.Api("POST", "/api/product/save", U.O("name", name, "barcode", barcode, "category", category, "salePrice", price, "purchasePrice", price / 2, "stock", stock, "vat", vat), t)).Obj("product");
    }

    /// <summary>
    /// Reads the stored object straight from engine state rather than through an endpoint, so the
    /// check sees what was actually saved; it returns null once the id is gone.
    /// </summary>
    static JObj Find(EngineHarness e, string arr, string id) { return e.App.State.Arr(arr).Objs().FirstOrDefault(x => x.Str("id") == id); }

    /// <summary>
    /// Creates an active user with the Kasiyer role and returns that user's session token, which
    /// the tests use to hit the role and permission refusals.
    /// </summary>
    static string Cashier(EngineHarness e, string t)
    {
        Ok(e.Api("POST", "/api/user/save", U.O("username", "kasa", "displayName", "Kasa", "role", "Kasiyer", "active", true, "password", "2"), t));
        return e.Login("kasa", "2");
    }

    static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    // ---- E6 ----

    [Fact]
    public void ProductSaveBarcodeVariantsAndDelete()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // The starting stock of 5 is the base that the later card edit is measured against.
            JObj milk = Product(e, t, "Süt", 20, 5, "8690000000017");
            // Saving a product with a new category also adds that category to the shared category
            // list.
            Assert.Contains("Gıda", e.App.State.Arr("categories").Select(Json.ToStr));
            // A second product that reuses an existing barcode is refused.
            Assert.Contains("başka bir ürüne", Refused(e.Api("POST", "/api/product/save", U.O("name", "Süt 2", "barcode", "8690000000017"), t)));
            // A card edit that changes stock writes the difference as a movement.
            Ok(e.Api("POST", "/api/product/save", U.O("id", milk.Str("id"), "name", "Süt", "stock", 8.0, "salePrice", 21.0), t));
            // Stock went from 5 to 8 on the card, so the movement records +3 rather than the new
            // total.
            Assert.Equal(3.0, e.App.State.Arr("stockMovements").Objs().Last().Num("quantity"));
            // An edit that leaves the prices out keeps them.
            Ok(e.Api("POST", "/api/product/save", U.O("id", milk.Str("id"), "name", "Süt"), t));
            // The previous edit set the sale price to 21; an edit that sends no price fields keeps
            // that value instead of zeroing it.
            Assert.Equal(21.0, Find(e, "products", milk.Str("id")).Num("salePrice"));

            string code = Ok(e.Api("POST", "/api/product/barcode", U.O("kind", "normal"), t)).Str("barcode");
            // A generated normal barcode has eight digits and starts with 2.
            Assert.Matches("^2[0-9]{7}$", code);
            // Weights the first seven digits 3,1,3,1,3,1,3. For a code starting 2000001 the sum is
            // 6+0+0+0+0+0+3 = 9, so the check digit must be (10 − 9) % 10 = 1.
            int sum = 0; for (int i = 0; i < 7; i++) sum += (code[i] - '0') * (i % 2 == 0 ? 3 : 1);
            Assert.Equal((10 - sum % 10) % 10, code[7] - '0');

            // Two sizes times one colour should create exactly two products for the model.
            Ok(e.Api("POST", "/api/product/variants", U.O("model", "Tişört", "sizes", new JArr("S", "M"), "colors", new JArr("Mavi"), "salePrice", 100.0), t));
            Assert.Equal(2, e.App.State.Arr("products").Objs().Count(p => p.Str("model") == "Tişört"));
            // Each variant is named model, colour and size joined by " - ".
            Assert.Contains(e.App.State.Arr("products").Objs(), p => p.Str("name") == "Tişört - Mavi - M");

            // Deleting needs the approval password; the stock leaves with a movement.
            Assert.Equal(403L, e.Api("POST", "/api/product/delete", U.O("id", milk.Str("id")), t).Int("_status"));
            // The same delete now carries the approval header and succeeds.
            Ok(e.Api("POST", "/api/product/delete", U.O("id", milk.Str("id")), t, Approve));
            Assert.Null(Find(e, "products", milk.Str("id")));
            // The deleted product still held 8 units, so a −8 movement takes them out of stock.
            Assert.Equal(-8.0, e.App.State.Arr("stockMovements").Objs().Last().Num("quantity"));
            // Only the two variant products remain, and both are deleted in one call, so deleted
            // reports 2.
            var ids = new JArr(e.App.State.Arr("products").Objs().Select(p => (object)p.Str("id")));
            Assert.Equal(2L, Ok(e.Api("POST", "/api/products/deleteMany", U.O("ids", ids), t, Approve)).Int("deleted"));
            Assert.Empty(e.App.State.Arr("products"));
        }
    }

    /// <summary>
    /// CSV and xlsx imports: rows are matched to existing products by barcode, bad rows are skipped
    /// and reported, and only the xlsx spreadsheet format is accepted.
    /// </summary>
    [Fact]
    public void ImportFromCsvAndXlsxMatchesByBarcodeAndSkipsBadRows()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj tea = Product(e, t, "Çay", 50, 2, "8690000000024");
            string csv = "Ürün Adı;Barkod;Fiyat1;Stok;KDV;Kategori\r\nÇay 1 kg;8690000000024;\"1.234,50\";10;20;İçecek\r\n;;;;;\r\nKötü;;abc;;;\r\n;;5;;;\r\n";
            JObj r = Ok(e.Api("POST", "/api/products/import", U.O("fileName", "liste.csv", "dataBase64", B64(csv)), t)).Obj("result");
            Assert.Equal(0L, r.Int("added"));
            Assert.Equal(1L, r.Int("updated"));
            Assert.Equal(2L, r.Int("skipped"));
            // A blank line is passed over and the errors name the file's lines.
            Assert.StartsWith("Satır 4:", Json.ToStr(r.Arr("errors")[0])); Assert.StartsWith("Satır 5:", Json.ToStr(r.Arr("errors")[1]));
            JObj p = Find(e, "products", tea.Str("id"));
            Assert.Equal("Çay 1 kg", p.Str("name"));
            // The text "1.234,50" is read as 1234.5.
            Assert.Equal(1234.5, p.Num("salePrice"));
            Assert.Equal(20.0, p.Num("vat"));
            Assert.Equal("İçecek", p.Str("category"));
            // The imported stock of 10 replaces the previous 2, so the movement is +8.
            Assert.Equal(8.0, e.App.State.Arr("stockMovements").Objs().Last().Num("quantity"));

            // Builds a one-sheet workbook in memory whose unit column says Kg; this product has no
            // barcode, so it is added as new.
            byte[] xlsx = Belrevex.Engine.ExcelIO.NewXlsx(new List<JObj> { U.O("name", "Ürünler", "headers", new JArr("Ürün Adı", "Fiyat1", "Birim"), "rows", new JArr((object)new JArr("Peynir", 99.5, "Kg"))) });
            Assert.Equal(1L, Ok(e.Api("POST", "/api/products/import", U.O("fileName", "liste.xlsx", "dataBase64", Convert.ToBase64String(xlsx)), t)).Obj("result").Int("added"));
            JObj cheese = e.App.State.Arr("products").Objs().Single(x => x.Str("name") == "Peynir");
            Assert.Equal(99.5, cheese.Num("salePrice"));
            // The Kg unit marks the imported product as weighed.
            Assert.True(cheese.Bool("isWeighed"));
            // A file named with the older .xls extension is refused, and the message points to
            // .xlsx.
            Assert.Contains(".xlsx", Refused(e.Api("POST", "/api/products/import", U.O("fileName", "liste.xls", "dataBase64", B64("x")), t)));
        }
    }

    /// <summary>
    /// Renaming or deleting a category is carried into the products that use it, and only an admin
    /// may change categories.
    /// </summary>
    [Fact]
    public void CategoriesRenameAndDeleteFollowTheirProducts()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj p = Product(e, t, "Kola", 30, 0, "", "İçecek");
            // Saving a category that already exists is refused.
            Assert.Contains("zaten var", Refused(e.Api("POST", "/api/category/save", U.O("name", "İçecek"), t)));
            Ok(e.Api("POST", "/api/category/rename", U.O("name", "İçecek", "newName", "Soğuk"), t));
            Assert.Equal("Soğuk", Find(e, "products", p.Str("id")).Str("category"));
            Ok(e.Api("POST", "/api/category/delete", U.O("name", "Soğuk"), t));
            // Deleting a category leaves its products in place with an empty category.
            Assert.Equal("", Find(e, "products", p.Str("id")).Str("category"));
            Assert.DoesNotContain("Soğuk", e.App.State.Arr("categories").Select(Json.ToStr));
            // Clearing all categories needs a specific confirmation text, and "x" is not it.
            Assert.Contains("onayı", Refused(e.Api("POST", "/api/category/clear", U.O("confirm", "x"), t)));
            string k = Cashier(e, t);
            Assert.Contains("yetki", Refused(e.Api("POST", "/api/category/save", U.O("name", "Yeni"), k)).ToLowerInvariant());
        }
    }

    /// <summary>
    /// Bulk product edits accept only certain fields and VAT rates, and only an admin may make
    /// them.
    /// </summary>
    [Fact]
    public void K17BulkUpdateChecksVatAndNeedsAnAdmin()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj a = Product(e, t, "A", 10, 0), b = Product(e, t, "B", 10, 0);
            var ids = new JArr(a.Str("id"), b.Str("id"));
            // Sets three fields on both products in one call; count is the number of products
            // changed.
            Assert.Equal(2L, Ok(e.Api("POST", "/api/k17/products/bulk", U.O("ids", ids, "set", U.O("vat", 20L, "unit", "Kg", "category", "Tartılı")), t)).Int("count"));
            Assert.Equal(20.0, Find(e, "products", b.Str("id")).Num("vat"));
            // Setting the unit to Kg in bulk also marks the product as weighed, as it does on
            // import.
            Assert.True(Find(e, "products", a.Str("id")).Bool("isWeighed"));
            // A VAT rate of 18 is refused while 20 was accepted above.
            Assert.Contains("KDV", Refused(e.Api("POST", "/api/k17/products/bulk", U.O("ids", ids, "set", U.O("vat", 18L)), t)));
            // Prices are not among the fields that a bulk edit may set.
            Assert.Contains("toplu değiştirilemez", Refused(e.Api("POST", "/api/k17/products/bulk", U.O("ids", ids, "set", U.O("salePrice", 1L)), t)));
            // The cashier's call is refused with the admin-only message.
            Assert.Contains("yönetici", Refused(e.Api("POST", "/api/k17/products/bulk", U.O("ids", ids, "set", U.O("vat", 1L)), Cashier(e, t))));
        }
    }

    // ---- E7 ----

    [Fact]
    public void CustomerPaymentSupplierPurchaseAndVirman()
    {
        // The opening cash here is 100, and the payment and virman amounts are chosen so that the
        // shift and account balances can be traced by hand.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj milk = Product(e, t, "Süt", 20, 5);
            JObj ali = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Ali", "limit", 500.0), t)).Obj("customer");
            JObj veli = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Veli"), t)).Obj("customer");
            // A negative credit limit is refused.
            Assert.Contains("limit", Refused(e.Api("POST", "/api/customer/save", U.O("name", "X", "limit", -1.0), t)).ToLowerInvariant());
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 100.0), t));
            // A cash collection of 40 leaves the customer's balance at −40, a credit in the
            // customer's favour.
            Assert.Equal(-40.0, Ok(e.Api("POST", "/api/customer/payment", U.O("id", ali.Str("id"), "amount", 40.0), t)).Num("balance"));
            Ok(e.Api("POST", "/api/customer/payment", U.O("id", ali.Str("id"), "amount", 10.0, "method", "Kart"), t));
            JObj shift = e.App.State.Arr("cashShifts").Objs().Last();
            // Only the cash payment of 40 adds to the expected cash: 100 + 40 = 140. The card
            // payment of 10 goes to cardTotal, and both payments count toward the collection total
            // of 50.
            Assert.Equal(140.0, shift.Num("expectedCash"));
            Assert.Equal(10.0, shift.Num("cardTotal"));
            Assert.Equal(50.0, shift.Num("collectionTotal"));
            // A zero amount is refused.
            Assert.Contains("geçersiz", Refused(e.Api("POST", "/api/customer/payment", U.O("id", ali.Str("id"), "amount", 0.0), t)));

            JObj a = Ok(e.Api("POST", "/api/supplier/save", U.O("name", "Toptancı A"), t)).Obj("supplier");
            JObj b = Ok(e.Api("POST", "/api/supplier/save", U.O("name", "Toptancı B"), t)).Obj("supplier");
            // Receiving 10 units at 12 on credit puts 10 × 12 = 120 on supplier A's account.
            Ok(e.Api("POST", "/api/purchase/receive", U.O("productId", milk.Str("id"), "quantity", 10.0, "purchasePrice", 12.0, "supplierId", a.Str("id"), "settlement", "credit"), t));
            // Stock goes from 5 to 15, and the card's purchase price changes from 10 to the
            // received 12.
            Assert.Equal(15.0, Find(e, "products", milk.Str("id")).Num("stock"));
            Assert.Equal(12.0, Find(e, "products", milk.Str("id")).Num("purchasePrice"));
            // A credit purchase must name a supplier.
            Assert.Contains("tedarikçi", Refused(e.Api("POST", "/api/purchase/receive", U.O("productId", milk.Str("id"), "quantity", 1.0, "purchasePrice", 1.0, "settlement", "credit"), t)).ToLowerInvariant());

            // Moves 5 from the first customer to the second.
            Ok(e.Api("POST", "/api/k17/virman", U.O("kind", "customer", "fromId", ali.Str("id"), "toId", veli.Str("id"), "amount", 5.0), t));
            // Moves 20 of supplier A's credit to supplier B.
            Ok(e.Api("POST", "/api/k17/virman", U.O("kind", "supplier", "fromId", a.Str("id"), "toId", b.Str("id"), "amount", 20.0), t));
            // Offsets the second customer's 5 of debt against supplier A's credit.
            Ok(e.Api("POST", "/api/k17/virman", U.O("kind", "mahsup", "fromId", veli.Str("id"), "toId", a.Str("id"), "amount", 5.0), t));
            // A transfer needs two different accounts.
            Assert.Contains("İki farklı", Refused(e.Api("POST", "/api/k17/virman", U.O("kind", "customer", "fromId", ali.Str("id"), "toId", ali.Str("id"), "amount", 5.0), t)));
            var rows = Ok(e.Api("GET", "/api/k17/carilist", null, t)).Arr("rows").Objs().ToDictionary(r => r.Str("name"));
            // Working the balances through: the first customer's credit goes 50 → 55. The second
            // customer owes 5 after the transfer and 0 after the offset. Supplier A goes 120 → 100
            // → 95, and supplier B ends at 20.
            Assert.Equal(55.0, rows["Ali"].Num("credit"));
            Assert.Equal(0.0, rows["Veli"].Num("debt"));
            Assert.Equal(95.0, rows["Toptancı A"].Num("credit"));
            Assert.Equal(20.0, rows["Toptancı B"].Num("credit"));
            // a bank transfer collection is not card money in the shift
            Ok(e.Api("POST", "/api/customer/payment", U.O("id", ali.Str("id"), "amount", 7.0, "method", "Havale"), t));
            // The card total stays at the 10 taken earlier.
            Assert.Equal(10.0, e.App.State.Arr("cashShifts").Objs().Last().Num("cardTotal"));
            string k = Cashier(e, t);
            // Transfers between accounts are admin only.
            Assert.Contains("yönetici", Refused(e.Api("POST", "/api/k17/virman", U.O("kind", "customer", "fromId", ali.Str("id"), "toId", veli.Str("id"), "amount", 5.0), k)));
        }
    }

    /// <summary>
    /// Stock on an earlier date is worked out from stock movements, and purchase invoices are
    /// counted per party for the monthly BA/BS report.
    /// </summary>
    [Fact]
    public void StockAtADateAndBaBsCounts()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj p = Product(e, t, "Un", 40, 4);
            // Backdating the product's opening movement by three days lets the stock-at-date
            // query, run for yesterday, see 4 but not today's purchase of 6.
            JObj m = e.App.State.Arr("stockMovements").Objs().Last();
            m.Set("date", DateTime.Now.AddDays(-3).ToString("yyyy-MM-ddTHH:mm:ss", U.Inv));
            Ok(e.Api("POST", "/api/purchase/receive", U.O("productId", p.Str("id"), "quantity", 6.0, "purchasePrice", 20.0), t));
            JObj at = Ok(e.Api("GET", "/api/k17/stockat?date=" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), null, t));
            Assert.Equal(4.0, at.Arr("rows").Objs().Single().Num("stock"));
            Assert.Equal(10.0, at.Arr("rows").Objs().Single().Num("now"));
            // Value is 4 units × the purchase price of 20 = 80.
            Assert.Equal(80.0, at.Num("value"));
            // A date that cannot be parsed is refused, and the message mentions the date field.
            Assert.Contains("Tarih", Refused(e.Api("GET", "/api/k17/stockat?date=dün", null, t)));

            JObj s = Ok(e.Api("POST", "/api/supplier/save", U.O("name", "Un Ltd"), t)).Obj("supplier");
            // Two purchase invoices from one supplier that has a tax number, at 3000 and 2500,
            // both with VAT rate 1.
            foreach (double price in new[] { 3000.0, 2500.0 })
                Ok(e.Api("POST", "/api/f26/invoice/save", U.O("type", "purchase", "partyType", "supplier", "partyId", s.Str("id"), "partyTax", "1234567890", "lines", new JArr(U.O("desc", "Un", "qty", 1.0, "price", price, "vat", 1.0))), t));
            JObj babs = Ok(e.Api("GET", "/api/k17/babs?month=" + DateTime.Now.ToString("yyyy-MM"), null, t));
            JObj row = babs.Arr("rows").Objs().Single();
            Assert.Equal("BA", row.Str("form"));
            Assert.Equal(2L, row.Int("count"));
            // The two purchases give one BA row: count 2 and net 3000 + 2500 = 5500.
            Assert.Equal(5500.0, row.Num("net"));
            Assert.True(row.Bool("reportable"));
        }
    }

    // ---- E8 ----

    [Fact]
    public void StockSlipsChangeNothingOnABadLineAndNumberInOneSequence()
    {
        // Stock slips are all-or-nothing, incoming and outgoing slips share one number sequence,
        // and slip entry is behind a per-user permission.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj a = Product(e, t, "A", 10, 10), b = Product(e, t, "B", 10, 10);
            // The first line of this slip is valid, but the zero quantity on the second line
            // rejects the whole slip.
            Assert.Contains("miktar", Refused(e.Api("POST", "/api/k15/stock", U.O("dir", "out", "reason", "Fire", "lines", new JArr(U.O("productId", a.Str("id"), "qty", 2.0), U.O("productId", b.Str("id"), "qty", 0.0))), t)));
            // The valid first line was not applied either: stock A is still 10.
            Assert.Equal(10.0, Find(e, "products", a.Str("id")).Num("stock"));
            // The reason Fire is refused on an incoming slip.
            Assert.Contains("Neden", Refused(e.Api("POST", "/api/k15/stock", U.O("dir", "in", "reason", "Fire", "lines", new JArr(U.O("productId", a.Str("id"), "qty", 1.0))), t)));
            JObj doc = Ok(e.Api("POST", "/api/k15/stock", U.O("dir", "out", "reason", "Fire", "lines", new JArr(U.O("productId", a.Str("id"), "qty", 3.0))), t)).Obj("doc");
            Assert.Equal("FC00001", doc.Str("no"));
            // The slip cost is 3 units × the purchase price of 5 = 15, and stock A drops from 10
            // to 7.
            Assert.Equal(15.0, doc.Num("cost"));
            Assert.Equal(7.0, Find(e, "products", a.Str("id")).Num("stock"));
            // The incoming slip takes number 2 after the outgoing slip's number 1, even though its
            // prefix differs.
            Assert.Equal("SG00002", Ok(e.Api("POST", "/api/k15/stock", U.O("dir", "in", "reason", "Üretim", "lines", new JArr(U.O("productId", b.Str("id"), "qty", 1.5))), t)).Obj("doc").Str("no"));
            Assert.Equal(11.5, Find(e, "products", b.Str("id")).Num("stock"));
            // The listing is filtered by direction and starting day, so only the incoming slip
            // comes back.
            JObj docs = Ok(e.Api("GET", "/api/k15/stockdocs?dir=in&from=" + DateTime.Now.ToString("yyyy-MM-dd"), null, t));
            Assert.Equal("SG00002", docs.Arr("rows").Objs().Single().Str("no"));
            // with the kept list full (3000 slips), numbering still goes on
            JArr kept = e.App.State.Obj("k15").Arr("stockDocs");
            // Pads the stored slip list with outgoing slips up to 3000 entries, numbered in the
            // same format.
            for (int i = kept.Count + 1; i <= 3000; i++) kept.Add(U.O("id", U.NewId(), "no", "FC" + i.ToString("00000", U.Inv), "date", "2025-01-01T10:00:00", "dir", "out", "reason", "Fire", "lines", new JArr(), "cost", 0.0));
            Func<string> slip = () => Ok(e.Api("POST", "/api/k15/stock", U.O("dir", "in", "reason", "Üretim", "lines", new JArr(U.O("productId", b.Str("id"), "qty", 1.0))), t)).Obj("doc").Str("no");
            // The next two slips still count on from 3000 to 3001 and 3002.
            Assert.Equal(new[] { "SG03001", "SG03002" }, new[] { slip(), slip() });
            // Saves the cashier with the stockSlip permission turned off, so that user's slip is
            // refused.
            Ok(e.Api("POST", "/api/user/save", U.O("username", "kasa", "displayName", "Kasa", "role", "Kasiyer", "active", true, "password", "2", "perms", U.O("stockSlip", false)), t));
            Assert.Contains("Stok fişi", Refused(e.Api("POST", "/api/k15/stock", U.O("dir", "in", "reason", "Üretim", "lines", new JArr(U.O("productId", b.Str("id"), "qty", 1.0))), e.Login("kasa", "2"))));
        }
    }

    /// <summary>
    /// A shift slip needs an open cash register, and stock resets need both the approval header and
    /// an exact confirmation phrase.
    /// </summary>
    [Fact]
    public void ShiftSlipAndStockReset()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            Assert.Contains("Açık kasa", Refused(e.Api("GET", "/api/k15/shiftslip", null, t)));
            Ok(e.Api("POST", "/api/cash/open", U.O("openingCash", 50.0), t));
            JObj c = Ok(e.Api("POST", "/api/customer/save", U.O("name", "Ali"), t)).Obj("customer");
            Ok(e.Api("POST", "/api/customer/payment", U.O("id", c.Str("id"), "amount", 25.0), t));
            JObj slip = Ok(e.Api("GET", "/api/k15/shiftslip", null, t)).Obj("slip");
            Assert.Equal(25.0, slip.Num("collections"));
            // The single cash payment of 25 is counted both as a collection and as cash collected.
            Assert.Equal(25.0, slip.Num("collectionCash"));

            JObj neg = Product(e, t, "Eksi", 10, -3), pos = Product(e, t, "Artı", 10, 4);
            // The approval header alone is not enough when the confirmation phrase is wrong.
            Assert.Contains("Onay", Refused(e.Api("POST", "/api/maintenance/resetStock", U.O("mode", "negative", "confirm", "evet"), t, Approve)));
            // In negative mode only the product at −3 is reset; the product at 4 is untouched.
            Assert.Equal(1L, Ok(e.Api("POST", "/api/maintenance/resetStock", U.O("mode", "negative", "confirm", "EKSI STOKLARI SIFIRLA"), t, Approve)).Int("count"));
            Assert.Equal(4.0, Find(e, "products", pos.Str("id")).Num("stock"));
            // Resetting −3 to zero writes a +3 movement.
            Assert.Equal(3.0, e.App.State.Arr("stockMovements").Objs().Last().Num("quantity"));
            // By then only the product at 4 is still non-zero, so the reset-all count is 1.
            Assert.Equal(1L, Ok(e.Api("POST", "/api/maintenance/resetStock", U.O("mode", "all", "confirm", "TUM STOKLARI SIFIRLA"), t, Approve)).Int("count"));
            // The reset leaves behind a backup file whose name starts with before_stock_reset.
            Assert.True(Directory.GetFiles(e.App.BackupDir, "before_stock_reset*", SearchOption.AllDirectories).Length > 0);
        }
    }

    // ---- E12 ----

    [Fact]
    public void BackupCreateListAndRestore()
    {
        // A backup made before a second product was added is restored, and the restore is refused
        // when the approval header is missing, the payload has no active admin, or the payload is
        // invalid.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj p = Product(e, t, "Önce", 10, 1);
            JObj bk = Ok(e.Api("POST", "/api/backup/create", new JObj(), t));
            Assert.True(File.Exists(bk.Str("filePath")));
            // The location endpoint reports the newly created file as the last backup.
            Assert.Equal(bk.Str("fileName"), Ok(e.Api("GET", "/api/backup/location", null, t)).Obj("lastBackup").Str("name"));
            Product(e, t, "Sonra", 10, 1);
            JObj payload = Json.ParseObj(File.ReadAllText(bk.Str("filePath")));
            // Without the approval header the restore comes back with status 403.
            Assert.Equal(403L, e.Api("POST", "/api/restore", payload, t).Int("_status"));
            Ok(e.Api("POST", "/api/restore", payload, t, Approve));
            // Only the product that existed when the backup was made is left.
            Assert.Equal(new[] { "Önce" }, e.App.State.Arr("products").Objs().Select(x => x.Str("name")).ToArray());
            // The restore first saves a backup of the current data under a name starting with
            // before_restore_.
            Assert.True(Directory.GetFiles(e.App.BackupDir, "before_restore_*", SearchOption.AllDirectories).Length > 0);
            // Turns every user in the payload inactive, so the restore would leave no admin who
            // can log in.
            payload.Arr("users").Objs().ToList().ForEach(u => u.Set("active", false));
            // A fresh login is used for these calls after the restore above. The restore is
            // refused with the admin message.
            Assert.Contains("yönetici", Refused(e.Api("POST", "/api/restore", payload, e.Login(), Approve)));
            // A payload that has only a product list is refused as invalid.
            Assert.Contains("Geçersiz", Refused(e.Api("POST", "/api/restore", U.O("products", new JArr()), e.Login(), Approve)));
        }
    }

    [Fact]
    public void SecondLocationArchiveAndShutdown()
    {
        // Covers the mirror folder for backups, the archive range query over old sales, and
        // shutdown.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // A relative folder name is refused; the message asks for a full folder path.
            Assert.Contains("Tam klasör", Refused(e.Api("POST", "/api/f32/mirror", U.O("path", "Yedek"), t)));
            // Running the mirror before a path is set is refused.
            Assert.Contains("Önce", Refused(e.Api("POST", "/api/f32/run", new JObj(), t)));
            // The rule takes a drive path; under Mono it lands beside the working folder.
            string drive = "E:\\Kopya" + Guid.NewGuid().ToString("N");
            try
            {
                // The day file is also written by the background daily backup: let it finish first.
                FieldInfo busy = typeof(Belrevex.Engine.App).GetField("_backupBusy", BindingFlags.Instance | BindingFlags.NonPublic);
                // Waits up to 100 × 50 ms = 5 seconds while the private busy flag is set, reading
                // the flag by reflection.
                for (int i = 0; i < 100 && (bool)busy.GetValue(e.App); i++) System.Threading.Thread.Sleep(50);
                Ok(e.Api("POST", "/api/f32/mirror", U.O("path", drive), t));
                Assert.True(Ok(e.Api("POST", "/api/f32/run", new JObj(), t)).Obj("f32").Str("lastMirror").Length > 0);
                // One run writes exactly one backup file into the mirror folder.
                Assert.Single(Directory.GetFiles(e.App.State.Obj("f32").Str("mirrorPath"), "BelvaTor_Yedek_*.json"));
            }
            finally { try { Directory.Delete(Path.GetFullPath(drive), true); } catch { } }
            // Saving an empty path turns the mirror off again.
            Ok(e.Api("POST", "/api/f32/mirror", U.O("path", ""), t));
            Assert.Equal("", e.App.State.Obj("f32").Str("mirrorPath"));

            // A market reads only sales without a restaurant order, over an inclusive range.
            DateTime old = DateTime.Now.AddDays(-200);
            foreach (string id in new[] { "eski1", "masa1" })
                e.App.State.Arr("sales").Add(U.O("id", id, "date", old.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv), "total", 10.0, "items", new JArr(), "restaurantOrderId", id == "masa1" ? "r1" : ""));
            // Both sales are written to disk before the archive endpoints read them.
            e.App.Save();
            // The status count includes both sales, including the one with a restaurant order.
            Assert.Equal(2L, Ok(e.Api("GET", "/api/f35/status", null, t)).Int("live"));
            JObj range = Ok(e.Api("POST", "/api/f35/sales", U.O("from", old.ToString("yyyy-MM-dd"), "to", old.ToString("yyyy-MM-dd")), t));
            // With the same day at both ends, the range still returns that day's market sale and
            // leaves out the restaurant sale.
            Assert.Equal("eski1", range.Arr("sales").Objs().Single().Str("id"));
            // A range starting on a day that does not exist is refused.
            Assert.Contains("aralığı", Refused(e.Api("POST", "/api/f35/sales", U.O("from", "2026-02-30", "to", "2026-03-01"), t)));

            Ok(e.Api("POST", "/api/shutdown", new JObj(), t));
            // After the shutdown call, the App reports that it is no longer running.
            Assert.False(e.App.Running);
        }
    }

    [Fact]
    public void SampleDataListLoadAndClear()
    {
        // Sample packs in the app's sample folder are listed, loaded in place of the real data,
        // and cleared again to bring the real data back.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            Product(e, t, "Gerçek", 10, 1);
            string dir = Path.Combine(e.App.AppDir, "Örnek Veriler");
            Directory.CreateDirectory(dir);
            // The market pack's stored state holds one product and two categories.
            JObj state = U.O("products", new JArr(U.O("id", "o1", "name", "Örnek Çikolata", "salePrice", 15.0, "stock", 3.0)), "categories", new JArr("Tümü", "Atıştırmalık"));
            File.WriteAllText(Path.Combine(dir, "market.kayraornek"), Json.Write(U.O("format", "belvator-ornek", "title", "Market örneği", "sector", "market", "businessName", "Örnek Market", "createdAt", DateTime.Now.ToString("o"), "state", state)));
            // The second pack is for the restaurant sector and has an empty state.
            File.WriteAllText(Path.Combine(dir, "cafe.kayraornek"), Json.Write(U.O("format", "belvator-ornek", "title", "Kafe", "sector", "restaurant", "state", new JObj())));
            JObj list = Ok(e.Api("GET", "/api/ornek/list", null, t));
            Assert.Equal(2, list.Arr("packs").Count);
            // A restaurant pack is refused here, so only the market pack can be loaded.
            Assert.Contains("restoran", Refused(e.Api("POST", "/api/ornek/load", U.O("file", "cafe.kayraornek"), t)));
            Ok(e.Api("POST", "/api/ornek/load", U.O("file", "market.kayraornek"), t));
            // Loading swaps the real product out for the pack's product.
            Assert.Equal(new[] { "Örnek Çikolata" }, e.App.State.Arr("products").Objs().Select(x => x.Str("name")).ToArray());
            // A second load while a pack is active is refused.
            Assert.Contains("zaten", Refused(e.Api("POST", "/api/ornek/load", U.O("file", "market.kayraornek"), t)));
            Ok(e.Api("POST", "/api/ornek/clear", new JObj(), t));
            // Clearing brings back the real product and removes the sample-data entry from the
            // settings.
            Assert.Equal(new[] { "Gerçek" }, e.App.State.Arr("products").Objs().Select(x => x.Str("name")).ToArray());
            Assert.Null(e.App.Settings.Obj("ornek"));
        }
    }

    // ---- E27 ----

    [Fact]
    public void ProductImagesAreListedAndServedWithoutLeavingTheirFolder()
    {
        // Product images are listed by category folder and served only when the file is an image
        // inside that folder.
        using (var e = new EngineHarness())
        {
            string dir = Path.Combine(e.App.AppDir, "Ürün Resimleri", "İçecek");
            Directory.CreateDirectory(dir);
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(dir, "kola.png"), png);
            File.WriteAllText(Path.Combine(dir, "not.txt"), "x");
            // Served before the session and licence checks, so through the full engine path.
            JObj list = e.Full("GET", "/api/resim86/list");
            JObj cat = list.Arr("kategoriler").Objs().Single();
            Assert.Equal("İçecek", cat.Str("ad"));
            // Only the image file is listed; the text file beside it is left out.
            Assert.Equal(new[] { "kola.png" }, cat.Arr("dosyalar").Select(Json.ToStr).ToArray());
            var c = new Belrevex.Engine.Ctx { Method = "GET", Path = "/api/resim86/img", RemoteAddress = "127.0.0.1" };
            c.Query["k"] = "İçecek"; c.Query["f"] = "kola.png";
            // Builds the request context by hand so that the raw bytes of the reply can be read
            // from c.Bytes.
            e.App.Handle(c);
            Assert.Equal(png, c.Bytes);
            // A category of ".." that would climb out of the image folder gives status 404.
            Assert.Equal(404L, e.Full("GET", "/api/resim86/img?k=..&f=kola.png").Int("_status"));
            // A file that is not an image gives 404 even inside the category folder.
            Assert.Equal(404L, e.Full("GET", "/api/resim86/img?k=İçecek&f=not.txt").Int("_status"));
        }
    }

    // ---- E35 ----

    static void RunDue(EngineHarness e, JObj item)
    {
        // Moves the item's run time to one minute ago and resets the scheduler's private last-run
        // time to DateTime.MinValue by reflection. The next request then runs the due item without
        // waiting for the scheduler's interval.
        item.Set("at", DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm", U.Inv));
        typeof(Belrevex.Engine.App).GetField("_sched37Last", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(e.App, DateTime.MinValue);
    }

    [Fact]
    public void ScheduledPriceAndVatChangesApplyWhenDue()
    {
        // Scheduled price and VAT changes can only be set for a future time, run on the next
        // request once they are due, and can no longer be cancelled after they have run.
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            JObj a = Product(e, t, "A", 10, 0, "", "Gıda", 10), b = Product(e, t, "B", 110, 0, "", "Temizlik", 10);
            string at = DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm", U.Inv);
            // A run time in the past is refused.
            Assert.Contains("ileride", Refused(e.Api("POST", "/api/sched37/save", U.O("title", "Zam", "kind", "price", "percent", 10.0, "at", DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm", U.Inv)), t)));
            // The preview counts the products the change would touch; only A is in the Gıda
            // category.
            Assert.Equal(1L, Ok(e.Api("POST", "/api/sched37/preview", U.O("title", "Zam", "kind", "price", "percent", 10.0, "at", at, "categories", new JArr("Gıda")), t)).Int("count"));
            // A 10% increase with x.90 rounding, limited to the Gıda category.
            JObj price = Ok(e.Api("POST", "/api/sched37/save", U.O("title", "Zam", "kind", "price", "percent", 10.0, "rounding", "x.90", "at", at, "categories", new JArr("Gıda")), t)).Arr("items").Objs().Last();
            // Changes B's VAT from 10 to 20 by naming the product directly.
            JObj vat = Ok(e.Api("POST", "/api/sched37/save", U.O("title", "KDV", "kind", "vat", "fromVat", 10.0, "toVat", 20.0, "at", at, "productIds", new JArr(b.Str("id"))), t)).Arr("items").Objs().Last();
            // A pending item cannot be deleted; the message points to cancelling it.
            Assert.Contains("iptal", Refused(e.Api("POST", "/api/sched37/delete", U.O("id", price.Str("id")), t)));

            RunDue(e, e.App.State.Arr("sched37").FindByIdCi(price.Str("id")));
            RunDue(e, e.App.State.Arr("sched37").FindByIdCi(vat.Str("id")));
            // The list call is the request during which the due items run.
            JObj list = Ok(e.Api("GET", "/api/sched37/list", null, t));
            Assert.All(list.Arr("items").Objs(), s => Assert.Equal("done", s.Str("status")));
            // A's price of 10 goes up 10% to 11, and x.90 rounding makes it 11.90.
            Assert.Equal(11.9, Find(e, "products", a.Str("id")).Num("salePrice"), 6);
            Assert.Equal(20.0, Find(e, "products", b.Str("id")).Num("vat"));
            // B's price of 110 includes 10% VAT, so the net price is 100; at the new 20% rate the
            // price becomes 100 × 1.20 = 120.
            Assert.Equal(120.0, Find(e, "products", b.Str("id")).Num("salePrice"), 6);
            // An item that has already run cannot be cancelled, but it can be deleted, which
            // leaves one item in the list.
            Assert.Contains("iptal edilemez", Refused(e.Api("POST", "/api/sched37/cancel", U.O("id", price.Str("id")), t)));
            Ok(e.Api("POST", "/api/sched37/delete", U.O("id", price.Str("id")), t));
            Assert.Single(e.App.State.Arr("sched37"));
            // The cashier is refused even a read of the schedule list.
            Assert.Contains("yetki", Refused(e.Api("GET", "/api/sched37/list", null, Cashier(e, t))).ToLowerInvariant());
        }
    }
}
