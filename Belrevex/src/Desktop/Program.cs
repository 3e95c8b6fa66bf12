/*
 * Routes each start of the process either to a setup command or to the desktop window. A leading
 * verb picks firewall rules, a URL reservation, directory preparation or installation, and that
 * command's integer result becomes the exit code. Without a verb, a copy running outside a
 * "native" folder starts the installed executable inside that folder and exits. Only the copy
 * inside "native" opens the single-instance host window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Belrevex.Desktop
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            // Only the first argument is matched, ignoring case. With no arguments the verb is
            // empty, no case matches, and control falls through to the launch path.
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            try
            {
                switch (verb)
                {
                    case "--firewall":
                        // Resolving the folder that holds "native" targets the installed
                        // executable whichever copy is running.
                        string root = string.Equals(Path.GetFileName(dir), "native", StringComparison.OrdinalIgnoreCase)
                            ? Path.GetFullPath(Path.Combine(dir, "..")) : dir;
                        return WinNet.FirewallRules(Path.Combine(root, "native", "BelvaTor.Desktop.exe"));
                    case "--urlacl":
                        // Exit code 2 means too few arguments: "--urlacl" with only one extra
                        // value returns 2 without calling UrlAcl.
                        return args.Length < 3 ? 2 : WinNet.UrlAcl(args[1], args[2]);
                    case "--prepare-dir":
                        return args.Length < 2 ? 2 : Installer.PrepareDirElevated(args[1]);
                    case "--install":
                        return RunInstaller(args);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // A failing setup command reports only its message on standard error, written
                    // without a byte-order mark. The inner catch keeps a broken error stream from
                    // replacing exit code 1.
                    using (var w = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)))
                        w.WriteLine(ex.Message);
                }
                catch { }
                return 1;
            }

            // Master kopyada çalıştırılırsa asla sessizce çökme.
            if (!string.Equals(Path.GetFileName(dir), "native", StringComparison.OrdinalIgnoreCase))
            {
                string inst = Path.Combine(dir, "native", "BelvaTor.Desktop.exe");
                if (File.Exists(inst))
                {
                    Process.Start(new ProcessStartInfo(inst) { UseShellExecute = true, WorkingDirectory = Path.Combine(dir, "native") });
                    return 0;
                }
                MessageBox.Show("BelvaTor program dosyası bulunamadı: " + inst
                    + "\n\nBelvaTor kurulumunu yeniden çalıştırın.", "BelvaTor");
                return 1;
            }

            return RunDesktop(exe);
        }

        // Installer'ı yalnızca kurulum isteğinde yükle.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunInstaller(string[] args)
        {
            return Installer.Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunDesktop(string exe)
        {
            bool fresh;
            // The mutex stays held for the whole message loop. Its "Local\\" name limits it to the
            // current session, so a second launch there gets fresh false, shows a notice and exits
            // with 0.
            using (new Mutex(true, "Local\\BelvaTorDesktop", out fresh))
            {
                if (!fresh)
                {
                    MessageBox.Show("BelvaTor zaten açık. Görev çubuğundaki BelvaTor penceresini seçin.");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Host(exe));
            }
            return 0;
        }
    }
}
