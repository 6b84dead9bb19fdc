using System;
using System.Diagnostics;
using System.IO;
using KidsPCGuard.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KidsPCGuard.Tests
{
    /// <summary>Each test starts from an empty data folder (Paths.DataDir beside the test assembly).</summary>
    internal static class Fixture
    {
        public static ConfigStore FreshStore()
        {
            if (Directory.Exists(Paths.DataDir))
            {
                foreach (string f in Directory.GetFiles(Paths.DataDir)) File.Delete(f);
                foreach (string d in Directory.GetDirectories(Paths.DataDir)) Directory.Delete(d, true);
            }
            PasswordFailures.Reset();
            return new ConfigStore();
        }

        /// <summary>
        /// Runs KidsPCGuard.exe as the program runs (under Mono off Windows) and returns its exit code;
        /// off Windows, user runs it under that account (runuser, with /tmp as its home).
        /// </summary>
        public static int RunProgram(string args, out string output, string user = null)
        {
            string exe = Path.Combine(Paths.AppDir, "KidsPCGuard.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo psi = new ProcessStartInfo(windows ? exe : "mono", windows ? args : "\"" + exe + "\" " + args);
            if (user != null) psi = new ProcessStartInfo("runuser", "-u " + user + " -- env HOME=/tmp mono " + psi.Arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Paths.AppDir;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(60000);
                return p.ExitCode;
            }
        }
    }
}
