using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

// The uninstaller test changes the working folder and the updater tests set the process-wide
// certificate check, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tools.Tests
{
    static class T
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "tools_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static object Call(Type t, string name, params object[] args)
        {
            try { return t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static void SetStatic(Type t, string name, object value)
        {
            t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        /// <summary>Runs a program of the suite under mono and returns its exit code.</summary>
        public static int RunMono(string exe, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
            {
                p.WaitForExit(60000);
                return p.ExitCode;
            }
        }
    }
}
