/*
 * Logs incoming calls and matches them to what the shop already knows, and builds the owner's
 * sales overview. Calls from the phone app and from the landline caller-ID box both end in
 * AddMobileCall90: landline calls pass through AddLandlineCall46 and LandNumber46 first.
 * AddMobileCall90 drops repeats of the same number within 45 seconds, numbers each call from the
 * shared callSeq counter and stores it in Mobile's calls list. MobileCalls90 is polled with the
 * last id a client has seen and returns newer calls, each with a match that MobileCallMatch90
 * rebuilds at read time. Landline settings live in Mobile's landline object; LandlineView46 is
 * their normalised view. MobilePatron90 reads sales, restaurant orders, products, customers and
 * the active shift and builds the overview in a single pass over the day range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine {
    #region APP
    public sealed partial class App : IDisposable {
        /// <summary>
        /// Every field starts at an empty default, then four sources are tried in priority order:
        /// restaurant addresses, customers, non-table restaurant orders, then f26 deliveries. A
        /// later source only fills a field for which U.B is still false, so earlier sources win.
        /// </summary>
        JObj MobileCallMatch90(string key) {
            JObj match = U.O("name", "", "address", "", "note", "", "addressId", "", "customerId", "", "orders", 0L, "lastOrderAt", "", "lastTotal", 0L);
            // Keys shorter than 7 characters, including the empty key of a hidden number, return
            // the blank defaults and never match.
            if (key.Length < 7) return match;
            JObj rest = State.Obj("restaurant");
            // Only the first address whose phone gives the same key is used.
            JObj address = rest != null ? (rest.Arr("addresses") ?? new JArr()).Objs().FirstOrDefault(x => PhoneKey90(x.Str("phone")) == key) : null;
            if (address != null) match.Set("name", address.Str("name")).Set("address", address.Str("address")).Set("note", address.Str("note")).Set("addressId", address.Str("id"));
            JObj customer = Arr("customers").Objs().FirstOrDefault(x => PhoneKey90(x.Str("phone")) == key);
            if (customer != null) {
                match.Set("customerId", customer.Str("id"));
                if (!U.B(match["name"])) match.Set("name", customer.Str("name"));
                if (!U.B(match["address"]) && U.B(customer["address"])) match.Set("address", customer.Str("address"));
            }
            // Table orders are left out. Sorting the createdAt strings ordinally puts the greatest
            // string last, and that entry is read as the latest order.
            var orders = rest != null ? (rest.Arr("orders") ?? new JArr()).Objs().Where(o => o.Str("type") != "table" && PhoneKey90(o.Str("phone")) == key).OrderBy(o => o.Str("createdAt"), StringComparer.Ordinal).ToList() : new List<JObj>();
            if (orders.Count > 0) {
                JObj last = orders[orders.Count - 1];
                match.Set("orders", (long)orders.Count).Set("lastOrderAt", last.Str("createdAt")).Set("lastTotal", last.Num("total"));
                if (!U.B(match["name"])) match.Set("name", last.Str("customerName"));
                if (!U.B(match["address"])) match.Set("address", last.Str("address"));
            }
            JObj f26 = State.Obj("f26");
            if (f26 != null && f26.Arr("deliveries") != null) {
                var del = f26.Arr("deliveries").Objs().Where(x => PhoneKey90(x.Str("phone")) == key).OrderBy(x => x.Str("createdAt"), StringComparer.Ordinal).ToList();
                if (del.Count > 0) {
                    JObj last = del[del.Count - 1];
                    if (!U.B(match["name"])) match.Set("name", last.Str("customerName"));
                    if (!U.B(match["address"])) match.Set("address", last.Str("address"));
                    if (!U.B(match["note"])) match.Set("note", last.Str("note"));
                    if (!U.B(match["customerId"])) match.Set("customerId", last.Str("customerId"));
                    // Delivery counts are only used while orders is still 0, so a count from
                    // restaurant orders takes precedence over deliveries.
                    if (!U.B(match["orders"])) match.Set("orders", (long)del.Count).Set("lastOrderAt", last.Str("createdAt")).Set("lastTotal", last.Num("total"));
                }
            }
            return match;
        }

        /// <summary>
        /// Stores one incoming call. A call whose key matches a stored call less than 45 seconds
        /// old is reported as a duplicate and nothing is saved. Example: calls at 10:00:00 and
        /// 10:00:30 with the same key give 30 &lt; 45, so the second is a duplicate.
        /// </summary>
        JObj AddMobileCall90(JObj device, JObj user, JObj b) {
            string number = b.Str("number").Trim();
            if (number.Length > 40) number = number.Substring(0, 40);
            string key = PhoneKey90(number);
            DateTime now = DateTime.Now;
            // An empty key is never a duplicate. A missing or unparsable "at" falls back to
            // DateTime.MinValue, so that call never counts as recent.
            bool duplicate = key.Length > 0 && Mobile.ArrOrNew("calls").Objs().Any(x => x.Str("key") == key && (now - U.ParseDate(x["at"], DateTime.MinValue)).TotalSeconds < 45);
            JObj match = MobileCallMatch90(key);
            if (duplicate) return U.O("ok", true, "duplicate", true, "name", match["name"]);
            // callSeq is raised before the call is built, so ids only grow. MobileCalls90 depends
            // on this when it filters on id > after.
            Mobile.Set("callSeq", (long)(U.I(Mobile["callSeq"]) + 1));
            // An empty number is stored under a fixed label, but its key stays empty, so it never
            // gets a match.
            JObj call = U.O("id", (long)U.I(Mobile["callSeq"]), "at", now.ToString("o", U.Inv), "number", number.Length > 0 ? number : "Gizli numara", "key", key, "device", device.Str("name"), "user", user.Str("name"), "handled", false);
            JArr calls = Mobile.ArrOrNew("calls");
            calls.Add(call);
            // The list is passed to KeepLast with 300 before saving. Ids keep rising even when
            // older entries are removed.
            KeepLast(calls, 300);
            Save();
            return U.O("ok", true, "id", call["id"], "name", match["name"]);
        }

        /// <summary>
        /// Polling endpoint; b may be null, which is treated as after = 0 with no history.
        /// </summary>
        JObj MobileCalls90(JObj b) {
            InitializeMobile90();
            int after = b != null ? U.I(b["after"]) : 0;
            List<JObj> calls = Mobile.ArrOrNew("calls").Objs().ToList();
            List<JObj> pending = calls.Where(x => U.I(x["id"]) > after).ToList();
            // Only the newest 50 pending calls are returned. Example: after = 0 with 120 stored
            // calls returns the last 50, and the client catches up through "last".
            if (pending.Count > 50) pending = pending.GetRange(pending.Count - 50, 50);
            // A boolean history flag ignores after and returns the newest 100 stored calls. A
            // non-bool value such as "true" is ignored.
            if (b != null && b["history"] is bool && (bool)b["history"]) { pending = calls; if (pending.Count > 100) pending = pending.GetRange(pending.Count - 100, 100); }
            // The match is recomputed for every returned call, so it reflects current customers
            // and orders rather than those at call time.
            JArr outCalls = new JArr(pending.Select(x => U.O("id", (long)U.I(x["id"]), "at", x.Str("at"), "number", x.Str("number"), "key", x.Str("key"), "device", x.Str("device"), "user", x.Str("user"), "handled", x.Bool("handled"), "match", MobileCallMatch90(x.Str("key")))));
            // Caller ID counts as enabled when an active device runs the callerid app or the
            // landline is enabled. popup and sound default to true when unset, and popup is always
            // true while the landline is off.
            return U.O("ok", true, "calls", outCalls, "last", (long)U.I(Mobile["callSeq"]), "enabled", Mobile.ArrOrNew("devices").Objs().Any(d => d.Bool("active") && d.Str("app") == "callerid") || Landline46().Bool("enabled"), "popup", !Landline46().Bool("enabled") || Landline46()["popup"] == null || Landline46().Bool("popup"), "sound", Landline46()["sound"] == null || Landline46().Bool("sound"));
        }

        /// <summary>
        /// Returns the landline settings held inside Mobile, created through ObjOrNew when absent;
        /// edits to it persist on the next Save.
        /// </summary>
        JObj Landline46() { return Mobile.ObjOrNew("landline"); }
        /// <summary>
        /// Normalises the stored settings before returning them. An unknown kind becomes "cidshow",
        /// and a line count other than 1, 2, 4 or 8 becomes 1. Names are padded to the line count:
        /// for example 2 lines with names ["Kasa"] gives ["Kasa", "Hat 2"].
        /// </summary>
        JObj LandlineView46() {
            JObj s = Landline46();
            string kind = s.Str("kind");
            if (Array.IndexOf(LandKinds46, kind) < 0) kind = "cidshow";
            int lines = U.I(s["lines"]);
            if (lines != 1 && lines != 2 && lines != 4 && lines != 8) lines = 1;
            JArr names = new JArr();
            JArr raw = s.Arr("names") ?? new JArr();
            for (int i = 0; i < lines; i++) { string n = i < raw.Count ? Convert.ToString(raw[i]) ?? "" : ""; names.Add(n.Trim().Length > 0 ? n.Trim() : "Hat " + (i + 1)); }
            bool enabled = s.Bool("enabled");
            // The view only reports "off" or "wait"; no connection state is read here.
            string state = !enabled ? "off" : "wait", stateText = !enabled ? "Kapalı" : "Açık";
            // An empty comPort falls back to COM3, and a baud of 0 or less falls back to 9600.
            return U.O("ok", true, "enabled", enabled, "kind", kind, "lines", (long)lines, "names", names, "comPort", s.Str("comPort").Length > 0 ? s.Str("comPort") : "COM3", "baud", (long)(U.I(s["baud"]) > 0 ? U.I(s["baud"]) : 9600), "areaCode", s.Str("areaCode"), "popup", s["popup"] == null || s.Bool("popup"), "sound", s["sound"] == null || s.Bool("sound"), "openOrder", s.Bool("openOrder"), "state", state, "stateText", stateText);
        }

        /// <summary>
        /// Only enabled is taken from the request and kind is always reset to "cidshow"; lines,
        /// names, port and the other settings stay as stored.
        /// </summary>
        JObj SaveLandline46(JObj b) {
            Landline46().Set("enabled", b.Bool("enabled")).Set("kind", "cidshow");
            Save(); return LandlineView46();
        }

        /// <summary>
        /// Keeps only the digits. A 7-digit number gets "0" plus a 3-digit area code, and a
        /// 10-digit number not starting with 0 gets a leading 0. Example: "3121234567" becomes
        /// "03121234567", shown as "0312 123 45 67". Any result that is not 11 digits starting with
        /// 0 returns the trimmed raw text instead.
        /// </summary>
        string LandNumber46(string raw) {
            string d = new string((raw ?? "").Where(char.IsDigit).ToArray());
            string code = Landline46().Str("areaCode");
            if (d.Length == 7 && code.Length == 3) d = "0" + code + d;
            else if (d.Length == 10 && d[0] != '0') d = "0" + d;
            if (d.Length != 11 || d[0] != '0') return (raw ?? "").Trim();
            return d.Substring(0, 4) + " " + d.Substring(4, 3) + " " + d.Substring(7, 2) + " " + d.Substring(9, 2);
        }

        JObj AddLandlineCall46(string raw, int line, bool test) {
            JArr names = LandlineView46().Arr("names");
            if (line < 1 || line > names.Count) line = 1;
            string n = Convert.ToString(names[line - 1]) + (test ? " · deneme" : "");
            return AddMobileCall90(U.O("name", n), U.O("name", "Sabit hat"), U.O("number", LandNumber46(raw)));
        }

        /// <summary>
        /// from and to must be yyyy-MM-dd, otherwise from becomes today and to becomes from. This
        /// fixed format is what makes the ordinal string comparisons below order dates correctly.
        /// </summary>
        JObj MobilePatron90(JObj b) {
            var today = DateTime.Now;
            string todayKey = today.ToString("yyyy-MM-dd", U.Inv);
            string from = U.Match(b.Str("from"), @"\A\d{4}-\d{2}-\d{2}\z") ? b.Str("from") : todayKey;
            string to = U.Match(b.Str("to"), @"\A\d{4}-\d{2}-\d{2}\z") ? b.Str("to") : from;
            bool restaurant = U.Eq(Settings.Str("businessSector"), "restaurant");
            // A range that starts before F35Cutoff() is read through F35SalesRange. Otherwise the
            // current sales array is filtered by date key, and sales with an empty key are
            // skipped.
            var sales = string.CompareOrdinal(from, F35Cutoff()) < 0
                ? F35SalesRange(from, to)
                : Arr("sales").Objs().Where(s => { string dk = F27DateKey(s["date"]); return dk.Length > 0 && string.CompareOrdinal(dk, from) >= 0 && string.CompareOrdinal(dk, to) <= 0; }).ToList();
            // Cancelled sales are kept out of every total and reported only as cancelledCount and
            // cancelledTotal.
            var realSales = sales.Where(s => !s.Bool("cancelled")).ToList();
            var cancelled = sales.Where(s => s.Bool("cancelled")).ToList();
            double total = 0, cash = 0, card = 0, credit = 0, disc = 0, cost = 0;
            var cashiers = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            double[] hours = new double[24];
            var products = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            var cats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var sections = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (JObj s in realSales) {
                double t = s.Num("total"); total += t; disc += s.Num("discountAmount");
                string pay = s.Str("payment");
                // A mixed sale adds its mixedCash and mixedCard parts rather than its total.
                // Example: total 100 with 40 cash and 60 card. Payment values outside these four
                // add to total but to no bucket.
                if (pay == "Nakit") cash += t; else if (pay == "Kart") card += t; else if (pay == "Veresiye") credit += t;
                else if (pay == "Karma") { cash += s.Num("mixedCash"); card += s.Num("mixedCard"); }
                string cashier = U.B(s["cashierName"]) ? s.Str("cashierName") : "—";
                // names keeps cashiers in first-seen order; slot 0 holds the sales total and slot
                // 1 the sale count.
                if (!cashiers.ContainsKey(cashier)) { cashiers[cashier] = new double[2]; names.Add(cashier); }
                cashiers[cashier][0] += t; cashiers[cashier][1] += 1;
                DateTime saleAt;
                // Sales whose date does not parse are left out of the hourly chart but stay in
                // every other total.
                if (DateTime.TryParse(s.Str("date"), U.Inv, System.Globalization.DateTimeStyles.None, out saleAt)) hours[saleAt.Hour] += t;
                JObj loc = s.Obj("restaurantLocation");
                string section = "";
                if (loc != null && U.B(loc["sectionName"])) section = loc.Str("sectionName");
                else if (loc != null) section = loc.Str("type") == "delivery" ? "Paket servis" : "Gel-al";
                if (section.Length > 0) { double x; sections.TryGetValue(section, out x); sections[section] = x + t; }
                foreach (JObj it in (s.Arr("items") ?? new JArr()).Objs()) {
                    string id = it.Str("productId");
                    object[] ag;
                    // Per-product slots are name, quantity, revenue and unit, with name and unit
                    // taken from the first item seen for that productId.
                    if (!products.TryGetValue(id, out ag)) { ag = new object[] { it.Str("name"), 0.0, 0.0, it.Str("unit") }; products[id] = ag; }
                    ag[1] = (double)ag[1] + it.Num("qty"); ag[2] = (double)ag[2] + it.Num("total");
                    JObj p = FindProduct(id);
                    string cat = p != null && U.B(p["category"]) ? p.Str("category") : "Diğer";
                    double c; cats.TryGetValue(cat, out c); cats[cat] = c + it.Num("total");
                    // Item cost is preferred over the product's purchasePrice, and 0 is used when
                    // neither exists.
                    double pcost = it["cost"] != null ? it.Num("cost") : (p != null ? p.Num("purchasePrice") : 0);
                    cost += pcost * it.Num("qty");
                }
            }
            double cancelTotal = 0;
            foreach (JObj s in cancelled) cancelTotal += s.Num("total");
            JObj summary = U.O("total", Math.Round(total, 2), "count", (long)realSales.Count, "cash", Math.Round(cash, 2), "card", Math.Round(card, 2), "credit", Math.Round(credit, 2), "discount", Math.Round(disc, 2), "cost", Math.Round(cost, 2), "cancelledCount", (long)cancelled.Count, "cancelledTotal", Math.Round(cancelTotal, 2));
            // The 14-day chart always ends today and reads the current sales array, whatever from
            // and to are.
            string weekStart = today.AddDays(-13).ToString("yyyy-MM-dd", U.Inv);
            List<string> dayKeys = new List<string>(); Dictionary<string, double> days = new Dictionary<string, double>();
            for (int i = 13; i >= 0; i--) { string k = today.AddDays(-i).ToString("yyyy-MM-dd", U.Inv); dayKeys.Add(k); days[k] = 0; }
            foreach (JObj s in Arr("sales").Objs()) {
                if (s.Bool("cancelled")) continue; string dk = F27DateKey(s["date"]);
                if (string.CompareOrdinal(dk, weekStart) >= 0 && days.ContainsKey(dk)) days[dk] += s.Num("total");
            }
            // Open orders and table counts are only filled for the restaurant sector; otherwise
            // they stay empty and zero.
            JArr open = new JArr(); long tables = 0, tablesBusy = 0;
            if (restaurant && State.Obj("restaurant") != null) {
                tables = Restaurant.ArrOrNew("tables").Objs().Count(t => t.Bool("active"));
                foreach (JObj o in ROrders.Objs().Where(x => !x.Bool("closed"))) {
                    // remaining falls back to the order total when remainingTotal is missing.
                    open.Add(U.O("number", o.Str("number"), "type", o.Str("type"), "table", o.Str("tableName"), "section", o.Str("sectionName"), "customer", o.Str("customerName"), "total", o.Num("total"), "remaining", o["remainingTotal"] != null ? o.Num("remainingTotal") : o.Num("total"), "createdAt", o.Str("createdAt"), "items", (long)(o.Arr("items") ?? new JArr()).Count, "status", o.Str("status"), "waiter", o.Str("cashierName")));
                }
                // This counts open orders of type table, not distinct tables.
                tablesBusy = open.Objs().Count(x => x.Str("type") == "table");
            }
            // Only products with a positive critical level at or below it are listed, lowest stock
            // first, at most 40.
            JArr critical = new JArr(Arr("products").Objs().Where(p => p.Num("criticalStock") > 0 && p.Num("stock") <= p.Num("criticalStock")).OrderBy(p => p.Num("stock")).Take(40).Select(p => U.O("name", p.Str("name"), "stock", p.Num("stock"), "critical", p.Num("criticalStock"), "unit", p.Str("unit"))));
            // debtTotal sums every positive balance, while the list returned below keeps only the
            // 15 largest.
            var debts = Arr("customers").Objs().Where(c => c.Num("balance") > 0).OrderByDescending(c => c.Num("balance")).ToList();
            JObj shift = null;
            // Any exception from ActiveShift is swallowed and shift stays null, so the overview is
            // still returned.
            try { JObj sh = ActiveShift(); if (sh != null) shift = U.O("openedAt", sh.Str("openedAt"), "cashier", sh.Str("cashierName"), "expectedCash", sh.Num("expectedCash"), "cardTotal", sh.Num("cardTotal"), "creditTotal", sh.Num("creditTotal"), "salesCount", (long)U.I(sh["salesCount"]), "openingCash", sh.Num("openingCash")); } catch { }
            // Cashiers are sorted by total, products by revenue and capped at 20, and hours always
            // has 24 entries.
            return U.O("ok", true, "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"), "from", from, "to", to, "generatedAt", U.NowIso(),
                "summary", summary, "cashiers", new JArr(names.OrderByDescending(k => cashiers[k][0]).Select(k => U.O("name", k, "total", Math.Round(cashiers[k][0], 2), "count", (long)cashiers[k][1]))),
                "hours", new JArr(hours.Select(h => (object)Math.Round(h, 2))), "days", new JArr(dayKeys.Select(k => U.O("date", k, "total", Math.Round(days[k], 2)))),
                "products", new JArr(products.Values.OrderByDescending(x => (double)x[2]).Take(20).Select(x => U.O("name", x[0], "qty", Math.Round((double)x[1], 3), "unit", x[3], "total", Math.Round((double)x[2], 2)))),
                "categories", new JArr(cats.OrderByDescending(kv => kv.Value).Select(kv => U.O("name", kv.Key, "total", Math.Round(kv.Value, 2)))),
                "sections", new JArr(sections.OrderByDescending(kv => kv.Value).Select(kv => U.O("name", kv.Key, "total", Math.Round(kv.Value, 2)))),
                "open", open, "tables", tables, "tablesBusy", tablesBusy, "critical", critical,
                "debtTotal", Math.Round(debts.Sum(c => c.Num("balance")), 2), "debts", new JArr(debts.Take(15).Select(c => U.O("name", c.Str("name"), "phone", c.Str("phone"), "balance", c.Num("balance")))), "shift", shift);
        }

        /// <summary>
        /// Every terminal permission starts as false. Only keys in MobilePermKeys90 that also exist
        /// in TerminalPermissionKeys take the user's value, so other keys in the user's perms are
        /// ignored.
        /// </summary>
        static JObj MobileWaiterDevice90(JObj device, JObj user) {
            JObj perms = new JObj();
            foreach (string k in TerminalPermissionKeys) perms.Set(k, false);
            JObj up = user.Obj("perms") ?? new JObj();
            foreach (string k in MobilePermKeys90) if (perms.Has(k)) perms.Set(k, up.Bool(k));
            return U.O("id", "mu-" + device.Str("id"), "name", device.Str("name"), "username", user.Str("name"), "permissions", perms, "active", true);
        }
    }
    #endregion
}
