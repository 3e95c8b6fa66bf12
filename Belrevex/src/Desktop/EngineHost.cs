/*
 * Hosts the engine on its own background thread and exposes its progress through volatile fields
 * that other threads poll. Start launches Run, which takes a per-session named mutex so only one
 * engine runs. Run then resolves the folders through DataInit.ForStartup, opens the engine, binds
 * an HttpListener on the first usable loopback port and serves until the engine stops. Url is set
 * just before serving, Failure only when startup fails before that, and Exited and ExitedEvent
 * signal the end after the final Save and cleanup. Stop clears Running and waits a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Principal;
using System.Threading;
using Belrevex.Engine;

namespace Belrevex.Desktop
{
    // Runs the POS engine on a background thread and serves it on a local HTTP port.
    public sealed class EngineHost
    {
        /// <summary>
        /// app and root go to DataInit and the engine, exe is started elevated when a port is
        /// denied, and secret becomes Engine.App.HostSecret.
        /// </summary>
        readonly string app, root, secret, exe;
        readonly Action<string> note;
        Thread thread;
        Engine.App engine;
        public volatile string Url;          // where the WebView must navigate
        public volatile string Failure;      // startup error
        public volatile bool Exited;         // the engine thread has finished
        /// <summary>
        /// Raised on the engine thread, not the UI thread, after Exited is set; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event Action ExitedEvent;

        public EngineHost(string app, string root, string secret, string exe, Action<string> note)
        {
            this.app = app; this.root = root; this.secret = secret; this.exe = exe; this.note = note;
        }

        public void Start()
        {
            // A background thread does not keep the process alive; STA is requested, and on
            // platforms that refuse it the thread starts in its default apartment.
            thread = new Thread(Run) { IsBackground = true, Name = "BelvaTor motor" };
            try { thread.SetApartmentState(ApartmentState.STA); } catch (PlatformNotSupportedException) { }
            thread.Start();
        }

        // Ask the engine to stop and wait for it (the final Save must complete).
        public void Stop(int waitMs)
        {
            // Reading engine into a local avoids a second read of the field. If the engine is not
            // yet created, only the join runs.
            Engine.App e = engine;
            if (e != null) e.Running = false;
            // The join gives up after waitMs even if the final Save is still running.
            if (thread != null && thread.IsAlive) thread.Join(waitMs);
        }

        private void Run()
        {
            System.Threading.Mutex mtx = null;
            HttpListener listener = null;
            bool gotIt = false;
            try
            {
                // Culture is set per thread, so formatting on the engine thread uses tr-TR
                // whatever the system setting.
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
                // gotIt is false when another process in this logon session already owns the
                // mutex; throwing then ends Run before any data folder is touched.
                mtx = new System.Threading.Mutex(true, @"Local\BelvaTorDataEngine", out gotIt);
                if (!gotIt) throw new Exception("BelvaTor kayıt motoru zaten açık. Önce açık uygulamayı kapatın.");
                DataPaths paths = DataInit.ForStartup(app, root);
                // A static value, so it is set before the engine is constructed.
                Engine.App.HostSecret = secret;
                engine = new Engine.App(app, paths.DataDirectory, paths.DataFile, paths.BackupDirectory, root);
                engine.Log = s => note("motor: " + s);
                engine.Open();
                engine.RegisterHandlers();
                int port; listener = OpenListener(out port);
                engine.Port = port;
                // Url is published only after the listener has started, so a watcher never
                // navigates to an unbound port; Serve then blocks until the engine stops.
                Url = "http://127.0.0.1:" + port + "/";
                engine.Serve(listener, 0);
            }
            catch (Exception ex)
            {
                note("motor: " + ex);
                // An error after Url is set is logged but not reported as Failure, because the
                // page was already reachable.
                if (Url == null) Failure = ex.Message;
            }
            finally
            {
                if (engine != null)
                {
                    // Save runs whenever an engine was created, even after a failure, and before
                    // the listener closes.
                    try { engine.Save(); } catch (Exception ex) { note("kayıt: " + ex.Message); }
                }
                if (listener != null) { try { if (listener.IsListening) listener.Stop(); listener.Close(); } catch { } }
                if (engine != null) { try { engine.Dispose(); } catch { } }
                if (mtx != null)
                {
                    // Release only when this thread owns the mutex; releasing an unowned mutex
                    // throws.
                    try { if (gotIt) mtx.ReleaseMutex(); } catch { }
                    mtx.Dispose();
                }
                Exited = true;
                Action ev = ExitedEvent;
                if (ev != null) { try { ev(); } catch { } }
            }
        }

        // Listen on 127.0.0.1 only. Prefer binding directly; if Windows denies the loopback
        // URL reservation, ask for a one-time elevated grant through the program itself and retry once.
        private HttpListener OpenListener(out int port)
        {
            // Tries ports 48721 through 48740 in order and returns the first listener that starts.
            // If any port failed with code 5 in the first pass, the program is run elevated with
            // --urlacl, the user's SID and those ports, and the whole range is tried once more.
            var denied = new List<int>();
            var attempts = new List<string>();
            int firstError = 0; string firstMessage = "";
            for (int pass = 0; pass < 2; pass++)
            {
                denied.Clear();
                for (int p = 48721; p <= 48740; p++)
                {
                    var l = new HttpListener();
                    try
                    {
                        l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                        l.Start();
                        port = p;
                        return l;
                    }
                    catch (HttpListenerException ex)
                    {
                        // Each failure overwrites these values, so the messages below report the
                        // error from the last port tried.
                        firstError = ex.ErrorCode; firstMessage = ex.Message;
                        attempts.Add("HTTP port=" + p + "; kod=" + ex.ErrorCode + "; " + ex.Message);
                        if (ex.ErrorCode == 5) denied.Add(p);
                        try { l.Close(); } catch { }
                    }
                }
                // The attempts are logged once per pass, then cleared.
                foreach (string attempt in attempts) note(attempt);
                attempts.Clear();
                // Elevation runs only when some port was denied, and only after the first pass.
                if (denied.Count == 0 || pass == 1) break;
                note("BelvaTor yerel bağlantı izni hazırlanıyor (Windows yönetici onayı).");
                string sid;
                // The current user's SID names who receives the grant.
                using (WindowsIdentity me = WindowsIdentity.GetCurrent()) sid = me.User.Value;
                // Grant the denied loopback ports to the current user.
                int exit = WinNet.RunElevated(exe, "--urlacl " + sid + " " + string.Join(",", denied), 60000);
                // Two exit codes get their own messages; any nonzero code stops startup before a
                // retry.
                if (exit == -1223) throw new Exception("Windows izin isteği iptal edildi. BelvaTor açılmadı. Tekrar açıp izin isteğini onaylayabilirsiniz.");
                if (exit != 0) throw new Exception("Yerel bağlantı izni oluşturulamadı. İzin işlemi çıkış kodu: " + exit);
            }
            // Reached after the last pass, or after the first pass when no port was denied; the
            // last error code chooses the message.
            string detail = "Windows hata kodu: " + firstError + ". " + firstMessage;
            if (firstError == 5) throw new Exception("Windows, BelvaTor yerel bağlantısına izin vermedi. " + detail);
            if (firstError == 32 || firstError == 183 || firstError == 10048) throw new Exception("48721-48740 aralığında kullanılabilir yerel bağlantı bulunamadı. " + detail);
            throw new Exception("BelvaTor yerel bağlantısı başlatılamadı. " + detail);
        }
    }
}
