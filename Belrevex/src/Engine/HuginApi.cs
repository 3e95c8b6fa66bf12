/*
 * Reports the machine's hardware address and keeps the device bridge's vendor settings in line
 * with the configured fiscal register. Settings builds the object that is posted. Sync reads the
 * bridge status, finds the configured device's entry and compares its reported fields with the
 * config. It posts only when they differ.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public static class HuginApi79
    {
        public const int DefaultPort = 4443;

        /// <summary>
        /// Skips loopback, tunnel and any interface without a 6-byte address. It prefers interfaces
        /// that are up, then non-wireless over wireless, and formats the address as uppercase hex
        /// pairs joined by colons. It returns an empty string when none is found or on any
        /// exception.
        /// </summary>
        public static string LocalMac()
        {
            try
            {
                System.Net.NetworkInformation.NetworkInterface nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                && i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                                && i.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    .OrderByDescending(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    .ThenBy(i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? 1 : 0)
                    .FirstOrDefault();
                if (nic != null)
                    return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch { }
            return "";
        }

        public static JObj Settings(OkcConfig39 c, bool paired, string merchant)
        {
            // A port of zero or less falls back to DefaultPort, so Port 0 becomes 4443. A null
            // merchant becomes an empty string.
            return U.O("mode", c.HuginMode, "host", c.Host, "port", (long)(c.Port > 0 ? c.Port : DefaultPort),
                "softwareId", c.SoftwareId, "hardwareId", c.HardwareId, "gatewayUrl", c.GatewayUrl,
                "tsmToken", c.TsmToken, "serialNo", c.SerialNo, "paired", paired, "merchant", merchant ?? "");
        }

        public static void Sync(OkcConfig39 c, string merchant)
        {
            // Without a serial number, nothing is checked or sent.
            if (c.SerialNo.Length == 0) return;
            JObj st = OkcBridgeDriver39.Status();
            // Device id "1" is matched against the top-level status object itself. Other ids are
            // looked up by "id" in the "devices" array, and a missing entry becomes an empty JObj
            // that fails the check below.
            JObj d = c.DeviceId == "1" ? st : (st.Arr("devices") ?? new JArr()).Objs()
                .FirstOrDefault(x => x.Str("id") == c.DeviceId) ?? new JObj();
            JObj hg = d.Obj("hugin") ?? new JObj();
            // The host is compared only outside gateway mode, so a host change alone triggers no
            // post in gateway mode.
            if (d.Str("vendor") == "hugin" && d.Bool("paired")
                && U.Eq(hg.Str("serialNo"), c.SerialNo) && hg.Str("softwareId") == c.SoftwareId
                && hg.Str("mode") == c.HuginMode && (c.HuginMode == "gateway" || hg.Str("host") == c.Host)) return;
            bool handled;
            // Sync returns nothing either way; the call's result and the handled flag are not
            // inspected.
            OkcBridgeDriver39.Call("POST", "/api/vendor", U.O("vendor", "hugin", "device", c.DeviceId,
                "name", c.Name, "settings", Settings(c, true, merchant)), 5000, out handled);
        }
    }
}
