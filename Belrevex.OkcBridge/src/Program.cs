/*
 * Starts the bridge once per user session. A named mutex decides whether this process runs the
 * bridge or only asks the running one over loopback HTTP to show its window. The first instance
 * loads configuration and journal, starts the service, and runs the window even if start fails.
 */
using System;
using System.Net;
using System.Threading;

namespace Belrevex.OkcBridge
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            bool ui = Array.Exists(args, a => a.Equals("--ui", StringComparison.OrdinalIgnoreCase));
            // The Local\ prefix scopes the mutex to the session, and using keeps it held until the
            // window exits.
            using (var mutex = new Mutex(true, "Local\\BelvaTor_OKC_Koprusu", out var firstInstance))
            {
                // Configuration is loaded before the instance check because Poke needs the port
                // and token.
                Bridge.LoadConfig();
                if (!firstInstance)
                {
                    // A failed poke is ignored; the second instance exits 0 either way.
                    if (ui) // köprü zaten çalışıyor → arayüzü aç
                        try { Poke("/api/ui"); } catch { }
                    return 0;
                }
                Bridge.LoadJournal();
                // A start failure is stored in LastError rather than rethrown, so the window can
                // show it.
                try { Bridge.Start(); }
                catch (Exception e)
                {
                    Bridge.Log("Başlatılamadı: " + e.Message);
                    Bridge.LastError = "Köprü başlatılamadı: " + e.Message;
                }
                return BridgeUi.Run(ui);
            }
        }

        private static void Poke(string path)
        {
            // Posts an empty body without a proxy, with a 3-second timeout and the token header,
            // and disposes the response unread.
            var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Bridge.Config.ListenPort + path);
            r.Method = "POST"; r.Proxy = null; r.Timeout = 3000;
            r.Headers["X-Belrevex-Bridge"] = Bridge.Config.Token;
            r.ContentLength = 0;
            using (r.GetResponse()) { }
        }
    }
}
