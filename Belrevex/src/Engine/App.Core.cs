/*
 * Runs the handheld waiter terminal protocol over shared application state, and splits a sale
 * total into VAT-rate groups using whole-cent rounding. A device pairs by presenting a short-lived
 * invite code issued by the manager endpoint. It receives a random 64-character secret, and only
 * the SHA-256 hash of that secret is stored on its device record. Every later call must present
 * the secret; all actions except info, login and lock also need a terminal session. Move, print
 * and submit are deduplicated per device by request id plus a hash of the request content, kept in
 * the saved waiter receipts list. Invites live only in _waiterInvites and are pruned on each entry
 * through InitializeWaiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Converts line totals to cents, scales them so they sum to the subtotal minus all
        /// discounts, and hands leftover cents to the largest fractional parts. For example, lines
        /// of 10.00 at rate 10 and 20.00 at rate 20, with subtotal 30 and discount 3, give target
        /// 2700 and shares 900 and 1800. These produce base 818 and VAT 82 for rate 10, and base
        /// 1500 and VAT 300 for rate 20.
        /// </summary>
        public static Belrevex.Core.JArr VatBreakdown36(Belrevex.Core.JObj sale)
        {
            // A sale without an items array yields an empty list and, in the end, an empty
            // breakdown.
            var items = (sale.Arr("items") ?? new Belrevex.Core.JArr()).Objs().ToList();
            // v56.15: satir alanlari kurus tamsayisina cevrilir; kalan dagitimi tam sayi aritmetigidir
            long[] cents = items.Select(delegate(Belrevex.Core.JObj i){ return (long)Math.Round(i.Num("total") * 100.0, MidpointRounding.AwayFromZero); }).ToArray();
            long itemTotal = cents.Sum();
            double extra = sale.Num("discountAmount") + sale.Num("campaignDiscount") + sale.Num("couponDiscount") + sale.Num("pointsDiscount");
            // When subtotal is zero or missing, the discounts are ignored and the lines' own cent
            // sum becomes the target.
            long target = sale.Num("subtotal") > 0.0 ? (long)Math.Round((sale.Num("subtotal") - extra) * 100.0, MidpointRounding.AwayFromZero) : itemTotal;
            // Discounts larger than the subtotal give zero-valued groups rather than negative
            // amounts.
            if (target < 0) target = 0;
            var allocated = new long[cents.Length];
            // With no positive line total, every allocation stays zero, which also avoids dividing
            // by zero below.
            if (itemTotal > 0)
            {
                // Exact proportional share of the target, still fractional, e.g. 100 * 200 / 300 =
                // 66.67 cents.
                double[] exact = cents.Select(delegate(long g){ return (double)g * (double)target / (double)itemTotal; }).ToArray();
                long sum = 0;
                // Flooring never exceeds the exact shares, so the sum can only fall short of the
                // target.
                for (int i = 0; i < allocated.Length; i++) { allocated[i] = (long)Math.Floor(exact[i]); sum += allocated[i]; }
                foreach (int i in Enumerable.Range(0, allocated.Length).OrderByDescending(i => exact[i] - Math.Floor(exact[i])).ThenBy(i => i)) { if (sum >= target) break; allocated[i]++; sum++; }
            }
            // Rates are keyed after rounding to two decimals, so equal rates merge and groups come
            // out in ascending rate order.
            var groups = new SortedDictionary<double, long>();
            // TryGetValue leaves v at 0 for a rate not seen yet, so the first line of each rate
            // starts the sum.
            for (int i = 0; i < items.Count; i++) { double r = Math.Round(items[i].Num("vat"), 2); long v; groups.TryGetValue(r, out v); groups[r] = v + allocated[i]; }
            var result = new Belrevex.Core.JArr();
            foreach (KeyValuePair<double, long> kv in groups)
            {
                long gross = kv.Value;
                // The net base is taken back out of the gross cents, and VAT is the difference, so
                // base plus vat always equals the group total exactly. For example, 900 at rate 10
                // gives round(818.18) = 818 base and 82 VAT.
                long baseC = (long)Math.Round(gross / (1.0 + kv.Key / 100.0), MidpointRounding.AwayFromZero);
                result.Add(U.O("rate", kv.Key, "base", baseC / 100.0, "vat", (gross - baseC) / 100.0, "total", gross / 100.0));
            }
            return result;
        }
        /// <summary>
        /// Adds the vat field of every group and rounds to two decimals so floating-point drift
        /// from the summation does not show.
        /// </summary>
        public static double VatTotal36(Belrevex.Core.JArr breakdown)
        {
            double sum = 0;
            foreach (Belrevex.Core.JObj group in breakdown.Objs()) sum += group.Num("vat");
            return Math.Round(sum, 2);
        }
        /// <summary>
        /// A stored non-empty vatBreakdown on the sale takes precedence; otherwise one is computed
        /// from the sale's lines.
        /// </summary>
        private static Belrevex.Core.JArr SaleVat36(Belrevex.Core.JObj sale)
        {
            Belrevex.Core.JArr b = sale.Arr("vatBreakdown");
            return b != null && b.Count > 0 ? b : VatBreakdown36(sale);
        }

        /// <summary>
        /// PBKDF2 over the PIN with the UTF-8 salt, 210000 iterations and 32 output bytes, returned
        /// as Base64; identical PIN and salt always give the same string.
        /// </summary>
        private static string TerminalPinHash(string pin, string salt)
        {
            using (var derive = new Rfc2898DeriveBytes(pin, Encoding.UTF8.GetBytes(salt), 210000)) return Convert.ToBase64String(derive.GetBytes(32));
        }
        /// <summary>
        /// 32 random bytes printed as 64 lowercase hex characters; the length check in
        /// InvokeWaiterCommand depends on that exact length.
        /// </summary>
        public static string NewWaiterSecret()
        {
            byte[] key = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(key);
            string hex = BitConverter.ToString(key);
            return hex.Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Uppercase hex SHA-256 of the UTF-8 text, with null hashed as the empty string. Invite
        /// hashes, device secret hashes and request digests are all compared in this one format.
        /// </summary>
        public static string WaiterHash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "");
        }
        /// <summary>
        /// Creates the waiter record on first access as disabled with empty devices and receipts,
        /// and stores it in State so every later access returns that same object.
        /// </summary>
        private Belrevex.Core.JObj Waiter { get { var w = State.Obj("waiter"); if (w == null) { w = U.O("enabled", false, "devices", new Belrevex.Core.JArr(), "receipts", new Belrevex.Core.JArr()); State.Set("waiter", w); } return w; } }
        /// <summary>
        /// Called at each entry point so expired invites are dropped without any timer; the Waiter
        /// read only forces the record to exist.
        /// </summary>
        private void InitializeWaiter() { var _w = Waiter; var now = DateTime.UtcNow; _waiterInvites = _waiterInvites.Where(i => i != null && i.Expires > now).ToList(); }
        /// <summary>
        /// Builds a value for every key in TerminalPermissionKeys. A device without a stored
        /// permissions object gets only submit allowed; once a permissions object exists, each key
        /// comes from it.
        /// </summary>
        public static Belrevex.Core.JObj WaiterPermissions(Belrevex.Core.JObj device)
        {
            var result = new Belrevex.Core.JObj();
            Belrevex.Core.JObj current = device.Obj("permissions");
            foreach (var key in TerminalPermissionKeys) result.Set(key, current == null ? key == "submit" : current.Bool(key));
            return result;
        }
        /// <summary>
        /// Builds the terminal's full view: non-passive products reduced to sale fields, active
        /// tables, sections, and open table orders cut down to the listed fields.
        /// </summary>
        private Belrevex.Core.JObj WaiterSnapshot(Belrevex.Core.JObj device)
        {
            var restaurant = Restaurant;
            var prods = new Belrevex.Core.JArr();
            var groups = ScreenGroups37();
            foreach (Belrevex.Core.JObj p in Arr("products").Objs())
            {
                if (p.Bool("passive")) continue;
                prods.Add(U.O("id", p["id"], "name", p["name"], "category", ScreenCat37(p, groups), "unit", p["unit"], "salePrice", p["salePrice"]));
            }
            string[] fields = { "id", "tableId", "tableName", "sectionName", "revision", "number", "status", "items", "total", "paidTotal", "remainingTotal", "createdAt", "guests", "note", "cashierName", "discountMode", "discountValue", "discountPercent" };
            var orders = new Belrevex.Core.JArr();
            foreach (Belrevex.Core.JObj o in ROrders.Objs())
            {
                // Closed orders and non-table orders such as takeaway never reach a terminal.
                if (o.Bool("closed") || o.Str("type") != "table") continue;
                var small = new Belrevex.Core.JObj();
                // Values that are JSON nodes are re-parsed from their written text rather than set
                // directly; scalar values are set as they are.
                foreach (var f in fields) small.Set(f, o[f] is Belrevex.Core.JNode ? Belrevex.Core.Json.Parse(Belrevex.Core.Json.Write(o[f])) : o[f]);
                orders.Add(small);
            }
            return U.O(
                "ok", true,
                "deviceName", device["name"],
                "permissions", WaiterPermissions(device),
                "tableColors", RestaurantTableColors(),
                "businessName", Settings["businessName"],
                "sections", restaurant.ArrOrNew("sections").DeepCopy(),
                "tables", new Belrevex.Core.JArr(restaurant.ArrOrNew("tables").Objs().Where(delegate(Belrevex.Core.JObj t){ return t.Bool("active"); }).Select(delegate(Belrevex.Core.JObj t){ return (object)t.DeepCopy(); })),
                "products", prods,
                "orders", orders,
                "features", restaurant["features"] is Belrevex.Core.JNode ? Belrevex.Core.Json.Parse(Belrevex.Core.Json.Write(restaurant["features"])) : restaurant["features"]
            );
        }
        /// <summary>
        /// Entry for all terminal traffic: checks licence, restaurant mode and the enabled flag,
        /// then either pairs a new device or authenticates an existing one by its secret.
        /// </summary>
        private Belrevex.Core.JObj InvokeWaiterCommand(Belrevex.Core.JObj b)
        {
            AssertApplicationLicense49("garson"); AssertRestaurant(); InitializeWaiter();
            if (!Waiter.Bool("enabled")) throw new UserError("Garson bağlantısı ana kasada kapalı.");
            string action = b.Str("action");
            if (action == "pair")
            {
                // Only the invite's hash is kept, so the submitted code is hashed and compared
                // against the pending hashes.
                string inviteHash = WaiterHash(b.Str("token"));
                if (!_waiterInvites.Any(i => i.Hash == inviteHash)) throw new UserError("Eşleştirme kodu geçersiz veya süresi dolmuş. Kasadan yeni kod oluşturun.");
                string name = ReadRestaurantText(b["name"], 60, true);
                // The 100-device cap is checked again here because other devices may pair between
                // issuing the invite and using it.
                if (Waiter.ArrOrNew("devices").Objs().Count(d => d.Bool("active")) >= 100) throw new UserError("En fazla 100 aktif garson cihazı kullanılabilir.");
                // The plain secret appears only in this response; the device record keeps just its
                // hash.
                string secret = NewWaiterSecret(); var paired = U.O("id", U.NewId(), "name", name, "hash", WaiterHash(secret), "active", true, "pairedAt", U.NowIso());
                // Removing every invite with this hash after saving makes the code single-use.
                Waiter.ArrOrNew("devices").Add(paired); Save(); _waiterInvites.RemoveAll(delegate(Invite i){ return i.Hash == inviteHash; });
                // Last-seen times are held in _waiterSeen as round-trip ISO strings, not in the
                // saved device records.
                _waiterSeen[paired.Str("id")] = DateTime.UtcNow.ToString("o", U.Inv);
                return U.O("ok", true, "token", secret, "deviceId", paired["id"], "name", name);
            }
            // Any token that is not exactly 64 characters is rejected before hashing, matching
            // what NewWaiterSecret issues.
            if (b.Str("token").Length != 64) throw new UserError("Cihaz yetkisi geçersiz. Yeniden eşleştirin.");
            // Only active devices match, so a revoked device's secret stops working at once.
            string hash = WaiterHash(b.Str("token")); Belrevex.Core.JObj device = Waiter.ArrOrNew("devices").Objs().FirstOrDefault(d => d.Bool("active") && d.Str("hash") == hash);
            if (device == null) throw new UserError("Cihazın yetkisi kaldırılmış. Yeniden eşleştirin.");
            _waiterSeen[device.Str("id")] = DateTime.UtcNow.ToString("o", U.Inv);
            if (action == "info") return TerminalInfo(device);
            if (action == "login") return TerminalLogin(device, b);
            // Sessions are keyed by the hash of the session token; lock answers ok whether or not
            // a session was found.
            if (action == "lock") { if (b.Str("session").Length == 64) _termSessions.Remove(WaiterHash(b.Str("session"))); return U.O("ok", true); }
            // A missing or invalid session returns a structured loginRequired answer instead of
            // throwing, so the terminal can show its PIN screen.
            if (!TestTerminalSession(device, b)) return U.O("ok", false, "loginRequired", true, "pinConfigured", U.B(device["pinHash"]), "error", "Devam etmek için terminal giriş şifrenizi yazın.");
            return InvokeWaiterDeviceAction(device, b);
        }
        /// <summary>
        /// Dispatches authenticated actions. api and state are not gated by permissions here; move
        /// and print share one deduplication path, and submit has its own.
        /// </summary>
        public Belrevex.Core.JObj InvokeWaiterDeviceAction(Belrevex.Core.JObj device, Belrevex.Core.JObj b)
        {
            AssertRestaurant(); InitializeWaiter();
            string action = b.Str("action"); if (action == "api") return InvokeTerminalApi(device, b);
            if (action == "state") return WaiterSnapshot(device);
            var permissions = WaiterPermissions(device);
            var receipts = Waiter.ArrOrNew("receipts");
            if (action == "move" || action == "print")
            {
                if (!permissions.Bool(action)) throw new UserError(action == "move" ? "Bu cihazın masa taşıma yetkisi kapalı." : "Bu cihazın adisyon yazdırma yetkisi kapalı.");
                // The pattern admits 32 to 36 hex digits or hyphens, covering GUIDs written with
                // or without dashes.
                string requestId = b.Str("requestId"); if (!U.Match(requestId, "^[a-fA-F0-9-]{32,36}$")) throw new UserError("İstek numarası geçersiz.");
                // The digest binds the request id to its content. Reusing an id with a different
                // order, revision or target table is rejected instead of being treated as a retry.
                string digest = WaiterHash(Belrevex.Core.Json.Write(U.O("action", action, "id", b.Str("id"), "revision", (long)U.I(b["revision"]), "tableId", b.Str("tableId"))));
                Belrevex.Core.JObj old = receipts.Objs().FirstOrDefault(x => x.Str("deviceId") == device.Str("id") && x.Str("requestId") == requestId);
                if (old != null)
                {
                    if (old.Str("digest") != digest) throw new UserError("İstek içeriği değişti.");
                    // A pending print means an earlier attempt never finished. It is not retried
                    // automatically, so a second bill cannot come out.
                    if (old.Str("printState") == "pending") return U.O("ok", false, "uncertain", true, "error", "Yazdırma sonucu belirsiz. Çıkan fişi kontrol edin; aynı istek tekrar yazdırılmadı.");
                    // A failed print keeps its request id blocked; printing again needs a new id.
                    if (old.Str("printState") == "failed") throw new UserError("Önceki yazdırma tamamlanamadı. Yazıcıyı kontrol edip yeni bir yazdırma işlemi başlatın.");
                    return U.O("ok", true, "duplicate", true, "orderId", old["orderId"], "number", old["number"]);
                }
                Belrevex.Core.JObj order = GetRestaurantOrder(b.Str("id"), U.I(b["revision"]));
                if (order.Str("type") != "table") throw new UserError("Yalnızca masa adisyonları kullanılabilir.");
                // printState stays empty for moves, because only prints go through the pending,
                // done and failed states.
                var decision = U.O("deviceId", device["id"], "requestId", requestId, "digest", digest, "orderId", order["id"], "number", order["number"], "action", action, "printState", "", "at", U.NowIso());
                if (action == "move")
                {
                    // The device name is written into the newest entry of the order's moves list.
                    Belrevex.Core.JObj moved = MoveRestaurantTable(U.O("id", order["id"], "revision", (long)U.I(b["revision"]), "tableId", b.Str("tableId")));
                    // v57.0: cihaz adi masa hareket kaydinda gorunur olsun.
                    var moveList = moved.Arr("moves"); if (moveList != null && moveList.Count > 0) ((Belrevex.Core.JObj)moveList[moveList.Count - 1]).Set("by", device["name"]);
                    // The receipt is stored only after the move succeeds, so a failed move leaves
                    // no record and the same request id can be retried.
                    receipts.Add(decision); Save();
                    var warnings = InvokePreparationSafe83(false);
                    return U.O("ok", true, "orderId", moved["id"], "number", moved["number"], "preparationWarnings", new Belrevex.Core.JArr(warnings.Cast<object>()));
                }
                // The pending receipt is saved before printing, so a crash mid-print still blocks
                // a duplicate print on retry.
                decision.Set("printState", "pending"); receipts.Add(decision); Save();
                // The result is marked done on success. On any failure it is marked failed, the
                // save is attempted with its own errors swallowed, and the original exception is
                // rethrown.
                try { SendTextReceipt(AdisyonReceipt(order, order), "Adisyon " + order.Str("number"), false); decision.Set("printState", "done"); Save(); return U.O("ok", true, "orderId", order["id"], "number", order["number"]); }
                catch { decision.Set("printState", "failed"); try { Save(); } catch { } throw; }
            }
            if (action != "submit") throw new UserError("Garson işlemi desteklenmiyor.");
            if (!permissions.Bool("submit")) throw new UserError("Bu cihazın adisyona ürün ekleme yetkisi kapalı.");
            string rid = b.Str("requestId"); if (!U.Match(rid, "^[a-fA-F0-9-]{32,36}$")) throw new UserError("İstek numarası geçersiz.");
            Belrevex.Core.JArr submittedArr = b.Arr("items") ?? new Belrevex.Core.JArr();
            // The submit digest covers table, order id, revision, items and note, so a retry must
            // resend exactly the same payload.
            string digestText = Belrevex.Core.Json.Write(U.O("tableId", b.Str("tableId"), "orderId", b.Str("orderId"), "revision", (long)U.I(b["revision"]), "items", submittedArr, "note", b.Str("note")));
            string submitDigest = WaiterHash(digestText);
            Belrevex.Core.JObj previous = receipts.Objs().FirstOrDefault(x => x.Str("deviceId") == device.Str("id") && x.Str("requestId") == rid);
            if (previous != null)
            {
                if (previous.Str("digest") != submitDigest) throw new UserError("İstek içeriği değişti. Önce önceki isteğin sonucunu kontrol edin.");
                return U.O("ok", true, "duplicate", true, "orderId", previous["orderId"], "number", previous["number"]);
            }
            // The client must have seen the current state. For example, a terminal that sends
            // orderId "" for a table that meanwhile got an order, or an old revision, receives a
            // conflict answer instead of an error.
            Belrevex.Core.JObj orderForTable = ROrders.Objs().FirstOrDefault(o => !o.Bool("closed") && U.Eq(o.Str("tableId"), b.Str("tableId")));
            if (((orderForTable != null ? orderForTable.Str("id") : "")) != b.Str("orderId") || orderForTable != null && U.I(orderForTable["revision"]) != U.I(b["revision"]))
                return U.O("ok", false, "conflict", true, "error", "Masa başka bir işlemde değişti. Güncel adisyonu kontrol edip yeniden gönderin.");
            // The item count is validated only after the conflict check, so a stale terminal hears
            // about the conflict first.
            if (submittedArr.Count < 1 || submittedArr.Count > 100) throw new UserError("1–100 ürün satırı gönderin.");
            var merged = new List<Belrevex.Core.JObj>();
            // The merged list starts as the whole existing order reduced to product, quantity and
            // note, and becomes the complete new item list.
            if (orderForTable != null) foreach (Belrevex.Core.JObj i in (orderForTable.Arr("items") ?? new Belrevex.Core.JArr()).Objs()) merged.Add(U.O("productId", i.Str("productId"), "qty", i.Num("qty"), "note", i.Str("note")));
            // A product may appear only once per submission, compared without regard to case.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object x in submittedArr) {
                Belrevex.Core.JObj src = x is Belrevex.Core.JObj ? (Belrevex.Core.JObj)x : new Belrevex.Core.JObj();
                string id = src.Str("productId"); double qty = U.D(src["qty"]);
                if (FindProduct(id) == null || seenIds.Contains(id)) throw new UserError("Ürün bulunamadı veya tekrarlı satır gönderildi.");
                seenIds.Add(id);
                // The quantity must be a usable number between 0.001 and 1000.
                if (U.Bad(qty) || qty < .001 || qty > 1000) throw new UserError("Miktar 0,001–1000 aralığında olmalı.");
                string note = ReadRestaurantText(src["note"], 120, false);
                Belrevex.Core.JObj existing = merged.FirstOrDefault(m => U.Eq(m.Str("productId"), id));
                // A product already on the order has its quantity increased, e.g. 2 plus 1 gives
                // 3. A non-empty note is prefixed with the submitted quantity, joined with " | ",
                // trimmed of a leading separator when the old note was empty, and limited to 250.
                if (existing != null) { existing.Set("qty", existing.Num("qty") + qty); if (note.Length > 0) existing.Set("note", ReadRestaurantText((existing.Str("note") + " | " + Belrevex.Core.Json.ToStr(qty) + " " + note).Trim(' ', '|'), 250, false)); }
                else merged.Add(U.O("productId", id, "qty", qty, "note", note));
            }
            string orderNote = ReadRestaurantText(b["note"], 200, false);
            string combined = orderForTable != null ? orderForTable.Str("note") : "";
            // The order note is appended with the device name in front, so each terminal's remarks
            // stay distinguishable, up to 1000 in total.
            if (orderNote.Length > 0) combined = ReadRestaurantText((combined + " | " + device.Str("name") + ": " + orderNote).Trim(' ', '|'), 1000, false);
            // The existing id and revision, plus the customer and discount fields, are carried
            // over so saving the merged items does not drop them; with no open order, id is empty
            // and revision 0.
            Belrevex.Core.JObj incoming = U.O("id", orderForTable != null ? orderForTable.Str("id") : "", "revision", (long)(orderForTable != null ? U.I(orderForTable["revision"]) : 0), "type", "table", "tableId", b.Str("tableId"), "items", new Belrevex.Core.JArr(merged.Cast<object>()), "note", combined, "customerName", orderForTable != null ? orderForTable.Str("customerName") : "", "phone", orderForTable != null ? orderForTable.Str("phone") : "", "address", orderForTable != null ? orderForTable.Str("address") : "", "discountMode", orderForTable != null ? orderForTable.Str("discountMode") : "", "discountValue", orderForTable != null ? orderForTable.Num("discountValue") : 0, "discountPercent", orderForTable != null ? orderForTable.Num("discountPercent") : 0);
            // The cashier label is "username · device name" when a username is set, otherwise just
            // the device name.
            string waiterCashier = U.B(device["username"]) ? (device.Str("username") + " · " + device.Str("name")) : device.Str("name");
            Belrevex.Core.JObj saved = SaveRestaurantOrder(incoming, waiterCashier);
            // The receipt is added after the order saves, tying this request id to the saved
            // order's id and number for later duplicate answers.
            receipts.Add(U.O("deviceId", device["id"], "requestId", rid, "digest", submitDigest, "orderId", saved["id"], "number", saved["number"], "at", U.NowIso()));
            Save();
            var waiterWarnings = InvokePreparationSafe83(false);
            return U.O("ok", true, "orderId", saved["id"], "number", saved["number"], "preparation", PreparationSummary83(), "preparationWarnings", new Belrevex.Core.JArr(waiterWarnings.Cast<object>()));
        }
        /// <summary>
        /// Handles the local host process. host reports live network details; bridge relays mobile,
        /// cashier and waiter requests. Both require the X-Belrevex-Host header to equal
        /// HostSecret.
        /// </summary>
        private bool HandleWaiterHost(Ctx c, string path)
        {
            if (path != "/api/waiter/host" && path != "/api/waiter/bridge") return false;
            // An empty HostSecret rejects every call, so nothing passes before a secret exists.
            if (HostSecret.Length == 0 || c.Header("X-Belrevex-Host") != HostSecret) throw new UserError("Yerel uygulama yetkisi gerekli.");
            InitializeWaiter();
            if (path == "/api/waiter/host")
            {
                // Yalnız POST canlı adres bilgisini günceller.
                if (c.Method == "POST") { _waiterHostInfo = c.ReadJson(); _waiterHostAt = DateTime.UtcNow; }
                // Reports enabled when either waiter pairing or KasaGatewayWanted37 wants the
                // listener running, so the host keeps serving in both cases.
                c.SendJson(U.O("ok", true, "enabled", Waiter.Bool("enabled") || KasaGatewayWanted37()), 200);
                return true;
            }
            if (c.Method != "POST") throw new UserError("POST gerekli.");
            // Licence status is refreshed on every bridge request so the handlers below see its
            // current value.
            RequestLicenseStatus = null; RequestLicenseStatus = LicenseStatus();
            Belrevex.Core.JObj raw = c.ObjOrNull();
            // The payload is routed by key: "app" goes to the mobile handler, "kasa" to the
            // cashier handler, and anything else is a waiter command.
            if (raw != null && raw.Has("app"))
            {
                c.SendJson(InvokeMobileSafe90(raw), 200);
                return true;
            }
            if (raw != null && raw.Has("kasa"))
            {
                if (!RequestLicenseStatus.Bool("valid")) { c.SendJson(U.O("ok", false, "error", "Ana kasanın lisansı geçerli değil: " + RequestLicenseStatus.Str("message")), 200); return true; }
                Belrevex.Core.JObj kasaResponse;
                try { kasaResponse = InvokeKasa37(raw); }
                catch (Exception kasaError) { kasaResponse = U.O("ok", false, "error", kasaError is UserError ? kasaError.Message : "Ana kasada işlem yapılamadı."); }
                c.SendJson(kasaResponse, 200);
                return true;
            }
            // A waiter licence failure clears all terminal sessions, forcing every terminal to log
            // in again once the licence is valid.
            try { AssertApplicationLicense49("garson"); } catch (Exception licenseError) { _termSessions.Clear(); c.SendJson(U.O("ok", false, "licenseRequired", true, "loginRequired", true, "error", licenseError.Message), 200); return true; }
            c.SendJson(InvokeWaiterCommand(raw ?? new Belrevex.Core.JObj()), 200);
            return true;
        }

        /// <summary>
        /// No post from the host yet reports the starting phase. A last post older than 45 seconds
        /// reports an error phase. Otherwise the host's own last report is returned as it was
        /// received.
        /// </summary>
        private object WaiterManagerHost()
        {
            if (_waiterHostInfo == null) return U.O("listening", false, "fingerprint", "", "addresses", new Belrevex.Core.JArr(), "port", (long)48750, "error", "", "phase", "starting");
            if ((DateTime.UtcNow - _waiterHostAt).TotalSeconds > 45) return U.O("listening", false, "fingerprint", "", "addresses", new Belrevex.Core.JArr(), "port", (long)48750, "error", "Kasa bağlantı hizmetinden yanıt alınamıyor. BelvaTor uygulamasını kapatıp yeniden açın.", "phase", "error");
            return _waiterHostInfo;
        }
        /// <summary>
        /// Manager API for the admin role: profile, enable, revoke, rename, permissions and invite
        /// over POST, and the device list over GET at /api/waiter/manage.
        /// </summary>
        private bool HandleWaiterManager(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/waiter/", StringComparison.Ordinal)) return false;
            AssertRestaurant(); AssertRole(c, "Yönetici"); InitializeWaiter();
            var devs = Waiter.ArrOrNew("devices");
            if (method == "POST")
            {
                Belrevex.Core.JObj d = c.Obj();
                if (path == "/api/waiter/profile")
                {
                    SaveTerminalProfile(d);
                }
                else if (path == "/api/waiter/enable")
                {
                    if (d.Bool("enabled")) AssertApplicationLicense49("garson");
                    // Turning waiter access off also discards every pending invite code.
                    Waiter.Set("enabled", d.Bool("enabled")); if (!d.Bool("enabled")) _waiterInvites.Clear(); Save();
                }
                else if (path == "/api/waiter/revoke")
                {
                    var target = devs.Objs().FirstOrDefault(x => x.Str("id") == d.Str("id"));
                    // Revoking only clears active, so the record remains listed and its secret no
                    // longer authenticates.
                    if (target == null) throw new UserError("Cihaz bulunamadı."); target.Set("active", false); Save();
                }
                else if (path == "/api/waiter/rename")
                {
                    var target = devs.Objs().FirstOrDefault(x => x.Str("id") == d.Str("id") && x.Bool("active"));
                    if (target == null) throw new UserError("Cihaz bulunamadı.");
                    target.Set("name", ReadRestaurantText(d["name"], 60, true)); Save();
                }
                else if (path == "/api/waiter/permissions")
                {
                    var target = devs.Objs().FirstOrDefault(x => x.Str("id") == d.Str("id") && x.Bool("active"));
                    if (target == null) throw new UserError("Cihaz bulunamadı.");
                    // A partial update: the device starts from its effective permissions, so a
                    // device with none first receives explicit defaults, and only keys present in
                    // the request change.
                    var p = WaiterPermissions(target); foreach (var key in TerminalPermissionKeys) if (d.Has(key)) p.Set(key, d.Bool(key)); target.Set("permissions", p); Save();
                }
                else if (path == "/api/waiter/invite")
                {
                    AssertApplicationLicense49("garson");
                    if (!Waiter.Bool("enabled")) throw new UserError("Önce garson bağlantısını açın.");
                    var host = WaiterManagerHost() as Belrevex.Core.JObj ?? new Belrevex.Core.JObj();
                    if (U.B(host["error"])) throw new UserError(host.Str("error"));
                    // Invites need a listening host with a fingerprint and at least one address,
                    // because the terminal needs these to connect.
                    if (!U.B(host["fingerprint"]) || !host.Bool("listening")) throw new UserError("Bağlantı hazırlanıyor. Hazır olduğunda kod oluşturma düğmesi açılacak.");
                    if ((host.Arr("addresses") ?? new Belrevex.Core.JArr()).Count == 0) throw new UserError("Yerel ağ adresi bulunamadı. Kasayı Wi-Fi veya Ethernet ağına bağlayın.");
                    if (devs.Objs().Count(x => x.Bool("active")) >= 100) throw new UserError("En fazla 100 aktif garson cihazı kullanılabilir. Kullanılmayan bir cihazın yetkisini kaldırın.");
                    // Pending invites are capped at 100; they leave the list only by expiry, by
                    // pairing, or by disabling waiter access.
                    if (_waiterInvites.Count >= 100) throw new UserError("Bekleyen kodların süresinin dolmasını bekleyin.");
                    // The code is returned once and kept only as a hash for five minutes.
                    string code = NewWaiterSecret(); var invite = new Invite { Hash = WaiterHash(code), Expires = DateTime.UtcNow.AddMinutes(5) }; _waiterInvites.Add(invite);
                    c.SendJson(U.O("ok", true, "token", code, "expires", invite.Expires.ToString("o", U.Inv), "host", host), 200);
                    return true;
                }
                else throw new UserError("İşlem bulunamadı.");
            }
            else if (path != "/api/waiter/manage") throw new UserError("İşlem bulunamadı.");
            // The list leaves out secret and PIN hashes and reports only whether a PIN exists;
            // lastSeen is null when _waiterSeen has no entry for the device.
            var safe = new Belrevex.Core.JArr();
            foreach (Belrevex.Core.JObj d in devs.Objs())
            {
                string seen; _waiterSeen.TryGetValue(d.Str("id"), out seen);
                // A PIN change is flagged when a PIN hash exists but its stored length differs
                // from 2.
                safe.Add(U.O("id", d["id"], "name", d["name"], "username", d["username"], "pinConfigured", U.B(d["pinHash"]), "pinLength", 2L, "pinChangeRequired", U.B(d["pinHash"]) && U.I(d["pinLength"]) != 2, "active", d["active"], "pairedAt", d["pairedAt"], "lastSeen", seen, "permissions", WaiterPermissions(d)));
            }
            c.SendJson(U.O("ok", true, "enabled", Waiter["enabled"], "devices", safe, "host", WaiterManagerHost(), "pendingInvites", (long)_waiterInvites.Count, "maxDevices", 100L), 200);
            return true;
        }
        /// <summary>
        /// Information shown before login; username falls back to the device name when none is set.
        /// </summary>
        private Belrevex.Core.JObj TerminalInfo(Belrevex.Core.JObj d) { return U.O("ok", true, "deviceId", d["id"], "terminalName", d["name"], "username", U.B(d["username"]) ? d["username"] : d["name"], "pinConfigured", U.B(d["pinHash"]), "pinLength", 2L, "pinChangeRequired", U.B(d["pinHash"]) && U.I(d["pinLength"]) != 2, "businessName", Settings["businessName"]); }
        /// <summary>
        /// The matching keys are collected into a list first, so _termSessions is not changed while
        /// it is being enumerated.
        /// </summary>
        private void RemoveTerminalSessions(string id) { foreach (var key in _termSessions.Where(kv => kv.Value.DeviceId == id).Select(kv => kv.Key).ToList()) _termSessions.Remove(key); }
    }
}
