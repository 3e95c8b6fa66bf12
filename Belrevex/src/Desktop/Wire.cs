/*
 * The host's side of the waiter / extra-till gateway. Messages are framed as the extra-till
 * client (KasaSend37 in Engine/App.ExtraTills.cs) frames them: a 4-byte big-endian length, then UTF-8
 * JSON. The certificate fingerprint is the lowercase SHA-256 hex of the raw certificate, the same
 * value the client pins. Secret makes the per-run key the host sends to the engine, and
 * PrivateAddress decides which peers may use the LAN services.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Desktop
{
    public static class Wire
    {
        /// <summary>
        /// A fresh random key for this run: 32 bytes as lowercase hex.
        /// </summary>
        public static string Secret()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Loopback, the private IPv4 ranges (10/8, 172.16/12, 192.168/16), IPv4 link-local and
        /// IPv6 link-local, site-local and unique-local addresses count as the local network.
        /// </summary>
        public static bool PrivateAddress(IPAddress address)
        {
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = address.GetAddressBytes();
                return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
            return false;
        }

        public static string Fingerprint(X509Certificate2 certificate)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").ToLowerInvariant();
        }

        public static string ReadMessage(Stream stream)
        {
            byte[] head = ReadExactly(stream, 4);
            int length = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
            if (length < 2 || length > 134217728) throw new IOException("İstek boyutu geçersiz.");
            return Encoding.UTF8.GetString(ReadExactly(stream, length));
        }

        public static void WriteMessage(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            stream.Write(new byte[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>
        /// Hands the request to the engine and returns its answer; a failed call becomes an
        /// ok:false answer, so the peer always gets a reply.
        /// </summary>
        public static string Relay(string request, Func<string, string> send)
        {
            try { return send(request); }
            catch (Exception ex) { return Json.Write(U.O("ok", false, "error", "Ana kasa isteği işleyemedi: " + ex.Message)); }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count]; int got = 0;
            while (got < count) { int n = stream.Read(buffer, got, count - got); if (n == 0) throw new IOException("Bağlantı kapandı."); got += n; }
            return buffer;
        }
    }
}
