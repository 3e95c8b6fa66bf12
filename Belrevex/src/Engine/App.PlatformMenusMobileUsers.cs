/*
 * Keeps POS products in step with online delivery platforms and manages handset users and pairing
 * for the mobile apps. A platform menu is read into rows that are recorded as seen, and the "map"
 * operation ties each row key to a POS product id. Those mapping keys then drive availability
 * switching across every ready platform and price pushes to "tgo", which keep a ledger of sent
 * prices and a list of pending batch ids in the platform's config. The mobile part holds users and
 * devices in the state's "mobile90" object and keeps sessions and pairing invites in memory.
 * Password changes, deactivation and removal end a user's sessions. Invites need an active user
 * with that app enabled and a listening host with a TLS fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belrevex.Core;
namespace Belrevex.Engine {
    public sealed partial class App : IDisposable {

        /* ---- Online portals, delivery platforms and mobile access ---- */
        // Reads the platform's menu and records every item as seen, sorted by name.
        private List<JObj> MenuFetch99(string mk) {
            // Each branch fills the same row shape (id, name, price, active), so the recording and
            // sorting steps at the end work for every platform.
            var mp = MpConf(mk); var list = new List<JObj>();
            if (mk == "tgo") {
                if (mp.Str("storeId").Length == 0) throw new UserError("Önce Trendyol Go restoran ID’sini girin (Bağlantıyı test et listeler).");
                // A response that is not an object, or that has no "products" array, yields an
                // empty menu instead of an error.
                var data = (TgoCall(mp, "GET", "/product/meal/suppliers/{sid}/stores/" + Uri.EscapeDataString(mp.Str("storeId")) + "/products", null) as JObj ?? new JObj()).Arr("products") ?? new JArr();
                foreach (var p in data.Objs()) list.Add(U.O(new object[] { "id", Json.ToStr(p["id"]), "name", p.Str("name"), "price", p.Num("sellingPrice"), "active", p.Str("status") == "ACTIVE" }));
            } else if (mk == "getir") {
                var data = GetirCall(mp, "GET", "/restaurants/menu", null);
                // The menu arrives as a nested tree, so walk recurses through every array and
                // object and takes any object with an id, a name and a price field as an item; the
                // ids set keeps an item that appears twice from being listed twice.
                var ids = new HashSet<string>(); Action<object> walk = null;
                walk = (Action<object>)(x => {
                    var o = x as JObj; var arr = x as JArr;
                    if (arr != null) { foreach (var v in arr) walk(v); return; }
                    if (o == null) return;
                    // An item may carry its key as "id" or as "_id"; "id" wins when both are
                    // present.
                    var id = o.Str("id"); if (id.Length == 0) id = o.Str("_id");
                    // A name given as an object is read from its "tr" entry; a plain value is
                    // turned to text.
                    var nv = o["name"]; var name = nv is JObj ? ((JObj)nv).Str("tr") : Json.ToStr(nv);
                    // A row with no status counts as active, and otherwise only status 100 does;
                    // this is the same code that MenuSetAvail99 writes for "available".
                    if (id.Length > 0 && name.Length > 0 && (o.Has("price") || o.Has("struckPrice")) && ids.Add(id)) list.Add(U.O(new object[] { "id", id, "name", name, "price", o.Num("price"), "active", !o.Has("status") || U.I(o["status"]) == 100 }));
                    // Name objects are not descended into, so a localized name is never read as a
                    // menu item.
                    foreach (var kv in o) if (kv.Value is JArr || (kv.Value is JObj && kv.Key != "name")) walk(kv.Value);
                });
                walk(data);
            } else {
                // Other platforms are not read from the platform here: the rows come from the
                // productSeen ledger, which holds items seen earlier, and they are always shown as
                // active.
                foreach (var kv in mp.ObjOrNew("productSeen")) { var o = kv.Value as JObj; if (o != null) list.Add(U.O(new object[] { "id", o.Str("id"), "name", o.Str("name"), "price", o.Num("price"), "active", true })); }
            }
            // Every listed row is recorded as seen before sorting, which keeps the ledger used by
            // the id and price lookups current.
            foreach (var x in list) MenuSeen99(mk, x.Str("id"), x.Str("name"), x.Num("price"));
            return list.OrderBy(x => x.Str("name"), StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)).ToList();
        }

        // Returns the external menu IDs mapped to a product, preferring the platform id
        // recorded for a mapping key over the key itself.
        private List<string> MenuExtIds99(string mk, string productId) {
            // productMap maps a lower-cased row key to a POS product id; several keys may point to
            // the same product.
            var mp = MpConf(mk); var seen = mp.ObjOrNew("productSeen"); var ids = new List<string>();
            foreach (var kv in mp.ObjOrNew("productMap"))
                if (U.Eq(Json.ToStr(kv.Value), productId) && kv.Key.Length > 0) { var info = seen.Obj(kv.Key); var id = info != null && info.Str("id").Length > 0 ? info.Str("id") : kv.Key; ids.Add(id); }
            // Distinct removes repeats when two mapping keys resolve to the same platform id.
            return ids.Distinct().ToList();
        }

        // Sets availability using each platform's own identifiers.
        private void MenuSetAvail99(string mk, List<string> ids, bool available) {
            // Each id gets its own call for "tgo" and "getir"; an error stops the loop, ids
            // already sent stay changed, and the caller files the platform under faults.
            var mp = MpConf(mk);
            if (mk == "tgo") {
                if (mp.Str("storeId").Length == 0) throw new UserError("Trendyol Go restoran ID’si girilmemiş.");
                foreach (var id in ids) TgoCall(mp, "PUT", "/product/meal/suppliers/{sid}/stores/" + Uri.EscapeDataString(mp.Str("storeId")) + "/products/" + Uri.EscapeDataString(id) + "/status", U.O(new object[] { "status", available ? "ACTIVE" : "PASSIVE" }));
            } else if (mk == "getir") {
                // 100 and 400 are the status codes this file uses for on and off sale; MenuFetch99
                // reads 100 as active.
                foreach (var id in ids) GetirCall(mp, "PUT", "/products/" + Uri.EscapeDataString(id) + "/status", U.O(new object[] { "status", available ? 100L : 400L }));
            } else {
                // Platforms other than "tgo" and "getir" receive all ids in one relayed request.
                YsRelay("/api/ys/items", U.O(new object[] { "items", new JArr(ids.Cast<object>()), "available", available }));
            }
        }

        /* The POS-level switch: one touch sells a dish out (or back in) on every ready
           platform it is mapped on. Dishes sold out somewhere are kept in the offline
           list; a product mapped on no platform at all is never guessed, and it is named
           plainly instead of pretending everything happened. */
        private JObj MenuAvailAll99(string productId, bool available) {
            // The product must exist first, since its name is used in the offline entry and in
            // every message.
            var pr = FindProduct(productId); if (pr == null) throw new UserError("Ürün bulunamadı.");
            var done = new List<string>(); var faults = new List<string>(); var unmapped = new List<string>();
            foreach (var mk in OnlinePlatforms99) {
                // A platform that is not ready is skipped silently and is not listed as unmapped.
                if (!OnlineReady99(mk)) continue;
                var ids = MenuExtIds99(mk, productId);
                // A product with no mapping on a ready platform is reported by label and left
                // alone there; no name match is attempted.
                if (ids.Count == 0) { unmapped.Add(OnlineLabels99[mk]); continue; }
                try { MenuSetAvail99(mk, ids, available); done.Add(OnlineLabels99[mk]); }
                catch (UserError ex) { faults.Add(OnlineLabels99[mk] + ": " + ex.Message); }
            }
            var off = MpConf("menu99").ObjOrNew("offline");
            // The offline list changes only if at least one platform accepted the switch: going
            // back on sale removes the entry, going off sale stores the name and time.
            if (done.Count > 0) {
                if (available) off.Remove(productId);
                else off.Set(productId, U.O(new object[] { "name", pr.Str("name"), "at", U.NowIso() }));
            }
            // Saving comes before the checks below so the offline list persists even if an error
            // is thrown next.
            Save();
            // When every attempt failed, the combined errors are thrown; when nothing was
            // attempted at all, including when no platform is ready, the next line explains how to
            // map the product.
            if (done.Count == 0 && faults.Count > 0) throw new UserError(string.Join(" · ", faults));
            if (done.Count == 0) throw new UserError(pr.Str("name") + " hiçbir platformdaki ürünle eşleşmemiş. Entegrasyonlar › platform kartında “Menüyü eşleştir”i kullanın.");
            // The message lists the platforms done, then the failures and unmapped platforms; the
            // current offline list is returned for the UI.
            return U.O(new object[] { "message", pr.Str("name") + (available ? " satışa açıldı: " : " satışa kapatıldı: ") + string.Join(", ", done) + "." + (faults.Count > 0 ? " Yapılamayan: " + string.Join(" · ", faults) : "") + (unmapped.Count > 0 ? " Eşleşmemiş: " + string.Join(", ", unmapped) + "." : ""), "offline", off });
        }

        // Pushes only prices that differ from the last ones sent. Completed batches are
        // checked first: items that did not succeed leave the ledger, so they are sent
        // again with this batch.
        private string MenuPushPrices99() {
            // lastPrices maps a platform product id to the price last sent; productSeen supplies
            // the numeric id behind each mapping key.
            var mp = MpConf("tgo"); var sent = mp.ObjOrNew("lastPrices"); var seen = mp.ObjOrNew("productSeen");
            int confirmed = 0;
            // A copy of the pending list is iterated because finished batches are removed from it
            // inside the loop.
            foreach (var o in mp.ArrOrNew("pendingBatches").ToList()) {
                var bid = Json.ToStr(o); if (bid.Length == 0) continue;
                // A batch whose status cannot be read, or that is not yet COMPLETED, stays pending
                // and is checked again on the next push.
                JObj res; try { res = TgoCall(mp, "GET", "/product/meal/suppliers/{sid}/batch-requests/" + Uri.EscapeDataString(bid), null) as JObj; } catch (UserError) { continue; }
                if (res == null || res.Str("status") != "COMPLETED") continue;
                foreach (var it in (res.Arr("items") ?? new JArr()).Objs()) {
                    if (it.Str("status") == "SUCCESS") continue;
                    // The product id is read from requestItem, or from requestItem.request when
                    // the first is absent.
                    var ri = it.Obj("requestItem"); var pid = ri != null ? Json.ToStr(ri["productId"]) : "";
                    if (pid.Length == 0 && ri != null && ri.Obj("request") != null) pid = Json.ToStr(ri.Obj("request")["productId"]);
                    // Removing a failed id from the ledger makes the equality test below see it as
                    // changed, so it is sent again in this same push; confirmed counts those ids.
                    if (pid.Length > 0 && sent.Remove(pid)) confirmed++;
                }
                mp.ArrOrNew("pendingBatches").RemoveAll(x => Json.ToStr(x) == bid);
            }
            var items = new JArr(); var entries = new List<KeyValuePair<string, double>>();
            foreach (var kv in mp.ObjOrNew("productMap")) {
                var pr = FindProduct(Json.ToStr(kv.Value)); var info = seen.Obj(kv.Key); long pid;
                // A mapping is skipped when its product is gone, it was never seen, or the
                // platform id is not an integer, since the request carries the id as a number.
                if (pr == null || info == null || !long.TryParse(info.Str("id"), System.Globalization.NumberStyles.Integer, U.Inv, out pid)) continue;
                // Prices are rounded to cents and only positive prices are sent.
                var price = Math.Round(pr.Num("salePrice"), 2); if (price <= 0) continue;
                // Example: ledger 49.90, sale price 49.904 rounds to 49.9, the difference is under
                // 0.005 and the item is skipped; a sale price of 52.50 is sent.
                if (sent.Has(info.Str("id")) && Math.Abs(sent.Num(info.Str("id")) - price) < 0.005) continue;
                // Two mapping keys can resolve to the same platform id, and only the first one is
                // queued.
                if (entries.Any(x => x.Key == info.Str("id"))) continue;
                var o = U.O(new object[] { "productId", pid, "sellingPrice", price });
                // restaurantId is added only when storeId parses as an integer.
                long rid; if (long.TryParse(mp.Str("storeId"), System.Globalization.NumberStyles.Integer, U.Inv, out rid)) o.Set("restaurantId", rid);
                items.Add(o); entries.Add(new KeyValuePair<string, double>(info.Str("id"), price));
            }
            // Saving here keeps the ledger changes from the batch checks even when nothing new is
            // sent.
            if (items.Count == 0) { Save(); return "Trendyol Go’da değişen fiyat yok." + (confirmed > 0 ? " (" + confirmed.ToString() + " başarısız ürün yeniden denenecek.)" : ""); }
            int first = 0; var last = "";
            // Items go in chunks of 1000; for 2,350 items the posts carry 1000, 1000 and 350, and
            // first ends at 2350.
            for (int o2 = 0; o2 < items.Count; o2 += 1000) {
                // A response that is not an object becomes empty, so no batch id is recorded for
                // that chunk.
                var res = TgoCall(mp, "POST", "/product/meal/suppliers/{sid}/products/price", U.O(new object[] { "items", new JArr(items.Skip(o2).Take(1000)) })) as JObj ?? new JObj();
                last = res.Str("batchRequestId");
                if (last.Length > 0) mp.ArrOrNew("pendingBatches").Add(last);
                // Every sent price is remembered: a later push that repeats the same
                // figure is therefore skipped by the equality test above. Failed items
                // are dropped from this ledger when their batch is checked.
                foreach (var kv in entries.Skip(o2).Take(1000)) sent.Set(kv.Key, kv.Value);
                // Saving after each chunk keeps the ledger and batch ids of chunks already posted
                // if a later post throws.
                first += Math.Min(1000, items.Count - o2); Save();
            }
            // Only the id of the last chunk's batch is kept as lastPriceBatch; every batch id is
            // already in pendingBatches.
            mp.Set("lastPriceBatch", last).Set("lastPriceAt", U.NowIso()); Save();
            return first.ToString() + " ürünün fiyatı Trendyol Go’ya gönderildi" + (last.Length > 0 ? " (işlem " + last + ")" : "") + ". Sonucu bir sonraki gönderimde kontrol edilir; başarısız olanlar yeniden gider.";
        }

        private object MenuOp99(string mk, string op, JObj b) {
            // op picks the action: "menu" lists rows with their products, "map" saves mappings,
            // "prices" pushes prices; anything else throws.
            var mp = MpConf(mk);
            if (op == "menu") {
                var items = MenuFetch99(mk); var map = mp.ObjOrNew("productMap"); var o = new JArr();
                foreach (var x in items) {
                    // The row id is lower-cased because the "map" operation stores keys
                    // lower-cased, so lookups match whatever case the platform uses.
                    var id = x.Str("id").ToLowerInvariant(); var mapped = map.Str(id); var pr = mapped.Length > 0 ? FindProduct(mapped) : null; var auto = false;
                    // An unmapped row falls back to a match by product NAME; the guess is
                    // only shown, flagged as automatic, and is not saved to the mapping.
                    if (pr == null) { pr = MpFindProduct("", "", x.Str("name")); auto = pr != null; }
                    // productId and productName are empty when neither the mapping nor the name
                    // match finds a product.
                    o.Add(U.O(new object[] { "id", x.Str("id"), "name", x.Str("name"), "price", x.Num("price"), "active", x.Bool("active"), "productId", pr != null ? pr.Str("id") : "", "productName", pr != null ? pr.Str("name") : "", "auto", auto }));
                }
                // Saving keeps the seen records that MenuFetch99 wrote.
                Save(); return U.O(new object[] { "items", o, "message", items.Count != 0 ? items.Count.ToString() + " platform ürünü listelendi." : (mk == "yemeksepeti" ? "Yemeksepeti menüsü okunamıyor; siparişlerde gelen ürünler burada görünür." : "Platform menüsünde ürün bulunamadı.") });
            }
            if (op == "map") {
                var map = mp.ObjOrNew("productMap"); var rows = b.Obj("map") ?? new JObj(); int n = 0;
                foreach (var kv in rows) {
                    // The key is cut to 100 characters and lower-cased, as the "menu" lookup
                    // expects.
                    var key = Clip98(kv.Key, 100).ToLowerInvariant(); var pid = Json.ToStr(kv.Value);
                    if (key.Length == 0) continue;
                    // An empty product id deletes the mapping; an unknown product id is skipped
                    // and not counted; a new key with no seen record gets one with an empty name
                    // and zero price, under its original case.
                    if (pid.Length == 0) map.Remove(key); else if (FindProduct(pid) != null) { map.Set(key, pid); n++; if (mp.ObjOrNew("productSeen").Obj(key) == null) MenuSeen99(mk, Clip98(kv.Key, 100), "", 0); }
                }
                Save(); return n.ToString() + " ürün eşleştirmesi kaydedildi.";
            }
            if (op == "prices") {
                // Only "tgo" takes prices from here; the other platforms throw with a message
                // pointing to their own panels.
                if (mk == "tgo") return MenuPushPrices99();
                string why = mk == "getir" ? "Getir Yemek fiyatları zincir menüsünden değişir; Getir panelinden güncelleyin." : "Yemeksepeti fiyatları Yemeksepeti panelinden güncellenir.";
                throw new UserError(why);
            }
            throw new UserError("İşlem bulunamadı.");
        }

        /* ---- Online bridges, mobile apps and usage controls ---- */
        private static string MobileAppLabel90(string app) => app == "garson" ? "Garson" : (app == "patron" ? "Patron" : (app == "callerid" ? "BelvaTor Caller ID" : (app == "fiyatgor" ? "Fiyat Gör" : (app == "kurye" ? "BelvaTor Kurye" : app == "saha" ? "BelvaTor Saha Satış" : app))));

        /// <summary>
        /// Reading this property creates "mobile90" on first use and repairs missing or non-array
        /// lists and a missing callSeq, so callers can use them without null checks.
        /// </summary>
        private JObj Mobile {
            get {
                var m = State.Obj("mobile90");
                if (m == null) { m = U.O(new object[] { "users", new JArr(), "devices", new JArr(), "calls", new JArr(), "callSeq", 0L }); State.Set("mobile90", m); }
                // Any of the three fields that is not an array is replaced by an empty array, and
                // whatever it held is dropped.
                foreach (var k in new[] { "users", "devices", "calls" }) if (!(m[k] is JArr)) m.Set(k, new JArr());
                if (!m.Has("callSeq")) m.Set("callSeq", 0L);
                return m;
            }
        }

        // Makes sure the mobile and waiter state exist and drops expired invites.
        private void InitializeMobile90() { var _m = Mobile; var _w = Waiter; var now = DateTime.UtcNow; _mobileInvites = _mobileInvites.Where(i => i.Expires > now).ToList(); }

        // Passwords are kept only as a salted PBKDF2 verifier, never in plaintext.
        private static string MobilePasswordHash90(string password, string salt) { using (var derive = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 120000)) return Convert.ToBase64String(derive.GetBytes(32)); }
        /// <summary>
        /// Strings of different length return false at once; for equal lengths every character pair
        /// is XORed into diff, so the loop always runs the full length before the result is known.
        /// </summary>
        private static bool MobileEqual90(string a, string b) { if (a.Length != b.Length) return false; int diff = 0; for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i]; return diff == 0; }

        // Never expose the password verifier or PIN-session material to the UI.
        private JObj MobileUserView90(JObj u) { var apps = new JObj(); var uapps = u.Obj("apps") ?? new JObj(); foreach (var a in MobileApps90) apps.Set(a, uapps.Bool(a)); var perms = new JObj(); var up = u.Obj("perms") ?? new JObj(); foreach (var key in MobilePermKeys90) perms.Set(key, up.Bool(key)); int devices = Mobile.ArrOrNew("devices").Objs().Count(d => d.Bool("active") && U.Eq(d.Str("userId"), u.Str("id"))); return U.O(new object[] { "id", u.Str("id"), "name", u.Str("name"), "username", u.Str("username"), "active", u.Bool("active"), "apps", apps, "perms", perms, "createdAt", u.Str("createdAt"), "deviceCount", (long)devices }); }

        // The input is validated BEFORE the user is appended to the record; a
        // failure therefore cannot leave a partially-created user.
        private JObj SaveMobileUser90(JObj b) {
            // This creates the mobile state when it is absent and drops expired invites before any
            // lookup.
            InitializeMobile90();
            var users = Mobile.ArrOrNew("users"); var id = b.Str("id"); JObj u = null;
            // An id that is given must belong to an existing user; an empty id means a new user.
            if (id.Length > 0) { u = users.Objs().FirstOrDefault(x => U.Eq(x.Str("id"), id)); if (u == null) throw new UserError("Kullanıcı bulunamadı."); }
            var name = b.Str("name").Trim(); if (name.Length == 0 || name.Length > 60) throw new UserError("Ad soyad girin (en fazla 60 karakter).");
            var username = b.Str("username").Trim(); if (!U.Match(username, "\\A[\\p{L}0-9._-]{2,40}\\z")) throw new UserError("Kullanıcı adı 2–40 karakter olmalı; harf, rakam, nokta, tire kullanın.");
            // Usernames must be unique case-insensitively under U.Tr, ignoring the user being
            // edited.
            if (users.Objs().Any(x => !U.Eq(x.Str("id"), id) && x.Str("username").ToLower(U.Tr) == username.ToLower(U.Tr))) throw new UserError("Bu kullanıcı adı kullanılıyor.");
            // A new user needs a password; for an existing user an empty password keeps the
            // current one.
            var pass = b.Str("password"); if (u == null && pass.Length == 0) throw new UserError("Yeni kullanıcı için şifre belirleyin."); if (pass.Length > 0 && (pass.Length < 4 || pass.Length > 64)) throw new UserError("Şifre 4–64 karakter olmalıdır.");
            if (users.Count >= 200 && u == null) throw new UserError("En fazla 200 mobil kullanıcı tanımlanabilir.");
            // Only known app keys are stored, each as a boolean, and at least one must be true.
            var apps = new JObj(); var reqApps = b.Obj("apps") ?? new JObj(); foreach (var a in MobileApps90) apps.Set(a, reqApps.Bool(a)); if (!MobileApps90.Any(a => apps.Bool(a))) throw new UserError("Kullanıcı için en az bir uygulama seçin.");
            var perms = new JObj(); var requestedPerms = b.Obj("perms") ?? new JObj(); foreach (var key in MobilePermKeys90) perms.Set(key, requestedPerms.Bool(key));
            // The new record starts with placeholder fields that the next lines fill.
            if (u == null) { u = U.O(new object[] { "id", U.NewId(), "name", "", "username", "", "salt", "", "hash", "", "pwVersion", 0L, "active", true, "apps", null, "perms", null, "createdAt", U.NowIso(), "failures", 0L, "blockedUntil", "" }); users.Add(u); }
            // active defaults to true when the request leaves it out.
            u.Set("name", name).Set("username", username).Set("apps", apps).Set("perms", perms).Set("active", b["active"] == null || b.Bool("active"));
            if (pass.Length > 0) { // A new hash and its verification version change together.
                // A fresh salt is drawn, pwVersion goes up by one, the failure count and block
                // reset, and the user's open sessions end.
                var salt = NewWaiterSecret(); u.Set("salt", salt).Set("hash", MobilePasswordHash90(pass, salt)).Set("pwVersion", (long)(U.I(u["pwVersion"]) + 1)).Set("failures", 0L).Set("blockedUntil", ""); RemoveMobileSessions90(u.Str("id"));
            }
            // A deactivated user loses every session even when the password did not change.
            if (!u.Bool("active")) RemoveMobileSessions90(u.Str("id"));
            return MobileUserView90(u);
        }

        // Ends every signed-in handset session of one user.
        private void RemoveMobileSessions90(string userId) { foreach (var key in _mobileSessions.Where(kv => kv.Value.UserId == userId).Select(kv => kv.Key).ToList()) _mobileSessions.Remove(key); }

        // Removing a user also deactivates devices paired to it.
        private void RemoveMobileUser90(JObj b) { InitializeMobile90(); var id = b.Str("id"); var users = Mobile.ArrOrNew("users"); if (!users.Objs().Any(x => U.Eq(x.Str("id"), id))) throw new UserError("Kullanıcı bulunamadı."); users.RemoveAll(x => x is JObj && U.Eq(((JObj)x).Str("id"), id)); foreach (var d in Mobile.ArrOrNew("devices").Objs()) if (U.Eq(d.Str("userId"), id)) d.Set("active", false); RemoveMobileSessions90(id); }

        // Reports whether a mobile app may be used under the current licence.
        private JObj MobileAppLicense90(string app) { var l = LicenseStatus(); if (!l.Bool("valid")) return U.O(new object[] { "ok", false, "message", l.Str("message") }); if (app == "garson" && !U.Eq(Settings.Str("businessSector"), "restaurant")) return U.O(new object[] { "ok", false, "message", "Garson uygulaması restoran lisansında kullanılır." }); if (app == "kurye" || app == "saha") return U.O(new object[] { "ok", true, "message", "" }); if (app == "callerid" || app == "fiyatgor") { var c = MobileAppCode90(app); return c.Bool("ok") ? U.O(new object[] { "ok", true, "message", "", "expires", c["expires"] }) : U.O(new object[] { "ok", false, "message", c["message"] }); } try { AssertApplicationLicense49(app); return U.O(new object[] { "ok", true, "message", "" }); } catch (Exception ex) { return U.O(new object[] { "ok", false, "message", ex.Message }); } }
        /// <summary>
        /// The app must be one of MobileApps90, its licence check must pass, and "garson"
        /// additionally needs the restaurant sector.
        /// </summary>
        private void AssertMobileApp90(string app) { if (!MobileApps90.Contains(app)) throw new UserError("Uygulama tanınmadı."); var availability = MobileAppLicense90(app); if (!availability.Bool("ok")) throw new UserError(MobileAppLabel90(app) + ": " + availability.Str("message")); if (app == "garson" && !U.Eq(Settings.Str("businessSector"), "restaurant")) throw new UserError("Garson uygulaması restoran lisansında kullanılır."); }

        // Creates a 10-minute pairing link and an 8-digit PIN for one active user's
        // mobile app.
        private JObj NewMobileInvite90(JObj b) {
            // The user must be active and have the app enabled, the app must pass
            // AssertMobileApp90, and the mobile connection must be on.
            InitializeMobile90(); var user = Mobile.ArrOrNew("users").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), b.Str("userId")) && x.Bool("active")); if (user == null) throw new UserError("Aktif kullanıcı seçin."); var app = b.Str("app"); if (!(user.Obj("apps") ?? new JObj()).Bool(app)) throw new UserError("Kullanıcının bu uygulama yetkisi kapalı."); AssertMobileApp90(app); if (!Waiter.Bool("enabled")) throw new UserError("Önce mobil bağlantıyı açın.");
            // The pairing link carries the server's TLS fingerprint, so the host must
            // be listening with one before a link is offered.
            var tunnel = WaiterManagerHost() as JObj ?? new JObj();
            // A host error is shown as it is; no fingerprint or not listening yet asks the user to
            // retry.
            if (U.B(tunnel["error"])) throw new UserError(tunnel.Str("error"));
            if (!U.B(tunnel["fingerprint"]) || !tunnel.Bool("listening")) throw new UserError("Bağlantı hazırlanıyor. Birkaç saniye sonra tekrar deneyin.");
            // At least one local network address is needed, since it goes into the link.
            var cand = (tunnel.Arr("addresses") ?? new JArr()).Select(x => Json.ToStr(x)).ToList(); if (cand.Count == 0) throw new UserError("Yerel ağ adresi bulunamadı. Kasayı Wi-Fi veya Ethernet ağına bağlayın.");
            // A requested address is used when the host lists it; otherwise the first one.
            var selected = b.Str("address"); var address = selected.Length > 0 && cand.Contains(selected) ? selected : cand[0]; if (_mobileInvites.Count >= 100) throw new UserError("Bekleyen kodların süresinin dolmasını bekleyin."); var secret = NewWaiterSecret(); var expiresAt = DateTime.UtcNow.AddMinutes(10); string p; do { p = NewMobilePin90(); } while (_mobileInvites.Any(i => i.PinHash == WaiterHash("pin:" + p))); _mobileInvites.Add(new MobileInvite { Hash = WaiterHash(secret), UserId = user.Str("id"), App = app, Expires = expiresAt, PinHash = WaiterHash("pin:" + p) }); int port = U.B(tunnel["port"]) ? U.I(tunnel["port"]) : 48750; var pairs = new[] { new[] { "v", "1" }, new[] { "a", app }, new[] { "h", address }, new[] { "p", port.ToString(U.Inv) }, new[] { "f", tunnel.Str("fingerprint") }, new[] { "c", secret }, new[] { "u", user.Str("username") }, new[] { "n", Settings.Str("businessName") } };
            // Each value is URL-escaped, so a business name or username with spaces or ampersands
            // cannot break the query string.
            var link = "belrevex://kurulum?" + string.Join("&", pairs.Select(x => x[0] + "=" + Uri.EscapeDataString(x[1])));
            // The plain PIN and secret appear only in this reply. The PIN is shown as two groups
            // of four, e.g. 50000000 as "5000 0000".
            return U.O(new object[] { "ok", true, "link", link, "expires", expiresAt.ToString("o", U.Inv), "address", address, "addresses", new JArr(cand.Cast<object>()), "app", app, "username", user.Str("username"), "pin", p.Substring(0, 4) + " " + p.Substring(4), "port", (long)port, "security", SecurityCode37(tunnel) });
        }

        /// <summary>
        /// Four random bytes make an unsigned value; taking it modulo 90,000,000 and adding
        /// 10,000,000 keeps the PIN at eight digits. Example: 4,000,000,000 gives 40,000,000 and
        /// then 50,000,000.
        /// </summary>
        private static string NewMobilePin90() { var buffer = new byte[4]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buffer); return ((BitConverter.ToUInt32(buffer, 0) % 90_000_000u) + 10_000_000u).ToString(U.Inv); }

    }
}
