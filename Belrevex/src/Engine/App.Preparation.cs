/*
 * Validates and stores the preparation station settings, picks the stations each product goes to,
 * turns order changes into queued per-station tickets, and renders those tickets.
 * SavePreparationSettings83 writes stations, product routes, category routes and a revision
 * counter into Prep. PreparationTargets83 reads those routes. AddPreparationJobs83 compares the
 * old and new item rows of an order, stamps each new row with its targets and appends pending jobs
 * to Prep's jobs array. PreparationTicket54 builds styled row objects for a job; TicketLines54
 * flattens them to fixed-width text, while WinRows61 converts them for the graphical ticket
 * printer. When no stations exist at all, a single synthesized kitchen station can take their
 * place if the restaurant's kitchenTicket feature is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Checks the whole submitted body against the stored Prep object; none of the Set calls on
        /// Prep runs until every check has passed, so any UserError leaves stations, routes and
        /// revision as they were.
        /// </summary>
        void SavePreparationSettings83(JObj b)
        {
            JObj c = Prep;
            // Optimistic concurrency: if two screens both load revision 4 and the first saves
            // (revision becomes 5 at the end of this method), the second still sends 4 and is
            // rejected here.
            if (U.I(b["revision"]) != U.I(c["revision"])) throw new UserError("Yazıcı ayarları başka bir ekranda değişti. Yenileyip tekrar deneyin.");
            if (!(b["enabled"] is bool)) throw new UserError("Otomatik baskı seçimi geçersiz.");
            JArr stations = b.Arr("stations") ?? new JArr();
            if (stations.Count > 50) throw new UserError("En fazla 50 hazırlık bölümü eklenebilir.");
            JArr out1 = new JArr();
            HashSet<string> ids = new HashSet<string>();
            HashSet<string> names = new HashSet<string>();
            List<string> printers = new List<string>();
            foreach (JObj p in GetPrinters().Arr("printers").Objs()) printers.Add(p.Str("name"));
            foreach (JObj s in stations.Objs())
            {
                string id = s.Str("id"), name = ReadRestaurantText(s["name"], 40, true), printer = ReadRestaurantText(s["printerName"], 250, false);
                // Ids allow only 1 to 60 letters, digits or hyphens. Both ids and names must be
                // unique within this submission, and both sets compare case-sensitively.
                if (!U.Match(id, "^[a-zA-Z0-9-]{1,60}$") || ids.Contains(id) || names.Contains(name)) throw new UserError("Bölüm adı ve kimliği benzersiz olmalıdır.");
                if (!(s["enabled"] is bool) || !U.In(s.Str("mode"), new[] { "selected", "all" })) throw new UserError("Bölüm baskı seçimi geçersiz.");
                if (!U.In(s.Str("paperWidth"), new[] { "58", "80" })) throw new UserError("Kâğıt genişliği 58 veya 80 mm olmalıdır.");
                // Font size must lie between 9 and 18 and copies between 1 and 3; the next check
                // also rejects fractional copies such as 2.5.
                double font = OperationNumber(s["fontSize"], 9, 18, "Hazırlık fişi yazı boyutu"), copies = OperationNumber(s["copies"], 1, 3, "Kopya adedi");
                if (copies != Math.Floor(copies)) throw new UserError("Kopya adedi tam sayı olmalıdır.");
                // A printer is required only when both the station and the global switch are on,
                // so disabled stations can be saved without one.
                if (s.Bool("enabled") && b.Bool("enabled") && printer.Length == 0) throw new UserError(name + ": bir yazıcı seçin.");
                ids.Add(id); names.Add(name);
                // Stores the normalized station, with paperWidth and copies saved as whole numbers
                // rather than the submitted strings.
                out1.Add(U.O("id", id, "name", name, "printerName", printer, "enabled", s.Bool("enabled"), "mode", s.Str("mode"), "paperWidth", (long)U.I(s["paperWidth"]), "fontSize", font, "copies", (long)copies));
            }
            // Stored stations whose id is missing from the submission are being deleted. This is
            // refused while any of their jobs is neither sent nor cancelled, or while an open
            // order item still lists them in preparationTargets83.
            foreach (JObj existing in c.ArrOrNew("stations").Objs())
            {
                if (!ids.Contains(existing.Str("id")))
                {
                    bool pending = false;
                    foreach (JObj j in c.ArrOrNew("jobs").Objs()) if (j.Obj("station") != null && U.Eq(j.Obj("station").Str("id"), existing.Str("id")) && j.Str("status") != "sent" && j.Str("status") != "cancelled") pending = true;
                    foreach (JObj o in ROrders.Objs()) if (!o.Bool("closed")) foreach (JObj it in (o.Arr("items") ?? new JArr()).Objs()) { JArr t = it.Arr("preparationTargets83"); if (t != null) foreach (object x in t) if (U.Eq(Json.ToStr(x), existing.Str("id"))) pending = true; }
                    if (pending) throw new UserError(existing.Str("name") + ": açık sipariş veya bekleyen fiş var. Bölümü silmek yerine kapatabilirsiniz.");
                }
            }
            // Turning the global switch on needs at least one enabled station among the submitted
            // ones.
            if (b.Bool("enabled"))
            {
                bool any = false;
                foreach (JObj s in out1.Objs()) if (s.Bool("enabled")) any = true;
                if (!any) throw new UserError("En az bir hazırlık bölümü etkin olmalıdır.");
            }
            JArr routes = new JArr(), categories = new JArr();
            // Product ids compare case-insensitively here, so routes for "P1" and "p1" count as
            // duplicates.
            HashSet<string> routedProducts = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (JObj r in (b.Arr("routes") ?? new JArr()).Objs())
            {
                string productId = r.Str("productId");
                // Routes for products that FindProduct cannot resolve are dropped silently rather
                // than rejected.
                if (FindProduct(productId) == null) continue;
                if (!routedProducts.Add(productId)) throw new UserError("Ürün yönlendirmesi tekrarlanamaz.");
                List<object> rw = new List<object>();
                // Removes duplicate station ids while keeping their first-seen order; every
                // remaining id must be one of the submitted station ids (case-sensitive).
                foreach (object x in r.Arr("stationIds") ?? new JArr()) { string sid = Json.ToStr(x); if (!rw.Contains(sid)) rw.Add(sid); }
                foreach (object x in rw) if (!ids.Contains((string)x)) throw new UserError("Ürün için seçilen bölüm bulunamadı.");
                // A product route is kept even with an empty station list. PreparationTargets83
                // then skips the category route for that product, so it reaches only stations in
                // "all" mode.
                routes.Add(U.O("productId", productId, "stationIds", new JArr(rw)));
            }
            HashSet<string> routedCategories = new HashSet<string>();
            foreach (JObj r in (b.Arr("categoryRoutes") ?? new JArr()).Objs())
            {
                string cat = ReadRestaurantText(r["category"], 80, true);
                // Category names are lowercased with U.Tr before the duplicate check, matching the
                // comparison PreparationTargets83 uses.
                if (!routedCategories.Add(cat.ToLower(U.Tr))) throw new UserError("Kategori yönlendirmesi tekrarlanamaz.");
                List<object> rw = new List<object>();
                foreach (object x in r.Arr("stationIds") ?? new JArr()) { string sid = Json.ToStr(x); if (!rw.Contains(sid)) rw.Add(sid); }
                foreach (object x in rw) if (!ids.Contains((string)x)) throw new UserError("Kategori için seçilen bölüm bulunamadı.");
                // Unlike product routes, category routes with no stations are discarded.
                if (rw.Count == 0) continue;
                categories.Add(U.O("category", cat, "stationIds", new JArr(rw)));
            }
            // The stored enabled flag is derived from the stations, not from the body: with body
            // enabled false but one enabled station, true is stored.
            bool enabled = false; foreach (JObj s in out1.Objs()) if (s.Bool("enabled")) enabled = true;
            c.Set("enabled", enabled).Set("stations", out1).Set("routes", routes).Set("categoryRoutes", categories).Set("revision", (long)(U.I(c["revision"]) + 1));
        }

        /// <summary>
        /// Returns the enabled stations, in the stored station order, that should receive the
        /// product. A product route wins over a category route even when its station list is empty,
        /// and stations in "all" mode receive every product. Example: stations A (all), B
        /// (selected), C (selected, disabled) with route p → [B, C] gives [A, B].
        /// </summary>
        List<string> PreparationTargets83(string productId)
        {
            JObj c = Prep;
            List<string> selected = new List<string>();
            JObj route = null;
            foreach (JObj r in c.ArrOrNew("routes").Objs()) if (U.Eq(r.Str("productId"), productId)) { route = r; break; }
            if (route != null) foreach (object x in route.Arr("stationIds") ?? new JArr()) selected.Add(Json.ToStr(x));
            else
            {
                JObj product = FindProduct(productId);
                string category = product != null ? product.Str("category") : "";
                // Uses only the first category route whose name matches the product's category
                // when both are lowercased with U.Tr; products with no category get no category
                // route.
                if (category.Length > 0) foreach (JObj r in c.ArrOrNew("categoryRoutes").Objs()) if (r.Str("category").ToLower(U.Tr) == category.ToLower(U.Tr)) { foreach (object x in r.Arr("stationIds") ?? new JArr()) selected.Add(Json.ToStr(x)); break; }
            }
            List<string> outIds = new List<string>();
            foreach (JObj s in c.ArrOrNew("stations").Objs()) if (s.Bool("enabled") && (s.Str("mode") == "all" || selected.Exists(delegate (string x) { return U.Eq(x, s.Str("id")); }))) outIds.Add(s.Str("id"));
            return outIds;
        }
        bool PrepConfigured60()
        {
            // Counts stations whether or not they are enabled; any stored station at all turns off
            // the kitchen fallback.
            return Prep.ArrOrNew("stations").Count > 0;
        }

        bool PrepOn60()
        {
            // True when the stored global flag is set or any single station is enabled.
            return (Prep.Bool("enabled") || System.Linq.Enumerable.Any(Prep.ArrOrNew("stations").Objs(), s => s.Bool("enabled")));
        }

        bool KitchenFallbackOn45()
        {
            // The kitchen fallback applies only when there are no stations, the global flag is off
            // and a restaurant object exists; otherwise it is false.
            if (PrepConfigured60() || Prep.Bool("enabled") || State.Obj("restaurant") == null) return false;
            InitializeRestaurantFeatures89();
            return Restaurant.Obj("features").Bool("kitchenTicket");
        }
        bool KitchenFallbackFor45(JObj order)
        {
            if (!KitchenFallbackOn45()) return false;
            // Table orders additionally need the kitchenTables feature, while orders of any other
            // type do not.
            return order.Str("type") != "table" || Restaurant.Obj("features").Bool("kitchenTables");
        }
        JObj KitchenStationObj45()
        {
            // Paper width becomes 58 only when the setting reads 58; any other value gives 80.
            int width = U.I(SettingText("paperWidth", "80")) == 58 ? 58 : 80;
            string printer = "";
            // A UserError from SelectedPrinter leaves the printer name empty instead of stopping
            // ticket creation.
            try { printer = SelectedPrinter(); } catch (UserError) { }
            return U.O("id", KitchenStation45, "name", "Mutfak", "printerName", printer, "paperWidth", (long)width, "fontSize", 10.0, "copies", 1L, "enabled", true);
        }

        /// <summary>
        /// Derives ticket lines from the quantity and note differences between old and order,
        /// grouped per station, and queues one pending job per station for this order revision. A
        /// null old treats every current item as new.
        /// </summary>
        public void AddPreparationJobs83(JObj old, JObj order, string actor, string evt = "change")
        {
            JObj c = Prep;
            bool on60 = PrepOn60();
            // Station mode takes precedence; the kitchen fallback is considered only when station
            // mode is off, and with neither the jobs array is left untouched.
            bool on45 = !on60 && KitchenFallbackFor45(order);
            if (!on60 && !on45) return;
            JArr jobs = c.ArrOrNew("jobs");
            Dictionary<string, List<object>> byStation = new Dictionary<string, List<object>>();
            List<string> stationOrder = new List<string>();
            List<JObj> prevRows = old != null ? new List<JObj>((old.Arr("items") ?? new JArr()).Objs()) : new List<JObj>();
            // A cancel event treats the order as empty, so every previous quantity becomes a
            // negative difference and prints as a cancel line.
            List<JObj> rows = evt == "cancel" ? new List<JObj>() : new List<JObj>((order.Arr("items") ?? new JArr()).Objs());
            List<string> products = new List<string>();
            // Collects product ids from both old and new rows in first-seen order. Only the first
            // row per product on each side is compared below.
            foreach (JObj r in System.Linq.Enumerable.Concat(prevRows, rows)) { string pid = r.Str("productId"); if (!products.Exists(delegate (string y) { return U.Eq(y, pid); })) products.Add(pid); }
            foreach (string productId in products)
            {
                JObj prev = null, row = null;
                foreach (JObj r in prevRows) if (U.Eq(r.Str("productId"), productId)) { prev = r; break; }
                foreach (JObj r in rows) if (U.Eq(r.Str("productId"), productId)) { row = r; break; }
                JObj display = row != null ? row : prev;
                List<string> targets = new List<string>();
                // An item keeps the stations it was first sent to, even after routing changes.
                // Stored targets are reused unless they are empty or contain the kitchen fallback
                // id; otherwise they are recomputed.
                if (on45) targets.Add(KitchenStation45);
                else if (prev != null && prev.Arr("preparationTargets83") != null && prev.Arr("preparationTargets83").Count > 0 && !System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>(prev.Arr("preparationTargets83")), delegate (object x) { return Json.ToStr(x) == KitchenStation45; }))
                    foreach (object x in prev.Arr("preparationTargets83")) targets.Add(Json.ToStr(x));
                else targets = PreparationTargets83(productId);
                // Stamping the new row lets the next change reuse these targets and lets the
                // deletion check in SavePreparationSettings83 see open items.
                if (row != null) row.Set("preparationTargets83", new JArr(targets.ConvertAll<object>(delegate (string x) { return (object)x; })));
                // Rounded to three decimals. Previous 2 and new 3.5 give 1.5, an add; previous 2
                // and new 0 give -2, a cancel of 2.
                double diff = U.Round((row != null ? row.Num("qty") : 0) - (prev != null ? prev.Num("qty") : 0), 3);
                string kind;
                if (diff > 0) kind = "add";
                else if (diff < 0) kind = "cancel";
                else if (prev != null && row != null && !U.CEq(prev.Str("note"), row.Str("note"))) kind = "note";
                else if (evt == "move" || (old != null && !U.CEq(old.Str("note"), order.Str("note")))) kind = "info";
                else kind = "";
                if (kind.Length == 0) continue;
                foreach (string station in targets)
                {
                    // Stations are looked up case-insensitively by id; targets that no longer
                    // exist or are disabled are skipped.
                    JObj st = station == KitchenStation45 ? KitchenStationObj45() : on45 ? null : JArrExt.FindByIdCi(c.ArrOrNew("stations"), station);
                    if (st == null || !st.Bool("enabled")) continue;
                    if (!byStation.ContainsKey(station)) { byStation[station] = new List<object>(); stationOrder.Add(station); }
                    // Add and cancel lines show the size of the change; note and info lines show
                    // the current quantity.
                    byStation[station].Add(U.O("productId", productId, "name", display.Str("name"), "unit", display.Str("unit"), "qty", diff != 0 ? Math.Abs(diff) : display.Num("qty"), "kind", kind, "note", K19Note(display)));
                }
            }
            foreach (string stationId in stationOrder)
            {
                JObj st = (stationId == KitchenStation45 || on45) ? KitchenStationObj45() : JArrExt.FindByIdCi(c.ArrOrNew("stations"), stationId);
                // The key joins order id, order revision and station, for example "o1:7:grill". An
                // existing job with the same key blocks a second copy when this runs again for the
                // same revision.
                string key = order.Str("id") + ":" + Json.ToStr(order["revision"]) + ":" + stationId;
                if (!System.Linq.Enumerable.Any(jobs.Objs(), j => j.Str("key") == key)) jobs.Add(U.O("id", U.NewId(), "key", key, "orderId", order["id"], "number", order["number"], "revision", order["revision"], "station", st.DeepCopy(), "type", order["type"], "tableName", order["tableName"], "sectionName", order["sectionName"], "customerName", order.Str("customerName"), "oldLocation", evt == "move" && old != null ? old.Str("sectionName") + " / " + old.Str("tableName") : "", "actor", actor ?? "", "note", order["note"], "items", new JArr(byStation[stationId]), "createdAt", U.NowIso(), "status", "pending", "attempts", 0L, "error", "", "sentAt", ""));
            }
            // Keeps every active job but only the last 500 finished ones in array order, with
            // active jobs placed first. The array is rewritten only when trimming removed
            // something, for example 620 finished jobs cut to the newest 500.
            List<object> active = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(System.Linq.Enumerable.Where(jobs.Objs(), j => j.Str("status") != "sent" && j.Str("status") != "cancelled")));
            List<object> finished = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(System.Linq.Enumerable.Where(jobs.Objs(), j => j.Str("status") == "sent" || j.Str("status") == "cancelled")));
            if (finished.Count > 500) finished = finished.GetRange(finished.Count - 500, 500);
            if (active.Count + finished.Count != jobs.Count) jobs.ReplaceAll(System.Linq.Enumerable.Concat(active, finished));
        }

        /// <summary>
        /// Inverted rows are forced to centered, bold and a size of at least 1.2, so callers need
        /// not set those themselves.
        /// </summary>
        static JObj TRow(string t, string a = "l", double size = 1, bool bold = false, string right = "", bool inv = false, double gap = 0)
        { return U.O("t", t ?? "", "a", inv ? "c" : a, "s", inv ? Math.Max(size, 1.2) : size, "b", bold || inv, "r", right ?? "", "inv", inv, "rule", false, "gap", gap); }
        static JObj TRule(double gap = 2) { return U.O("t", "", "a", "l", "s", 1.0, "b", false, "r", "", "inv", false, "rule", true, "gap", gap); }

        /// <summary>
        /// Builds the styled rows for one job: station header, banners, location, order line,
        /// grouped item lines, order note and footer. It is a cancel ticket only when items exist
        /// and every one is a cancel, and a test ticket when the order number is "TEST".
        /// </summary>
        List<JObj> PreparationTicket54(JObj job)
        {
            JObj st = job.Obj("station");
            List<JObj> rows = new List<JObj>();
            List<JObj> items = new List<JObj>((job.Arr("items") ?? new JArr()).Objs());
            bool cancel = items.Count > 0 && System.Linq.Enumerable.All(items, x => x.Str("kind") == "cancel");
            bool test = job.Str("number") == "TEST";
            rows.Add(TRow(st.Str("name").ToUpper(U.Tr), "c", 1.55, true));
            if (Settings.Str("businessName").Length > 0) rows.Add(TRow(Settings.Str("businessName"), "c", 0.85));
            if (cancel) rows.Add(TRow("İPTAL FİŞİ", "c", 1.5, true, "", true, 3));
            if (test) rows.Add(TRow("TEST FİŞİ · HAZIRLIK YAPMAYIN", "c", 1, true, "", true, 3));
            rows.Add(TRule(2));
            if (job.Str("type") == "table")
            {
                // Trimming drops the slash when a part is empty: an empty section and table "5"
                // give "5", and both empty give no row.
                string place = (job.Str("sectionName") + " / " + job.Str("tableName")).Trim('/', ' ');
                if (place.Length > 0) rows.Add(TRow(place, "l", 1.4, true));
            }
            else
            {
                rows.Add(TRow(job.Str("type") == "delivery" ? "PAKET SERVİS" : "GEL-AL", "c", 1.2, true, "", true, 2));
                if (job.Str("customerName").Length > 0) rows.Add(TRow("Müşteri: " + job.Str("customerName"), "l", 1.1, true));
            }
            if (job.Str("oldLocation").Length > 0) rows.Add(TRow("MASA TAŞINDI: " + job.Str("oldLocation") + " → " + job.Str("sectionName") + " / " + job.Str("tableName"), "l", 1.05, true));
            DateTime created = U.ParseDate(job["createdAt"], DateTime.Now);
            rows.Add(TRow("Sipariş " + job.Str("number"), "l", 0.95, false, created.ToString("HH:mm", U.Inv)));
            if (job.Str("actor").Length > 0) rows.Add(TRow("Garson: " + job.Str("actor"), "l", 0.95, false, created.ToString("dd.MM.yyyy", U.Inv)));
            rows.Add(TRule(2));
            Dictionary<string, string> labels = new Dictionary<string, string>() { { "cancel", "İPTAL / AZALT" }, { "note", "NOT DEĞİŞTİ" }, { "info", "BİLGİ - YENİ ÜRETİM YOK" } };
            // Group headers appear when the kind changes to one with a label; starting at "add"
            // means adds get none. For kinds add, cancel, cancel, note, headers go before the
            // first cancel and before the note. Cancel tickets print no headers and prefix lines
            // with a minus sign instead.
            string printedGroup = "add";
            foreach (JObj row in (job.Arr("items") ?? new JArr()).Objs())
            {
                string kind = row.Str("kind"), group;
                if (!cancel && kind != printedGroup && labels.TryGetValue(kind, out group)) rows.Add(TRow(group, "c", 1, true, "", true, 2));
                printedGroup = kind;
                string unit = row.Str("unit");
                string qtyText = Tf("{0:0.###}", row.Num("qty"));
                // Empty, Adet and Porsiyon units print as "2 x Name"; other units print before the
                // name, such as "0.5 kg Name".
                string qty = (unit.Length == 0 || U.CEq(unit, "Adet") || U.CEq(unit, "Porsiyon")) ? qtyText + " x " : qtyText + " " + unit + " ";
                rows.Add(TRow((cancel ? "− " : "") + qty + row.Str("name"), "l", 1.25, true, "", false, 2));
                if (row.Str("note").Length > 0) rows.Add(TRow("   → " + row.Str("note"), "l", 1.05, false, "", false, 2));
            }
            if (job.Str("note").Length > 0) { rows.Add(TRule(2)); rows.Add(TRow("Sipariş notu: " + job.Str("note"), "l", 1.05, true)); }
            rows.Add(TRule(2));
            rows.Add(TRow(LegalReceiptText, "c", 0.8));
            return rows;
        }

        /// <summary>
        /// Flattens styled rows into plain lines of the given column count. Size and bold are
        /// dropped; rules become dashes, and inverted rows are wrapped in asterisks.
        /// </summary>
        static string[] TicketLines54(List<JObj> rows, int width)
        {
            List<string> lines = new List<string>();
            foreach (JObj row in rows)
            {
                if (row.Bool("rule")) { lines.Add(new string('-', width)); continue; }
                string text = row.Str("t"), right = row.Str("r");
                if (row.Bool("inv")) text = "*** " + text + " ***";
                if (right.Length > 0)
                {
                    // The right-hand text takes its length plus one space: at width 32, "14:05"
                    // leaves 26 columns for the wrapped left text. Only the first wrapped line
                    // carries the right-hand text.
                    int left = Math.Max(1, width - right.Length - 1);
                    foreach (string part in WrapReceiptText(text, left)) { lines.Add((right.Length > 0 ? part.PadRight(left) + " " + right : part)); right = ""; }
                }
                else foreach (string part in WrapReceiptText(text, width)) lines.Add(row.Str("a") == "c" ? CenterLine(part, width) : part);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Rebuilds styled rows from plain receipt text by pattern. Blank lines become small
        /// spacers, and runs of at least five dashes, equals signs or underscores become rules.
        /// Lines wrapped in *** become inverted banners, and the first other line becomes a large
        /// title. Indented or short all-uppercase lines without a Pair61 match are centered. Pair61
        /// matches split into left text and right text, and lines starting with a total keyword
        /// grow larger and bold.
        /// </summary>
        public static List<JObj> TextToRows61(string[] lines, int columns)
        {
            List<JObj> rows = new List<JObj>();
            bool first = true;
            for (int k = 0; k < lines.Length; k++)
            {
                string raw = lines[k] ?? "";
                string t = raw.Trim();
                if (t.Length == 0) { rows.Add(TRow("", "l", 0.5)); continue; }
                if (t.Length >= 5 && (t.Trim('-').Length == 0 || t.Trim('=').Length == 0 || t.Trim('_').Length == 0)) { rows.Add(TRule(2)); continue; }
                // A leading banner also clears first, so a text that opens with a banner gets no
                // title row.
                if (t.StartsWith("***") && t.EndsWith("***")) { rows.Add(TRow(t.Trim('*', ' '), "c", 1.15, true, "", true, 2)); first = false; continue; }
                string upper = t.ToUpper(U.Tr);
                bool total = upper.StartsWith("GENEL TOPLAM") || upper.StartsWith("TOPLAM") || upper.StartsWith("ÖDENECEK") || upper.StartsWith("TAHSİL EDİLECEK");
                Match pair = Pair61.Match(raw.TrimEnd());
                bool indentedTitle = raw.StartsWith("  ") && raw.Length < columns && !pair.Success;
                if (first) { rows.Add(TRow(t, "c", 1.45, true)); first = false; }
                else if (indentedTitle || (raw.StartsWith(" ") && !pair.Success && t == upper && t.Length < columns - 4)) rows.Add(TRow(t, "c", t.StartsWith("ÖDEME") ? 1.1 : 1.0, t == upper));
                else if (pair.Success && !raw.StartsWith(" ")) rows.Add(TRow(pair.Groups[1].Value, "l", total ? 1.25 : 1.0, total, pair.Groups[2].Value.Trim()));
                else if (pair.Success) rows.Add(TRow(pair.Groups[1].Value.Trim(), "l", 0.95, false, pair.Groups[2].Value.Trim()));
                else rows.Add(TRow(t, "l", total ? 1.25 : 1.0, total || t.StartsWith("MÜŞTERİ") || t.StartsWith("ADRES")));
            }
            return rows;
        }

        int TicketWidth54(JObj s)
        {
            // The base column count is 32 for 58 mm paper and 48 otherwise at font size 9, scaled
            // inversely with font size and never below 16. At 80 mm with size 12, 48 × 9 / 12 =
            // 36; at 58 mm with size 18, the result is 16.
            int width = U.I(s["paperWidth"]) == 58 ? 32 : 48;
            return Math.Max(16, (int)Math.Floor(width * 9d / Math.Max(7.0, s.Num("fontSize"))));
        }
        string[] PreparationReceipt83(JObj job)
        {
            return TicketLines54(PreparationTicket54(job), TicketWidth54(job.Obj("station")));
        }
        void PrintTextLines(string printer, string[] lines, string doc, int paperWidth, float fontSize, float margin, float spacing, short copies, int columns, bool bold, string family, bool italic, bool underline)
        {
            // When CapturePrint37 returns true, nothing is sent to a printer here.
            if (CapturePrint37(printer, U.O("kind", "text", "lines", new JArr(System.Linq.Enumerable.Cast<object>(lines)), "doc", doc, "paper", (long)paperWidth, "fontSize", (double)fontSize, "margin", (double)margin, "spacing", (double)spacing, "copies", (long)copies, "columns", (long)columns, "bold", bold, "family", family, "italic", italic, "underline", underline))) return;
            BelrevexPrintArea47.PrintableMm = (float)U.D(SettingText("receiptPrintableMm", "0"));
            if (family == "Consolas") { family = "Arial"; }
            // Consolas is swapped to Arial. Every family except Courier New goes through the row
            // printer, with the text parsed back into rows and the font one point larger. Only
            // Courier New reaches the line printer, which uses the margin, spacing and style
            // arguments.
            if (family != "Courier New") { BelrevexTicketPrinter54.Print(printer, WinRows61(TextToRows61(lines, columns)), doc, paperWidth, fontSize + 1f, copies, family); return; }
            BelrevexUnicodePrinter.Print(printer, lines, doc, paperWidth, fontSize, margin, spacing, copies, columns, bold, family, italic, underline);
        }
        static List<BelrevexTicketPrinter54.Row> WinRows61(List<JObj> src)
        {
            List<BelrevexTicketPrinter54.Row> rows = new List<BelrevexTicketPrinter54.Row>();
            foreach (JObj r in src)
            {
                string a = r.Str("a");
                // Alignment is the first character of the stored value, defaulting to 'l' when the
                // value is empty.
                rows.Add(new BelrevexTicketPrinter54.Row { T = r.Str("t"), R = r.Str("r"), A = a.Length > 0 ? a[0] : 'l', S = (float)r.Num("s"), B = r.Bool("b"), Inv = r.Bool("inv"), Rule = r.Bool("rule"), Gap = (float)r.Num("gap") });
            }
            return rows;
        }

        /// <summary>
        /// The lines argument feeds only the capture payload. Real printing rebuilds the styled
        /// rows from the job, clamps the font to 8 through 16, uses at least one copy and always
        /// uses Arial.
        /// </summary>
        void WritePreparationSpool83(JObj job, string[] lines)
        {
            JObj station = job.Obj("station");
            int columns = TicketWidth54(station);
            string printer = station.Str("printerName");
            string doc = "BelvaTor " + station.Str("name") + " " + job.Str("number");
            if (CapturePrint37(printer, U.O("kind", "text", "lines", new JArr(System.Linq.Enumerable.Cast<object>(lines)), "doc", doc, "paper", (long)U.I(station["paperWidth"]), "fontSize", station.Num("fontSize"), "margin", 2.0, "spacing", 1.2, "copies", (long)U.I(station["copies"]), "columns", (long)columns, "bold", true, "family", "Arial", "italic", false, "underline", false))) return;
            List<BelrevexTicketPrinter54.Row> prep = WinRows61(PreparationTicket54(job));
            BelrevexPrintArea47.PrintableMm = (float)U.D(SettingText("receiptPrintableMm", "0"));
            BelrevexTicketPrinter54.Print(printer, prep, doc, U.I(station["paperWidth"]), (float)Math.Max(8, Math.Min(16, station.Num("fontSize"))), (short)Math.Max(1, U.I(station["copies"])), "Arial");
        }
    }
}
