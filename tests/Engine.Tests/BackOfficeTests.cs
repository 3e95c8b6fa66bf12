/*
 * Drives the engine's HTTP-style API through EngineHarness for hardware, settings, accounting,
 * back-office, card and import jobs. Each test opens its own harness and logs in to get a token.
 * It then sends requests whose replies carry an ok flag plus either data or an error text; Ok and
 * Err check that flag, and most refusals are matched on a fragment of the error. Results are
 * checked both in the replies and directly in e.App.State, so amounts traced through several calls
 * must add up in the stored records. Cashier creates a second, non-admin login for the permission
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Belrevex.Core;
using Xunit;

// E10 hardware/settings/scale/pole, E13 accounting (acc69), E14 back office (f26), E15 cards and
// imports (f27): each job from a logged-in engine behind the licence gate, then the rules it rests on.
public class BackOfficeTests
{
    /// <summary>
    /// Fails with the engine's own error text as the message, and returns the reply so calls can be
    /// chained.
    /// </summary>
    static JObj Ok(JObj r) { Assert.True(r.Bool("ok"), r.Str("error")); return r; }
    static string Err(JObj r) { Assert.False(r.Bool("ok")); return r.Str("error"); }
    /// <summary>
    /// Posts a request that must be refused and returns its error text for a fragment match.
    /// </summary>
    static string No(EngineHarness e, string t, string path, object body) { return Err(e.Api("POST", path, body, t)); }
    static JObj Acc(EngineHarness e, string t, string op, object body) { return Ok(e.Api("POST", "/api/acc/" + op, body, t)); }
    static JObj F26(EngineHarness e, string t, string op, object body) { return Ok(e.Api("POST", "/api/f26/" + op, body, t)); }
    static JObj F27(EngineHarness e, string t, string op, object body) { return Ok(e.Api("POST", "/api/f27/" + op, body, t)); }
    /// <summary>
    /// Single throws unless exactly one entry has the id, so a lost or duplicated account also
    /// fails here.
    /// </summary>
    static double Balance(JArr list, string id) { return list.Objs().Single(x => x.Str("id") == id).Num("balance"); }
    /// <summary>
    /// Returns the balance of the first customer, which in each test that uses it is the first one
    /// created. A positive value means the customer owes; for example, a 500 debit note followed by
    /// a 200 collection leaves 300.
    /// </summary>
    static double Owes(EngineHarness e) { return e.App.State.Arr("customers").Objs().First().Num("balance"); }
    static string Cashier(EngineHarness e, string t)
    {
        // Creates an active user in the Kasiyer role and logs in as that user, giving a token for
        // the admin-only refusals.
        Ok(e.Api("POST", "/api/user/save", U.O("username", "kasa1", "displayName", "Kasiyer Bir", "role", "Kasiyer", "active", true, "password", "2"), t));
        return e.Login("kasa1", "2");
    }

    static string Product(EngineHarness e, string t, string name, double price, string category = "Market")
    {
        // Each product starts with stock 50, which the waybill test counts down from.
        return Ok(e.Api("POST", "/api/product/save", U.O("name", name, "salePrice", price, "vat", 1, "stock", 50, "unit", "Adet", "category", category), t)).Obj("product").Str("id");
    }
    static string Customer(EngineHarness e, string t, string name, string phone = "05551112233")
    {
        return Ok(e.Api("POST", "/api/customer/save", U.O("name", name, "phone", phone), t)).Obj("customer").Str("id");
    }

    /// The scale library as the installer lays it out: native/BelvaTor.Scale.dll beside the engine.
    static void InstallScaleDll(EngineHarness e)
    {
        // Walks up from the test assembly's folder until one holds out/native/BelvaTor.Scale.dll,
        // then copies it under the harness root at app/native, overwriting any earlier copy. If no
        // ancestor folder has it, the test stops with FileNotFoundException.
        for (string dir = Path.GetDirectoryName(typeof(BackOfficeTests).Assembly.Location); dir != null; dir = Path.GetDirectoryName(dir))
        {
            string dll = Path.Combine(dir, "out", "native", "BelvaTor.Scale.dll");
            if (!File.Exists(dll)) continue;
            Directory.CreateDirectory(Path.Combine(e.Root, "app", "native"));
            File.Copy(dll, Path.Combine(e.Root, "app", "native", "BelvaTor.Scale.dll"), true);
            return;
        }
        throw new FileNotFoundException("out/native/BelvaTor.Scale.dll is not built");
    }

    // ---------------- E10 ----------------

    [Fact]
    public void HardwareAndSettingsSaveShowInStatusAndTheScaleAnswersThroughItsLibrary()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            InstallScaleDll(e);
            Assert.NotNull(Ok(e.Api("GET", "/api/printers", null, t)).Obj("data").Arr("printers"));
            // The scale is saved on a COM-style port at 9600 baud with the Kg unit, and the status
            // call below must report it back.
            Ok(e.Api("POST", "/api/hardware/save", U.O("scaleEnabled", true, "scaleConnection", "Serial", "scalePort", "COM9", "scaleBaud", 9600, "scaleUnit", "Kg"), t));
            // Hardware options can also arrive nested under settings; the drawer turned off here
            // shows as disabled in the status.
            Ok(e.Api("POST", "/api/settings/save", U.O("businessName", "Deneme Market", "paperWidth", "58", "hardware", U.O("drawerEnabled", false)), t));
            JObj hw = Ok(e.Api("GET", "/api/hardware/status", null, t)).Obj("data");
            Assert.True(hw.Obj("scale").Bool("enabled"));
            Assert.Equal("COM9", hw.Obj("scale").Str("port"));
            Assert.False(hw.Obj("drawer").Bool("enabled"));
            Assert.Equal("Deneme Market", e.App.Settings.Str("businessName"));

            // parse: "750 g" on a Kg scale is 0.75 kg
            JObj parsed = Ok(e.Api("POST", "/api/operations/scale/parse", U.O("raw", "ST,GS,+  750 g"), t)).Obj("data");
            // Checked to six decimal places.
            Assert.Equal(0.75, parsed.Num("value"), 6);
            // read and probe reach the library, which answers that the port can't be opened here
            Assert.Contains("COM9", No(e, t, "/api/scale/read", new JObj()));
            // The probe call itself succeeds but reports that no scale was found on COM9.
            JObj probe = Ok(e.Api("POST", "/api/operations/scale/probe", U.O("port", "COM9", "baud", 9600, "bits", 8, "parity", "None", "stop", "One", "unit", "Kg"), t));
            Assert.False(probe.Bool("found"));
            Assert.NotNull(Ok(e.Api("GET", "/api/operations/ports", null, t)).Arr("ports"));
            Assert.NotNull(Ok(e.Api("GET", "/api/pole86/ports", null, t)).Arr("ports"));
        }
    }

    [Fact]
    public void HardwareRulesRefuseBadScaleSettingsDisabledDevicesAndBadPoleSettings()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            // A serial port must be COM-style, so /dev/ttyS0 is refused with an example COM name
            // in the text.
            Assert.Contains("COM3 gibi", No(e, t, "/api/hardware/save", U.O("scaleEnabled", true, "scaleConnection", "Serial", "scalePort", "/dev/ttyS0", "scaleUnit", "Kg")));
            // Only the Kg and Gram units are accepted.
            Assert.Contains("Kg veya Gram", No(e, t, "/api/hardware/save", U.O("scaleEnabled", true, "scaleUnit", "Ton")));
            // A TCP scale must be on the local network, so a public address is refused.
            Assert.Contains("yerel ağdaki", No(e, t, "/api/hardware/save", U.O("scaleEnabled", true, "scaleConnection", "TCP", "scaleHost", "8.8.8.8", "scaleUnit", "Kg")));
            // A business name of only whitespace counts as empty.
            Assert.Contains("boş olamaz", No(e, t, "/api/settings/save", U.O("businessName", " ")));
            // This fresh harness has no enabled scale, so a read is refused.
            Assert.Contains("Terazi bağlantısı etkin değil", No(e, t, "/api/scale/read", new JObj()));
            // A probe at baud 1000 is refused as having invalid settings.
            Assert.Contains("deneme ayarları geçersiz", No(e, t, "/api/operations/scale/probe", U.O("port", "COM1", "baud", 1000, "bits", 8, "parity", "None", "stop", "One", "unit", "Kg")));
            Ok(e.Api("POST", "/api/hardware/save", U.O("drawerEnabled", false), t));
            // With the drawer disabled, opening it is refused.
            Assert.Contains("çekmecesi bağlantısı etkin değil", No(e, t, "/api/drawer/open", new JObj()));
            // a disabled pole display skips a show; a test needs a known display type and a COM port
            Assert.True(Ok(e.Api("POST", "/api/pole86/show", U.O("mode", "toplam", "value", 12.5), t)).Bool("skipped"));
            // lcd is not an accepted display type, and a non-COM port is refused. A valid vfd20
            // setup still fails because COM2 can't be opened here.
            Assert.Contains("Gösterge türünü", No(e, t, "/api/pole86/test", U.O("protocol", "lcd", "port", "COM2")));
            Assert.Contains("COM portunu", No(e, t, "/api/pole86/test", U.O("protocol", "vfd20", "port", "/dev/ttyS0")));
            Assert.Contains("COM2 açılamadı", No(e, t, "/api/pole86/test", U.O("protocol", "vfd20", "port", "COM2")));
        }
    }

    // ---------------- E13 ----------------

    [Fact]
    public void AccountingBooksMovesOnCashBoxesPartiesAndEmployeesAndReportsThem()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string cu = Customer(e, t, "Ali Veli");
            // A fresh state already has one cash box, with id main.
            Assert.Equal("main", Acc(e, t, "state", new JObj()).Obj("acc").Arr("cashboxes").Objs().Single().Str("id"));
            // Worked balances: the new box opens at 100, gains 30 income, loses 45 expense and
            // receives 10 by transfer from main, ending at 95.
            string cb = Acc(e, t, "cashbox/save", U.O("name", "Şube kasa", "opening", 100)).Obj("result").Str("id");
            Acc(e, t, "move/save", U.O("type", "gelir", "amount", 30, "accountType", "cash", "accountId", cb, "category", "Diğer"));
            Acc(e, t, "move/save", U.O("type", "masraf", "amount", 45, "accountType", "cash", "accountId", cb, "category", "Kira"));
            Acc(e, t, "move/save", U.O("type", "virman", "amount", 10, "accountType", "cash", "accountId", "main", "toType", "cash", "toId", cb));
            Acc(e, t, "move/save", U.O("type", "dekont", "amount", 500, "partyType", "customer", "partyId", cu, "direction", "borc", "note", "devir"));
            // main gives 10 to the transfer and takes in the 200 collection, ending at 190. The
            // customer's 500 debit note less the 200 collection leaves 300 owed.
            JObj acc = Acc(e, t, "move/save", U.O("type", "tahsilat", "amount", 200, "accountType", "cash", "accountId", "main", "partyType", "customer", "partyId", cu)).Obj("acc");
            Assert.Equal(95, Balance(acc.Arr("cashboxes"), cb));
            Assert.Equal(190, Balance(acc.Arr("cashboxes"), "main"));
            Assert.Equal(300, Owes(e));

            string em = Acc(e, t, "employee/save", U.O("name", "Ayşe", "salary", 20000, "payDay", 15)).Obj("result").Str("id");
            // Accruing the current month posts the salary for the one employee. After a 5000
            // advance, the employee's balance is 20000 - 5000 = 15000.
            Assert.Equal(1L, Acc(e, t, "employee/accrue", U.O("month", DateTime.Now.ToString("yyyy-MM"))).Obj("result").Int("count"));
            acc = Acc(e, t, "move/save", U.O("type", "avans", "amount", 5000, "accountType", "cash", "accountId", "main", "partyId", em)).Obj("acc");
            Assert.Equal(15000, Balance(acc.Arr("employees"), em));

            JObj ledger = Acc(e, t, "ledger", U.O("partyType", "customer", "partyId", cu)).Obj("ledger");
            Assert.Equal(500, ledger.Num("debit"));
            // The ledger shows the 500 debit and the 300 closing balance after the 200 collection.
            Assert.Equal(300, ledger.Num("closing"));
            JObj report = Acc(e, t, "report", new JObj());
            // The profit and loss report takes only the income and expense moves, 30 and 45; the
            // transfer and the collection don't enter it.
            Assert.Equal(30, report.Obj("pl").Num("otherIncome"));
            Assert.Equal(45, report.Obj("pl").Num("expenses"));
            // A recurring rent that starts next month shows in the calendar with its title and
            // amount.
            Acc(e, t, "recurring/save", U.O("name", "Kira", "category", "Kira", "amount", 1000, "day", 28, "accountType", "cash", "accountId", "main", "startNextMonth", true));
            Assert.Contains(Acc(e, t, "calendar", new JObj()).Arr("calendar").Objs(), x => x.Str("title") == "Kira" && x.Num("amount") == 1000);
            // Rates are kept to four decimals, so 32.123456 is stored as 32.1235.
            Assert.Equal(32.1235, Acc(e, t, "rates/save", U.O("USD", 32.123456, "EUR", 35)).Obj("acc").Obj("rates").Num("USD"));
        }
    }

    [Fact]
    public void CashBoxesAndEmployeesWithMovesStayAndDeletingAMoveUndoesItsBalances()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string cu = Customer(e, t, "Ali Veli");
            string cb = Acc(e, t, "cashbox/save", U.O("name", "Şube", "opening", 0)).Obj("result").Str("id");
            string inbound = Acc(e, t, "cashbox/save", U.O("name", "Virman kasası")).Obj("result").Str("id");
            Acc(e, t, "move/save", U.O("type", "gelir", "amount", 30, "accountType", "cash", "accountId", cb));
            Acc(e, t, "move/save", U.O("type", "virman", "amount", 10, "accountType", "cash", "accountId", "main", "toType", "cash", "toId", inbound));
            // A cash box with any move can't be deleted, even one that only received a transfer.
            Assert.Contains("Hareketi olan kasa", No(e, t, "/api/acc/cashbox/delete", U.O("id", cb)));
            Assert.Contains("Hareketi olan kasa", No(e, t, "/api/acc/cashbox/delete", U.O("id", inbound)));

            string em = Acc(e, t, "employee/save", U.O("name", "Ayşe", "salary", 0)).Obj("result").Str("id");
            Acc(e, t, "move/save", U.O("type", "avans", "amount", 100, "accountType", "cash", "accountId", "main", "partyId", em));
            // An employee with a move can't be deleted, while one with none can.
            Assert.Contains("Hareketi olan personel", No(e, t, "/api/acc/employee/delete", U.O("id", em)));
            string idle = Acc(e, t, "employee/save", U.O("name", "Boşta")).Obj("result").Str("id");
            Acc(e, t, "employee/delete", U.O("id", idle));

            // Moves to an employee are limited to the salary and advance types, and a transfer
            // needs two different accounts.
            Assert.Contains("Maaş veya Avans", No(e, t, "/api/acc/move/save", U.O("type", "odeme", "amount", 5, "accountType", "cash", "accountId", "main", "partyType", "employee", "partyId", em)));
            Assert.Contains("farklı bir hesap", No(e, t, "/api/acc/move/save", U.O("type", "virman", "amount", 5, "accountType", "cash", "accountId", "main", "toType", "cash", "toId", "main")));
            string mv = Acc(e, t, "move/save", U.O("type", "tahsilat", "amount", 40, "accountType", "cash", "accountId", "main", "partyType", "customer", "partyId", cu)).Obj("result").Str("id");
            // A 40 collection from a customer who owes nothing leaves -40, a credit. Deleting the
            // move restores 0 and removes the customer payment record that carried the move's id
            // as ref.
            Assert.Equal(-40, Owes(e));
            Acc(e, t, "move/delete", U.O("id", mv));
            Assert.Equal(0, Owes(e));
            Assert.DoesNotContain(e.App.State.Arr("customerPayments").Objs(), p => p.Str("ref") == mv);

            // The accounting state is for admins only, so the cashier token is refused.
            Assert.Contains("yalnız yönetici", Err(e.Api("POST", "/api/acc/state", new JObj(), Cashier(e, t))));
        }
    }

    [Fact]
    public void DocumentsGoFromQuoteToOrderToWaybillToOneInvoiceAndLockAfterwards()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string cu = Customer(e, t, "Ali Veli");
            string pid = Product(e, t, "Elma", 10);
            JObj quote = Acc(e, t, "doc/save", U.O("kind", "quote", "partyType", "customer", "partyId", cu,
                "lines", new JArr(U.O("desc", "Elma", "productId", pid, "qty", 3, "price", 10, "vat", 20, "disc", 10), U.O("desc", "", "qty", 1, "price", 1)))).Obj("result");
            // Worked totals: 3 × 10 = 30, less the 10% line discount gives 27 net, and adding 20%
            // VAT gives 32.4. The second line, with an empty description, adds nothing to the net
            // of 27.
            Assert.Equal(27, quote.Num("net"));
            Assert.Equal(32.4, quote.Num("total"));
            string order = Acc(e, t, "doc/convert", U.O("id", quote.Str("id"), "to", "order")).Obj("result").Str("id");
            // A document can't be converted into its own kind again.
            Assert.Contains("yapılamaz", No(e, t, "/api/acc/doc/convert", U.O("id", order, "to", "order")));
            // Converting to a waybill with stock set takes 3 from the product's 50.
            JObj waybill = Acc(e, t, "doc/convert", U.O("id", order, "to", "waybill", "stock", true)).Obj("result");
            Assert.Equal(47, e.App.State.Arr("products").Objs().Single().Num("stock"));
            JObj inv = Acc(e, t, "doc/convert", U.O("id", waybill.Str("id"), "to", "invoice", "stock", true)).Obj("result");
            Assert.Equal(32.4, inv.Num("total"));
            // The invoice made from that waybill doesn't apply stock a second time even with stock
            // set, so stock stays at 47.
            Assert.False(inv.Bool("stockApplied"));
            Assert.Equal(47, e.App.State.Arr("products").Objs().Single().Num("stock"));
            JArr docs = e.App.State.Obj("acc69").Arr("docs");
            // The quote ends up marked as converted to an order, and every later document in the
            // chain as invoiced.
            Assert.Equal("Siparişe dönüştü", docs.Objs().Single(d => d.Str("id") == quote.Str("id")).Str("status"));
            Assert.All(docs.Objs().Where(d => d.Str("id") != quote.Str("id")), d => Assert.Equal("Faturalandı", d.Str("status")));
            // Once invoiced, the chain locks: no further conversion, no deleting the order, and
            // the quote can't be moved to a delivery status.
            Assert.Contains("dönüştürülemez", No(e, t, "/api/acc/doc/convert", U.O("id", waybill.Str("id"), "to", "invoice")));
            Assert.Contains("silinemez", No(e, t, "/api/acc/doc/delete", U.O("id", order)));
            Assert.Contains("seçilemez", No(e, t, "/api/acc/doc/status", U.O("id", quote.Str("id"), "status", "Teslim edildi")));
        }
    }

    // ---------------- E14 ----------------

    [Fact]
    public void BackOfficeCampaignsLoyaltyDeliveriesBanksInvoicesChequesConsentAndKiosk()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string pid = Product(e, t, "Elma", 10, "Meyve"), cu = Customer(e, t, "Ali Veli");
            // Buy 3 pay 2 on one product: 7 items hold two full groups of 3, so two items at 10
            // come off, giving 20.
            F26(e, t, "campaign/save", U.O("name", "3 al 2 öde", "type", "buyxpayy", "buyQty", 3, "payQty", 2, "scope", "product", "productIds", new JArr(pid)));
            Assert.Equal(20, F26(e, t, "campaign/preview", U.O("items", new JArr(U.O("productId", pid, "qty", 7)))).Obj("result").Num("amount"));
            F26(e, t, "loyalty/save", U.O("enabled", true, "perLira", 1, "pointValue", 0.1, "minRedeem", 10));
            // 3 items at 10 make 30. The campaign takes 10, leaving 20, and loyalty at 1 point per
            // lira earns 20 points.
            JObj sale = Ok(e.Api("POST", "/api/sale", U.O("items", new JArr(U.O("productId", pid, "qty", 3)), "payment", "Nakit", "received", 100, "customerId", cu), t)).Obj("sale");
            Assert.Equal(10, sale.Num("campaignDiscount"));
            Assert.Equal(20, sale.Num("total"));
            Assert.Equal(20L, sale.Int("pointsEarned"));
            // points on a sale already brought to zero by the discount leave it a zero-total sale
            Assert.Contains("sıfırdan büyük", No(e, t, "/api/sale", U.O("items", new JArr(U.O("productId", pid, "qty", 1)), "payment", "Nakit", "received", 100, "customerId", cu, "discountPercent", 100, "redeemPoints", 10)));

            string ko = F26(e, t, "courier/save", U.O("name", "Kurye 1")).Obj("result").Str("id");
            // Two items at 10 fall short of the three-item group, so the delivery total is the
            // full 20.
            JObj dl = F26(e, t, "delivery/save", U.O("customerId", cu, "customerName", "Ali Veli", "phone", "0555", "address", "Adres 1", "courierId", ko, "items", new JArr(U.O("productId", pid, "qty", 2)))).Obj("result");
            Assert.Equal(20, dl.Num("total"));
            Assert.Equal("Yolda", F26(e, t, "delivery/status", U.O("id", dl.Str("id"), "status", "Yolda")).Obj("result").Str("status"));

            string bk = F26(e, t, "bank/save", U.O("name", "Ana", "iban", "TR00 0000 0000 0000 0000 0000 01", "opening", 1000)).Obj("result").Str("id");
            string bk2 = F26(e, t, "bank/save", U.O("name", "İkinci")).Obj("result").Str("id");
            // bk opens at 1000 and sends 250 to bk2.
            F26(e, t, "banktx/save", U.O("accountId", bk, "type", "transfer", "toAccountId", bk2, "amount", 250, "desc", "aktarım"));
            // The posted invoice is 2 × 100 plus 20% VAT, which is 240, charged to the customer's
            // balance. The customer's earlier sale was paid in cash, so the amount owed goes from
            // 0 to 240.
            JObj inv = F26(e, t, "invoice/save", U.O("type", "sales", "partyType", "customer", "partyId", cu, "post", true, "lines", new JArr(U.O("desc", "Hizmet", "qty", 2, "price", 100, "vat", 20)))).Obj("result");
            Assert.Equal(240, inv.Num("total"));
            Assert.Equal(240, Owes(e));
            // Paying 100 into bk brings the amount owed down to 140. A later 150 payment is
            // refused as more than the 140 remaining.
            F26(e, t, "invoice/pay", U.O("id", inv.Str("id"), "amount", 100, "method", "Banka", "accountId", bk));
            Assert.Equal(140, Owes(e));
            Assert.Contains("Kalan tutar 140", No(e, t, "/api/f26/invoice/pay", U.O("id", inv.Str("id"), "amount", 150, "method", "Nakit")));
            string ch = F26(e, t, "cheque/save", U.O("kind", "cek", "direction", "alinan", "no", "123", "party", "Ali Veli", "amount", 500, "dueDate", "2030-01-10")).Obj("result").Str("id");
            // Collecting the 500 cheque into bk gives 1000 - 250 + 100 + 500 = 1350, and bk2 holds
            // the 250 transfer.
            JObj f26 = F26(e, t, "cheque/status", U.O("id", ch, "status", "Tahsil edildi", "accountId", bk)).Obj("f26");
            JArr banks = Acc(e, t, "state", new JObj()).Obj("acc").Arr("banks");
            Assert.Equal(1350, Balance(banks, bk));
            Assert.Equal(250, Balance(banks, bk2));
            // The bank move created by the cheque carries the cheque's id as ref and can't be
            // deleted on its own. bk2 has a move, so it can't be deleted either.
            Assert.Contains("Fatura veya çek", No(e, t, "/api/f26/banktx/delete", U.O("id", f26.Arr("bankTx").Objs().First(x => x.Str("ref") == ch).Str("id"))));
            Assert.Contains("Hareketi olan hesap", No(e, t, "/api/f26/bank/delete", U.O("id", bk2)));
            // an endorsed cheque marked bounced twice charges the supplier back once
            string sup = Ok(e.Api("POST", "/api/supplier/save", U.O("name", "Toptancı A"), t)).Obj("supplier").Str("id");
            string ch2 = F26(e, t, "cheque/save", U.O("kind", "cek", "direction", "alinan", "no", "124", "party", "Ali Veli", "amount", 300, "dueDate", "2030-01-10")).Obj("result").Str("id");
            F26(e, t, "cheque/status", U.O("id", ch2, "status", "Ciro edildi", "endorseTo", sup));
            // Marking the endorsed cheque as bounced twice must still leave a single charge-back
            // entry in the supplier ledger.
            for (int i = 0; i < 2; i++) F26(e, t, "cheque/status", U.O("id", ch2, "status", "Karşılıksız"));
            Assert.Single(e.App.State.Arr("supplierLedger").Objs(), x => x.Str("method") == "Karşılıksız ciro");

            Assert.True(F26(e, t, "customer/consent", U.O("id", cu, "consent", true)).Obj("result").Bool("smsConsent"));
            JObj kiosk = F26(e, t, "kiosk/save", U.O("enabled", true)).Obj("f26").Obj("kiosk");
            // The kiosk token must be exactly 36 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{36}$", kiosk.Str("token"));
        }
    }

    [Fact]
    public void CampaignRulesChainInOrderRespectDatesAndMinimumsAndCheckTheirInput()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string a = Product(e, t, "Elma", 10, "Meyve"), b = Product(e, t, "Süt", 20, "Süt");
            // The basket holds 2 Elma at 10 in Meyve and 1 Süt at 20, for a total of 40.
            Func<JObj> preview = () => F26(e, t, "campaign/preview", U.O("items", new JArr(U.O("productId", a, "qty", 2), U.O("productId", b, "qty", 1)))).Obj("result");
            F26(e, t, "campaign/save", U.O("name", "Meyve %50", "type", "percent", "percent", 50, "scope", "category", "category", "meyve"));
            // The percent campaign matches the category meyve against Meyve and halves the 20 of
            // fruit, taking 10 off.
            Assert.Equal(10, preview().Num("amount"));
            // a fixed amount after the percent one shares what the first left: 30 left, 15 off
            F26(e, t, "campaign/save", U.O("name", "15 TL", "type", "amount", "amount", 15));
            Assert.Equal(25, preview().Num("amount"));
            F26(e, t, "campaign/save", U.O("name", "Büyük sepet", "type", "amount", "amount", 100, "minTotal", 1000));
            F26(e, t, "campaign/save", U.O("name", "Geçmiş", "type", "percent", "percent", 90, "startDate", "2000-01-01", "endDate", "2000-12-31"));
            // The 1000 minimum isn't met and the dated campaign ended long ago, so only the first
            // two campaigns give lines.
            Assert.Equal(2, preview().Arr("lines").Count);
            // The buy quantity must exceed the pay quantity, the end date can't come before the
            // start date, and 150 percent is refused.
            Assert.Contains("ödenen adetten büyük", No(e, t, "/api/f26/campaign/save", U.O("name", "x", "type", "buyxpayy", "buyQty", 2, "payQty", 2)));
            Assert.Contains("Bitiş tarihi", No(e, t, "/api/f26/campaign/save", U.O("name", "x", "type", "percent", "percent", 5, "startDate", "2030-02-01", "endDate", "2030-01-01")));
            Assert.Contains("geçersiz", No(e, t, "/api/f26/campaign/save", U.O("name", "x", "type", "percent", "percent", 150)));
            // A too-short IBAN is refused, and a cashier can't save campaigns.
            Assert.Contains("IBAN", No(e, t, "/api/f26/bank/save", U.O("name", "x", "iban", "TR12")));
            Assert.Contains("yönetici yetkisi", Err(e.Api("POST", "/api/f26/campaign/save", U.O("name", "x", "type", "percent", "percent", 5), Cashier(e, t))));
        }
    }

    // ---------------- E15 ----------------

    [Fact]
    public void PrepaidCardsReportsLabelsAndSpreadsheetImportsRunThroughF27()
    {
        using (var e = new EngineHarness())
        {
            string t = e.Login();
            string cu = Customer(e, t, "Ali Veli"), pid = Product(e, t, "Elma", 10);
            // The card number is stored upper-cased, so a lookup by ABC-123 finds it.
            Assert.Equal("ABC-123", F27(e, t, "card/assign", U.O("customerId", cu, "cardNo", "abc-123", "dailyLimit", 100)).Obj("result").Str("cardNo"));
            F27(e, t, "card/load", U.O("customerId", cu, "amount", 200, "method", "Kart"));
            // Loading 200 and refunding 50 leaves 150, so a refund of 151 is more than the
            // balance.
            Assert.Equal(150, F27(e, t, "card/refund", U.O("customerId", cu, "amount", 50)).Obj("result").Obj("customer").Num("cardBalance"));
            JObj card = F27(e, t, "card/lookup", U.O("cardNo", "ABC-123")).Obj("result");
            Assert.Equal(150, card.Num("balance"));
            Assert.Contains("bakiyesinden fazla", No(e, t, "/api/f27/card/refund", U.O("customerId", cu, "amount", 151)));
            // A card with a balance can't be removed, and its number can't be given to a second
            // customer.
            Assert.Contains("bakiye var", No(e, t, "/api/f27/card/remove", U.O("customerId", cu)));
            string other = Customer(e, t, "Veli Ali", "05320000000");
            Assert.Contains("başka bir kişiye", No(e, t, "/api/f27/card/assign", U.O("customerId", other, "cardNo", "ABC-123")));

            string rp = F27(e, t, "report/save", U.O("name", "Aylık", "config", U.O("group", "day"))).Obj("result").Str("id");
            // Saving and then deleting a report config shows up in f27.reports.
            Assert.Single(e.App.State.Obj("f27").Arr("reports").Objs());
            F27(e, t, "report/delete", U.O("id", rp));
            Assert.Empty(e.App.State.Obj("f27").Arr("reports").Objs());

            // a label request from a user keeps that user's display name; labels/clear drops it
            JObj admin = e.App.State.Arr("users").Objs().First(u => u.Str("username") == "admin");
            // Called directly on App with the admin user record; the queued label keeps that
            // user's display name.
            Ok(e.App.AddF27LabelRequest(U.O("productId", pid, "kind", "barcode", "qty", 250), admin));
            JObj label = e.App.State.Obj("f27").Arr("labelQueue").Objs().Single();
            Assert.Equal(admin.Str("displayName"), label.Str("user"));
            // labels/clear takes the ids of the labels to drop.
            F27(e, t, "labels/clear", U.O("ids", new JArr(label["id"])));
            Assert.Empty(e.App.State.Obj("f27").Arr("labelQueue").Objs());

            // xlsx made by the engine, read back in a product import
            JObj xl = F27(e, t, "xlsx", U.O("fileName", "a/b.xlsx", "sheets", new JArr(U.O("name", "Ürünler", "headers", new JArr("Ürün Adı", "Fiyat 1"), "rows", new JArr(new JArr("Armut", 12.5), new JArr("Kiraz", "7,25")))))).Obj("result");
            JObj pv = F27(e, t, "import/preview", U.O("fileName", "x.xlsx", "dataBase64", xl.Str("dataBase64"))).Obj("result");
            // Column keys are the headers lower-cased, with Turkish letters folded and spaces
            // dropped: Ürün Adı becomes urunadi and Fiyat 1 becomes fiyat1.
            Assert.Equal(new[] { "urunadi", "fiyat1" }, pv.Arr("columns").Select(Json.ToStr));
            Assert.Equal(2L, F27(e, t, "import/run", U.O("kind", "products", "fileName", "x.xlsx", "dataBase64", xl.Str("dataBase64"), "mapping", U.O("urunadi", "urunadi", "fiyat1", "fiyat1"))).Obj("result").Int("added"));
            // The cell given as the text 7,25 imports as 7.25.
            Assert.Equal(7.25, e.App.State.Arr("products").Objs().Single(p => p.Str("name") == "Kiraz").Num("salePrice"));

            // csv customers: a Turkish number, a phone match updates, a bad balance row is skipped
            string csv = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Ad Soyad;Telefon;Bakiye\nAyşe Kaya;0532 111 22 33;1.250,50\nAli V.;0555 111 22 33;10\nMehmet;;abc\n"));
            JObj run = F27(e, t, "import/run", U.O("kind", "customers", "fileName", "c.csv", "dataBase64", csv, "mapping", U.O("ad", "adsoyad", "telefon", "telefon", "bakiye", "bakiye"))).Obj("result");
            // Row 2 adds Ayşe Kaya, with 1.250,50 read as 1250.5. Row 3's phone 0555 111 22 33
            // matches the existing 05551112233, so that customer is updated. Row 4's balance abc
            // is skipped and reported as Satır 4, counting the header as row 1.
            Assert.Equal(1L, run.Int("added"));
            Assert.Equal(1L, run.Int("updated"));
            Assert.Equal(1L, run.Int("skipped"));
            Assert.Contains("Satır 4", Json.ToStr(run.Arr("errors")[0]));
            Assert.Equal(1250.5, e.App.State.Arr("customers").Objs().Single(c => c.Str("name") == "Ayşe Kaya").Num("balance"));

            // csv suppliers imported twice: the carried balance is set, not added again
            string scsv = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Ad;Bakiye\nToptan A;300\n"));
            for (int i = 0; i < 2; i++) F27(e, t, "import/run", U.O("kind", "suppliers", "fileName", "s.csv", "dataBase64", scsv, "mapping", U.O("ad", "ad", "bakiye", "bakiye")));
            // Importing the same 300 balance twice leaves the ledger summing to 300, not 600.
            Assert.Equal(300, e.App.State.Arr("supplierLedger").Objs().Sum(x => x.Num("amount")));
        }
    }
}
