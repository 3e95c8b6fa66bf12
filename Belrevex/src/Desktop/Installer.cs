/*
 * Installs or updates the point-of-sale app in one fixed root folder for the current Windows user,
 * driven by Run. Run first checks that every required package file exists and claims the folder
 * through InitializeInstallDirectory. That step may start this same executable elevated so that it
 * reaches PrepareDirElevated. Run then closes running copies found by RunningBelrevex, moves
 * legacy data in through ImportLegacyData and takes a backup. Next it saves the old program files
 * to a temp folder, copies and hash-checks the new ones, restores the saved set if any step
 * throws, and deletes obsolete files. Last, Shortcuts rebuilds the links, the old per-user install
 * is turned into a redirector, and the app starts unless --no-launch was passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Reflection;
using Belrevex.Core;

namespace Belrevex.Desktop {
    /// <summary>
    /// All members are static and share the Out writer. Run must be called before Say can print.
    /// Until then Say swallows the failed write, and PrepareDirElevated never calls it.
    /// </summary>
    public static class Installer {

    /// <summary>
    /// Builds a .lnk through the Windows Script Host shell object passed in. A null args or icon
    /// leaves that property unset. Target, working folder and description are always set before
    /// Save writes the file.
    /// </summary>
    private static void Shortcut(dynamic wsh, string path, string target,
        string args, string workDir, string description, string icon) {
        dynamic sc = wsh.CreateShortcut(path);
        sc.TargetPath = target;
        if (args != null) sc.Arguments = args;
        sc.WorkingDirectory = workDir;
        sc.Description = description;
        if (icon != null) sc.IconLocation = icon;
        sc.Save();
    }

    // Simge içeriğine göre değişen dosya adı, Windows simge önbelleğinin eski simgeyi göstermesini önler.
    private static string IconFileName(string ico) {
        // The name uses the first 4 bytes of the SHA-1 as 8 uppercase hex digits after a fixed
        // prefix, so bytes 1A 2B 3C 4D give "... 1A2B3C4D.ico". Any read or hash error falls back
        // to one fixed name.
        try {
            using (var sha = System.Security.Cryptography.SHA1.Create()) {
                byte[] hash = sha.ComputeHash(System.IO.File.ReadAllBytes(ico));
                return "BelvaTor " + BitConverter.ToString(hash, 0, 4).Replace("-", "") + ".ico";
            }
        } catch { return "BelvaTor Logo.ico"; }
    }

    /// <summary>
    /// Leftovers of earlier releases, relative to the install root. They are deleted only after a
    /// verified copy. Entries without a subfolder are also saved in the rollback set, so a failed
    /// update brings them back.
    /// </summary>
    private static readonly string[] Obsolete = new string[] {
        "BelvaTor.ps1", "BelvaTor_Eski.ps1",
        "Waiter.ps1", "Patron.ps1", "Terminal.ps1", "QrMenu.ps1", "Mobile.ps1", "Waiter-Network.ps1",
        "BelvaTor_Baslat.ps1", "BelvaTor_Baslat.vbs", "ExcelImport.ps1", "Sistem_Kontrol.ps1",
        "Http_Baslat.ps1", "Http_Izin.ps1", "Kurulum_Konumu.ps1", "Veri_Konumu.ps1", "KALDIR.ps1",
        "Microsoft_PowerShell_5_1.url", "SORUN_GIDERME.cmd",
        "native\\BelvaTor.Engine.dll" };
    /// <summary>
    /// Top-level files and folders saved before an update and copied back if the update fails.
    /// Folders are saved and restored whole.
    /// </summary>
    private static readonly string[] RollbackItems = new string[] {
        "BelvaTor Guncelle.exe",
        "native", "web",
        "BelvaTor.exe", "BelvaTor.exe.config",
        "BelvaTor.ico",
        "ONCE_OKUYUN.txt",
        "BelvaTor Yedekleme.exe", "BelvaTor Destek.exe" };
    /// <summary>
    /// Optional content folders, copied only when the package contains them.
    /// </summary>
    private static readonly string[] ExtraDirs = new string[] {
        "Araçlar", "Belgeler", "Excel Örnekleri", "Fiş Şablonları", "Görseller",
        "Sesler", "Ürün Resimleri"
    };
    /// <summary>
    /// Optional tools, copied only when present. Shortcuts gives each one a Start menu link only if
    /// it was installed.
    /// </summary>
    private static readonly string[] ExtraExes = new string[] {
        "BelvaTor Yedekleme.exe", "BelvaTor Destek.exe"
    };
    /// <summary>
    /// These files must exist in the package before anything changes. After copying, each installed
    /// copy is SHA-256 compared with its source, and the first missing or differing file throws,
    /// which triggers the rollback.
    /// </summary>
    private static readonly string[] Dependencies = new string[] {
        "BelvaTor Guncelle.exe", "BelvaTor.exe", "native\\BelvaTor.Desktop.exe",
        "native\\BelvaTor.Licensing.dll", "native\\BelvaTor.Scale.dll",
        "native\\Microsoft.Web.WebView2.Core.dll", "native\\Microsoft.Web.WebView2.WinForms.dll",
        "native\\WebView2Loader.dll", "web\\index.html", "web\\app.js",
        "web\\terminal-manager39.js", "web\\menu.html"
    };
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Run, PrepareDirElevated and the error log all use this one folder.
    /// </summary>
    private const string Root = @"C:\BelvaTor";
    /// <summary>
    /// Assigned only in Run; every message goes through Say.
    /// </summary>
    private static System.IO.TextWriter Out;

    /// <summary>
    /// Flushes after each line so progress shows immediately. Any write error is swallowed, so
    /// logging can never abort the install.
    /// </summary>
    private static void Say(string s) { try { Out.WriteLine(s); Out.Flush(); } catch { } }

    /// <summary>
    /// Returns 0 on success. Any exception ends in the catch below, which prints the message,
    /// appends the full exception to a log in the root and returns 1.
    /// </summary>
    public static int Run(string[] args) {
        // UTF-8 without a byte order mark, so the Turkish messages reach stdout without leading
        // marker bytes.
        Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        bool noLaunch  = Array.Exists(args, a => a.Equals("--no-launch", StringComparison.OrdinalIgnoreCase));
        // The package root is the parent of the running executable's folder. Every relative name
        // in Dependencies and the extras lists is resolved against it.
        string src = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ".."));
        // The older per-user location. Its app subfolder counts as a managed install when looking
        // for running copies and when redirecting.
        string legacyLocal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\BelvaTor V9";
        string app = Root;
        string startMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs\\BelvaTor";
        string legacyStartMenu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs\\BelvaTor V9";
        string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
        try {
            // Checks every dependency plus the redirector, config and icon before anything on disk
            // is touched. A missing file therefore aborts with no change to the install folder.
            foreach (string file in Dependencies.Concat(new string[] { "TekExe\\LegacyRedirect.exe", "TekExe\\app.config", "web\\belvator.ico" })) {
                if (!File.Exists(System.IO.Path.Combine(src, file)))
                    throw new Exception("Kurulum dosyası eksik: " + file + ". Kurulum dosyasını yeniden indirin.");
            }

            // Clears Hidden and ReadOnly on the direct children of the root, Data and Yedekler, so
            // later overwrites and deletes are not refused on read-only entries.
            ClearHidden(app);
            ClearHidden(System.IO.Path.Combine(app, "Data"));
            ClearHidden(System.IO.Path.Combine(app, "Yedekler"));

            // Normal kullanıcıyla güvenli ön kontroller: mevcut kuruluma ait mi,
            // klasör hazır mı, program/proses kullanılıyor mu, eski kayıt var mı?
            string[] managedApps = new string[] { app, legacyLocal + "\\app" };
            // Must run before the process checks. It throws if the folder belongs to another SID
            // or holds unrelated content, and it may ask for elevation to make the folder
            // writable.
            InitializeInstallDirectory(app, Assembly.GetEntryAssembly().Location);
            // Each kill failure is only reported, because the re-check below decides whether the
            // install can go on.
            List<int> running = RunningBelrevex(managedApps);
            if (running.Count > 0) {
                Say("Açık BelvaTor / Alpemix kapatılıyor: " + string.Join(", ", running));
                foreach (int pid in running) {
                    try { Process.GetProcessById(pid).Kill(); }
                    catch (Exception ex) { Say("Kapatılamadı: " + pid + " · " + ex.Message); }
                }
                // Re-checks up to 10 times, 500 ms apart, so the wait after the kills lasts at
                // most about 5 seconds. If anything is still running afterwards, the next check
                // throws.
                for (int i = 0; i < 10; i++) {
                    Thread.Sleep(500);
                    running = RunningBelrevex(managedApps);
                    if (running.Count == 0) break;
                }
            }
            if (running.Count > 0) throw new Exception("BelvaTor veya Alpemix kapatılamadı. Bilgisayarı yeniden başlatıp Kurulumu tekrar çalıştırın.");
            // Runs only after the old copies are closed, so the legacy files are not changing
            // while they are inventoried and copied. It throws rather than merge two different
            // data sets.
            ImportLegacyData(app, legacyLocal);
            // Storage is set up and a backup taken before any program file is replaced. A null
            // backup path only means nothing is reported.
            DataPaths storage = DataInit.Initialize(app, app);
            string preUpdateBackup = DataInit.NewLocalBackup(storage);
            if (preUpdateBackup != null) Say("Güncelleme öncesi doğrulanan yedek: " + preUpdateBackup);

            // Yenilemeden önce önceki sürümü file-by-file geçici bir alanda sakla; kopya/doğrulama
            // başarısız olursa bilinen çalışma kümesi geri yüklenir.
            string rollback = null;
            // A rollback set is made only when an earlier install is detected by either marker
            // file. On a fresh install rollback stays null, and a failed copy simply rethrows.
            if (System.IO.File.Exists(app + "\\native\\BelvaTor.Desktop.exe") || System.IO.File.Exists(app + "\\BelvaTor.ps1"))
            {
                // The temp folder name carries the local time to the second, so separate runs get
                // separate folders.
                rollback = System.IO.Path.GetTempPath()
                    + "BelvaTor_onceki_surum_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                System.IO.Directory.CreateDirectory(rollback);
                // Only obsolete names without a backslash are added here. The nested obsolete DLL
                // lives inside native, which is already saved whole.
                foreach (string item in RollbackItems.Concat(
                    Obsolete.Where(o => !o.Contains("\\"))))
                {
                    string p = System.IO.Path.Combine(app, item);
                    if (System.IO.Directory.Exists(p)) CopyDir(p, System.IO.Path.Combine(rollback, item));
                    else if (System.IO.File.Exists(p))
                        System.IO.File.Copy(p, System.IO.Path.Combine(rollback, item), true);
                }
            }
            // Any exception from here through the hash loop reaches the catch below, which
            // restores the saved set and rethrows.
            try
            {
                System.IO.Directory.CreateDirectory(app + "\\web");
                System.IO.Directory.CreateDirectory(startMenu);
                // The updater is overwritten first, then the two main folders are merged over the
                // existing ones.
                System.IO.File.Copy(src + "\\BelvaTor Guncelle.exe", System.IO.Path.Combine(app, "BelvaTor Guncelle.exe"), true);
                CopyDir(src + "\\native", app + "\\native");
                CopyDir(src + "\\web",    app + "\\web");
                // The same local array is reused for the three optional groups: tools, content
                // folders and the readme. Each item is copied only if it exists in the package.
                string[] extras = ExtraExes;
                for (int i = 0; i < extras.Length; i++) { string e = extras[i];
                    if (System.IO.File.Exists(System.IO.Path.Combine(src, e)))
                        System.IO.File.Copy(src + "\\" + e, System.IO.Path.Combine(app, e), true);
                }
                extras = ExtraDirs;
                for (int i = 0; i < extras.Length; i++) { string ed = extras[i];
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(src, ed)))
                        CopyDir(System.IO.Path.Combine(src, ed), System.IO.Path.Combine(app, ed));
                }
                extras = new string[] { "ONCE_OKUYUN.txt" };
                for (int i = 0; i < extras.Length; i++) { string e = extras[i];
                    if (System.IO.File.Exists(System.IO.Path.Combine(src, e)))
                        System.IO.File.Copy(System.IO.Path.Combine(src, e), System.IO.Path.Combine(app, e), true);
                }
                // Düz görünüm için varsayılan ICO; değişmediğinde eski simgeyi kullanmamak için dosya adı özelleştirilir.
                System.IO.File.Copy(src + "\\web\\belvator.ico", System.IO.Path.Combine(app, "BelvaTor.ico"), true);
                // Errors in the icon renaming are ignored. The plain icon copied just before
                // stays, and Shortcuts falls back to it when the hashed file is missing.
                try {
                    string desiredIcon = IconFileName(src + "\\web\\belvator.ico");
                    // The pattern needs a space after the prefix, so the plain icon copied above
                    // is never matched. Only hashed copies whose name differs from the new hash
                    // are removed.
                    foreach (string old in System.IO.Directory.GetFiles(app, "BelvaTor *.ico"))
                        if (!string.Equals(System.IO.Path.GetFileName(old), desiredIcon, StringComparison.OrdinalIgnoreCase))
                            TryDelete(old);
                    System.IO.File.Copy(src + "\\web\\belvator.ico", System.IO.Path.Combine(app, desiredIcon), true);
                } catch { }
                System.IO.File.Copy(src + "\\BelvaTor.exe", System.IO.Path.Combine(app, "BelvaTor.exe"), true);
                // Renamed to the executable's name plus .config, the .NET Framework file name from
                // which BelvaTor.exe reads its application configuration.
                System.IO.File.Copy(src + "\\TekExe\\app.config", System.IO.Path.Combine(app, "BelvaTor.exe.config"), true);
                // Verification happens after all copies, so a partly copied file or a file locked
                // mid-copy shows up as a hash mismatch.
                foreach (string f in Dependencies) {
                    string copied = System.IO.Path.Combine(app, f);
                    if (!System.IO.File.Exists(copied)) throw new Exception("Kurulum dosyası kopyalanamadı: " + f);
                    if (DataInit.Sha256File(copied) != DataInit.Sha256File(System.IO.Path.Combine(src, f)))
                        throw new Exception("Kurulum dosyası doğrulanamadı: " + f);
                }
            }
            catch
            {
                // Each saved entry is copied back over the install folder. A failed entry is only
                // reported, so the restore goes as far as it can before the original exception is
                // rethrown.
                if (rollback != null)
                {
                    Say("Kurulum tamamlanamadı; önceki sürüm geri yükleniyor...");
                    foreach (string item in System.IO.Directory.GetFileSystemEntries(rollback))
                        try {
                            string rp = System.IO.Path.Combine(app, System.IO.Path.GetFileName(item));
                            if (System.IO.Directory.Exists(item)) CopyDir(item, rp);
                            else System.IO.File.Copy(item, rp, true);
                        } catch { Say("Geri yüklenemedi: " + System.IO.Path.GetFileName(item)); }
                }
                throw;
            }
            // Runs only after a verified copy. A file that cannot be deleted is reported but does
            // not fail the install.
            foreach (string o in Obsolete)
            {
                string op = System.IO.Path.Combine(app, o);
                try { if (System.IO.File.Exists(op)) System.IO.File.Delete(op); }
                catch { Say("Eski dosya silinemedi: " + o); }
            }
            // The saved set is removed only on success. On failure the rethrow skips this, and the
            // copy stays in the temp folder.
            if (rollback != null)
                try { System.IO.Directory.Delete(rollback, true); } catch { }

            // Kısayollar önceki sürüm geri yüklenmeden önce oluşturulmamalıdır.
            // Aynı Data dizini yeni sürüm ve sürekli destek kısayolu tarafından kullanılır.
            storage = DataInit.Initialize(app, app);

            // Receives the storage that was set up again after the copy, so the Data link points
            // at the current DataDirectory.
            Shortcuts(app, storage, startMenu, legacyStartMenu, desktop);

            // Simgeyi Windows kısayol önbelleğinde canlı yenile.
            try {
                // Started without waiting. RefreshIcons inside Shortcuts already ran the same tool
                // and waited for it.
                string ie4uinit = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\ie4uinit.exe";
                if (System.IO.File.Exists(ie4uinit)) Process.Start(new ProcessStartInfo(ie4uinit, "-show") { UseShellExecute = false, CreateNoWindow = true });
            } catch { }

            // Eski kurulumdaki program dosyaları yedeklenir; eski program dosyası
            // C:\BelvaTor'u başlatan yönlendiriciyle değiştirilir.
            string installerApp = System.IO.Path.Combine(legacyLocal, "app");
            // Old binaries are saved once into a subfolder, and an existing backup is never
            // overwritten. A rerun therefore keeps the copy taken before the first migration.
            if (System.IO.Directory.Exists(installerApp)) {
                string group = System.IO.Path.Combine(installerApp, "C_Gecis_Oncesi_Program");
                System.IO.Directory.CreateDirectory(group);
                foreach (string old in new string[] { "native\\BelvaTor.Desktop.exe", "BelvaTor.ps1" }) {
                    string oldBinary = System.IO.Path.Combine(installerApp, old);
                    string backup = System.IO.Path.Combine(group, System.IO.Path.GetFileName(oldBinary));
                    if (System.IO.File.Exists(oldBinary) && !System.IO.File.Exists(backup))
                        System.IO.File.Copy(oldBinary, backup);
                }
                // The old desktop executable is overwritten with the redirector and hash-checked.
                // A mismatch throws and Run returns 1, even though the new install is already
                // complete.
                string legacyExe = System.IO.Path.Combine(installerApp, "native\\BelvaTor.Desktop.exe");
                if (System.IO.File.Exists(legacyExe)) {
                    string redirect = System.IO.Path.Combine(src, "TekExe\\LegacyRedirect.exe");
                    System.IO.File.Copy(redirect, legacyExe, true);
                    if (DataInit.Sha256File(legacyExe) != DataInit.Sha256File(redirect)) throw new Exception("Eski kısayol yönlendirmesi doğrulanamadı.");
                }
                Say("Eski program kısayolları C:\\BelvaTor konumuna yönlendirildi.");
            }

            Say("BelvaTor 26.13 kurulumu tamamlandı: C:\\BelvaTor");
            // Started through the shell with /start and the install folder as working directory.
            // With --no-launch the install ends here without starting anything.
            if (!noLaunch) Process.Start(new ProcessStartInfo(app + "\\BelvaTor.exe", "/start") { UseShellExecute = true, WorkingDirectory = app });
            return 0;
        }
        catch (Exception x) {
            Say("Kurulum tamamlanamadı: " + x.Message);
            try {
                // Creates the root so the log can be written even when the failure came before the
                // folder existed. Appending keeps earlier failures, and the whole exception text,
                // stack trace included, is recorded.
                System.IO.Directory.CreateDirectory(Root);
                string log = System.IO.Path.Combine(Root, "belvator_install.log");
                System.IO.File.AppendAllText(log, "[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + x + Environment.NewLine, Encoding.UTF8);
                Say("Hata kaydı: " + log);
            } catch { Say("Hata kaydı yazılamadı. Ekrandaki mesajı kaydedin."); }
            return 1;
        }
    }

    /// <summary>
    /// Recursive merge: every file is overwritten and nothing already in dst is deleted. Copying
    /// into an existing folder therefore leaves any extra files in place.
    /// </summary>
    private static void CopyDir(string src, string dst) {
        System.IO.Directory.CreateDirectory(dst);
        foreach (string f in System.IO.Directory.GetFiles(src))
            System.IO.File.Copy(f, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(f)), true);
        foreach (string d in System.IO.Directory.GetDirectories(src))
            CopyDir(d, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(d)));
    }

    // Kurulumun kendisi hariç, yönetilen kurulumlara ait çalışan süreçleri bulur.
    private static List<int> RunningBelrevex(string[] ownedApps) {
        // The installer's own id is skipped, because its path may lie inside a managed folder.
        int selfId = Process.GetCurrentProcess().Id;
        List<int> hits = new List<int>();
        // Matches the full executable path, case-insensitively, against five fixed paths under
        // each managed folder, including the support tool. A null path, which happens when it
        // cannot be read, never matches.
        Func<string, bool> ours = delegate(string path) {
            return path != null && ownedApps.Any(delegate(string a) {
                return String.Equals(path, System.IO.Path.Combine(a, "native\\BelvaTor.Desktop.exe"), StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, System.IO.Path.Combine(a, "support\\Alpemix.exe"), StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, System.IO.Path.Combine(a, "BelvaTor.exe"), StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, System.IO.Path.Combine(a, "BelvaTor Guncelle.exe"), StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, System.IO.Path.Combine(a, "native\\BelvaTor.OkcBridge.exe"), StringComparison.OrdinalIgnoreCase);
            });
        };
        try {
            // One WMI query over all processes. Any exception, including from enumeration, drops
            // to the Process API fallback below.
            using (var s = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
            foreach (System.Management.ManagementObject o in s.Get()) {
                int id = Convert.ToInt32(o["ProcessId"]);
                if (id == selfId) continue;
                string name = (o["Name"] as string ?? "").ToLowerInvariant();
                string path = o["ExecutablePath"] as string;
                string cmd = o["CommandLine"] as string ?? "";
                        // PowerShell hosts have their own path, so old script launches are found
                        // by searching the command line for either script path under a managed
                        // folder.
                        bool script = (name == "powershell.exe" || name == "pwsh.exe") &&
                            ownedApps.Any(delegate(string a) {
                                return cmd.IndexOf(System.IO.Path.Combine(a, "BelvaTor.ps1"), StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    cmd.IndexOf(System.IO.Path.Combine(a, "BelvaTor_Baslat.ps1"), StringComparison.OrdinalIgnoreCase) >= 0;
                            });
                if (ours(path) || script) hits.Add(id);
            }
            return hits;
        } catch {
            // WMIC, güvenlik politikası veya geçici WMI hatası durumunda da
            // Process API kapanma güvenliğini sürdürür.
            foreach (Process p in Process.GetProcesses()) {
                // Reading MainModule throws for processes the user cannot open. Those are skipped,
                // and each Process is disposed. The fallback matches executables only, not
                // scripts.
                try { if (p.Id != selfId && ours(p.MainModule.FileName)) hits.Add(p.Id); }
                catch {}
                finally { p.Dispose(); }
            }
            return hits;
        }
    }

    // Hiçbir dizeyi komuta enjekte etmeden geçerli Windows kullanıcı SID'sini alır.
    private static string CurrentSid() {
        // The account SID of the current token, passed as a separate argument when elevation is
        // needed and written to the owner marker.
        using (var identity = WindowsIdentity.GetCurrent()) return identity.User.Value;
    }

    // Veri kaybı: mevcut olmayan, telemetri/günlük sayılmayan kullanıcı dosyası varken
    // bu kuruluma ait olmayan dolu dizin taranıp izin yükseltmesine gönderilmez.
    private static bool HasForeignEntries(string dir) {
        // Any entry whose name does not end in .log counts as foreign. A folder holding only
        // install.log gives false, and one holding notes.txt gives true. An empty folder also
        // gives false.
        return System.IO.Directory.EnumerateFileSystemEntries(dir)
            .Any(delegate(string e) { return !e.EndsWith(".log", StringComparison.OrdinalIgnoreCase); });
    }

    // Kurulum kullanıcısının SID'sini işaret dosyasına yazar; değişmemişse dosyaya dokunmaz.
    private static void WriteOwner(string file, string sid) {
        // When the marker already holds this SID after trimming, it is left untouched. A read
        // error is ignored and the code tries to write instead.
        try { if (System.IO.File.Exists(file) && System.IO.File.ReadAllText(file).Trim() == sid) return; }
        catch {} // Kilitli/bozuk eski sahip: normal kısayol kullanıcısı yalnız yazamaz.
        try { if (System.IO.File.Exists(file)) System.IO.File.SetAttributes(file, FileAttributes.Normal); }
        catch {} // Eski/elde düzenlenmiş salt okunur metin: yine de normal kopya değişmez.
        // If the write is refused, as with a read-only or protected file, the file is cleared,
        // deleted and written again. Any other exception, or a second refusal, goes to the caller.
        try { System.IO.File.WriteAllText(file, sid); }
        catch (UnauthorizedAccessException) { System.IO.File.SetAttributes(file, FileAttributes.Normal); System.IO.File.Delete(file); System.IO.File.WriteAllText(file, sid); }
    }

    // Kurulum ve yedek geri yükleme aynı gizli ↔ normal politikasını uygular.
    // "Sistem" klasörü bu işlemden etkilenmez.
    private static void ClearHidden(string dir) {
        try {
            // Only direct children are changed, never recursively, and every error is swallowed. A
            // missing folder is a no-op.
            if (!System.IO.Directory.Exists(dir)) return;
            foreach (string f in System.IO.Directory.GetFileSystemEntries(dir)) {
                if (System.IO.Path.GetFileName(f).Equals("Sistem",
                    StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    FileAttributes a = System.IO.File.GetAttributes(f);
                    // Strips only the two flags and keeps all others, so Hidden|ReadOnly|Archive
                    // becomes Archive. Nothing is written when neither flag was set.
                    FileAttributes clean = a & ~(FileAttributes.Hidden | FileAttributes.ReadOnly);
                    if (clean != a) System.IO.File.SetAttributes(f, clean);
                } catch { }
            }
        } catch { }
    }

    private static bool IsReparse(string path) {
        // True for junctions and symbolic links. GetAttributes throws if the path is missing, so
        // callers check existence first.
        return (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    // Normal kullanıcı destek modu yazılabilir bir C:\BelvaTor ister. Windows yönetici belgesi
    // gerekirse yalnız bu küçük hazırlık UAC'daki kısıtlı çocuk süreçte çalışır.
    private static void InitializeInstallDirectory(string dir, string exe) {
        string sid = CurrentSid();
        string dataMark = System.IO.Path.Combine(dir, "KURULUM_KULLANICISI.txt");
        // A marker holding a different SID stops the install before anything in the folder is
        // changed.
        if (System.IO.File.Exists(dataMark)
            && System.IO.File.ReadAllText(dataMark).Trim() != sid)
            throw new Exception("C:\\BelvaTor başka bir Windows kullanıcısına ait. Mevcut BelvaTor kullanıcısıyla giriş yapın.");
        // An existing folder with no marker and with anything other than .log files is refused, so
        // unrelated data is never adopted.
        if (System.IO.Directory.Exists(dir) && !System.IO.File.Exists(dataMark)
            && HasForeignEntries(dir)) {
            throw new Exception("C:\\BelvaTor klasörü dolu ve bu kuruluma ait değil. İçeriği değiştirilmedi. Belrevex Bilişim ile kontrol edin.");
        }
        // A randomly named probe file tests real write access without clashing with existing
        // files, and it is deleted at once.
        string probe = System.IO.Path.Combine(dir, ".izin_" + Guid.NewGuid().ToString("N"));
        try {
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(probe, "ok");
            System.IO.File.Delete(probe);
        } catch (UnauthorizedAccessException) {
            Say("C:\\BelvaTor klasörü için Windows yönetici onayı gerekiyor.");
            // Starts this executable again, elevated, with --prepare-dir and the SID, passing
            // 120000 as the last argument. A non-zero result aborts. The probe is then repeated,
            // and if it is still refused the exception goes up to Run.
            if (WinNet.RunElevated(exe, "--prepare-dir " + sid, 120000) != 0)
                throw new Exception("C:\\BelvaTor yazma izni hazırlanamadı. Kurulum yapılmadı.");
            System.IO.File.WriteAllText(probe, "ok");
            System.IO.File.Delete(probe);
        }
        // Checked after the folder surely exists, so a junction or link at the root is refused
        // before any marker is written.
        if (IsReparse(dir)) throw new Exception("C:\\BelvaTor bir bağlantı klasörü olamaz.");
        WriteOwner(dataMark, sid);
    }

    // Yükseltilmiş süreçte C:\BelvaTor'u hazırlar ve yalnız verilen kullanıcıya değiştirme izni verir.
    public static int PrepareDirElevated(string sid) {
        try {
            // Accepts only S-1-5-21 SIDs with exactly four further number groups, anchored at both
            // ends. S-1-5-21-1-2-3-1001 passes, while S-1-5-18 or anything with extra text returns
            // 2.
            if (!Regex.IsMatch(sid, @"\AS-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+\z"))
                return 2;
            string dir = Root;
            string dataMark = System.IO.Path.Combine(Root, "KURULUM_KULLANICISI.txt");
            // Repeats the ownership checks of the non-elevated side, but returns 1 instead of
            // throwing, because the caller only sees the exit code.
            if (System.IO.Directory.Exists(dir)) {
                if (IsReparse(dir)) return 1;
                if (System.IO.File.Exists(dataMark)) {
                    if (System.IO.File.ReadAllText(dataMark).Trim() != sid) return 1;
                } else if (HasForeignEntries(dir)) return 1;
            }
            System.IO.Directory.CreateDirectory(dir);
            DirectorySecurity security = System.IO.Directory.GetAccessControl(dir);
            // Grants Modify to that SID, inherited by subfolders and files. SetAccessRule replaces
            // any existing Allow rule for the same SID instead of adding a second one.
            security.SetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            System.IO.Directory.SetAccessControl(dir, security);
            // Written while still elevated, so the later non-elevated marker check finds the same
            // SID.
            WriteOwner(dataMark, sid);
            return 0;
        } catch { return 1; }
    }

    /// <summary>
    /// Builds a sorted inventory with one line per entry: "D|a" for a folder, or
    /// "F|a/b.db|4096|&lt;sha256&gt;" for a file. Two trees with the same lines have the same
    /// names, sizes and contents. A missing folder gives an empty list.
    /// </summary>
    private static List<string> Tree(string dir) {
        var lines = new List<string>();
        if (!System.IO.Directory.Exists(dir)) return lines;
        // The root gets exactly one trailing backslash, so Substring strips it. For dir C:\X\data,
        // the entry C:\X\data\a\b.db becomes "a/b.db".
        string root = System.IO.Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        if (IsReparse(dir))
            throw new Exception("Veri klasöründe bağlantı bulundu. Kaynak dosyalar değiştirilmedi; Belrevex Bilişim ile kontrol edin.");
        List<string> entries = System.IO.Directory.GetFileSystemEntries(dir, "*", System.IO.SearchOption.AllDirectories).ToList();
        // A link anywhere below aborts before any copy, so the inventory never follows a link
        // outside the folder.
        if (entries.Any(IsReparse)) throw new Exception("Veri klasöründe bağlantı bulundu. Kaynak dosyalar değiştirilmedi; Belrevex Bilişim ile kontrol edin.");
        entries.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (string path in entries) {
            string rel = path.Substring(root.Length).Replace('\\', '/');
            if (System.IO.Directory.Exists(path)) lines.Add("D|" + rel);
            else lines.Add("F|" + rel + "|" + new System.IO.FileInfo(path).Length + "|" + DataInit.Sha256File(path));
        }
        return lines;
    }

    // Eski local/roaming destek sürümünden gerçek müşteri kaydını aktarır.
    // Yeni Data doluyken eski kayıta dokunmaz; önce gölge kopya doğrulanır.
    private static void ImportLegacyData(string appDir, string legacyRoot) {
        string appData = System.IO.Path.Combine(appDir, "Data");
        string imported = System.IO.Path.Combine(appData, "C_DISKI_AKTARIM.json");
        // Only existing, non-empty candidates count. None means nothing to import, and two mean
        // the right one cannot be chosen, so the install stops.
        List<string> sources = new[] {
            System.IO.Path.Combine(legacyRoot, "app\\Data"),
            System.IO.Path.Combine(legacyRoot, "data")
        }.Where(d => System.IO.Directory.Exists(d) && System.IO.Directory.EnumerateFileSystemEntries(d).Any()).ToList();
        if (sources.Count > 1) throw new Exception("İki eski veri klasörü bulundu. Hiçbir kayıt değiştirilmedi. Belrevex Bilişim ile doğru Data klasörünü belirleyin.");
        if (sources.Count == 0) return;
        string source = sources[0];
        List<string> sourceTree = Tree(source);
        // Data that is already filled is accepted only when a marker from an earlier import names
        // the same source and its inventory equals today's in any order. That is a repeat of an
        // import already done; anything else throws.
        if (System.IO.Directory.Exists(appData) && System.IO.Directory.EnumerateFileSystemEntries(appData).Any()) {
            if (System.IO.File.Exists(imported)) {
                JObj old = Json.ParseObj(System.IO.File.ReadAllText(imported, Encoding.UTF8).TrimStart('\uFEFF'));
                JArr inv = old != null ? old.Arr("inventory") : null;
                if (old != null && inv != null && string.Equals(old.Str("source"), System.IO.Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase) &&
                    inv.Select(x => Json.ToStr(x)).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(sourceTree.OrderBy(x => x, StringComparer.Ordinal), StringComparer.OrdinalIgnoreCase)) return;
            }
            throw new Exception("C:\\BelvaTor\\Data ile eski konumda ayrı kayıtlar bulundu. Hiçbir veri üzerine yazılmadı. Belrevex Bilişim ile kayıtları kontrol edin.");
        }
        // Staging is inside the install folder, so the final Move is a rename on the same volume.
        // The random name keeps separate runs apart.
        string staging = System.IO.Path.Combine(appDir, ".Data_Aktarim_" + Guid.NewGuid().ToString("N"));
        try {
            System.IO.Directory.CreateDirectory(staging);
            foreach (string item in System.IO.Directory.GetFileSystemEntries(source)) {
                string target = System.IO.Path.Combine(staging, System.IO.Path.GetFileName(item));
                if (System.IO.Directory.Exists(item)) CopyDir(item, target); else System.IO.File.Copy(item, target, true);
            }
            string expected = string.Join("\n", sourceTree);
            // Both the staged copy and a fresh scan of the source must equal the first snapshot.
            // This catches copy errors and also a source that changed during the copy.
            if (string.Join("\n", Tree(staging)) != expected || string.Join("\n", Tree(source)) != expected)
                throw new Exception("Veri aktarımı doğrulanamadı veya kaynak değişti. Eski kayıtlar korundu. BelvaTor kapalıyken tekrar deneyin.");
            // Records the source path, UTC copy time and inventory that the repeat check above
            // compares. It is written after the comparison, so it is not part of the inventory.
            JObj marker = U.O("version", 52, "source", System.IO.Path.GetFullPath(source),
                "copiedUtc", System.DateTime.UtcNow.ToString("o"), "inventory", sourceTree.ToArray());
            System.IO.File.WriteAllText(System.IO.Path.Combine(staging, "C_DISKI_AKTARIM.json"), Json.Write(marker), new UTF8Encoding(true));
            // Non-recursive delete: the check above already threw when Data had any content, so
            // here it is empty or missing.
            if (System.IO.Directory.Exists(appData)) System.IO.Directory.Delete(appData);
            // After the move, staging no longer exists and the finally does nothing. On any
            // earlier failure the finally removes staging, and the source is never changed.
            System.IO.Directory.Move(staging, appData);
            Say("Eski ürünler, satışlar, lisans ve yedekler doğrulandı: " + appData);
        } finally { if (System.IO.Directory.Exists(staging)) System.IO.Directory.Delete(staging, true); }
    }

    // Başlat menüsü ve masaüstü kısayollarını oluşturur, ardından simge önbelleğini yeniler.
    private static void Shortcuts(string app, DataPaths storage, string startMenu, string legacyStartMenu, string desktop) {
        // Eski destek sürümlerinden kalan yardım kısayolu kullanıcıyı doğru yola yönlendirmesin.
        foreach (string dir in new[] { desktop, startMenu })
            TryDelete(System.IO.Path.Combine(dir, "Alpemix - BelvaTor Destek.lnk"));
        // Passing true makes a missing WScript.Shell registration throw here, and that failure
        // reaches Run.
        dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        // Recomputes the hashed name from the installed plain icon, which matches the file Run
        // copied when both contents are equal. If that file is missing, the plain icon is used,
        // with index 0.
        string icon = System.IO.Path.Combine(app, IconFileName(app + "\\BelvaTor.ico"));
        string iconLocation = (System.IO.File.Exists(icon) ? icon : app + "\\BelvaTor.ico") + ",0";

        // Yönetim araçlarına kolay erişim.
        Shortcut(wsh, startMenu + "\\BelvaTor Güncelle.lnk", app + "\\BelvaTor Guncelle.exe", null, app,
            "BelvaTor güncelleme", iconLocation);
        // Links for optional tools are made only when that tool was installed, each using its own
        // embedded icon.
        if (System.IO.File.Exists(app + "\\BelvaTor Yedekleme.exe"))
            Shortcut(wsh, startMenu + "\\BelvaTor Yedekleme.lnk", app + "\\BelvaTor Yedekleme.exe", null, app,
                "BelvaTor yedekleme ve geri yükleme", app + "\\BelvaTor Yedekleme.exe,0");
        if (System.IO.File.Exists(app + "\\BelvaTor Destek.exe"))
            Shortcut(wsh, startMenu + "\\BelvaTor Destek.lnk", app + "\\BelvaTor Destek.exe", null, app,
                "BelvaTor uzaktan destek", app + "\\BelvaTor Destek.exe,0");
        string guide = app + "\\Belgeler\\BelvaTor Kullanım Kılavuzu.pdf";
        if (System.IO.File.Exists(guide))
            Shortcut(wsh, startMenu + "\\BelvaTor Kullanım Kılavuzu.lnk", guide, null,
                app + "\\Belgeler", "BelvaTor kullanım kılavuzu", null);

        // Eski yayınlardan kalan kısayollar temizlenir.
        TryDelete(System.IO.Path.Combine(desktop, "BelvaTor V9.lnk"));
        // The whole legacy Start menu folder is removed, and a failure is ignored.
        if (System.IO.Directory.Exists(legacyStartMenu))
            try { System.IO.Directory.Delete(legacyStartMenu, true); } catch { }

        // Masaüstü ve Başlat menüsü başlatıcıları yeniden oluşturulur.
        TryDelete(System.IO.Path.Combine(desktop, "BelvaTor.lnk"));
        // Each launcher is deleted and then created again, so nothing from an older link survives.
        foreach (string launcher in new[] {
                System.IO.Path.Combine(desktop, DesktopLnk),
                System.IO.Path.Combine(startMenu, "BelvaTor.lnk") }) {
            TryDelete(launcher);
            Shortcut(wsh, launcher, app + "\\BelvaTor.exe", "/start",
                app, "BelvaTor", iconLocation);
        }
        // Masaüstünde veri kısayolu bırakma; Data dizinine Başlat menüsünden erişilir.
        TryDelete(System.IO.Path.Combine(desktop, "BelvaTor Data.lnk"));
        // The Data link lives only in the Start menu and opens storage.DataDirectory directly.
        Shortcut(wsh, startMenu + "\\BelvaTor Data.lnk", storage.DataDirectory, null,
            storage.DataDirectory, "BelvaTor ürünler, kayıtlar ve tüm yedekler", null);
        RefreshIcons();
    }

    /// <summary>
    /// The desktop launcher's file name is a single no-break space before .lnk. It is public so
    /// other code can find the same link.
    /// </summary>
    public const string DesktopLnk = "\u00A0.lnk";

    /// <summary>
    /// Removes the file if present and ignores any failure, so cleanup never stops the install.
    /// </summary>
    private static void TryDelete(string f) {
        try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
    }

    private static void RefreshIcons() {
        // Both steps are best effort. The second waits at most 5000 ms for the helper to exit
        // before Shortcuts returns.
        try { SHChangeNotify(0x08000000, 0, System.IntPtr.Zero, System.IntPtr.Zero); } catch { }
        try { string ie4uinit = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\ie4uinit.exe"; if (System.IO.File.Exists(ie4uinit)) { var psi = new ProcessStartInfo(ie4uinit, "-show"); psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden; using (var refresh = Process.Start(psi)) { if (refresh != null) refresh.WaitForExit(5000); } } } catch { }
    }
}
}
