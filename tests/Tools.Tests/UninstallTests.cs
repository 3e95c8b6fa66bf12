/*
 * Runs the uninstaller's core step against an install tree built in a temp folder. Program files
 * and folders must go, while data, backups, earlier data copies, the transfer folder and the
 * installing-user note stay. The static failed list must end empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belrevex.Tools;
using Xunit;

namespace Tools.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void Uninstall_RemovesTheProgram_AndKeepsDataAndBackups()
        {
            // On this machine the code's C:\BelvaTor is a folder of that name in the working folder.
            string work = T.TempDir(), inst = Path.Combine(work, @"C:\BelvaTor");
            foreach (string d in new[] { "Data", "Yedekler", "Data_onceki_20240101", ".Data_Aktarim", "native", "web" })
                Directory.CreateDirectory(Path.Combine(inst, d));
            foreach (string f in new[] { @"Data\belvator.db", "KURULUM_KULLANICISI.txt", "BelvaTor.exe", @"native\BelvaTor.Desktop.exe" })
                File.WriteAllText(Path.Combine(inst, f.Replace('\\', Path.DirectorySeparatorChar)), "x");

            // Wizard is looked up by name and created by reflection, then placed in Uninstall's
            // static wiz field before the core step runs.
            Type wizard = typeof(Uninstall).Assembly.GetType("Belrevex.Tools.Wizard");
            T.SetStatic(typeof(Uninstall), "wiz", Activator.CreateInstance(wizard, "BelvaTor Kaldır", null));
            string old = Environment.CurrentDirectory;
            // The working folder is switched so the install path resolves under work, and it is
            // restored in finally even if the step throws.
            Environment.CurrentDirectory = work;
            try { T.Call(typeof(Uninstall), "DoUninstallCore"); }
            finally { Environment.CurrentDirectory = old; }

            // The two program files and the native and web folders are gone; everything else
            // listed was kept.
            Assert.Equal(new[] { ".Data_Aktarim", "Data", "Data_onceki_20240101", "KURULUM_KULLANICISI.txt", "Yedekler" },
                Directory.GetFileSystemEntries(inst).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            Assert.True(File.Exists(Path.Combine(inst, "Data", "belvator.db")));
            // failed is a private static list and must hold nothing after the run.
            Assert.Empty((List<string>)typeof(Uninstall).GetField("failed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null));
        }
    }
}
