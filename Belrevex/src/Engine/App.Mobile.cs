/*
 * Serves the mobile companion apps and the local QR menu. InvokeMobile90 takes one request object
 * and works through a license check, an app whitelist, device pairing by QR code or 8-digit PIN, a
 * device token check, and a password login into a 12-hour session, then dispatches by app and op.
 * InvokeMobileSafe90 wraps it so errors return as ok:false, and State is reloaded when a failed
 * call had changed it. HandleMobileApi90 exposes the admin side over HTTP. ExportVolatile and
 * ImportVolatile turn the in-memory invites, sessions and last-seen times into JSON and rebuild
 * them. QrMenu, QrMenuPayload and QrMenuSettings back the QR menu host and admin endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine {

public sealed partial class App : IDisposable {

    private JObj InvokeMobile90(JObj b) {
        InitializeMobile90();
        // License validity is checked before anything else, and a failure is returned as ok:false
        // rather than thrown.
        JObj st = LicenseStatus();
        if (!st.Bool("valid"))
            return U.O("ok", false, "error", st.Str("message"));
        string op = b.Str("op");
        string app = b.Str("app");
        if (!MobileApps90.Contains(app))
            throw new UserError("Uygulama tanınmadı. Uygulamayı güncelleyin.");
        // hello answers before AssertMobileApp90, so any listed app can read the business name,
        // sector and build without pairing.
        if (op == "hello")
            return U.O("ok", true, "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"), "version", AppBuild);
        AssertMobileApp90(app);
        JArr devices = Mobile.ArrOrNew("devices"), users = Mobile.ArrOrNew("users");
        if (op == "setup" || op == "setupPin") {
            MobileInvite inv;
            if (op == "setupPin") {
                // Only the digits are kept. Anything other than exactly 8 digits uses "-" instead
                // of a real hash.
                string pin = new string((b.Str("pin")).Where(char.IsDigit).ToArray());
                string ph = pin.Length == 8 ? WaiterHash("pin:" + pin) : "-";
                inv = _mobileInvites.FirstOrDefault(i => i.PinHash.Length > 0 && i.PinHash == ph && i.App == app);
                if (inv == null) {
                    // Each failed PIN raises one shared counter. The fifth failure since the last
                    // success clears every pending invite for all apps and resets the counter.
                    if (++_mobilePinFails90 >= 5) { _mobileInvites.Clear(); _mobilePinFails90 = 0; throw new UserError("Çok fazla hatalı kod denendi. Güvenlik için bekleyen bütün kodlar iptal edildi; kasada yeni kod oluşturun."); }
                    // The message distinguishes a PIN that exists but was issued for another app.
                    throw new UserError(_mobileInvites.Any(i => i.PinHash == ph) ? "Bu kod başka bir uygulama için oluşturulmuş. Kasada doğru uygulamayı seçin." : "Eşleştirme kodu hatalı veya süresi dolmuş. Kasada yeni kod oluşturun.");
                }
                _mobilePinFails90 = 0;
            } else
                inv = _mobileInvites.FirstOrDefault(i => i.Hash == WaiterHash(b.Str("code")) && i.App == app);
            if (inv == null) throw new UserError("Kurulum kodu geçersiz veya süresi dolmuş. Kasada yeni QR kod oluşturun.");
            string hash = inv.Hash;
            JObj user = users.Objs().FirstOrDefault(x => U.Eq(x.Str("id"), inv.UserId) && x.Bool("active"));
            // HATA85: Eslesme aninda kullanicinin bu uygulamaya yetkisini zorla.
            if (user == null || !((user.Obj("apps") ?? new JObj()).Bool(app))) throw new UserError("Kullanıcının bu uygulama yetkisi kapalı.");
            string deviceName = b.Str("device").Trim();
            if (deviceName.Length == 0) deviceName = "Telefon";
            if (deviceName.Length > 60) deviceName = deviceName.Substring(0, 60);
            // Only active devices count toward the 300 limit, so revoked devices free a slot.
            if (devices.Objs().Count(d => d.Bool("active")) >= 300) throw new UserError("En fazla 300 mobil cihaz kaydedilebilir.");
            // Only the hash of the device secret is stored; the plain secret is returned once, in
            // this response.
            string secret = NewWaiterSecret();
            JObj device = U.O("id", U.NewId(), "userId", user.Str("id"), "app", app, "name", deviceName, "tokenHash", WaiterHash(secret), "active", true, "createdAt", U.NowIso());
            devices.Add(device); Save();
            // Every invite with this hash is dropped after pairing, so one code pairs one device.
            _mobileInvites.RemoveAll(i => i.Hash == hash);
            _mobileSeen[device.Str("id")] = U.NowIso();
            return U.O("ok", true, "token", secret, "deviceId", device["id"], "name", user.Str("name"), "username", user.Str("username"), "businessName", Settings.Str("businessName"));
        }
        // A token that is not exactly 64 characters is treated as unpaired, without hashing or
        // lookup.
        if (b.Str("token").Length != 64)
            return U.O("ok", false, "setupRequired", true,
                "error", "Cihaz kurulumu yapılmamış. Kasadaki QR kodu okutun.");
        string th = WaiterHash(b.Str("token"));
        // A device matches only when it is active, registered for the same app, and has the same
        // token hash.
        JObj dev = devices.Objs().FirstOrDefault(d => d.Bool("active") && d.Str("app") == app && d.Str("tokenHash") == th);
        if (dev == null) return U.O("ok", false, "setupRequired", true, "error", "Bu cihazın kaydı kaldırılmış. Kasada yeni kurulum QR kodu oluşturup okutun.");
        JObj userEntry = users.Objs().FirstOrDefault(x => U.Eq(x.Str("id"), dev.Str("userId")) && x.Bool("active"));
        // HATA85: Uygulama yetkisi kapatilan kullanici (ornek: saha) iceri alinmaz.
        if (userEntry == null || !((userEntry.Obj("apps") ?? new JObj()).Bool(app))) return U.O("ok", false, "setupRequired", true, "error", "Kullanıcının bu uygulama yetkisi kapalı. Yöneticinize başvurun.");
        // Last-seen is updated on every call from a known device, including failed logins.
        _mobileSeen[dev.Str("id")] = U.NowIso();
        if (op == "login") {
            DateTime now = DateTime.UtcNow;
            // While blockedUntil lies in the future, login is refused before the password is
            // checked.
            if (U.B(userEntry["blockedUntil"]) && DateTime.Parse(userEntry.Str("blockedUntil"), U.Inv, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime() > now)
                return U.O("ok", false, "loginRequired", true, "error", "Çok fazla hatalı deneme. Bir dakika sonra tekrar deneyin.");
            bool okPass = b.Str("password").Length >= 1 && MobileEqual90(MobilePasswordHash90(b.Str("password"), userEntry.Str("salt")), userEntry.Str("hash"));
            userEntry.Set("failures", (long)(okPass ? 0 : U.I(userEntry["failures"]) + 1));
            // A correct password resets failures to 0; a wrong one adds 1, and from the fifth
            // failure on each further failure sets blockedUntil one minute ahead. Example:
            // failures at 4 plus a wrong password gives 5 and a block; one more wrong password
            // after the minute gives 6 and blocks again.
            userEntry.Set("blockedUntil", !okPass && U.I(userEntry["failures"]) >= 5 ? now.AddMinutes(1).ToString("o", U.Inv) : "");
            if (!okPass) {
                // The failure count is saved on a best-effort basis; a save error does not change
                // the answer.
                try { Save(); } catch { }
                return U.O("ok", false, "loginRequired", true, "error", U.I(userEntry["failures"]) >= 5 ? "Çok fazla hatalı deneme. Bir dakika sonra tekrar deneyin." : "Şifre hatalı.");
            }
            string secret = NewWaiterSecret();
            // The session is keyed by the hash of a new secret and remembers the user's pwVersion
            // at login.
            _mobileSessions[WaiterHash(secret)] = new MobileSession {DeviceId = dev.Str("id"), UserId = userEntry.Str("id"), PwVersion = U.I(userEntry["pwVersion"]), Expires = now.AddHours(12)};
            JObj perms = new JObj(); JObj src = userEntry.Obj("perms") ?? new JObj();
            // Only the keys in MobilePermKeys90 are sent, each as a boolean.
            foreach (string k in MobilePermKeys90) perms.Set(k, src.Bool(k));
            return U.O("ok", true, "session", secret, "name", userEntry.Str("name"), "username", userEntry.Str("username"), "perms", perms, "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"));
        }
        // ring needs only a paired device, not a password session, and only the callerid app may
        // use it.
        if (op == "ring") {
            if (app != "callerid") throw new UserError("İşlem desteklenmiyor.");
            return AddMobileCall90(dev, userEntry, b);
        }
        if (op == "ping")
            return U.O("ok", true, "name", userEntry.Str("name"), "businessName", Settings.Str("businessName"));
        // A session value is looked up only when it is exactly 64 characters long.
        string sessionHash = b.Str("session").Length == 64 ? WaiterHash(b.Str("session")) : "";
        MobileSession sess = null; if (sessionHash.Length > 0) _mobileSessions.TryGetValue(sessionHash, out sess);
        // Logout answers ok even when no session matched.
        if (op == "logout") { if (sessionHash.Length > 0) _mobileSessions.Remove(sessionHash); return U.O("ok", true); }
        // The session must belong to this device, carry the user's current pwVersion and be
        // unexpired; a pwVersion that has changed since login ends it.
        if (sess == null || sess.DeviceId != dev.Str("id") || sess.PwVersion != U.I(userEntry["pwVersion"]) || sess.Expires <= DateTime.UtcNow)
            return U.O("ok", false, "loginRequired", true, "error", "Devam etmek için şifrenizle giriş yapın.");
        // Expiry slides: each accepted call pushes it 12 hours ahead.
        sess.Expires = DateTime.UtcNow.AddHours(12);
        // An op that no app case handles falls through to the unsupported-operation error.
        switch (app) {
            case "fiyatgor": switch (op) { case "price": return MobilePrice90(b, userEntry); case "meta": return MobileMeta94(userEntry); case "productSave": return SaveMobileProduct94(b, userEntry); case "stock": return SaveMobileStock94(b, userEntry); case "movements": return MobileMovements94(b, userEntry); case "critical": return MobileCritical94(userEntry); case "label": return AddF27LabelRequest(b, userEntry); } break;
            case "kurye": return InvokeF27Courier(userEntry, op, b);
            case "saha": return InvokeF28Mobile(userEntry, op, b);
            case "callerid": if (op == "calls") return MobileCalls90(U.O("after", 0L, "history", true)); break;
            case "patron": if (op == "dashboard") return MobilePatron90(b); break;
            case "garson": if (op == "waiter") return InvokeWaiterDeviceAction(MobileWaiterDevice90(dev, userEntry), b.Obj("data") ?? new JObj()); break;
        }
        throw new UserError("İşlem desteklenmiyor. Uygulamayı güncelleyin.");
    }
    private JObj InvokeMobileSafe90(JObj b) {
        // Saving first makes the stored copy match State, so a reload after a failure discards
        // only this call's changes.
        Save();
        long c = JNode.Clock;
        // The clock is compared to detect whether the failed call changed any node; the reload is
        // best effort. UserError messages pass through, and other exceptions report the inner
        // exception's message when there is one.
        try { var result = InvokeMobile90(b); return result; } catch (System.Exception ex) { if (JNode.Clock != c) { try { State = Store.Load(); } catch { } } return U.O("ok", false, "error", ex is UserError ? ex.Message : ex.InnerException != null ? ex.InnerException.Message : ex.Message); } }
    private bool HandleMobileApi90(Ctx c, string path, string method) {
        if (!path.StartsWith("/api/mobile/", StringComparison.Ordinal)) return false;
        InitializeMobile90();
        // The body is read only for POST and may be null.
        JObj b = method == "POST" ? c.ObjOrNull() : null;
        // calls and callHandled are answered before the Yönetici check below.
        if (path == "/api/mobile/calls") { c.SendJson(MobileCalls90(b), 200); return true; }
        if (path == "/api/mobile/callHandled") {
            // Ids are compared with U.I; an unmatched id still answers ok without saving.
            JObj cc = Mobile.ArrOrNew("calls").Objs().FirstOrDefault(x => U.I(x["id"]) == U.I(b != null ? b["id"] : null));
            if (cc != null) { cc.Set("handled", true); Save(); }
            c.SendJson(U.O("ok", true), 200); return true;
        }
        // Every path after this point needs role Yönetici.
        AssertRole(c, "Yönetici");
        if (path == "/api/mobile/manage") { c.SendJson(MobileManage90(), 200); return true; }
        if (path == "/api/mobile/landline") { c.SendJson(method == "POST" && b != null && b.Bool("save") ? SaveLandline46(b) : LandlineView46(), 200); return true; }
        // An empty number falls back to a fixed test number.
        if (path == "/api/mobile/landlineTest") { if (b == null) b = new JObj(); string n = b.Str("number").Trim(); if (n.Length == 0) n = "05320000000"; c.SendJson(AddLandlineCall46(n, U.I(b["line"]), true), 200); return true; }
        if (method != "POST") throw new UserError("İşlem yöntemi geçersiz.");
        b = b ?? new JObj(); object result = null;
        // invite answers on its own without the Save and manage view at the end.
        if (path == "/api/mobile/invite") { c.SendJson(NewMobileInvite90(b), 200); return true; }
        switch (path) {
            case "/api/mobile/appcode": result = SaveMobileAppCode90(b); break;
            case "/api/mobile/user": result = SaveMobileUser90(b); break;
            case "/api/mobile/userDelete": RemoveMobileUser90(b); break;
            case "/api/mobile/deviceRevoke": {
                JObj d = Mobile.ArrOrNew("devices").Objs().FirstOrDefault(x => x.Str("id") == b.Str("id"));
                if (d == null) throw new UserError("Cihaz bulunamadı.");
                d.Set("active", false);
                // Revoking marks the device inactive and drops its open sessions; the keys are
                // copied with ToList before the dictionary is changed.
                foreach (string h in _mobileSessions.Where(kv => kv.Value.DeviceId == d.Str("id")).Select(kv => kv.Key).ToList()) _mobileSessions.Remove(h);
                break; }
            // Disabling clears pending mobile and waiter invites.
            case "/api/mobile/enable": Waiter.Set("enabled", b.Bool("enabled")); if (!b.Bool("enabled")) { _mobileInvites.Clear(); _waiterInvites.Clear(); } break;
            default: throw new UserError("İşlem bulunamadı.");
        }
        // Every switch action ends here: State is saved and the manage view is returned with
        // result, which is null for delete, revoke and enable.
        Save(); var m = MobileManage90(); m.Set("result", result); c.SendJson(m, 200);
        return true;
    }
    /// <summary>
    /// Dates are written in round-trip format "o" so ImportVolatile can parse them back as UTC.
    /// </summary>
    public JObj ExportVolatile() {
        JArr inv = new JArr(_mobileInvites.Select(i => U.O("hash", i.Hash, "pinHash", i.PinHash, "userId", i.UserId, "app", i.App, "expires", i.Expires.ToString("o", U.Inv))));
        JObj sess = new JObj();
        foreach (var kv in _mobileSessions)
            sess.Set(kv.Key, U.O("deviceId", kv.Value.DeviceId, "userId", kv.Value.UserId, "pwVersion", (long)kv.Value.PwVersion, "expires", kv.Value.Expires.ToString("o", U.Inv)));
        JObj seen = new JObj();
        foreach (var kv in _mobileSeen) seen.Set(kv.Key, kv.Value);
        JArr winv = new JArr(_waiterInvites.Select(i => U.O("hash", i.Hash, "expires", i.Expires.ToString("o", U.Inv))));
        JObj tsess = new JObj();
        foreach (var kv in _termSessions)
            tsess.Set(kv.Key, U.O("deviceId", kv.Value.DeviceId, "pinVersion", (long)kv.Value.PinVersion, "pinHash", kv.Value.PinHash, "expires", kv.Value.Expires.ToString("o", U.Inv)));
        return U.O("invites", inv, "sessions", sess, "seen", seen, "waiterInvites", winv, "termSessions", tsess, "pinFails", (long)_mobilePinFails90);
    }
    public void ImportVolatile(JObj v, object hostInfo) {
        // Host info and its time are recorded even when v is null.
        if (hostInfo != null) { _waiterHostInfo = hostInfo; _waiterHostAt = DateTime.UtcNow; }
        if (v == null) return;
        _mobilePinFails90 = U.I(v["pinFails"]);
        Func<string, DateTime> D = s => DateTime.Parse(s, U.Inv, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
        // Invites are appended to the existing lists, while sessions, seen entries and terminal
        // sessions overwrite by key.
        foreach (JObj i in (v.Arr("invites") ?? new JArr()).Objs())
            _mobileInvites.Add(new MobileInvite {Hash = i.Str("hash"), PinHash = i.Str("pinHash"), UserId = i.Str("userId"), App = i.Str("app"), Expires = D(i.Str("expires"))});
        var sess = v.Obj("sessions");
        if (sess != null) foreach (var kv in sess)
            { var e = (JObj)kv.Value; _mobileSessions[kv.Key] = new MobileSession {DeviceId = e.Str("deviceId"), UserId = e.Str("userId"), PwVersion = U.I(e["pwVersion"]), Expires = D(e.Str("expires"))}; }
        var seen = v.Obj("seen");
        if (seen != null) foreach (var kv in seen) _mobileSeen[kv.Key] = Json.ToStr(kv.Value);
        foreach (JObj i in (v.Arr("waiterInvites") ?? new JArr()).Objs())
            _waiterInvites.Add(new Invite {Hash = i.Str("hash"), Expires = D(i.Str("expires"))});
        var tsess = v.Obj("termSessions");
        if (tsess != null) foreach (var kv in tsess)
            { var e = (JObj)kv.Value; _termSessions[kv.Key] = new TermSession {DeviceId = e.Str("deviceId"), PinVersion = U.I(e["pinVersion"]), PinHash = e.Str("pinHash"), Expires = D(e.Str("expires"))}; }
    }
    public JObj MobileSafe(JObj b) { return InvokeMobileSafe90(b); }

    /// <summary>
    /// Creates qrMenu on first use and adds any missing keys with defaults. Any stored url is
    /// cleared and published set to false, so reading this property can write to State.
    /// </summary>
    private JObj QrMenu {
        get {
            JObj m = State.Obj("qrMenu");
            if (m == null) { m = U.O("hiddenProductIds", new JArr(), "subtitle", ""); State.Set("qrMenu", m); }
            if (!m.Has("localEnabled")) m.Set("localEnabled", false);
            if (!m.Has("localAddress")) m.Set("localAddress", "");
            if (!m.Has("categories")) m.Set("categories", new JArr());
            if (!m.Has("productCategories")) m.Set("productCategories", new JArr());
            if (!m.Has("updatedAt")) m.Set("updatedAt", "");
            if (m.Has("url")) m.Set("url", "");
            if (m.Has("published")) m.Set("published", false);
            return m;
        }
    }
    private JObj QrMenuPayload() {
        JObj m = QrMenu;
        int omittedImages = 0;
        JArr products = new JArr();
        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (JObj mapping in (m.Arr("productCategories") ?? new JArr()).Objs()) categories[mapping.Str("productId")] = mapping.Str("category");
        var hidden = new HashSet<string>((m.Arr("hiddenProductIds") ?? new JArr()).Select(x => Json.ToStr(x)), StringComparer.OrdinalIgnoreCase);
        foreach (JObj product in Arr("products").Objs()) {
            if (hidden.Contains(product.Str("id"))) continue;
            string image = product.Str("image");
            // An image longer than 200,000 characters, or not a base64 data URL of png, jpeg or
            // webp, is dropped and counted in omittedImages.
            if (image.Length > 200000 || (image.Length > 0 && !U.Match(image, "^data:image/(png|jpeg|webp);base64,[A-Za-z0-9+/=]+$"))) { image = ""; omittedImages++; }
            // The category comes from the menu mapping first, then the product's own category, and
            // otherwise "Diğer".
            string cat = categories.ContainsKey(product.Str("id")) ? categories[product.Str("id")] : U.B(product["category"]) ? product.Str("category") : "Diğer";
            products.Add(U.O("id", product.Str("id"), "name", product.Str("name"), "category", cat, "unit", U.B(product["unit"]) ? product.Str("unit") : "Adet", "price", product.Num("salePrice"), "image", image));
        }
        // At least one product must stay visible.
        if (products.Count == 0) throw new UserError("QR menü için en az bir ürün seçin.");
        JObj full = U.O("menu", U.O("businessName", ReadRestaurantText(Settings["businessName"], 120, true), "subtitle", m.Str("subtitle"), "products", products), "omittedImages", (long)omittedImages);
        // The whole payload is serialized to enforce a limit of 6,000,000 UTF-8 bytes.
        if (System.Text.Encoding.UTF8.GetByteCount(Json.Write(full)) > 6000000)
            throw new UserError("Menü resimleri toplamda çok büyük. Bazı resimleri küçültün.");
        return full;
    }
    private JObj QrMenuSettings() {
        JObj m = QrMenu; JObj info = _qrHostInfo as JObj;
        List<string> currentAddresses = new List<string>(); bool currentListening = false; string currentError = "";
        // Host info counts only if it was posted in the last 45 seconds. Older info leaves the
        // addresses empty and, when the menu is enabled, shows a waiting message.
        if (info != null && (DateTime.UtcNow - _qrHostAt).TotalSeconds <= 45) {
            currentAddresses = (info.Arr("addresses") ?? new JArr()).Select(Json.ToStr).ToList();
            currentListening = info.Bool("listening"); currentError = info.Str("error");
        } else if (m.Bool("localEnabled")) currentError = "Menü bağlantı hizmeti hazırlanıyor. BelvaTor masaüstü uygulaması açık olmalı.";
        // The saved address is kept only if the host still reports it; otherwise the first
        // reported address, or an empty one, is used.
        string selectedAddress = m.Str("localAddress"); if (!currentAddresses.Contains(selectedAddress)) selectedAddress = currentAddresses.FirstOrDefault() ?? "";
        // url is built only when the menu is enabled, the host is listening and an address is
        // selected.
        return U.O("hiddenProductIds", m["hiddenProductIds"], "subtitle", m["subtitle"], "categories", m["categories"], "productCategories", m["productCategories"], "enabled", m.Bool("localEnabled"), "updatedAt", m["updatedAt"], "addresses", new JArr(currentAddresses), "address", selectedAddress, "listening", currentListening, "error", currentError, "url", m.Bool("localEnabled") && currentListening && selectedAddress.Length > 0 ? "http://" + selectedAddress + ":48751/" : "");
    }
    private bool HandleQrMenuHost(Ctx c, string path) {
        if (path != "/api/qr-menu/host") return false;
        // Requires a nonempty HostSecret that equals the X-Belrevex-Host header.
        if (HostSecret.Length == 0 || c.Header("X-Belrevex-Host") != HostSecret) throw new UserError("Yerel uygulama yetkisi gerekli.");
        // Reading QrMenu here makes sure the defaults exist before the host reads or posts.
        _ = QrMenu;
        // A POST stores the host's report and its time, which QrMenuSettings later checks for
        // freshness.
        if (c.Method == "POST") { _qrHostInfo = c.ReadJson(); _qrHostAt = DateTime.UtcNow; c.SendJson(U.O("ok", true), 200); return true; }
        if (c.Method != "GET") throw new UserError("İşlem desteklenmiyor.");
        bool enabled = QrMenu.Bool("localEnabled");
        object payload = null;
        if (enabled) {
            RequestLicenseStatus = null;
            RequestLicenseStatus = LicenseStatus();
            // The menu is served only with a valid license whose sector maps to restaurant;
            // otherwise enabled is reported as false.
            if (!RequestLicenseStatus.Bool("valid") || SectorBase22(RequestLicenseStatus.Str("sector")) != "restaurant") { c.SendJson(U.O("ok", true, "enabled", false, "error", "QR menü için geçerli restoran lisansı gerekli."), 200); return true; }
            payload = QrMenuPayload()["menu"];
        }
        c.SendJson(U.O("ok", true, "enabled", enabled, "menu", payload), 200);
        return true;
    }
    private bool HandleQrMenuApi(Ctx c, string path, string method) {
        if (!path.StartsWith("/api/qr-menu/", StringComparison.Ordinal)) return false;
        // Every QR menu admin path needs restaurant mode and role Yönetici.
        AssertRestaurant(); AssertRole(c, "Yönetici");
        JObj qr = QrMenu;
        if (method == "POST") {
            JObj b = c.Obj();
            switch (path) {
                case "/api/qr-menu/options": {
                    HashSet<string> want = new HashSet<string>((b.Arr("hiddenProductIds") ?? new JArr()).Select(x => Json.ToStr(x)), StringComparer.OrdinalIgnoreCase);
                    // Hidden ids are kept only for products that still exist.
                    qr.Set("hiddenProductIds", new JArr(Arr("products").Objs().Where(p => want.Contains(p.Str("id"))).Select(p => p.Str("id"))));
                    qr.Set("subtitle", ReadRestaurantText(b["subtitle"], 240, false));
                    if (b.Has("categories")) {
                        List<string> categories = new List<string>();
                        foreach (object raw in b.Arr("categories") ?? new JArr()) {
                            string category = ReadRestaurantText(raw, 80, true);
                            if (category == "Tümü") throw new UserError("Tümü bir kategori adı olamaz.");
                            if (!categories.Any(x => U.Eq(x, category))) categories.Add(category);
                        }
                        // Categories are deduplicated with U.Eq and "Tümü" is refused; the 100
                        // limit applies after deduplication.
                        if (categories.Count > 100) throw new UserError("En fazla 100 QR menü kategorisi eklenebilir.");
                        qr.Set("categories", new JArr(categories));
                    }
                    if (b.Has("productCategories")) {
                        JArr mappings = new JArr(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (JObj it in (b.Arr("productCategories") ?? new JArr()).Objs()) {
                            string productId = it.Str("productId");
                            // An unknown product or a repeated product id makes the whole save
                            // fail.
                            if (FindProduct(productId) == null || seen.Contains(productId)) throw new UserError("Ürün kategorisi geçersiz.");
                            string category = ReadRestaurantText(it["category"], 80, true);
                            if (category == "Tümü") throw new UserError("Tümü bir kategori adı olamaz.");
                            mappings.Add(U.O("productId", productId, "category", category)); seen.Add(productId);
                        }
                        qr.Set("productCategories", mappings);
                    }
                    // When the menu is live, the payload is built only to validate it; a throw
                    // stops before updatedAt and Save.
                    if (qr.Bool("localEnabled")) QrMenuPayload();
                    qr.Set("updatedAt", U.NowIso()); Save(); break; }
                case "/api/qr-menu/enable":
                    // Enabling first builds the payload, so a menu with no visible products or
                    // oversized images cannot be switched on.
                    if (b.Bool("enabled")) QrMenuPayload();
                    qr.Set("localEnabled", b.Bool("enabled")).Set("updatedAt", U.NowIso()); Save(); break;
                // The address must be one of those the host currently reports.
                case "/api/qr-menu/address": { string ip = b.Str("address"); if (!(QrMenuSettings().Arr("addresses") ?? new JArr()).Any(x => Json.ToStr(x) == ip)) throw new UserError("Bu bilgisayara ait yerel ağ adresini seçin."); qr.Set("localAddress", ip); Save(); break; }
                default: throw new UserError("İşlem bulunamadı.");
            }
        } else if (path != "/api/qr-menu/manage") throw new UserError("İşlem bulunamadı.");
        // Every successful call, including the manage GET, answers with the current settings view.
        c.SendJson(U.O("ok", true, "settings", QrMenuSettings()), 200); return true;
    }}
}
