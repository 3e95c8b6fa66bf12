/*
 * The QR menu's small web server on the local network (port 48751, opened by Host.PollMenu).
 * Phones on the same network load the menu page from web/menu.html at "/" and the current menu
 * as JSON from "/api/menu"; Update replaces that JSON on every poll. It is a plain TCP listener
 * with a minimal HTTP/1.1 reply, so it needs no URL reservation; peers outside the local network
 * are closed at once, as the waiter gateway does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Belrevex.Desktop
{
    public sealed class LocalMenu : IDisposable
    {
        private readonly string webDir;
        private readonly TcpListener listener;
        private volatile string menuJson = "{\"ok\":false,\"error\":\"Menü hazırlanıyor.\"}";
        private volatile bool disposed;

        /// <summary>
        /// Starts listening on all interfaces at once, so a port already in use throws its
        /// SocketException to the caller.
        /// </summary>
        public LocalMenu(string webDir, int port)
        {
            this.webDir = webDir;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start(16);
            Task.Run(() => Accept());
        }

        public void Update(string json) { if (json != null) menuJson = json; }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            try { listener.Stop(); } catch { }
        }

        private async Task Accept()
        {
            while (!disposed)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { break; }
                IPEndPoint remote = client.Client.RemoteEndPoint as IPEndPoint;
                if (remote == null || !Wire.PrivateAddress(remote.Address)) { client.Close(); continue; }
                TcpClient connected = client;
                _ = Task.Run(delegate { using (connected) Serve(connected); });
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                client.ReceiveTimeout = 10000; client.SendTimeout = 30000;
                NetworkStream stream = client.GetStream();
                string head = ReadHead(stream);
                if (head == null) return;
                string[] first = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                if (first.Length < 3) { Send(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Geçersiz istek.")); return; }
                string method = first[0], path = first[1];
                int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
                if (method != "GET") { Send(stream, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Yalnız GET desteklenir.")); return; }
                if (path == "/" || path == "/menu.html")
                {
                    string file = Path.Combine(webDir, "menu.html");
                    if (!File.Exists(file)) { Send(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Menü sayfası bulunamadı.")); return; }
                    Send(stream, 200, "text/html; charset=utf-8", File.ReadAllBytes(file));
                }
                else if (path == "/api/menu") Send(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(menuJson));
                else Send(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bulunamadı."));
            }
            catch { }
        }

        /// <summary>
        /// Reads up to the blank line that ends the request head; a head over 16 KiB or a closed
        /// connection gives null.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n') return Encoding.ASCII.GetString(bytes.ToArray());
                if (n > 16384) return null;
            }
            return null;
        }

        private static void Send(Stream stream, int status, string type, byte[] body)
        {
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Method Not Allowed";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
