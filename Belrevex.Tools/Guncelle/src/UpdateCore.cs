/*
 * The release manifest (stable.json) the updater reads, and the rules it is checked by. Parse takes
 * the raw reply and throws when it is not a usable manifest, so Check never goes on with a partial
 * one: the version must be dotted numbers, sha256 64 hex digits, size above zero and url https.
 * CompareVersions compares dotted versions part by part as numbers, a missing part counting as 0.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Tools
{
    public sealed class Manifest
    {
        public string Product, Channel, Version, Sha256, Notes, Date, Url;
        public long Size;
    }

    public static class UpdateCore
    {
        public static Manifest Parse(byte[] json)
        {
            JObj o;
            try { o = Json.Parse(Encoding.UTF8.GetString(json ?? new byte[0]).TrimStart('\uFEFF')) as JObj; }
            catch { o = null; }
            if (o == null) throw new Exception("güncelleme bilgisi okunamadı");
            Manifest m = new Manifest();
            m.Product = o.Str("product"); m.Channel = o.Str("channel"); m.Version = o.Str("version").Trim();
            m.Sha256 = o.Str("sha256").Trim(); m.Size = o.Int("size"); m.Notes = o.Str("notes");
            m.Date = o.Str("date"); m.Url = o.Str("url").Trim();
            if (!Regex.IsMatch(m.Version, @"^\d+(\.\d+)*$") || !Regex.IsMatch(m.Sha256, "^[0-9A-Fa-f]{64}$") || m.Size <= 0 ||
                !m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new Exception("güncelleme bilgisi eksik ya da hatalı");
            return m;
        }

        /// <summary>
        /// Below zero when a is older than b, zero when equal, above zero when newer: 26.13 is newer
        /// than 26.9, and 9.4 equals 9.4.0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = i < x.Length ? Part(x[i]) : 0, q = i < y.Length ? Part(y[i]) : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// The leading digits of a part, or 0 when it has none.
        /// </summary>
        static long Part(string s)
        {
            Match d = Regex.Match(s.Trim(), @"^\d{1,18}");
            return d.Success ? long.Parse(d.Value) : 0;
        }
    }
}
