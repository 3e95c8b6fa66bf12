/*
 * Exercises Backup's static operations against a throwaway folder whose paths Init writes into
 * Backup's fields by reflection, so Init must run before any Backup call in a test. The tests
 * cover making and restoring a zip, restoring a JSON export, refusing a restore while a process
 * with the POS's name runs, and round-tripping the settings. They also run the tool under mono in
 * automatic mode to check pruning and copying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Belrevex.Tools;
using Xunit;

namespace Tools.Tests
{
    public class BackupTests
    {
        readonly string app = T.TempDir();
        string Data { get { return Path.Combine(app, "Data"); } }

        /// <summary>Sets the paths as Backup.Main does for a program in app.</summary>
        void Init()
        {
            Type b = typeof(Backup);
            T.SetStatic(b, "AppDir", app);
            T.SetStatic(b, "DataDir", Data);
            T.SetStatic(b, "BackupDir", Path.Combine(app, "Yedekler"));
            T.SetStatic(b, "DbFile", Path.Combine(Data, "belvator.db"));
            T.SetStatic(b, "DataFile", Path.Combine(Data, "belvator_v9_data.json"));
            T.SetStatic(b, "CfgFile", Path.Combine(Data, "yedekleme_ayar.json"));
            T.SetStatic(b, "LogFile", Path.Combine(app, "Yedekler", "yedekleme_kayit.txt"));
            // CreateDirectory also makes Data above Arsiv, so tests can write into Data straight
            // away.
            Directory.CreateDirectory(Path.Combine(Data, "Arsiv"));
        }

        [Fact]
        public void BackupThenRestore_PutsTheDatabaseBack_AfterSavingTheCurrentData()
        {
            Init();
            File.WriteAllText(Path.Combine(Data, "belvator.db"), "db-v1");
            File.WriteAllText(Path.Combine(Data, "belvator_v9_data.json"), "{\"settings\":{},\"products\":[]}");
            File.WriteAllText(Path.Combine(Data, "Arsiv", "2024-01.json"), "{}");

            // The data file is stored in the zip as belvator_veri.json, beside an info text and
            // the archive subfolder; ordinal sorting fixes the order compared.
            string zip = Backup.MakeBackup("elle");
            using (ZipArchive z = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "Arsiv/2024-01.json", "YEDEK_BILGISI.txt", "belvator.db", "belvator_veri.json" },
                    z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray());

            // Changing the database first lets the test tell copies apart: Restore puts back db-v1
            // and returns a safety backup holding db-v2, and the listing then shows one backup of
            // each kind.
            File.WriteAllText(Path.Combine(Data, "belvator.db"), "db-v2");
            string safety = Backup.Restore(zip);

            Assert.Equal("db-v1", File.ReadAllText(Path.Combine(Data, "belvator.db")));
            Assert.StartsWith("geri_yukleme_oncesi_", Path.GetFileName(safety));
            using (ZipArchive z = ZipFile.OpenRead(safety))
            using (StreamReader r = new StreamReader(z.GetEntry("belvator.db").Open()))
                Assert.Equal("db-v2", r.ReadToEnd());
            Assert.Equal(new[] { "Geri yükleme öncesi", "Tam yedek" }, Backup.List().Select(i => i.Kind).OrderBy(k => k).ToArray());

            // A fresh install has no data to save first; the backup is still put back.
            File.Delete(Path.Combine(Data, "belvator.db"));
            File.Delete(Path.Combine(Data, "belvator_v9_data.json"));
            // With nothing to save, Restore returns null instead of a safety-backup path.
            Assert.Null(Backup.Restore(zip));
            Assert.Equal("db-v1", File.ReadAllText(Path.Combine(Data, "belvator.db")));
        }

        [Fact]
        public void JsonRestore_WritesDataAndArchive_ButAForeignFileIsRefusedBeforeAnythingChanges()
        {
            Init();
            string export = Path.Combine(app, "belvator_20240101.json");
            // The export starts with a byte order mark that Restore must accept; a=1 in the export
            // against a=2 on disk shows which file won.
            File.WriteAllText(export, "\uFEFF{\"settings\":{\"a\":1},\"products\":[]}");
            File.WriteAllText(Path.Combine(Data, "belvator_v9_data.json"), "{\"settings\":{\"a\":2},\"products\":[]}");

            Backup.Restore(export);
            Assert.Contains("\"a\":1", File.ReadAllText(Path.Combine(Data, "belvator_v9_data.json")));

            string foreign = Path.Combine(app, "other.json");
            // This file differs from the valid export only by lacking settings; the data file
            // still holding a=1 afterwards shows the check runs before anything is written.
            File.WriteAllText(foreign, "{\"products\":[]}");
            Exception ex = Assert.Throws<Exception>(() => Backup.Restore(foreign));
            Assert.Contains("BelvaTor yedeği değil", ex.Message);
            Assert.Contains("\"a\":1", File.ReadAllText(Path.Combine(Data, "belvator_v9_data.json")));
        }

        [Fact]
        public void Restore_IsRefusedWhileThePosRuns()
        {
            Init();
            File.WriteAllText(Path.Combine(Data, "belvator.db"), "db");
            string zip = Backup.MakeBackup("elle");
            // A program named like the POS, started from the app folder.
            string pos = Path.Combine(app, "BelvaTor.exe");
            // /bin/sleep under the POS's file name gives a process that stays up for the 60
            // seconds passed to it; the 300 ms pause lets it start before BelrevexRunning looks.
            File.Copy("/bin/sleep", pos);
            using (Process p = Process.Start(new ProcessStartInfo(pos, "60") { UseShellExecute = false }))
            {
                try
                {
                    System.Threading.Thread.Sleep(300);
                    Assert.True(Backup.BelrevexRunning());
                    Exception ex = Assert.Throws<Exception>(() => Backup.Restore(zip));
                    Assert.Contains("BelvaTor açık", ex.Message);
                    // No pre-restore file may exist, so the running check comes before the safety
                    // backup.
                    Assert.Empty(Directory.GetFiles(Path.Combine(app, "Yedekler"), "geri_yukleme_oncesi_*"));
                }
                finally { p.Kill(); p.WaitForExit(); }
            }
        }

        [Fact]
        public void Settings_AreSavedAndReadBack_WithKeepOutsideItsRangeReset()
        {
            Init();
            Backup.SaveCfg(new Backup.Cfg { Auto = true, Target = "/mnt/usb", Time = "02:30", Keep = 12 });
            Backup.Cfg c = Backup.LoadCfg();
            Assert.Equal(new object[] { true, "/mnt/usb", "02:30", 12 }, new object[] { c.Auto, c.Target, c.Time, c.Keep });

            // Keep 3 is read back as 30, so a value outside the allowed range falls back to 30,
            // while 12 is kept.
            Backup.SaveCfg(new Backup.Cfg { Keep = 3 });
            Assert.Equal(30, Backup.LoadCfg().Keep);
        }

        [Fact]
        public void Otomatik_BacksUpCopiesAndPrunes_AndFailsWithNoData()
        {
            string exe = Path.Combine(app, "BelvaTor Yedekleme.exe");
            // The assembly holding Backup is copied into app under the tool's name, so the mono
            // runs below start it from that folder.
            File.Copy(typeof(Backup).Assembly.Location, exe);
            Init();
            string usb = Path.Combine(app, "usb");
            Backup.SaveCfg(new Backup.Cfg { Target = usb, Keep = 5 });
            File.WriteAllText(Path.Combine(Data, "belvator.db"), "db");
            Directory.CreateDirectory(Path.Combine(app, "Yedekler"));
            // Six empty old backups on consecutive days; with Keep 5 the new backup makes seven,
            // and pruning removes the two oldest, ending 00 and 01.
            for (int i = 0; i < 6; i++)
            {
                string old = Path.Combine(app, "Yedekler", "BelvaTor_Yedek_2020010" + i + "_000000.zip");
                File.WriteAllText(old, "");
                File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1 + i));
            }

            Assert.Equal(0, T.RunMono(exe, "/otomatik"));
            string[] kept = Directory.GetFiles(Path.Combine(app, "Yedekler"), "BelvaTor_Yedek_*.zip");
            Assert.Equal(5, kept.Length);
            Assert.DoesNotContain(kept, f => f.EndsWith("20200100_000000.zip") || f.EndsWith("20200101_000000.zip"));
            Assert.Single(Directory.GetFiles(usb, "BelvaTor_Yedek_*.zip"));

            File.Delete(Path.Combine(Data, "belvator.db"));
            // The switch is matched regardless of case; with the database gone the run exits 1 and
            // logs an error line.
            Assert.Equal(1, T.RunMono(exe, "/OTOMATIK"));
            Assert.Contains("Otomatik yedek HATA", File.ReadAllText(Path.Combine(app, "Yedekler", "yedekleme_kayit.txt")));
        }
    }
}
