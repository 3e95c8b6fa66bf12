/*
 * Stand-in for the update centre the updater (Belrevex.Tools/Guncelle) reads. It serves, over HTTPS on 127.0.0.1:
 *   GET /guncelleme/stable.json         the release manifest, built from the package file it is
 *                                       given, with that file's real size and SHA-256
 *   GET /guncelleme/BelvaTor_Kurulum.exe the package file itself
 * Anything else gets 404. With --wrong-hash the manifest states a hash that does not match the
 * package, so a try can watch the updater refuse the download. The certificate is self-signed for
 * the host name and 127.0.0.1; it is made on first start (BouncyCastle) and kept beside the exe as
 * updateserver.pfx, with the public part as updateserver.crt for the machine to trust.
 *
 *   mono UpdateServer.exe --package FILE --version 26.14 [--host lisans.pos-guncelleme.example]
 *                         [--port 443] [--wrong-hash]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public sealed class Server
    {
        public const string PackagePath = "/guncelleme/BelvaTor_Kurulum.exe";
        public readonly X509Certificate2 Certificate;
        public int Port { get; private set; }
        public string Manifest { get; private set; }
        readonly byte[] package;
        readonly TcpListener listener;

        public Server(string packageFile, string version, string host, int port, bool wrongHash, string certDir)
        {
            package = File.ReadAllBytes(packageFile);
            Certificate = LoadOrMakeCertificate(certDir, host);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            if (wrongHash) hash = new string('0', 64);
            string url = "https://" + host + (Port == 443 ? "" : ":" + Port) + PackagePath;
            Manifest = "{\"product\":\"BelvaTor\",\"channel\":\"stable\",\"version\":\"" + version + "\",\"sha256\":\"" + hash +
                "\",\"size\":" + package.Length + ",\"notes\":\"Yerel deneme paketi\",\"date\":\"" + DateTime.Now.ToString("yyyy-MM-dd") +
                "\",\"url\":\"" + url + "\"}";
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        void Accept()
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
                    s.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                    string line = ReadLine(s), header;
                    while (!string.IsNullOrEmpty(header = ReadLine(s))) { }
                    string[] parts = (line ?? "").Split(' ');
                    string path = parts.Length > 1 ? parts[1].Split('?')[0] : "";
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
                    if (parts[0] == "GET" && path == "/guncelleme/stable.json") Send(s, "200 OK", "application/json", Encoding.UTF8.GetBytes(Manifest));
                    else if (parts[0] == "GET" && path == PackagePath) Send(s, "200 OK", "application/octet-stream", package);
                    else Send(s, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("bulunamadı"));
                }
            }
            catch (Exception ex) { Console.WriteLine("bağlantı hatası: " + ex.Message); }
        }

        static string ReadLine(Stream s)
        {
            StringBuilder b = new StringBuilder();
            int ch;
            while ((ch = s.ReadByte()) >= 0 && ch != '\n') if (ch != '\r') b.Append((char)ch);
            return ch < 0 && b.Length == 0 ? null : b.ToString();
        }

        static void Send(Stream s, string status, string type, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        /// <summary>
        /// Reuses updateserver.pfx from certDir when it is there, otherwise makes a two-year
        /// self-signed RSA certificate for host and 127.0.0.1 and writes the .pfx and the PEM .crt.
        /// </summary>
        static X509Certificate2 LoadOrMakeCertificate(string certDir, string host)
        {
            string pfx = Path.Combine(certDir, "updateserver.pfx");
            if (File.Exists(pfx)) return new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
            return SelfSignedCert.Make("CN=" + host, new[] { host }, pfx);
        }

        public static int Main(string[] args)
        {
            Dictionary<string, string> o = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--wrong-hash") o["wrong-hash"] = "1";
                else if (args[i].StartsWith("--") && i + 1 < args.Length) { o[args[i].Substring(2)] = args[i + 1]; i++; }
            if (!o.ContainsKey("package") || !o.ContainsKey("version"))
            {
                Console.WriteLine("kullanım: UpdateServer.exe --package DOSYA --version SÜRÜM [--host AD] [--port 443] [--wrong-hash]");
                return 2;
            }
            string host = o.ContainsKey("host") ? o["host"] : "lisans.pos-guncelleme.example";
            int port = o.ContainsKey("port") ? int.Parse(o["port"]) : 443;
            string dir = Path.GetDirectoryName(typeof(Server).Assembly.Location);
            Server srv = new Server(o["package"], o["version"], host, port, o.ContainsKey("wrong-hash"), dir);
            Console.WriteLine("güncelleme sunucusu: https://127.0.0.1:" + srv.Port + "/guncelleme/stable.json (" + host + ")");
            Console.WriteLine("sertifika: " + Path.Combine(dir, "updateserver.crt"));
            Console.WriteLine(srv.Manifest);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
