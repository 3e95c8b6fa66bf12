/*
 * Builds an end-of-day summary from stored records, routes requests under /api/k16/, and lets an
 * extra till keep selling while the main till is unreachable. K16OffRemember runs on successful
 * responses: it stores the last /api/state body, a map of login-token hashes to user ids, and the
 * current session hash in files beside K16OffCacheFile. While offline, K16OffHandle serves that
 * cached state and passes sales to K16OffSale, which checks and prices them from the cached
 * products and appends them to a queue file. K16OfflineIdle later sends queued sales to the main
 * till one at a time. The _k16Off* fields hold the cached objects and the retry timing that these
 * methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine {
public sealed partial class App : IDisposable {
    /// <summary>
    /// Filters every source by day and, when user is non-empty, by the user name stored on each
    /// record. Sales, returns, payments, the supplier ledger and cash entries compare BizKey(date)
    /// to day, gp rows compare their raw date string, and cheques use U.DateKey with no user
    /// filter. Money outputs pass through F26Money.
    /// </summary>
    private Belrevex.Core.JObj K16DayEnd(string day, string user) {
      Func<object, bool> onDay = v => BizKey(v) == day;
      // An empty user selects all users. Null names are compared as "".
      Func<string, bool> byUser = n => user.Length == 0 || U.Eq(n ?? "", user);
      var payments = new Dictionary<string, double>(StringComparer.Ordinal);
      double salesTotal = 0, cashSales = 0, cardSales = 0, discount = 0, cancelledTotal = 0;
      long salesCount = 0, cancelCount = 0;
      foreach (Belrevex.Core.JObj sale in Arr("sales").Objs()) {
        // Cancelled sales are only counted and totalled here. They add nothing to sales, discounts
        // or the payment breakdown.
        if (!onDay(sale["date"]) || !byUser(sale.Str("cashierName"))) continue;
        if (sale.Bool("cancelled")) {
          cancelCount++;
          cancelledTotal += sale.Num("total");
          continue;
        }
        salesCount++;
        double total = sale.Num("total");
        salesTotal += total;
        // Each sale's four discount fields are added together into one discount figure.
        discount += sale.Num("discountAmount") + sale.Num("campaignDiscount") + sale.Num("couponDiscount") + sale.Num("pointsDiscount");
        string payment = sale.Str("payment");
        // The payment breakdown is keyed by the exact payment string, so "Karma" gets its own row
        // holding the full sale total.
        payments[payment] = (payments.ContainsKey(payment) ? payments[payment] : 0) + total;
        if (payment == "Nakit") cashSales += total;
        else if (payment == "Kart") cardSales += total;
        else if (U.In(payment, new string[] { "Karma", "Hediye çeki" })) {
          cashSales += sale.Num("mixedCash");
          cardSales += sale.Num("mixedCard");
        }
      }

      double returnCash = 0, returnOther = 0;
      long returnCount = 0;
      foreach (Belrevex.Core.JObj ret in Arr("saleReturns").Objs()) {
        if (!onDay(ret["date"]) || !byUser(ret.Str("cashierName"))) continue;
        returnCount++;
        // Only returns with method "Nakit" later reduce netCash. All other returns go to
        // returnOther.
        if (ret.Str("method") == "Nakit") returnCash += ret.Num("total");
        else returnOther += ret.Num("total");
      }

      var collections = new Dictionary<string, double>(StringComparer.Ordinal);
      foreach (Belrevex.Core.JObj pay in Arr("customerPayments").Objs()) {
        if (!onDay(pay["date"]) || !byUser(pay.Str("user"))) continue;
        string method = pay.Str("method");
        // Payments with no method are filed as "Nakit", so they count toward cashCollections.
        if (method.Length == 0) method = "Nakit";
        collections[method] = (collections.ContainsKey(method) ? collections[method] : 0) + pay.Num("amount");
      }

      double supplierCash = 0, supplierOther = 0;
      // The supplier ledger is read only after this call, so keep the two in this order.
      InitializeOperationsState();
      foreach (Belrevex.Core.JObj row in Arr("supplierLedger").Objs()) {
        // Only rows of type "Ödeme" count. Their amounts are negated, so a stored -250 adds 250.
        if (!onDay(row["date"]) || !byUser(row.Str("userName")) || row.Str("type") != "Ödeme") continue;
        if (row.Str("method") == "Nakit") supplierCash += -row.Num("amount");
        else supplierOther += -row.Num("amount");
      }

      var income = new Dictionary<string, double>(StringComparer.Ordinal);
      var expense = new Dictionary<string, double>(StringComparer.Ordinal);
      foreach (Belrevex.Core.JObj entry in Arr("cashEntries").Objs()) {
        if (!onDay(entry["date"]) || !byUser(entry.Str("userName"))) continue;
        // Any type other than "Gider", including an empty one, is treated as income.
        Dictionary<string, double> target = entry.Str("type") == "Gider" ? expense : income;
        string category = entry.Str("category");
        target[category] = (target.ContainsKey(category) ? target[category] : 0) + entry.Num("amount");
      }

      double gpTotal = 0;
      long gpCount = 0;
      foreach (Belrevex.Core.JObj gp in K16State.ArrOrNew("gp").Objs()) {
        // Cancelled gp rows are skipped. The "net" field is what gets summed.
        if (gp.Bool("cancelled") || gp.Str("date") != day || !byUser(gp.Str("userName"))) continue;
        gpCount++;
        gpTotal += gp.Num("net");
      }

      double chequeIn = 0, chequeOut = 0;
      foreach (Belrevex.Core.JObj cheque in InitializeF26().ArrOrNew("cheques").Objs()) {
        if (U.DateKey(cheque["issueDate"]) != day) continue;
        // Direction "alinan" counts as incoming. Every other value, including empty, counts as
        // outgoing.
        if (cheque.Str("direction") == "alinan") chequeIn += cheque.Num("amount");
        else chequeOut += cheque.Num("amount");
      }

      double cashCollections = collections.ContainsKey("Nakit") ? collections["Nakit"] : 0;
      double incomeTotal = income.Values.Sum();
      double expenseTotal = expense.Values.Sum();
      // Turns a name-to-total map into rows sorted by total, largest first.
      Func<Dictionary<string, double>, JArr> toRows = d => new JArr(d.OrderByDescending(x => x.Value).Select(x => (object)U.O("name", x.Key, "total", F26Money(x.Value))));
      // Supplier payments and cheques are left out of net cash. Example: cash sales 1000 + cash
      // collections 200 + income 50 − cash returns 80 − expenses 120 = 1050.
      double netCash = F26Money(cashSales + cashCollections + incomeTotal - returnCash - expenseTotal);
      return U.O("day", day, "user", user, "businessName", Settings.Str("businessName"),
        "salesCount", salesCount, "sales", F26Money(salesTotal), "cashSales", F26Money(cashSales), "cardSales", F26Money(cardSales),
        "discount", F26Money(discount), "payments", toRows(payments),
        "cancelCount", cancelCount, "cancelled", F26Money(cancelledTotal),
        "returnCount", returnCount, "returnCash", F26Money(returnCash), "returnOther", F26Money(returnOther),
        "collections", toRows(collections), "supplierCash", F26Money(supplierCash), "supplierOther", F26Money(supplierOther),
        "income", toRows(income), "expense", toRows(expense), "incomeTotal", F26Money(incomeTotal), "expenseTotal", F26Money(expenseTotal),
        "gpCount", gpCount, "gpTotal", F26Money(gpTotal), "chequeIn", F26Money(chequeIn), "chequeOut", F26Money(chequeOut),
        "netCash", netCash);
    }

    /// <summary>
    /// Returns false for paths outside the prefix and for a wrong HTTP method, so the caller can
    /// try other handlers. Unknown paths under the prefix throw UserError instead. admin is true
    /// when there is no session user or the role is "Yönetici".
    /// </summary>
    private bool HandleK16(Ctx c, string path, string method) {
      if (!path.StartsWith("/api/k16/", StringComparison.Ordinal)) return false;
      Belrevex.Core.JObj me = SessionUser(c);
      string userName = me != null ? me.Str("displayName") : "";
      bool admin = me == null || U.Eq(me.Str("role"), "Yönetici");
      switch (path) {
        case "/api/k16/gp/save": {
          if (method != "POST") return false;
          Belrevex.Core.JObj gp = K16GpSave(c.Obj(), userName);
          // Changes are persisted with Save() before the reply is sent.
          Save();
          c.SendJson(U.O("ok", true, "gp", gp), 200);
          return true;
        }
        case "/api/k16/gp/list": {
          if (method != "GET") return false;
          GpRangeFilter range = new GpRangeFilter();
          range.from = c.Q("from");
          range.to = c.Q("to");
          // from and to are passed as raw query strings, and GpRangeFilter.Matches decides which
          // rows are included.
          List<object> rows = K16State.ArrOrNew("gp").Objs().Where(range.Matches).Cast<object>().ToList();
          c.SendJson(U.O("ok", true, "rows", new JArr(rows)), 200);
          return true;
        }
        case "/api/k16/gp/cancel": {
          if (method != "POST") return false;
          if (!admin) throw new UserError("Pusula iptali için yönetici yetkisi gerekir.");
          // The gp record is found by the body's "id" through FindByIdCi. A miss becomes a
          // user-facing error.
          Belrevex.Core.JObj gp = JArrExt.FindByIdCi(K16State.ArrOrNew("gp"), c.Obj().Str("id"));
          if (gp == null) throw new UserError("Pusula bulunamadı.");
          K16GpCancel(gp, userName);
          Save();
          c.SendJson(U.O("ok", true, "gp", gp), 200);
          return true;
        }
        case "/api/k16/pos": {
          if (method != "GET") return false;
          string from = c.Q("from");
          string to = c.Q("to");
          // Missing bounds default to the last 30 days ending today on the local clock, written as
          // invariant yyyy-MM-dd.
          if (from.Length == 0) from = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd", U.Inv);
          if (to.Length == 0) to = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
          c.SendJson(U.O("ok", true, "report", K16PosReport(from, to)), 200);
          return true;
        }
        case "/api/k16/pos/transfer": {
          if (method != "POST") return false;
          if (!admin) throw new UserError("Bankaya aktarım için yönetici yetkisi gerekir.");
          Belrevex.Core.JObj body = c.Obj();
          Belrevex.Core.JObj f26 = InitializeF26();
          Belrevex.Core.JObj account = JArrExt.FindByIdCi(f26.ArrOrNew("banks"), body.Str("accountId"));
          if (account == null || !account.Bool("isPos")) throw new UserError("POS hesabını seçin.");
          JArr dayList = body.Arr("days");
          if (dayList == null || dayList.Count == 0) throw new UserError("Aktarılacak günleri seçin.");
          // ISO day strings sort chronologically under ordinal order, so First and Last give the
          // span the report must cover. The selected set below then limits the work to the chosen
          // days within that span.
          List<string> days = dayList.Select(x => Belrevex.Core.Json.ToStr(x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
          Belrevex.Core.JObj report = K16PosReport(days.First(), days.Last());
          double net = 0, commission = 0, gross = 0;
          int dayCount = 0;
          var selected = new HashSet<string>(dayList.Select(x => Belrevex.Core.Json.ToStr(x)), StringComparer.Ordinal);
          foreach (Belrevex.Core.JObj row in report.Arr("rows").Objs()) {
            // Skips rows for other accounts, for days not selected, and for days already marked
            // transferred.
            if (!U.Eq(row.Str("accountId"), account.Str("id")) || !selected.Contains(row.Str("day")) || row.Bool("transferred")) continue;
            // Days whose "matured" flag is false are included only when the body sets "early".
            if (!row.Bool("matured") && !body.Bool("early")) continue;
            // Writes one posTransfers record per day, copying the row's gross, commission and net,
            // plus the time and the user.
            K16State.ArrOrNew("posTransfers").Add(U.O("accountId", account["id"], "day", row["day"], "gross", row["gross"], "commission", row["commission"], "net", row["net"], "at", U.NowIso(), "user", userName));
            net += row.Num("net");
            commission += row.Num("commission");
            gross += row.Num("gross");
            dayCount++;
          }
          // posTransfers records are only added inside the loop, so when this throws no transfer
          // records were written.
          if (dayCount == 0) throw new UserError("Seçilen günlerde aktarılacak (valörü gelmiş) tutar yok.");
          // The selected days produce one incoming bank transaction for the summed net. Its text
          // gives the day count, gross and commission in N2 format.
          f26.ArrOrNew("bankTx").Add(BankTx(account.Str("id"), "in", F26Money(net), "POS aktarımı " + dayCount.ToString() + " gün · brüt " + gross.ToString("N2", U.Tr) + " TL, komisyon " + commission.ToString("N2", U.Tr) + " TL", "pos", userName, null));
          Save();
          c.SendJson(U.O("ok", true, "days", (long)dayCount, "net", F26Money(net), "commission", F26Money(commission)), 200);
          return true;
        }
        case "/api/k16/dayend": {
          if (method != "GET") return false;
          string day = c.Q("date");
          // A missing date falls back to BizToday().
          if (day.Length == 0) day = BizToday();
          string who = c.Q("user");
          // Non-admins always get their own report. Admins may name a user or leave it empty to
          // include everyone.
          if (!admin) who = userName;
          c.SendJson(U.O("ok", true, "report", K16DayEnd(day, who)), 200);
          return true;
        }
        case "/api/k16/codes":
          // This route has no method check and answers any HTTP method.
          c.SendJson(U.O("ok", true, "exemption", new JArr(K16ExemptCodes.Select(kv => (object)U.O("code", kv.Key, "name", kv.Value)))), 200);
          return true;
        default:
          throw new UserError("İşlem bulunamadı.");
      }
    }

    private string K16OffCacheFile {
      // Related files reuse this path with suffixes: ".kullanicilar" for the token map, ".oturum"
      // for the session hash and ".tmp" for staged writes.
      get { return Path.Combine(SysDir, "kasa_cevrimdisi_onbellek.json"); }
    }

    private string K16OffQueueFile {
      get { return Path.Combine(SysDir, "kasa_cevrimdisi_satislar.json"); }
    }

    /// <summary>
    /// Loads the token-hash-to-user-id map once and keeps it in _k16OffUsers. A missing or
    /// unreadable file gives an empty map, which K16OffRemember later fills and writes back.
    /// </summary>
    private Belrevex.Core.JObj K16OffUsers() {
      if (_k16OffUsers != null) return _k16OffUsers;
      try {
        string file = K16OffCacheFile + ".kullanicilar";
        if (File.Exists(file)) _k16OffUsers = Belrevex.Core.Json.Parse(File.ReadAllText(file, Encoding.UTF8)) as Belrevex.Core.JObj;
      } catch {
      }
      return _k16OffUsers ?? (_k16OffUsers = new Belrevex.Core.JObj());
    }

    /// <summary>
    /// Reads the file on every call without caching, and makes sure "pending" and "failed" exist.
    /// If the file is missing or unparsable, it returns a new empty queue with seq 0, which the
    /// next save would write over the file.
    /// </summary>
    private Belrevex.Core.JObj K16OffQueue() {
      try {
        if (File.Exists(K16OffQueueFile)) {
          Belrevex.Core.JObj queue = Belrevex.Core.Json.Parse(File.ReadAllText(K16OffQueueFile, Encoding.UTF8)) as Belrevex.Core.JObj;
          if (queue != null) {
            queue.ArrOrNew("pending");
            queue.ArrOrNew("failed");
            return queue;
          }
        }
      } catch {
      }
      return U.O("pending", new JArr(), "failed", new JArr(), "seq", 0L);
    }

    /// <summary>
    /// Writes to a .tmp file first, then swaps it in with File.Replace, or File.Move when there is
    /// no queue file yet. This way the queue file is never rewritten in place. The encoding is
    /// UTF-8 without a BOM.
    /// </summary>
    private void K16OffSaveQueue(Belrevex.Core.JObj q) {
      string tmp = K16OffQueueFile + ".tmp";
      File.WriteAllText(tmp, Belrevex.Core.Json.Write(q), new UTF8Encoding(false));
      if (File.Exists(K16OffQueueFile)) {
        File.Replace(tmp, K16OffQueueFile, null);
        return;
      }
      File.Move(tmp, K16OffQueueFile);
    }

    /// <summary>
    /// Returns uppercase hex of the SHA-256 of the UTF-8 text, with dashes removed. Null is hashed
    /// as "". Only these hashes of tokens and sessions are written to disk.
    /// </summary>
    private static string K16Hash(string s) {
      using (SHA256 sha = SHA256.Create()) {
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "");
      }
    }

    private void K16OffRemember(Ctx c, byte[] bytes, string type, int status) {
      // Only successful JSON responses are remembered.
      if (status != 200 || !type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return;
      string session = c.Header("X-Belrevex-Session");
      if (session.Length > 0) _k16OffSession = K16Hash(session);
      if (c.Method == "POST" && c.Path == "/api/auth/login") {
        try {
          Belrevex.Core.JObj login = Belrevex.Core.Json.Parse(Encoding.UTF8.GetString(bytes)) as Belrevex.Core.JObj;
          Belrevex.Core.JObj loginUser = login != null ? login.Obj("user") : null;
          // A login reply that has a user and a token records hash(token) → user id. That is what
          // lets K16OffSale identify the user later without the main till.
          if (loginUser != null && login.Str("token").Length > 0) {
            Belrevex.Core.JObj users = K16OffUsers();
            users.Set(K16Hash(login.Str("token")), loginUser.Str("id"));
            while (users.Count > 50) users.Remove(users.Keys.First());
            File.WriteAllText(K16OffCacheFile + ".kullanicilar", Belrevex.Core.Json.Write(users), new UTF8Encoding(false));
            _k16OffSession = K16Hash(login.Str("token"));
          }
        } catch {
        }
      }
      // State bodies larger than 2 bytes and under 60 MiB (62,914,560 bytes) are cached, using the
      // same tmp-then-replace pattern as the queue.
      if (c.Method == "GET" && c.Path == "/api/state" && bytes.Length > 2 && bytes.Length < 60 * 1024 * 1024) {
        try {
          File.WriteAllBytes(K16OffCacheFile + ".tmp", bytes);
          if (File.Exists(K16OffCacheFile)) File.Replace(K16OffCacheFile + ".tmp", K16OffCacheFile, null);
          else File.Move(K16OffCacheFile + ".tmp", K16OffCacheFile);
          // Clears the in-memory copy so the next K16OffCache call rereads the new file.
          _k16OffCache = null;
        } catch (Exception cacheError) {
          Log("çevrimdışı önbellek: " + cacheError.Message);
        }
        try {
          // Stores the session hash next to the cache so K16OffCache can restore it after a
          // restart.
          File.WriteAllText(K16OffCacheFile + ".oturum", _k16OffSession);
        } catch {
        }
      }
      // If sales are waiting, the next idle pass is allowed to run immediately.
      if (K16OffQueue().Arr("pending").Count > 0) _k16OffNextTry = DateTime.Now;
    }

    /// <summary>
    /// Returns null when there is no cache file or it fails to parse. In that case each call tries
    /// the file again, because only a successful parse is kept. An empty _k16OffSession is also
    /// reloaded from the ".oturum" file.
    /// </summary>
    private Belrevex.Core.JObj K16OffCache() {
      if (_k16OffCache != null) return _k16OffCache;
      try {
        if (File.Exists(K16OffCacheFile)) _k16OffCache = Belrevex.Core.Json.Parse(File.ReadAllText(K16OffCacheFile, Encoding.UTF8)) as Belrevex.Core.JObj;
      } catch {
      }
      if (_k16OffSession.Length == 0) {
        try {
          _k16OffSession = File.ReadAllText(K16OffCacheFile + ".oturum").Trim();
        } catch {
        }
      }
      return _k16OffCache;
    }

    /// <summary>
    /// Only two routes are served offline. Everything else returns false.
    /// </summary>
    private bool K16OffHandle(Ctx c) {
      if (c.Method == "GET" && c.Path == "/api/state") {
        if (!File.Exists(K16OffCacheFile)) return false;
        byte[] cached = File.ReadAllBytes(K16OffCacheFile);
        // Splices extra fields into the cached JSON without parsing it: the first '{' is replaced
        // by a prefix that reopens the object. Example: a cached {"a":1} with 3 pending becomes
        // {"kasaOffline":true,"kasaOfflinePending":3,"a":1}.
        string prefix = "{\"kasaOffline\":true,\"kasaOfflinePending\":" + K16OffQueue().Arr("pending").Count.ToString() + ",";
        int start = 0;
        while (start < cached.Length && cached[start] != '{') start++;
        if (start >= cached.Length) return false;
        byte[] head = Encoding.UTF8.GetBytes(prefix);
        // Size is the prefix plus the cached bytes after the '{'. For the 7-byte {"a":1}, that is
        // 6 plus the prefix length.
        byte[] result = new byte[cached.Length - start - 1 + head.Length];
        Buffer.BlockCopy(head, 0, result, 0, head.Length);
        Buffer.BlockCopy(cached, start + 1, result, head.Length, cached.Length - start - 1);
        c.SendBytes(result, "application/json; charset=utf-8", 200);
        return true;
      }
      if (c.Method == "POST" && c.Path == "/api/sale") {
        K16OffSale(c);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Rejects anything the offline till cannot settle alone, prices the lines from cached
    /// products, queues a copy of the request and replies with a sale-shaped object marked offline.
    /// </summary>
    private void K16OffSale(Ctx c) {
      Belrevex.Core.JObj cache = K16OffCache();
      if (cache == null) throw new UserError("Ana kasaya ulaşılamıyor ve bu ek kasada kayıtlı ürün listesi yok. Çevrimdışı satış için ek kasa en az bir kez ana kasaya bağlanmış olmalı.");
      // The user is found by hashing the current session header and looking it up in the
      // remembered token map.
      string userId = K16OffUsers().Str(K16Hash(c.Header("X-Belrevex-Session")));
      if (c.Header("X-Belrevex-Session").Length == 0 || userId.Length == 0) throw new UserError("Ana kasaya ulaşılamıyor. Çevrimdışı satış yalnız bağlantı kopmadan önce bu kasada giriş yapmış kullanıcıyla yapılabilir.");
      Belrevex.Core.JObj body = c.Obj();
      string payment = body.Str("payment");
      if (!U.In(payment, new string[] { "Nakit", "Kart", "Karma" })) throw new UserError("Ana kasaya ulaşılamıyor. Bağlantı gelene kadar yalnız nakit, kart veya karma ödeme alınabilir.");
      // The sale is rejected if U.B is true for any of these fields.
      foreach (string field in new string[] { "restaurantOrderId", "couponCode", "giftCode", "splitGroup", "cardNo" }) {
        if (U.B(body[field])) throw new UserError("Ana kasaya ulaşılamıyor. Bu satış türü bağlantı gelince yapılabilir.");
      }
      if (U.I(body["redeemPoints"]) > 0) throw new UserError("Ana kasaya ulaşılamıyor; puan kullanımı bağlantı gelince yapılabilir.");
      JArr items = body.Arr("items");
      if (items == null || items.Count == 0) throw new UserError("Sepet boş.");

      var products = new Dictionary<string, Belrevex.Core.JObj>(StringComparer.OrdinalIgnoreCase);
      // Products come from cache.state.products, or from a top-level products array when there is
      // no state object. Ids match case-insensitively, and with duplicate ids the last one wins.
      foreach (Belrevex.Core.JObj product in ((cache.Obj("state") ?? cache).Arr("products") ?? new JArr()).Objs()) products[product.Str("id")] = product;

      double subtotal = 0;
      JArr lines = new JArr();
      foreach (Belrevex.Core.JObj item in items.Objs()) {
        Belrevex.Core.JObj product;
        if (!products.TryGetValue(item.Str("productId"), out product)) throw new UserError("Ürün bu kasanın listesinde yok.");
        if (product.Bool("passive")) throw new UserError(product.Str("name") + " pasif ürün; satılamaz.");
        double qty = U.D(item["qty"]);
        if (U.Bad(qty) || qty <= 0) throw new UserError("Miktar geçersiz.");
        int level = U.I(item["priceLevel"]);
        // Price levels 2 and 3 use salePrice2 or salePrice3 only when that price is positive.
        // Otherwise salePrice is used.
        double price = level == 2 && product.Num("salePrice2") > 0 ? product.Num("salePrice2") : level == 3 && product.Num("salePrice3") > 0 ? product.Num("salePrice3") : product.Num("salePrice");
        // A non-empty priceOverride replaces the level price.
        if (item["priceOverride"] != null && Belrevex.Core.Json.ToStr(item["priceOverride"]).Length > 0) price = U.D(item["priceOverride"]);
        double gross = Math.Round(price * qty, 2, MidpointRounding.AwayFromZero);
        double discountPct = U.D(item["lineDiscountPct"]);
        double discountAmount = U.D(item["lineDiscountAmount"]);
        // A percentage discount takes precedence over a fixed amount. Example: 12.50 × 3 = 37.50
        // gross, 10% gives 3.75, so the line total is 33.75 and the unit price shown is 11.25.
        double lineDiscount = !U.Bad(discountPct) && discountPct > 0 ? Math.Round(gross * discountPct / 100, 2, MidpointRounding.AwayFromZero) : !U.Bad(discountAmount) && discountAmount > 0 ? Math.Round(discountAmount, 2) : 0;
        double lineTotal = Math.Round(gross - lineDiscount, 2);
        subtotal += lineTotal;
        lines.Add(U.O("productId", product["id"], "name", product["name"], "barcode", product.Str("barcode"), "qty", qty, "unitPrice", qty > 0 ? Math.Round(lineTotal / qty, 2) : price, "total", lineTotal, "vat", product.Num("vat")));
      }
      subtotal = Math.Round(subtotal, 2);
      // The sale-level discount comes from SaleDiscount, and its Total must be above zero.
      Discount saleDiscount = SaleDiscount(subtotal, body);
      double total = saleDiscount.Total;
      if (total <= 0) throw new UserError("Satış toplamı sıfırdan büyük olmalıdır.");
      // With payExact on a cash sale, received equals total. The 0.001 allowance absorbs
      // floating-point noise.
      double received = body.Bool("payExact") && payment == "Nakit" ? total : U.D(body["received"]);
      if (payment == "Nakit" && received + 0.001 < total) throw new UserError("Alınan para satış toplamından düşük olamaz.");
      // In a mixed payment, the rounded cash plus card must equal the total within 0.009.
      if (payment == "Karma" && Math.Abs(Math.Round(U.D(body["mixedCash"]) + U.D(body["mixedCard"]), 2) - total) > 0.009) throw new UserError("Karma ödemede nakit ve kart toplamı satış tutarına eşit olmalıdır.");

      Belrevex.Core.JObj queue = K16OffQueue();
      // seq is raised and stored in the queue, then used for the receipt number. Example: seq 7
      // gives "Ç0007". Values above 9999 simply get more digits.
      queue.Set("seq", (long)(U.I(queue["seq"]) + 1));
      string offlineId = "off-" + U.NewId();
      string receiptNo = "Ç" + U.I(queue["seq"]).ToString("0000", U.Inv);
      // Serialising and then parsing produces a separate copy of the body. The clientRequestId
      // added to it is the same id returned to the client.
      Belrevex.Core.JObj copy = (Belrevex.Core.JObj)Belrevex.Core.Json.Parse(Belrevex.Core.Json.Write(body));
      copy.Set("clientRequestId", offlineId).Set("offlineAt", U.NowIso()).Set("offlineNo", receiptNo).Set("print", false);
      copy.Remove("okcDevice");
      // The user id and the approval header are stored with the entry so they can be sent again at
      // sync time.
      queue.Arr("pending").Add(U.O("id", offlineId, "no", receiptNo, "at", U.NowIso(), "total", total, "payment", payment, "body", copy, "userId", userId, "approve", c.Header("X-Belrevex-Approve")));
      // The queue is saved before replying, so a write failure throws before the client is told
      // the sale succeeded.
      K16OffSaveQueue(queue);
      Belrevex.Core.JObj sale = U.O("id", offlineId, "receiptNo", receiptNo, "date", U.NowIso(), "payment", payment, "items", lines, "subtotal", subtotal,
        "discountAmount", saleDiscount.Amount, "discountPercent", saleDiscount.Percent, "total", total,
        "received", payment == "Nakit" ? received : 0, "change", payment == "Nakit" ? Math.Max(0, Math.Round(received - total, 2)) : 0,
        "mixedCash", U.D(body["mixedCash"]), "mixedCard", U.D(body["mixedCard"]), "offline", true);
      c.SendJson(U.O("ok", true, "sale", sale, "offline", true, "printError", "", "fiscalError", "", "warnings", new JArr() { "Ana kasaya ulaşılamadı: satış bu kasada saklandı (" + receiptNo + "). Bağlantı gelince ana kasaya aktarılacak; fişi o zaman Son satışlar'dan yazdırabilirsiniz." }), 200);
    }

    /// <summary>
    /// Runs repeatedly and sends at most one pending sale per call. It is guarded by _k16OffBusy
    /// and by the _k16OffNextTry time. With no queue file or an empty queue, it checks again in 30
    /// seconds.
    /// </summary>
    private void K16OfflineIdle() {
      if (_k16OffBusy || DateTime.Now < _k16OffNextTry) return;
      Belrevex.Core.JObj client = KasaClient37;
      // With no KasaClient37, it returns without rescheduling.
      if (client == null) return;
      if (!File.Exists(K16OffQueueFile)) {
        _k16OffNextTry = DateTime.Now.AddSeconds(30);
        return;
      }
      Belrevex.Core.JObj queue = K16OffQueue();
      JArr pending = queue.Arr("pending");
      if (pending.Count == 0) {
        _k16OffNextTry = DateTime.Now.AddSeconds(30);
        return;
      }
      _k16OffBusy = true;
      try {
        Belrevex.Core.JObj entry = pending[0] as Belrevex.Core.JObj;
        // Port 48750 is used when the client has no positive port.
        int port = U.I(client["port"]) > 0 ? U.I(client["port"]) : 48750;
        string pin = client.Str("fingerprint");
        string text;
        Belrevex.Core.JObj request = U.O("action", "kasa", "kasa", "api", "token", client.Str("token"), "method", "POST", "path", "/api/sale", "query", new Belrevex.Core.JObj(),
          "offlineSync", true, "offlineUserId", entry.Str("userId"), "approve", entry.Str("approve"), "body", Belrevex.Core.Json.Write(entry.Obj("body")));
        Belrevex.Core.JObj reply;
        try {
          // The server is accepted only when its fingerprint equals the stored one. The timeout is
          // 20000 ms. A transport exception leaves the entry first in line and retries after 15
          // seconds.
          reply = KasaSend37(client.Str("server"), port, fp => fp == pin, request, 20000, out text);
        } catch (Exception) {
          _k16OffNextTry = DateTime.Now.AddSeconds(15);
          return;
        }
        // A reply that is not ok also leaves the entry in place, with a retry after 30 seconds.
        if (!reply.Bool("ok")) {
          _k16OffNextTry = DateTime.Now.AddSeconds(30);
          return;
        }
        int status = U.I(reply["status"]);
        // The main till's body arrives either base64-encoded in "b64" or as plain "text".
        string responseText = reply.Has("b64") ? Encoding.UTF8.GetString(Convert.FromBase64String(reply.Str("b64"))) : reply.Str("text");
        Belrevex.Core.JObj response = null;
        try {
          response = Belrevex.Core.Json.Parse(responseText) as Belrevex.Core.JObj;
        } catch {
        }
        // Once a reply arrives, the entry leaves pending whatever the outcome. Success moves it to
        // "sent", and every other outcome moves it to "failed" with an error. This method never
        // sends entries from "failed".
        pending.RemoveAt(0);
        if (status == 200 && response != null && response.Bool("ok")) {
          Belrevex.Core.JObj sale = response.Obj("sale");
          queue.ArrOrNew("sent").Add(U.O("id", entry["id"], "no", entry["no"], "receiptNo", sale != null ? sale.Str("receiptNo") : "", "total", sale != null ? sale.Num("total") : entry.Num("total"), "at", U.NowIso()));
          while (queue.Arr("sent").Count > 200) queue.Arr("sent").RemoveAt(0);
        } else if (status == 401 || status == 403) {
          entry.Set("error", response != null ? response.Str("error") : "Oturum gerekli.");
          queue.Arr("failed").Add(entry);
        } else {
          entry.Set("error", response != null && response.Str("error").Length > 0 ? response.Str("error") : "Ana kasa satışı kabul etmedi (" + status.ToString() + ").");
          queue.Arr("failed").Add(entry);
        }
        K16OffSaveQueue(queue);
        // Remaining entries are sent 300 ms apart. Once the queue is empty, the next check is in
        // 30 seconds.
        _k16OffNextTry = DateTime.Now.AddMilliseconds(pending.Count > 0 ? 300 : 30000);
      } catch (Exception syncError) {
        // Any other error, such as a failed queue save, is logged and retried in 30 seconds.
        // Entries are then read again from the file.
        Log("çevrimdışı aktarım: " + syncError.Message);
        _k16OffNextTry = DateTime.Now.AddSeconds(30);
      } finally {
        _k16OffBusy = false;
      }
    }
}
}
