/*
 * Decides where the point-of-sale data and backup folders live, moves an older data folder into
 * the application's Data folder on first run, and writes verified backups. ForStartup returns at
 * once when belvator.db already exists under Data. Otherwise it calls Initialize, which settles the
 * legacy folder, renames older backup folders, moves files matching *.bozuk-* out of Data and
 * writes a readme. Both paths end in Backups, which creates Yedekler beside the application and
 * hands the data folder's own Yedekler to Engine.App. NewLocalBackup then uses the returned
 * DataPaths to write a uniquely named backup through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Belrevex.Core;
using Belrevex.Engine;

namespace Belrevex.Desktop
{
    /// <summary>
    /// Plain holder for the three locations chosen at startup; its mutable fields are filled once
    /// by the object initializers in ForStartup and Initialize.
    /// </summary>
    public sealed class DataPaths
    {
        public string DataDirectory;
        /// <summary>
        /// Always belvator_v9_data.json inside DataDirectory; Score reads it, and NewLocalBackup
        /// copies it when no database file exists.
        /// </summary>
        public string DataFile;
        public string BackupDirectory;
    }

    // Where the data lives: the application folder holds Data and Yedekler. A data folder
    // found in the older location is moved in once.
    public static class DataInit
    {
        // True when the folder exists and holds at least one entry.
        private static bool HasEntries(string dir)
        {
            // EnumerateFileSystemEntries is lazy, so Any stops at the first entry; it throws if
            // dir is missing, so every caller checks Directory.Exists first.
            return Directory.EnumerateFileSystemEntries(dir).Any();
        }

        private static bool SamePath(string a, string b)
        {
            // Full paths are compared ignoring case and trailing separators, so C:\App\Data\ and
            // c:\app\data count as the same folder; relative paths resolve against the current
            // directory.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // Fast path for normal launches: once the database exists the one-time migration is skipped.
        public static DataPaths ForStartup(string appDir, string legacyRoot)
        {
            string normal = Path.Combine(appDir, "Data");
            // Only the database file decides the fast path; a Data folder holding just the JSON
            // copy still goes through the full Initialize.
            if (File.Exists(Path.Combine(normal, "belvator.db")))
            {
                string backups = Backups(appDir, normal);
                return new DataPaths
                {
                    DataDirectory = normal,
                    DataFile = Path.Combine(normal, "belvator_v9_data.json"),
                    BackupDirectory = backups
                };
            }
            return Initialize(appDir, legacyRoot);
        }

        // Which of the two folders holds more data.
        private static int Score(string dir)
        {
            // A missing JSON file scores -1, so a folder without it loses to any folder whose file
            // exists, even one with no records.
            string f = Path.Combine(dir, "belvator_v9_data.json");
            if (!File.Exists(f)) return -1;
            try
            {
                JObj o = Json.ParseObj(File.ReadAllText(f, Encoding.UTF8).TrimStart('\uFEFF'));
                // Sales weigh ten times as much as products or customers: 3 sales, 40 products and
                // 5 customers give 30 + 40 + 5 = 75. Any parse failure scores 0.
                return (o.Arr("sales") == null ? 0 : o.Arr("sales").Count * 10)
                     + (o.Arr("products") == null ? 0 : o.Arr("products").Count)
                     + (o.Arr("customers") == null ? 0 : o.Arr("customers").Count);
            }
            catch { return 0; }
        }

        // Both folders hold records. One is kept as Data; the other is preserved for manual comparison.
        private static void ResolveConflict(string data, string legacy)
        {
            // The local time stamp goes into the name of whichever folder is parked, so parked
            // folders sort by the time of the conflict.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string note = Path.Combine(data, "C_DISKI_AKTARIM.json");
            bool alreadyMigrated = false;
            if (File.Exists(note))
            {
                try
                {
                    // If the note's source names this same legacy folder, its records already came
                    // into Data, so scoring is skipped and Data is kept; a missing or unreadable
                    // note falls back to scoring.
                    alreadyMigrated = SamePath(Json.ParseObj(File.ReadAllText(note, Encoding.UTF8).TrimStart('\uFEFF')).Str("source"), legacy);
                }
                catch { }
            }
            bool legacyWins = false;
            if (!alreadyMigrated)
            {
                int dataScore = Score(data), legacyScore = Score(legacy);
                // When both scores are -1, neither folder has the JSON file, so the tie rule is
                // skipped and legacy is parked.
                if (legacyScore > dataScore)
                {
                    legacyWins = true;
                }
                else if (legacyScore == dataScore && legacyScore >= 0)
                {
                    // Equal scores usually result from copies; prefer the file most recently used.
                    legacyWins = File.GetLastWriteTimeUtc(Path.Combine(legacy, "belvator_v9_data.json"))
                               > File.GetLastWriteTimeUtc(Path.Combine(data, "belvator_v9_data.json"));
                }
            }
            string explanation;
            if (legacyWins)
            {
                // Data is renamed aside first so the legacy folder can take its name.
                string parked = Path.Combine(Path.GetDirectoryName(data), "Data_onceki_" + stamp);
                Directory.Move(data, parked);
                try
                {
                    Directory.Move(legacy, data);
                }
                catch
                {
                    // If moving legacy in fails, the first rename is undone before rethrowing,
                    // leaving both folders where they were.
                    Directory.Move(parked, data);
                    throw;
                }
                explanation = "Eski konumdaki kayıtlar kullanıldı. Diğer klasör saklandı: " + parked;
            }
            else
            {
                // Legacy is parked inside its own parent folder, not beside the application.
                string parked = Path.Combine(Path.GetDirectoryName(legacy), "data_kullanilmiyor_" + stamp);
                Directory.Move(legacy, parked);
                explanation = "Data klasörü kullanıldı. Eski konum saklandı: " + parked;
            }
            try
            {
                // Appended rather than overwritten, so every resolved conflict adds a line; a
                // write failure is ignored because the folders have already been moved.
                File.AppendAllText(Path.Combine(data, "VERI_KLASORU_NOTU.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · " + explanation + Environment.NewLine, Utf8Bom);
            }
            catch { }
        }

        /// <summary>
        /// The result is always appDir\Yedekler. Migrating the data folder's Yedekler into it and
        /// then flattening it are separate steps, each allowed to fail without stopping startup.
        /// </summary>
        private static string Backups(string appDir, string data)
        {
            string backups = Path.Combine(appDir, "Yedekler");
            Directory.CreateDirectory(backups);
            try { Engine.App.MigrateBackups(Path.Combine(data, "Yedekler"), backups); } catch { }
            try { Engine.App.FlattenBackups(backups); } catch { }
            return backups;
        }

        public static DataPaths Initialize(string appDir, string legacyRoot)
        {
            string data = Path.Combine(appDir, "Data");
            string legacyData = Path.Combine(legacyRoot, "data");

            // Creates the application folder so the moves below have a parent to land in.
            Directory.CreateDirectory(appDir);

            // Never delete an existing real Data folder merely to make room for a legacy folder.
            if (Directory.Exists(legacyData) && !SamePath(legacyData, data))
            {
                // Four cases: both folders hold entries, so ResolveConflict picks one; an empty
                // legacy folder is removed; an empty Data folder is replaced by legacy; no Data
                // folder means a plain move. Non-recursive Directory.Delete is used only on
                // folders that HasEntries found empty.
                if (Directory.Exists(data))
                {
                    if (HasEntries(data) && HasEntries(legacyData))
                        ResolveConflict(data, legacyData);
                    else if (!HasEntries(legacyData))
                        Directory.Delete(legacyData);
                    else
                    {
                        Directory.Delete(data);
                        Directory.Move(legacyData, data);
                    }
                }
                else Directory.Move(legacyData, data);
            }

            // Creates Data when no legacy folder existed; it does nothing after a move.
            Directory.CreateDirectory(data);
            // The older backups folder becomes Yedekler. If Yedekler already exists, the old
            // folder is nested inside it under a random suffix, so no backup is overwritten.
            string backups = Path.Combine(data, "Yedekler"), oldBackups = Path.Combine(data, "backups");
            if (Directory.Exists(oldBackups))
            {
                if (!Directory.Exists(backups)) Directory.Move(oldBackups, backups);
                else Directory.Move(oldBackups, Path.Combine(backups, "Onceki_Yedekler_" + Guid.NewGuid().ToString("N")));
            }
            // Backups live in Yedekler beside the application.
            string normalBackups = Backups(appDir, data);
            // Each matching file leaves Data for the backup folder with a GUID appended, so files
            // with the same name never clash there.
            foreach (string broken in Directory.GetFiles(data, "*.bozuk-*"))
            {
                File.Move(broken, Path.Combine(normalBackups, Path.GetFileName(broken) + "_" + Guid.NewGuid().ToString("N")));
            }

            try
            {
                // Rewritten on every full initialization with a byte-order mark; a failed write
                // does not stop startup.
                File.WriteAllText(Path.Combine(data, "BURADAKI_DOSYALAR.txt"),
@"BELVATOR DATA KLASÖRÜ
belvator.db: Ürünler, stoklar, satışlar, müşteriler, ayarlar ve program kayıtları (veritabanı).
belvator_v9_data.json: Kayıtların okunabilir kopyası (program her 10 dakikada bir yeniler).
Yedekler: kurulum klasöründeki Yedekler klasöründedir (otomatik günlük, elle alınan ve işlem öncesi yedekler).
Programın kendi dosyaları (lisans, bağlantı anahtarları, önbellek) gizli Sistem klasöründe durur; bunlara dokunmanız gerekmez.
BelvaTor içinden Menü > Yedekleme > Data Klasörünü Aç ile bu klasöre ulaşabilirsiniz.
Data klasörünü başka bir diske kopyalamadan önce programı kapatın.
Dosyaları elle düzenlemeyin; geri yükleme için programdaki Yedek Seç / Geri Yükle işlemini kullanın.
", Utf8Bom);
            }
            catch { }

            return new DataPaths
            {
                DataDirectory = data,
                DataFile = Path.Combine(data, "belvator_v9_data.json"),
                BackupDirectory = normalBackups
            };
        }

        public static string Sha256File(string path)
        {
            // Returns the SHA-256 digest as uppercase hex without dashes; two files match byte for
            // byte exactly when their strings are equal.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Returns the final backup path, or null when neither the database nor the JSON file
        /// exists. A failed verification throws, and no partial file is left under the final name.
        /// </summary>
        public static string NewLocalBackup(DataPaths p)
        {
            string dir = p.BackupDirectory;
            Directory.CreateDirectory(dir);
            // A millisecond stamp plus eight GUID characters keeps names unique even when several
            // backups run within the same second.
            string fileName = "BelvaTor_Yedek_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
            string path = Path.Combine(dir, fileName);
            // All writing goes to path.tmp, which is renamed to the final name only after the
            // checks pass.
            string tmp = path + ".tmp";
            string dbPath = Path.Combine(p.DataDirectory, "belvator.db");
            try
            {
                if (File.Exists(dbPath))
                {
                    // Backup format: JSON export of the store. Try the export first;
                    // if validation fails, keep a verified raw copy of the database file.
                    try
                    {
                        // The export counts only if it parses and has a products array; an
                        // exception in either export or check lands in the catch.
                        Store.ExportFile(dbPath, tmp);
                        JObj chk = Json.ParseObj(File.ReadAllText(tmp, Encoding.UTF8).TrimStart('\uFEFF'));
                        if (chk == null || chk.Arr("products") == null)
                            throw new Exception("Veritabanı yedeği doğrulanamadı.");
                    }
                    catch
                    {
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        // The fallback switches to a .db name and recomputes tmp, so the raw copy
                        // gets its own temporary file.
                        path = Path.ChangeExtension(path, ".db");
                        tmp = path + ".tmp";
                        File.Copy(dbPath, tmp, true);
                        // Source and copy hashes must match; on a mismatch this throws and finally
                        // removes the temporary file.
                        if (Sha256File(dbPath) != Sha256File(tmp))
                            throw new Exception("Yedek doğrulanamadı. Lütfen tekrar deneyin.");
                    }
                }
                else if (File.Exists(p.DataFile))
                {
                    // Without a database, the JSON file is copied and verified by hash in the same
                    // way.
                    File.Copy(p.DataFile, tmp, true);
                    if (Sha256File(p.DataFile) != Sha256File(tmp))
                        throw new Exception("Yedek doğrulanamadı. Lütfen tekrar deneyin.");
                }
                else return null;
                File.Move(tmp, path);
                // File.Copy keeps the source's write time, so the time is reset to mark when the
                // backup was taken.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            finally
            {
                // After a successful move tmp no longer exists, so this only cleans up after a
                // failure.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            return path;
        }

        /// <summary>
        /// UTF-8 with a byte-order mark, used for the conflict note and the readme.
        /// </summary>
        static readonly Encoding Utf8Bom = new UTF8Encoding(true);
    }
}
