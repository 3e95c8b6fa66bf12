/*
 * Holds the connection and pairing settings of one device. From builds a config from a parsed JSON
 * dictionary and fills in defaults; ToJson writes it back with the same keys, nesting two
 * vendor-specific groups. DeviceJson removes the bridge-level keys for the device record. Apply
 * merges a settings form for the current Vendor and clears the pairing whenever a value that
 * identifies the device changes. Copy gives a separate instance to work on.
 */
using System;
using System.Collections.Generic;

namespace Belrevex.OkcBridge
{
    public sealed class BridgeConfig
    {
        public string Vendor = "none";
        public string AppNo = "";
        public string PcIp = "";
        public string DeviceIp = "";
        public string DeviceSerial = "";
        public string Connection = "lan";    // "lan" | "wifi" | "usb"
        public string ComPort = "";
        public string Token = "";
        /// <summary>
        /// Zero by default; Apply sets a vendor-specific default port when the form gives none.
        /// </summary>
        public int PairPort;
        public int Baud = 9600;
        /// <summary>
        /// From accepts only values above 1024 and falls back to 9075 otherwise.
        /// </summary>
        public int ListenPort = 9075;
        /// <summary>
        /// From accepts only values of 10 or more and falls back to 120 otherwise.
        /// </summary>
        public int TimeoutSec = 120;
        public bool Paired;
        public string PairedAt = "";

        // Çoklu yazarkasa: bir POS'a birden fazla cihaz bağlanabilir; her cihazın kimliği ve adı.
        public string Id = "1";
        public string Name = "";

        // Hugin özel ayarları.
        public string HgMode = "local";      // "local" | "gateway"
        public string HgHost = "";           // yerel mod: cihaz adresi
        public int HgPort = HuginAdapter.DefaultPort;
        public string HgVkn = "";            // SoftwareId
        public string HgHw = "";             // HardwareId
        public string HgGateway = "";        // gateway modu: adres
        public string HgTsm = "";            // gateway modu: TSM token
        public string HgSerial = "";
        public string HgMerchant = "";
        // Paygo özel ayarları.
        public string PgCashier = "";
        public string PgCashierPwd = "";

