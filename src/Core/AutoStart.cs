using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 开机自启（注册表 Run 键，提权时写 HKLM，否则写 HKCU）与登录时启动的守护计划任务（schtasks）。
    /// 这里的方法都不往外抛：失败只记日志并返回 false。
    /// </summary>
    internal static class AutoStart
    {
        /// <summary>
        /// The same value name is used in both HKLM and HKCU, so a check or delete can target
        /// either hive.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "KidsPCGuard";
        public const string WatchdogTaskName = "KidsPCGuard-Watchdog";

        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }
        }

        private static string RunCommand
        {
            // The path is quoted so a space in the install folder does not split the command. The
            // --autostart argument marks launches that come from the Run value.
            get { return "\"" + Paths.ExePath + "\" --autostart"; }
        }

        public static bool IsAutoStartSet()
        {
            // Either hive counts. A value left in one hive after switching scope still reads as
            // enabled.
            return HasRunValue(Registry.LocalMachine) || HasRunValue(Registry.CurrentUser);
        }

        private static bool HasRunValue(RegistryKey root)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(RunKey, false))
                    return k != null && k.GetValue(RunValue) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>注册或取消开机自启。取消时两处都清掉。</summary>
        public static bool SetAutoStart(bool enable, bool machineWide)
        {
            try
            {
                if (!enable)
                {
                    DeleteRunValue(Registry.CurrentUser);
                    // The HKLM value is only touched when elevated. Unelevated, a machine-wide
                    // entry stays in place and this still returns true.
                    if (IsElevated) DeleteRunValue(Registry.LocalMachine);
                    Log.Info("已取消开机自启");
                    return true;
                }
                RegistryKey root = machineWide ? Registry.LocalMachine : Registry.CurrentUser;
                // CreateSubKey opens the key for writing, creating it if needed. Writing HKLM
                // without elevation throws and ends up returning false.
                using (RegistryKey k = root.CreateSubKey(RunKey))
                    k.SetValue(RunValue, RunCommand);
                Log.Info("已注册开机自启（" + (machineWide ? "全局" : "当前用户") + "）");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("设置开机自启失败: " + ex.Message);
                return false;
            }
        }

        private static void DeleteRunValue(RegistryKey root)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(RunKey, true))
                    if (k != null) k.DeleteValue(RunValue, false);
            }
            catch (Exception ex)
            {
                Log.Warn("删除自启项失败: " + ex.Message);
            }
        }

        public static bool IsWatchdogTaskInstalled()
        {
            return Schtasks("/Query /TN \"" + WatchdogTaskName + "\"") == 0;
        }

        /// <summary>创建（登录时以最高权限启动守护助手）或删除守护计划任务。</summary>
        public static bool SetWatchdogTask(bool enable)
        {
            if (!enable) return RemoveWatchdogTask();
            // The inner quotes are escaped as \" because the whole /TR value is itself wrapped in
            // quotes on the schtasks command line.
            string tr = "\\\"" + Paths.ExePath + "\\\" --watchdog";
            // /F replaces an existing task of the same name, so calling this again overwrites
            // instead of failing.
            bool ok = Schtasks("/Create /F /TN \"" + WatchdogTaskName + "\" /SC ONLOGON /RL HIGHEST /TR \"" + tr + "\"") == 0;
            if (ok) Log.Info("守护计划任务已创建"); else Log.Warn("守护计划任务创建失败");
            return ok;
        }

        public static bool RemoveWatchdogTask()
        {
            // A task that does not exist counts as removed. A failed query (-1) takes this path
            // too.
            if (!IsWatchdogTaskInstalled()) return true;
            bool ok = Schtasks("/Delete /F /TN \"" + WatchdogTaskName + "\"") == 0;
            if (ok) Log.Info("守护计划任务已删除"); else Log.Warn("守护计划任务删除失败");
            return ok;
        }

        /// <summary>守护助手没在跑就拉起一个。</summary>
        public static void EnsureWatchdogRunning()
        {
            try
            {
                if (Watchdog.IsRunning()) return;
                Process.Start(new ProcessStartInfo(Paths.ExePath, "--watchdog") { UseShellExecute = false });
                Log.Info("已启动守护助手");
            }
            catch (Exception ex)
            {
                Log.Warn("启动守护助手失败: " + ex.Message);
            }
        }

        /// <summary>卸载用：自启项和计划任务一起清掉。</summary>
        public static void RemoveAll()
        {
            // When disabling, the machineWide argument is ignored.
            SetAutoStart(false, false);
            RemoveWatchdogTask();
        }

        /// <summary>运行 schtasks.exe，返回退出码；跑不起来或超时返回 -1。</summary>
        private static int Schtasks(string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both redirected streams are drained before waiting, so schtasks does not
                    // stall on a full output pipe.
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    // Waits 15 s at most. A timeout reports -1, the same as a start failure.
                    if (!p.WaitForExit(15000)) return -1;
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("调用 schtasks 失败: " + ex.Message);
                return -1;
            }
        }
    }
}
