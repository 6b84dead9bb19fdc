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
    /// 主程序与守护助手各把进程号记在数据目录的 guard.pid / watchdog.pid 里，
    /// 靠它判断对方是否还活着，所以守护助手只跑一个，也不会拉起第二个主程序。
    /// </summary>
    internal static class Watchdog
    {
        private const int CheckSeconds = 3;

        private static string WatchdogPidFile
        {
            get { return Path.Combine(Paths.DataDir, "watchdog.pid"); }
        }

        private static string MainPidFile
        {
            get { return Path.Combine(Paths.DataDir, "guard.pid"); }
        }

        public static int Run()
        {
            Log.Init(Paths.DataDir);
            if (IsRunning())
            {
                Log.Info("守护助手已在运行，本次启动放弃");
                return 0;
            }
            WritePid(WatchdogPidFile, Process.GetCurrentProcess().Id);
            Log.Info("守护助手启动 (pid " + Process.GetCurrentProcess().Id + ")");
            while (true)
            {
                if (File.Exists(Paths.ShutdownFlag))
                {
                    Log.Info("检测到退出标记，守护助手退出");
                    return 0;
                }
                if (!IsAlive(MainPidFile))
                {
                    Log.Warn("主程序不在运行，守护助手重新拉起");
                    WritePid(MainPidFile, Process.Start(new ProcessStartInfo(Paths.ExePath, "--autostart") { UseShellExecute = false }).Id);
                }
                Thread.Sleep(CheckSeconds * 1000);
            }
        }

        /// <summary>主程序启动时登记自己。</summary>
        public static void RecordMain()
        {
            WritePid(MainPidFile, Process.GetCurrentProcess().Id);
        }

        /// <summary>另一个守护助手是否在跑。</summary>
        public static bool IsRunning()
        {
            return IsAlive(WatchdogPidFile);
        }

        private static void WritePid(string path, int pid)
        {
            try { File.WriteAllText(path, pid.ToString()); }
            catch (Exception ex) { Log.Warn("写进程号失败: " + ex.Message); }
        }

        /// <summary>
        /// 文件里记的进程还活着，且是在写文件之前启动的（进程号被别的程序重用时启动时间会更晚）。
        /// 自己不算。
        /// </summary>
        private static bool IsAlive(string path)
        {
            try
            {
                int pid;
                if (!File.Exists(path) || !int.TryParse(File.ReadAllText(path).Trim(), out pid)) return false;
                if (pid == Process.GetCurrentProcess().Id) return false;
                using (Process p = Process.GetProcessById(pid))
                    return !p.HasExited && p.StartTime <= File.GetLastWriteTime(path).AddSeconds(2);
            }
            catch
            {
                return false;
            }
        }
    }
}
