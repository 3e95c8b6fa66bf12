/*
 * Stand-in for the outside integration servers the engine calls (they can't be reached here).
 * One HTTPS server on 127.0.0.1 answers, per Host header, only the paths and fields the engine
 * uses, and keeps everything in memory:
 *   Nilvera (api / apitest.nilvera.com)  e-archive series, GlobalCompany alias lookup, Send/Model for
 *                                        e-archive, e-invoice, e-receipt and e-despatch (numbers issued, a repeated UUID
 *                                        answers 409/1001), Details, Status, PDF, HTML, e-archive cancel, e-mail;
 *                                        incoming invoices (orders.nilvera): list, XML, HTML, read/transferred, answer
 *   Trendyol (apigw / stageapigw)        order packages by status, price-and-inventory push
 *   Trendyol Go (api / stageapi.tgoapis) meal packages by status, picked / invoiced / unsupplied,
 *                                        own courier's manual-shipped / -delivered, stores and their
 *                                        status, a store's menu, product status, price batches
 *   MNG (api / testapi.mngkargo.com.tr)  token issued and checked, createOrder, piece barcodes with a
 *                                        ZPL label, status, cancel
 *   Netgsm (api.netgsm.com.tr)           sms/send/get with user code and password
 *   WooCommerce (the shop address set to localhost)  products, products/batch, orders, notes, status
 *   Hepsiburada (listing-external / oms-external[-sit].hepsiburada.com)  listings, price and stock
 *                                        uploads and their results, orders, package invoice links
 *   n11 (api.n11.com)                    products, price-stock tasks and their details, shipment
 *                                        packages, SellerInvoiceService SOAP (invoice link)
 *   Trendyol seller-invoice-file         the uploaded invoice recorded per package
 *   WhatsApp Cloud (graph.facebook.com)  template messages (token, phone id, template checked)
 *   Netgsm İYS (api.netgsm.com.tr/iys/add)  consent records per recipient, erroritem for bad ones
 *   Getir Yemek (food-external-api-gateway.getirapi.com)  login token, restaurant, open/close, menu,
 *                                        product status, unapproved orders,
 *                                        verify/prepare/handover/deliver, cancel
 *   Open Food/Beauty/Pet/Products Facts  products looked up by barcode from the data file
 *   Yurtiçi, Aras, Sürat (SOAP)          shipments created, tracked and cancelled (Cargo.cs)
 *   Shopify, İdeaSoft, Ticimax, Paraşüt  catalogue, orders, fulfilment, invoices (Shops.cs)
 *   ÇiçekSepeti, Pazarama, PTT AVM (port 93), Amazon SP-API with LWA  (Markets.cs)
 *   licence centre (lisans.pos-vendor.example, updates.example)  always refuses (403)
 * Keys and the orders to serve come from the file given with --data (see services.example.json);
 * a wrong key is refused the way each service refuses it. GET /_admin/state shows what was
 * pushed, sent and recorded; POST /_admin/<service>/orders adds an order, POST /_admin/mng/status
 * {ref,status} moves a shipment on, POST /_admin/<yurtici|aras|surat>/status {ref,code} likewise.
 * Any other host or path answers 404.
 * The certificate is self-signed for every host above, localhost and 127.0.0.1 (Mono checks the
 * name of a host and refuses a bare IP address, so a shop address is set to localhost; İdeaSoft and
 * Ticimax want a dotted address, so theirs is magaza.localhost, and Shopify's is
 * belvator-test.myshopify.com), made on first start
 * (BouncyCastle) and kept beside the exe as services.pfx, with services.crt for the machine to trust.
 *
 *   mono Services.exe --data services.json [--port 443] [--ptt-port 93]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed class Request
    {
        public string Method, Host, Path, Body = "";
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Q(string k) { string v; return Query.TryGetValue(k, out v) ? v : ""; }
        public string H(string k) { string v; return Headers.TryGetValue(k, out v) ? v : ""; }
        public JObj Json() { return Body.Length > 0 ? Belrevex.Core.Json.ParseObj(Body) : new JObj(); }
    }

    public sealed class Reply
    {
        public int Status = 200; public string Type = "application/json; charset=utf-8"; public byte[] Body;
        public static Reply J(int status, object o) { return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(Belrevex.Core.Json.Write(o)) }; }
        public static Reply T(int status, string s) { return new Reply { Status = status, Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(s) }; }
    }

    public sealed class Server
    {
        public static readonly string[] Hosts = { "api.nilvera.com", "apitest.nilvera.com", "apigw.trendyol.com", "stageapigw.trendyol.com",
            "api.tgoapis.com", "stageapi.tgoapis.com", "api.mngkargo.com.tr", "testapi.mngkargo.com.tr", "api.netgsm.com.tr",
            "listing-external.hepsiburada.com", "listing-external-sit.hepsiburada.com", "oms-external.hepsiburada.com", "oms-external-sit.hepsiburada.com",
            "api.n11.com", "graph.facebook.com", "food-external-api-gateway.getirapi.com", "world.openfoodfacts.org", "world.openbeautyfacts.org",
            "world.openpetfoodfacts.org", "world.openproductsfacts.org", "lisans.pos-vendor.example", "updates.example", "localhost",
            "ws.yurticikargo.com", "testws.yurticikargo.com", "customerws.araskargo.com.tr", "customerservicestest.araskargo.com.tr",
            "customerservices.araskargo.com.tr", "webservices.suratkargo.com.tr", "prova.suratkargo.com.tr", "api.parasut.com",
            "belvator-test.myshopify.com", "magaza.localhost", "apis.ciceksepeti.com", "sandbox-apis.ciceksepeti.com",
            "isortagimgiris.pazarama.com", "isortagimapi.pazarama.com", "ws.pttavm.com", "api.amazon.com",
            "sellingpartnerapi-eu.amazon.com", "sandbox.sellingpartnerapi-eu.amazon.com" };
        readonly JObj data;
        readonly Services services;
        readonly X509Certificate2 cert;
        readonly List<TcpListener> listeners = new List<TcpListener>();
        public int Port { get; private set; }

        // also: more ports served the same way (PTT AVM's service address names port 93).
        public Server(JObj data, int port, string certDir, params int[] also)
        {
            this.data = data;
            services = new Services(data);
            cert = LoadOrMakeCertificate(certDir);
            foreach (int p in new[] { port }.Concat(also))
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, p);
                listener.Start();
                listeners.Add(listener);
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
            Port = ((IPEndPoint)listeners[0].LocalEndpoint).Port;
        }

        public void Stop() { foreach (TcpListener l in listeners) l.Stop(); }

        void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (SslStream s = new SslStream(c.GetStream()))
                {
                    s.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    Request r = Read(s);
                    if (r == null) return;
                    Reply rep;
                    lock (data) { try { rep = services.Handle(r); } catch (Exception ex) { rep = Reply.J(400, Services.O("message", ex.Message)); } }
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + r.Host + " " + r.Method + " " + r.Path + " -> " + rep.Status);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + rep.Status + " " + ((HttpStatusCode)rep.Status) + "\r\nContent-Type: " + rep.Type +
                        "\r\nContent-Length: " + rep.Body.Length + "\r\nConnection: close\r\n\r\n");
                    s.Write(head, 0, head.Length); s.Write(rep.Body, 0, rep.Body.Length); s.Flush();
                }
            }
            catch (Exception ex) { Console.WriteLine("bağlantı hatası: " + ex.Message); }
        }

        static Request Read(Stream s)
        {
            string line = ReadLine(s), h;
            if (string.IsNullOrEmpty(line)) return null;
            string[] parts = line.Split(' ');
            Request r = new Request { Method = parts[0] };
            while (!string.IsNullOrEmpty(h = ReadLine(s))) { int i = h.IndexOf(':'); if (i > 0) r.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim(); }
            r.Host = r.H("Host").Split(':')[0].ToLowerInvariant();
            string target = parts.Length > 1 ? parts[1] : "/";
            int q = target.IndexOf('?');
            r.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0) foreach (string kv in target.Substring(q + 1).Split('&')) { int e = kv.IndexOf('='); if (e > 0) r.Query[Uri.UnescapeDataString(kv.Substring(0, e))] = Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' ')); else if (kv.Length > 0) r.Query[Uri.UnescapeDataString(kv)] = ""; }
            int len; int.TryParse(r.H("Content-Length"), out len);
            byte[] body = new byte[len]; int got = 0, n;
            while (got < len && (n = s.Read(body, got, len - got)) > 0) got += n;
            r.Body = Encoding.UTF8.GetString(body, 0, got);
            return r;
        }

        static string ReadLine(Stream s)
        {
            StringBuilder b = new StringBuilder();
            int ch;
            while ((ch = s.ReadByte()) >= 0 && ch != '\n') if (ch != '\r') b.Append((char)ch);
            return ch < 0 && b.Length == 0 ? null : b.ToString();
        }

        static X509Certificate2 LoadOrMakeCertificate(string certDir)
        {
            string pfx = Path.Combine(certDir, "services.pfx");
            if (File.Exists(pfx))
            {
                // A certificate made before a host was added here is made again.
                X509Certificate2 old = new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
                System.Security.Cryptography.X509Certificates.X509Extension san = old.Extensions["2.5.29.17"];
                if (san != null && Hosts.All(h => san.Format(false).Contains(h))) return old;
            }
            return SelfSignedCert.Make("CN=Belrevex services stand-in", Hosts, pfx);
        }

        public static int Main(string[] args)
        {
            Dictionary<string, string> o = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
            if (!o.ContainsKey("data")) { Console.WriteLine("kullanım: Services.exe --data services.json [--port 443] [--ptt-port 93]"); return 2; }
            JObj data = Json.ParseObj(File.ReadAllText(o["data"]));
            string dir = Path.GetDirectoryName(typeof(Server).Assembly.Location);
            Server s = new Server(data, o.ContainsKey("port") ? int.Parse(o["port"]) : 443, dir, o.ContainsKey("ptt-port") ? int.Parse(o["ptt-port"]) : 93);
            Console.WriteLine("Servis taklidi https://127.0.0.1:" + s.Port + " üzerinde; sertifika " + Path.Combine(dir, "services.crt"));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
