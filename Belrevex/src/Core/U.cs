/*
 * Small helpers the engine calls everywhere: building objects (O), loose conversions of JSON values
 * (I, L, D, B), comparisons (Eq ignores case, CEq does not, In is exact membership), rounding, ids,
 * dates, text trimming and hashing, and the two cultures the engine formats with.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Belrevex.Core
{
    public static class U
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>An object from key, value pairs: O("a", 1, "b", x).</summary>
        public static JObj O(params object[] kv)
        {
            var o = new JObj();
            if (kv == null) return o;
            for (int i = 0; i + 1 < kv.Length; i += 2) o.Set(Convert.ToString(kv[i], Inv), kv[i + 1]);
            return o;
        }

        /// <summary>Number of a value, as JavaScript's Number(): null and "" give 0, other text that is no number gives NaN.</summary>
        public static double D(object v)
        {
            var s = v as string;
            if (s == null) return Json.ToNum(v);
            s = s.Trim();
            if (s.Length == 0) return 0;
            double d;
            return double.TryParse(s, NumberStyles.Float, Inv, out d) ? d : double.NaN;
        }

        /// <summary>Whole part of D as an int; 0 for NaN and infinities.</summary>
        public static int I(object v)
        {
            double d = D(v);
            if (Bad(d)) return 0;
            d = Math.Truncate(d);
            return d > int.MaxValue ? int.MaxValue : d < int.MinValue ? int.MinValue : (int)d;
        }

        /// <summary>Whole part of D as a long; 0 for NaN and infinities.</summary>
        public static long L(object v)
        {
            double d = D(v);
            if (Bad(d)) return 0;
            d = Math.Truncate(d);
            return d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)d;
        }

        /// <summary>Truthiness: false for null, false, 0, NaN and "".</summary>
        public static bool B(object v) { return Json.ToBool(v); }

        public static bool Bad(double d) { return double.IsNaN(d) || double.IsInfinity(d); }

        /// <summary>Equal ignoring case.</summary>
        public static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Equal, case counting.</summary>
        public static bool CEq(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }

        /// <summary>s is one of list (exact match).</summary>
        public static bool In(string s, params string[] list)
        {
            if (list == null) return false;
            foreach (var x in list) if (string.Equals(s, x, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool Match(string s, string pattern) { return Regex.IsMatch(s ?? "", pattern); }

        /// <summary>Rounds to dec places, halves to even.</summary>
        public static double Round(double v, int dec) { return Math.Round(v, dec); }

        /// <summary>Rounds to dec places, halves away from zero (money).</summary>
        public static double RoundA(double v, int dec) { return (double)Math.Round((decimal)v, dec, MidpointRounding.AwayFromZero); }

        public static string NewId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>Local time now, ISO 8601 with the offset.</summary>
        public static string NowIso() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", Inv); }

        /// <summary>A date from a value (DateTime or ISO text), as local time; def when there is none.</summary>
        public static DateTime ParseDate(object v, DateTime def)
        {
            if (v is DateTime) return (DateTime)v;
            string s = Json.ToStr(v).Trim();
            if (s.Length == 0) return def;
            DateTime d;
            if (DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            return def;
        }

        /// <summary>yyyy-MM-dd of a value: the leading date of ISO text, or the date of a DateTime; "" when none.</summary>
        public static string DateKey(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd", Inv);
            string s = Json.ToStr(v);
            if (s.Length >= 10 && char.IsDigit(s[0]) && s[4] == '-' && s[7] == '-') return s.Substring(0, 10);
            var d = ParseDate(s, DateTime.MinValue);
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", Inv);
        }

        /// <summary>Trimmed text, cut to at most max characters.</summary>
        public static string TrimMax(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        public static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))) sb.Append(b.ToString("x2", Inv));
                return sb.ToString();
            }
        }

        public static string Sha256HexUpper(string s) { return Sha256Hex(s).ToUpperInvariant(); }
    }
}
