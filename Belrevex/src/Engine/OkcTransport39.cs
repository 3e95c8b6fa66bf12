/*
 * Opens a byte stream to a fiscal register, either on a serial or Bluetooth COM port or on a TCP
 * socket, as the configuration says. Both kinds are wrapped in a Stream, so callers read and write
 * without knowing which link is underneath. Both paths apply a single timeout to reads and writes
 * alike. Test opens a connection and closes it at once to prove the settings reach the device.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    // ÖKC KATMANI: hem TCP hem SERİ PORT üzerinden konuşur. Yazarkasalar merkez
    // yazılımına klasik RS232, USB üzeri sanal seri port ya da bluetooth serial ile
    // bağlanabilir; bluetooth da seri port gibi açılır.
    public static class OkcTransport39
    {
        public static string[] TestPorts;

        public static bool IsSerial(OkcConfig39 c)
        {
            return c.Connection == "serial" || c.Connection == "bluetooth";
        }

        /// <summary>
        /// Names are sorted as plain strings, so COM10 comes before COM2. Any failure while listing
        /// yields an empty array instead of an exception.
        /// </summary>
        public static string[] Ports()
        {
            try { return System.IO.Ports.SerialPort.GetPortNames().OrderBy(x => x).ToArray(); }
            catch { return new string[0]; }
        }

        // Tek bir timeoutMs kullanılır — okuma ve yazma işletimi aynı.
        public static Stream Open(OkcConfig39 c, int timeoutMs)
        {
            if (IsSerial(c))
            {
                // The whole value must be COM followed by one to three digits. "COM3" passes,
                // while "com3", "COM3 " or a null port fail with a message for the cashier.
                if (!Regex.IsMatch(c.ComPort ?? "", @"\ACOM\d{1,3}\z")) throw new UserError("Yazarkasa için COM portu seçin.");
                // A baud of zero or below falls back to 9600.
                var p = new System.IO.Ports.SerialPort(c.ComPort, c.Baud > 0 ? c.Baud : 9600);
                p.ReadTimeout = timeoutMs;
                p.WriteTimeout = timeoutMs;
                p.Open();
                return new SerialStream39(p);
            }
            // The timeouts are set after the connection is made, so they limit each send and
            // receive but not the connect itself.
            var tc = App.ConnectDeviceTcp(c.Host, c.Port);
            tc.ReceiveTimeout = timeoutMs;
            tc.SendTimeout = timeoutMs;
            return new TcpStream39(tc);
        }

        public static string Test(OkcConfig39 c)
        {
            // The stream is disposed straight away. Any open or connect error propagates to the
            // caller, so reaching the return means the link worked.
            using (Open(c, 3000)) {}
            return IsSerial(c) ? (c.ComPort + " portu açıldı.") : (c.Host + ":" + c.Port + " adresine ulaşıldı.");
        }

        private sealed class TcpStream39 : Stream
        {
            private readonly System.Net.Sockets.TcpClient t;
            private readonly NetworkStream s;
            public TcpStream39(System.Net.Sockets.TcpClient t) { this.t = t; s = t.GetStream(); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { s.Flush(); }
            public override int Read(byte[] b, int o, int n) { return s.Read(b, o, n); }
            public override void Write(byte[] b, int o, int n) { s.Write(b, o, n); }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            protected override void Dispose(bool d)
            {
                // Each close is wrapped on its own, so a failure while disposing the network
                // stream still lets the client close.
                if (d) { try { s.Dispose(); } catch {} try { t.Close(); } catch {} }
                base.Dispose(d);
            }
        }

        private sealed class SerialStream39 : Stream
        {
            private readonly System.IO.Ports.SerialPort p;
            public SerialStream39(System.IO.Ports.SerialPort p) { this.p = p; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { p.BaseStream.Flush(); }
            public override int Read(byte[] b, int o, int n) { return p.Read(b, o, n); }
            public override void Write(byte[] b, int o, int n) { p.Write(b, o, n); }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            protected override void Dispose(bool d)
            {
                // Closing the port releases the COM device, so a later Open on the same name can
                // succeed.
                if (d) { try { p.Close(); } catch {} }
                base.Dispose(d);
            }
        }
    }
}
