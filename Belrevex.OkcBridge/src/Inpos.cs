/*
 * Packs strings into zero-terminated, fixed-size UTF-8 buffers for the native calls, and reads
 * such buffers back.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace Belrevex.OkcBridge {
    /// <summary>Sabit uzunluklu (UTF-8) byte[] alan doldurma / ayıklama yardımcıları.</summary>
    public static class Inpos {
        public static byte[] Z(string s, int max) {
            byte[] u = System.Text.Encoding.UTF8.GetBytes(s ?? "");
            int n = Math.Min(u.Length, max);
            while (n > 0 && n < u.Length && (u[n] & 0xC0) == 0x80) n--;   // UTF-8 sınırı
            // The extra byte always stays zero. With max 2, "Ağa" (41 C4 9F 61) backs off to one
            // byte, giving {41, 0, 0}.
            byte[] o = new byte[max + 1];
            Array.Copy(u, o, n);
            return o;
        }
        public static string Str(byte[] b) {
            if (b == null) return "";
            // Decoding stops at the first zero byte, or covers the whole array if there is none.
            int i = Array.IndexOf(b, (byte)0);
            return System.Text.Encoding.UTF8.GetString(b, 0, i < 0 ? b.Length : i);
        }
    }
}
