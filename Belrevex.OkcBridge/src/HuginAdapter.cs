/*
 * Drives a fiscal cash register over HTTPS with JSON, either directly on the local network or
 * through an internet gateway that needs a bearer token. Every request goes through Http and then
 * Once. In gateway mode Http fetches or refreshes a cached access token; Once builds the URL,
 * checks the address, adds the identity headers and reports through an out flag whether the
 * request may have reached the device. Sale opens a document, clears a stuck one through Recover
 * when the device is busy, then sends the basket built by SaleBody with PUT. When a transport
 * failure leaves the outcome unclear, Lookup reads the device status. A paper-out result leaves
 * the document open for Resume or Abort, while pairing, status checks and X/Z reports use the same
 * request path and turn errors into SaleResult values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// Hugin (Ödeme kaydedici cihaz). Cihazla HTTPS üzerinden JSON ile konuşur.
    ///   • Aynı ağda: cihazın kendi yerel IP'si + 4443 + "X-HardwareId: MAC" ile.
    ///   • İnternet: Hugin Gateway URL'si + TSM anahtarıyla alınan erişim anahtarı (Bearer) ile.
    /// Her istekte X-SoftwareId = yazılım firması (VKN), X-HardwareId = bu bilgisayarın MAC'i,
    /// gerektiğinde X-SerialNo = cihaz sicil no gönderilir. Sepetteki kalemler olduğu gibi
    /// gönderilir; ödemeler kart, yemek kartı/diğer ve nakit olarak ayrılır.
    /// </summary>
    public sealed class HuginAdapter : IOkcAdapter, IPaperResumable
    {
        /// <summary>
        /// Port used in local mode when the configured port is zero or negative; see Once.
        /// </summary>
        public const int DefaultPort = 4443;
        /// <summary>
        /// Invariant culture, so amounts and quantities are written with a dot separator, e.g. 12.5
        /// becomes "12.50" through Amt.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // erişim anahtarı önbelleği: gateway adresi|sicil|firma → anahtar + son kullanma anı
        private static readonly Dictionary<string, KeyValuePair<string, DateTime>> Tokens = new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.Ordinal);

        public string Id { get { return "hugin"; } }
        public string Name { get { return "Hugin (PC Link)"; } }
        public bool Implemented { get { return true; } }

        /// <summary>Sepet yemek markası → Hugin ERK ödeme sağlayıcı kodu.</summary>
        private static string MealProvider(string brand)
        {
            // A null brand becomes an empty string and matching is case-insensitive on the exact
            // name, so a brand with extra spaces or another spelling falls to the default.
            switch ((brand ?? "").ToLowerInvariant())
            {
                case "multinet": return "multinet";
                case "metropol": return "metropol";
                case "pluxee":   return "pluxee";
                // Two brands map to provider codes that differ from their own names; the others
                // pass through unchanged.
                case "token flex": return "token";
                case "paye":     return "paye";
                case "edenred":  return "ticket";
                case "setcard":  return "setcard";
                // An empty code means SaleBody sends the voucher payment without a provider field.
                default: return "";
            }
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero before formatting, e.g. 10 becomes
        /// "10.00" and 3.456 becomes "3.46".
        /// </summary>
        private static string Amt(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv); }

        /// <summary>HIMS birimi → Hugin ölçü birimi (Kilogram/Gram/Litre/Metre/Adet).</summary>
        private static string Unit(string u)
        {
            // Input is trimmed and lower-cased, so a null or empty unit reaches the AD default.
            string k = (u ?? "").Trim().ToLowerInvariant();
            // The prefix test accepts any unit starting with kg; litre likewise accepts an lt
            // prefix, while gram and metre need exact words.
            if (k.StartsWith("kg") || k == "kilo") return "KG";
            if (k == "gr" || k == "g" || k == "gram") return "GR";
            if (k.StartsWith("lt") || k == "l" || k == "litre") return "LT";
            if (k == "mt" || k == "m" || k == "metre") return "MT";
            // Anything unrecognised, including pieces or an empty unit, is sent as AD.
            return "AD";
        }

        /// <summary>
        /// Returns the MAC as six upper-case hex pairs joined by colons, e.g. 00:1A:2B:3C:4D:5E, or
        /// an empty string when no interface qualifies or enumeration throws.
        /// </summary>
        public static string LocalMac()
        {
            try
            {
                // Loopback ve tünel arayüzleri hariç, 6 baytlık fiziksel adresi olan arayüzler arasından
                // önce açık olanı, sonra kablolu olanı (Wi-Fi'den önce) seç.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                             && i.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    .OrderByDescending(i => i.OperationalStatus == OperationalStatus.Up)
                    .ThenBy(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
                    .FirstOrDefault();
                if (nic != null) return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch { }
            // An empty result makes Once refuse to send, because the hardware id header is
            // required.
            return "";
        }

        /// <summary>
        /// Accepts only a literal IP in a local range and returns it; host names are rejected
        /// because TryParse fails on them.
        /// </summary>
        public static IPAddress LocalAddress(string host)
        {
            IPAddress ip;
            if (!IPAddress.TryParse((host ?? "").Trim(), out ip))
            {
                throw new BridgeError("Cihazın yerel IP adresini yazın (ör. 192.168.1.50).");
            }
            // IPv4-mapped IPv6 (::ffff:a.b.c.d) adresi IPv4 olarak denetlenir.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            byte[] b = ip.GetAddressBytes();
            bool ok = IPAddress.IsLoopback(ip)
                   || (b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254)))
                   || (b.Length == 16 && (ip.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC));
            // Any other address, public or otherwise, stops the call with a BridgeError before a
            // request is built.
            if (!ok) throw new BridgeError("Yalnız yerel ağdaki cihaza bağlanılır; genel internet IP adresi kullanılamaz.");
            return ip;
        }

        /// <summary>Gateway adresini çözümle: URL ya da "v1" ile biten uç; https + konak zorunlu,
        /// kullanıcı adı/parola, sorgu ya da parça içeren adres reddedilir → temiz taban adres.</summary>
        public static Uri GatewayBase(string url)
        {
            // Trailing slashes are removed before the /v1 check, so a URL ending in "/v1/" and the
            // bare base yield the same result; the paths passed to Once already start with /v1.
            string u = (url ?? "").Trim().TrimEnd('/');
            // Cuts exactly three characters, the "/v1" suffix matched case-insensitively.
            if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) u = u.Substring(0, u.Length - 3);
            Uri gw;
            // Rejects relative URLs, non-https schemes, empty hosts and any user info, query or
            // fragment.
            if (!Uri.TryCreate(u, UriKind.Absolute, out gw) || gw.Scheme != "https" || gw.Host.Length == 0
                || gw.UserInfo.Length > 0 || gw.Query.Length > 0 || gw.Fragment.Length > 0)
                throw new BridgeError("Hugin Gateway adresi https:// ile başlayan geçerli bir adres olmalı (Hugin'in verdiği adres).");
            // The returned Uri may still carry a path prefix before /v1; Once keeps it through
            // GetLeftPart(Path).
            return gw;
        }

        /// <summary>
        /// Reads error.code from the parsed body; empty when the body did not parse or has no error
        /// object.
        /// </summary>
        private static string ErrCode(HgResp r)
        {
            var e = r.Body != null ? JX.Obj(r.Body, "error") : null;
            return e == null ? "" : MiniJson.S(e, "code");
        }
        /// <summary>
        /// Three device codes count as paper-out; ErrText shows its paper hint for the same set.
        /// </summary>
        private static bool IsPaper(HgResp r) { string c = ErrCode(r); return c == "ERR_NO_PAPER" || c == "ERR_PAPER" || c == "PAPER_OUT"; }
        /// <summary>
        /// Builds the "paper" status that keeps the document id, so Resume or Abort can act on the
        /// still-open document. The reason is appended in parentheses only when non-empty, so it
        /// must not be null.
        /// </summary>
        private static SaleResult Paper(string docId, string why)
        {
            return new SaleResult { Status = "paper", DocId = docId, Message = "Yazarkasada kâğıt bitti" + (why.Length > 0 ? " (" + why + ")" : "") + ". Kâğıdı takın, sonra “Devam et” ile satışı tamamlayın." };
        }

        /// <summary>
        /// The message prefers error.description, then error.title, then a generic text with the
        /// HTTP code, and adds [code] when a code exists. With hints on, it appends a remedy for
        /// auth failures or paper codes, e.g. a 403 with code ERR_AUTH gets the VKN advice after
        /// "[ERR_AUTH]".
        /// </summary>
        private static string ErrText(HgResp r, bool hints = true)
        {
            var e = r.Body != null ? JX.Obj(r.Body, "error") : null;
            string msg = e != null ? (MiniJson.S(e, "description").Length > 0 ? MiniJson.S(e, "description") : MiniJson.S(e, "title")) : "";
            if (msg.Length == 0) msg = "Cihaz hata döndü (HTTP " + r.Code + ").";
            string code = e != null ? MiniJson.S(e, "code") : "";
            string hint = "";
            // The auth hint is switched off when AccessToken reports a rejected TSM key, because
            // it appends its own remark for 401.
            if (hints && (r.Code == 401 || r.Code == 403 || code == "AUTH" || code == "UNAUTHORIZED" || code == "ERR_UNAUTHORIZED" || code == "ERR_AUTH"))
                hint = " Ne yapmalı: cihazdaki Entegrasyon ekranına yazılan VKN ile buradaki VKN aynı olmalı ve yazılım firması Hugin'de kayıtlı olmalı.";
            else if (code == "ERR_NO_PAPER" || code == "ERR_PAPER" || code == "PAPER_OUT")
                hint = " Ne yapmalı: cihaza kâğıt takın.";
            return (code.Length > 0 ? msg + " [" + code + "]" : msg) + hint;
        }

        /// <summary>
        /// The cache key joins gateway, serial and VKN, so changing any of them forces a new token.
        /// </summary>
        private static string TokenKey(BridgeConfig c) { return c.HgGateway + "|" + c.HgSerial + "|" + c.HgVkn; }
        /// <summary>Gateway modunda erişim anahtarını (süresi dolmadan yeniden kullanır) ver; yoksa POST /v1/tsm/token ile al.</summary>
        private static string AccessToken(BridgeConfig c, bool refresh, CancellationToken ct)
        {
            string key = TokenKey(c);
            lock (Tokens)
            {
                KeyValuePair<string, DateTime> cached;
                // Only a non-expired entry is reused; refresh skips the cache, which Http uses
                // after a 401.
                if (!refresh && Tokens.TryGetValue(key, out cached) && cached.Value > DateTime.UtcNow) return cached.Key;
            }
            // These inputs are checked only when a new token must actually be fetched.
            if (c.HgTsm.Length == 0) throw new BridgeError("Hugin Gateway için TSM anahtarı girilmemiş.");
            if (c.HgSerial.Length == 0) throw new BridgeError("Hugin Gateway için cihaz sicil numarası girilmemiş.");
            bool sent;
            // The token request goes straight to Once with the serial header and no bearer, so it
            // never recurses into AccessToken.
            HgResp r = Once(c, "POST", "/v1/tsm/token", MiniJson.O("tsmToken", c.HgTsm), 30000, true, out sent, ct, null);
            if (!r.Ok) throw new BridgeError("Hugin Gateway anahtarı kabul edilmedi: " + ErrText(r, false) + (r.Code == 401 ? " (TSM anahtarını ve cihazın gateway'e bağlı olduğunu kontrol edin)" : ""));
            var d = r.Data;
            string token = MiniJson.S(d, "accessToken");
            if (token.Length == 0) throw new BridgeError("Hugin Gateway erişim anahtarı döndürmedi.");
            double ttl = MiniJson.N(d, "expiresIn");
            // A missing or non-positive expiresIn is treated as one hour.
            if (ttl <= 0) ttl = 3600;
            // The stored expiry is two minutes early but at least 60 seconds out: expiresIn 3600
            // gives 3480 s and 100 gives 60 s. The lock is not held during the network call, so
            // two threads may both fetch and the later write stays.
            lock (Tokens) Tokens[key] = new KeyValuePair<string, DateTime>(token, DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - 120)));
            return token;
        }

        /// <summary>Yerel modda isteği doğrudan gönderir; Gateway modunda erişim anahtarıyla gönderir,
        /// 401 gelirse anahtarı yenileyip bir kez daha dener.</summary>
        private static HgResp Http(BridgeConfig c, string method, string path, object body, int timeoutMs, bool withSerial, out bool sent, CancellationToken ct = default(CancellationToken))
        {
            // Initialised so callers read false if AccessToken throws before any request is made.
            sent = false;
            // Any mode other than the exact string "gateway" is treated as local.
            if (c.HgMode != "gateway") return Once(c, method, path, body, timeoutMs, withSerial, out sent, ct, null);
            string token = AccessToken(c, false, ct);
            // Gateway calls get 15000 ms added to the caller's timeout, e.g. 8000 becomes 23000.
            HgResp r = Once(c, method, path, body, timeoutMs + 15000, withSerial, out sent, ct, token);
            // Only one retry: a second 401 is handed back to the caller as is.
            if (r.Code == 401)
            {
                token = AccessToken(c, true, ct);
                r = Once(c, method, path, body, timeoutMs + 15000, withSerial, out sent, ct, token);
            }
            return r;
        }

        private static HgResp Once(BridgeConfig c, string method, string path, object body, int timeoutMs, bool withSerial, out bool sent, CancellationToken ct, string bearer)
        {
            sent = false;
            bool gw = c.HgMode == "gateway";
            string url;
            if (gw)
            {
                // The gateway address is validated again on every call, so a bad config raises
                // BridgeError here.
                Uri gb = GatewayBase(c.HgGateway);
                // Keeps scheme, host, port and any path prefix and then appends the /v1 path.
                url = gb.GetLeftPart(System.UriPartial.Path).TrimEnd('/') + path;
            }
            else
            {
                IPAddress ip = LocalAddress(c.HgHost);
                // IPv6 literals are bracketed as URL syntax requires, e.g. fe80::1 becomes
                // [fe80::1] before the port.
                url = "https://" + (ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + ip.ToString() + "]" : ip.ToString())
                             + ":" + (c.HgPort > 0 ? c.HgPort : DefaultPort) + path;
            }
            if (c.HgVkn.Length == 0) throw new BridgeError("Yazılım firması VKN'si girilmemiş.");
            // A missing hardware id is filled from LocalMac and written back into the config, so
            // later calls reuse it.
            if (c.HgHw.Length == 0) c.HgHw = LocalMac();
            if (c.HgHw.Length == 0) throw new BridgeError("Bu bilgisayarın ağ kimliği (MAC) okunamadı.");

            // .NET varsayılanı SSL3/TLS1.0'dır; cihaz/Gateway TLS1.2+ ister.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            var req = (HttpWebRequest)WebRequest.Create(url);
            // Yerel cihaza sistemde tanımlı vekil sunucu üzerinden gidilmez.
            if (!gw) req.Proxy = null;
            // Redirects are not followed, so a 3xx response is handed back instead of sending the
            // request elsewhere.
            req.AllowAutoRedirect = false;
            req.Method = method;
            // The same budget applies to waiting for the response and to reading or writing the
            // streams.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Accept = "application/json";
            // Gateway modunda sertifika doğrulanır (yalnız yerel makinedeki gateway için hata yok sayılır).
            // Yerel modda cihazın kendi sertifikası doğrulanmaz; bağlantı yalnız yerel ağ adresine yapılır.
            if (gw)
            {
                IPAddress gwIp;
                // loop is true for a loopback IP literal or the name localhost; operator
                // precedence makes it (parsed and loopback) or localhost.
                bool loop = IPAddress.TryParse(req.RequestUri.Host, out gwIp) && IPAddress.IsLoopback(gwIp) || req.RequestUri.Host == "localhost";
                // Certificate errors are accepted only when loop is true; otherwise any
                // SslPolicyErrors value other than None rejects the connection.
                req.ServerCertificateValidationCallback = (s, cert, chain, err) => err == SslPolicyErrors.None | loop;
                if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
            }
            else
            {
                req.ServerCertificateValidationCallback = (s, cert, chain, err) => true;
            }
            req.Headers["X-SoftwareId"] = c.HgVkn;
            req.Headers["X-HardwareId"] = c.HgHw;
            // The serial header is left out when withSerial is false, as Pair does in local mode
            // before the serial is known.
            if (withSerial) req.Headers["X-SerialNo"] = c.HgSerial;

            // Cancellation aborts the request, which surfaces as an exception from the pending
            // call; the registration ends when Once returns.
            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                try
                {
                    if (body != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(MiniJson.Write(body));
                        req.ContentType = "application/json; charset=utf-8";
                        req.ContentLength = data.Length;
                        // sent turns true once the request stream is open, before the body is
                        // written, so a failure mid-write counts as possibly delivered.
                        using (Stream s = req.GetRequestStream()) { sent = true; s.Write(data, 0, data.Length); }
                    }
                    // For bodiless requests sent is set just before GetResponse; a connect failure
                    // resets it in the catch below.
                    sent = true;
                    using (var res = (HttpWebResponse)req.GetResponse())
                    {
                        return Read(res);
                    }
                }
                catch (WebException we) when (we.Response is HttpWebResponse)
                {
                    // Non-success statuses arrive as a WebException carrying the response; it is
                    // still parsed so callers can read error.code.
                    sent = true;
                    using (var res = (HttpWebResponse)we.Response) return Read(res);
                }
                catch (Exception ex)
                {
                    // Only connect or name-resolution failures clear sent; timeouts and broken
                    // reads leave it true, so callers query the device before retrying.
                    if (ConnectFailure(ex)) sent = false;
                    throw;
                }
            }
        }

        private static HgResp Read(HttpWebResponse res)
        {
            string text;
            // The body is read fully as UTF-8; invalid JSON or a non-object leaves Body null while
            // the status code is still returned.
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
            Dictionary<string, object> body = null;
            try { body = MiniJson.Parse(text) as Dictionary<string, object>; } catch { }
            return new HgResp { Code = (int)res.StatusCode, Body = body };
        }

        /// <summary>Bağlantı kurulamadı/ad çözümlenemedi: istek hiç GİTMEMİŞTİR — zaman aşımı/kopma
        /// ya da yanıtın okunamaması DEĞİL (o durumda cihaz belgeyi zaten kapatmış olabilir; lookup ile sorgulanmalı).</summary>
        private static bool ConnectFailure(Exception ex)
        {
            // Walks the InnerException chain, so a SocketException wrapped inside another
            // exception is also found.
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                WebException we = inner as WebException;
                if (we != null && (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure)) return true;
                SocketException se = inner as SocketException;
                // Refused, host-unreachable and network-unreachable mean no connection was made.
                if (se != null && (se.SocketErrorCode == SocketError.ConnectionRefused || se.SocketErrorCode == SocketError.HostUnreachable || se.SocketErrorCode == SocketError.NetworkUnreachable)) return true;
            }
            return false;
        }

        /// <summary>İsteği gönderir; iletişim hatasını açıklamalı bir BridgeError'a çevirir.</summary>
        private static HgResp Call(BridgeConfig c, string method, string path, object body, int timeoutMs)
        {
            // Out arguments are passed by reference, so sent holds whatever Once set before
            // throwing: true selects the "no response" text, false the mode-specific connection
            // text.
            bool sent = false;
            try { return Http(c, method, path, body, timeoutMs, true, out sent); }
            catch (BridgeError) { throw; }
            catch (Exception ex) { throw new BridgeError((sent ? "Hugin cihazından yanıt alınamadı: " : (c.HgMode == "gateway" ? "Hugin Gateway'e bağlanılamadı (internet bağlantısını ve gateway adresini kontrol edin): " : "Hugin cihazına bağlanılamadı (IP adresini ve cihazın açık olduğunu kontrol edin): ")) + ex.Message); }
        }

        public string Detail(BridgeConfig c)
        {
            // An unpaired or serial-less config shows setup instructions for the current mode.
            if (!c.Paired || c.HgSerial.Length == 0)
                return "Eşleştirilmedi. " + (c.HgMode == "gateway" ? "Gateway adresi, TSM anahtarı, sicil no ve VKN'yi girip Eşleştir'e basın." : "Cihazda Uygulama Merkezi → Entegrasyon ekranına VKN'yi yazın, ekranda çıkan IP'yi buraya girip Eşleştir'e basın.");
            return "Sicil no " + c.HgSerial + (c.HgMerchant.Length > 0 ? " · " + c.HgMerchant : "") + " · " + (c.HgMode == "gateway" ? "İnternet (Hugin Gateway)" : "Yerel bağlantı " + c.HgHost);
        }

        public SaleResult Pair(BridgeConfig c)
        {
            try
            {
                // The VKN must be 10 digits, or 11 for a TCKN; anything else fails before any
                // network call.
                if (!System.Text.RegularExpressions.Regex.IsMatch(c.HgVkn, "^[0-9]{10,11}$"))
                    return SaleResult.Of("failed", "Yazılım firması VKN'si 10 (veya TCKN 11) haneli olmalı.");
                bool gw = c.HgMode == "gateway";
                if (gw)
                {
                    // Called only to validate; an invalid address throws BridgeError, which the
                    // outer catch turns into a failed result.
                    GatewayBase(c.HgGateway);
                    // The serial is normalised inside the config itself before validation, e.g. "
                    // ab12cd34 " becomes "AB12CD34".
                    c.HgSerial = (c.HgSerial ?? "").Trim().ToUpperInvariant();
                    if (!System.Text.RegularExpressions.Regex.IsMatch(c.HgSerial, "^[A-Z0-9]{6,20}$"))
                        return SaleResult.Of("failed", "Cihazın mali sicil numarasını yazın (ör. FU00000123).");
                    if (c.HgTsm.Length < 10)
                        return SaleResult.Of("failed", "Hugin'in verdiği TSM anahtarını yapıştırın.");
                    // Dropping the cached token makes the settings call below fetch a fresh one
                    // with the new TSM key.
                    lock (Tokens) Tokens.Remove(TokenKey(c));
                }
                else
                {
                    // Validation only; Once parses and checks the address again.
                    LocalAddress(c.HgHost);
                }
                if (c.HgHw.Length == 0) c.HgHw = LocalMac();
                bool sent;
                HgResp r;
                // The serial header is sent only in gateway mode; in local mode the device reports
                // its own serial in the reply.
                try { r = Http(c, "GET", "/v1/settings", null, 15000, gw, out sent); }
                catch (BridgeError) { throw; }
                catch (Exception ex) { return SaleResult.Of("failed", gw ? "Hugin Gateway'e bağlanılamadı. İnternet bağlantısını, gateway adresini ve cihazın 4G ile açık olduğunu kontrol edin. (" + ex.Message + ")" : "Hugin cihazına bağlanılamadı. Cihaz ekranındaki adresi (https://192.168.x.x:4443) ve kablonun / ağın bağlı olduğunu kontrol edin. (" + ex.Message + ")"); }
                if (!r.Ok) return SaleResult.Of("failed", "Eşleştirme kabul edilmedi: " + ErrText(r));
                var d = r.Data;
                string serial = MiniJson.S(d, "serialNo");
                if (serial.Length == 0) return SaleResult.Of("failed", "Cihaz sicil numarası alınamadı.");
                // Gateway modunda dönen sicil, girilen sicille aynı olmalı → yanlış cihazı bağlama.
                if (gw && !string.Equals(serial, c.HgSerial, StringComparison.OrdinalIgnoreCase))
                    return SaleResult.Of("failed", "Gateway başka bir cihazı döndürdü (" + serial + "). Sicil numarasını kontrol edin.");
                var mch = JX.Obj(d, "merchant") ?? new Dictionary<string, object>();
                // Paired, merchant and pairing time are set only after every check passes. The
                // serial and hardware id may already have been rewritten above.
                c.HgSerial = serial;
                c.HgMerchant = MiniJson.S(mch, "header");
                c.DeviceSerial = serial;
                c.Paired = true;
                // Local time in round-trip "o" format.
                c.PairedAt = DateTime.Now.ToString("o");
                return new SaleResult { Status = "approved", Message = "Eşleşti · Sicil no " + serial + (c.HgMerchant.Length > 0 ? " · " + c.HgMerchant : ""), FiscalNo = serial, CardInfo = c.HgMerchant };
            }
            catch (BridgeError bex) { return SaleResult.Of("failed", bex.Message); }
        }

        public SaleResult Check(BridgeConfig c)
        {
            if (!c.Paired || c.HgSerial.Length == 0) return SaleResult.Of("failed", "Hugin cihazı eşleştirilmedi.");
            try
            {
                HgResp r = Call(c, "GET", "/v1/status", null, 8000);
                if (!r.Ok) return SaleResult.Of("failed", ErrText(r));
                // A DOC state while Bridge.Busy is false is treated as a leftover document and
                // cleared through Recover.
                if (MiniJson.S(r.Data, "state") == "DOC" && !Bridge.Busy)
                {
                    // Bekleyen yazılım satışı yoksa ama cihazda yarım kalmış belge varsa, temizle.
                    string rec = Recover(c);
                    return rec.Length > 0 ? SaleResult.Of("failed", rec) : SaleResult.Of("approved", "Hugin bağlı · Sicil " + c.HgSerial + " · cihazda yarım kalan işlem kapatıldı, satışa hazır.");
                }
                // Reached when the state is not DOC or Bridge.Busy is true, so DOC here reports a
                // sale in progress.
                return SaleResult.Of("approved", "Hugin bağlı · Sicil " + c.HgSerial + " · " + (MiniJson.S(r.Data, "state") == "DOC" ? "satış sürüyor." : "satışa hazır."));
            }
            catch (BridgeError bex) { return SaleResult.Of("failed", bex.Message); }
        }

        public SaleResult Report(string type, BridgeConfig c)
        {
            if (type != "X" && type != "Z") return SaleResult.Of("failed", "Rapor türü geçersiz.");
            if (!c.Paired || c.HgSerial.Length == 0) return SaleResult.Of("failed", "Önce Hugin cihazını eşleştirin.");
            try
            {
                // X is a GET; Z is a POST with an empty JSON object and a 120 s wait.
                HgResp r = type == "X" ? Call(c, "GET", "/v1/reports/X/print", null, 60000) : Call(c, "POST", "/v1/reports/Z/print", new Dictionary<string, object>(), 120000);
                if (!r.Ok) return SaleResult.Of("failed", ErrText(r));
                return SaleResult.Of("approved", type + " raporu cihazda yazdırıldı.");
            }
            catch (BridgeError bex) { return SaleResult.Of("failed", bex.Message); }
        }

        // ------------------------------------------------------------------ Satış

        /// <summary>Sepeti Hugin belge gövdesine çevirir: kalemler, ödemeler, toplamlar ve fiş altı notları.
        /// Sıfır tutarlı kalemler atlanır; diğer her kalem kasada gösterilenle aynı adet/birim/tutarla gider.
        /// Kalem toplamı ile satış toplamı arasındaki fark indirim ya da artırım olarak yazılır.</summary>
        public static Dictionary<string, object> SaleBody(SaleRequest r)
        {
            var items = new List<object>();
            foreach (var l in r.Lines)
            {
                // Lines whose total rounds to zero (absolute value under 0.005) are skipped, and
                // the same filter feeds documentTotal below so both agree.
                if (Math.Abs(l.Total) < 0.005) continue;
                string nm = (l.Name ?? "").Trim();
                if (nm.Length == 0) nm = "ÜRÜN";
                // Names are cut to 40 characters, and empty ones become a placeholder.
                if (nm.Length > 40) nm = nm.Substring(0, 40);
                // The VAT rate is rounded to a whole number with the default to-even rule, e.g.
                // 7.5 gives 8 and 8.5 also gives 8.
                var o = MiniJson.O("name", nm, "amount", Amt(l.Total), "vatRate", (long)Math.Round(l.Vat), "unit", Unit(l.Unit));
                // Quantity is sent with up to three decimals, e.g. 1.25 gives "1.25" and 2 gives
                // "2"; unitPrice is added only when both quantity and price are positive.
                if (l.Qty > 0) { o["quantity"] = Math.Round(l.Qty, 3).ToString("0.###", Inv); if (l.UnitPrice > 0) o["unitPrice"] = Amt(l.UnitPrice); }
                items.Add(o);
            }
            // Sum of per-line rounded totals, e.g. 10.004 and 5.996 give 10.00 + 6.00 = 16.00.
            double doc = r.Lines.Where(l => Math.Abs(l.Total) >= 0.005).Sum(l => Math.Round(l.Total, 2));
            double total = Math.Round(r.Total, 2);

            var pays = new List<object>();
            double card = Math.Round(r.Card, 2);
            // Other and meal amounts are merged into one voucher payment.
            double meal = Math.Round(r.Other + r.Meal, 2);
            // Cash is the remainder: total 100, card 60 and meal 25 give cash 15.
            double cash = Math.Round(total - card - meal, 2);
            if (card > 0.004) pays.Add(MiniJson.O("type", "EFT_POS", "amount", Amt(card)));
            if (meal > 0.004)
            {
                var mp = MiniJson.O("type", "VOUCHER", "amount", Amt(meal));
                string prov = MealProvider(r.MealBrand);
                // A provider is added only when a meal amount exists and the brand maps to a code;
                // a voucher made only of Other has none.
                if (r.Meal > 0.004 && prov.Length > 0) mp["provider"] = prov;
                pays.Add(mp);
            }
            // A cash entry is added when there is a positive remainder or no other payment; a
            // negative remainder is clamped to "0.00".
            if (cash > 0.004 || pays.Count == 0) pays.Add(MiniJson.O("type", "CASH", "amount", Amt(Math.Max(0, cash))));

            // TxId sent as referenceCode is what Lookup later matches in lastDocuments.
            var body = MiniJson.O("items", items, "payments", pays, "referenceCode", r.TxId);
            var doct = MiniJson.O("documentTotal", Amt(doc), "netTotal", Amt(total));
            // gap is documentTotal minus netTotal: lines of 105.00 against a total of 100.00 give
            // a 5.00 discount, lines of 95.00 give a 5.00 surcharge, and a gap within half a cent
            // adds nothing.
            double gap = Math.Round(doc - total, 2);
            if (gap > 0.004) doct["discount"] = MiniJson.O("amount", Amt(gap), "note", "İndirim");
            else if (gap < -0.004) doct["surcharge"] = MiniJson.O("amount", Amt(-gap), "note", "Artırım");
            body["totals"] = doct;
            var notes = new List<object>();
            // ReceiptNo is read without a null check; the credit and meal notes appear for any
            // positive amount.
            if (r.ReceiptNo.Length > 0) notes.Add("BelvaTor Fiş: " + r.ReceiptNo);
            if (r.Credit > 0.004) notes.Add("Veresiye satış");
            if (r.Meal > 0.004) notes.Add("Yemek kartı" + (string.IsNullOrWhiteSpace(r.MealBrand) ? "" : ": " + r.MealBrand));
            if (notes.Count > 0) body["footerNotes"] = notes;
            return body;
        }

        private static SaleResult Approved(Dictionary<string, object> data, string msg)
        {
            // A null data object yields an approval with empty fiscal, Z and card fields.
            data = data ?? new Dictionary<string, object>();
            string rn = MiniJson.S(data, "receiptNo");
            string z = "", fiscal = rn;
            int us = rn.IndexOf('_');
            // A receiptNo is split at the first underscore, e.g. "0012_0345" gives ZNo "0012" and
            // fiscal "0345". Without an underscore, or with one at index 0, the whole value is the
            // fiscal number.
            if (us > 0) { z = rn.Substring(0, us); fiscal = rn.Substring(us + 1); }
            var eft = JX.Obj(data, "eftPayment");
            // The card text prefers maskedPan over cardNumber and stays empty when there is no
            // eftPayment object.
            string card = eft != null ? (MiniJson.S(eft, "maskedPan").Length > 0 ? MiniJson.S(eft, "maskedPan") : MiniJson.S(eft, "cardNumber")) : "";
            // invoiceId varsa mali fiş no olarak o kullanılır.
            if (MiniJson.S(data, "invoiceId").Length > 0) fiscal = MiniJson.S(data, "invoiceId");
            return new SaleResult { Status = "approved", Message = msg, FiscalNo = fiscal, ZNo = z, EkuNo = "", CardInfo = card, AuthCode = eft != null ? MiniJson.S(eft, "authorizationCode") : "" };
        }

        /// <summary>Bağlantı hatası/zaman aşımından sonra belgenin sonucunu GET /v1/status ile doğrular:
        /// son belgeler arasında referenceCode ya da belge no ile arar; istenirse aynı belge cihazda
        /// hâlâ açıksa iptal eder. Sonuç bilinemiyorsa null döner.</summary>
        private static SaleResult Lookup(BridgeConfig c, string txId, string docId, bool cancelActive = true)
        {
            try
            {
                HgResp r = Call(c, "GET", "/v1/status", null, 8000);
                // Null means unknown: a failed status, an unparsable body, no matching document or
                // an unreachable device all end in null.
                if (!r.Ok || r.Body == null) return null;
                var root = r.Data;
                foreach (var ld in JX.Objs(root, "lastDocuments"))
                {
                    // Matches by reference code, or by document id when one is known; both
                    // comparisons ignore case.
                    if (string.Equals(MiniJson.S(ld, "referenceCode"), txId, StringComparison.OrdinalIgnoreCase)
                     || (docId.Length > 0 && string.Equals(MiniJson.S(ld, "documentId"), docId, StringComparison.OrdinalIgnoreCase)))
                    {
                        // documentStatus is preferred and status is the fallback; any value other
                        // than COMPLETED or CANCELLED keeps the loop going.
                        string st = (MiniJson.S(ld, "documentStatus").Length > 0 ? MiniJson.S(ld, "documentStatus") : MiniJson.S(ld, "status")).ToUpperInvariant();
                        if (st == "COMPLETED") return Approved(ld, "Mali fiş kesildi (cihazdan doğrulandı).");
                        if (st == "CANCELLED") return SaleResult.Of("failed", "Belge cihazda iptal edilmiş.");
                    }
                }
                var act = JX.Obj(root, "activeDocument");
                // The open document is cancelled only when it belongs to this sale and
                // cancelActive is true; Resume passes false so a resumable document stays open.
                if (cancelActive && act != null && (string.Equals(MiniJson.S(act, "referenceCode"), txId, StringComparison.OrdinalIgnoreCase)
                     || (docId.Length > 0 && string.Equals(MiniJson.S(act, "documentId"), docId, StringComparison.OrdinalIgnoreCase))))
                {
                    // The active document's own id is preferred over the caller's docId; a failed
                    // cancel leaves the result unknown.
                    if (CancelDoc(c, MiniJson.S(act, "documentId").Length > 0 ? MiniJson.S(act, "documentId") : docId)) return SaleResult.Of("failed", "Belge tamamlanmadı; cihazda iptal edildi.");
                }
            }
            catch { /* cihaza hâlâ ulaşılamıyor */ }
            return null;
        }

        private static bool CancelDoc(BridgeConfig c, string docId)
        {
            // True only on an Ok response; any exception, including BridgeError from Call, yields
            // false.
            try { return Call(c, "POST", "/v1/documents/" + Uri.EscapeDataString(docId) + "/cancel", new Dictionary<string, object>(), 15000).Ok; }
            catch { return false; }
        }

        /// <summary>Cihazda yarım kalmış bırakılmış belge varsa onu temizler (bir önceki çağrı veya
        /// çökme kalıntısı). Boş dize = belge yok ya da iptal edildi; aksi halde ne yapılması gerektiği.</summary>
        public static string Recover(BridgeConfig c)
        {
            HgResp r;
            // Returns a message instead of throwing, so callers treat any non-empty string as
            // "could not clear".
            try { r = Call(c, "GET", "/v1/status", null, 8000); } catch (BridgeError bex) { return bex.Message; }
            if (!r.Ok) return ErrText(r);
            var root = r.Data;
            // An empty string means the device is not in DOC state and nothing needs clearing.
            if (MiniJson.S(root, "state") != "DOC") return "";
            var ad = JX.Obj(root, "activeDocument") ?? new Dictionary<string, object>();
            string docId = MiniJson.S(ad, "documentId");
            // Without a document id nothing can be cancelled, so the caller gets a message
            // instead.
            if (docId.Length == 0) return "Cihazda açık belge var ama numarası okunamadı.";
            // Belgede kart ödemesi varsa son kart ödemesi önce geri alınır, sonra belge iptal edilir.
            var eft = JX.Objs(ad, "payments").Where(x => MiniJson.S(x, "type") == "EFT_POS").ToList();
            // Only the last EFT_POS payment is reversed before cancelling. If the reversal fails,
            // the document is left open and a message returned, so the cancel is never tried over
            // a card charge.
            if (eft.Count > 0)
            {
                string amt = MiniJson.S(eft[eft.Count - 1], "amount");
                HgResp rv;
                // A missing amount is sent as "0".
                try { rv = Call(c, "POST", "/v1/documents/" + Uri.EscapeDataString(docId) + "/payments/reverse", MiniJson.O("amount", amt.Length > 0 ? amt : "0"), 60000); }
                catch (Exception ex) { return "Cihazdaki açık belgenin kart ödemesi geri alınamadı; belge iptal edilmedi. Kart ödemesini cihaz ekranından geri alın, sonra tekrar deneyin. (" + ex.Message + ")"; }
                if (!rv.Ok) return "Cihazdaki açık belgenin kart ödemesi geri alınamadı; belge iptal edilmedi. Kart ödemesini cihaz ekranından geri alın, sonra tekrar deneyin. " + ErrText(rv);
            }
            if (CancelDoc(c, docId)) { Bridge.Log("Cihazda yarım kalan belge iptal edildi (" + docId + ")."); return ""; }
            // Reached when the cancel request failed or returned a non-Ok status.
            return "Cihazda yarım kalmış bir işlem var ve kapatılamadı. Cihaz ekranında İptal / Geri'ye basıp satış ana ekranına dönün, sonra tekrar deneyin.";
        }

        // IPaperResumable: kâğıt çıkmadığında belge cihazda açık kalır; "Devam et"te POST .../resume.
        public string Abort(BridgeConfig c, string docId) { return Recover(c); }
        public SaleResult Resume(BridgeConfig c, string txId, string docId)
        {
            bool sent;
            HgResp r;
            // A transport failure keeps the paper status, so the cashier can press continue again.
            try { r = Http(c, "POST", "/v1/documents/" + Uri.EscapeDataString(docId) + "/resume", new Dictionary<string, object>(), 60000, true, out sent); }
            catch (Exception ex) { return Paper(docId, "cihaza ulaşılamadı: " + ex.Message); }
            if (r.Ok)
            {
                // A successful resume is confirmed through Lookup without cancelling; if the
                // document is not found there, approval is still reported with only the document
                // id.
                SaleResult lk = Lookup(c, txId, docId, false);
                if (lk != null && lk.Status == "approved") return lk;
                return new SaleResult { Status = "approved", Message = "Mali fiş kesildi (Aktif Belge Devam).", DocId = docId };
            }
            // Paper still missing keeps the same resumable state.
            if (IsPaper(r)) return Paper(docId, "kâğıt hâlâ yok");
            // For other errors the status lookup may already show the document completed or
            // cancelled. Otherwise a paper-style result keeps Resume available and carries the
            // error text.
            SaleResult decided = Lookup(c, txId, docId, false);
            if (decided != null) return decided;
            var resume = Paper(docId, "");
            resume.Message = "Devam edilemedi: " + ErrText(r) + " Cihazı kontrol edip tekrar “Devam et”e basın ya da satışı iptal edin.";
            return resume;
        }

        public SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            if (!c.Paired || c.HgSerial.Length == 0) return SaleResult.Of("failed", "Hugin cihazı eşleştirilmemiş. Ayarlar → Yazarkasa POS → Eşleştir.");
            // Timeout in ms comes from the request, else from the config, with a 30 s floor: 20 s
            // gives 30000 and 90 s gives 90000.
            int timeout = Math.Max(30, r.TimeoutSec > 0 ? r.TimeoutSec : c.TimeoutSec) * 1000;

            bool sent = false;
            HgResp open;
            // The open call uses the cancellation token; a failure after sending is "unknown"
            // because the device may already have opened a document.
            try { open = Http(c, "POST", "/v1/documents", MiniJson.O("docCategory", "SALE"), 15000, true, out sent, ct); }
            catch (Exception ex) { return SaleResult.Of(sent ? "unknown" : "failed", (sent ? "Hugin yanıt vermedi: " : "Hugin cihazına bağlanılamadı: ") + ex.Message); }
            if (!open.Ok)
            {
                // 409/503: başka bir işlem yarım kaldı. Cihazda açık belge varsa temizleyip tekrar dene.
                if (open.Code == 409 || open.Code == 503 || ErrText(open).Contains("ERR_INVALID_STATE"))
                {
                    // On a busy device, leftover documents are cleared through Recover and the
                    // open is retried once; a Recover message ends the sale as failed.
                    string rec = Recover(c);
                    if (rec.Length > 0) return SaleResult.Of("failed", rec);
                    try { open = Http(c, "POST", "/v1/documents", MiniJson.O("docCategory", "SALE"), 15000, true, out sent, ct); }
                    catch (Exception ex) { return SaleResult.Of(sent ? "unknown" : "failed", (sent ? "Hugin yanıt vermedi: " : "Hugin cihazına bağlanılamadı: ") + ex.Message); }
                }
            }
            if (!open.Ok)
            {
                if (open.Code == 409 || open.Code == 503)
                    return SaleResult.Of("failed", "Cihaz şu an başka bir işlemde. Cihaz ekranında İptal / Geri'ye basıp satış ana ekranına dönün, sonra tekrar deneyin. " + ErrText(open));
                return SaleResult.Of("failed", ErrText(open));
            }
            string docId = MiniJson.S(open.Data, "documentId");
            // Without a document id, the PUT and cancel paths have nothing to address.
            if (docId.Length == 0) return SaleResult.Of("failed", "Cihaz belge numarası döndürmedi.");
            // Cancellation between opening and PUT cancels the freshly opened document.
            if (ct.IsCancellationRequested) { CancelDoc(c, docId); return SaleResult.Of("failed", "İşlem kasiyer tarafından iptal edildi."); }

            var body = SaleBody(r);
            string path = "/v1/documents/" + Uri.EscapeDataString(docId);
            bool cancelAsked = false;
            // While the PUT runs, cancellation sets cancelAsked and sends a cancel request on a
            // background task. The error branch then reports a cancelled sale rather than
            // paper-out.
            using (ct.Register(() => { cancelAsked = true; System.Threading.Tasks.Task.Run(() => CancelDoc(c, docId)); }))
            for (int attempt = 0; attempt < 2; attempt++)
            {
                HgResp resp;
                // The PUT is not given the token; stopping it relies on the device-side cancel
                // registered above.
                try { resp = Http(c, "PUT", path, body, timeout, true, out sent); }
                catch (Exception ex)
                {
                    // Nothing reached the device, so the opened document is cancelled and the sale
                    // fails.
                    if (!sent) { CancelDoc(c, docId); return SaleResult.Of("failed", "Hugin cihazına bağlanılamadı: " + ex.Message); }
                    // The request may have reached the device: Lookup decides the outcome and
                    // cancels the document if it is still open, otherwise the result is unknown.
                    SaleResult lk = Lookup(c, r.TxId, docId);
                    if (lk != null) return lk;
                    return SaleResult.Of("unknown", "Hugin cihazından yanıt alınamadı: " + ex.Message);
                }
                // On a first 206 the same body is sent again after 3 s; a second 206 leaves the
                // document open with a paper status.
                if (resp.Code == 206)
                {
                    if (attempt == 0) { Thread.Sleep(3000); continue; }
                    return Paper(docId, "kart ödemesi alındı, fiş kapanmadı");
                }
                if (resp.Ok) return Approved(resp.Data, "Mali fiş kesildi (Hugin).");
                // Paper-out is resumable only if the cashier has not asked to cancel.
                if (IsPaper(resp) && !cancelAsked) return Paper(docId, "ERR_NO_PAPER");
                string err = ErrText(resp);
                // Yarım kalan belge: iptal et ki sonraki satış ERR_INVALID_STATE almasın.
                string rec = CancelDoc(c, docId) ? "" : Recover(c);
                if (rec.Length > 0) err += " " + rec;
                if (cancelAsked) return SaleResult.Of("failed", "İşlem iptal edildi; yazarkasada fiş kesilmedi. Sepet duruyor, tekrar deneyebilirsiniz.");
                // The result is declined only when card was requested and the error is HTTP 417 or
                // its text contains "kart" or "red" in any case; otherwise it is failed.
                return SaleResult.Of((resp.Code == 417 || err.IndexOf("kart", StringComparison.OrdinalIgnoreCase) >= 0 || err.IndexOf("red", StringComparison.OrdinalIgnoreCase) >= 0) && r.Card > 0 ? "declined" : "failed", err);
            }
            return SaleResult.Of("unknown", "Hugin sonucu belirsiz.");
        }
    }
}
