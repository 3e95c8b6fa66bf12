/*
 * Builds timestamped zip archives of the point-of-sale data folder, can copy each one to a
 * configured extra folder, trims old archives, lists every recognised backup, restores a chosen
 * one and registers a daily scheduled run. Main takes one of two paths. With the /otomatik
 * argument it runs MakeBackup, CopyToTarget and Prune once without a window and returns an exit
 * code. Otherwise it opens MainForm. Every path is a static field filled at the top of Main, so
 * every other member depends on Main running first. LoadCfg reads the settings file again on each
 * call, so settings saved from the window apply to the next backup, copy or prune without a
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Tools
{
    public static class Backup
    {
        /// <summary>
        /// Main sets these once at startup, and every other member builds its paths on them.
        /// </summary>
        static string AppDir, DataDir, BackupDir;
        /// <summary>
        /// This is a second backup folder inside the data folder. LatestJson and List only search
        /// it for existing JSON exports, and new archives are never written there.
        /// </summary>
        static string OldBackupDir { get { return Path.Combine(DataDir, "Yedekler"); } }
        static string DbFile, DataFile, CfgFile, LogFile;
        /// <summary>
        /// The window and message boxes use this as their title. Schedule writes the same text
        /// literally as the scheduled task name, so the two strings must stay equal.
        /// </summary>
        const string TaskName = "BelvaTor Yedekleme";

        [STAThread]
        public static int Main(string[] args)
        {
            AppDir = Path.GetDirectoryName(Application.ExecutablePath);
            DataDir = Path.Combine(AppDir, "Data");
            BackupDir = Path.Combine(AppDir, "Yedekler");
            DbFile = Path.Combine(DataDir, "belvator.db");
            DataFile = Path.Combine(DataDir, "belvator_v9_data.json");
            CfgFile = Path.Combine(DataDir, "yedekleme_ayar.json");
            LogFile = Path.Combine(BackupDir, "yedekleme_kayit.txt");
            // A failure is ignored here. MakeBackup creates the folder again and throws if it
            // still cannot, and Log quietly drops lines while the folder is missing.
            try { Directory.CreateDirectory(BackupDir); } catch { }

            // This is the unattended path for the scheduled task: no window and no single-instance
            // check. The return value becomes the process exit code, 0 for success and 1 after a
            // logged failure.
            if (args.Any(a => a.Equals("/otomatik", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    string f = MakeBackup("otomatik");
                    // CopyToTarget does nothing when no target is set. A copy failure skips Prune
                    // and is logged as a failed automatic backup.
                    CopyToTarget(f);
                    Prune();
                    Log("Otomatik yedek: " + Path.GetFileName(f));
                    return 0;
                }
                catch (Exception ex) { Log("Otomatik yedek HATA: " + ex.Message); return 1; }
            }
            // Only the window path is limited to one instance. Scheduled runs skip this check, so
            // an automatic backup can run while the window is open.
            if (!Win.SingleInstance("Local\\BelbeRia1")) { MessageBox.Show("Yedekleme penceresi zaten açık.", TaskName, MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            return 0;
        }

        // ---------- ayar ----------
        public sealed class Cfg { public bool Auto; public string Target = ""; public string Time = "21:00"; public int Keep = 30; }
        /// <summary>
        /// Starts from the defaults (off, no target, 21:00, keep 30) and overwrites them from the
        /// file. A missing file, a read error or bad JSON leaves all the defaults, because every
        /// exception is swallowed.
        /// </summary>
        public static Cfg LoadCfg()
        {
            Cfg c = new Cfg();
            try
            {
                JObj o = Json.Parse(File.ReadAllText(CfgFile, Encoding.UTF8)) as JObj;
                // Time is only checked for a length of 5, and MainForm later parses it as HH:mm.
                // Keep outside 5..365 becomes 30, so 3 gives 30 and 100 stays 100, which matches
                // the NumericUpDown range.
                if (o != null) { c.Target = o.Str("target"); c.Auto = o.Bool("auto"); c.Time = o.Str("time").Length == 5 ? o.Str("time") : "21:00"; int k = (int)o.Num("keep"); c.Keep = (k >= 5 && k <= 365) ? k : 30; }
            }
            catch { }
            return c;
        }
        public static void SaveCfg(Cfg c)
        {
            // Keep is widened to long before storing, and LoadCfg casts it back to int.
            JObj o = new JObj(); o.Set("target", c.Target ?? ""); o.Set("auto", c.Auto); o.Set("time", c.Time); o.Set("keep", (long)c.Keep);
            // Replaces the whole file, written as UTF-8 without a byte order mark. An IO error
            // goes to the caller, and SaveSettings shows it in the status line.
            File.WriteAllText(CfgFile, Json.Write(o), new UTF8Encoding(false));
        }
        /// <summary>
        /// Appends one timestamped line. Any failure, such as a missing backup folder, is ignored,
        /// so logging never stops a backup or restore.
        /// </summary>
        static void Log(string m) { try { File.AppendAllText(LogFile, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + m + "\r\n", Encoding.UTF8); } catch { } }

        /// <summary>
        /// Reports whether the point-of-sale program is running by matching two executable names
        /// among the processes Win.OwnedProcesses returns for AppDir. If that call throws, it falls
        /// back to a lookup by process name across the whole machine.
        /// </summary>
        public static bool BelrevexRunning()
        {
            try
            {
                return Win.OwnedProcesses(AppDir).Any(p => { string n = p.Name.ToLowerInvariant(); return n == "belvator.exe" || n == "belvator.desktop.exe"; });
            }
            catch { return Process.GetProcessesByName("BelvaTor").Length > 0 || Process.GetProcessesByName("BelvaTor.Desktop").Length > 0; }
        }

        // ---------- yedekleme / geri alma ----------
        public static string MakeBackup(string kind)
        {
            // Sampled once per backup. While the program runs, the live database is left out and
            // only the newest JSON export goes in, and the info entry records which case applied.
            bool run = BelrevexRunning();
            // Kind oncesi gives the pre-restore prefix and every other kind gives the normal
            // prefix. A backup made at 14:05:09 ends in _yyyyMMdd_140509.zip. Two backups in the
            // same second get the same name, and the later one replaces the earlier.
            string stamp = (kind == "oncesi" ? "geri_yukleme_oncesi_" : "BelvaTor_Yedek_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
            string outDir = BackupDir;
            Directory.CreateDirectory(outDir);
            string dest = Path.Combine(outDir, stamp);
            // The archive is built under a .tmp name and renamed only at the end. An interrupted
            // run therefore never leaves a half-written file that matches the names List and Prune
            // look for.
            string tmp = dest + ".tmp";
            // Only the database and the JSON export count. Side files, archive-folder files and
            // the info entry alone do not prove that any data was backed up.
            int files = 0;
            using (FileStream fs = new FileStream(tmp, FileMode.Create))
            using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The -wal and -shm side files are stored next to the database under matching
                // entry names. Restore later reads back only the database and -wal entries.
                if (!run && File.Exists(DbFile)) { AddFile(z, DbFile, "belvator.db"); files++; foreach (string sfx in new[] { "-wal", "-shm" }) if (File.Exists(DbFile + sfx)) AddFile(z, DbFile + sfx, "belvator.db" + sfx); }
                // The newest JSON export from any known folder always goes under one fixed entry
                // name, which Restore looks for.
                string j = LatestJson(); if (j != null) { AddFile(z, j, "belvator_veri.json"); files++; }
                string arsiv = Path.Combine(DataDir, "Arsiv");
                if (Directory.Exists(arsiv)) foreach (string f in Directory.GetFiles(arsiv, "*.json")) AddFile(z, f, "Arsiv/" + Path.GetFileName(f));
                // The info text is written with a UTF-8 byte order mark. It does not count in
                // files, and Restore ignores it.
                using (StreamWriter w = new StreamWriter(z.CreateEntry("YEDEK_BILGISI.txt").Open(), new UTF8Encoding(true)))
                    w.Write("BelvaTor yedeği\r\nTarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "\r\nBilgisayar: " + Environment.MachineName + "\r\nBelvaTor açıktı: " + (run ? "evet (son otomatik kayıt alındı)" : "hayır (veritabanı alındı)") + "\r\n");
            }
            // A count of zero means the data folder is empty. The temporary file is removed and
            // the error goes to the caller; for a scheduled run it ends up in the log with exit
            // code 1.
            if (files == 0) { try { File.Delete(tmp); } catch { } throw new Exception("Yedeklenecek veri bulunamadı (Data klasörü boş)."); }
            // File.Move does not overwrite, so an existing file with the same name is deleted
            // first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            return dest;
        }
        /// <summary>
        /// Collects belvator_*.json files from both backup folders plus the live data file and
        /// returns the one with the newest write time, or null when there are none. A folder that
        /// cannot be read is skipped instead of failing the backup.
        /// </summary>
        static string LatestJson()
        {
            var list = new List<FileInfo>();
            foreach (string dir in new[] { BackupDir, OldBackupDir })
                try { if (Directory.Exists(dir)) foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("belvator_*.json")) list.Add(f); } catch { }
            if (File.Exists(DataFile)) list.Add(new FileInfo(DataFile));
            FileInfo best = list.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            return best == null ? null : best.FullName;
        }
        static void AddFile(ZipArchive z, string path, string name)
        {
            ZipArchiveEntry e = z.CreateEntry(name, CompressionLevel.Optimal);
            // FileShare.ReadWrite and Delete let the file be read while another process still has
            // it open for writing.
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Stream d = e.Open()) s.CopyTo(d);
        }

        /// <summary>
        /// Takes the target from the saved settings, not from the form, so unsaved edits in the
        /// window are not used. Returns null when no target is set. A missing folder is created,
        /// and an existing file with the same name is overwritten.
        /// </summary>
        public static string CopyToTarget(string file)
        {
            Cfg c = LoadCfg();
            if (string.IsNullOrWhiteSpace(c.Target)) return null;
            Directory.CreateDirectory(c.Target);
            string dest = Path.Combine(c.Target, Path.GetFileName(file));
            File.Copy(file, dest, true);
            return dest;
        }

        /// <summary>
        /// Keeps the newest Keep full backups by write time, both in the local folder and in the
        /// target folder. With Keep 30 and 33 archives, the three oldest are deleted. Pre-restore
        /// archives and JSON exports are never trimmed, because the pattern only matches the normal
        /// prefix.
        /// </summary>
        public static void Prune()
        {
            Cfg c = LoadCfg();
            foreach (string dir in new[] { BackupDir, c.Target })
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                List<FileInfo> fs = new DirectoryInfo(dir).GetFiles("BelvaTor_Yedek_*.zip").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                // A failed delete, such as a locked file, is ignored, and that file stays until a
                // later run.
                for (int i = c.Keep; i < fs.Count; i++) { try { fs[i].Delete(); } catch { } }
            }
        }

        // ---------- liste ----------
        public sealed class Item { public string Path; public string Kind; public DateTime When; public long Size; }
        /// <summary>
        /// Scans the local backup folder, the older folder in the data directory and the target
        /// folder. Each file name is classified into a kind, and the result is returned newest
        /// first. Local folders are searched including subfolders, the target only at its top
        /// level.
        /// </summary>
        public static List<Item> List()
        {
            var items = new List<Item>();
            Cfg c = LoadCfg();
            // Full paths are compared without regard to case, so a file reached twice through
            // overlapping folders is listed only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in new[] { BackupDir, OldBackupDir, c.Target })
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                // A folder counts as local unless its path text equals the target. Items found in
                // the target get a copy suffix on their kind.
                bool local = !string.Equals(dir, c.Target, StringComparison.OrdinalIgnoreCase);
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*", local ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    string n = f.Name; string kind = null;
                    // Order matters: the two zip prefixes are tested first, then the exact daily
                    // and weekly JSON name patterns, and only then any other JSON that starts with
                    // the full-backup prefix. Names that match none of these are skipped.
                    if (n.StartsWith("BelvaTor_Yedek_", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) kind = "Tam yedek";
                    else if (n.StartsWith("geri_yukleme_oncesi_", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) kind = "Geri yükleme öncesi";
                    else if (Regex.IsMatch(n, @"^belvator_\d{8}\.json$", RegexOptions.IgnoreCase)) kind = "Günlük otomatik";
                    else if (Regex.IsMatch(n, @"^belvator_hafta_\d{4}-\d{2}\.json$", RegexOptions.IgnoreCase)) kind = "Haftalık otomatik";
                    else if (n.StartsWith("BelvaTor_Yedek_", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) kind = "Program içi yedek";
                    if (kind == null) continue;
                    if (!seen.Add(f.FullName)) continue;
                    // Sorting and display use the file's last write time, not the stamp in its
                    // name.
                    items.Add(new Item { Path = f.FullName, Kind = kind + (local ? "" : " (kopya)"), When = f.LastWriteTime, Size = f.Length });
                }
            }
            // Reload relies on this newest-first order to find the latest full or daily backup as
            // the first match.
            return items.OrderByDescending(x => x.When).ToList();
        }

        // ---------- geri alma ----------
        static bool ValidJson(string raw)
        {
            // Rejects empty text and text containing a NUL character before parsing. A parsed
            // object passes only if it has both the settings and products keys.
            if (string.IsNullOrWhiteSpace(raw) || raw.IndexOf('\0') >= 0) return false;
            JObj o = Json.Parse(raw) as JObj;
            return o != null && o.Has("settings") && o.Has("products");
        }
        /// <summary>
        /// Refuses to run while the program is open. It then archives the current data first, when
        /// there is any, and returns that archive's path (or null), so the user can go back. All wanted zip entries are
        /// read into memory before any current file is removed.
        /// </summary>
        public static string Restore(string file)
        {
            if (BelrevexRunning()) throw new Exception("BelvaTor açık. Önce BelvaTor'u kapatın, sonra tekrar deneyin.");
            string safety = (File.Exists(DbFile) || LatestJson() != null) ? MakeBackup("oncesi") : null;
            byte[] db = null, wal = null, json = null; var arsiv = new Dictionary<string, byte[]>();
            // A zip is read entry by entry; any other file is taken whole as a JSON export.
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            using (ZipArchive z = ZipFile(file))
            {
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    byte[] b; using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); b = m.ToArray(); }
                    // Entry names must match exactly what MakeBackup writes. The -shm entry and
                    // the info text are read but not used. Archive entries keep only their file
                    // name.
                    if (e.FullName == "belvator.db") db = b;
                    else if (e.FullName == "belvator.db-wal") wal = b;
                    else if (e.FullName == "belvator_veri.json") json = b;
                    else if (e.FullName.StartsWith("Arsiv/") && e.FullName.EndsWith(".json")) arsiv[Path.GetFileName(e.FullName)] = b;
                }
            }
            else json = File.ReadAllBytes(file);
            // A database alone is enough. Without one, the JSON must pass ValidJson after any
            // leading byte order mark is removed. A bad file fails here, before any current file
            // is touched.
            if (db == null && (json == null || !ValidJson(Encoding.UTF8.GetString(json).TrimStart('\uFEFF')))) throw new Exception("Bu yedek dosyası okunamadı ya da BelvaTor yedeği değil.");

            // verilerin yerine koy
            foreach (string sfx in new[] { "", "-wal", "-shm" }) { string p = DbFile + sfx; if (File.Exists(p)) File.Delete(p); }
            // The database and its side files were all removed just before, so old side files are
            // never paired with the restored database. With a database in the backup, the JSON
            // data file and the archive folder stay as they are. Without one, the database stays
            // deleted and only the JSON and archive files are written.
            if (db != null) { File.WriteAllBytes(DbFile, db); if (wal != null) File.WriteAllBytes(DbFile + "-wal", wal); }
            else
            {
                File.WriteAllBytes(DataFile, json);
                // Archive files are added or overwritten by name. Files already in the folder that
                // the backup lacks stay in place.
                if (arsiv.Count > 0) { string d = Path.Combine(DataDir, "Arsiv"); Directory.CreateDirectory(d); foreach (var kv in arsiv) File.WriteAllBytes(Path.Combine(d, kv.Key), kv.Value); }
            }
            // The log line ties the restored file to the archive of the data it replaced.
            Log("Geri yüklendi: " + Path.GetFileName(file) + " (önceki veriler: " + Path.GetFileName(safety) + ")");
            return safety;
        }
        /// <summary>
        /// The returned archive owns the file stream, which closes when Restore disposes the
        /// archive.
        /// </summary>
        static ZipArchive ZipFile(string path) { return new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read); }

        // ---------- zamanlama ----------
        public static string Schedule(bool on, string time)
        {
            // Runs schtasks.exe without a window and captures both output streams, so its message
            // can be shown on failure.
            ProcessStartInfo si = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // When on is true, it creates or replaces (/F) a daily task at the given HH:mm that
            // starts this executable with /otomatik. The escaped quotes keep a path containing
            // spaces intact. When on is false, it deletes the task.
            si.Arguments = on
                ? "/Create /F /SC DAILY /ST " + time + " /TN \"BelvaTor Yedekleme\" /TR \"\\\"" + Application.ExecutablePath + "\\\" /otomatik\""
                : "/Delete /F /TN \"BelvaTor Yedekleme\"";
            // A failed delete is not reported, so turning automatic backup off succeeds even when
            // no task existed. Only a failed create throws, carrying the tool's output text.
            using (Process p = Process.Start(si)) { string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(20000); if (p.ExitCode != 0 & on) throw new Exception("Otomatik yedek görevi oluşturulamadı: " + o.Trim()); }
            return on ? ("Her gün " + time + " otomatik yedek alınacak.") : "Otomatik yedek kapatıldı.";
        }

        // ---------- ekran ----------
        static readonly Color Navy = Color.FromArgb(35, 31, 99), Green = Color.FromArgb(15, 118, 110), Ink = Color.FromArgb(15, 23, 42), Sub = Color.FromArgb(100, 116, 139);
        /// <summary>
        /// Line is the border colour of the white buttons made by Big.
        /// </summary>
        static readonly Color Line = Color.FromArgb(226, 232, 240), Soft = Color.FromArgb(248, 250, 252);

        /// <summary>
        /// The main window has a left column of action buttons and status labels, a right side with
        /// the backup list and the automatic-backup settings, and a status line at the bottom. Each
        /// action calls the static backup methods, reports through Say and refreshes the list with
        /// Reload.
        /// </summary>
        sealed class MainForm : Form
        {
            readonly Font fN = new Font("Segoe UI", 9.5f), fB = new Font("Segoe UI", 10f, FontStyle.Bold), fT = new Font("Segoe UI", 15f, FontStyle.Bold), fS = new Font("Segoe UI", 8.5f);
            ListView list; Label status, lastLbl, runLbl; CheckBox auto; DateTimePicker time; TextBox target; NumericUpDown keep;

            public MainForm()
            {
                Text = TaskName; Font = fN; BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(940, 600); MinimumSize = new Size(900, 600);
                // A missing or unreadable icon is ignored, and the default icon stays.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                AutoScaleMode = AutoScaleMode.Dpi;

                Panel head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Navy };
                PictureBox logo = new PictureBox { Size = new Size(54, 54), Location = new Point(16, 10), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                // If Res.Bytes returns null or the image cannot be decoded, the logo box stays
                // empty.
                try { byte[] png = Res.Bytes("logo.png"); if (png != null) logo.Image = Image.FromStream(new MemoryStream(png)); } catch { }
                head.Controls.Add(logo);
                head.Controls.Add(new Label { Text = TaskName, Font = fT, ForeColor = Color.White, AutoSize = true, Location = new Point(84, 12), BackColor = Navy });
                head.Controls.Add(new Label { Text = "Verilerinizi yedekleyin, USB'ye kopyalayın, gerektiğinde geri yükleyin.", Font = fN, ForeColor = Color.FromArgb(205, 208, 235), AutoSize = true, Location = new Point(86, 44), BackColor = Navy });

                Panel left = new Panel { Dock = DockStyle.Left, Width = 270, BackColor = Soft, Padding = new Padding(16) };
                lastLbl = new Label { Font = fS, ForeColor = Sub, Location = new Point(16, 14), Size = new Size(238, 38) };
                runLbl = new Label { Font = fS, Location = new Point(16, 52), Size = new Size(238, 34) };
                Button bBackup = Big("Şimdi yedek al", "Tüm kayıtların tam yedeği", Green, Color.White, 92);
                Button bRestore = Big("Seçili yedeği geri yükle", "BelvaTor kapalıyken", Color.White, Ink, 164);
                Button bCopy = Big("USB'ye / klasöre kopyala", "Seçili yedeğin kopyası", Color.White, Ink, 236);
                Button bFolder = Big("Yedek klasörünü aç", "Yedekler", Color.White, Ink, 308);
                Button bFile = Big("Dışarıdan yedek seç", "USB'deki bir yedeği geri yükle", Color.White, Ink, 380);
                left.Controls.AddRange(new Control[] { lastLbl, runLbl, bBackup, bRestore, bCopy, bFolder, bFile });
                bBackup.Click += (s, e) => DoBackup();
                // The list allows only one selection, so Selected returns at most one item.
                bRestore.Click += (s, e) => { Item sel = Selected(); if (sel == null) { Say("Önce listeden bir yedek seçin.", true); return; } DoRestore(sel.Path); };
                bCopy.Click += (s, e) => DoCopy();
                bFolder.Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + BackupDir + "\""); } catch (Exception ex) { Say(ex.Message, true); } };
                // A zip or JSON backup from any location goes through the same confirm-and-restore
                // path as a listed one.
                bFile.Click += (s, e) => { using (OpenFileDialog d = new OpenFileDialog { Title = "Geri yüklenecek BelvaTor yedeği", Filter = "BelvaTor yedeği (*.zip;*.json)|*.zip;*.json" }) if (d.ShowDialog(this) == DialogResult.OK) DoRestore(d.FileName); };

                Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 8) };
                Label hl = new Label { Text = "Yedekler", Font = fB, ForeColor = Ink, Dock = DockStyle.Top, Height = 26 };
                list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.FixedSingle, Font = fN };
                list.Columns.Add("Tarih", 150); list.Columns.Add("Tür", 170); list.Columns.Add("Boyut", 80); list.Columns.Add("Konum", 220);
                // A double-click also restores, but DoRestore still asks for confirmation first.
                list.DoubleClick += (s, e) => { Item sel = Selected(); if (sel != null) DoRestore(sel.Path); };
                GroupBox gb = new GroupBox { Text = "Otomatik yedek", Dock = DockStyle.Bottom, Height = 132, Font = fB, ForeColor = Ink, Padding = new Padding(12, 6, 12, 8) };
                auto = new CheckBox { Text = "Her gün otomatik yedek al", Font = fN, Location = new Point(14, 26), AutoSize = true };
                Label l1 = new Label { Text = "Saat", Font = fN, Location = new Point(250, 28), AutoSize = true };
                time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Location = new Point(290, 24), Width = 70, Font = fN };
                Label l2 = new Label { Text = "Sakla", Font = fN, Location = new Point(380, 28), AutoSize = true };
                // The range matches what LoadCfg accepts, so a loaded Keep value always fits. An
                // out-of-range Value would make the control throw.
                keep = new NumericUpDown { Minimum = 5, Maximum = 365, Location = new Point(424, 24), Width = 60, Font = fN };
                Label l3 = new Label { Text = "yedek", Font = fN, Location = new Point(488, 28), AutoSize = true };
                Label l4 = new Label { Text = "Ek kopya klasörü (USB, harici disk veya ağ klasörü):", Font = fN, Location = new Point(14, 60), AutoSize = true };
                target = new TextBox { Location = new Point(14, 84), Width = 380, Font = fN };
                Button bPick = new Button { Text = "Seç…", Location = new Point(400, 82), Size = new Size(70, 28), Font = fN };
                Button bSave = new Button { Text = "Ayarları kaydet", Location = new Point(480, 82), Size = new Size(130, 28), Font = fB, BackColor = Green, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                bSave.FlatAppearance.BorderSize = 0;
                gb.Controls.AddRange(new Control[] { auto, l1, time, l2, keep, l3, l4, target, bPick, bSave });
                bPick.Click += (s, e) => { using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Yedeklerin ek kopyası hangi klasöre alınsın?" }) if (d.ShowDialog(this) == DialogResult.OK) target.Text = d.SelectedPath; };
                bSave.Click += (s, e) => SaveSettings();
                status = new Label { Dock = DockStyle.Bottom, Height = 30, Font = fN, ForeColor = Sub, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0), BackColor = Soft };
                // Docked controls are laid out in reverse order of adding. The list, docked to
                // Fill, is added first so it takes the space left by the heading and the settings
                // box.
                right.Controls.Add(list); right.Controls.Add(hl); right.Controls.Add(gb);

                // The same rule applies here. Status, head and left are docked before right fills
                // the rest, so the status bar spans the full width at the bottom.
                Controls.Add(right); Controls.Add(left); Controls.Add(head); Controls.Add(status);

                Cfg c = LoadCfg();
                // A stored time that does not parse as HH:mm shows as 21:00. Only the picker's
                // time of day is used later.
                auto.Checked = c.Auto; target.Text = c.Target; keep.Value = c.Keep; DateTime dt; time.Value = DateTime.TryParseExact(c.Time, "HH:mm", null, DateTimeStyles.None, out dt) ? DateTime.Today.Add(dt.TimeOfDay) : DateTime.Today.AddHours(21);

                // The list is first filled when the window appears. The running-state label then
                // refreshes every 4 seconds.
                Shown += (s, e) => Reload();
                Timer timer = new Timer { Interval = 4000 };
                timer.Tick += (s, e) => RunState();
                timer.Start();
            }

            /// <summary>
            /// Builds a 238x60 flat, left-aligned button at the given y in the left column, with a
            /// bold title line and a note line. White buttons get the light Line border, and
            /// coloured ones a border in their own colour.
            /// </summary>
            Button Big(string title, string note, Color back, Color fore, int y)
            {
                Button b = new Button { Text = title + "\n" + note, Location = new Point(16, y), Size = new Size(238, 60), Font = fB, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand };
                b.FlatAppearance.BorderColor = back == Color.White ? Line : back; b.FlatAppearance.BorderSize = 1;
                return b;
            }
            /// <summary>
            /// Errors show in red, everything else in green.
            /// </summary>
            void Say(string m, bool bad = false) { status.Text = m; status.ForeColor = bad ? Color.FromArgb(185, 28, 28) : Green; }
            Item Selected() { return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Item : null; }

            /// <summary>
            /// Only updates the label. Restore checks the running state again on its own.
            /// </summary>
            void RunState()
            {
                bool open = BelrevexRunning();
                runLbl.Text = open ? "● BelvaTor şu an açık. Yedek alınabilir; geri yükleme için kapatın." : "● BelvaTor kapalı. Tüm işlemler yapılabilir.";
                runLbl.ForeColor = open ? Color.FromArgb(180, 83, 9) : Green;
            }
            void Reload()
            {
                list.BeginUpdate(); list.Items.Clear();
                var items = Backup.List();
                foreach (Item it in items)
                {
                    // The Item is kept in Tag so a selected row maps back to its file path.
                    var l = new ListViewItem(new[] { it.When.ToString("dd.MM.yyyy HH:mm"), it.Kind, Backup.Size(it.Size), Path.GetDirectoryName(it.Path) }) { Tag = it };
                    list.Items.Add(l);
                }
                list.EndUpdate();
                // Because items are newest first, the first full or daily-export item is the
                // latest. The count covers items of every kind.
                Item last = items.FirstOrDefault(x => x.Kind.StartsWith("Tam") || x.Kind.StartsWith("Günlük"));
                lastLbl.Text = last != null ? "Son yedek: " + last.When.ToString("dd.MM.yyyy HH:mm") + "\n" + items.Count + " yedek bulundu" : "Henüz yedek yok.";
                RunState();
            }
            /// <summary>
            /// Runs synchronously on the UI thread, so the window does not respond until it
            /// finishes. A copy failure is shown, but the backup still stands. The success message
            /// appears only when the copy worked or no target is set, so it never overwrites the
            /// copy error.
            /// </summary>
            void DoBackup()
            {
                Cursor = Cursors.WaitCursor;
                try
                {
                    string f = MakeBackup("elle");
                    string extra = null; try { extra = CopyToTarget(f); } catch (Exception e) { Say("Yedek alındı ama ek klasöre kopyalanamadı: " + e.Message, true); }
                    Prune(); Reload(); if (extra != null || string.IsNullOrWhiteSpace(LoadCfg().Target)) Say("Yedek alındı: " + Path.GetFileName(f) + (extra != null ? " (ek kopya: " + Path.GetDirectoryName(extra) + ")" : ""));
                }
                catch (Exception e) { Say("Yedek alınamadı: " + e.Message, true); }
                finally { Cursor = Cursors.Default; }
            }
            /// <summary>
            /// Makes a one-off copy to a folder chosen each time. It does not change the saved
            /// target, and it overwrites a file with the same name.
            /// </summary>
            void DoCopy()
            {
                Item sel = Selected(); if (sel == null) { Say("Önce listeden bir yedek seçin.", true); return; }
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Yedek nereye kopyalansın? (USB bellek, harici disk…)" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try { string dest = Path.Combine(d.SelectedPath, Path.GetFileName(sel.Path)); File.Copy(sel.Path, dest, true); Say("Kopyalandı: " + dest); }
                    catch (Exception e) { Say("Kopyalanamadı: " + e.Message, true); }
                }
            }
            /// <summary>
            /// Checks the running state before asking, so the user is not asked in vain; Restore
            /// checks again. The confirmation defaults to No. After success, the list reloads to
            /// show the new pre-restore archive, and the program can be started with /start; a
            /// start failure is ignored.
            /// </summary>
            void DoRestore(string file)
            {
                if (BelrevexRunning()) { MessageBox.Show(this, "BelvaTor açık. Geri yüklemeden önce BelvaTor'u kapatın.", TaskName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The date shown comes from the file's write time, not from its name.
                string date = File.GetLastWriteTime(file).ToString("dd.MM.yyyy HH:mm");
                if (MessageBox.Show(this, date + " tarihli yedek geri yüklensin mi?\n\nBu tarihten sonraki satış ve değişiklikler bu yedekte yoktur. Şu anki verileriniz önce ayrı bir yedeğe alınır; gerekirse ona geri dönebilirsiniz.", "Geri yükle", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                Cursor = Cursors.WaitCursor;
                try
                {
                    string safety = Backup.Restore(file); Reload(); Say("Geri yüklendi. Önceki veriler: " + Path.GetFileName(safety));
                    if (MessageBox.Show(this, "Yedek geri yüklendi. BelvaTor şimdi açılsın mı?", TaskName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    { try { Process.Start(new ProcessStartInfo(Path.Combine(AppDir, "BelvaTor.exe"), "/start") { WorkingDirectory = AppDir, UseShellExecute = true }); } catch { } }
                }
                catch (Exception e) { Say("Geri yüklenemedi: " + e.Message, true); MessageBox.Show(this, e.Message, "Geri yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { Cursor = Cursors.Default; }
            }
            /// <summary>
            /// Creates the target folder first, so an unusable path fails before anything is saved.
            /// It then saves the settings and creates or deletes the scheduled task to match. If
            /// scheduling fails, the settings are already saved and the error shows in the status
            /// line.
            /// </summary>
            void SaveSettings()
            {
                try
                {
                    Cfg c = new Cfg { Auto = auto.Checked, Time = time.Value.ToString("HH:mm"), Keep = (int)keep.Value, Target = target.Text.Trim() };
                    if (c.Target.Length > 0) Directory.CreateDirectory(c.Target);
                    SaveCfg(c);
                    string r = Schedule(c.Auto, c.Time);
                    Say("Kaydedildi. " + r);
                    Reload();
                }
                catch (Exception e) { Say(e.Message, true); }
            }
        }

        /// <summary>
        /// Below 1048576 bytes it shows whole kilobytes, at least 1: 500 bytes gives 1 KB and 5000
        /// gives 4 KB. From there up it shows megabytes with one decimal in the current culture, so
        /// 1572864 gives 1.5 MB.
        /// </summary>
        public static string Size(long b) { return b < 1048576 ? Math.Max(1, b / 1024) + " KB" : (b / 1048576.0).ToString("0.0") + " MB"; }
    }
}