        /// <summary>
        /// Integers are written as long values. The token and the stored passwords and secrets are
        /// included in this output.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return MiniJson.O(
                "vendor", Vendor, "appNo", AppNo, "pcIp", PcIp, "deviceIp", DeviceIp,
                "deviceSerial", DeviceSerial, "connection", Connection, "comPort", ComPort,
                "token", Token, "pairPort", (long)PairPort, "baud", (long)Baud,
                "listenPort", (long)ListenPort, "timeoutSec", (long)TimeoutSec,
                "paired", Paired, "pairedAt", PairedAt, "id", Id, "name", Name,
                "hugin", MiniJson.O("mode", HgMode, "host", HgHost, "port", (long)HgPort,
                    "softwareId", HgVkn, "hardwareId", HgHw, "gatewayUrl", HgGateway,
                    "tsmToken", HgTsm, "serialNo", HgSerial, "merchant", HgMerchant),
                "paygo", MiniJson.O("cashier", PgCashier, "cashierPwd", PgCashierPwd));
        }

        /// <summary>
        /// Reads Vendor but never changes it, so Vendor must be set before the call. Only three
        /// vendor values are handled, and any other value leaves the config untouched. Each branch
        /// compares the normalized input with the stored values before it overwrites them.
        /// </summary>
        public void Apply(Dictionary<string, object> s)
        {
            if (s == null) return;
            // Eşleşmeyi etkileyen bir bilgi değişirse önceki eşleşme geçersiz sayılır.
            if (Vendor == "inpos")
            {
                string serial = MiniJson.S(s, "serialNo").Trim().ToUpperInvariant();
                string appNo = MiniJson.S(s, "appNo").Trim();
                if (appNo.Length == 0) appNo = "1";
                string pcIp = MiniJson.S(s, "pcIp").Trim();
                // Ports outside 1–65535 or missing fall back to 59000; for example, 70000 becomes
                // 59000.
                int port = MiniJson.N(s, "port") > 0 && MiniJson.N(s, "port") < 65536 ? (int)MiniJson.N(s, "port") : InposAdapter.DefaultPort;
                // The serial is upper-cased before the comparison, so entering "ab12" when "AB12"
                // is stored does not unpair the device.
                if (serial != DeviceSerial || appNo != AppNo || port != PairPort || pcIp != PcIp) { Paired = false; PairedAt = ""; }
                DeviceSerial = serial;
                AppNo = appNo.Length > 0 ? appNo : "1";
                PairPort = port;
                PcIp = pcIp;
                return;
            }
            if (Vendor == "paygo")
            {
                string conn = MiniJson.S(s, "conn");
                // Any value other than "lan" or "wifi", including an empty one, is treated as
                // "usb".
                if (conn != "lan" && conn != "wifi") conn = "usb";
                string comPort = MiniJson.S(s, "comPort").Trim().ToUpperInvariant();
                string host = MiniJson.S(s, "host").Trim();
                int port = MiniJson.N(s, "port") > 0 && MiniJson.N(s, "port") < 65536 ? (int)MiniJson.N(s, "port") : PaygoAdapter.DefaultPort;
                // With USB the host is cleared and the port fixed at 41200 before the change
                // check, so only the connection type can unpair. The COM port never takes part in
                // that check.
                if (conn == "usb") { host = ""; port = PaygoAdapter.DefaultPort; }
                else comPort = "";
                if (conn != Connection || host != DeviceIp || port != PairPort) { Paired = false; PairedAt = ""; }
                Connection = conn;
                DeviceIp = host;
                PairPort = port;
                // For LAN or Wi-Fi this clears ComPort. For USB an empty entry keeps the stored
                // port.
                if (conn == "lan" || conn == "wifi" || comPort.Length > 0) ComPort = comPort;
                string cashier = MiniJson.S(s, "cashier").Trim();
                // An empty cashier keeps the stored one.
                if (cashier.Length > 0) PgCashier = cashier;
                // Boş gönderilince mevcut şifre korunur.
                if (MiniJson.S(s, "cashierPwd").Trim().Length > 0) PgCashierPwd = MiniJson.S(s, "cashierPwd").Trim();
                return;
            }
            if (Vendor == "hugin")
            {
                // Any mode other than "gateway" becomes "local".
                string mode = MiniJson.S(s, "mode") == "gateway" ? "gateway" : "local";
                string host = MiniJson.S(s, "host").Trim();
                string softwareId = MiniJson.S(s, "softwareId").Trim();
                string gateway = MiniJson.S(s, "gatewayUrl").Trim();
                string serial = MiniJson.S(s, "serialNo").Trim().ToUpperInvariant();
                // Unlike the other branches, there is no upper bound here; any positive number is
                // accepted, and 0 or a missing value gives 4443.
                int port = MiniJson.N(s, "port") > 0 ? (int)MiniJson.N(s, "port") : HuginAdapter.DefaultPort;
                // Local mode compares host and port, while gateway mode compares the gateway URL
                // and serial. A software ID change or a mode switch counts in both modes.
                bool changed = mode != HgMode || softwareId != HgVkn
                    || (mode == "local" ? host != HgHost || port != HgPort : gateway != HgGateway || serial != HgSerial);
                HgMode = mode;
                // The host is kept only in local mode, and the serial is stored only in gateway
                // mode (or by the paired block below).
                HgHost = mode == "local" ? host : "";
                HgPort = port;
                HgVkn = softwareId;
                HgGateway = gateway;
                if (mode == "gateway") HgSerial = serial;
                // Boş gönderilince mevcut değerler korunur.
                if (MiniJson.S(s, "tsmToken").Trim().Length > 0) HgTsm = MiniJson.S(s, "tsmToken").Trim();
                // Unlike the other values, the hardware ID is not trimmed.
                if (MiniJson.S(s, "hardwareId").Length > 0) HgHw = MiniJson.S(s, "hardwareId");
                // A form that reports paired with a non-empty serial wins over the change check.
                // It sets the serial in both fields and marks the device paired. It keeps an
                // existing PairedAt.
                if (MiniJson.B(s, "paired") && MiniJson.S(s, "serialNo").Length > 0)
                {
                    HgSerial = serial;
                    HgMerchant = MiniJson.S(s, "merchant");
                    DeviceSerial = serial;
                    Paired = true;
                    if (PairedAt.Length == 0) PairedAt = DateTime.Now.ToString("o");
                }
                else if (changed) { Paired = false; PairedAt = ""; }
            }
        }

        /// <summary>
        /// Every field is a string, int or bool, so this shallow clone can be changed without
        /// affecting the original.
        /// </summary>
        public BridgeConfig Copy() { return (BridgeConfig)MemberwiseClone(); }

        /// <summary>
        /// Builds from ToJson, so any new bridge-level key added there must also be removed here.
        /// </summary>
        public Dictionary<string, object> DeviceJson()
        {
            // Token ve köprünün kendi ayarları cihaz kaydında yer almaz.
            var d = ToJson();
            d.Remove("token");
            d.Remove("listenPort");
            d.Remove("timeoutSec");
            d.Remove("devices");
            return d;
        }

        /// <summary>
        /// A null dictionary returns all defaults. Empty vendor, connection or id fall back to
        /// "none", "lan" and "1". For example, listenPort 80 becomes 9075 and timeoutSec 5 becomes
        /// 120.
        /// </summary>
        public static BridgeConfig From(Dictionary<string, object> d)
        {
            var c = new BridgeConfig();
            if (d == null) return c;
            c.Vendor = MiniJson.S(d, "vendor").Length > 0 ? MiniJson.S(d, "vendor") : "none";
            c.AppNo = MiniJson.S(d, "appNo");
            c.PcIp = MiniJson.S(d, "pcIp");
            c.DeviceIp = MiniJson.S(d, "deviceIp");
            c.DeviceSerial = MiniJson.S(d, "deviceSerial");
            c.Connection = MiniJson.S(d, "connection").Length > 0 ? MiniJson.S(d, "connection") : "lan";
            c.ComPort = MiniJson.S(d, "comPort");
            c.Token = MiniJson.S(d, "token");
            c.PairPort = (int)MiniJson.N(d, "pairPort");
            c.Baud = MiniJson.N(d, "baud") > 0 ? (int)MiniJson.N(d, "baud") : 9600;
            c.ListenPort = MiniJson.N(d, "listenPort") > 1024 ? (int)MiniJson.N(d, "listenPort") : 9075;
            c.TimeoutSec = MiniJson.N(d, "timeoutSec") >= 10 ? (int)MiniJson.N(d, "timeoutSec") : 120;
            c.Paired = MiniJson.B(d, "paired");
            c.PairedAt = MiniJson.S(d, "pairedAt");
            c.Id = MiniJson.S(d, "id").Length > 0 ? MiniJson.S(d, "id") : "1";
            c.Name = MiniJson.S(d, "name");
            // Paygo özel ayarları
            Dictionary<string, object> pg; d.TryGetValue("paygo", out object pgo); pg = pgo as Dictionary<string, object>;
            if (pg != null) { c.PgCashier = MiniJson.S(pg, "cashier"); c.PgCashierPwd = MiniJson.S(pg, "cashierPwd"); }
            // Hugin özel ayarları
            Dictionary<string, object> hg; d.TryGetValue("hugin", out object hgo); hg = hgo as Dictionary<string, object>;
            if (hg != null)
            {
                // Any mode other than "gateway" is read as "local", and a port of 0 or less
                // becomes 4443, the same as in Apply.
                c.HgMode = MiniJson.S(hg, "mode") == "gateway" ? "gateway" : "local";
                c.HgHost = MiniJson.S(hg, "host");
                c.HgPort = MiniJson.N(hg, "port") > 0 ? (int)MiniJson.N(hg, "port") : HuginAdapter.DefaultPort;
                c.HgVkn = MiniJson.S(hg, "softwareId");
                c.HgHw = MiniJson.S(hg, "hardwareId");
                c.HgGateway = MiniJson.S(hg, "gatewayUrl");
                c.HgTsm = MiniJson.S(hg, "tsmToken");
                c.HgSerial = MiniJson.S(hg, "serialNo");
                c.HgMerchant = MiniJson.S(hg, "merchant");
            }
            return c;
        }
    }
}
