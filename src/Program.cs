/*
 * Starts the program either in one of several single-purpose command-line modes or as the
 * long-running guard. Main checks each argument in turn, and the first flag that names a special
 * mode runs that mode and its result becomes the exit code. Otherwise RunMain takes a named mutex
 * so only one copy runs, loads the configuration, and runs the first-run wizard when needed. It
 * then starts the engine, the window, cloud sync and the optional local API and LAN board, and
 * runs the message loop until exit. The background services are kept in static fields so they stay
 * referenced for the life of the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using KidsPCGuard.Core;
using KidsPCGuard.UI;

namespace KidsPCGuard
{
    /// <summary>
    /// 程序入口。
    /// 命令行：
    ///   (无参数)            正常启动
    ///   --watchdog | -w     启动守护助手进程
    ///   --autostart         开机自启模式（不显示主窗口）
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Held from startup until RunMain's finally block, so a second launch sees the name as
        /// taken and exits.
        /// </summary>
        private static System.Threading.Mutex _appMutex;
        private static string _startPage;
        private static bool _startedByShell;
        private static LocalApiServer _localApi;
        private static LanBoardServer _lanBoard;
        private static SyncAgent _syncAgent;

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers are attached before any mode runs, so errors from the command-line
            // modes are also logged.
            Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            Native.DpiAwareness();

            // ----- 特殊模式 -----
            for (int i = 0; i < args.Length; i++)
            {
                // A null argument becomes an empty string so ToLowerInvariant cannot throw; flags
                // are matched case-insensitively.
                string a = (args[i] ?? "").ToLowerInvariant();
                switch (a)
                {
                    case "--watchdog":
                    case "-w":
                        return Watchdog.Run();
                    case "--selftest":
                    case "-t":
                        return SelfTest.Run(args);
                    case "--lint":
                    case "-l":
                        return UiLint.Run(args);
                    case "--setpassword":
                        // 命令行重置密码：
                        //   KidsPCGuard.exe --setpassword <新密码> [--hint <提示>]
                        return SetPasswordFromArgs(args, i);
                    case "--verify":
                    case "-v":
                        // 验证密码
                        return VerifyFromArgs(args, i);
                    case "--uninstall":
                    case "-u":
                        return RunStandaloneUninstall();
                    case "--version":
                        MessageBox.Show("KidsPCGuard " + UpdateService.CurrentVersion,
                            "版本", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 0;
                }
            }

            // Flags such as --autostart and --startpage match no case above, so they fall through
            // to the normal start, which reads them again.
            return RunMain(args);
        }

        private static int SetPasswordFromArgs(string[] args, int i)
        {
            // 命令行重置不问旧密码，所以只允许管理员（家长）来做；孩子的普通账户会被拒绝。
            if (!AutoStart.IsElevated)
            {
                try { Console.Error.WriteLine("重置密码需要以管理员身份运行。"); } catch { }
                return 1;
            }
            // The new password is the argument right after the flag; a missing one becomes "" and
            // is rejected by the length check below with exit code 2.
            string newPwd = (i + 1 < args.Length) ? args[i + 1] : "";
            if (newPwd.Length < 4)
            {
                try { Console.Error.WriteLine("密码至少 4 位。"); } catch { }
                return 2;
            }
            string hint = "";
            // The search for --hint starts after the password, and k + 1 < args.Length guarantees
            // a value follows. For example, with "--setpassword abcd --hint cat", i is 0, the
            // password is "abcd", and args[2] matches, so the hint is "cat".
            for (int k = i + 2; k + 1 < args.Length; k++)
            {
                if (string.Equals(args[k], "--hint", StringComparison.OrdinalIgnoreCase))
                {
                    hint = args[k + 1];
                    break;
                }
            }
            // Logging is set up here because this mode skips RunMain, where it is normally
            // initialised.
            Log.Init(Paths.DataDir);
            ConfigStore.Instance.SetPassword(newPwd, hint);
            Log.Info("密码已通过命令行重置");
            // Any exception from writing to the console is swallowed, so the exit code is still
            // returned.
            try { Console.WriteLine("OK"); } catch { }
            return 0;
        }

        private static int VerifyFromArgs(string[] args, int i)
        {
            string pwd = (i + 1 < args.Length) ? args[i + 1] : "";
            int freezeSeconds;
            // The freeze time reported by the store is not used; only the result reaches the
            // caller, as OK or FAIL and exit code 0 or 1.
            bool ok = ConfigStore.Instance.VerifyPassword(pwd, out freezeSeconds);
            try { Console.Out.WriteLine(ok ? "OK" : "FAIL"); } catch { }
            return ok ? 0 : 1;
        }

        /// <summary>
        /// 独立卸载进程。
        /// </summary>
        private static int RunStandaloneUninstall()
        {
            Log.Init(Paths.DataDir);
            Log.Info("独立卸载进程启动");
            Uninstall.RunStandalone();
            return 0;
        }

        private static int RunMain(string[] args)
        {
            bool createdNew;
            // The first instance creates and owns the mutex; a later launch gets createdNew false
            // and returns before the try, so the finally that releases it never runs there.
            _appMutex = new System.Threading.Mutex(true, "KidsPCGuard_App_v1", out createdNew);
            if (!createdNew)
            {
                // 已有实例在运行
                Log.Info("检测到已有实例在运行，本次启动放弃");
                return 0;
            }

            try
            {
                Log.Init(Paths.DataDir);
                Log.Enabled(true);
                Watchdog.RecordMain();

                // 清掉退出标记
                try
                {
                    // A leftover file from an earlier run is removed; a failure to delete it does
                    // not stop the start.
                    if (System.IO.File.Exists(Paths.ShutdownFlag))
                        System.IO.File.Delete(Paths.ShutdownFlag);
                }
                catch { }

                var store = ConfigStore.Instance;
                var cfg = store.Current;
                Log.Enabled(cfg.WriteLog);
                Log.Info("程序启动，模式=" + Environment.CommandLine);

                // 把"开机自启"开关状态同步到注册表
                if (cfg.AutoStart && !AutoStart.IsAutoStartSet())
                    AutoStart.SetAutoStart(true, AutoStart.IsElevated);

                // 守护任务：开关打开且有管理员权限时补装任务，并确保守护助手在运行
                if (cfg.WatchdogEnabled && AutoStart.IsElevated
                    && !AutoStart.IsWatchdogTaskInstalled())
                    AutoStart.SetWatchdogTask(true);
                // Runs whenever the switch is on, even without admin rights, unlike the task
                // install above.
                if (cfg.WatchdogEnabled)
                    AutoStart.EnsureWatchdogRunning();

                bool autoStart = false;
                string startPage = null;
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--autostart", StringComparison.OrdinalIgnoreCase))
                        autoStart = true;
                    if (i + 1 < args.Length && string.Equals(args[i], "--startpage", StringComparison.OrdinalIgnoreCase))
                        startPage = args[i + 1];
                }
                // Kept in static fields because the window and the tray context are built from
                // them further down.
                _startPage = startPage;
                _startedByShell = autoStart;

                // 第一次运行：引导家长设置密码
                if (!cfg.Initialized)
                {
                    using (FirstRunDialog dlg = new FirstRunDialog())
                    {
                        if (dlg.ShowDialog() != DialogResult.OK)
                        {
                            Log.Info("首次运行向导被取消，程序退出");
                            return 0;
                        }
                    }
                    // The wizard is expected to have saved new settings, so the store and config
                    // are read again before auto-start and the watchdog task are applied.
                    store = ConfigStore.Instance;
                    cfg = store.Current;
                    Log.Info("首次运行向导完成");
                    AutoStart.SetAutoStart(cfg.AutoStart, AutoStart.IsElevated);
                    if (cfg.AutoStart)
                        AutoStart.SetWatchdogTask(cfg.WatchdogEnabled);
                }

                var engine = new GuardEngine(store);
                engine.Start();

                var shell = new ShellForm(engine, _startPage);

                // Sync starts before the local API because _syncAgent is handed to it. If
                // SyncAgent's constructor threw, the field is still null when the API is built.
                StartCloudSync(engine, store, shell);

                if (cfg.LocalApiEnabled)
                    StartLocalApi(engine, store, shell);
                if (cfg.LanBoardEnabled)
                    StartLanBoard(engine, store, shell);

                // 延后 8 秒再确认一次守护助手是否在运行
                bool watchdogNeeded = cfg.WatchdogEnabled;
                // The captured local copy of the switch is checked on a pool thread after 8
                // seconds; errors there are ignored.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    System.Threading.Thread.Sleep(8000);
                    try
                    {
                        if (watchdogNeeded)
                            AutoStart.EnsureWatchdogRunning();
                    }
                    catch { }
                });

                // Blocks until the message loop ends; the mutex is released only after this
                // returns.
                Application.Run(new TrayOnlyContext(shell, _startedByShell));
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("主程序异常退出", ex);
                // The full ToString adds the stack trace; it is wrapped separately so a logging
                // failure cannot hide the error dialog.
                try { Log.Error("堆栈: " + ex.ToString()); } catch { }
                try
                {
                    MessageBox.Show(
                        "程序遇到问题需要关闭：\r\n\r\n" + ex.Message +
                        "\r\n\r\n详细信息已写入日志目录：" + Paths.LogDir,
                        "KidsPCGuard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
                return 1;
            }
            finally
            {
                if (_appMutex != null)
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex, so it is
                    // guarded; Dispose still runs.
                    try { _appMutex.ReleaseMutex(); } catch { }
                    _appMutex.Dispose();
                }
            }
        }

        /// <summary>
        /// 启动云同步代理。
        /// </summary>
        private static void StartCloudSync(GuardEngine engine, ConfigStore store, ShellForm shell)
        {
            try
            {
                // Any exception here is logged and the program keeps running without cloud sync.
                _syncAgent = new SyncAgent(engine, store, shell, null);
                _syncAgent.Start();
            }
            catch (Exception ex)
            {
                Log.Error("启动云同步代理失败", ex);
            }
        }

        private static void StartLocalApi(GuardEngine engine, ConfigStore store, ShellForm shell)
        {
            try
            {
                int port = store.Current.LocalApiPort;
                _localApi = new LocalApiServer(engine, store, shell, port, _syncAgent);
                _localApi.Start();
            }
            catch (Exception ex)
            {
                Log.Error("启动本机管理 API 失败", ex);
            }
        }

        private static void StartLanBoard(GuardEngine engine, ConfigStore store, ShellForm shell)
        {
            try
            {
                AppConfig c = store.Current;
                // Read only for the clash check below; it is compared even when the local API is
                // turned off.
                int port = c.LocalApiPort;
                int boardPort = c.LanBoardPort;
                // A port outside 1024 to 65535 falls back to the default. For example,
                // LanBoardPort 80 becomes LanBoardServer.DefaultPort.
                if (boardPort < 1024 || boardPort > 65535) boardPort = LanBoardServer.DefaultPort;
                // Two servers cannot share one port, so a clash leaves the board off and logs the
                // reason.
                if (boardPort == port)
                {
                    Log.Error("局域网看板未启动：端口 " + boardPort + " 与本机管理 API 相同，请把 LanBoardPort 改成别的值", null);
                    return;
                }
                _lanBoard = new LanBoardServer(engine, store, shell, boardPort);
                _lanBoard.Start();
            }
            catch (Exception ex)
            {
                Log.Error("启动局域网看板失败", ex);
            }
        }

        /// <summary>
        /// Exceptions on the UI thread land here, so the message loop keeps running after the
        /// warning instead of ending the process.
        /// </summary>
        private static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Log.Error("界面线程异常", e.Exception);
            try
            {
                MessageBox.Show("界面出现异常，已记录到日志：\r\n" + e.Exception.Message,
                    "KidsPCGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case ex is null and only the
            // message is logged.
            Exception ex = e.ExceptionObject as Exception;
            Log.Error("未处理异常", ex);
        }

        /// <summary>
        /// Shows the main window at startup only when it was not started with --autostart.
        /// </summary>
        private sealed class TrayOnlyContext : ApplicationContext
        {
            public TrayOnlyContext(Form main, bool hideMain)
            {
                if (hideMain)
                {
                    // Creates the form's handle without showing it. MainForm stays unset, so the
                    // window stays hidden and closing it does not end the message loop.
                    main.CreateControl();
                }
                else
                {
                    // As MainForm, the form is shown when Application.Run starts, and closing it
                    // ends the message loop.
                    MainForm = main;
                }
            }
        }
    }
}
