using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using KidsPCGuard.Core;

namespace KidsPCGuard
{
    /// <summary>
    /// 守护助手（--watchdog）：每隔几秒看一眼主程序，没在跑就用 --autostart 拉起来；
    /// 看到退出标记（Paths.ShutdownFlag，家长正常退出或卸载时写）就自己退出。
    /// 同一时间只跑一个：自己的进程号记在数据目录的 watchdog.pid 里。
    /// </summary>
    internal static class Watchdog
    {
        private const int CheckSeconds = 3;

        private static string PidFile
        {
            get { return Path.Combine(Paths.DataDir, "watchdog.pid"); }
        }

        public static int Run()
        {
            Log.Init(Paths.DataDir);
            if (IsRunning())
            {
                Log.Info("守护助手已在运行，本次启动放弃");
                return 0;
            }
            int self = Process.GetCurrentProcess().Id;
            File.WriteAllText(PidFile, self.ToString());
            Log.Info("守护助手启动 (pid " + self + ")");
            try
            {
                while (true)
                {
                    if (File.Exists(Paths.ShutdownFlag))
                    {
                        Log.Info("检测到退出标记，守护助手退出");
                        return 0;
                    }
                    if (!IsMainRunning(self))
                    {
                        Log.Warn("主程序不在运行，守护助手重新拉起");
                        Process.Start(new ProcessStartInfo(Paths.ExePath, "--autostart") { UseShellExecute = false });
                    }
                    Thread.Sleep(CheckSeconds * 1000);
                }
            }
            finally
            {
                try { if (ReadPid() == self) File.Delete(PidFile); } catch { }
            }
        }

        /// <summary>另一个守护助手是否在跑（pid 文件里的进程还活着，且是本程序）。</summary>
        public static bool IsRunning()
        {
            int pid = ReadPid();
            if (pid <= 0 || pid == Process.GetCurrentProcess().Id) return false;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    return !p.HasExited && p.ProcessName == Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
                return false;
            }
        }

        private static int ReadPid()
        {
            try
            {
                int pid;
                return File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), out pid) ? pid : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>除自己以外还有没有同名进程（守护助手只有自己一个，其余就是主程序）。</summary>
        private static bool IsMainRunning(int self)
        {
            Process[] ps = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            bool found = false;
            foreach (Process p in ps)
            {
                if (p.Id != self) found = true;
                p.Dispose();
            }
            return found;
        }
    }
}
