/*
 * Builds the accounting view and runs accounting operations for the shared App state. AccPublic
 * assembles a snapshot of cash boxes, bank accounts, customer, supplier and employee balances,
 * current-month profit figures, a seven-day payment calendar, recent moves and documents, and
 * integration settings in which secret values show only whether they are set. HandleAcc69 accepts
 * only POST requests under /api/acc/ from a logged-in admin session that is not a terminal
 * capture, and passes the rest of the path to InvokeAcc69 as an operation name. InvokeAcc69 sends
 * integration namespaces to their own invokers and everything else through a switch over the Acc69
 * store, then saves and returns the result with a fresh AccPublic snapshot. When an integration
 * call fails, the error is written into that integration's settings and saved before it is
 * rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belrevex.Core;
using U = Belrevex.Core.U;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so two tokens that differ only in case
        /// are separate entries.
        /// </summary>
        public readonly Dictionary<string, string> Sessions = new Dictionary<string, string>(StringComparer.Ordinal);

        public JObj State
        {
            get { return _state; }
            // Assigning State clears the cached _f31Prices and, for a non-null value, rebuilds the
            // F31 price log. Any exception from that rebuild is swallowed, so the assignment
            // itself never fails because of it.
            set
            {
                _state = value;
                _f31Prices = null;
                if (value != null) { try { UpdateF31PriceLog(); } catch { } }
            }
        }

        public string AppBuild = "24.84";

        public bool Running = true;

        public string F31User = "";

        /// <summary>
        /// Defaults to an empty delegate, so callers can invoke Log without a null check before a
        /// real sink is attached.
        /// </summary>
        public Action<string> Log = delegate (string a) { };

        private DateTime _lastDailyBackup = DateTime.MinValue;

        private readonly List<Handler> _preSession = new List<Handler>();

        private readonly List<Handler> _handlers = new List<Handler>();

        private DateTime _tidyNext = DateTime.MinValue;

        private string _f35Day = "";

        public string F35LastError = "";

        private readonly List<DateTime> _f29Fails = new List<DateTime>();

        private readonly ConcurrentQueue<EaJob106> _eaDone106 = new ConcurrentQueue<EaJob106>();

        private string _k16OffSession = "";

        private DateTime _k16OffNextTry = DateTime.MinValue;

        private readonly List<KasaInvite37> _kasaInvites37 = new List<KasaInvite37>();

        private readonly Dictionary<string, string> _kasaSeen37 = new Dictionary<string, string>(StringComparer.Ordinal);

        private string _kasaLastError37 = "";

        private string _kasaServerVersion37 = "";

        /// <summary>
        /// Mobile session keys compare case-insensitively, unlike the ordinal Sessions map.
        /// </summary>
        private readonly Dictionary<string, MobileSession> _mobileSessions = new Dictionary<string, MobileSession>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> _mobileSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private List<MobileInvite> _mobileInvites = new List<MobileInvite>();

        private DateTime _qrHostAt = DateTime.MinValue;

        private readonly Dictionary<string, OkcJob39> _okcJobs39 = new Dictionary<string, OkcJob39>(StringComparer.Ordinal);

        private string _okcPrevHw79 = "";

        /// <summary>
        /// Read-only snapshot for the accounting screen. Balances come from the Acc* helpers,
        /// totals are summed while the lists are built, and stored records are either copied field
        /// by field or deep-copied, so the caller can alter the result without touching stored
        /// state.
        /// </summary>
        private JObj AccPublic()
        {
            // acc is the Acc69 store (cash boxes, employees, moves, docs, integrations). f26 is
            // the F26 store, which holds the bank accounts.
            JObj acc = this.Acc69();
            JObj f26 = this.InitializeF26();
            // Its return value is unused. The call runs before the customer and supplier loops
            // below read state.
            this.InitializeOperationsState();
            JArr cashboxes = new JArr();
            double cashTotal = 0.0;
            foreach (JObj cashbox in acc.Arr("cashboxes").Objs())
            {
                double balance = this.AccCashBalance(acc, cashbox.Str("id"));
                cashTotal += balance;
                // A cash box without an "active" field is reported as active.
                cashboxes.Add(U.O("id", cashbox["id"], "name", cashbox["name"], "opening", cashbox.Num("opening"), "balance", balance, "active", cashbox["active"] == null || cashbox.Bool("active")));
            }
            JArr banks = new JArr();
            double bankTotal = 0.0;
            // ArrOrNew lets a store without a banks array yield an empty list instead of failing.
            foreach (JObj bank in f26.ArrOrNew("banks").Objs())
            {
                double balance = this.AccBankBalance(f26, bank.Str("id"));
                bankTotal += balance;
                banks.Add(U.O("id", bank["id"], "name", bank["name"], "bank", bank["bank"], "iban", bank["iban"], "opening", bank.Num("opening"), "balance", balance));
            }
            JArr customers = new JArr();
            double receivable = 0.0, customerCredit = 0.0;
            // Customer balances come from the stored "balance" field. A positive balance is
            // receivable and a negative one is credit held for the customer. For example, balances
            // 150, -40 and 0 give receivable 150 and customerCredit 40, and the zero adds nothing
            // to either.
            foreach (JObj customer in this.Arr("customers").Objs())
            {
                double balance = customer.Num("balance");
                if (balance > 0.0) receivable += balance; else customerCredit += -balance;
                customers.Add(U.O("id", customer["id"], "name", customer["name"], "phone", customer["phone"], "balance", AccR(balance), "limit", customer.Num("limit")));
            }
            JArr suppliers = new JArr();
            double payable = 0.0;
            foreach (JObj supplier in this.Arr("suppliers").Objs())
            {
                // Only positive supplier balances count toward payable. A negative balance is
                // still listed with its sign but is left out of the total.
                double balance = this.AccSupplierBalance(supplier.Str("id"));
                if (balance > 0.0) payable += balance;
                suppliers.Add(U.O("id", supplier["id"], "name", supplier["name"], "phone", supplier["phone"], "balance", balance));
            }
            JArr employees = new JArr();
            double employeeOwed = 0.0;
            foreach (JObj employee in acc.Arr("employees").Objs())
            {
                double balance = this.AccEmployeeBalance(acc, employee.Str("id"));
                if (balance > 0.0) employeeOwed += balance;
                // The employee is deep-copied through a JSON write and parse, so setting "balance"
                // on the copy leaves the stored employee record without that field.
                JObj copy = (JObj)Json.Parse(Json.Write(employee));
                copy.Set("balance", balance);
                employees.Add(copy);
            }
            // The first day of the current month in invariant culture, so the profit figures run
            // from that day through AccToday.
            string monthStart = DateTime.Now.ToString("yyyy-MM-01", U.Inv);
            string today = AccToday();
            JObj profitLoss = this.AccProfitLoss(monthStart, today);
            JArr calendar = this.AccCalendar(7);
            double overdueIn = 0.0, overdueOut = 0.0, weekIn = 0.0, weekOut = 0.0;
            // Entries of kind "info" are skipped. Every other kind except "in" counts as outgoing,
            // and each amount is split between overdue and upcoming by the "overdue" flag.
            foreach (JObj entry in calendar.Objs())
            {
                if (!(entry.Str("kind") == "info"))
                {
                    bool overdue = entry.Bool("overdue");
                    if (entry.Str("kind") == "in")
                    {
                        if (overdue) overdueIn += entry.Num("amount");
                        else weekIn += entry.Num("amount");
                    }
                    else if (overdue) overdueOut += entry.Num("amount");
                    else weekOut += entry.Num("amount");
                }
            }
            // The newest 1500 moves, sorted by date and then by createdAt. The ordinal comparison
            // gives chronological order only as long as these strings share a fixed-width,
            // year-first format.
            List<JObj> moves = acc.Arr("moves").Objs()
                .OrderByDescending(x => x.Str("date"), StringComparer.Ordinal)
                .ThenByDescending(x => x.Str("createdAt"), StringComparer.Ordinal)
                .Take(1500).ToList();
            List<JObj> docs = acc.Arr("docs").Objs()
                .OrderByDescending(x => x.Str("createdAt"), StringComparer.Ordinal)
                .Take(800).ToList();
            // Integration settings are copied with filtering. Non-object entries and keys starting
            // with "_" are dropped. A key listed in Secret99Keys is replaced by key+"Set", which
            // is true when the value is non-empty, so a secret "k" holding any text appears as
            // "kSet": true. The bulk lists (imported, statements, shipments, links) are omitted,
            // and nested JSON values are deep-copied.
            JObj integrations = acc.ObjOrNew("integrations");
            JObj publicIntegrations = new JObj();
            foreach (KeyValuePair<string, object> integration in integrations)
            {
                if (!(integration.Value is JObj conf))
                    continue;
                JObj publicConf = new JObj();
                foreach (KeyValuePair<string, object> setting in conf)
                {
                    if (setting.Key.StartsWith("_", StringComparison.Ordinal))
                        continue;
                    if (U.In(setting.Key, Secret99Keys))
                        publicConf.Set(setting.Key + "Set", Json.ToStr(setting.Value).Length > 0);
                    else if (!U.In(setting.Key, new[] { "imported", "statements", "shipments", "links" }))
                        publicConf.Set(setting.Key, setting.Value is JNode ? Json.Parse(Json.Write(setting.Value)) : setting.Value);
                }
                publicIntegrations.Set(integration.Key, publicConf);
            }
            return U.O(
                "cashboxes", cashboxes,
                "banks", banks,
                "customers", customers,
                "suppliers", suppliers,
                "employees", employees,
                "cats", acc.Arr("cats"),
                "recurring", acc.Arr("recurring"),
                "accruals", new JArr(acc.Arr("accruals").Objs().OrderByDescending(x => x.Str("month"), StringComparer.Ordinal).Take(400).Cast<object>()),
                "moves", ArrOf(moves),
                "docs", ArrOf(docs),
                "rates", acc.Obj("rates"),
                "integrations", publicIntegrations,
                "summary", U.O(
                    "cash", AccR(cashTotal), "bank", AccR(bankTotal), "receivable", AccR(receivable), "customerCredit", AccR(customerCredit), "payable", AccR(payable),
                    "employeeOwed", AccR(employeeOwed), "monthSales", profitLoss.Num("salesGross"), "monthRevenue", profitLoss.Num("revenue"),
                    "monthExpenses", AccR(profitLoss.Num("expenses") + profitLoss.Num("salaries")), "monthNet", profitLoss.Num("netProfit"),
                    "overdueIn", AccR(overdueIn), "overdueOut", AccR(overdueOut), "weekIn", AccR(weekIn), "weekOut", AccR(weekOut)),
                "calendar", calendar);
        }

        /// <summary>
        /// Dispatcher for accounting operations. The checks run in this order: the admin-only list,
        /// the e-document namespace, the marketplace invoice op, marketplace and online-order
        /// namespaces, Int106 namespaces, and then the switch. Each integration branch returns from
        /// inside its own block. A null user gets a default display name and is treated as a
        /// non-admin.
        /// </summary>
        private JObj InvokeAcc69(string op, JObj b, JObj user)
        {
            JObj acc = this.Acc69();
            string userName = user != null ? user.Str("displayName") : "Yönetici";
            bool isAdmin = user != null && user.Str("role") == "Yönetici";
            if (U.In(op, Acc69AdminOps) && !isAdmin)
                throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
            object result = null;
            bool save = true;
            // The namespace is the text before the first '/'. "trendyol/import" gives "trendyol",
            // while "state" or a leading slash gives "" and goes straight to the switch.
            int slash = op.IndexOf('/');
            string namespaceName = slash > 0 ? op.Substring(0, slash) : "";
            if (namespaceName == "efatura")
            {
                // A read-only readiness check that never saves. It is ready only when the provider
                // matches the expected name under U.Eq and an apiKey is stored.
                if (op == "efatura/ready")
                {
                    JObj efaturaConf = this.MpConf("efatura");
                    save = false;
                    return U.O("ok", true, "result", U.O("ready", U.Eq(efaturaConf.Str("provider"), "Nilvera") && efaturaConf.Str("apiKey").Length > 0, "test", efaturaConf.Bool("test")));
                }
                // These three e-document ops need admin rights on top of the Acc69AdminOps list.
                if (!isAdmin && U.In(op, new[] { "efatura/test", "efatura/cancel", "efatura/answer" }))
                    throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
                object eDocResult;
                try { eDocResult = this.InvokeEDoc99(op, b, userName); }
                catch (UserError ue)
                {
                    if (op == "efatura/test")
                    {
                        this.MpConf("efatura").Set("lastError", ue.Message).Set("lastTestOk", false);
                        this.Save();
                    }
                    throw;
                }
                if (op == "efatura/test") this.MpConf("efatura").Set("lastError", "").Set("lastTestOk", true);
                this.Save();
                // These fetch-only ops return just the result and skip rebuilding the AccPublic
                // and F26Public snapshots.
                if (U.In(op, new[] { "efatura/incoming", "efatura/incomingXml", "efatura/incomingHtml", "efatura/html", "efatura/despatchHtml" }))
                    return U.O("ok", true, "result", eDocResult);
                return U.O("ok", true, "result", eDocResult, "acc", this.AccPublic(), "f26", this.F26Public());
            }
            // Marketplace invoicing is matched before the general marketplace branch, so an
            // invoice error propagates without being written to lastError.
            if (U.In(namespaceName, new[] { "trendyol", "hepsiburada", "n11" }) && op == namespaceName + "/invoice")
            {
                object invRes = this.MpInvoice99(namespaceName, b, userName);
                this.Save();
                return U.O("ok", true, "result", invRes, "acc", this.AccPublic());
            }
            if (U.In(namespaceName, new[] { "trendyol", "hepsiburada", "n11" }) || OnlinePlatforms99.Contains(namespaceName))
            {
                // Non-admins may reach only the online-order platforms, not the three
                // marketplaces.
                if (!isAdmin && !OnlinePlatforms99.Contains(namespaceName))
                    throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
                // && binds tighter than ||, so this reads as a non-admin calling either a /map or
                // a /prices op.
                if (!isAdmin && op.EndsWith("/map", StringComparison.Ordinal) || !isAdmin && op.EndsWith("/prices", StringComparison.Ordinal))
                    throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
                try
                {
                    result = namespaceName == "trendyol" ? this.InvokeTrendyol(op, b, userName) : namespaceName == "n11" ? this.InvokeN11(op, b, userName) : namespaceName == "hepsiburada" ? this.InvokeHepsiburada(op, b, userName) : this.InvokeOnline99(namespaceName, op, b, userName);
                }
                catch (UserError err)
                {
                    this.MpConf(namespaceName).Set("lastError", err.Message).Set("lastErrorAt", U.NowIso()).Set("lastTestOk", false);
                    this.Save();
                    throw;
                }
                // After a successful marketplace import with autoInvoice on, the imported id is
                // invoiced. A failure there is appended to the message with warning=true, and the
                // import still counts as successful.
                if (op == namespaceName + "/import" && U.In(namespaceName, new[] { "trendyol", "hepsiburada", "n11" }) && this.MpConf(namespaceName).Bool("autoInvoice") && result is JObj importResult)
                {
                    try { importResult.Set("message", importResult.Str("message") + " " + (string)this.MpInvoice99(namespaceName, U.O("id", b.Str("id")), userName)); }
                    catch (UserError invoiceError) { importResult.Set("message", importResult.Str("message") + " e-Fatura / platforma yükleme yapılamadı: " + invoiceError.Message).Set("warning", true); }
                }
                // Any success clears the stored error and marks the last test as passed.
                this.MpConf(namespaceName).Set("lastError", "").Set("lastTestOk", true);
                this.Save();
                return U.O("ok", true, "result", result, "acc", this.AccPublic());
            }
            // A namespace's own "/save" op skips this branch and falls through to the switch.
            if (U.In(namespaceName, Int106Keys) && op != namespaceName + "/save")
            {
                try { result = this.InvokeInt106(namespaceName, op, b, userName); }
                catch (UserError err) { this.MpConf(namespaceName).Set("lastError", err.Message).Set("lastErrorAt", U.NowIso()).Set("lastTestOk", false); this.Save(); throw; }
                // Only market entries and explicit tests clear lastError. Other successful ops
                // leave an earlier error in place.
                if (Int106Markets.Contains(namespaceName) || op == namespaceName + "/test") this.MpConf(namespaceName).Set("lastError", "").Set("lastTestOk", true);
                this.Save();
                return U.O("ok", true, "result", result, "acc", this.AccPublic());
            }
            switch (op)
            {
                case "state":
                    // Runs due recurring payments and saves only when at least one was applied.
                    save = this.AccRunRecurring(userName) > 0;
                    break;
                case "cashbox/save":
                {
                    JObj existing = U.B(b["id"]) ? acc.Arr("cashboxes").FindByIdCi(b.Str("id")) : null;
                    // The name is required and capped at 60 characters. The opening balance must
                    // lie within ±1e9 and is rounded by AccR. When editing, only name and opening
                    // are copied onto the existing record, which keeps its id and active flag.
                    JObj cashbox = U.O("id", existing != null ? existing["id"] : U.NewId(), "name", ReadRestaurantText(b["name"], 60, true), "opening", AccR(this.F26Number(b["opening"], -1000000000.0, 1000000000.0, "Açılış bakiyesi", 0.0)), "active", true);
                    if (existing != null)
                    {
                        existing.Set("name", cashbox["name"]).Set("opening", cashbox["opening"]);
                        result = existing;
                    }
                    else
                    {
                        acc.Arr("cashboxes").Add(cashbox);
                        result = cashbox;
                    }
                    break;
                }
                case "cashbox/delete":
                {
                    string cashboxId = b.Str("id");
                    // A cash box referenced by any move can never be deleted. This check runs
                    // before the rule that at least one cash box must remain.
                    if (acc.Arr("moves").Objs().Any(x => (x.Str("accountType") == "cash" && U.Eq(x.Str("accountId"), cashboxId)) || (x.Str("toType") == "cash" && U.Eq(x.Str("toId"), cashboxId))))
                        throw new UserError("Hareketi olan kasa silinemez.");
                    if (acc.Arr("cashboxes").Count <= 1)
                        throw new UserError("En az bir kasa kalmalı.");
                    this.RemoveById(acc.Arr("cashboxes"), cashboxId);
                    break;
                }
                case "move/save":
                    result = this.AccSaveMove(b, userName);
                    break;
                case "move/delete":
                    this.AccDeleteMove(b.Str("id"));
                    break;
                case "employee/save":
                {
                    JObj existing = U.B(b["id"]) ? acc.Arr("employees").FindByIdCi(b.Str("id")) : null;
                    // payDay is limited to 0–28, defaults to 1 and is truncated by the long cast,
                    // so 15.7 becomes 15. createdAt is kept from the existing record, and Upsert
                    // puts the rebuilt object in place of it.
                    JObj employee = U.O("id", existing != null ? existing["id"] : U.NewId(), "name", ReadRestaurantText(b["name"], 80, true), "phone", ReadRestaurantText(b["phone"], 30, false), "position", ReadRestaurantText(b["position"], 60, false), "salary", AccR(this.F26Number(b["salary"], 0.0, 100000000.0, "Maaş", 0.0)), "payDay", (long)this.F26Number(b["payDay"], 0.0, 28.0, "Maaş günü", 1.0), "startDate", this.F26Date(b["startDate"], "İşe giriş tarihi", false), "iban", ReadRestaurantText(b["iban"], 40, false), "note", ReadRestaurantText(b["note"], 300, false), "active", b["active"] == null || b.Bool("active"), "createdAt", existing != null ? existing["createdAt"] : U.NowIso());
                    this.Upsert(acc.Arr("employees"), employee);
                    result = employee;
                    break;
                }
                case "employee/delete":
                {
                    string employeeId = b.Str("id");
                    // An employee can be deleted only when no move names them as its employee
                    // party and no accrual refers to them.
                    if (acc.Arr("moves").Objs().Any(x => U.Eq(x.Str("partyId"), employeeId) && x.Str("partyType") == "employee") || acc.Arr("accruals").Objs().Any(x => U.Eq(x.Str("employeeId"), employeeId)))
                        throw new UserError("Hareketi olan personel silinemez; pasif yapın.");
                    this.RemoveById(acc.Arr("employees"), employeeId);
                    break;
                }
                case "employee/accrue":
                    // The result is the number of accruals AccAccrue created for the given month.
                    result = U.O("count", (long)this.AccAccrue(b.Str("month")));
                    break;
                case "accrual/delete":
                    this.RemoveById(acc.Arr("accruals"), b.Str("id"));
                    break;
                case "recurring/save":
                {
                    JObj f26 = this.InitializeF26();
                    JObj existing = U.B(b["id"]) ? acc.Arr("recurring").FindByIdCi(b.Str("id")) : null;
                    // The payment account is validated against both stores before the entry is
                    // built, so an invalid account leaves nothing changed.
                    this.AccCheckAccount(acc, f26, b.Str("accountType"), b.Str("accountId"), "Ödeme hesabı");
                    // The amount must be at least 0.01 and the day must be 1–28. A new entry gets
                    // the current month as lastMonth when startNextMonth is set, and an empty
                    // string otherwise. An edited entry keeps its stored lastMonth, and lastError
                    // is always reset.
                    JObj recurringPayment = U.O("id", existing != null ? existing["id"] : U.NewId(), "name", ReadRestaurantText(b["name"], 80, true), "category", ReadRestaurantText(b["category"], 60, true), "amount", AccR(OperationNumber(b["amount"], 0.01, 100000000.0, "Tutar")), "day", (long)this.F26Number(b["day"], 1.0, 28.0, "Gün", 1.0), "accountType", b.Str("accountType"), "accountId", b.Str("accountId"), "active", b["active"] == null || b.Bool("active"), "lastMonth", (existing == null) ? (b.Bool("startNextMonth") ? DateTime.Now.ToString("yyyy-MM", U.Inv) : "") : existing["lastMonth"], "lastError", "");
                    this.Upsert(acc.Arr("recurring"), recurringPayment);
                    result = recurringPayment;
                    break;
                }
                case "recurring/delete":
                    this.RemoveById(acc.Arr("recurring"), b.Str("id"));
                    break;
                case "cats/save":
                {
                    List<object> cats = new List<object>();
                    // Each category is read as text of up to 60 characters. Empty values and
                    // duplicates under U.Eq are dropped, and the first spelling is kept. An empty
                    // result is rejected so the list is never cleared.
                    foreach (object cat in (b.Arr("cats") ?? new JArr()))
                    {
                        string category = ReadRestaurantText(cat, 60, false);
                        if (category.Length > 0 && !cats.Any(c => U.Eq(Json.ToStr(c), category)))
                            cats.Add(category);
                    }
                    if (cats.Count == 0)
                        throw new UserError("En az bir kategori kalmalı.");
                    acc.Set("cats", new JArr(cats));
                    break;
                }
                case "rates/save":
                    // Exchange rates are limited to 0–100000, default to 0 and are rounded to four
                    // places away from zero, so 32.123456 is stored as 32.1235.
                    acc.Set("rates", U.O("USD", AccR4(this.F26Number(b["USD"], 0.0, 100000.0, "Dolar kuru", 0.0)), "EUR", AccR4(this.F26Number(b["EUR"], 0.0, 100000.0, "Euro kuru", 0.0)), "updatedAt", U.NowIso()));
                    break;
                case "doc/save":
                {
                    JObj existing = U.B(b["id"]) ? acc.Arr("docs").FindByIdCi(b.Str("id")) : null;
                    JObj doc = this.AccBuildDoc(acc, b, existing, userName);
                    this.Upsert(acc.Arr("docs"), doc);
                    result = doc;
                    break;
                }
                case "doc/status":
                {
                    JObj doc = acc.Arr("docs").FindByIdCi(b.Str("id"));
                    if (doc == null) throw new UserError("Belge bulunamadı.");
                    string status = b.Str("status");
                    // The new status must be allowed for the document's kind and cannot be the
                    // invoiced status, which only conversion sets. An invoiced document is locked.
                    // Cancelling a document with stockApplied reverses its stock through
                    // AccApplyDocStock and clears the flag, so a second cancel does not reverse it
                    // again.
                    if (!AccDocStatus[doc.Str("kind")].Contains(status) || status == "Faturalandı") throw new UserError("Bu durum seçilemez.");
                    if (doc.Str("status") == "Faturalandı") throw new UserError("Faturalanmış belgenin durumu değiştirilemez.");
                    if (status == "İptal" && doc.Bool("stockApplied")) { this.AccApplyDocStock(doc, 1, "İrsaliye iptali " + doc.Str("no")); doc.Set("stockApplied", false); }
                    doc.Set("status", status).Set("updatedAt", U.NowIso());
                    result = doc;
                    break;
                }
                case "doc/convert":
                    result = this.AccConvertDoc(acc, b, userName);
                    break;
                case "doc/delete":
                {
                    JObj doc = acc.Arr("docs").FindByIdCi(b.Str("id"));
                    if (doc == null) throw new UserError("Belge bulunamadı.");
                    if (doc.Str("status") == "Faturalandı") throw new UserError("Faturalanmış belge silinemez.");
                    // Stock that was applied is reversed before the document is removed.
                    if (doc.Bool("stockApplied")) this.AccApplyDocStock(doc, 1, "İrsaliye silindi " + doc.Str("no"));
                    this.RemoveById(acc.Arr("docs"), doc.Str("id"));
                    break;
                }
                case "ledger":
                    save = false;
                    // A read-only ledger for one party over an optional date range. Nothing is
                    // saved.
                    return U.O("ok", true, "ledger", this.AccLedger(b.Str("partyType"), b.Str("partyId"), this.F26Date(b["from"], "Başlangıç", false), this.F26Date(b["to"], "Bitiş", false)));
                case "report":
                {
                    save = false;
                    string fromDate = this.F26Date(b["from"], "Başlangıç", false);
                    string toDate = this.F26Date(b["to"], "Bitiş", false);
                    JArr months = new JArr();
                    DateTime now = DateTime.Now;
                    // Covers the current month and the eleven before it. Each month ends at the
                    // first of the next month minus one day, so a current month of 3 gives rows
                    // from month 4 of the previous year through month 3.
                    DateTime firstMonth = new DateTime(now.Year, now.Month, 1).AddMonths(-11);
                    for (int monthIndex = 0; monthIndex < 12; monthIndex++)
                    {
                        DateTime monthStart = firstMonth.AddMonths(monthIndex);
                        DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1.0);
                        JObj profitLoss = this.AccProfitLoss(monthStart.ToString("yyyy-MM-dd", U.Inv), monthEnd.ToString("yyyy-MM-dd", U.Inv));
                        months.Add(U.O("month", monthStart.ToString("yyyy-MM", U.Inv), "revenue", profitLoss.Num("revenue"), "cogs", profitLoss.Num("cogs"), "expenses", AccR(profitLoss.Num("expenses") + profitLoss.Num("salaries")), "net", profitLoss.Num("netProfit")));
                    }
                    // Returns early without saving. The profit and loss and cash flow use the
                    // requested range, while the aging figures have no range.
                    return U.O("ok", true, "pl", this.AccProfitLoss(fromDate, toDate), "cash", this.AccCashFlow(fromDate, toDate), "aging", this.AccAging(), "months", months);
                }
                case "calendar":
                    save = false;
                    // days defaults to 60. Math.Min and Math.Max repeat the 7–365 bounds that
                    // F26Number enforces.
                    return U.O("ok", true, "calendar", this.AccCalendar(Math.Max(7, Math.Min(365, (int)this.F26Number(b["days"], 7.0, 365.0, "Gün", 60.0)))));
                case "integrations/save":
                {
                    string integrationKey = b.Str("key");
                    // Only the listed keys and Int106Keys are accepted, and the settings object is
                    // created on first save.
                    if (!U.In(integrationKey, new []{"efatura","trendyol","posentegra","yemeksepeti","getir","tgo","migros","hepsiburada","n11"}) && !U.In(integrationKey, Int106Keys)) throw new UserError("Entegrasyon geçersiz.");
                    JObj conf = acc.ObjOrNew("integrations").ObjOrNew(integrationKey);
                    foreach (KeyValuePair<string, object> entry in (b.Obj("values") ?? new JObj()))
                    {
                        // Value names must be 1–30 ASCII letters. Any other name is skipped
                        // without an error.
                        if (!U.Match(entry.Key, "^[A-Za-z]{1,30}$")) continue;
                        // Booleans become "true" or "false" for the text check, and every value is
                        // capped at 300 characters.
                        string valueText = ReadRestaurantText(entry.Value is bool ? (bool)entry.Value ? "true" : "false" : Json.ToStr(entry.Value), 300, false);
                        // An empty value for a secret key keeps the stored secret, so a blank form
                        // field does not erase it.
                        if (U.In(entry.Key, Secret99Keys) && valueText.Length == 0) continue;
                        // Booleans and numbers keep their JSON type. Everything else is stored as
                        // the checked text.
                        if (entry.Value is bool) conf.Set(entry.Key, (bool)entry.Value);
                        else if (entry.Value is double || entry.Value is long) conf.Set(entry.Key, Json.ToNum(entry.Value));
                        else conf.Set(entry.Key, valueText);
                    }
                    conf.Set("updatedAt", U.NowIso());
                    break;
                }
                default:
                    throw new UserError("İşlem bulunamadı.");
            }
            // Cases that return early never reach this point, and "state" saves only when
            // something changed.
            if (save)
                this.Save();
            return U.O("ok", true, "result", result, "acc", this.AccPublic());
        }

        /// <summary>
        /// Four-decimal rounding with midpoints away from zero, so 1.23456 becomes 1.2346.
        /// </summary>
        private static double AccR4(double v)
        {
            return Math.Round(v, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns false for paths outside /api/acc/ so other handlers can try them. The checks run
        /// in order: terminal capture, POST method, a logged-in session, admin role. Because admin
        /// is always required here, the non-admin branches in InvokeAcc69 never trigger through
        /// this route.
        /// </summary>
        private bool HandleAcc69(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/acc/", StringComparison.Ordinal))
                return false;
            if (c.TerminalCapture)
                throw new UserError("Muhasebe yalnız ana kasadan kullanılır.");
            if (method != "POST")
                throw new UserError("Geçersiz istek.");
            JObj user = SessionUser(c);
            if (user == null)
                throw new UserError("Oturum açın.");
            if (user.Str("role") != "Yönetici")
                throw new UserError("Muhasebe yalnız yönetici hesabıyla kullanılır.");
            // Substring(9) removes the nine-character "/api/acc/" prefix, so
            // "/api/acc/cashbox/save" becomes the op "cashbox/save".
            c.SendJson(InvokeAcc69(path.Substring(9), c.Obj(), user), 200);
            return true;
        }

        private readonly Dictionary<string, TermSession> _termSessions = new Dictionary<string, TermSession>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> _waiterSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private List<Invite> _waiterInvites = new List<Invite>();

        private DateTime _waiterHostAt = DateTime.MinValue;

        private readonly Dictionary<string, DateTime> _onlinePollAt99 = new Dictionary<string, DateTime>();

        private readonly ConcurrentQueue<OnlineJob99> _onlineDone99 = new ConcurrentQueue<OnlineJob99>();

        private readonly HashSet<string> _onlineBusy99 = new HashSet<string>();

        private DateTime _sched37Last = DateTime.MinValue;

        private DateTime _poolNextCheck43 = DateTime.MinValue;

        private string _poolStatus43 = "";

        private string _qrwLastHash = "";

        private DateTime _qrwNext = DateTime.MinValue;

        /// <summary>
        /// Per-key lists of failed login times, with keys compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, List<DateTime>> _loginFails36 = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, DateTime> _sessionSeen36 = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Derives the web folder and database file from the given folders and creates the data and
        /// backup folders. Directory.CreateDirectory does nothing when a folder already exists. The
        /// web and root folders are not created here.
        /// </summary>
        public App(string appDir, string dataDir, string dataFile, string backupDir, string rootDir)
        {
            this.AppDir = appDir;
            this.WebDir = Path.Combine(appDir, "web");
            this.DataDir = dataDir;
            this.DataFile = dataFile;
            this.DbFile = Path.Combine(dataDir, "belvator.db");
            this.BackupDir = backupDir;
            this.RootDir = rootDir;
            Directory.CreateDirectory(this.DataDir);
            Directory.CreateDirectory(this.BackupDir);
        }
    }
}
