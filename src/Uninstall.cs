/*
 * Carries out removal in a fixed order once the user has confirmed: both entry points show the
 * confirmation form and, only on OK, hand its two choices to Cleanup, the standalone one first
 * requiring the parent password. Cleanup writes the shutdown flag, ends other running instances,
 * removes auto-start entries, cleans or restores hosts, deletes data with optional keeping of
 * usage records, and collects a line per step into a report. The report is shown in a completion
 * dialog, after which a temporary batch script is launched to delete the install folder and the
 * process exits. An exception that escapes a step stops Cleanup, is logged and shown as a warning,
 * and no self-delete script is started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KidsPCGuard.Core;
using KidsPCGuard.UI;

namespace KidsPCGuard
{
    // 卸载流程
    // 1) 内置卸载（程序里点“卸载”）：确认页 → 清理 → 启动 bat 自删除 → 显示完成对话框。
    // 2) 独立卸载：先验证家长密码，再走同样的确认与清理。
    internal static class Uninstall
    {
        // 这里不再校验密码（由调用方负责）。
        // 点“卸载”不再直接清理：先弹确认对话框，让用户自己决定是否保留使用记录。
        public static void RunInteractive()
        {
            // The choices are read inside the using block, before the form is disposed; any result
            // other than OK returns with nothing changed.
            using (ConfirmUninstallDialog dlg = new ConfirmUninstallDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                Cleanup(dlg.KeepRecords, dlg.RestoreHosts);
            }
        }

        // 独立卸载器入口：先从零确认身份，再确认，再清。缺一步都不该动手。
        public static void RunStandalone()
        {
            // When Ask returns false the uninstall stops here, before the confirmation form is
            // shown.
            if (!PasswordDialog.Ask(null, "卸载 KidsPCGuard", "卸载需要家长密码。", true))
            {
                Log.Info("用户取消了卸载");
                return;
            }
            using (ConfirmUninstallDialog dlg = new ConfirmUninstallDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                Cleanup(dlg.KeepRecords, dlg.RestoreHosts);
            }
        }

        private static void Cleanup(bool keepRecords, bool restoreHosts)
        {
            string appDir = Paths.AppDir;
            string dataDir = Paths.DataDir;
            StringBuilder report = new StringBuilder();

            try
            {
                // 1) 标记“正式卸载”，阻止守护进程重新拉起。
                TryWrite(delegate { File.WriteAllText(Paths.ShutdownFlag, "1"); });
                Log.Info("卸载开始");

                // 2) 先结束本程序与守护进程的所有其他实例，再做别的清理。
                KillSelfAndSiblings();
                // Gives the ended processes a short moment before their auto-start entries and
                // files are removed.
                Thread.Sleep(600);

                // 3) 清除开机自启 + 独立守护计划任务
                AutoStart.RemoveAll();
                report.AppendLine("✔ 已移除开机自启与守护计划任务");

                // 4) 清理 hosts 里我们写的那一段（卸载时不该让用户上不了网）
                string hostsMsg = restoreHosts
                    ? HostsBlocker.RestoreOriginal()
                    : HostsBlocker.Remove().Message;
                report.AppendLine("✔ " + hostsMsg);

                // 5) 数据处理：可选择保留使用记录（导出到桌面 + 只删配置）或全部删除
                if (keepRecords)
                {
                    string exported = ExportRecords();
                    report.AppendLine("✔ 使用记录已备份到：" + exported);
                    // 只删配置与策略，usage 目录留着
                    DeleteExcept(new string[] { "usage" }, dataDir);
                }
                else
                {
                    DeleteExcept(new string[0], dataDir);
                    report.AppendLine("✔ 已删除全部配置与统计记录");
                }

                Log.Info("卸载清理完成");

                // 6) 自删除 + 报告
                ShowResultAndSelfDelete(report.ToString(), appDir);
            }
            catch (Exception ex)
            {
                Log.Error("卸载失败", ex);
                Msg.Warn(null, "卸载过程中出错", ex.Message);
            }
        }

        /// <summary>
        /// Runs a step whose failure must not stop the uninstall; every exception it throws is
        /// discarded.
        /// </summary>
        private static void TryWrite(Action a)
        {
            try { a(); } catch { }
        }

        // -------------------------------------------------------------------
        // 关进程 —— 结束所有同名实例，而不是只杀一个
        // -------------------------------------------------------------------
        private static void KillSelfAndSiblings()
        {
            int selfPid = Process.GetCurrentProcess().Id;

            string[] names = new string[] { "KidsPCGuard", "GuardWatchdog" };

            // 跳过本进程：卸载流程还要继续执行。
            // 用 PID 而不是进程名去跳过；进程名无法区分“我”和“别的实例”。
            foreach (string name in names)
            {
                Process[] procs;
                // If the process list for one name cannot be read, that name is skipped and the
                // other is still processed.
                try { procs = Process.GetProcessesByName(name); }
                catch { continue; }

                foreach (Process p in procs)
                {
                    try
                    {
                        // Continuing from inside the try still runs the finally block, so the
                        // Process object for this instance is disposed too.
                        if (p.Id == selfPid) continue;
                        // A process that has already exited or cannot be killed throws and is
                        // simply skipped.
                        p.Kill();
                        Log.Info("卸载时结束进程 " + name + " pid=" + p.Id);
                    }
                    catch { }
                    finally
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
        }

        // 把全部使用记录导出成桌面上的 CSV，前缀统一为 KidsPCGuard。
        private static string ExportRecords()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (string.IsNullOrEmpty(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // The file name carries the time to the minute, so a second export in the same
                // minute overwrites the first.
                string file = Path.Combine(desktop,
                    "KidsPCGuard-使用记录-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv");

                // 导出最近 180 天的数据
                DateTime to = DateTime.Today;
                // Going back 179 days from today gives 180 days including today: with to on day
                // 180, from is day 1.
                DateTime from = to.AddDays(-179);
                string csv = new StatsStore().ExportCsv(from, to);

                // 带 BOM 的 UTF-8，Excel 双击能正常显示中文
                File.WriteAllText(file, csv, new UTF8Encoding(true));
                return file;
            }
            catch (Exception ex)
            {
                Log.Warn("导出记录失败: " + ex.Message);
                // The returned text takes the place of the path in the report line.
                return "(导出失败，数据已随程序一并删除)";
            }
        }

        // 删除数据目录，但保留 keepDirs 里列出的子目录
        private static void DeleteExcept(string[] keepDirs, string dataDir)
        {
            try
            {
                if (!Directory.Exists(dataDir)) return;
                foreach (string file in Directory.GetFiles(dataDir))
                {
                    // Clearing attributes first lets read-only files be deleted; a file that still
                    // fails is left in place.
                    try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                    catch { }
                }
                foreach (string dir in Directory.GetDirectories(dataDir))
                {
                    bool keep = false;
                    foreach (string k in keepDirs)
                        if (string.Equals(Path.GetFileName(dir), k, StringComparison.OrdinalIgnoreCase))
                            keep = true;
                    if (keep) continue;
                    // Each kept-or-not decision is per subdirectory; a recursive delete that fails
                    // leaves that folder and moves on.
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("删除数据目录失败: " + ex.Message);
            }
        }

        // 启动对话框（先显示报告，让用户看到结果）-> 对话框关闭后再移除安装目录并退出
        // 通过一个临时 bat 脚本延迟删除（程序运行时无法删除自身）
        private static void ShowResultAndSelfDelete(string report, string installDir)
        {
            // 1. 弹出“卸载完成”对话框，让用户看到结果。
            using (UninstallDoneDialog box = new UninstallDoneDialog(report))
            {
                box.ShowDialog();
            }

            // 2. 对话框关闭后，生成并启动延迟自删除脚本
            string tempBat = Path.Combine(Path.GetTempPath(),
                "kg_uninstall_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bat");

            // 数据目录已在 DeleteExcept 里删除；这里删整个安装目录
            string bat = "@echo off\r\n"
                       + "chcp 65001 > nul\r\n"
                       + "title KidsPCGuard 卸载\r\n"
                       + "timeout /t 3 /nobreak > nul\r\n"
                       + "taskkill /f /im KidsPCGuard.exe > nul 2>&1\r\n"
                       + "timeout /t 2 /nobreak > nul\r\n"
                       + "rmdir /s /q \"" + installDir + "\"\r\n"
                       + "del /f /q \"" + tempBat + "\"\r\n"
                       + "exit\r\n";
            try
            {
                // cmd reads a batch file line by line in the console code page, and the chcp line
                // switches it to UTF-8 for every later line, so the script is written in UTF-8
                // (no BOM) and a non-ASCII install path reaches rmdir intact.
                File.WriteAllText(tempBat, bat, new UTF8Encoding(false));
                // start runs the script in its own minimized window, the empty quoted argument
                // being start's window title, so the outer cmd returns at once.
                ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c start \"\" /min \"" + tempBat + "\"");
                si.UseShellExecute = true;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                // The script starts after the done dialog is closed; its sleeps give this process
                // a few seconds to exit, and taskkill ends it if it is still running before rmdir
                // runs.
                Process.Start(si);
            }
            catch (Exception ex) { Log.Warn("自删除脚本启动失败: " + ex.Message); }

            // 3) 对话框关闭后退出本进程（安装目录将被 bat 删除）
            try { Application.Exit(); } catch { }
        }
    }
}
