/*
 * Reads one weight from a serial scale. ReadSerial checks the settings, opens the port, optionally
 * sends a command, and hands Poll delegates for reading, sleeping and the clock. Poll splits
 * incoming characters into frames on STX, CR, LF and ETX and passes complete frames to Parse.
 * Parse rejects bad replies, extracts one number and converts between kg and g when the reply
 * names a unit. With no command the scale counts as continuous, and Poll waits for two equal
 * consecutive readings. Failures end in a TimeoutException or an InvalidDataException that carries
 * the last raw reply as text and hex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvaTor.Hardware {
public sealed class ScaleValue { public double Value { get; set; } public string Unit { get; set; } public string Raw { get; set; } }
public static class ScaleReader {
    /// <summary>
    /// Limits every extraction regex, so a pathological custom pattern raises
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Passing exactly this string selects the unit-aware search below rather than matching the
    /// pattern itself.
    /// </summary>
    public const string DefaultPattern = @"[-+]?\d+(?:[,.]\d+)?";
    public static ScaleValue Parse(string raw, string pattern, string unit) {
        string s = (raw ?? string.Empty).Trim();
        if (s.Length == 0) throw new InvalidDataException("Teraziden veri gelmedi.");
        if (s.Length > 8192) throw new InvalidDataException("Terazi yanıtı çok uzun.");
        // Only printable ASCII and tab pass.
        foreach (char ch in s) if ((ch < 32 && ch != '\t') || ch > 126) throw new InvalidDataException("Veri geliyor ancak okunamıyor. Bağlantı hızı ve pariteyi kontrol edin.");
        // Status words match as whole words in any case, so "US,GS 1.25kg" fails before any number
        // is read.
        if (Regex.IsMatch(s, @"\b(US|UNSTABLE|OL|OVERLOAD|ERR(?:OR)?)\b", RegexOptions.IgnoreCase)) throw new InvalidDataException("Terazi kararsız veya hata durumunda. Ağırlığın sabitlenmesini bekleyin.");
        string found;
        string detected = null;
        if (string.IsNullOrEmpty(pattern) || pattern == DefaultPattern) {
            // The lookbehind stops a match starting inside a number; "ST GS +1.250 kg" gives value
            // "+1.250", unit "kg".
            MatchCollection weights = Regex.Matches(s, @"(?<![\d.,])(?<value>[-+]?\d+(?:[.,]\d+)?)\s*(?<unit>kg|g)\b", RegexOptions.IgnoreCase, RegexTimeout);
            // detected uses the same "Kg"/"Gram" strings that the unit parameter is compared
            // against when converting.
            if (weights.Count == 1) { found = weights[0].Groups["value"].Value; detected = weights[0].Groups["unit"].Value.ToLowerInvariant()=="kg"?"Kg":"Gram"; }
            else {
                if (weights.Count > 1) throw new InvalidDataException("Yanıtta birden fazla ağırlık var. Gelişmiş ayarlarda ağırlık alanını seçin.");
                // With no unit, the whole reply must be a bare number, optionally after ST, GS or
                // NT tags, e.g. "ST,GS,12.5"; no unit is detected, so no conversion follows.
                Match plainWeight = Regex.Match(s, @"^(?:(?:ST|GS|NT)\s*[,;:]?\s*)*(?<value>[-+]?\d+(?:[.,]\d+)?)$", RegexOptions.IgnoreCase, RegexTimeout);
                if (!plainWeight.Success) throw new InvalidDataException("Veri geliyor ancak ağırlık ayırt edilemiyor. Gelişmiş ayarlardaki ham yanıtı kontrol edin.");
                found = plainWeight.Groups["value"].Value;
            }
        } else {
            Match m = Regex.Match(s, pattern, RegexOptions.None, RegexTimeout);
            if (!m.Success) throw new InvalidDataException("Veri geliyor ancak yanıt deseni ağırlığı bulamadı.");
            // A custom pattern is case-sensitive; its named group "value" wins when it matched,
            // otherwise the whole match is used.
            found = m.Groups["value"].Success ? m.Groups["value"].Value : m.Value;
        }
        double parsed;
        // Commas become points, so "1,25" reads as 1.25, but "1,234.5" becomes "1.234.5" and
        // fails.
        if (!double.TryParse(found.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) throw new InvalidDataException("Ağırlık sayıya çevrilemedi.");
        // "750 g" with unit "Kg" gives 0.75; any other unit string leaves the number unchanged.
        if (detected != null && detected != unit) { if (detected == "Gram" && unit == "Kg") parsed /= 1000; else if (detected == "Kg" && unit == "Gram") parsed *= 1000; }
        return new ScaleValue { Value = parsed, Unit = unit, Raw = s };
    }
    /// <summary>
    /// timeoutMs bounds the whole loop; settleMs is the earliest moment a result may be returned.
    /// </summary>
    public static ScaleValue Poll(Func<string> read, Action<int> wait, Func<long> now, int timeoutMs, int settleMs, string pattern, string unit, bool continuous = false) {
        // buffer holds the unfinished frame, lastToken the latest complete one, and framed records
        // whether any delimiter was ever seen.
        long start = now(), lastData = start; StringBuilder buffer = new StringBuilder(); string lastToken = null, lastRaw = string.Empty, invalidReason = string.Empty; bool received = false, framed = false;
        ScaleValue latest = null; int stable = 0;
        while (now() - start < timeoutMs) {
            string chunk = read() ?? string.Empty;
            if (chunk.Length > 0) {
                received = true; lastData = now(); foreach (char ch in chunk) {
                    // STX starts a new frame and discards partial text.
                    if (ch == '\u0002') { buffer.Clear(); lastToken = null; framed = true; continue; }
                    if (ch == '\r' || ch == '\n' || ch == '\u0003') {
                        framed = true;
                        // stable counts consecutive frames whose values agree within 1e-7; 1.250
                        // then 1.250 gives 2. An unreadable frame resets it and keeps its reason
                        // and text for the final error.
                        if (buffer.Length > 0) { lastToken = buffer.ToString(); buffer.Clear(); if (continuous) { try { ScaleValue candidate = Parse(lastToken, pattern, unit); stable = latest != null && Math.Abs(latest.Value - candidate.Value) < 0.0000001d ? stable + 1 : 1; latest = candidate; } catch (InvalidDataException ex) { latest = null; stable = 0; invalidReason = ex.Message; lastRaw = lastToken; } } }
                    } else { buffer.Append(ch); if (buffer.Length > 4096) { throw new InvalidDataException("Terazi yanıtı tamamlanmadı. Bağlantı ayarlarını kontrol edin."); } }
                }
            }
            if (now() - start >= settleMs) {
                // The last complete frame is used only when no partial frame is pending. Unframed
                // text is accepted only in command mode, after 300 ms without new data.
                string candidate = buffer.Length == 0 ? lastToken : (!continuous && !framed && now() - lastData >= 300 ? buffer.ToString() : null);
                if (continuous && stable < 2) candidate = null;
                // A parse failure keeps polling until timeout and leaves its reason for the error.
                if (candidate != null) { lastRaw = candidate; try { return Parse(candidate, pattern, unit); } catch (InvalidDataException ex) { invalidReason = ex.Message; } }
            }
            wait(40);
        }
        // Raised only when no data arrived at all, unlike bad data.
        if (!received) throw new TimeoutException("Port açıldı ancak teraziden veri gelmedi. Doğru COM portunu, bağlantı hızını ve terazinin veri gönderme ayarını kontrol edin.");
        if (string.IsNullOrEmpty(invalidReason)) invalidReason = continuous ? "Veri geliyor ancak iki tutarlı ağırlık alınamadı. Ürünü sabit tutun; terazinin sürekli veri gönderdiğini kontrol edin." : "Veri geliyor ancak tam bir ağırlık yanıtı alınamadı. Bağlantı ayarlarını kontrol edin.";
        if (buffer.Length > 0) lastRaw = buffer.ToString();
        // Non-printable characters show as '?', capped at 160; the hex lists codes of at most the
        // first 64 characters.
        string safe = Regex.Replace(lastRaw, @"[^\x20-\x7E]", "?"); if (safe.Length > 160) safe = safe.Substring(0, 160);
        StringBuilder hex = new StringBuilder(); foreach (char ch in lastRaw.Substring(0, Math.Min(64, lastRaw.Length))) hex.Append(((int)ch).ToString("X2") + " ");
        throw new InvalidDataException(invalidReason + (safe.Length > 0 ? " Ham yanıt: " + safe + " | HEX: " + hex.ToString().Trim() : string.Empty));
    }
    public static ScaleValue ReadSerial(string port, int baud, string parity, int bits, string stop, string command, int timeoutMs, int settleMs, string pattern, string unit) {
        // Accepts only COM plus a number without a leading zero.
        if (!Regex.IsMatch(port ?? string.Empty, "^COM[1-9][0-9]*$")) throw new ArgumentException("Listeden terazinin COM portunu seçin.");
        if (timeoutMs < 1000 || timeoutMs > 10000) throw new ArgumentException("Okuma süresi 1–10 saniye olmalıdır.");
        if (settleMs < 100 || settleMs > 2000) throw new ArgumentException("İlk bekleme süresi 100–2000 ms olmalıdır.");
        // Parity and stop bits must be enum names such as "None" or "One"; otherwise Enum.Parse
        // throws before the port opens.
        using (SerialPort serial = new SerialPort(port, baud, (Parity)Enum.Parse(typeof(Parity), parity), bits, (StopBits)Enum.Parse(typeof(StopBits), stop))) {
            // Code page 28591 maps each byte to the char with the same code, so Parse's range
            // check and the hex dump see the raw bytes.
            serial.ReadTimeout = 300; serial.WriteTimeout = 1000; serial.Handshake = Handshake.None; serial.Encoding = Encoding.GetEncoding(28591);
            // Stale input is discarded before the command; the clock starts after the write, and
            // an empty command selects continuous mode.
            try { serial.Open(); serial.DiscardInBuffer(); if (!string.IsNullOrEmpty(command)) serial.Write(command); Stopwatch clock = Stopwatch.StartNew(); return Poll(() => serial.ReadExisting(), System.Threading.Thread.Sleep, () => clock.ElapsedMilliseconds, timeoutMs, settleMs, pattern, unit, string.IsNullOrEmpty(command)); }
            catch (UnauthorizedAccessException) { throw new IOException(port + " açılamadı. Teraziyi kullanan başka programı kapatıp yeniden deneyin."); }
            catch (InvalidDataException) { throw; }
            catch (IOException ex) { throw new IOException(port + " bağlantısı açılamadı veya kesildi. Kabloyu, USB dönüştürücüyü ve seçilen portu kontrol edin. " + ex.Message); }
        }
    }
}
}
