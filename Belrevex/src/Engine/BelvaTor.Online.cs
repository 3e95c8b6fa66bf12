/*
 * Handles the fiscal register device routes and the intake of delivery-platform orders for the App
 * class. Pairing, renaming, deleting and option requests all edit shared state: OkcState39 holds
 * the main device (id "1") and OkcExtra holds further devices with ids such as "d2" and "d3".
 * Where the provider needs it, these routes call the bridge program through OkcBridgeDriver39, and
 * they call Save before replying. The order code sends HTTP calls built from a per-platform
 * credential object and turns raw platform packages into one common order shape. It also caches
 * the login token inside that credential object so later calls reuse it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up, skipping loopback and tunnel
        /// adapters and any 169.254.x or 127.x address. Each entry records the address, "wifi" for
        /// wireless adapters or "lan" for all others, and the adapter name. Any exception from the
        /// network API is swallowed, so the result may be partial or empty instead of an error.
        /// </summary>
        private static JArr OkcLocalIps()
        {
            JArr list = new JArr();
            try {
                foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if(nic.OperationalStatus != OperationalStatus.Up ||
                       nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                       nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    string kind = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi" : "lan";
                    foreach(UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses) {
                        if(addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = addr.Address.ToString();
                        if(ip.StartsWith("169.254.") || ip.StartsWith("127.")) continue;
                        list.Add(U.O(new object[]{"ip",ip,"kind",kind,"name",nic.Name}));
                    }
                }
            } catch {}
            return list;
        }
        /// <summary>
        /// Finds the next extra-device id from the largest number left after stripping leading 'd'
        /// characters from existing ids. The search starts at 1, so the first extra device is "d2".
        /// Example: ids d2 and d5 give max 5 and the result "d6". Ids that do not parse are
        /// ignored, and numbers freed by deletions are not reused.
        /// </summary>
        private string OkcNewDeviceId()
        {
            int max = 1;
            foreach(JObj extra in OkcExtra().Objs()) {
                int num;
                if(int.TryParse(extra.Str("id").TrimStart('d'),out num) && num > max) max = num;
            }
            return "d" + (max + 1).ToString();
        }
        /// <summary>
        /// An empty or "new" request becomes "1" while no main provider is set (or it is "none"),
        /// and a fresh extra id otherwise. An explicit id must be "1" or an existing extra device,
        /// or a user error is thrown.
        /// </summary>
        private string OkcResolveNewId(string device)
        {
            device = (device ?? "").Trim();
            if(device.Length == 0 || device == "new") {
                string mainProvider = OkcState39.Str("provider");
                if(mainProvider.Length == 0 || mainProvider == "none") return "1";
                // The main device counts as one slot. For example, with a limit of 4 and three
                // extras, 3 + 1 >= 4 rejects the new device.
                if(OkcExtra().Count + 1 >= OkcMaxDevices)
                    throw new UserError("En çok " + OkcMaxDevices.ToString() + " yazarkasa kaydedilebilir.");
                return OkcNewDeviceId();
            }
            if(device != "1" && OkcExtraFind(device) == null) throw new UserError("Cihaz bulunamadı.");
            return device;
        }
        /// <summary>
        /// Null becomes an empty string, and names longer than 40 characters are cut to their first
        /// 40.
        /// </summary>
        private static string OkcCleanName(string n)
        {
            n = (n ?? "").Trim();
            if(n.Length <= 40) return n;
            return n.Substring(0,40);
        }
        /// <summary>
        /// Makes the given provider the main device and clears the userOff flag that deletion sets.
        /// Connection, scope and timeout get defaults only when missing or zero, so earlier options
        /// survive a re-pair. If the hardware settings have fiscalEnabled on, it is switched off
        /// and written back to State.
        /// </summary>
        private void OkcSetMain(string provider,string name)
        {
            JObj main = OkcState39;
            main.Set("provider",provider).Set("name",name).Remove("userOff");
            if(main.Str("connection").Length == 0) main.Set("connection","lan");
            if(main.Str("scope").Length == 0) main.Set("scope","all");
            if(U.I(main["timeoutSec"]) == 0) main.Set("timeoutSec",120L);
            JObj hardware = Hardware;
            if(hardware != null && hardware.Bool("fiscalEnabled")) {
                hardware.Set("fiscalEnabled",false);
                State.Set("hardware",hardware);
            }
        }
        /// <summary>
        /// Finds the extra entry by id, or appends a new one. When the provider changes, the hugin,
        /// inpos and paygo blocks are dropped so settings from a previous provider are not carried
        /// over. pairedAt is refreshed on every call.
        /// </summary>
        private JObj OkcUpsertExtra(string id,string provider,string name)
        {
            JObj extra = OkcExtraFind(id);
            if(extra == null) {
                extra = U.O(new object[]{"id",id});
                OkcExtra().Add(extra);
            }
            if(extra.Str("provider") != provider) {
                extra.Remove("hugin");
                extra.Remove("inpos");
                extra.Remove("paygo");
            }
            extra.Set("provider",provider).Set("name",name).Set("pairedAt",U.NowIso());
            return extra;
        }
        /// <summary>
        /// Throws if another device with the same provider already has this serial, compared with
        /// U.Eq. The entry whose id equals exceptId is skipped, so re-pairing the same device
        /// passes. An empty serial skips the check entirely.
        /// </summary>
        private void OkcAssertUniqueSerial(string provider,string serial,string exceptId)
        {
            if(serial.Length == 0) return;
            foreach(JObj view in OkcDeviceViews().Objs()) {
                if(view.Str("id") != exceptId && view.Str("provider") == provider && U.Eq(view.Str("serialNo"),serial))
                    throw new UserError("Bu sicil numaralı cihaz zaten kayıtlı" + (view.Str("name").Length > 0 ? " (" + view.Str("name") + ")" : "") + ".");
            }
        }
        /// <summary>
        /// Returns false for an unknown path or a wrong HTTP method, leaving the request unhandled.
        /// Returns true after a response has been sent.
        /// </summary>
        private bool HandleOkcDevices(Ctx c,string path,string method)
        {
            switch(path) {
            case "/api/okc39/devices": {
                JArr devices = new JArr();
                List<OkcConfig39> usable = OkcUsable();
                // Devices are listed only when at least two usable configs exist. With a single
                // device the client gets an empty array along with the scope.
                if(usable.Count >= 2) {
                    foreach(OkcConfig39 cfg in usable)
                        devices.Add(U.O(new object[]{"device",cfg.DeviceId,"provider",cfg.Provider,"name",OkcDeviceName(cfg),"brand",OkcShortName39(cfg.Provider)}));
                }
                c.SendJson(U.O(new object[]{"ok",true,"devices",devices,"scope",OkcConfig().Scope}),200);
                return true;
            }
            case "/api/okc39/device/pair": {
                if(method != "POST") return false;
                // Only the admin role may change devices, and the role is checked before the body
                // is read.
                AssertRole(c,"Yönetici");
                JObj body = c.Obj();
                string provider = body.Str("provider");
                string name = OkcCleanName(body.Str("name"));
                if(!U.In(provider,new string[]{"inpos","token","paygo","simulator"})) throw new UserError("Cihaz seçimi geçersiz.");
                if(!OkcProviderReady(provider)) throw new UserError(OkcShortName39(provider) + " entegrasyonu henüz etkin değil.");
                // The id is resolved before the settings are validated, so the uniqueness checks
                // below can exclude the device that is being re-paired.
                string id = OkcResolveNewId(body.Str("device"));
                JObj inposSettings = null;
                if(provider == "inpos") {
                    JObj input = body.Obj("settings") ?? new JObj();
                    // The serial is upper-cased before the 12-character check, so lowercase input
                    // is accepted.
                    string serialNo = input.Str("serialNo").Trim().ToUpperInvariant();
                    string appNo = input.Str("appNo").Trim();
                    string pcIp = input.Str("pcIp").Trim();
                    int port = U.I(input["port"]);
                    if(!U.Match(serialNo,"\\A[A-Z0-9]{12}\\z"))
                        throw new UserError("Cihaz sicil numarası 12 karakter olmalı (ör. SD0012345678). Cihazın arkasındaki etikette yazar.");
                    if(appNo.Length == 0) appNo = "1";
                    if(!U.Match(appNo,"\\A\\d{1,9}\\z")) throw new UserError("Uygulama numarası rakamlardan oluşmalı.");
                    // A missing port becomes 59000 before the range check; ports below 1025 are
                    // rejected.
                    if(port == 0) port = 59000;
                    if(port < 1025 || port > 65535) throw new UserError("Port 1025–65535 arasında olmalı (öntanımlı 59000).");
                    if(pcIp.Length > 0 && !U.Match(pcIp,"\\A\\d{1,3}(\\.\\d{1,3}){3}\\z"))
                        throw new UserError("Bilgisayar IP adresi geçersiz (boş bırakılabilir).");
                    // The serial must not already belong to another inpos device; this device's
                    // own id is excluded.
                    OkcAssertUniqueSerial("inpos",serialNo,id);
                    inposSettings = U.O(new object[]{"serialNo",serialNo,"appNo",appNo,"port",(long)port,"pcIp",pcIp});
                }
                JObj paygoSettings = null;
                string cashierPwdToSend = "";
                if(provider == "paygo") {
                    JObj input = body.Obj("settings") ?? new JObj();
                    string conn = input.Str("conn");
                    if(conn.Length == 0) conn = "usb";
                    if(!U.In(conn,new string[]{"usb","lan","wifi"})) throw new UserError("PayGo için USB kablosu, Ethernet ya da Wi‑Fi seçin.");
                    string comPort = input.Str("comPort").Trim().ToUpperInvariant();
                    string host = input.Str("host").Trim();
                    int port = U.I(input["port"]);
                    // For USB the host is cleared and the port is forced to 41200 whatever was
                    // sent, and an empty COM port is allowed. For LAN or Wi-Fi the COM port is
                    // cleared and an IPv4-shaped host is required.
                    if(conn == "usb") {
                        host = "";
                        port = 41200;
                        if(comPort.Length > 0 && !U.Match(comPort,"\\ACOM\\d{1,3}\\z")) throw new UserError("COM portu geçersiz (ör. COM3).");
                    } else {
                        comPort = "";
                        if(port == 0) port = 41200;
                        if(!U.Match(host,"\\A\\d{1,3}(\\.\\d{1,3}){3}\\z")) throw new UserError("Cihazın IP adresini yazın (ör. 192.168.1.50).");
                        if(port < 1 || port > 65535) throw new UserError("Port geçersiz (öntanımlı 41200).");
                    }
                    // Only one paygo device may exist. Any other device with provider paygo blocks
                    // the pairing, while re-pairing the same id passes.
                    foreach(JObj view in OkcDeviceViews().Objs()) {
                        if(view.Str("id") != id && view.Str("provider") == "paygo")
                            throw new UserError("Bu bilgisayarda zaten bir PayGo cihazı kayıtlı" + (view.Str("name").Length > 0 ? " (" + view.Str("name") + ")" : "") + ". Bir bilgisayara tek PayGo bağlanabilir.");
                    }
                    string cashier = input.Str("cashier").Trim();
                    string cashierPwd = input.Str("cashierPwd").Trim();
                    if(cashier.Length > 0 && !U.Match(cashier,"\\A\\d{1,2}\\z")) throw new UserError("Kasiyer no 1–2 haneli olmalı (ör. 01).");
                    if(cashierPwd.Length > 0 && !U.Match(cashierPwd,"\\A\\d{1,8}\\z")) throw new UserError("Kasiyer şifresi rakamlardan oluşmalı.");
                    // Previous paygo settings come from the main state for id "1", or from the
                    // extra entry otherwise. This lets the cashier number and the password flag
                    // survive a re-pair without re-entering them.
                    JObj previous = id == "1" ? OkcState39.Obj("paygo") : (OkcExtraFind(id) ?? new JObj()).Obj("paygo");
                    // Only a flag is stored locally, true if a password is given now or was given
                    // before. Example: an earlier pairing stored cashier "03" with a password, and
                    // empty cashier and password fields keep "03" and the flag true. With no
                    // history, the cashier falls back to "00".
                    bool hasPwd = cashierPwd.Length > 0 || previous != null && previous.Bool("hasCashierPwd");
                    string cashierNo = cashier.Length > 0 ? cashier : previous != null && previous.Str("cashier").Length > 0 ? previous.Str("cashier") : "00";
                    paygoSettings = U.O(new object[]{"conn",conn,"comPort",comPort,"host",host,"port",(long)port,"cashier",cashierNo,"hasCashierPwd",hasPwd});
                    // The password itself lives only in cashierPwdToSend for the bridge call and
                    // never enters paygoSettings.
                    if(cashierPwd.Length > 0) cashierPwdToSend = cashierPwd;
                }
                // The inpos connection is kept apart from inposSettings and added only after the
                // bridge call, so the bridge receives the settings without conn.
                string inposConn = provider == "inpos" ? (body.Obj("settings") ?? new JObj()).Str("conn") : "";
                if(provider == "inpos") {
                    if(inposConn.Length == 0) inposConn = "lan";
                    if(!U.In(inposConn,new string[]{"lan","wifi","4g"}))
                        throw new UserError("İnpos M530 BelvaTor’a ağ üzerinden bağlanır: Ethernet kablosu, Wi‑Fi ya da 4G seçin.");
                }
                string message = OkcShortName39(provider) + " kaydedildi.";
                // The simulator provider skips the bridge entirely and keeps the default message.
                if(provider != "simulator") {
                    JObj vendor = U.O(new object[]{"vendor",provider,"device",id,"name",name});
                    if(inposSettings != null) vendor.Set("settings",inposSettings);
                    if(paygoSettings != null) {
                        // A deep copy is sent, so removing hasCashierPwd and adding the password
                        // do not alter the settings that get stored.
                        JObj sent = paygoSettings.DeepCopy();
                        sent.Remove("hasCashierPwd");
                        if(cashierPwdToSend.Length > 0) sent.Set("cashierPwd",cashierPwdToSend);
                        vendor.Set("settings",sent);
                    }
                    JObj pairResult;
                    try {
                        bool bridgeFlag;
                        // The vendor registration (5 s timeout) comes before the pair call, which
                        // is given 70 s. The bridgeFlag outputs are not read.
                        OkcBridgeDriver39.Call("POST","/api/vendor",vendor,5000,out bridgeFlag);
                        pairResult = OkcBridgeDriver39.Call("POST","/api/pair",U.O(new object[]{"device",id}),70000,out bridgeFlag);
                    } catch(UserError) {
                        throw;
                    } catch(Exception ex) {
                        throw new UserError("BelvaTor Yazarkasa Bağlantısı programına ulaşılamadı. Birkaç saniye bekleyip tekrar deneyin. (" + ex.Message + ")");
                    }
                    // Any pairStatus other than approved aborts before device state is changed,
                    // using the bridge's message when it has one.
                    if(pairResult.Str("pairStatus") != "approved")
                        throw new UserError(pairResult.Str("pairMessage").Length > 0 ? pairResult.Str("pairMessage") : "Eşleştirme tamamlanamadı.");
                    if(pairResult.Str("pairMessage").Length > 0) message = pairResult.Str("pairMessage");
                    if(paygoSettings != null) {
                        // The serial, and for USB the COM port, reported by the bridge replace the
                        // values that were entered. These details may sit under device or directly
                        // on the result.
                        JObj paired = pairResult.Obj("device") ?? pairResult;
                        if(paired.Str("deviceSerial").Length > 0) paygoSettings.Set("serialNo",paired.Str("deviceSerial"));
                        if(paygoSettings.Str("conn") == "usb" && paired.Str("comPort").Length > 0) paygoSettings.Set("comPort",paired.Str("comPort"));
                    }
                }
                if(inposSettings != null) inposSettings.Set("conn",inposConn);
                // Id "1" goes to the main state through OkcSetMain; any other id is stored in the
                // extra list.
                if(id == "1") {
                    OkcSetMain(provider,name);
                    if(inposSettings != null) OkcState39.Set("inpos",inposSettings);
                    if(paygoSettings != null) OkcState39.Set("paygo",paygoSettings);
                } else {
                    JObj extra = OkcUpsertExtra(id,provider,name);
                    if(inposSettings != null) extra.Set("inpos",inposSettings);
                    if(paygoSettings != null) extra.Set("paygo",paygoSettings);
                }
                JObj user = SessionUser(c);
                // InitializeOperationsState runs before the audit entry is added. The entry
                // records the provider short name, the device name, and the serial from the inpos
                // or paygo settings, or empty for other providers.
                InitializeOperationsState();
                AddOperationAudit("Yazarkasa eşleştirildi",user != null ? user.Str("displayName") : "",
                    U.O(new object[]{"cihaz",OkcShortName39(provider),"ad",name,"sicil",inposSettings != null ? inposSettings.Str("serialNo") : paygoSettings != null ? paygoSettings.Str("serialNo") : ""}));
                // Save runs once, after the device state and the audit entry are both updated.
                Save();
                c.SendJson(U.O(new object[]{"ok",true,"device",id,"message",message,"devices",OkcDeviceViews()}),200);
                return true;
            }
            case "/api/okc39/device/rename": {
                if(method != "POST") return false;
                AssertRole(c,"Yönetici");
                JObj body = c.Obj();
                string device = body.Str("device");
                string name = OkcCleanName(body.Str("name"));
                // Id "1" renames the main device. An unknown extra id throws before anything
                // changes.
                if(device == "1") {
                    OkcState39.Set("name",name);
                } else {
                    JObj extra = OkcExtraFind(device);
                    if(extra == null) throw new UserError("Cihaz bulunamadı.");
                    extra.Set("name",name);
                }
                string provider = OkcConfigFor(device).Provider;
                // For bridge-backed providers, the new name is pushed with a 3 s timeout. Bridge
                // failures are ignored, so the local rename is still saved.
                if(OkcBridgeVendors.Contains(provider)) {
                    try {
                        bool bridgeFlag;
                        OkcBridgeDriver39.Call("POST","/api/vendor",U.O(new object[]{"vendor",provider,"device",device,"name",name}),3000,out bridgeFlag);
                    } catch {}
                }
                Save();
                c.SendJson(U.O(new object[]{"ok",true,"devices",OkcDeviceViews()}),200);
                return true;
            }
            case "/api/okc39/device/delete": {
                if(method != "POST") return false;
                AssertRole(c,"Yönetici");
                string device = c.Obj().Str("device");
                // Scans up to the 3000 newest sales, newest first, for a fiscal record still
                // pending or on paper for this device. A record without a device id counts as
                // device "1". Older sales are not checked.
                foreach(JObj sale in Enumerable.Reverse(Arr("sales").Objs()).Take(3000)) {
                    JObj okc = sale.Obj("okc39");
                    if(okc != null && U.In(okc.Str("status"),new string[]{"pending","paper"})) {
                        if((okc.Str("device").Length > 0 ? okc.Str("device") : "1") == device)
                            throw new UserError("Bu cihazda bekleyen işlem var. İşlem bitince silin.");
                    }
                }
                string removedName;
                // Deleting the main device keeps its entry but resets the provider to none and
                // drops the provider blocks. If no extra devices remain, userOff is set.
                if(device == "1") {
                    removedName = OkcShortName39(OkcState39.Str("provider"));
                    OkcState39.Set("provider","none").Set("name","");
                    OkcState39.Remove("hugin");
                    OkcState39.Remove("inpos");
                    OkcState39.Remove("paygo");
                    if(OkcExtra().Count == 0) OkcState39.Set("userOff",true);
                } else {
                    JObj extra = OkcExtraFind(device);
                    if(extra == null) throw new UserError("Cihaz bulunamadı.");
                    removedName = OkcShortName39(extra.Str("provider"));
                    // The extra entry is removed locally before the bridge is asked to forget it.
                    // Bridge errors are ignored, so the local delete still succeeds.
                    OkcExtra().Remove(extra);
                    if(OkcBridgeVendors.Contains(extra.Str("provider"))) {
                        try {
                            bool bridgeFlag;
                            OkcBridgeDriver39.Call("POST","/api/device/delete",U.O(new object[]{"device",device}),3000,out bridgeFlag);
                        } catch {}
                    }
                }
                JObj user = SessionUser(c);
                InitializeOperationsState();
                AddOperationAudit("Yazarkasa silindi",user != null ? user.Str("displayName") : "",U.O(new object[]{"cihaz",removedName}));
                Save();
                c.SendJson(U.O(new object[]{"ok",true,"devices",OkcDeviceViews()}),200);
                return true;
            }
            case "/api/okc39/options": {
                if(method != "POST") return false;
                AssertRole(c,"Yönetici");
                JObj body = c.Obj();
                int timeout = U.I(body["timeoutSec"]);
                // A zero or missing timeout means the default of 120; any other value must be
                // 10–600. Example: 5 raises an error, 0 stores 120 and 300 stores 300.
                if(timeout != 0 && (timeout < 10 || timeout > 600)) throw new UserError("Bekleme süresi 10–600 saniye olmalı.");
                JObj main = OkcState39;
                // Scope becomes card only for the exact value card and all otherwise. printInfo is
                // overwritten on every call and is false when absent.
                main.Set("scope",body.Str("scope") == "card" ? "card" : "all").Set("timeoutSec",(long)(timeout > 0 ? timeout : 120)).Set("printInfo",body.Bool("printInfo"));
                // simMode changes only for one of the listed values; otherwise the previous mode
                // remains.
                if(U.In(body.Str("simMode"),new string[]{"approve","decline","fail","paper","timeout","random"})) main.Set("simMode",body.Str("simMode"));
                // paused is touched only when the body holds a real boolean, so omitting it leaves
                // the current setting.
                if(body["paused"] is bool) {
                    if(body.Bool("paused")) main.Set("paused",true);
                    else main.Remove("paused");
                }
                Save();
                c.SendJson(U.O(new object[]{"ok",true}),200);
                return true;
            }
            default:
                return false;
            }
        }
        /// <summary>
        /// Returns the online99 block from State, creating it with an empty orders array on first
        /// access so callers never get null.
        /// </summary>
        private JObj Online99
        {
            get {
                JObj online = State.Obj("online99");
                if(online == null) {
                    online = U.O(new object[]{"orders",new JArr()});
                    State.Set("online99",online);
                }
                return online;
            }
        }
        private JArr OnlineOrders99
        {
            get { return Online99.ArrOrNew("orders"); }
        }
        /// <summary>
        /// An explicit active of false disables a platform, while a missing active flag counts as
        /// on. tgo needs a supplier id, API key and secret; getir needs both secrets; yemeksepeti
        /// needs relay; any other key is never ready.
        /// </summary>
        private bool OnlineReady99(string mk)
        {
            JObj conf = MpConf(mk);
            if(conf["active"] != null && !conf.Bool("active")) return false;
            if(mk == "tgo") return conf.Str("supplierId").Length > 0 && conf.Str("apiKey").Length > 0 && conf.Str("apiSecret").Length > 0;
            if(mk == "getir") return conf.Str("appSecret").Length > 0 && conf.Str("restaurantSecret").Length > 0;
            return mk == "yemeksepeti" && conf.Bool("relay");
        }
        /// <summary>
        /// Converts Unix epoch milliseconds to a local-time string without a zone. Zero or a
        /// negative value falls back to U.NowIso, so 0 gives the current time rather than 1970.
        /// </summary>
        private static string Ms99(long ms)
        {
            if(ms <= 0) return U.NowIso();
            DateTime time = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            return time.ToString("yyyy-MM-ddTHH:mm:ss",U.Inv);
        }
        /// <summary>
        /// Returns the current UTC time as Unix epoch milliseconds.
        /// </summary>
        private static long NowMs99()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalMilliseconds;
        }
        /// <summary>
        /// Parses any JSON value through its string form as an invariant-culture double; missing or
        /// unparsable values become 0.
        /// </summary>
        private static double N99(object v)
        {
            double result;
            if(!double.TryParse(Json.ToStr(v),NumberStyles.Float,U.Inv,out result)) return 0;
            return result;
        }
        /// <summary>
        /// Requires a 1–12 digit supplier id plus key and secret before any request is made. The
        /// user agent is the supplier id with a suffix, cut to 30 characters, and Basic98 builds
        /// the Authorization value from key and secret. The stage flag switches the host, and {sid}
        /// in the path is replaced by the supplier id.
        /// </summary>
        private object TgoCall(JObj c,string method,string path,object body)
        {
            string supplierId = c.Str("supplierId");
            if(!U.Match(supplierId,"^\\d{1,12}$") || c.Str("apiKey").Length == 0 || c.Str("apiSecret").Length == 0)
                throw new UserError("Önce Trendyol Go satıcı ID, API anahtarı ve API gizli anahtarını girip kaydedin.");
            string agent = supplierId + " - BelvaTor";
            if(agent.Length > 30) agent = agent.Substring(0,30);
            Dictionary<string,string> headers = new Dictionary<string,string>{
                {"Authorization",Basic98(c.Str("apiKey"),c.Str("apiSecret"))},
                {"User-Agent",agent},
                {"x-agentname","BelvaTor"},
                {"x-executor-user",c.Str("executor").Length > 0 ? c.Str("executor") : "kasa@posvendor.example"}
            };
            string baseUrl = c.Bool("stage") ? "https://stageapi.tgoapis.com/integrator" : "https://api.tgoapis.com/integrator";
            MpResponse resp = MpHttp("tgo","Trendyol Go",method,baseUrl + path.Replace("{sid}",supplierId),headers,body == null ? null : Json.Write(body),"application/json; charset=utf-8",30000);
            // A 409 response is treated as success with an empty object. Other responses go
            // through MpJson with the credentials error text.
            if(resp.Status == 409) return new JObj();
            return MpJson("Trendyol Go",resp,"API anahtarı veya gizli anahtar hatalı.");
        }
        /// <summary>
        /// Walks nested modifierProducts recursively, indenting each level by two more spaces and
        /// listing each modifier's extra ingredients with + and removed ones with −. The line's own
        /// extras and removals follow the modifiers, and blank entries are dropped before joining
        /// with commas. Example: modifier Sauce with nested Garlic gives "Sauce,   Garlic".
        /// </summary>
        private static string TgoNote(JObj line)
        {
            List<string> parts = new List<string>();
            // The delegate is declared as null first so the lambda can call itself.
            Action<JArr,string> walk = null;
            walk = (arr,prefix) => {
                if(arr == null) return;
                foreach(JObj mod in arr.Objs()) {
                    parts.Add(prefix + mod.Str("name"));
                    walk(mod.Arr("modifierProducts"),prefix + "  ");
                    foreach(JObj extra in (mod.Arr("extraIngredients") ?? new JArr()).Objs()) parts.Add(prefix + "+ " + extra.Str("name"));
                    foreach(JObj removed in (mod.Arr("removedIngredients") ?? new JArr()).Objs()) parts.Add(prefix + "− " + removed.Str("name"));
                }
            };
            walk(line.Arr("modifierProducts"),"");
            foreach(JObj extra in (line.Arr("extraIngredients") ?? new JArr()).Objs()) parts.Add("+ " + extra.Str("name"));
            foreach(JObj removed in (line.Arr("removedIngredients") ?? new JArr()).Objs()) parts.Add("− " + removed.Str("name"));
            return string.Join(", ",parts.Where(p => p.Trim().Length > 0));
        }
        /// <summary>
        /// Quantity counts a line's items that are not cancelled, and their packageItemId values go
        /// into itemIds. A line whose items are all cancelled is dropped. Example: three items with
        /// one cancelled give qty 2.
        /// </summary>
        private JObj TgoOrder(JObj pk)
        {
            JArr lines = new JArr();
            JArr itemIds = new JArr();
            foreach(JObj line in (pk.Arr("lines") ?? new JArr()).Objs()) {
                int qty = 0;
                foreach(JObj item in (line.Arr("items") ?? new JArr()).Objs()) {
                    if(item.Bool("isCancelled")) continue;
                    qty++;
                    itemIds.Add(Json.ToStr(item["packageItemId"]));
                }
                if(qty == 0) continue;
                // unitSellingPrice is used when present, and price otherwise.
                double unitPrice = line["unitSellingPrice"] != null ? N99(line["unitSellingPrice"]) : N99(line["price"]);
                lines.Add(U.O(new object[]{"name",line.Str("name"),"qty",(double)qty,"unitPrice",unitPrice,"note",TgoNote(line),"extId",Json.ToStr(line["productId"])}));
            }
            JObj address = pk.Obj("address") ?? new JObj();
            JObj customer = pk.Obj("customer") ?? new JObj();
            JObj payment = pk.Obj("payment") ?? new JObj();
            // onDelivery may be a plain value or an object; for an object, its type is used, or
            // paymentType when type is empty.
            string deliveryPay = Json.ToStr(payment["onDelivery"]);
            JObj deliveryObj = payment["onDelivery"] as JObj;
            if(deliveryObj != null) deliveryPay = deliveryObj.Str("type").Length > 0 ? deliveryObj.Str("type") : deliveryObj.Str("paymentType");
            // PAY_WITH_CARD means paid online. Otherwise a cash value on delivery gives cash, and
            // any other value gives card.
            string paymentKind = payment.Str("paymentType") == "PAY_WITH_CARD" ? "online" : U.Eq(deliveryPay,"CASH") ? "cash" : "card";
            // Address parts are joined with spaces, skipping empty parts and one fixed value that
            // the filter excludes.
            string addressText = string.Join(" ",new string[]{address.Str("address1"),address.Str("address2"),address.Str("neighborhood"),address.Str("district"),address.Str("city")}
                .Where(x => x.Length > 0 && x != "TGO Yemek"));
            JObj userInfo = pk.Obj("userInformation");
            string appName = userInfo != null ? userInfo.Str("appName") : "";
            // Other on-delivery payments show the raw value lower-cased with underscores as
            // spaces, so CREDIT_CARD becomes "credit card". An empty value shows the default card
            // word.
            string paymentText = paymentKind == "online" ? "Online ödendi" : U.Eq(deliveryPay,"CASH") ? "Kapıda nakit" : "Kapıda " + (deliveryPay.Length > 0 ? deliveryPay.Replace('_',' ').ToLowerInvariant() : "kart");
            // ownCourier is true unless deliveryType is GO. The source maps one appName to a fixed
            // label, uses any other appName as it is, and falls back to the platform label.
            return U.O(new object[]{
                "platform","tgo",
                "extId",pk.Str("id"),
                "code",pk.Str("orderCode").Length > 0 ? pk.Str("orderCode") : pk.Str("orderNumber"),
                "createdAt",Ms99(pk.Int("packageCreationDate")),
                "customer",(customer.Str("firstName") + " " + customer.Str("lastName")).Trim(),
                "phone",address.Str("phone"),
                "address",addressText,
                "note",pk.Str("customerNote"),
                "payment",paymentKind,
                "paymentText",paymentText,
                "total",N99(pk["totalPrice"]),
                "lines",lines,
                "itemIds",itemIds,
                "ownCourier",pk.Str("deliveryType") != "GO",
                "pickup",pk.Bool("storePickupSelected"),
                "source",appName == "Galaxy" ? "GetirYemek (Uber Eats)" : appName.Length > 0 ? appName : "Trendyol Go",
                "test",pk.Bool("testPackage")
            });
        }
        /// <summary>
        /// Makes two requests, both for page 0 with size 50. The first gets packages in Created
        /// status; the second gets Cancelled packages modified in the last three hours (10,800,000
        /// ms). Created packages are fully converted, while cancelled ones become stubs with
        /// platform, extId, cancelled true and the reason code.
        /// </summary>
        private List<JObj> TgoFetch(JObj c)
        {
            List<JObj> orders = new List<JObj>();
            // The store id is URL-escaped before it goes into the query string.
            string storeFilter = c.Str("storeId").Length > 0 ? "&storeId=" + Uri.EscapeDataString(c.Str("storeId")) : "";
            JObj created = TgoCall(c,"GET","/order/meal/suppliers/{sid}/packages?packageStatuses=Created&page=0&size=50" + storeFilter,null) as JObj;
            JArr createdList = created != null ? created.Arr("content") : null;
            if(createdList == null) createdList = new JArr();
            foreach(JObj pk in createdList.Objs()) orders.Add(TgoOrder(pk));
            long now = NowMs99();
            JObj cancelled = TgoCall(c,"GET","/order/meal/suppliers/{sid}/packages?packageStatuses=Cancelled&packageModificationStartDate=" + (now - 10800000L).ToString() +
                "&packageModificationEndDate=" + now.ToString() + "&page=0&size=50" + storeFilter,null) as JObj;
            JArr cancelledList = cancelled != null ? cancelled.Arr("content") : null;
            if(cancelledList == null) cancelledList = new JArr();
            foreach(JObj pk in cancelledList.Objs())
                orders.Add(U.O(new object[]{"platform","tgo","extId",pk.Str("id"),"cancelled",true,"cancelReason",Json.ToStr((pk.Obj("cancelInfo") ?? new JObj())["reasonCode"])}));
            return orders;
        }
        /// <summary>
        /// Unless fresh is set, returns the cached token when it was obtained less than 3,000,000
        /// ms (50 minutes) ago. Otherwise it logs in with both secrets and accepts token or
        /// accessToken from the reply. The token and its time are then stored in the credential
        /// object under _token and _tokenAt.
        /// </summary>
        private string GetirToken(JObj c,bool fresh = false)
        {
            if(!fresh && c.Str("_token").Length > 0 && c.Int("_tokenAt") > NowMs99() - 3000000L) return c.Str("_token");
            if(c.Str("appSecret").Length == 0 || c.Str("restaurantSecret").Length == 0)
                throw new UserError("Önce Getir uygulama anahtarı ve restoran anahtarını girip kaydedin.");
            MpResponse resp = MpHttp("getir","Getir Yemek","POST","https://food-external-api-gateway.getirapi.com/auth/login",null,
                Json.Write(U.O(new object[]{"appSecretKey",c.Str("appSecret"),"restaurantSecretKey",c.Str("restaurantSecret")})),"application/json; charset=utf-8",30000);
            JObj login = MpJson("Getir Yemek",resp,"Uygulama anahtarı veya restoran anahtarı hatalı.") as JObj;
            string token = login != null ? (login.Str("token").Length > 0 ? login.Str("token") : login.Str("accessToken")) : "";
            if(token.Length == 0) throw new UserError("Getir Yemek oturum açmadı (anahtar yanıtı boş).");
            c.Set("_token",token).Set("_tokenAt",NowMs99());
            return token;
        }
        /// <summary>
        /// Tries at most twice. The first attempt uses the cached token, and a 401 triggers one
        /// retry after a fresh login. Any other status, or the second attempt's result, is returned
        /// through MpJson. A POST without a body sends an empty JSON object.
        /// </summary>
        private object GetirCall(JObj c,string method,string path,object body)
        {
            for(int attempt = 0; attempt < 2; attempt++) {
                Dictionary<string,string> headers = new Dictionary<string,string>{{"token",GetirToken(c,attempt > 0)}};
                MpResponse resp = MpHttp("getir","Getir Yemek",method,GetirBase + path,headers,
                    body == null ? (method == "POST" ? "{}" : null) : Json.Write(body),"application/json; charset=utf-8",30000);
                if(resp.Status != 401 || attempt != 0) return MpJson("Getir Yemek",resp,"Anahtarlar hatalı ya da süresi doldu.");
            }
            // The loop always returns on its second pass, so this line is not reached; the
            // language still requires a final return.
            return new JObj();
        }
    }
}
