/*
 * STAND-IN (stubs/Hugin): a Hugin fiscal register reached over the local network (PC Link, HTTPS
 * JSON), for the bridge's Hugin adapter (Belrevex.OkcBridge/src/HuginAdapter.cs). No register is available here. This
 * is a plain register kept in memory that listens on 127.0.0.1 with a self-signed certificate made
 * at start and answers only the /v1 paths the adapter calls: settings, status, opening, filling,
 * cancelling and resuming a document, reversing a card payment, the X and Z reports, and the TSM
 * token a gateway hands out. It checks a document's lines, totals and payments, keeps the receipt
 * and Z counters and the day's total, and clears them with the Z report. Point the adapter's device
 * address (hugin host and port) at 127.0.0.1 and the port given here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HuginStub
{
    /// <summary>
    /// Serves one HTTPS request per connection. Accept hands each client to Serve on its own task,
    /// and Serve completes a TLS 1.2 handshake, reads the header block (giving up past 16384 bytes)
    /// and a Content-Length body, then replies with Connection: close. Handle runs under one lock,
    /// so the open document, the list of the last 20 documents, the counters and the issued tokens
    /// change one request at a time. A bearer token is checked only when an Authorization header is
    /// sent, but every route except the token route needs X-SoftwareId and X-HardwareId. Fill
    /// either refuses a document or completes it under the number zNo_receiptNo, and Close moves it
    /// into the list.
    /// </summary>
    public sealed class Device
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly int[] VatRates = { 0, 1, 10, 20 };

        sealed class Doc
        {
            public string Id, Ref = "", Status = "OPEN", ReceiptNo = "";
            public decimal Total;
            public List<Dictionary<string, object>> Payments = new List<Dictionary<string, object>>();
        }

        readonly object lk = new object();
        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly List<Doc> last = new List<Doc>();
        readonly Random rnd = new Random();
        readonly string serial, header;
        Doc active;
        int docSeq, receiptNo, zNo = 1;
        decimal dayTotal;
        TcpListener listener;
        X509Certificate2 cert;

        public Device(string serialNo, string merchantHeader) { serial = serialNo; header = merchantHeader; }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], Inv) : 4443;
            var d = new Device(args.Length > 1 ? args[1] : "HG00000001", args.Length > 2 ? args[2] : "BELVATOR DENEME MAGAZASI");
            port = d.Start(port);
            Console.WriteLine("Hugin stand-in: https://127.0.0.1:" + port + " · sicil " + d.serial);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the port.</summary>
        public int Start(int port)
        {
            cert = SelfSignedCert.Make("CN=127.0.0.1", new string[0]);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop() { try { listener.Stop(); } catch { } }

        async Task Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch { return; }
                var _ = Task.Run(() => Serve(c));
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            using (var ssl = new SslStream(c.GetStream(), false))
            {
                try
                {
                    c.ReceiveTimeout = 15000;
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    string head = ReadHead(ssl);
                    if (head == null) return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] rq = lines[0].Split(' ');
                    var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string ln in lines.Skip(1)) { int i = ln.IndexOf(':'); if (i > 0) h[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim(); }
                    string v;
                    int len = h.TryGetValue("Content-Length", out v) ? int.Parse(v, Inv) : 0;
                    if (h.TryGetValue("Expect", out v) && v.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(ssl, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    byte[] body = new byte[len];
                    for (int read = 0; read < len;) { int n = ssl.Read(body, read, len - read); if (n <= 0) break; read += n; }
                    var o = len > 0 ? js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)) : new Dictionary<string, object>();
                    int code;
                    object res;
                    lock (lk) res = Handle(rq[0], rq[1].Split('?')[0], h, o ?? new Dictionary<string, object>(), out code);
                    byte[] b = Encoding.UTF8.GetBytes(js.Serialize(res));
                    Write(ssl, Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code < 300 ? "OK" : "Error") +
                        "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n"));
                    Write(ssl, b);
                }
                catch (Exception ex) { Console.Error.WriteLine("Hugin stand-in: " + ex.Message); }
            }
        }

        static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); s.Flush(); }

        static string ReadHead(Stream s)
        {
            var acc = new List<byte>();
            while (acc.Count < 16384)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                acc.Add((byte)b);
                int n = acc.Count;
                if (n >= 4 && acc[n - 4] == 13 && acc[n - 3] == 10 && acc[n - 2] == 13 && acc[n - 1] == 10)
                    return Encoding.ASCII.GetString(acc.ToArray(), 0, n - 4);
            }
            return null;
        }

        object Handle(string method, string path, Dictionary<string, string> h, Dictionary<string, object> body, out int code)
        {
            code = 200;
            string v;
            if (method == "POST" && path == "/v1/tsm/token")
            {
                if (S(body, "tsmToken").Length < 10) return Err(out code, 401, "ERR_UNAUTHORIZED", "TSM anahtarı geçersiz.");
                string t = Guid.NewGuid().ToString("N");
                tokens.Add(t);
                return Ok(new Dictionary<string, object> { { "accessToken", t }, { "expiresIn", 3600 } });
            }
            if (h.TryGetValue("Authorization", out v) && !(v.StartsWith("Bearer ") && tokens.Contains(v.Substring(7))))
                return Err(out code, 401, "ERR_UNAUTHORIZED", "Erişim anahtarı geçersiz.");
            if (!h.TryGetValue("X-SoftwareId", out v) || !Regex.IsMatch(v, "^[0-9]{10,11}$") || !h.TryGetValue("X-HardwareId", out v) || v.Length == 0)
                return Err(out code, 401, "ERR_UNAUTHORIZED", "Yazılım firması tanınmadı.");
            if (h.TryGetValue("X-SerialNo", out v) && v.Length > 0 && !string.Equals(v, serial, StringComparison.OrdinalIgnoreCase))
                return Err(out code, 400, "ERR_SERIAL", "Sicil numarası bu cihaza ait değil.");

            Match m = Regex.Match(path, "^/v1/documents/([^/]+)(/cancel|/resume|/payments/reverse)?$");
            string id = m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : "";
            bool mine = active != null && active.Id == id;
            switch (method + " " + (m.Success ? "/v1/documents/{id}" + m.Groups[2].Value : path))
            {
                case "GET /v1/settings":
                    return Ok(new Dictionary<string, object> { { "serialNo", serial }, { "merchant", new Dictionary<string, object> { { "header", header } } } });
                case "GET /v1/status":
                    return Ok(new Dictionary<string, object> {
                        { "state", active != null ? "DOC" : "IDLE" }, { "zNo", zNo }, { "receiptNo", receiptNo },
                        { "activeDocument", active == null ? null : new Dictionary<string, object> { { "documentId", active.Id }, { "referenceCode", active.Ref }, { "payments", active.Payments } } },
                        { "lastDocuments", last.Select(d => new Dictionary<string, object> { { "documentId", d.Id }, { "referenceCode", d.Ref }, { "documentStatus", d.Status }, { "receiptNo", d.ReceiptNo } }).ToList() } });
                case "POST /v1/documents":
                    if (active != null) return Err(out code, 409, "ERR_INVALID_STATE", "Cihazda açık belge var.");
                    if (S(body, "docCategory") != "SALE") return Err(out code, 400, "ERR_DOC_CATEGORY", "Belge türü desteklenmiyor.");
                    active = new Doc { Id = "D" + (++docSeq).ToString("000000", Inv) };
                    return Ok(new Dictionary<string, object> { { "documentId", active.Id } });
                case "PUT /v1/documents/{id}":
                    if (!mine) return Err(out code, 409, "ERR_INVALID_STATE", "Bu numarada açık belge yok.");
                    return Fill(body, out code);
                case "POST /v1/documents/{id}/cancel":
                    if (!mine) return Err(out code, 404, "ERR_NOT_FOUND", "Bu numarada açık belge yok.");
                    if (active.Payments.Any(p => S(p, "type") == "EFT_POS")) return Err(out code, 409, "ERR_INVALID_STATE", "Önce kart ödemesini geri alın.");
                    Close("CANCELLED");
                    return Ok(new Dictionary<string, object> { { "documentId", id } });
                case "POST /v1/documents/{id}/payments/reverse":
                    {
                        if (!mine) return Err(out code, 404, "ERR_NOT_FOUND", "Bu numarada açık belge yok.");
                        var eft = active.Payments.LastOrDefault(p => S(p, "type") == "EFT_POS");
                        if (eft == null) return Err(out code, 409, "ERR_INVALID_STATE", "Belgede kart ödemesi yok.");
                        active.Payments.Remove(eft);
                        return Ok(new Dictionary<string, object> { { "documentId", id }, { "reversed", S(eft, "amount") } });
                    }
                case "POST /v1/documents/{id}/resume":
                    // Paper never runs out here, so no document is ever left waiting to go on.
                    return Err(out code, 409, "ERR_INVALID_STATE", "Devam edilecek belge yok.");
                case "GET /v1/reports/X/print":
                case "POST /v1/reports/Z/print":
                    {
                        if (active != null) return Err(out code, 409, "ERR_INVALID_STATE", "Cihazda açık belge var.");
                        string type = path.Substring(12, 1);
                        var rep = new Dictionary<string, object> { { "reportType", type }, { "zNo", zNo }, { "receiptCount", receiptNo }, { "total", Amt(dayTotal) } };
                        if (type == "Z") { zNo++; receiptNo = 0; dayTotal = 0; last.Clear(); }
                        return Ok(rep);
                    }
                default:
                    return Err(out code, 404, "ERR_NOT_FOUND", "Bilinmeyen istek.");
            }
        }

        // Checks the lines, totals and payments of the open document and closes it as a receipt.
        object Fill(Dictionary<string, object> b, out int code)
        {
            code = 200;
            var items = Objs(b, "items");
            if (items.Count == 0) return Err(out code, 400, "ERR_NO_ITEMS", "Belgede kalem yok.");
            decimal sum = 0;
            foreach (var it in items)
            {
                if (!VatRates.Contains((int)D(it, "vatRate"))) return Err(out code, 400, "ERR_VAT_RATE", "KDV oranı cihazda tanımlı değil: %" + D(it, "vatRate").ToString(Inv));
                if (S(it, "name").Length == 0) return Err(out code, 400, "ERR_ITEM", "Kalem adı boş.");
                sum += D(it, "amount");
            }
            var totals = Obj(b, "totals");
            decimal net = sum - D(Obj(totals, "discount"), "amount") + D(Obj(totals, "surcharge"), "amount");
            if (D(totals, "documentTotal") != sum || D(totals, "netTotal") != net || net <= 0)
                return Err(out code, 400, "ERR_TOTAL", "Belge toplamı kalemlerle tutmuyor.");
            var pays = Objs(b, "payments");
            if (pays.Any(p => S(p, "type") != "CASH" && S(p, "type") != "EFT_POS" && S(p, "type") != "VOUCHER") || pays.Sum(p => D(p, "amount")) != net)
                return Err(out code, 400, "ERR_PAYMENT", "Ödemeler belge toplamını tutmuyor.");
            active.Ref = S(b, "referenceCode");
            active.Total = net;
            active.Payments = pays;
            var data = new Dictionary<string, object> { { "documentId", active.Id } };
            if (pays.Any(p => S(p, "type") == "EFT_POS"))
                data["eftPayment"] = new Dictionary<string, object> { { "maskedPan", "****" + rnd.Next(1000, 9999).ToString(Inv) }, { "authorizationCode", rnd.Next(100000, 999999).ToString(Inv) } };
            receiptNo++;
            dayTotal += net;
            active.ReceiptNo = zNo.ToString("0000", Inv) + "_" + receiptNo.ToString("0000", Inv);
            data["receiptNo"] = active.ReceiptNo;
            Close("COMPLETED");
            return Ok(data);
        }

        void Close(string status)
        {
            active.Status = status;
            last.Insert(0, active);
            if (last.Count > 20) last.RemoveAt(20);
            active = null;
        }

        static object Ok(Dictionary<string, object> data) { return new Dictionary<string, object> { { "status", "OK" }, { "data", data } }; }

        static object Err(out int code, int c, string err, string text)
        {
            code = c;
            return new Dictionary<string, object> { { "status", "ERROR" }, { "error", new Dictionary<string, object> { { "code", err }, { "title", text }, { "description", text } } } };
        }

        static string Amt(decimal d) { return d.ToString("0.00", Inv); }
        static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, Inv) : ""; }
        static decimal D(Dictionary<string, object> d, string k) { decimal x; return decimal.TryParse(S(d, k), NumberStyles.Number, Inv, out x) ? x : 0; }
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
        static List<Dictionary<string, object>> Objs(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is IEnumerable && !(v is string) ? ((IEnumerable)v).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }
    }
}
