/*
 * Parses JSON text into plain objects and writes them back without any outside library. The reader
 * is recursive descent over a shared index passed by ref. Objects become ordinal-keyed
 * Dictionary<string, object>, arrays become List<object>, every number becomes double, and true,
 * false and null become bool or null. The writer walks the same shapes. O, S, N and B build and
 * read those dictionaries, so callers handle missing keys without casts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// Bağımlılıksız, tek dosyalık JSON okuyucu/yazıcı (.NET Framework 4.8).
    /// </summary>
    public static class MiniJson
    {
        // ---------------- okuma ----------------

        public static object Parse(string s)
        {
            int i = 0;
            // After the value, only whitespace may follow; for example "1 2" parses 1 and then
            // throws at the 2.
            object v = Val(s, ref i);
            Ws(s, ref i);
            if (i != s.Length) throw new FormatException("JSON sonu beklenmiyor.");
            return v;
        }

        public static Dictionary<string, object> Obj(string s)
        {
            // Malformed text still throws, but a valid non-object root such as an array or a
            // number yields an empty dictionary.
            return Parse(s) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Val(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON eksik.");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                i++;
                Ws(s, ref i);
                // An empty object "{}" is handled before the loop, because the loop requires a
                // key.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("':' bekleniyor.");
                    i++;
                    // A repeated key keeps its last value.
                    d[k] = Val(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("'}' bekleniyor.");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Ws(s, ref i);
                // As with objects, "[]" returns early because the loop always reads one value
                // first.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Val(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw new FormatException("']' bekleniyor.");
                }
            }
            if (c == '"') return Str(s, ref i);
            // true, false and null are matched as literal prefixes at the current index.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }

            int a = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (a == i) throw new FormatException("JSON değeri geçersiz.");
            // The invariant culture keeps '.' as the decimal separator on machines whose locale
            // uses a comma.
            return double.Parse(s.Substring(a, i - a), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("Metin bekleniyor.");
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and reports an unclosed string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 'r': sb.Append('\r'); continue;
                    case 't': sb.Append('\t'); continue;
                    case 'b': sb.Append('\b'); continue;
                    case 'f': sb.Append('\f'); continue;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("Metin kapanmadı.");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        continue;
                    // Any other escaped character is kept as is, which covers \", \\ and \/.
                    default: sb.Append(e); continue;
                }
            }
            throw new FormatException("Metin kapanmadı.");
        }

        // ---------------- yazma ----------------

        public static string Write(object v)
        {
            var sb = new StringBuilder();
            W(sb, v);
            return sb.ToString();
        }

        private static void W(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings are checked before IEnumerable, because a string is itself enumerable and
            // would otherwise be written as an array of characters.
            if (v is string) { Q(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float || v is decimal)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no token for NaN or infinity, so they are written as 0. "R" keeps
                // enough digits for the value to parse back to the same double.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Only int, long and short are written as bare numbers. Other numeric types such as
            // uint, ulong or byte reach the final ToString and are written as quoted strings.
            if (v is int || v is long || v is short) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }

            // Dictionaries are tested before IEnumerable so they are written as objects, not as
            // arrays of key/value pairs; only IDictionary<string, object> qualifies.
            var d2 = v as IDictionary<string, object>;
            if (d2 != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (var kv in d2)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Q(sb, kv.Key);
                    sb.Append(':');
                    W(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            var l = v as System.Collections.IEnumerable;
            if (l != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (var x in l)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    W(sb, x);
                }
                sb.Append(']');
                return;
            }
            Q(sb, v.ToString());
        }

        private static void Q(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------- yardımcılar ----------------

        public static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            // Arguments are read as key, value pairs: keys at even positions are cast to string, a
            // trailing key without a value is ignored, and a repeated key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string S(this Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key or null gives ""; doubles use the invariant culture, so 2.5 gives
            // "2.5".
            return d != null && d.TryGetValue(k, out v) && v != null ? (v is double ? ((double)v).ToString(CultureInfo.InvariantCulture) : v.ToString()) : "";
        }

        public static double N(this Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            if (v is double) return (double)v;
            double x;
            // Strings holding numbers are parsed with the invariant culture; anything unparsable,
            // missing or null gives 0.
            return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 0;
        }

        public static bool B(this Dictionary<string, object> d, string k)
        {
            object v;
            // Only a stored bool true counts; the string "true" or the number 1 gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
    }
}
