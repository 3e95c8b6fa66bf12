/*
 * Serves the HTTP endpoints under /api/okc39/ that configure, pair, test and drive payment
 * devices, plus helpers that merge the main device (id "1") with extra devices kept in state.
 * HandleOkc39Api calls OkcPump39 on every matching request and lets two delegated handlers try the
 * path first. It then dispatches on the exact path. Settings live in State under "okc39" and are
 * read through OkcState39 and OkcConfig. The save endpoint rebuilds that object and copies pairing
 * data back so it survives. Sale-bound device work is tracked in _okcJobs39 keyed by sale id,
 * while each sale's "okc39" object carries the status these endpoints read and set. Input problems
 * are raised as UserError rather than sent directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Returns true once a response has been sent. Returns false when the path is outside the
        /// prefix, the HTTP method is wrong, or no case matches, so the caller can keep routing.
        /// </summary>
        private bool HandleOkc39Api(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/okc39/", StringComparison.Ordinal)) return false;
            // Runs before any sub-handler, including read-only ones, so every endpoint below sees
            // state after this call.
            OkcPump39();
            // A path claimed by either delegated handler never reaches the switch below.
            if (HandleHugin79Api(c, path, method)) return true;
            if (HandleOkcDevices(c, path, method)) return true;
            switch (path)
            {
                // No method check here, so any HTTP method gets the configuration view.
                case "/api/okc39/config":
                    {
                        OkcConfig39 cfg = OkcConfig();
                        JArr providerOptions = new JArr(OkcNames39.Select(kv =>
                        {
                            // "none" is always reported ready. Any other provider is ready only if
                            // a driver is registered and reports Ready, so a listed name with no
                            // driver shows false.
                            IOkcDriver39 drv; bool ready = kv.Key == "none" || (OkcDrivers39.TryGetValue(kv.Key, out drv) && drv.Ready);
                            return (object)U.O("id", kv.Key, "name", kv.Value, "ready", ready);
                        }));
                        // An empty stored connection is shown as "lan", and an empty stored
                        // hardwareId falls back to the local MAC from HuginApi79. maxDevices is a
                        // fixed 31.
                        c.SendJson(U.O(
                            "ok", true,
                            "config", U.O(
                                "provider", cfg.Provider,
                                "connection", OkcState39.Str("connection").Length > 0 ? OkcState39.Str("connection") : "lan",
                                "host", cfg.Host, "port", (long)cfg.Port, "comPort", cfg.ComPort, "baud", (long)cfg.Baud, "endpoint", cfg.Endpoint, "simMode", cfg.SimMode,
                                "scope", cfg.Scope, "timeoutSec", (long)cfg.TimeoutSec, "printInfo", cfg.PrintInfo,
                                "paused", OkcPaused(),
                                "hugin", HuginPublic79(),
                                "inpos", OkcState39.Obj("inpos") ?? new JObj(),
                                "hardwareId", OkcState39.Str("hardwareId").Length > 0 ? OkcState39.Str("hardwareId") : HuginApi79.LocalMac(),
                                "name", OkcState39.Str("name"),
                                // Ana cihaz (id 1) + ek cihazlar.
                                "devices", OkcDeviceViews(), "maxDevices", 31L,
                                "localIps", OkcLocalIps()),
                            "providers", providerOptions,
                            // Sistemde bulunan COM portları.
                            "ports", new JArr(OkcTransport39.Ports().Cast<object>()),
                            "active", OkcActive39()), 200);
                        return true;
                    }
                case "/api/okc39/save":
                    {
                        // Only POST from a user passing the role check may change settings.
                        if (method != "POST") return false;
                        AssertRole(c, "Yönetici");
                        JObj f = c.Obj();
                        string provider = f.Str("provider");
                        // The provider must be a key of OkcNames39, which includes "none".
                        if (!OkcNames39.ContainsKey(provider)) throw new UserError("Cihaz seçimi geçersiz.");
                        if (provider != "none")
                        {
                            IOkcDriver39 drv = null;
                            // Only a registered driver that is not Ready is rejected; a provider
                            // with no registered driver passes this check.
                            if (OkcDrivers39.TryGetValue(provider, out drv) && !drv.Ready)
                                throw new UserError(OkcNames39[provider] + " entegrasyonu üretici belgeleri gelince etkinleşecek. Şimdilik Kapalı ya da Deneme cihazı seçin.");
                        }
                        // These three providers work through the external bridge program. The
                        // bridge's own status must name the same vendor and report implemented and
                        // paired before the choice is stored. A Status() exception is not caught
                        // here and propagates.
                        bool needsBridge = provider == "inpos" || provider == "paygo" || provider == "token";
                        if (needsBridge)
                        {
                            JObj bs = OkcBridgeDriver39.Status();
                            if (bs.Str("vendor") != provider)
                                throw new UserError("Yazarkasa Bağlantısı programında seçili cihaz " + bs.Str("vendorName") + ". Önce " + OkcNames39[provider] + " için Eşleştir’e basın.");
                            if (!bs.Bool("implemented")) throw new UserError(bs.Str("detail"));
                            if (!bs.Bool("paired"))
                                throw new UserError(OkcNames39[provider] + " henüz eşleştirilmedi. ÖKC Köprüsü'nde Eşleştir düğmesini kullanın.");
                        }
                        if (provider == "hugin")
                        {
                            // For "hugin", pairing must already have stored a serial number.
                            // Outside gateway mode, a non-empty host that differs from the paired
                            // host is rejected; an empty host is accepted.
                            JObj hg = OkcState39.Obj("hugin");
                            if (hg == null || hg.Str("serialNo").Length == 0) throw new UserError("Önce Hugin cihazını Eşleştir düğmesiyle eşleştirin.");
                            if (hg.Str("mode") != "gateway" && f.Str("host").Trim().Length > 0 && f.Str("host").Trim() != hg.Str("host"))
                                throw new UserError("Cihaz IP adresi değişti. Yeni adresle tekrar Eşleştir'e basın.");
                        }
                        string connection = f.Str("connection");
                        // Normalizes the connection string. "hugin" allows only lan or wifi, so
                        // "serial" becomes "lan". Bridge, none and simulator providers, and any
                        // provider sending an empty value, fall back to "lan" unless the value is
                        // one of the four known kinds. Only a direct provider sending an unknown
                        // non-empty value, such as "usb", reaches the throw below.
                        if (provider == "hugin") connection = new[] { "lan", "wifi" }.Contains(connection) ? connection : "lan";
                        if (connection.Length == 0 || needsBridge || provider == "none" || provider == "simulator")
                            connection = new[] { "lan", "wifi", "serial", "bluetooth" }.Contains(connection) ? connection : "lan";
                        if (!new[] { "lan", "wifi", "serial", "bluetooth" }.Contains(connection))
                            throw new UserError("Bağlantı türü geçersiz.");
                        // A zero timeout or baud is treated as unset and replaced with a default
                        // when the state is written.
                        int port = U.I(f["port"]);
                        int timeout = U.I(f["timeoutSec"]);
                        int baud = U.I(f["baud"]);
                        // Host/port or COM validation applies only to directly connected
                        // providers; bridge, simulator, hugin and none skip it.
                        if (provider != "none" && provider != "simulator" && provider != "hugin" && !needsBridge)
                        {
                            // The COM name must be "COM" plus one to three digits: COM3 passes,
                            // COM1234 fails.
                            if (connection == "lan" || connection == "wifi") { LocalDeviceAddress63(f.Str("host")); if (port < 1 || port > 65535) throw new UserError("Yazarkasa port numarası 1–65535 olmalı."); }
                            else if (!System.Text.RegularExpressions.Regex.IsMatch(f.Str("comPort"), @"\ACOM\d{1,3}\z")) throw new UserError("Yazarkasa için COM portu seçin.");
                            if (provider == "http" && (connection == "serial" || connection == "bluetooth"))
                                throw new UserError("Genel HTTP köprüsü yalnız ağ bağlantısıyla (Ethernet / Wi‑Fi) çalışır.");
                        }
                        // 0 keeps the default of 120 seconds. Otherwise the value must be 10–600,
                        // so 5 or 601 throws.
                        if (timeout != 0 && (timeout < 10 || timeout > 600)) throw new UserError("Zaman aşımı 10–600 saniye olmalı.");
                        // 0 keeps the default of 9600. Any other value must be one of the listed
                        // standard rates.
                        if (baud != 0 && !new[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(baud)) throw new UserError("Baud hızı geçersiz.");
                        string endpoint = f.Str("endpoint").Length > 0 ? f.Str("endpoint") : "/api/sale";
                        // State.Set below replaces the whole "okc39" object, so pairing data,
                        // paused flag, extra devices and name are captured first and re-attached
                        // afterwards.
                        _okcPrevHugin79 = OkcState39.Obj("hugin");
                        _okcPrevHw79 = OkcState39.Str("hardwareId");
                        JObj prevInpos = OkcState39.Obj("inpos");
                        JObj prevPaygo = OkcState39.Obj("paygo");
                        bool prevPaused = OkcPaused();
                        // OkcExtra also migrates any legacy "second" entry, so the captured list
                        // already includes it.
                        JArr prevDevices = OkcExtra();
                        string prevName = OkcState39.Str("name");
                        // For the HTTP provider, the host, port and endpoint pass through
                        // LocalFiscalUri63 before anything is written.
                        if (provider == "http") LocalFiscalUri63(U.O("fiscalHost", f.Str("host"), "fiscalPort", (long)port, "fiscalEndpoint", endpoint));
                        // An unknown simMode falls back to "approve", and any scope other than
                        // "card" becomes "all".
                        State.Set("okc39", U.O(
                            "provider", provider,
                            "connection", connection,
                            "host", f.Str("host").Trim(),
                            "port", (long)port,
                            "comPort", f.Str("comPort"),
                            "baud", (long)(baud > 0 ? baud : 9600),
                            "endpoint", endpoint,
                            "simMode", new[] { "approve", "decline", "fail", "paper", "timeout", "random" }.Contains(f.Str("simMode")) ? f.Str("simMode") : "approve",
                            "scope", f.Str("scope") == "card" ? "card" : "all",
                            "timeoutSec", (long)(timeout > 0 ? timeout : 120),
                            "printInfo", f.Bool("printInfo")));
                        JObj os = State.Obj("okc39");
                        // Restores the captured data onto the fresh object. Devices are always
                        // written back. The main name is kept only when a provider is chosen, so
                        // switching to "none" clears it.
                        if (_okcPrevHugin79 != null) os.Set("hugin", _okcPrevHugin79);
                        if (_okcPrevHw79.Length > 0) os.Set("hardwareId", _okcPrevHw79);
                        if (prevInpos != null) os.Set("inpos", prevInpos);
                        if (prevPaygo != null) os.Set("paygo", prevPaygo);
                        if (prevPaused) os.Set("paused", true);
                        os.Set("devices", prevDevices);
                        if (provider != "none") os.Set("name", prevName);
                        // Choosing "none" with no extra devices marks the module as turned off by
                        // the user. It also disables fiscalEnabled in the hardware settings,
                        // writing them back only when the flag was on.
                        if (provider == "none" && prevDevices.Count == 0)
                        {
                            State.Obj("okc39").Set("userOff", true);
                            JObj fh = Hardware;
                            if (fh != null && fh.Bool("fiscalEnabled")) { fh.Set("fiscalEnabled", false); State.Set("hardware", fh); }
                        }
                        if (provider == "hugin")
                        {
                            // Sync errors are swallowed so the saved settings still persist and
                            // the request succeeds.
                            try { HuginSync79(); } catch { }
                        }
                        JObj actedOn = SessionUser(c);
                        // The audit entry is recorded before Save, so it is persisted together
                        // with the new settings.
                        InitializeOperationsState(); AddOperationAudit("Yazarkasa POS ayarı değişti", actedOn != null ? actedOn.Str("displayName") : "", U.O("cihaz", OkcNames39[provider], "baglanti", connection));
                        Save(); c.SendJson(U.O("ok", true), 200); return true;
                    }
                // Both paths share one handler; the suffix decides whether the vendor is
                // configured or pairing is started.
                case "/api/okc39/bridge/setup":
                case "/api/okc39/bridge/pair":
                    {
                        if (method != "POST") return false;
                        AssertRole(c, "Yönetici");
                        JObj b = c.Obj();
                        JObj res;
                        bool bBusy;
                        if (path.EndsWith("/setup"))
                        {
                            string vendor = b.Str("vendor");
                            // "simulator" is accepted here even though it is not a bridge provider
                            // in the save endpoint.
                            if (!new[] { "token", "inpos", "paygo", "simulator" }.Contains(vendor)) throw new UserError("Cihaz seçimi geçersiz.");
                            JObj cfgPayload = U.O("vendor", vendor);
                            if (vendor == "inpos")
                            {
                                JObj im = b.Obj("settings") ?? new JObj();
                                // Serial is trimmed and upper-cased, then must be exactly 12
                                // letters or digits. An empty appNo defaults to "1" and must be
                                // 1–9 digits. Port 0 defaults to 59000, and the port must be
                                // 1025–65535.
                                string serial = im.Str("serialNo").Trim().ToUpperInvariant();
                                string appNo = im.Str("appNo").Trim();
                                string pcIp = im.Str("pcIp").Trim();
                                int port = U.I(im["port"]);
                                if (!System.Text.RegularExpressions.Regex.IsMatch(serial, @"\A[A-Z0-9]{12}\z"))
                                    throw new UserError("Cihaz sicil numarası 12 karakter olmalı (ör. SD0012345678). Cihazın arkasındaki etikette yazar.");
                                if (appNo.Length == 0) appNo = "1";
                                if (!System.Text.RegularExpressions.Regex.IsMatch(appNo, @"\A\d{1,9}\z")) throw new UserError("Uygulama numarası rakamlardan oluşmalı.");
                                if (port == 0) port = 59000;
                                if (port < 1025 || port > 65535) throw new UserError("Port 1025–65535 arasında olmalı (öntanımlı 59000).");
                                if (pcIp.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(pcIp, @"\A\d{1,3}(\.\d{1,3}){3}\z")) throw new UserError("Bilgisayar IP adresi geçersiz (boş bırakılabilir).");
                                JObj inposSettings = U.O("serialNo", serial, "appNo", appNo, "port", (long)port, "pcIp", pcIp);
                                cfgPayload.Set("settings", inposSettings);
                                // The settings are stored and saved locally before the bridge
                                // call, so they remain even if the bridge is unreachable.
                                OkcState39.Set("inpos", inposSettings);
                                Save();
                            }
                            // A 5-second call. A UserError from the bridge passes through
                            // unchanged; any other exception becomes a generic "bridge not
                            // running" message.
                            try { res = OkcBridgeDriver39.Call("POST", "/api/vendor", cfgPayload, 5000, out bBusy); }
                            catch (UserError) { throw; }
                            catch (Exception) { throw new UserError("BelvaTor ÖKC Köprüsü çalışmıyor. Birkaç saniye bekleyip tekrar deneyin."); }
                        }
                        else
                        {
                            // Pairing gets a 70-second timeout. The underlying exception message
                            // is appended to the user error.
                            try { res = OkcBridgeDriver39.Call("POST", "/api/pair", new JObj(), 70000, out bBusy); }
                            catch (UserError) { throw; }
                            catch (Exception e) { throw new UserError("Köprü eşleştirmeyi tamamlayamadı: " + e.Message); }
                        }
                        // The bridge's response is sent back as-is with ok set to true.
                        res.Set("ok", true);
                        c.SendJson(res, 200);
                        return true;
                    }
                case "/api/okc39/paygo/step":
                    {
                        if (method != "POST") return false;
                        AssertRole(c, "Yönetici");
                        JObj b = c.Obj();
                        string step = b.Str("step");
                        // Only these four step names are forwarded. The 130-second timeout covers
                        // slow on-device steps.
                        if (!new[] { "baglan", "kasiyer", "kdv", "satis" }.Contains(step)) throw new UserError("Adım geçersiz.");
                        bool pBusy;
                        JObj pResp;
                        try { pResp = OkcBridgeDriver39.Call("POST", "/api/paygo/step", U.O("step", step, "device", b.Str("device")), 130000, out pBusy); }
                        catch (UserError) { throw; }
                        catch (Exception) { throw new UserError("BelvaTor Yazarkasa Bağlantısı çalışmıyor. Birkaç saniye bekleyip tekrar deneyin."); }
                        // The HTTP response is ok even when the step failed. The bridge's own
                        // result is reported separately as "pass" with its message and raw text.
                        c.SendJson(U.O("ok", true, "pass", pResp.Bool("ok"), "message", pResp.Str("message"), "raw", pResp.Str("raw")), 200);
                        return true;
                    }
                case "/api/okc39/paygo/tool":
                    {
                        if (method != "POST") return false;
                        AssertRole(c, "Yönetici");
                        bool tBusy;
                        JObj tResp;
                        try { tResp = OkcBridgeDriver39.Call("POST", "/api/paygo/tool", new JObj(), 15000, out tBusy); }
                        catch (UserError) { throw; }
                        catch (Exception) { throw new UserError("BelvaTor Yazarkasa Bağlantısı çalışmıyor. Birkaç saniye bekleyip tekrar deneyin."); }
                        // A bridge reply without ok becomes a UserError carrying the bridge's
                        // error text, or a fallback message when that text is empty.
                        if (!tResp.Bool("ok")) throw new UserError(tResp.Str("error").Length > 0 ? tResp.Str("error") : "Eşleştirme aracı açılamadı.");
                        c.SendJson(U.O("ok", true, "message", tResp.Str("message")), 200);
                        return true;
                    }
                case "/api/okc39/inpos/gmp3":
                    {
                        if (method != "POST") return false;
                        AssertRole(c, "Yönetici");
                        bool gpBusy;
                        JObj gpResp;
                        // An 8-second call with the same error handling and reply check as the
                        // tool endpoint above.
                        try { gpResp = OkcBridgeDriver39.Call("POST", "/api/inpos/gmp3", new JObj(), 8000, out gpBusy); }
                        catch (UserError) { throw; }
                        catch (Exception) { throw new UserError("BelvaTor Yazarkasa Bağlantısı çalışmıyor. Birkaç saniye bekleyip tekrar deneyin."); }
                        if (!gpResp.Bool("ok")) throw new UserError(gpResp.Str("error").Length > 0 ? gpResp.Str("error") : "Eşleştirme aracı açılamadı.");
                        c.SendJson(U.O("ok", true, "message", gpResp.Str("message")), 200);
                        return true;
                    }
                case "/api/okc39/bridge":
                    {
                        string bridgeErr = "";
                        JObj running = null;
                        // Any status failure is captured rather than thrown. The reply is always
                        // ok, with running false and the exception message in error.
                        try { running = OkcBridgeDriver39.Status(); }
                        catch (Exception e) { bridgeErr = e.Message; }
                        c.SendJson(U.O("ok", true, "running", running != null, "status", running, "error", bridgeErr), 200);
                        return true;
                    }
                case "/api/okc39/test":
                    {
                        if (method != "POST") return false;
                        // Device id comes from the request body; an empty id or "1" selects the
                        // main device, and an unknown extra id yields null.
                        OkcConfig39 cfg = OkcConfigFor(Json.ToStr(c.Obj()["device"]));
                        if (cfg == null || cfg.Provider == "none") throw new UserError("Önce bir cihaz ekleyin.");
                        // Bridge-backed providers and "hugin" are tested through the bridge's
                        // /api/check. The test counts as passed only when the status is
                        // "approved"; otherwise the bridge message is thrown.
                        if (cfg.Provider == "hugin" || cfg.Provider == "inpos" || cfg.Provider == "paygo" || cfg.Provider == "token")
                        {
                            if (cfg.Provider == "hugin")
                            {
                                // "hugin" must be paired and is synced before the check.
                                if (cfg.SerialNo.Length == 0) throw new UserError("Önce Hugin cihazını eşleştirin.");
                                HuginApi79.Sync(cfg, cfg.Merchant);
                            }
                            bool tBusy;
                            JObj tResp;
                            try { tResp = OkcBridgeDriver39.Call("POST", "/api/check", U.O("device", cfg.DeviceId, "vendor", cfg.Provider), 20000, out tBusy); }
                            catch (UserError) { throw; }
                            catch (Exception e) { throw new UserError("BelvaTor Yazarkasa Bağlantısı programına ulaşılamadı. (" + e.Message + ")"); }
                            if (tResp.Str("status") != "approved") throw new UserError(tResp.Str("message"));
                            c.SendJson(U.O("ok", true, "message", tResp.Str("message")), 200);
                            return true;
                        }
                        // The simulator needs no connection, so it reports ready immediately.
                        if (cfg.Provider == "simulator") { c.SendJson(U.O("ok", true, "message", "Deneme cihazı hazır. Gerçek bir cihaza bağlanılmaz."), 200); return true; }
                        // Transport mapping for direct providers: both serial and bluetooth use
                        // the serial transport, and every other stored value uses TCP.
                        cfg.Connection = OkcState39.Str("connection") == "serial" ? "serial" :
                                         OkcState39.Str("connection") == "bluetooth" ? "serial" : "tcp"; // başka/eski değer ⇒ Ethernet
                        c.SendJson(U.O("ok", true, "message", OkcTransport39.Test(cfg) + " Bu test cihazla satış protokolünü doğrulamaz."), 200);
                        return true;
                    }
                case "/api/okc39/job":
                    {
                        // Looks up the sale by the query id without regard to case. Only sales
                        // carrying an "okc39" object qualify.
                        JObj sale = JArrExt.FindByIdCi(Arr("sales"), c.Q("id"));
                        if (sale == null || sale.Obj("okc39") == null) throw new UserError("Yazarkasa işlemi bulunamadı.");
                        // Elapsed seconds come from the in-memory job and are 0 when no job is
                        // registered for the id.
                        double elapsed = _okcJobs39.TryGetValue(c.Q("id"), out App.OkcJob39 g) ? (DateTime.UtcNow - g.Started).TotalSeconds : 0;
                        c.SendJson(U.O("ok", true, "job", OkcSaleView39(sale), "elapsed", Math.Round(elapsed), "sale", sale), 200);
                        return true;
                    }
                case "/api/okc39/resume":
                case "/api/okc39/abort":
                    {
                        if (method != "POST") return false;
                        JObj sale = JArrExt.FindByIdCi(Arr("sales"), c.Obj().Str("id"));
                        JObj okcV = (sale != null) ? sale.Obj("okc39") : null;
                        // Resume and abort are allowed only while the sale is in the "paper"
                        // status.
                        if (okcV == null) throw new UserError("Yazarkasa işlemi bulunamadı.");
                        if (okcV.Str("status") != "paper") throw new UserError("Bu işlem kâğıt bekleyen bir yazarkasa işlemi değil.");
                        // Prefers the config of the device recorded on the sale. If no device is
                        // recorded or it is no longer found, falls back to OkcConfig for the
                        // recorded provider, or with null when none is recorded.
                        var cfg = (okcV.Str("device").Length > 0 ? OkcConfigFor(okcV.Str("device")) : null)
                            ?? OkcConfig(okcV.Str("provider").Length > 0 ? okcV.Str("provider") : null);
                        // When no driver is registered, driver stays null, and the cast below
                        // yields null and the unsupported-device error.
                        IOkcDriver39 driver; OkcDrivers39.TryGetValue(cfg.Provider, out driver);
                        IOkcResumable39 resumable = driver as IOkcResumable39;
                        if (resumable == null) throw new UserError("Bu cihaz bağlantısında “Aktif Belge Devam” desteklenmiyor.");
                        JObj jActor = SessionUser(c);
                        string jActorName = jActor != null ? jActor.Str("displayName") : "";
                        if (path == "/api/okc39/abort")
                        {
                            string abortInfo;
                            // The device must confirm the abort. Otherwise the driver's info text,
                            // if any, is shown with a hint to cancel on the device screen.
                            if (!resumable.Abort(sale.Str("id"), okcV.Str("docId"), cfg, out abortInfo))
                                throw new UserError("Cihazdaki belge iptal edilemedi" + (abortInfo.Length > 0 ? ": " + abortInfo : ".") + " Cihaz ekranından İptal’e basıp tekrar deneyin.");
                            // After a confirmed abort the sale is marked failed, audited and
                            // voided through OkcVoidSale39.
                            okcV.Set("status", "failed").Set("message", "Kâğıt bittiği için belge cihazda iptal edildi; satış geri alındı.").Set("resolvedBy", jActorName).Set("resolvedAt", U.NowIso());
                            InitializeOperationsState(); AddOperationAudit("Yazarkasa belgesi iptal edildi (kâğıt bitti)", jActorName, U.O("fis", sale.Str("receiptNo"), "tutar", sale.Num("total")));
                            OkcVoidSale39(sale, "Yazarkasada kâğıt bitti, belge iptal edildi");
                            c.SendJson(U.O("ok", true, "job", OkcSaleView39(sale)), 200);
                            return true;
                        }
                        // Only one job per sale may run; a second resume while one is registered
                        // is refused.
                        if (_okcJobs39.ContainsKey(sale.Str("id"))) throw new UserError("Bu işlem zaten sürüyor.");
                        var req = OkcRequest(sale);
                        string docId = okcV.Str("docId");
                        // Resume runs on the thread pool with a token from its own
                        // CancellationTokenSource. The job is registered under the sale id so /job
                        // can time it and /cancel can cancel it.
                        var cts = new System.Threading.CancellationTokenSource();
                        var job = new App.OkcJob39 { SaleId = sale.Str("id"), Cts = cts, Started = DateTime.UtcNow, TimeoutSec = cfg.TimeoutSec };
                        job.Task = System.Threading.Tasks.Task.Run(() => resumable.Resume(req, docId, cfg, cts.Token));
                        _okcJobs39[job.SaleId] = job;
                        // Status is set to pending and saved before the response, so the client
                        // can poll /job at once.
                        okcV.Set("status", "pending").Set("message", "Aktif Belge Devam gönderildi (" + jActorName + ").").Set("resumedAt", U.NowIso());
                        Save();
                        // Uses the provider's display name when known, otherwise the raw key.
                        c.SendJson(U.O("ok", true, "okc", U.O("status", "pending", "saleId", job.SaleId, "provider", OkcNames39.ContainsKey(okcV.Str("provider")) ? OkcNames39[okcV.Str("provider")] : okcV.Str("provider"), "timeoutSec", (long)cfg.TimeoutSec)), 200);
                        return true;
                    }
                case "/api/okc39/cancel":
                    {
                        if (method != "POST") return false;
                        // Cancelling only signals the token. Exceptions from Cancel are ignored,
                        // and the job stays in the map.
                        if (_okcJobs39.TryGetValue(c.Obj().Str("id"), out App.OkcJob39 g)) { try { g.Cts.Cancel(); } catch { } }
                        // İş yoksa da 200.
                        c.SendJson(U.O("ok", true), 200);
                        return true;
                    }
                case "/api/okc39/list":
                    {
                        JArr items = new JArr();
                        JArr all = Arr("sales");
                        // Walks sales from newest to oldest and stops after 150 matches or after
                        // examining 5000 sales. With 10000 sales, only the last 5000 are ever
                        // checked.
                        for (int i = all.Count - 1; i >= 0 && items.Count < 150 && (all.Count - 1 - i) < 5000; i--)
                        {
                            JObj s = all[i] as JObj;
                            if (s != null && s.Obj("okc39") != null) items.Add(OkcSaleView39(s));
                        }
                        c.SendJson(U.O("ok", true, "items", items, "active", OkcActive39(), "off", OkcUserOff39()), 200);
                        return true;
                    }
                case "/api/okc39/resolve":
                    {
                        if (method != "POST") return false;
                        JObj b = c.Obj();
                        JObj sale = JArrExt.FindByIdCi(Arr("sales"), b.Str("saleId"));
                        JObj okcV = (sale != null) ? sale.Obj("okc39") : null;
                        if (okcV == null) throw new UserError("Yazarkasa işlemi bulunamadı.");
                        // Only a sale in the "unknown" status can be resolved by hand.
                        if (okcV.Str("status") != "unknown") throw new UserError("Bu işlemin sonucu zaten belli.");
                        JObj actor = SessionUser(c);
                        string actorName = actor != null ? actor.Str("displayName") : "";
                        if (b.Bool("done"))
                        {
                            // The entered fiscal number is trimmed and cut to 20 characters.
                            string rb = b.Str("fiscalNo").Trim();
                            if (rb.Length > 20) rb = rb.Substring(0, 20);
                            okcV.Set("status", "done").Set("fiscalNo", rb).Set("message", "Kasiyer cihazda fişin kesildiğini onayladı.").Set("resolvedBy", actorName).Set("resolvedAt", U.NowIso());
                            // Touch is called before Save so the change to the sale is recorded
                            // with it.
                            sale.Touch(); InitializeOperationsState(); AddOperationAudit("Yazarkasa işlemi onaylandı (elle)", actorName, U.O("fis", sale.Str("receiptNo"), "maliFis", rb)); Save();
                        }
                        else
                        {
                            okcV.Set("status", "failed").Set("message", "Kasiyer cihazda fişin kesilmediğini bildirdi; satış iptal edildi.").Set("resolvedBy", actorName).Set("resolvedAt", U.NowIso());
                            InitializeOperationsState(); AddOperationAudit("Yazarkasa işlemi kesilmedi (elle)", actorName, U.O("fis", sale.Str("receiptNo"), "tutar", sale.Num("total")));
                            // A manual "not done" voids the sale through the same path as an
                            // aborted paper job.
                            OkcVoidSale39(sale, "Yazarkasada fiş kesilmedi");
                        }
                        c.SendJson(U.O("ok", true, "job", OkcSaleView39(sale)), 200);
                        return true;
                    }
                default: return false;

            }
        }

        /// Ek cihazlar (ana cihaz dışındakiler).
        private JArr OkcExtra()
        {
            // Migration runs before every read, so a legacy "second" entry is converted the first
            // time any caller asks for devices.
            OkcMigrateSecond();
            return OkcState39.ArrOrNew("devices");
        }
        /// <summary>
        /// Returns the first extra device whose id matches exactly, or null.
        /// </summary>
        private JObj OkcExtraFind(string id)
        {
            return OkcExtra().Objs().FirstOrDefault(x => x.Str("id") == id);
        }
        /// <summary>
        /// Short labels for known providers; any other key shows its OkcNames39 label, or the raw
        /// key when unlisted.
        /// </summary>
        private static string OkcShortName39(string p)
        {
            switch (p)
            {
                case "hugin": return "Hugin";
                case "inpos": return "İnpos M530";
                case "token": return "Beko / Token";
                case "paygo": return "PayGo";
                case "simulator": return "Deneme cihazı";
                case "http": return "HTTP köprüsü";
                default: return OkcNames39.ContainsKey(p) ? OkcNames39[p] : p;
            }
        }
        /// Sürücüsü hazır bir sağlayıcı mı.
        private static bool OkcProviderReady(string p)
        {
            IOkcDriver39 drv;
            // False for null, empty, "none", an unregistered provider or a driver that is not
            // Ready.
            return !string.IsNullOrEmpty(p) && p != "none" && OkcDrivers39.TryGetValue(p, out drv) && drv.Ready;
        }
        /// <summary>
        /// Converts a legacy "second" device into an extra device with id "2". The key is removed
        /// first, so the conversion happens at most once. An empty, "none" or duplicate-of-main
        /// provider is simply dropped. Pairing data for "hugin" or "inpos" is deep-copied from the
        /// main settings.
        /// </summary>
        private void OkcMigrateSecond()
        {
            JObj okc = State.Obj("okc39");
            JObj sec = okc != null ? okc.Obj("second") : null;
            if (sec == null) return;
            okc.Remove("second");
            string p = sec.Str("provider");
            if (p.Length == 0 || p == "none" || p == okc.Str("provider")) return; // yinelenen gösterme
            JObj e = U.O("id", "2", "provider", p, "name", "", "pairedAt", U.NowIso());
            if (p == "hugin" && okc.Obj("hugin") != null) e.Set("hugin", okc.Obj("hugin").DeepCopy());
            if (p == "inpos" && okc.Obj("inpos") != null) e.Set("inpos", okc.Obj("inpos").DeepCopy());
            okc.ArrOrNew("devices").Add(e);
        }
        private OkcConfig39 OkcConfigFor(string id)
        {
            // "1" = ana cihaz.
            if (string.IsNullOrEmpty(id) || id == "1")
            {
                // The main device is the base config with id "1" and the stored main name
                // attached.
                OkcConfig39 c0 = OkcConfig(); c0.DeviceId = "1"; c0.Name = OkcState39.Str("name"); return c0;
            }
            JObj e = OkcExtraFind(id);
            if (e == null) return null;
            // An extra device starts from a copy of the main config, so timeout and other settings
            // are inherited. Only identity and "hugin" pairing fields are overwritten.
            OkcConfig39 c = OkcConfig();
            JObj hg = e.Obj("hugin") ?? new JObj();
            c.DeviceId = id; c.Name = e.Str("name"); c.Provider = e.Str("provider");
            c.SoftwareId = hg.Str("softwareId"); c.SerialNo = hg.Str("serialNo");
            c.HuginMode = hg.Str("mode") == "gateway" ? "gateway" : "local";
            c.GatewayUrl = hg.Str("gatewayUrl"); c.TsmToken = hg.Str("tsmToken"); c.Merchant = hg.Str("merchantHeader");
            c.Host = c.Provider == "hugin" ? hg.Str("host") : "";
            // Host and port apply only to "hugin"; a stored port of 0 or less falls back to
            // HuginApi79.DefaultPort. Other providers get an empty host and port 0.
            c.Port = c.Provider == "hugin" ? (U.I(hg["port"]) > 0 ? U.I(hg["port"]) : HuginApi79.DefaultPort) : 0;
            return c;
        }
        /// Ana cihaz satışa hazır mı.
        private bool OkcMainReady()
        {
            return OkcProviderReady(OkcConfig().Provider);
        }
        public bool OkcPaused()
        {
            JObj okc = State.Obj("okc39");
            return okc != null && okc.Bool("paused");
        }
        /// Satışa katılan tüm cihazlar (ana + ek; duraklatılmışsa boş).
        private System.Collections.Generic.List<OkcConfig39> OkcUsable()
        {
            System.Collections.Generic.List<OkcConfig39> list = new System.Collections.Generic.List<OkcConfig39>();
            // Pausing empties the list, so nothing is offered for sale.
            if (OkcPaused()) return list;
            if (OkcMainReady()) list.Add(OkcConfigFor("1"));
            // Extra devices join after the main device, in stored order, and only when their
            // provider is ready and they have a pairedAt time.
            foreach (JObj x in OkcExtra().Objs())
                if (OkcProviderReady(x.Str("provider")) && x.Str("pairedAt").Length > 0)
                {
                    OkcConfig39 c = OkcConfigFor(x.Str("id"));
                    if (c != null) list.Add(c);
                }
            return list;
        }
        /// Cihazın adı; yoksa sağlayıcının kısa adı.
        private static string OkcDeviceName(OkcConfig39 c)
        {
            return c.Name.Length > 0 ? c.Name : OkcShortName39(c.Provider);
        }
        /// Belirli bir cihaz isteniyorsa o; yoksa ilk uygun cihaz.
        /// Hiç uygun cihaz yoksa null.
        private OkcConfig39 OkcPick(string device)
        {
            System.Collections.Generic.List<OkcConfig39> u = OkcUsable();
            if (u.Count == 0) return null;
            // Picks the requested device only if it is usable. A null or unusable id falls back to
            // the first entry, which is the main device whenever it is ready.
            return u.FirstOrDefault(x => x.DeviceId == (device ?? "")) ?? u[0];
        }
        private JObj OkcDeviceView(string id, string provider, string name, bool paired, JObj hg, JObj ip)
        {
            JObj huginPub = null;
            if (hg != null)
            {
                huginPub = new JObj();
                // Copies the pairing data without tsmToken and exposes only whether a token
                // exists.
                foreach (var kv in hg) if (kv.Key != "tsmToken") huginPub.Set(kv.Key, kv.Value);
                huginPub.Set("hasTsmToken", hg.Str("tsmToken").Length > 0);
            }
            string serial = (provider == "hugin" && hg != null) ? hg.Str("serialNo")
                : (provider == "inpos" && ip != null) ? ip.Str("serialNo")
                : "";
            // PayGo data comes from the main settings for id "1", or from the matching extra
            // device otherwise. Its serial is used only when none was found above.
            JObj pga = (provider == "paygo")
                ? ((id == "1") ? OkcState39.Obj("paygo") : (OkcExtraFind(id) ?? new JObj()).Obj("paygo"))
                : null;
            if (pga != null && serial.Length == 0) serial = pga.Str("serialNo");
            // Connection label defaults: paygo and token "usb", hugin "4g" in gateway mode and
            // otherwise "lan", inpos "lan", and anything else empty.
            string conn = (provider == "paygo")
                ? ((pga != null && pga.Str("conn").Length > 0) ? pga.Str("conn") : "usb")
                : (provider == "token") ? "usb"
                : (provider == "hugin" && hg != null) ? (hg.Str("conn").Length > 0 ? hg.Str("conn") : (hg.Str("mode") == "gateway" ? "4g" : "lan"))
                : (provider == "inpos" && ip != null) ? (ip.Str("conn").Length > 0 ? ip.Str("conn") : "lan")
                : "";
            return U.O(
                "id", id, "provider", provider, "providerName", OkcShortName39(provider), "name", name,
                "paired", paired, "serialNo", serial, "hugin", huginPub,
                "inpos", (ip != null) ? ip.DeepCopy() : null,
                "main", id == "1",
                "conn", conn,
                "paygo", (pga != null) ? pga.DeepCopy() : null);
        }
        /// Tüm cihazların görünüm özeti: ana cihaz (id "1") + ek cihazlar.
        private JArr OkcDeviceViews()
        {
            JArr arr = new JArr();
            JObj okc = OkcState39;
            string mp = okc.Str("provider");
            // The main device is listed only when a provider other than "none" is set. Its paired
            // flag reflects provider readiness alone, while extra devices also need pairedAt.
            if (mp.Length > 0 && mp != "none")
                arr.Add(OkcDeviceView("1", mp, okc.Str("name"), OkcProviderReady(mp),
                    mp == "hugin" ? okc.Obj("hugin") : null,
                    mp == "inpos" ? okc.Obj("inpos") : null));
            foreach (JObj x in OkcExtra().Objs())
                arr.Add(OkcDeviceView(x.Str("id"), x.Str("provider"), x.Str("name"),
                    OkcProviderReady(x.Str("provider")) && x.Str("pairedAt").Length > 0,
                    x.Obj("hugin"), x.Obj("inpos")));
            return arr;
        }
    }
}
