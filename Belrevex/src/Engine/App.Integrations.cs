/*
 * Uploads official e-invoice PDFs for marketplace orders and sends customer messages, with
 * outgoing HTTP going through MpHttpBin or MpHttp. MpInvoice99 finds the order and its invoice,
 * imports and e-sends the invoice when needed, and fetches the PDF through NvPdf. It then either
 * posts the PDF as a multipart file (trendyol) or publishes it through FaturaPublish99 and hands
 * the link to hepsiburada or n11, and finally marks both the order and the invoice as uploaded.
 * SendF26Channel spreads one send over SMS and SendF26WhatsApp, which posts one template message
 * per distinct phone using a token kept in a DPAPI-protected file. IysSend99 registers consent
 * status in batches of 500 and writes a per-customer result onto each customer object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;
using static Belrevex.Core.U;

namespace Belrevex.Engine;

public sealed partial class App
{
    /// <summary>
    /// Sends one request and returns the status plus the raw body. An HTTP error status comes back
    /// inside the result instead of being thrown; only a failure with no response at all becomes a
    /// UserError naming label. Redirects are not followed, so a 3xx is returned as its own status.
    /// </summary>
    private MpBin MpHttpBin(string platform, string label, string method, string url,
        IDictionary<string, string> headers, byte[] body, string contentType, int timeoutMs = 60000)
    {
        var r = new MpBin { Status = 200 };
        if (TestMarketTransport != null)
        {
            var text = TestMarketTransport(platform, method, url,
                body == null ? "" : Encoding.UTF8.GetString(body)) ?? "";
            // A canned reply may carry a one-to-three digit status before a pipe. "409|exists"
            // gives Status 409 and body "exists", while "ok" or "1234|x" keeps Status 200 and the
            // whole text.
            var cut = text.IndexOf('|');
            if (cut > 0 && cut <= 3 && int.TryParse(text.Substring(0, cut), out var status))
            {
                r.Status = status;
                text = text.Substring(cut + 1);
            }
            r.Bytes = Encoding.UTF8.GetBytes(text);
            return r;
        }
        // Adds TLS 1.2 to the process-wide protocol set without removing the others, so the change
        // also applies to every later request in the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var http = (HttpWebRequest)WebRequest.Create(url);
        http.Method = method;
        http.AllowAutoRedirect = false;
        http.Timeout = timeoutMs;
        http.ReadWriteTimeout = timeoutMs;
        http.Accept = "*/*";
        if (headers != null)
            foreach (var kv in headers)
            {
                // User-Agent and Accept are restricted headers on HttpWebRequest and must be set
                // through their properties, because writing them into Headers throws.
                if (kv.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) http.UserAgent = kv.Value;
                else if (kv.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) http.Accept = kv.Value;
                else http.Headers[kv.Key] = kv.Value;
            }
        try
        {
            if (body != null)
            {
                http.ContentType = contentType;
                // ContentLength has to be set before GetRequestStream is opened, because it cannot
                // be changed once writing has started.
                http.ContentLength = body.LongLength;
                using (var o = http.GetRequestStream()) o.Write(body, 0, body.Length);
            }
            using (var resp = (HttpWebResponse)http.GetResponse())
            {
                r.Status = (int)resp.StatusCode;
                r.Bytes = ReadAll99(resp.GetResponseStream());
            }
        }
        catch (WebException e)
        {
            var resp = e.Response as HttpWebResponse;
            if (resp == null) throw new UserError(label + " sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.");
            r.Status = (int)resp.StatusCode;
            // Reading the error body is best-effort: if it fails, Bytes stays unset while Status
            // still holds the error code.
            try { r.Bytes = ReadAll99(resp.GetResponseStream()); } catch { } finally { resp.Dispose(); }
        }
        return r;
    }
    /// <summary>
    /// Copies the whole stream into memory with no size cap. It does not dispose s; the caller's
    /// response owns the stream.
    /// </summary>
    private static byte[] ReadAll99(Stream s) { using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

    /// <summary>Nilvera'dan belgenin PDF'ini alır; gövde PDF değilse base64 olarak çözmeyi dener
    /// ve "%PDF" başlığını ve 5 MB sınırını denetler.</summary>
    private byte[] NvPdf(JObj e)
    {
        // The URL is built from NvDocPath(e) plus the document uuid, and the API key is read from
        // NvConf on every call.
        var r = MpHttpBin("nilvera", "Nilvera", "GET", NvDocPath(e) +
            e.Str("uuid") + "/pdf", new Dictionary<string, string>
            { { "Authorization", "Bearer " + NvConf().Str("apiKey") }, { "Accept", "application/pdf" } }, null, null,
            60000);
        // If NvJson returns instead of throwing on an error status, the header checks below still
        // reject a body that is not a PDF.
        if (r.Status >= 400) NvJson(new MpResponse { Status = r.Status, Text = r.Text });
        var p = r.Bytes;
        // When the first byte is not '%', the body is treated as possibly quoted base64:
        // whitespace and quotes are trimmed and the rest is decoded. The decoded bytes replace p
        // only if they are longer than 4 bytes and start with '%'; otherwise the original bytes go
        // on and fail the check below.
        if (p.Length != 0 && p[0] != 0x25)
        {
            var raw = r.Text.Trim().Trim('"');
            try
            {
                var s = Convert.FromBase64String(raw);
                if (s.Length > 4 && s[0] == 0x25) p = s;
            }
            catch { }
        }
        // An empty body fails here too: the p.Length < 5 test runs before any byte is indexed.
        if (p.Length < 5 || p[0] != 0x25 || p[1] != 0x50)
            throw new UserError("Nilvera fatura PDF'i alınamadı. Biraz sonra tekrar deneyin (fatura GİB’e iletilirken PDF hazır olmayabilir).");
        // 5242880 is 5 × 1024 × 1024 bytes.
        if (p.Length > 5242880) throw new UserError("Fatura PDF'i 5 MB'tan büyük; platforma yüklenemiyor.");
        return p;
    }

    /// <summary>Fatura PDF'ini lisans merkezine yükler ve yayımlanan adresini döndürür.</summary>
    private string FaturaPublish99(string number, byte[] pdf)
    {
        var machine = MachineCode();
        var lic = State.ObjOrNew("license");
        var code = lic.Str("code").Trim().ToUpperInvariant();
        // An empty stored license code is replaced by AutoLicenseCode for this machine, so the
        // request always carries both a machine and a code.
        if (code.Length == 0) code = AutoLicenseCode(machine);
        var upResp = MpHttp("belrevex", "Belrevex Lisans Merkezi", "POST", QrWebServer() + "/api/fatura/upload",
            null, Json.Write(O("machine", machine, "code", code, "number", number, "pdf", Convert.ToBase64String(pdf))),
            "application/json; charset=utf-8", 60000);
        var res = MpJson("Belrevex Lisans Merkezi", upResp, "Lisans doğrulanamadı.") as JObj ?? new JObj();
        var path = res.Str("path");
        // Any path not starting with /fatura/, including an empty one, stops the upload before any
        // marketplace is called. The base URL loses its trailing slash, so a base ending in "/"
        // joined with "/fatura/x" yields a single slash.
        if (!path.StartsWith("/fatura/", StringComparison.Ordinal)) throw new UserError("Belrevex Lisans Merkezi fatura adresi vermedi. Merkez sürümü 1.5 olmalı.");
        return QrWebServer().TrimEnd('/') + path;
    }

    /// <summary>Multipart gövdesi (Trendyol yüklemesi); content-type değerini döndürür.</summary>
    private static string Multipart99(string boundary, IEnumerable<KeyValuePair<string, string>> fields,
        string fileField, string fileName, byte[] file, out byte[] body)
    {
        // Each text field becomes its own part, then comes the file part typed application/pdf,
        // then the closing delimiter. Names, values and the file name are inserted without
        // escaping.
        using (var ms = new MemoryStream())
        {
            Action<string> say = (s) => { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); };
            foreach (var kv in fields)
                say("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
            say("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField +
                "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/pdf\r\n\r\n");
            ms.Write(file, 0, file.Length);
            // The CRLF before the closing delimiter belongs to the boundary, so the PDF bytes end
            // exactly where they were written.
            say("\r\n--" + boundary + "--\r\n");
            body = ms.ToArray();
        }
        return "multipart/form-data; boundary=" + boundary;
    }

    private object MpInvoice99(string mk, JObj b, string uname)
    {
        try { return MpInvoice99Core(mk, b, uname); }
        catch (NvError e)
        {
            // Save runs before the error is rethrown as a UserError, so order, invoice or
            // e-document changes made earlier in the core method are saved even when the
            // e-document step fails.
            Save();
            throw new UserError(e.Message);
        }
    }
    private object MpInvoice99Core(string mk, JObj b, string uname)
    {
        // NvReady is called before any lookup or state change.
        NvReady();
        var c = MpConf(mk);
        var f = InitializeF26();
        var id = b.Str("id");
        // The order must already be in this marketplace's stored orders, matched exactly by id; a
        // missing orders array acts as an empty list.
        var ord = (c.Arr("orders") ?? new JArr()).Objs().FirstOrDefault(x => x.Str("id") == id);
        if (ord == null) throw new UserError("Sipariş bulunamadı. Siparişleri yeniden çekin.");
        // Only an invoiceUpload whose ok flag is true blocks a new attempt.
        if (ord.Obj("invoiceUpload") != null && ord.Obj("invoiceUpload").Bool("ok"))
            throw new UserError("Bu siparişin faturası platforma zaten yüklendi.");
        var mpn = mk == "trendyol" ? "Trendyol" : mk == "n11" ? "n11" : "Hepsiburada";
        // The invoice is looked up first through the order's invoiceId and then by a matching
        // source and externalId, so an invoice created earlier for this order is reused instead of
        // being imported again.
        var inv = ord.Str("invoiceId").Length > 0
            ? JArrExt.FindByIdCi(f.ArrOrNew("invoices"), ord.Str("invoiceId")) : null;
        if (inv == null)
            inv = f.ArrOrNew("invoices").Objs().FirstOrDefault(x => x.Str("source") == mk && x.Str("externalId") == id);
        var done = new List<string>();
        if (inv == null)
        {
            // stock defaults to true when the request has no stock field; only an explicit false
            // turns it off.
            inv = MpImport(c, mk, mpn, O("id", id, "stock", b["stock"] == null || b.Bool("stock")), uname).Obj("invoice");
            done.Add("Satış faturası " + inv.Str("no"));
        }
        var ed = inv.Obj("edoc");
        // The e-document is sent again when it is missing, has no number, or ended in error or
        // cancelled. Save runs first so the imported invoice is stored before the send.
        if (ed == null || ed.Str("number").Length == 0 || ed.Str("status") == "error" || ed.Str("status") == "cancelled")
        {
            if (ed != null && ed.Str("status") == "cancelled") inv.Remove("edoc");   // tekrar gönderimde iptal artığı taşınmasın
            Save();
            done.Add((string)InvokeEDoc99Core("efatura/send", O("id", inv.Str("id")), uname));
            ed = inv.Obj("edoc");
        }
        if (ed == null || ed.Str("number").Length == 0)
            throw new UserError("e-Belge numarası alınamadı; Muhasebe › Faturalar’dan durumu sorun.");
        // The PDF is fetched once and used by every branch: trendyol receives it as a file, while
        // the other marketplaces receive a published link to it.
        var pdf = NvPdf(ed);
        var link = "";
        if (mk == "trendyol")
        {
            var sid = c.Str("sellerId");
            // The seller id must be 1 to 12 digits because it goes straight into the URL path; an
            // empty API key is also rejected.
            if (!U.Match(sid, "^\\d{1,12}$") || c.Str("apiKey").Length == 0) throw new UserError("Trendyol bilgileri eksik.");
            // The boundary carries a fresh 32-hex-digit GUID, which makes a collision with the PDF
            // bytes unlikely.
            var bnd = "----belrevex" + Guid.NewGuid().ToString("N");
            var mp = Multipart99(bnd, new[] { new KeyValuePair<string, string>("shipmentPackageId", id) },
                "file", ed.Str("number") + ".pdf", pdf, out var body);
            var hb = MpHttpBin("trendyol", "Trendyol", "POST", TyBase(c) + "/integration/sellers/" + sid +
                "/seller-invoice-file", new Dictionary<string, string>
                { { "Authorization", Basic98(c.Str("apiKey"), c.Str("apiSecret")) }, { "User-Agent", sid + " - SelfIntegration" } }, body, mp);
            // A 409 means the package already had an invoice, so the order is still marked as
            // uploaded below; any other error status goes to MpJson with a fallback message.
            if (hb.Status == 409) done.Add("Trendyol’da bu paketin faturası zaten vardı");
            else if (hb.Status >= 400) MpJson("Trendyol", new MpResponse { Status = hb.Status, Text = hb.Text },
                "API anahtarı hatalı.");
        }
        else if (mk == "hepsiburada")
        {
            var pkg = ord.Str("packageNumber");
            if (pkg.Length == 0) throw new UserError("Hepsiburada paket numarası yok; sipariş henüz paketlenmemiş. Paketlendikten sonra siparişleri yeniden çekin.");
            link = FaturaPublish99(ed.Str("number"), pdf);
            var no = ed.Str("number");
            // The number is split into a 3-character serial and a row taken from position 7 onward
            // with leading zeros removed, e.g. "XYZ1234000000042" gives serial "XYZ" and row "42";
            // shorter numbers are used whole.
            var serial = no.Length >= 3 ? no.Substring(0, 3) : no;
            var row = no.Length > 7 ? no.Substring(7).TrimStart('0') : no;
            var payload = O("invoiceLink", link, "arrangementDate", inv.Str("date"),
                "serialNumber", serial, "rowNumber", row,
               "invoices", new JArr { O("invoiceLink", link, "arrangementDate", inv.Str("date"), "contentType", "pdf",
                   "orderNumber", ord.Str("orderNumber"), "serialNumber", serial, "rowNumber", row) });
            // A UserError whose text contains "(409)" counts as already uploaded, like the
            // Trendyol 409 case; any other error propagates, by which point the link has already
            // been published.
            try { HbCall(c, "PUT", "oms-external", "/packages/merchantid/{id}/packagenumber/" +
                Uri.EscapeDataString(pkg) + "/invoice", payload); }
            catch (UserError ue)
            {
                if (ue.Message.Contains("(409)")) done.Add("Hepsiburada’da bu paketin faturası zaten vardı");
                else throw;
            }
        }
        else if (mk == "n11")
        {
            link = FaturaPublish99(ed.Str("number"), pdf);
            // Every inserted value goes through SecurityElement.Escape, so quotes, ampersands or
            // angle brackets in the credentials, link or order number cannot break the envelope.
            var soap = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:sch=\"http://www.n11.com/ws/schemas\"><soapenv:Header/><soapenv:Body>" +
                "<sch:SaveLinkSellerInvoiceRequest><auth><appKey>" + SecurityElement.Escape(c.Str("apiKey")) + "</appKey><appSecret>" + SecurityElement.Escape(c.Str("apiSecret")) + "</appSecret></auth><url>" + SecurityElement.Escape(link) +
                "</url><orderNumber>" + SecurityElement.Escape(ord.Str("orderNumber")) + "</orderNumber></sch:SaveLinkSellerInvoiceRequest></soapenv:Body></soapenv:Envelope>";
            var r = MpHttp("n11", "n11", "POST", "https://api.n11.com/ws/SellerInvoiceService", new Dictionary<string, string> { { "SOAPAction", "" } }, soap,
                "text/xml; charset=utf-8", 30000);
            // Success needs both a non-error HTTP status and a <status> element equal to "success"
            // under U.Eq; a missing element yields an empty string and counts as failure.
            var st = Regex.Match(r.Text, "<status>\\s*([^<]+?)\\s*</status>").Groups[1].Value;
            if (r.Status >= 400 || !U.Eq(st, "success"))
            {
                // The error detail prefers errorMessage, then the SOAP faultstring, clipped to 200
                // characters by Clip98; when neither is present, the HTTP status is shown instead,
                // e.g. " (500).".
                var det = Regex.Match(r.Text, "<errorMessage>\\s*([^<]+?)\\s*</errorMessage>").Groups[1].Value;
                if (det.Length == 0) det = Regex.Match(r.Text, "<faultstring>\\s*([^<]+?)\\s*</faultstring>").Groups[1].Value;
                throw new UserError("n11 fatura bağlantısını kabul etmedi" + (det.Length > 0 ? ": " + Clip98(det, 200) : " (" + r.Status + ")."));
            }
        }
        else throw new UserError("Bu platforma fatura yüklenemiyor.");
        // The order and the invoice are marked only after the platform step succeeded or reported
        // 409. link stays empty for trendyol, because the file itself was uploaded.
        ord.Set("invoiceUpload", O("ok", true, "at", NowIso(), "number", ed.Str("number"), "link", link ?? ""));
        inv.Set("marketInvoice", O("platform", mk, "at", NowIso(), "link", link ?? ""));
        Save();
        done.Add("Fatura " + ed.Str("number") + " " + mpn + "’ya yüklendi");
        // The steps are joined with " · " and end with a full stop, so an import, an e-send and an
        // upload produce three parts.
        return string.Join(" · ", done) + ".";
    }

    private string F26WaSecretFile => Path.Combine(SysDir, "wa-token.bin");
    /// <summary>
    /// The token is encrypted with DPAPI for the current Windows user before it is written, so only
    /// that user profile can unprotect the file.
    /// </summary>
    private void SaveF26WaSecret(string token)
    {
        var b = Encoding.UTF8.GetBytes(token);
        try { b = System.Security.Cryptography.ProtectedData.Protect(b, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); File.WriteAllBytes(F26WaSecretFile, b); }
        catch { File.WriteAllText(F26WaSecretFile, "P:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(token))); }
    }
    /// <summary>
    /// Returns an empty string when there is no token file, which SendF26WhatsApp treats as not
    /// configured.
    /// </summary>
    private string ReadF26WaSecret()
    {
        var p = F26WaSecretFile;
        if (!File.Exists(p)) return "";
        var b = File.ReadAllBytes(p);
        if (b.Length >= 2 && b[0] == (byte)'P' && b[1] == (byte)':') return Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.ASCII.GetString(b, 2, b.Length - 2)));
        return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(b, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Creates and stores a default wa block on first access (disabled, lang tr, params text), so
    /// later reads never get null. hasToken is only a flag; the token itself lives in the file.
    /// </summary>
    private JObj F26Wa(JObj f) { var w = f.Obj("wa"); if (w == null) { w = O("enabled", false, "phoneId", "", "templateName", "", "lang", "tr", "params", "text", "hasToken", false); f.Set("wa", w); } return w; }
    /// <summary>
    /// Copies only the listed fields into a new object, so nothing else stored in the wa block is
    /// exposed through this view.
    /// </summary>
    private JObj F26WaPublic99(JObj f) { var w = F26Wa(f); return O("enabled", w.Bool("enabled"), "phoneId", w.Str("phoneId"), "templateName", w.Str("templateName"), "lang", w.Str("lang"), "params", w.Str("params"), "hasToken", w.Bool("hasToken")); }

    /// <summary>WhatsApp Business (Cloud API) gönderimi. Serbest metin yerine onaylı bir şablon
    /// kullanılır; müşteri adı ve mesaj şablonun değişkenlerine girer.</summary>
    private JObj SendF26WhatsApp(IEnumerable<KeyValuePair<string, string>> recipients, string message)
    {
        var state = InitializeF26();
        var wa = F26Wa(state);
        if (!wa.Bool("enabled")) throw new UserError("WhatsApp gönderimi kapalı. Ayarlardan WhatsApp Business bilgilerini girip açın.");
        var tok = ReadF26WaSecret(); var pid = wa.Str("phoneId"); var tpl = wa.Str("templateName");
        if (tok.Length == 0 || pid.Length == 0 || tpl.Length == 0) throw new UserError("WhatsApp için telefon numarası kimliği, erişim anahtarı ve onaylı şablon adı gerekli.");
        // Line breaks and tabs collapse to a single space before the checks, e.g. "a\r\n\r\nb"
        // becomes "a b"; the 900-character limit applies after this collapse and the trim.
        message = Regex.Replace(message ?? "", "[\r\n\t]+", " ").Trim();
        if (message.Length == 0) throw new UserError("Mesaj boş olamaz.");
        if (message.Length > 900) throw new UserError("Mesaj en fazla 900 karakter olabilir.");
        var seen = new Dictionary<string, string>();
        // Recipients are keyed by the phone from F26Phone. Empty results are dropped, and for a
        // repeated phone the first name is kept, so two entries for one number send one message.
        foreach (var r in recipients) { var ph = F26Phone(r.Key); if (ph.Length > 0 && !seen.ContainsKey(ph)) seen[ph] = r.Value ?? ""; }
        if (seen.Count == 0) throw new UserError("Geçerli cep telefonu numarası yok.");
        int okCount = 0; var errs = new List<string>();
        foreach (var kv in seen)
        {
            var ps = new JArr(); var pm = wa.Str("params");
            // params picks the body variables: name_text sends the name and then the message, none
            // sends no body component, and any other value sends only the message. A blank name
            // becomes a generic greeting.
            if (pm == "name_text") ps.Add(O("type", "text", "text", kv.Value.Length > 0 ? kv.Value : "Değerli müşterimiz"));
            if (pm != "none") ps.Add(O("type", "text", "text", message));
            var tplObj = O("name", tpl, "language", O("code", wa.Str("lang").Length > 0 ? wa.Str("lang") : "tr"));
            if (ps.Count > 0) tplObj.Set("components", new JArr { O("type", "body", "parameters", ps) });
            // The stored phone gets the 90 prefix for the API, while error texts below show it
            // with a leading 0.
            var data = O("messaging_product", "whatsapp", "to", "90" + kv.Key, "type", "template", "template", tplObj);
            var r = MpHttp("whatsapp", "WhatsApp", "POST", "https://graph.facebook.com/v21.0/" + Uri.EscapeDataString(pid) + "/messages", new Dictionary<string, string> { { "Authorization", "Bearer " + tok } }, Json.Write(data), "application/json; charset=utf-8", 30000);
            // Each phone is tried independently. Only the first three error messages are kept, and
            // the failure count is seen.Count minus okCount.
            try { MpJson("WhatsApp", r, "Erişim anahtarı geçersiz ya da süresi dolmuş."); okCount++; }
            catch (UserError ue) { if (errs.Count < 3) errs.Add("0" + kv.Key + ": " + ue.Message); }
        }
        var okAll = okCount > 0;
        // For example, with 5 phones and 3 sent the result reads "3 WhatsApp mesajı gönderildi, 2
        // gönderilemedi (…)". When nothing is sent, the first error or a generic text becomes the
        // result.
        var result = okAll ? (okCount + " WhatsApp mesajı gönderildi" + (errs.Count > 0 ? ", " + (seen.Count - okCount) + " gönderilemedi (" + string.Join(" · ", errs) + ")" : "")) : (errs.Count > 0 ? errs[0] : "Gönderilemedi.");
        var rec = O("id", NewId(), "date", NowIso(), "count", (long)okCount, "message", message, "ok", okAll, "result", result, "channel", "WhatsApp");
        // A log entry is written on success and on failure, and only the last 500 entries are
        // kept. Save is called here only on the failure path, just before throwing.
        var log = state.ArrOrNew("smsLog"); log.Add(rec); KeepLast(log, 500); if (!okAll) { Save(); throw new UserError(result); }
        return rec;
    }

    /// <summary>Kanal seçimi (SMS / WhatsApp / ikisi) için tek gönderim. Alıcılara farklı metin
    /// gidiyorsa tek tek gönderilir; SMS ile WhatsApp ayrı ayrı denenir.</summary>
    private JObj SendF26Channel(string channel, List<KeyValuePair<string, string>> recipients, Func<KeyValuePair<string, string>, string> textFor, bool commercial)
    {
        // Any channel value other than sms, wa or both falls back to sms.
        if (!U.In(channel, new[] { "sms", "wa", "both" })) channel = "sms";
        int smsOk = 0, waOk = 0; var errs = new List<string>();
        // textFor is called once per recipient to compare texts. When all texts match, each
        // channel makes one batched call using the first recipient's text; otherwise each channel
        // makes one call per recipient.
        var hasDifferent = recipients.Select(r => textFor(r)).Distinct().Count() > 1;
        if (channel != "wa")
        {
            if (hasDifferent)
            {
                // Errors are collected instead of thrown, so an SMS failure never stops the
                // WhatsApp pass.
                foreach (var r in recipients) { try { SendF26Sms(new[] { r.Key }, textFor(r), commercial); smsOk++; } catch (Exception e) { errs.Add("SMS " + r.Value + ": " + e.Message); } }
            }
            else { try { var j = SendF26Sms(recipients.Select(r => r.Key), textFor(recipients[0]), commercial); smsOk += (int)j.Int("count"); } catch (Exception e) { errs.Add("SMS: " + e.Message); } }
        }
        if (channel != "sms")
        {
            if (hasDifferent)
            {
                foreach (var r in recipients) { try { SendF26WhatsApp(new[] { r }, textFor(r)); waOk++; } catch (Exception e) { errs.Add("WhatsApp " + r.Value + ": " + e.Message); } }
            }
            else { try { var j = SendF26WhatsApp(recipients, textFor(recipients[0])); waOk += (int)j.Int("count"); } catch (Exception e) { errs.Add("WhatsApp: " + e.Message); } }
        }
        // Throws only when nothing was sent on any channel. Partial success returns normally, with
        // at most 20 errors listed.
        if (smsOk + waOk == 0 && errs.Count > 0) throw new UserError(errs[0]);
        // For example, smsOk 3, waOk 2 and one error give "3 SMS ve 2 WhatsApp mesajı gönderildi ·
        // 1 hata.".
        return O("sent", (long)(smsOk + waOk), "sms", (long)smsOk, "wa", (long)waOk, "failed", new JArr(errs.Take(20).Cast<object>()),
            "result", (smsOk > 0 ? smsOk + " SMS" : "") + (smsOk > 0 && waOk > 0 ? " ve " : "") + (waOk > 0 ? waOk + " WhatsApp mesajı" : "") + " gönderildi" + (errs.Count > 0 ? " · " + errs.Count + " hata" : "") + ".");
    }

    /// <summary>İYS kaydı (Netgsm POST api.netgsm.com.tr/iys/add), 500'lük dilimler halinde.
    /// Hata kodları: 30 erişim izni/yanlış bilgi, 40 NetİYS hesapta açık değil, 60 marka kodu hatalı,
    /// 70 kayıt hatalı, 100/101 çok sık sorgu.</summary>
    private int IysSend99(JObj f, List<JObj> customers)
    {
        var sms = f.Obj("sms") ?? new JObj();
        var user = sms.Str("user"); var brand = sms.Str("iysBrandCode");
        var secret = ReadF26SmsSecret();
        if (user.Length == 0 || secret.Length == 0) throw new UserError("Önce Netgsm kullanıcı adı ve şifresini kaydedin.");
        if (brand.Length == 0) throw new UserError("İYS marka kodu girilmemiş (SMS ayarları).");
        // An iysSource that is not listed in IysSources99 falls back to HS_FIZIKSEL_ORTAM.
        var src = U.In(sms.Str("iysSource"), IysSources99) ? sms.Str("iysSource") : "HS_FIZIKSEL_ORTAM";
        var done = 0;
        // 1,203 customers produce calls at offsets 0, 500 and 1000 with 500, 500 and 203 entries.
        // A failing batch throws, but the results of earlier batches are already set on their
        // customers.
        for (int o = 0; o < customers.Count; o += 500)
        {
            var chunk = customers.Skip(o).Take(500).ToList();
            var data = new JArr();
            foreach (var c in chunk)
            {
                // A missing or unparsable consent time is sent as the current local time. A parsed
                // value is converted to local time and then formatted as yyyy-MM-dd HH:mm:ss.
                if (!DateTime.TryParse(c.Str("smsConsentAt"), Inv, System.Globalization.DateTimeStyles.RoundtripKind, out var at)) at = DateTime.Now;
                else at = at.ToLocalTime();
                // Status follows the customer's current smsConsent flag (ONAY or RET), and
                // wholesale customers are sent as TACIR, all others as BIREYSEL.
                data.Add(O("type", "MESAJ", "source", src, "recipient", "+90" + F26Phone(c.Str("phone")),
                    "status", c.Bool("smsConsent") ? "ONAY" : "RET", "consentDate", at.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                    "recipientType", c.Bool("wholesale") ? "TACIR" : "BIREYSEL"));
            }
            var body = Json.Write(O("header", O("username", user, "password", secret, "brandCode", brand),
                "body", O("data", data)));
            var r = MpHttp("netgsm", "Netgsm", "POST", "https://api.netgsm.com.tr/iys/add", null, body,
                "application/json; charset=utf-8", 30000);
            JObj jj = null;
            try { jj = Json.Parse(r.Text) as JObj; } catch { }
            var code = jj == null ? "" : Json.ToStr(jj["code"]);
            // A batch succeeds only with a status below 400, a JSON object body and a code of
            // exactly "0"; an unparsable body leaves code empty and gives the generic message.
            if (r.Status >= 400 || jj == null || code != "0")
                throw new UserError(code == "30" ? "Netgsm kullanıcı adı / şifre hatalı ya da API izni yok."
                    : code == "40" ? "Netgsm hesabında İYS modülü (NetİYS) açık değil."
                    : code == "60" ? "İYS marka kodu hatalı."
                    : code == "70" ? "İYS kaydında eksik ya da hatalı alan var."
                    : (code == "100" || code == "101") ? "Netgsm İYS çok sık istek nedeniyle bekletiyor (dakikada en fazla 10). Biraz sonra tekrar deneyin."
                    : "Netgsm İYS kaydı yapılamadı" + (code.Length > 0 ? " (kod " + code + ")." : "."));
            // erroritem is read as an object keyed by 1-based position within the batch; keys that
            // are not numbers are ignored.
            var errs = jj.Obj("erroritem"); var bad = new HashSet<int>();
            if (errs != null) foreach (var kv in errs) if (int.TryParse(kv.Key, out int n)) bad.Add(n);
            for (int i = 0; i < chunk.Count; i++)
            {
                if (bad.Contains(i + 1))
                {
                    // The values of each error entry are read in order and the last one becomes
                    // the stored message.
                    var e = errs.Obj((i + 1).ToString(Inv)); string msg = "";
                    if (e != null) foreach (var kv in e) msg = Json.ToStr(kv.Value);
                    chunk[i].Set("iys", O("ok", false, "at", NowIso(), "error", Clip98(msg, 200)));
                }
                else { chunk[i].Set("iys", O("ok", true, "at", NowIso(), "status", chunk[i].Bool("smsConsent") ? "ONAY" : "RET", "uid", jj.Str("uid"))); done++; }
            }
        }
        // Returns the number of customers accepted across all batches, excluding those listed in
        // erroritem.
        return done;
    }
}
