/*
 * Carries out a customer return from start to finish, plus a set of security helpers and
 * sector-record helpers that work on the shared App state. ReturnSale99 checks each requested line
 * against what was already returned and prorates its amount by the sale's overall ratio. It then
 * updates stock, the customer balance, shift totals and the sale's returned quantities, and saves.
 * After that it can issue a return invoice and print a slip built by ReturnReceipt99. The
 * authorization, password, login-limit and idle-session methods keep their state in shared
 * dictionaries and the session table, and the s22 methods create, clean, validate and upsert
 * numbered records.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Expects a body with saleId, lines of index and qty, and optional method, reason,
        /// einvoice and print flags. It replies with the return record, the updated sale, warnings
        /// and any print error. The method's own checks all run before the stock loop, so a
        /// rejected request leaves stock, balances and shift totals unchanged.
        /// </summary>
        private void ReturnSale99(Ctx c)
        {
            var b = c.Obj();
            var user = SessionUser(c);
            var by = user != null ? user.Str("displayName") : "";
            var sale = Arr("sales").Objs().FirstOrDefault(s => s.Str("id") == b.Str("saleId")) ?? throw new UserError("Satış bulunamadı ya da arşivde.");
            if (sale.Bool("cancelled")) throw new UserError("İptal edilmiş satışta iade yapılamaz.");
            var items = (sale.Arr("items") ?? new JArr()).Objs().ToList();
            // returnedQty runs parallel to items and holds the quantity already returned for each
            // item. It is padded with zeros so every item index has a slot, including on a first
            // return when the array has just been created.
            var rq = sale.ArrOrNew("returnedQty");
            while (rq.Count < items.Count) rq.Add(0.0);
            double saleSubtotal = items.Sum(x => x.Num("total"));
            double saleGrand = sale.Num("total");
            // The ratio spreads sale-level adjustments over the lines. For example, item totals
            // summing to 100 with a sale total of 90 give 0.9, so each line refunds 90% of its
            // share. A zero subtotal falls back to 1.
            double ratio = saleSubtotal > 0 ? saleGrand / saleSubtotal : 1;
            var lines = new JArr();
            double total = 0;
            var used = new List<KeyValuePair<int, double>>();
            foreach (var ln in (b.Arr("lines") ?? new JArr()).Objs())
            {
                int idx = U.I(ln["index"]);
                double uq = Math.Round(ln.Num("qty"), 3);
                // Lines with an out-of-range index or a quantity that is zero or below after
                // rounding to three decimals are skipped, not rejected.
                if (idx < 0 || idx >= items.Count || uq <= 0) continue;
                var it = items[idx];
                double left = Math.Round(it.Num("qty") - Json.ToNum(rq[idx]) - used.Where(t => t.Key == idx).Sum(t => t.Value), 3);
                if (left <= 0) throw new UserError(it.Str("name") + " daha önce iade edilmiş.");
                // The 0.0005 tolerance absorbs rounding at three decimals, so asking for 1.0004
                // when 1 is left still passes.
                if (uq > left + 0.0005) throw new UserError(it.Str("name") + " için en fazla " + left.ToString("0.###", U.Tr) + " " + it.Str("unit") + " iade edilebilir.");
                // The refund is proportional to the quantity returned. For example, an item total
                // of 30 for qty 3, with ratio 0.9, returning 2 gives 30 × 0.9 × 2 / 3 = 18. An
                // item qty of zero divides by 1 instead.
                double amt = R2s(it.Num("total") * ratio * uq / (it.Num("qty") == 0 ? 1 : it.Num("qty")));
                lines.Add(U.O("index", (long)idx, "productId", it.Str("productId"), "name", it.Str("name"), "barcode", it.Str("barcode"), "unit", it.Str("unit"), "qty", uq, "unitPrice", it.Num("unitPrice"), "vat", it.Num("vat"), "amount", amt, "cost", it.Num("cost")));
                total += amt;
                used.Add(new KeyValuePair<int, double>(idx, uq));
            }
            // A request in which every line was skipped stops here, before any state changes.
            if (lines.Count == 0) throw new UserError("İade edilecek ürün ve adet seçin.");
            // kalan satır varsa tamamlanmamış say
            bool full = true;
            // The sale counts as fully returned only when every item's quantity, minus earlier
            // returns, minus this request's quantities, is within 0.0005 of zero. The returnedQty
            // values are still the old ones at this point.
            for (int i = 0; i < items.Count; i++) if (items[i].Num("qty") - Json.ToNum(rq[i]) - used.Where(t => t.Key == i).Sum(t => t.Value) > 0.0005) { full = false; break; }
            if (full)
            {
                // tam iadede tutarı net fiş toplamına getir
                double want = R2s(saleGrand - sale.Num("returnTotal"));
                // Rounding each line can leave cents over. When the gap to the remaining
                // refundable total is under 0.05, it is added to the last line so the sale's
                // returns add up exactly to its grand total. For example, want 10.00 and computed
                // 9.99 gives d 0.01 on the last line. Larger gaps are left as computed.
                double d = R2s(want - total);
                if (Math.Abs(d) < 0.05 && lines.Count > 0) { var last = (JObj)lines[lines.Count - 1]; last.Set("amount", R2s(last.Num("amount") + d)); total = want; }
            }
            total = R2s(total);
            string method = b.Str("method");
            // A missing or unknown method falls back to the sale's own payment type, and any other
            // payment type becomes cash.
            if (!U.In(method, "Nakit", "Kart", "Veresiye", "Yemek kartı")) method = sale.Str("payment") == "Kart" ? "Kart" : sale.Str("payment") == "Veresiye" ? "Veresiye" : sale.Str("payment") == "Yemek kartı" ? "Yemek kartı" : "Nakit";
            // A credit refund needs the sale's customer, and this lookup fails before any state is
            // touched.
            JObj cust = null; if (method == "Veresiye") { cust = FindCustomer(sale.Str("customerId")) ?? throw new UserError("Veresiyeden düşmek için satışta müşteri olmalı; nakit ya da kart seçin."); }
            string reason = ReadRestaurantText(b["reason"], 160, false);
            if (reason.Length == 0) reason = "Müşteri iadesi";
            // ---- stok ----
            foreach (var ln in lines.Objs())
            {
                var p = FindProduct(ln.Str("productId"));
                // Stock is restored, with a logged movement, only for products that can still be
                // found. A product that is not found is still refunded but gets no stock change.
                if (p != null) { p.Set("stock", Math.Round(p.Num("stock") + ln.Num("qty"), 3)); AddStockMovement(p.Str("id"), ln.Num("qty"), "İade", "Kısmi iade · " + reason, sale.Str("receiptNo")); }
            }
            // A credit refund lowers what the customer owes by the refund total.
            if (cust != null) cust.Set("balance", R2s(cust.Num("balance") - total));
            var sh = ActiveShift();
            // With no active shift, no shift totals change and the return records an empty
            // shiftId. Otherwise the bucket for the refund method is reduced, and the shift's
            // returnTotal always grows.
            if (sh != null)
            {
                if (method == "Nakit") sh.Set("expectedCash", R2s(sh.Num("expectedCash") - total));
                if (method == "Kart") sh.Set("cardTotal", R2s(sh.Num("cardTotal") - total));
                if (method == "Veresiye") sh.Set("creditTotal", R2s(sh.Num("creditTotal") - total));
                if (method == "Yemek kartı") MealShift106(sh, sale.Str("mealBrand"), -total);
                sh.Set("returnTotal", R2s(sh.Num("returnTotal") + total));
            }
            // Returned quantities are added only here, after the full-return check and the
            // per-line caps have used the earlier values.
            foreach (var u in used) rq[u.Key] = Math.Round(Json.ToNum(rq[u.Key]) + u.Value, 3);
            sale.Set("returnTotal", R2s(sale.Num("returnTotal") + total));
            if (full) sale.Set("fullyReturned", true);
            State.Set("returnSeq", (long)(U.I(State["returnSeq"]) + 1));
            string no = "I" + U.I(State["returnSeq"]).ToString("000000", U.Inv);
            var ret = U.O("id", U.NewId(), "returnNo", no, "date", U.NowIso(), "saleId", sale.Str("id"), "receiptNo", sale.Str("receiptNo"), "saleDate", sale.Str("date"), "items", lines, "total", total, "method", method, "reason", reason, "customerId", sale.Str("customerId"), "customerName", sale.Str("customerName"), "cashierName", by, "shiftId", sh != null ? sh.Str("id") : "");
            if (sale.Str("restaurantOrderId").Length > 0) ret.Set("restaurantOrderId", sale.Str("restaurantOrderId"));
            Arr("saleReturns").Add(ret);
            var warnings = new List<string>();
            var prov = sale.Obj("okc39");
            // Warnings only inform the caller; they never block the return.
            if (prov != null && prov.Str("status") == "done") warnings.Add("Bu satışın yazarkasa fişi var: iadeyi yazarkasa / gider pusulası ile de kayda geçirin.");
            if (U.I(sale["pointsEarned"]) > 0 || sale.Num("couponDiscount") > 0 || sale.Num("giftPaid") > 0) warnings.Add("Puan, kupon ve hediye çeki kısmi iadede geri alınmaz.");
            // The return is saved before the invoice step, so a failure there cannot undo it.
            Save();
            // ---- e-Fatura ----
            if (b.Bool("einvoice") && sale.Str("invoiceId").Length > 0)
            {
                // The return invoice is tried only when requested and when the sale has an
                // invoice. Its errors become warnings, and the return stays recorded either way.
                try
                {
                    var inv = JArrExt.FindByIdCi(InitializeF26().ArrOrNew("invoices"), sale.Str("invoiceId")) ?? throw new UserError("Satışın faturası bulunamadı.");
                    var fitems = new JArr();
                    foreach (var ln in lines.Objs())
                    {
                        int idx = U.I(ln["index"]);
                        // SaleItem kalemi, faturanın kalem dizinine çevrilir (boş kalemler atlanmış olabilir)
                        int mapped = -1; int cnt = 0; for (int i2 = 0; i2 < items.Count; i2++) { if (items[i2].Num("qty") <= 0) continue; if (i2 == idx) { mapped = cnt; break; } cnt++; } if (mapped >= 0) fitems.Add(U.O("index", (long)mapped, "qty", ln.Num("qty")));
                    }
                    NvReady();
                    // The invoice call is given the return id. Its invoice id, invoice number and
                    // document number are then copied onto the return.
                    var r = ReturnInvoice99(U.O("id", inv.Str("id"), "lines", fitems, "reason", reason, "saleReturnId", ret.Str("id")), by);
                    ret.Set("invoiceId", r.Str("invoiceId")).Set("invoiceNo", r.Str("invoiceNo"));
                    var ed = r.Obj("edoc");
                    if (ed != null && ed.Str("number").Length > 0) ret.Set("edocNumber", ed.Str("number"));
                    // The invoice message is placed first among the warnings.
                    warnings.Insert(0, r.Str("message"));
                }
                catch (NvError ex) { warnings.Add("İade faturası kesilemedi: " + ex.Message); }
                catch (UserError ex) { warnings.Add("İade faturası kesilemedi: " + ex.Message); }
                // Saved again so the invoice fields now on the return are stored.
                Save();
            }
            string printError = "";
            // Printing runs last. A print failure is sent back as printError instead of failing
            // the request.
            if (b.Bool("print")) { try { SendReceipt(ReturnReceipt99(ret, sale), "BelvaTor İade " + no, false); } catch (Exception ex) { printError = ex.Message; } }
            c.SendJson(U.O("ok", true, "ret", ret, "sale", sale, "warnings", new JArr(warnings.Cast<object>()), "printError", printError));
        }
        /// <summary>
        /// Builds the return slip as text rows sized to the receipt width. Each Field assignment
        /// tags the rows added after it. Item amounts are printed as negatives, and a credit refund
        /// is described as taken off the customer's debt instead of showing the method name.
        /// </summary>
        private BelrevexReceiptRow76[] ReturnReceipt99(JObj ret, JObj sale)
        {
            var b2 = ReceiptColumns();
            var divider = Rep(ReceiptLineChar(), b2);
            var rows2 = new BelrevexReceiptRows76();
            var s = Settings;
            rows2.Field = "businessName"; AddCentered(rows2, s.Str("businessName").ToUpper(U.Tr), b2);
            if (SettingBool("receiptShowAddress", true) && !string.IsNullOrWhiteSpace(s.Str("address"))) { rows2.Field = "address"; AddCentered(rows2, s.Str("address"), b2); }
            rows2.Field = ""; rows2.Add("");
            rows2.Field = "title"; AddCentered(rows2, "İADE FİŞİ", b2);
            // A date that cannot be parsed falls back to the current time; the same applies to the
            // sale date below.
            DateTime d = U.ParseDate(ret["date"], DateTime.Now);
            rows2.Field = "date"; AddPair(rows2, "TARİH", d.ToString("dd.MM.yyyy HH:mm", U.Inv), b2);
            rows2.Field = "receiptNo"; AddPair(rows2, "İADE NO", ret.Str("returnNo"), b2);
            // This row keeps the receiptNo tag set just before it.
            AddPair(rows2, "SATIŞ FİŞİ", ret.Str("receiptNo") + " · " + U.ParseDate(sale["date"], DateTime.Now).ToString("dd.MM.yyyy", U.Inv), b2);
            if (ret.Str("cashierName").Length > 0) { rows2.Field = "cashier"; foreach (var l in WrapReceiptText("KASİYER: " + ret.Str("cashierName"), b2)) rows2.Add(l); }
            rows2.Field = "divider"; rows2.Add(divider);
            foreach (var ln in ret.Arr("items").Objs())
            {
                rows2.Field = "itemName"; foreach (var l in WrapReceiptText(ln.Str("name"), b2)) rows2.Add(l);
                rows2.Field = "itemDetail"; AddPair(rows2, Tf("{0:0.###} {1}", ln.Num("qty"), ln.Str("unit")), Tf("-{0:0.00} TL", ln.Num("amount")), b2);
            }
            rows2.Field = "divider"; rows2.Add(divider);
            rows2.Field = "total"; AddPair(rows2, "İADE TOPLAMI", Tf("{0:0.00} TL", ret.Num("total")), b2);
            rows2.Field = "payment"; AddPair(rows2, "İADE ŞEKLİ", ret.Str("method") == "Veresiye" ? "Veresiye borcundan düşüldü" : ret.Str("method"), b2);
            if (ret.Str("customerName").Length > 0) { rows2.Field = "customer"; AddPair(rows2, "Müşteri", ret.Str("customerName"), b2); }
            if (ret.Str("reason").Length > 0) { rows2.Field = "note"; foreach (var l in WrapReceiptText("Neden: " + ret.Str("reason"), b2)) rows2.Add(l); }
            if (ret.Str("edocNumber").Length > 0) { rows2.Field = "note"; AddPair(rows2, "İade faturası", ret.Str("edocNumber"), b2); }
            // A blank signature line for the person receiving the refund follows the totals.
            rows2.Field = "divider"; rows2.Add(divider); rows2.Field = ""; rows2.Add(""); AddPair(rows2, "Teslim alan imza:", "", b2); rows2.Add(""); rows2.Add("");
            rows2.Field = "legal"; AddCentered(rows2, LegalReceiptText, b2);
            return rows2.ToArray();
        }
        // ---------- Yetki (v36, §14) ----------
        private bool IsAdmin36(Ctx c) { var u = SessionUser(c); return u != null && U.Eq(u.Str("role"), "Yönetici"); }
        /// <summary>
        /// Checks run in order. Terminal capture, open paths and administrators pass at once.
        /// Otherwise these are refused and logged: admin-only paths, non-GET calls to the backup
        /// location and waiter paths, and product edits when cashierProductEdit is off. Every other
        /// request goes on to K15AssertEndpoint.
        /// </summary>
        public void AssertEndpointRole36(Ctx c, string path, string method)
        {
            if (c.TerminalCapture) return;
            if (U.In(path, OpenPaths)) return;
            if (IsAdmin36(c)) return;
            bool nonAdmin = AdminOnly36.Contains(path) || (path == "/api/backup/location" && method != "GET") || (path.StartsWith("/api/waiter/", StringComparison.Ordinal) && method != "GET") || (ProductEdit36.Contains(path) && !SettingBool("cashierProductEdit", true));
            if (nonAdmin) { AddSecurityAudit36(c, "Yetkisiz işlem denemesi", path); throw new UserError("Bu işlem için yönetici yetkisi gereklidir."); }
            K15AssertEndpoint(c, path);
        }
        /// <summary>
        /// Appends a security event and saves. Any failure is caught so that logging never changes
        /// what the caller does.
        /// </summary>
        private void AddSecurityAudit36(Ctx c, string action, string detail)
        {
            try
            {
                var u = SessionUser(c);
                var log = Arr("securityLog36");
                log.Add(U.O("id", U.NewId(), "date", U.NowIso(), "user", u != null ? u.Str("displayName") : "", "userId", u != null ? u.Str("id") : "", "action", action, "detail", detail));
                // Only the newest 5000 entries are kept, so at 5001 entries the oldest one is
                // dropped.
                if (log.Count > 5000) { var xs = log.ToList(); log.ReplaceAll(xs.GetRange(xs.Count - 5000, 5000)); }
                Save();
            }
            catch { /* denetim kaydı hata üretmesin */ }
        }
        // ---------- Durum sızıntı temizliği (v36, §14) ----------
        private static JObj Without36(JObj src, params string[] skip)
        {
            // Builds a new object with every key of src except those named in skip; src itself is
            // not changed.
            var o = new JObj(src.Count);
            foreach (var kv in src) if (Array.IndexOf(skip, kv.Key) < 0) o.SetRaw(kv.Key, kv.Value);
            return o;
        }
        /// <summary>
        /// Rewrites the public snapshot in place. Some sections are replaced with empty containers,
        /// and others are rebuilt from State with private fields removed, such as user salts,
        /// hashes and PIN hashes, device token hashes, accounting integrations and the kiosk token.
        /// </summary>
        private void SanitizePublicState36(JObj ps)
        {
            if (ps.Has("kasa37")) ps.SetRaw("kasa37", new JObj());
            if (ps.Has("barcodeNames42")) ps.SetRaw("barcodeNames42", new JObj());
            if (ps.Has("barcodeNames43")) ps.SetRaw("barcodeNames43", new JObj());
            if (ps.Has("poolContrib43")) ps.SetRaw("poolContrib43", new JArr());
            if (ps.Has("kasaClient37")) ps.SetRaw("kasaClient37", new JObj());
            var m = State.Obj("mobile90");
            if (m != null)
            {
                var mp = Without36(m, "users", "devices");
                var users = new JArr(); foreach (var u in (m.Arr("users") ?? new JArr()).Objs()) users.AddRaw(Without36(u, "salt", "hash", "pinHash"));
                var devices = new JArr(); foreach (var d in (m.Arr("devices") ?? new JArr()).Objs()) devices.AddRaw(Without36(d, "tokenHash"));
                mp.SetRaw("users", users); mp.SetRaw("devices", devices);
                ps.SetRaw("mobile90", mp);
            }
            var acc = State.Obj("acc69");
            // acc69 is rebuilt only when it has integrations; otherwise ps keeps whatever it
            // already held.
            if (acc != null && acc.Obj("integrations") != null) ps.SetRaw("acc69", Without36(acc, "integrations"));
            if (ps.Has("online99")) ps.SetRaw("online99", new JObj());
            var f = State.Obj("f26");
            if (f != null && f.Obj("kiosk") != null) { var fp = Without36(f, "kiosk"); fp.SetRaw("kiosk", Without36(f.Obj("kiosk"), "token")); ps.SetRaw("f26", fp); }
        }
        // ---------- Parola karması ve giriş denemesi sınırı (v36, §14) ----------
        public static string PasswordHash36(string pw)
        {
            // Produces p2$iterations$salt$hash from a fresh random 16-byte salt and a 32-byte
            // PBKDF2-SHA256 key, both in Base64. VerifyPassword36 parses this same layout.
            var salt = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(pw ?? "", salt, PwIter36, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return "p2$" + PwIter36 + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(kdf.GetBytes(32));
        }
        public static bool VerifyPassword36(string pw, string stored)
        {
            stored = stored ?? "";
            // A stored value without the p2$ prefix is checked against HashText of the password
            // with a fixed-time string compare. An empty stored value never matches.
            if (!stored.StartsWith("p2$", StringComparison.Ordinal)) return stored.Length > 0 && FixedEq36(HashText(pw ?? ""), stored);
            var parts = stored.Split('$');
            if (parts.Length != 4) return false;
            // A stored value must have exactly four parts. Its iteration count must lie between
            // 1000 and 2,000,000, which limits how much work one stored value can ask for.
            int iter; if (!int.TryParse(parts[1], out iter) || iter < 1000 || iter > 2000000) return false;
            byte[] salt, hash;
            try { salt = Convert.FromBase64String(parts[2]); hash = Convert.FromBase64String(parts[3]); } catch { return false; }
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(pw ?? "", salt, iter, System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var got = kdf.GetBytes(hash.Length);
                // The length difference is folded into diff and every byte pair is compared, so
                // the loop does not stop at the first mismatch.
                int diff = got.Length ^ hash.Length;
                for (int i = 0; i < got.Length && i < hash.Length; i++) diff |= got[i] ^ hash[i];
                return diff == 0;
            }
        }
        /// <summary>
        /// Caches VerifyPassword36 results, keyed by the password and the stored value joined with
        /// a U+0001 separator. Once the cache holds more than 200 entries it is cleared before the
        /// new result is added. The lock is not held during verification, so two callers may verify
        /// the same pair at once, which only repeats work.
        /// </summary>
        public static bool IsPassword36(string pw, string stored)
        {
            string key = (pw ?? "") + "\u0001" + (stored ?? "");
            bool cached;
            lock (_pwCache36) { if (_pwCache36.TryGetValue(key, out cached)) return cached; }
            bool ok = VerifyPassword36(pw, stored);
            lock (_pwCache36) { if (_pwCache36.Count > 200) _pwCache36.Clear(); _pwCache36[key] = ok; }
            return ok;
        }
        private static bool FixedEq36(string a, string b) { int diff = a.Length ^ b.Length; for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i]; return diff == 0; }
        public void AssertLoginAllowed36(string username)
        {
            // A username with five or more failures in the last 15 minutes is refused. Older
            // failures are pruned on each check, and a null username is tracked as the empty
            // string.
            List<DateTime> fails; if (!_loginFails36.TryGetValue(username ?? "", out fails)) return;
            var now = DateTime.UtcNow;
            fails.RemoveAll(t => (now - t).TotalMinutes > 15);
            if (fails.Count >= 5) throw new UserError("Çok fazla hatalı parola denemesi. Birkaç dakika sonra tekrar deneyin.");
        }
        public void LoginFailed36(string username)
        {
            List<DateTime> fails;
            // Each failure adds a timestamp here, and LoginOk36 drops the whole list after a
            // successful login.
            if (!_loginFails36.TryGetValue(username ?? "", out fails)) { fails = new List<DateTime>(); _loginFails36[username ?? ""] = fails; }
            fails.Add(DateTime.UtcNow);
        }
        public void LoginOk36(string username) { _loginFails36.Remove(username ?? ""); }
        // ---------- Oturum boştayken otomatik kapanma (v36, §14) ----------
        public bool SessionExpired36(string token)
        {
            // The idle limit is 12 hours unless sessionIdleHours is between 1 and 168. A token
            // last seen longer ago than the limit is removed from tracking and from Sessions and
            // reported as expired. Otherwise its last-seen time is refreshed, and a token seen for
            // the first time starts its clock now.
            DateTime last; var now = DateTime.UtcNow; double hours = 12;
            try { double h = U.D(Settings["sessionIdleHours"]); if (h >= 1 && h <= 168) hours = h; } catch { /* varsayılan 12 */ }
            if (_sessionSeen36.TryGetValue(token, out last)) if ((now - last).TotalHours > hours) { _sessionSeen36.Remove(token); Sessions.Remove(token); return true; }
            _sessionSeen36[token] = now;
            return false;
        }
        /// <summary>
        /// Looks up a kind by its trimmed, lower-cased id. Each Kinds22 entry holds id, base and
        /// name, in that order.
        /// </summary>
        private static string[] Kind22(string kind) { kind = (kind ?? "").Trim().ToLowerInvariant(); return Kinds22.FirstOrDefault(k => k[0] == kind); }
        public static bool IsKind22(string kind) { return Kind22(kind) != null; }
        public static string SectorBase22(string kind) { var k = Kind22(kind); return k != null ? k[1] : ""; }
        public static string KindName22(string kind) { var k = Kind22(kind); return k != null ? k[2] : ""; }
        public static JArr KindList22() { var a = new JArr(); foreach (var k in Kinds22) a.Add(U.O("id", k[0], "base", k[1], "name", k[2])); return a; }
        /// <summary>
        /// A valid businessKind wins, then a valid businessSector, and otherwise the result is
        /// empty.
        /// </summary>
        public string BusinessKind22()
        {
            string kind = Settings.Str("businessKind");
            if (IsKind22(kind)) return kind;
            string sector = Settings.Str("businessSector");
            return IsKind22(sector) ? sector : "";
        }
        /// <summary>
        /// Creates the s22 section, each collection, seq and config on first use, and fills in any
        /// that are missing later, so callers can rely on them existing.
        /// </summary>
        public JObj InitializeS22()
        {
            var s = State.ObjOrNew("s22");
            foreach (var c in S22Cols) if (!s.Has(c)) s.Set(c, new JArr());
            if (!s.Has("seq")) s.Set("seq", new JObj());
            if (!s.Has("config")) s.Set("config", new JObj());
            return s;
        }
        /// <summary>
        /// Normalizes record data recursively. Integers become long, NaN and infinities become 0,
        /// and strings lose NUL characters and may hold at most 2000 characters. Objects may have
        /// at most 80 keys and keep only keys of 1 to 40 letters, digits or underscores; arrays may
        /// have at most 300 items. Containers at depth 3 become null: in item.a.b.c, an object c is
        /// dropped. Any other value type is written as a string.
        /// </summary>
        private static object S22Clean(object v, int depth)
        {
            if (v == null) return null;
            if (v is bool) return v;
            if (v is long || v is int) return Convert.ToInt64(v);
            if (v is double || v is float || v is decimal) { var d = Convert.ToDouble(v); return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d; }
            if (v is string s) { s = s.Replace("\0", ""); if (s.Length > 2000) throw new UserError("Girilen yazı çok uzun (en fazla 2000 karakter)."); return s; }
            if (depth >= 3) return null;
            if (v is JObj o)
            {
                if (o.Keys.Count > 80) throw new UserError("Kayıtta çok fazla alan var.");
                var r = new JObj();
                foreach (var k in o.Keys) if (k.Length > 0 && k.Length <= 40 && U.Match(k, "^[A-Za-z0-9_]+$")) r.Set(k, S22Clean(o[k], depth + 1));
                return r;
            }
            if (v is JArr arr)
            {
                if (arr.Count > 300) throw new UserError("Listede çok fazla satır var.");
                var r = new JArr(); foreach (var x in arr) r.Add(S22Clean(x, depth + 1)); return r;
            }
            return Json.ToStr(v);
        }
        /// <summary>
        /// A record is capped at 64 KiB when serialized, and a collection at 50000 records before a
        /// new one is added. New records get an id, creation stamps and, for collections that have
        /// a prefix, a number of the form prefix-000001 from the per-collection counter in seq.
        /// Existing records keep their id, creation fields, number and sale links from the stored
        /// copy.
        /// </summary>
        private JObj S22Save(string col, JObj item, string uname)
        {
            var s = InitializeS22();
            var a = s.ArrOrNew(col);
            var o = (S22Clean(item, 0) as JObj) ?? new JObj();
            if (Json.Write(o).Length > 65536) throw new UserError("Kayıt çok büyük.");
            // The item counts as an update only when its id passes U.B and a matching record
            // exists; otherwise it is saved as new with a fresh id.
            var ex = U.B(o["id"]) ? a.FindByIdCi(o.Str("id")) : null;
            if (ex == null)
            {
                if (a.Count >= 50000) throw new UserError("Bu bölümde kayıt sınırına ulaşıldı. Eski kayıtları silin.");
                o.Set("id", U.NewId()).Set("createdAt", U.NowIso()).Set("createdBy", uname);
                string pre;
                if (S22Prefix.TryGetValue(col, out pre)) { var sq = s.ObjOrNew("seq"); long nx = U.I(sq[col]) + 1; sq.Set(col, nx); o.Set("no", pre + "-" + nx.ToString("000000", U.Inv)); }
            }
            else
                foreach (var k in new[] { "id", "createdAt", "createdBy", "no", "saleId", "saleNo" }) if (ex.Has(k)) o.Set(k, ex[k]);
            o.Set("updatedAt", U.NowIso()).Set("updatedBy", uname);
            S22Validate(col, o);
            Upsert(a, o);
            return o;
        }
        /// <summary>
        /// Required-field checks for each collection; a collection not listed passes unchecked. A
        /// customerId can stand in for a typed customer name.
        /// </summary>
        private void S22Validate(string col, JObj o)
        {
            Func<string, string> S = k => o.Str(k).Trim();
            switch (col)
            {
                case "appointments":
                    if (S("date").Length < 10 || S("time").Length < 4) throw new UserError("Randevu tarihini ve saatini seçin.");
                    if (S("customerName").Length == 0 && !U.B(o["customerId"])) throw new UserError("Müşteri adını yazın.");
                    break;
                case "workorders": if (S("customerName").Length == 0 && !U.B(o["customerId"])) throw new UserError("Müşteri adını yazın."); break;
                case "members":
                    if (S("customerName").Length == 0 && !U.B(o["customerId"])) throw new UserError("Üyenin adını yazın.");
                    if (S("endDate").Length < 10) throw new UserError("Üyelik bitiş tarihini seçin.");
                    break;
                case "pets": if (S("name").Length == 0) throw new UserError("Hayvanın adını yazın."); break;
                case "rooms": if (S("name").Length == 0) throw new UserError("Oda adını / numarasını yazın."); break;
                case "stays":
                    if (!U.B(o["roomId"])) throw new UserError("Odayı seçin.");
                    if (S("guestName").Length == 0) throw new UserError("Misafir adını yazın.");
                    break;
                case "parking": if (S("plate").Length < 2) throw new UserError("Plakayı yazın."); break;
                case "deposits": if (!U.B(o["customerId"]) && S("customerName").Length == 0) throw new UserError("Müşteriyi seçin."); break;
                case "lots":
                    if (FindProduct(S("productId")) == null) throw new UserError("Ürünü seçin.");
                    // When an expiry is given, it must have the shape yyyy-mm-dd; only the shape
                    // is checked.
                    if (S("expiry").Length > 0 && !U.Match(S("expiry"), @"^\d{4}-\d{2}-\d{2}$")) throw new UserError("Son kullanma tarihi geçersiz.");
                    if (o.Num("qty") < 0) throw new UserError("Miktar eksi olamaz.");
                    break;
                case "prescriptions": if (S("no").Length == 0 && S("rxNo").Length == 0) throw new UserError("Reçete numarasını yazın."); break;
            }
        }
        /// <summary>
        /// Copies lot, expiry, serialNo and gtin from ri onto item when they are not blank, trimmed
        /// and cut to 40 characters. A blank value leaves item's existing value as it is.
        /// </summary>
        private void S22ItemTrace(JObj ri, JObj item)
        {
            foreach (var k in new[] { "lot", "expiry", "serialNo", "gtin" })
            {
                var v = ri.Str(k).Trim(); if (v.Length == 0) continue;
                if (v.Length > 40) v = v.Substring(0, 40);
                item.Set(k, v);
            }
        }
    }
}
