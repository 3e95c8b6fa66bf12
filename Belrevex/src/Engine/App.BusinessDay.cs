/*
 * Turns timestamps into business-day date keys and validates and uses the receipt QR settings. A
 * sale made after midnight but before the configured end hour counts toward the previous day: the
 * time is shifted back by that many hours (0–8) before its date is taken. BizKey and BizToday read
 * the hour from settings on each call, and BizKeyAt does the shifting. K18CheckSettings checks and
 * normalizes the settings object that K18QrText later reads, and K18QrText fills a template with
 * values from one sale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // ---------------------------- 18. İş günü + QR --------------------------------
        public string BizKey(object v)
        {
            // The setting is clamped to 0–8 and the int cast truncates it, so "3.7" gives 3 and
            // "12" gives 8.
            int h = (int)Math.Max(0, Math.Min(8, U.D(SettingText("businessDayEndHour", "0"))));
            return BizKeyAt(v, h);
        }
        public static string BizKeyAt(object v, int h)
        {
            string s = Json.ToStr(v);
            // A bare date carries no time of day, so it is returned as the key without any shift.
            if (s.Length == 10 && Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$")) return s;
            DateTime dt;
            // Text that does not parse as a date and time is passed to U.DateKey as the fallback.
            if (!DateTime.TryParse(s, U.Inv, DateTimeStyles.RoundtripKind, out dt)) return U.DateKey(v);
            // UTC values are converted to local time so the cutoff applies to the local clock.
            // Local and unspecified kinds are used as they are.
            if (dt.Kind == DateTimeKind.Utc) dt = dt.ToLocalTime();
            // With h=3, a local 02:30 falls on the previous day and 03:00 stays on its own day.
            return dt.AddHours(-h).ToString("yyyy-MM-dd", U.Inv);
        }
        public string BizToday()
        {
            DateTime d = DateTime.Now;
            // The same clamp as in BizKey keeps "today" in step with the keys that BizKey
            // produces.
            d = d.AddHours(-(int)Math.Max(0, Math.Min(8, U.D(SettingText("businessDayEndHour", "0")))));
            return d.ToString("yyyy-MM-dd", U.Inv);
        }

        void K18CheckSettings(JObj s)
        {
            if (s.Has("businessDayEndHour"))
            {
                double d = U.D(s["businessDayEndHour"]);
                // Only whole hours from 0 to 8 are accepted, so 2.5 is rejected. The value is
                // stored as a long, so later reads see an integer.
                if (U.Bad(d) || d < 0 || d > 8 || d != Math.Floor(d)) throw new UserError("İş günü bitiş saati 00:00 ile 08:00 arasında olmalıdır.");
                s.Set("businessDayEndHour", (long)d);
            }
            if (s.Has("receiptQr") && !U.In(s.Str("receiptQr"), "off", "on")) throw new UserError("Fişte QR seçeneği geçersiz.");
            if (s.Has("receiptQrText"))
            {
                string t = s.Str("receiptQrText").Trim();
                if (t.Length > 300) throw new UserError("QR içeriği en fazla 300 karakter olabilir.");
                s.Set("receiptQrText", t);
            }
            if (s.Has("receiptQrCaption"))
            {
                string t = s.Str("receiptQrCaption").Trim();
                if (t.Length > 80) throw new UserError("QR altındaki yazı en fazla 80 karakter olabilir.");
                s.Set("receiptQrCaption", t);
            }
            if (s.Has("receiptQrSize"))
            {
                double d = U.D(s["receiptQrSize"]);
                if (U.Bad(d) || d < 15 || d > 45) throw new UserError("QR boyutu 15–45 mm arasında olmalıdır.");
            }
            // This runs after the trim above, so text made only of spaces counts as empty while QR
            // is on.
            if (s.Str("receiptQr") == "on" && s.Str("receiptQrText").Length == 0) throw new UserError("Fişte QR açıkken QR içeriğini yazın (ör. web adresiniz veya {fisno}).");
        }

        // Fiş QR'ı için metin üretir. Yer tutucular: {isletme} {fisno} {tarih} {saat} {tutar} {kasiyer} {musteri} {odeme} {id}
        public string K18QrText(JObj sale)
        {
            // It returns an empty string when QR is off, when there is no sale or when the
            // template is empty, and a receipt then gets no QR.
            if (SettingText("receiptQr", "off") != "on" || sale == null) return "";
            string tpl = SettingText("receiptQrText", "");
            if (tpl.Length == 0) return "";
            DateTime d = U.ParseDate(sale["date"], DateTime.Now);
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "isletme", Settings.Str("businessName") },
                { "fisno", sale.Str("receiptNo") },
                { "tarih", d.ToString("dd.MM.yyyy", U.Inv) },
                { "saat", d.ToString("HH:mm", U.Inv) },
                { "tutar", sale.Num("total").ToString("0.00", U.Inv) },
                { "kasiyer", sale.Str("cashierName") },
                { "musteri", sale.Str("customerName") },
                { "odeme", sale.Str("payment") },
                { "id", sale.Str("id") }
            };
            // Braced names made of ASCII or Turkish letters are matched. Lookup ignores case, so
            // {FISNO} also works, and an unknown name such as {foo} is left in place.
            string o = Regex.Replace(tpl, @"\{([a-zA-ZçğıöşüÇĞİÖŞÜ]+)\}", m =>
            {
                string v;
                return map.TryGetValue(m.Groups[1].Value, out v) ? (v ?? "") : m.Value;
            });
            // The template itself is capped at 300 characters, but substitutions can make the
            // result longer, so the output is cut to 400.
            return o.Length > 400 ? o.Substring(0, 400) : o;
        }
    }
}
