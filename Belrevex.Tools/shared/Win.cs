/*
 * Windows helpers shared by the updater, the backup tool and the uninstaller: a per-session
 * single-instance mutex, the processes whose executable lies under a folder (the current process
 * left out, subfolders included), ending a process, and reading a registry string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Belrevex.Tools
{
    /// <summary>
    /// A running process: its id and its executable's file name with extension, e.g.
    /// "BelvaTor.Desktop.exe".
    /// </summary>
    public sealed class ProcInfo
    {
        public int Pid;
        public string Name;
    }

    public static class Win
    {
        /// <summary>
        /// Kept for the life of the process, so the mutex is held until it exits.
        /// </summary>
        static Mutex held;

        /// <summary>
        /// True when this process now owns the named mutex, false when another process holds it.
        /// </summary>
        public static bool SingleInstance(string mutexName)
        {
            bool fresh;
            Mutex m = new Mutex(true, mutexName, out fresh);
            if (fresh) held = m; else m.Dispose();
            return fresh;
        }

        /// <summary>
        /// Every other process whose executable lies in dir or below it. Processes whose image
        /// cannot be read are skipped.
        /// </summary>
        public static List<ProcInfo> OwnedProcesses(string dir)
        {
            List<ProcInfo> list = new List<ProcInfo>();
            int self = Process.GetCurrentProcess().Id;
            string root = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self) continue;
                    string img = ImagePath(p);
                    if (img != null && img.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        list.Add(new ProcInfo { Pid = p.Id, Name = Path.GetFileName(img) });
                }
                catch { }
                finally { p.Dispose(); }
            }
            return list;
        }

        /// <summary>
        /// The executable's full path. Under Mono a .NET program's image is the runtime itself, so
        /// the program is the first .exe argument of its command line, taken against its working
        /// folder when relative.
        /// </summary>
        static string ImagePath(Process p)
        {
            string img = p.MainModule.FileName;
            string proc = "/proc/" + p.Id + "/";
            if (!Path.GetFileName(img).StartsWith("mono", StringComparison.Ordinal) || !File.Exists(proc + "cmdline")) return img;
            string[] args = File.ReadAllText(proc + "cmdline").Split('\0');
            for (int i = 1; i < args.Length; i++)
                if (args[i].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(Path.IsPathRooted(args[i]) ? args[i] : Path.Combine(Link(proc + "cwd"), args[i]));
            return img;
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buf, int size);

        static string Link(string path)
        {
            byte[] buf = new byte[4096];
            int n = readlink(path, buf, buf.Length);
            if (n <= 0) throw new IOException(path);
            return Encoding.UTF8.GetString(buf, 0, n);
        }

        /// <summary>
        /// Ends the process and waits briefly for it to exit. False when it could not be ended.
        /// </summary>
        public static bool Kill(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The string value, or null when the key or value is missing or cannot be read.
        /// </summary>
        public static string RegString(RegistryHive hive, RegistryView view, string subKey, string valueName)
        {
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey k = b.OpenSubKey(subKey))
                    return k == null ? null : k.GetValue(valueName) as string;
            }
            catch { return null; }
        }
    }
}
