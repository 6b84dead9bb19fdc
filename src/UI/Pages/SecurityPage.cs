/*
 * Builds a scrolling settings page of six stacked cards and keeps its switches, steppers and
 * status labels in step with the shared configuration store. Each user change goes through a
 * handler that may ask for confirmation or the parental password. The handler then writes the
 * config through _store.Mutate or an AutoStart call and calls Load, which rereads _store.Current
 * and resets the controls. Load raises _loading while it assigns values, so the toggle handlers it
 * sets off return early instead of saving again. Cards are created with zero width, and LayoutAll
 * sizes them on every resize and at the end of every Load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    /// <summary>
    /// 安全页：密码管理、开机自启、守护拉起、冻结与严格度、卸载
    /// </summary>
    internal sealed class SecurityPage : PageBase
    {
        private readonly GuardEngine _engine;
        /// <summary>
        /// Source of truth for every control on the page: Load reads _store.Current, and each
        /// handler writes back through _store.Mutate or a store method before reloading.
        /// </summary>
        private readonly ConfigStore _store;

        private ToggleSwitch _autoStart;
        private ToggleSwitch _watchdog;
        private ToggleSwitch _balloon;
        private ToggleSwitch _sound;
        private ToggleSwitch _strict;
        private Stepper _freezeSeconds;
        private Stepper _maxFailures;
        private Label _adminState;
        private Label _runKeyState;
        private Label _taskState;
        private Label _hintState;
        private Label _installState;

        /// <summary>私有云同步（默认关闭）</summary>
        private ToggleSwitch _cloud;
        private Label _cloudState;

        /// <summary>局域网只读看板（默认关闭）</summary>
        private ToggleSwitch _lan;
        private Label _lanState;

        /// <summary>LAN 开放时段（默认关闭 = 全天；打开前先填好起止时间）</summary>
        private ToggleSwitch _lanWindow;
        private Stepper _lanFrom;
        private Stepper _lanTo;

        /// <summary>
        /// True only while the page assigns control values itself (in Load and in the revert
        /// paths). The toggle handlers built by AddToggle, and SaveLanWindow, check it so that
        /// programmatic assignments are not treated as user edits.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Filled at the end of the constructor with the three buttons of the uninstall card, in
        /// display order. LayoutAll hands the list to Theme.LayoutButtonRow on every layout pass.
        /// </summary>
        private readonly List<FlatButton> _uninstallRow = new List<FlatButton>();

        public override string Title
        {
            get { return "安全与密码"; }
        }

        public SecurityPage(GuardEngine engine)
        {
            _engine = engine;
            _store = engine.Store;
            AutoScroll = true;

            var title = new Label
            {
                Text = "安全与密码",
                Font = Theme.H1,
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            title.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(title);

            var sub = new Label
            {
                Text = "这些设置决定孩子能不能绕过管控。密码错误多次后会自动冻结，卸载也必须先过密码。",
                Font = Theme.Small,
                ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            sub.SetBounds(0, 38, 780, 24);
            Body.Controls.Add(sub);

            // Running vertical offset: each NewCard call returns the next free y through its out
            // parameter, so the cards stack without hard-coded tops.
            int y = 64;
            // Passing y as both input and out parameter advances it: the card starts at 64 and y
            // becomes 64 + 276 + 16 = 356 for card2.
            var card1 = NewCard(0, y, 0, 276, "家长密码", out y);
            AddRow(card1, "修改密码", "更换后旧密码立即失效，忘记后需要重装程序。", 56, () => ChangePassword());
            AddRow(card1, "密码提示", "会显示在输入框下方，孩子看得到、密码看不到。", 118, () => ChangeHint());
            _hintState = new Label
            {
                Font = Theme.Small,
                ForeColor = Theme.Accent,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            // Placed at x = 450, to the right of the row's "修改" button. Because its left edge is
            // neither 22 nor 78, LayoutAll leaves its width at 300.
            _hintState.SetBounds(450, 120, 300, 20);
            card1.Controls.Add(_hintState);
            AddRow(card1, "连续输错几次后冻结", "冻结时间按 30 秒 → 1 分钟 → 2 分钟翻倍，防止暴力试密码。", 180, null);
            _maxFailures = new Stepper(3, 1, 10, 1, "次")
            {
                Caption = "连续输错几次后冻结（次）"
            };
            _maxFailures.SetBounds(620, 172, 160, 38);
            // Any stepper change saves all five tuning values together. Load sets the steppers
            // through SetValueSilent rather than the _loading flag that guards the toggles.
            _maxFailures.ValueChanged += delegate { SaveTuning(); };
            card1.Controls.Add(_maxFailures);
            // The row's description label starts at x = 22 and is 700 wide, so it overlaps the
            // stepper at x = 620. Bringing the stepper to the front keeps it clickable.
            _maxFailures.BringToFront();
            AddRow(card1, "单次冻结时长", "指数退避的起始值。", 226, null);
            _freezeSeconds = new Stepper(30, 5, 300, 5, "秒")
            {
                Caption = "单次冻结时长（秒）"
            };
            _freezeSeconds.SetBounds(620, 218, 160, 38);
            _freezeSeconds.ValueChanged += delegate { SaveTuning(); };
            card1.Controls.Add(_freezeSeconds);
            _freezeSeconds.BringToFront();

            int y2;
            // card2 starts at 356 and hands 356 + 268 + 16 = 640 to card3; the later cards
            // continue the same chain through y3, y4 and y5.
            var card2 = NewCard(0, y, 0, 268, "开机自启与防卸载", out y2);
            _autoStart = AddToggle(card2, "开机自动启动",
                "注册表 Run 键，用户登录后自动在后台运行。",
                56, () => ApplyAutoStart());
            _runKeyState = NewStateLabel(card2, 100, 760);
            _watchdog = AddToggle(card2, "守护进程（推荐开启）",
                "计划任务常驻，主程序被强制结束时会在几秒内自动拉起，并校验 hosts 拦截有没有被改回去。",
                132, () => ApplyWatchdog());
            _taskState = NewStateLabel(card2, 176, 760);
            _adminState = NewStateLabel(card2, 208, 760);
            _adminState.Font = Theme.Small;
            _adminState.ForeColor = Theme.TextMuted;
            _adminState.Height = 56;
            _adminState.Text = "";
            // Text is filled in by Load from Paths.AppDir and Paths.DataDir, not here.
            _installState = NewStateLabel(card2, 232, 760);
            _installState.Font = Theme.Small;
            _installState.ForeColor = Theme.TextMuted;

            int y3;
            var card3 = NewCard(0, y2, 0, 212, "提示方式", out y3);
            _balloon = AddToggle(card3, "右下角气泡提醒",
                "到点、休息、跨天时弹一条系统通知。", 56, () => SaveTuning());
            _sound = AddToggle(card3, "提示音",
                "提醒时播放一声系统提示音。", 110, () => SaveTuning());
            _strict = AddToggle(card3, "严格模式",
                "到时和休息界面完全不可绕过，锁屏倒计时结束必定锁屏。", 164, () => SaveTuning());

            int y4;
            var card4 = NewCard(0, y3, 0, 236, "云同步（数据上云）", out y4);
            _cloud = AddToggle(card4, "允许统计数据上云（默认关闭）",
                "只上传聚合统计（每日总时长、应用分类排行），窗口标题与网址永不出本机。",
                56, () => ApplyCloudSync());
            _cloudState = NewStateLabel(card4, 104, 760);
            _cloudState.Height = 96;

            int y5;
            var card5 = NewCard(0, y4, 0, 380, "局域网只读看板", out y5);
            _lan = AddToggle(card5, "允许同一 WiFi 下免登录查看（默认关闭）",
                "只读、只给时长数字：手机上看得到用量，但改不了任何设置。",
                56, () => ApplyLanBoard());
            _lanWindow = AddToggle(card5, "只在指定时段开放（默认关闭 = 全天）",
                "开启后，只有下面的时间段内能打开看板，其余时间连数字也读不到。",
                116, () => SaveLanWindow());
            AddRow(card5, "开放起始时间", "整点。起始 > 结束表示跨零点（例如 20 点到 7 点）。", 168, null);
            // Whole hours from 0 to 24; SaveLanWindow multiplies by 60, so 24 is stored as 1440.
            _lanFrom = new Stepper(20, 0, 24, 1, "点")
            {
                Caption = "开放起始时间（点）"
            };
            _lanFrom.SetBounds(620, 160, 160, 38);
            // Unlike the tuning steppers, SaveLanWindow checks _loading itself, because these
            // steppers are not created through AddToggle.
            _lanFrom.ValueChanged += delegate { SaveLanWindow(); };
            card5.Controls.Add(_lanFrom);
            _lanFrom.BringToFront();
            AddRow(card5, "开放结束时间", "到点即关闭（不含这一分钟）。", 220, null);
            _lanTo = new Stepper(22, 0, 24, 1, "点")
            {
                Caption = "开放结束时间（点）"
            };
            _lanTo.SetBounds(620, 212, 160, 38);
            _lanTo.ValueChanged += delegate { SaveLanWindow(); };
            card5.Controls.Add(_lanTo);
            _lanTo.BringToFront();
            _lanState = NewStateLabel(card5, 268, 760);
            _lanState.Height = 100;

            int y6;
            var card6 = NewCard(0, y5, 0, 168, "卸载程序", out y6);
            var note = new Label
            {
                Text = "卸载需要家长密码。卸载会一并清除：开机自启、守护计划任务、hosts 拦截规则、全部配置与统计记录。",
                Font = Theme.Small,
                ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            note.SetBounds(22, 58, 700, 40);
            card6.Controls.Add(note);
            var bOpenData = new FlatButton
            {
                Text = "打开数据目录",
                Fill = Theme.Surface, TextColor = Theme.Text,
                Outline = true, OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover,
                PressFill = Theme.SurfacePress
            };
            // OpenPath creates the directory if it is missing before opening it, so the button
            // also works on a fresh install.
            bOpenData.Click += delegate { OpenPath(Paths.DataDir); };
            card6.Controls.Add(bOpenData);
            var bOpenLog = new FlatButton
            {
                Text = "打开日志目录",
                Fill = Theme.Surface, TextColor = Theme.Text,
                Outline = true, OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover,
                PressFill = Theme.SurfacePress
            };
            bOpenLog.Click += delegate { OpenPath(Paths.LogDir); };
            card6.Controls.Add(bOpenLog);
            var bUninstall = new FlatButton
            {
                Text = "卸载 KidsPCGuard…",
                Fill = Theme.Danger,
                HoverFill = ColorTranslator.FromHtml("#C53333"),
                PressFill = ColorTranslator.FromHtml("#A82B2B")
            };
            bUninstall.Click += delegate { DoUninstall(); };
            card6.Controls.Add(bUninstall);
            _uninstallRow.Add(bOpenData);
            _uninstallRow.Add(bOpenLog);
            _uninstallRow.Add(bUninstall);

            // Widths depend on ContentWidth, so every resize re-runs the layout pass.
            Resize += delegate { LayoutAll(); };
        }

        /// <summary>
        /// Adds an empty card with a heading to Body and reports where the next card should start.
        /// Every caller passes w = 0, leaving LayoutAll to set the width.
        /// </summary>
        private CardPanel NewCard(int x, int y, int w, int h, string title, out int nextY)
        {
            var card = new CardPanel();
            card.SetBounds(x, y, w, h);
            Body.Controls.Add(card);
            var head = new Label
            {
                Text = title,
                Font = Theme.H3,
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            head.SetBounds(22, 18, 600, 24);
            card.Controls.Add(head);
            // Leaves a 16-pixel gap below the card, e.g. y = 640, h = 212 gives nextY = 868.
            nextY = y + h + 16;
            return card;
        }

        /// <summary>
        /// Adds a two-line row of title and description at the given top inside the card. When
        /// onClick is given it also adds a "修改" button; rows passed null get a stepper placed
        /// beside them by the caller.
        /// </summary>
        private void AddRow(Control parent, string title, string desc, int y, Action onClick)
        {
            var t = new Label
            {
                Text = title,
                Font = Theme.Body,
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            t.SetBounds(22, y, 360, 22);
            parent.Controls.Add(t);
            var d = new Label
            {
                Text = desc,
                Font = Theme.Tiny,
                ForeColor = Theme.TextFaint,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            d.SetBounds(22, y + 22, 700, 18);
            parent.Controls.Add(d);
            // A null onClick means the row has no button.
            if (onClick != null)
            {
                var b = new FlatButton
                {
                    Text = "修改",
                    Fill = Theme.Surface, TextColor = Theme.Accent,
                    Outline = true, OutlineColor = ColorTranslator.FromHtml("#C3D4F8"),
                    HoverFill = Theme.AccentSoft, PressFill = Theme.AccentSoft
                };
                b.SetBounds(360, y - 2, 72, 32);
                b.Click += delegate { onClick(); };
                parent.Controls.Add(b);
                // The title label spans x 22 to 382 and the button starts at 360, so the button
                // must sit on top to receive clicks in the overlap.
                b.BringToFront();
            }
        }

        /// <summary>
        /// Adds a switch with a title and description to its right and returns the switch. The
        /// change callback is skipped while _loading is set, so Load can assign Value without
        /// saving again or showing prompts.
        /// </summary>
        private ToggleSwitch AddToggle(Control parent, string title, string desc, int y, Action onChange)
        {
            var sw = new ToggleSwitch();
            sw.SetBounds(22, y, 44, 24);
            parent.Controls.Add(sw);
            var t = new Label
            {
                Text = title,
                Font = Theme.Body,
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            t.SetBounds(78, y - 1, 400, 24);
            parent.Controls.Add(t);
            var d = new Label
            {
                Text = desc,
                Font = Theme.Tiny,
                ForeColor = Theme.TextFaint,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            d.SetBounds(78, y + 22, 780, 18);
            parent.Controls.Add(d);
            // A null onChange leaves the switch purely visual.
            sw.ValueChanged += delegate
            {
                if (_loading)
                {
                    return;
                }
                if (onChange != null)
                {
                    onChange();
                }
            };
            return sw;
        }

        /// <summary>
        /// State labels start at x = 78, aligned with toggle titles, so LayoutAll widens them to
        /// ContentWidth − 102 whatever width is passed here.
        /// </summary>
        private Label NewStateLabel(Control parent, int y, int w)
        {
            var l = new Label
            {
                Text = "",
                Font = Theme.Small,
                ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            l.SetBounds(78, y, w, 20);
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The page has no state of its own beyond the store, so refreshing just rereads it.
        /// </summary>
        public override void RefreshView()
        {
            Load();
        }

        /// <summary>
        /// Copies the stored config and the live system state (auto-start entry, watchdog task,
        /// elevation) into the controls. The try/finally clears _loading even if a status query
        /// throws, so the switches never stay muted.
        /// </summary>
        private void Load()
        {
            _loading = true;
            try
            {
                AppConfig c = _store.Current;
                _autoStart.Value = c.AutoStart;
                _watchdog.Value = c.WatchdogEnabled;
                _balloon.Value = c.BalloonNotify;
                _sound.Value = c.SoundNotify;
                _strict.Value = c.StrictMode;
                // SetValueSilent is used here rather than Value, so that setting the stepper does
                // not run SaveTuning while loading.
                _maxFailures.SetValueSilent(c.MaxPasswordFailuresBeforeFreeze);
                _freezeSeconds.SetValueSilent(c.WrongPasswordFreezeSeconds);
                _hintState.Text = string.IsNullOrEmpty(c.PasswordHint) ? "（未设置）" : "当前：" + c.PasswordHint;
                _hintState.ForeColor = string.IsNullOrEmpty(c.PasswordHint) ? Theme.TextFaint : Theme.Accent;
                // The auto-start label reflects what AutoStart reports now, not the stored
                // AutoStart flag, so a switch and its status line can disagree.
                _runKeyState.Text = AutoStart.IsAutoStartSet()
                    ? "✔ 自启已注册（" + (AutoStart.IsElevated ? "全局" : "当前用户") + "）"
                    : "✖ 自启未注册";
                _runKeyState.ForeColor = AutoStart.IsAutoStartSet() ? Theme.Success : Theme.Warn;
                _taskState.Text = AutoStart.IsWatchdogTaskInstalled()
                    ? "✔ 守护计划任务已创建：KidsPCGuard-Watchdog"
                    : "✖ 守护计划任务不存在（需要管理员权限才能创建）";
                _taskState.ForeColor = AutoStart.IsWatchdogTaskInstalled() ? Theme.Success : Theme.Warn;
                _adminState.Text = AutoStart.IsElevated
                    ? "当前以管理员身份运行，hosts 拦截、锁屏、结束高权限程序均可正常工作。"
                    : "⚠ 当前不是管理员身份：hosts 拦截无法写入，部分程序可能杀不掉。请重新运行安装包或右键「以管理员身份运行」。";
                _adminState.ForeColor = AutoStart.IsElevated ? Theme.TextMuted : Theme.Warn;
                _installState.Text = "安装位置：" + Paths.AppDir + "　|　数据位置：" + Paths.DataDir;

                _cloud.Value = c.CloudSyncEnabled;
                _cloudState.Text = CloudSummary(c);
                _cloudState.ForeColor = c.CloudSyncEnabled ? Theme.Success : Theme.TextMuted;

                _lan.Value = c.LanBoardEnabled;
                // A window counts as set only when both ends are non-negative; SaveLanWindow
                // writes -1 for both when the window is switched off.
                bool restricted = c.LanBoardOpenFrom >= 0 && c.LanBoardOpenTo >= 0;
                _lanWindow.Value = restricted;
                // When no window is stored the steppers show 20 and 22 as starting values, but
                // these are not saved until the window switch is turned on.
                _lanFrom.SetValueSilent(restricted ? HourOf(c.LanBoardOpenFrom, 20) : 20);
                _lanTo.SetValueSilent(restricted ? HourOf(c.LanBoardOpenTo, 22) : 22);
                // Hour steppers are only editable while the window switch is on.
                _lanFrom.Enabled = restricted;
                _lanTo.Enabled = restricted;
                _lanState.Text = LanSummary(c);
                _lanState.ForeColor = c.LanBoardEnabled ? Theme.Accent : Theme.TextMuted;
            }
            finally
            {
                _loading = false;
            }
            // Labels created or retexted above get their widths recomputed here.
            LayoutAll();
        }

        /// <summary>
        /// Writes the two stepper values and the balloon, sound and strict switches to the config
        /// in one mutation, then reloads.
        /// </summary>
        private void SaveTuning()
        {
            // The values are read into locals first so the mutation callback does not touch
            // controls.
            int failures = _maxFailures.Value;
            int freeze = _freezeSeconds.Value;
            bool balloon = _balloon.Value;
            bool sound = _sound.Value;
            bool strict = _strict.Value;
            _store.Mutate(delegate(AppConfig c)
            {
                c.MaxPasswordFailuresBeforeFreeze = failures;
                c.WrongPasswordFreezeSeconds = freeze;
                c.BalloonNotify = balloon;
                c.SoundNotify = sound;
                c.StrictMode = strict;
            });
            // Reloading refreshes the status labels that depend on the config.
            Load();
        }

        // ---------------------------------------------------------------
        // 云同步 / LAN 看板
        // ---------------------------------------------------------------

        /// <summary>把云同步的当前状态摘成三行讲清楚（不露令牌本体）。</summary>
        private static string CloudSummary(AppConfig c)
        {
            // Number of queued uploads waiting in the data directory, shown on the first line.
            int pending = SyncAgent.PendingCount(Paths.DataDir);
            string status = c.CloudSyncEnabled ? "已开启" : "已关闭";
            // Only whether a device token exists is shown, never the token.
            string paired = string.IsNullOrEmpty(c.CloudDeviceToken) ? "未绑定" : "已绑定";
            string line1 = "状态：" + status + "　云端：" + CloudShort(c.CloudSyncUrl) + "　绑定：" + paired
                         + "　待补传：" + pending + " 份";
            string line2 = c.CloudSyncEnabled
                ? "最近上报：" + SyncAgent.DescribeTime(c.CloudLastSyncAt)
                    + "　只上传聚合统计，窗口标题与网址永不出本机。"
                : "本机数据全部保留在本地，不上传任何内容；开启需要家长密码。";
            // When sync is on but no token is stored, the third line gives pairing instructions;
            // otherwise it describes what remote viewing offers.
            string line3 = c.CloudSyncEnabled && string.IsNullOrEmpty(c.CloudDeviceToken)
                ? "绑定：在「关于 → 打开管理端」生成配对码，用家长微信小程序输入即可。"
                : "小程序可远程查看概览、加时 / 解除今天 / 锁屏；断网时数据在本机排队，联网自动补传。";
            return line1 + Environment.NewLine + line2 + Environment.NewLine + line3;
        }

        /// <summary>去掉协议头和末尾的斜杠，方便家长一眼看清云端地址。</summary>
        private static string CloudShort(string url)
        {
            string s = (url ?? "").Trim();
            if (s.Length == 0)
            {
                return "未配置";
            }
            int scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                s = s.Substring(scheme + 3);
            }
            return s.TrimEnd('/');
        }

        /// <summary>
        /// Handles the cloud switch. Turning it off needs no password; turning it on requires the
        /// parental password, and declining restores the switch from the stored value.
        /// </summary>
        private void ApplyCloudSync()
        {
            bool want = _cloud.Value;
            AppConfig c = _store.Current;
            // If the switch already matches the config there is nothing to save; Load just resyncs
            // the labels.
            if (want == c.CloudSyncEnabled)
            {
                Load();
                return;
            }
            if (!want)
            {
                _store.Mutate(delegate(AppConfig x) { x.CloudSyncEnabled = false; });
                Load();
                Msg.Info(this, "已关闭", "数据上云已关闭，本机不再向云端发送任何内容。\n已上传的历史数据请在云端侧删除。");
                return;
            }
            // An empty sync URL only triggers a notice; it does not stop the switch being turned
            // on.
            if (string.IsNullOrEmpty(c.CloudSyncUrl))
            {
                Msg.Info(this, "云同步",
                    "云端地址是空的。\n新装的机器默认指向 https://sync.example/kgc，若这里为空说明配置被手动清过 ——\n"
                    + "现在开启也不会真正上报：数据会先在本机排队。");
            }
            if (!PasswordDialog.Ask(this, "开启数据上云", "开启后，聚合统计会上传到你自己的云服务器。\n窗口标题、网址、浏览内容永远不出本机。", false))
            {
                // The switch is reset under _loading so the assignment does not call
                // ApplyCloudSync again.
                _loading = true;
                try
                {
                    _cloud.Value = c.CloudSyncEnabled;
                }
                finally
                {
                    _loading = false;
                }
                Load();
                return;
            }
            _store.Mutate(delegate(AppConfig x) { x.CloudSyncEnabled = true; });
            Load();
            Msg.Info(this, "已开启", "数据上云已开启。点「关于 → 打开管理端」可以生成配对码，用家长微信小程序完成绑定。");
        }

        /// <summary>一眼说清看板现在是全天开放还是只在某个时段开放。</summary>
        private static string LanSummary(AppConfig c)
        {
            // Ports outside 1024 to 65535 fall back to LanBoardServer.DefaultPort; for example, a
            // stored 80 shows the default port instead.
            int port = (c.LanBoardPort >= 1024 && c.LanBoardPort <= 65535) ? c.LanBoardPort : LanBoardServer.DefaultPort;
            // An empty string from OpenWindowText means no window, shown as all-day access.
            string window = LanBoardServer.OpenWindowText(c);
            string windowLine = window.Length > 0 ? "开放时段 " + window : "全天开放";
            if (!c.LanBoardEnabled)
            {
                return "状态：已关闭（不开监听，局域网里任何设备都连不上）　" + windowLine + Environment.NewLine
                     + "开启后，同一 WiFi 下的手机和平板免登录就能看今日用量与本周概览。" + Environment.NewLine
                     + "因为免登录，所以它只读、只给数字，不含应用名与窗口标题。";
            }
            string ip = LanBoardServer.LocalIPv4();
            // If no local IPv4 address is found, only the port is shown.
            string addr = ip.Length > 0 ? "http://" + ip + ":" + port : "（本机地址获取失败，端口 " + port + "）";
            return "状态：已开启　地址：" + addr + "　" + windowLine + Environment.NewLine
                 + "手机连同一个 WiFi，浏览器打开上面的地址即可（建议存成书签）。" + Environment.NewLine
                 + "只读：改不了计划、加不了时、解不了锁；要看明细请用管理端。";
        }

        /// <summary>
        /// Turns stored minutes into an hour for the steppers, e.g. 1230 gives 20 and 1440 gives
        /// 24. A negative value (no window) returns the fallback, and results above 24 are capped
        /// at 24.
        /// </summary>
        private static int HourOf(int minutes, int fallback)
        {
            if (minutes < 0)
            {
                return fallback;
            }
            int h = minutes / 60;
            if (h < 0)
            {
                return 0;
            }
            return h > 24 ? 24 : h;
        }

        /// <summary>
        /// Stores the LAN window from the switch and the two steppers, then reloads. Start greater
        /// than end is kept as is; for example, 20 and 7 become 1200 and 420 for a window that
        /// crosses midnight.
        /// </summary>
        private void SaveLanWindow()
        {
            if (_loading)
            {
                return;
            }
            bool restricted = _lanWindow.Value;
            int from = _lanFrom.Value;
            int to = _lanTo.Value;
            // Switched off, both ends become -1, which Load reads as "no window".
            int newFrom = restricted ? from * 60 : -1;
            int newTo = restricted ? to * 60 : -1;
            // Equal start and end, e.g. 8 and 8, are refused with a warning. Load then restores
            // the steppers from the stored values.
            if (restricted && newFrom == newTo)
            {
                Msg.Warn(this, "时段不成立", "开始和结束时间一样，等于没有限制。\n请改成不同的时间，或把「只在指定时段开放」关掉。");
                Load();
                return;
            }
            AppConfig c = _store.Current;
            // An unchanged window skips the write and only resyncs the controls.
            if (newFrom == c.LanBoardOpenFrom && newTo == c.LanBoardOpenTo)
            {
                Load();
                return;
            }
            _store.Mutate(delegate(AppConfig x)
            {
                x.LanBoardOpenFrom = newFrom;
                x.LanBoardOpenTo = newTo;
            });
            Load();
        }

        /// <summary>
        /// Handles the LAN board switch. Turning it off saves at once; turning it on needs both a
        /// confirmation and the parental password, and either refusal restores the switch through
        /// RevertLanToggle.
        /// </summary>
        private void ApplyLanBoard()
        {
            bool want = _lan.Value;
            AppConfig c = _store.Current;
            if (want == c.LanBoardEnabled)
            {
                Load();
                return;
            }
            if (!want)
            {
                _store.Mutate(delegate(AppConfig x) { x.LanBoardEnabled = false; });
                Load();
                Msg.Info(this, "已关闭", "局域网看板已关闭（重启程序后停止监听）。\n已经打开的页面刷新后会提示读不到数据。");
                return;
            }
            if (!Msg.Confirm(this, "开启局域网看板",
                "开启后，同一个 WiFi 下的任何设备（手机、平板、别的电脑）\n" +
                "不需要密码就能打开看板，看到今日用量和本周概览。\n\n" +
                "它只能看，改不了任何设置，也看不到应用名与窗口标题。\n" +
                "如果这个 WiFi 里还有外人（同住租户、蹭网的邻居），建议不要开。\n\n现在开启吗？"))
            {
                RevertLanToggle(c.LanBoardEnabled);
                return;
            }
            if (!PasswordDialog.Ask(this, "开启局域网看板", "开启免登录的局域网页面需要家长密码。", false))
            {
                RevertLanToggle(c.LanBoardEnabled);
                return;
            }
            _store.Mutate(delegate(AppConfig x) { x.LanBoardEnabled = true; });
            Load();
            // The port in the message uses the same 1024 to 65535 check as LanSummary, so it
            // matches the address shown on the page.
            Msg.Info(this, "已开启",
                "局域网看板已开启，重启程序后开始监听。\n地址可以在「关于」页的「运行状态」里看到（形如 http://192.168.x.x:"
                    + (c.LanBoardPort >= 1024 && c.LanBoardPort <= 65535 ? c.LanBoardPort : LanBoardServer.DefaultPort) + "）。");
        }

        /// <summary>
        /// Sets the LAN switch back under _loading so ApplyLanBoard is not re-entered, then reloads
        /// the labels.
        /// </summary>
        private void RevertLanToggle(bool original)
        {
            _loading = true;
            try
            {
                _lan.Value = original;
            }
            finally
            {
                _loading = false;
            }
            Load();
        }

        /// <summary>
        /// Writes or removes the auto-start entry first. The config flag changes only when that
        /// succeeds, so after Load a failed write leaves the switch at its stored value.
        /// </summary>
        private void ApplyAutoStart()
        {
            bool want = _autoStart.Value;
            // IsElevated is passed through so the entry is written for all users when running as
            // administrator. This matches the "全局" / "当前用户" wording that Load shows.
            bool ok = AutoStart.SetAutoStart(want, AutoStart.IsElevated);
            if (!ok)
            {
                Msg.Warn(this, "设置失败", "写入注册表失败，请以管理员身份运行。");
            }
            else
            {
                _store.Mutate(c => { c.AutoStart = want; });
            }
            Load();
        }

        private void ApplyWatchdog()
        {
            bool want = _watchdog.Value;
            // Turning the watchdog off requires confirmation. If that is declined, Load puts the
            // switch back to the saved setting, since the task remains.
            if (!want)
            {
                if (!Msg.Confirm(this, "关闭守护进程", "关闭后，孩子强制结束主程序就能让管控停止。确定吗？"))
                {
                    Load();
                    return;
                }
                // The removal result is not checked; the config is set to off either way.
                AutoStart.RemoveWatchdogTask();
                _store.Mutate(c => { c.WatchdogEnabled = false; });
            }
            else
            {
                bool ok = AutoStart.SetWatchdogTask(true);
                if (!ok)
                {
                    Msg.Warn(this, "创建失败", "需要管理员权限才能创建计划任务。\n请重新以管理员身份运行本程序。");
                    // A failed task creation flips the switch back off. _loading keeps this set
                    // from running the removal branch and its confirm prompt.
                    _loading = true;
                    try { _watchdog.Value = false; }
                    finally { _loading = false; }
                }
                else
                {
                    _store.Mutate(c => { c.WatchdogEnabled = true; });
                    // Once the task is created and saved, the watchdog is also started now rather
                    // than waiting for the next login.
                    AutoStart.EnsureWatchdogRunning();
                    Msg.Info(this, "已开启", "守护进程会在每次登录时自动启动，主程序被关掉后几秒内自动拉起。");
                }
            }
            Load();
        }

        /// <summary>
        /// Requires the current password before showing the new-password dialog. The new password
        /// and hint are saved together only when that dialog returns OK.
        /// </summary>
        private void ChangePassword()
        {
            if (!PasswordDialog.Ask(this, "修改密码", "请先输入当前密码。", false))
            {
                return;
            }
            using (NewPasswordDialog dlg = new NewPasswordDialog("设置新密码"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The hint entered in the new-password dialog replaces the stored hint along with
                // the password.
                _store.SetPassword(dlg.Password, dlg.Hint);
            }
            Load();
            Msg.Info(this, "已更新", "新密码已生效，退出程序和卸载都需要用它。");
        }

        /// <summary>
        /// Opens a text dialog prefilled with the stored hint and saves the edited text as
        /// PasswordHint on OK. Cancelling leaves the config untouched.
        /// </summary>
        private void ChangeHint()
        {
            using (SimpleTextDialog dlg = new SimpleTextDialog("密码提示", _store.Hint, "孩子会看到这段提示，但看不到密码。"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string hint = dlg.Value;
                _store.Mutate(delegate(AppConfig c) { c.PasswordHint = hint; });
            }
            Load();
        }

        /// <summary>
        /// After the confirmation, removal is handed entirely to Uninstall.RunInteractive; this
        /// page does no cleanup itself.
        /// </summary>
        private void DoUninstall()
        {
            if (!Msg.Confirm(this, "卸载程序",
                "卸载会移除全部管控能力，包括开机自启、守护任务、hosts 拦截和统计记录。\n\n确定要卸载吗？"))
            {
                return;
            }
            Uninstall.RunInteractive();
        }

        private void OpenPath(string path)
        {
            try
            {
                // A missing directory is created first, so explorer always opens an existing
                // folder.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The path is wrapped in quotes so folders with spaces reach explorer as a single
                // argument.
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                // Any failure while creating the folder or starting explorer is shown as a warning
                // instead of being thrown.
                Msg.Warn(this, "打开失败", ex.Message);
            }
        }

        /// <summary>
        /// Sizes each card to ContentWidth and adjusts its children by position. Steppers are
        /// right-aligned with a 24-pixel margin, and labels are widened according to their left
        /// edge. Labels at other left edges, switches and buttons keep their size.
        /// </summary>
        private void LayoutAll()
        {
            int w = ContentWidth;
            // Below 200 pixels the width is treated as not yet meaningful, so nothing is resized.
            if (w < 200)
            {
                return;
            }
            foreach (Control c in Body.Controls)
            {
                CardPanel card = c as CardPanel;
                if (card != null)
                {
                    card.Width = w;
                    foreach (Control ch in card.Controls)
                    {
                        if (ch is Stepper)
                        {
                            // E.g. w = 800 and a 160-wide stepper give Left = 616.
                            ch.Left = w - 24 - ch.Width;
                            continue;
                        }
                        Label lb = ch as Label;
                        if (lb != null)
                        {
                            // Top 18 is where NewCard places the card heading.
                            if (ch.Top == 18)
                            {
                                lb.Width = w - 44;
                            }
                            else if (lb.Left == 22)
                            {
                                // Row labels and the uninstall note start at x = 22 and get 22
                                // pixels of margin on each side.
                                lb.Width = w - 44;
                            }
                            else if (lb.Left == 78)
                            {
                                // Toggle and state labels at x = 78 keep a 24-pixel right margin.
                                lb.Width = w - 78 - 24;
                            }
                        }
                    }
                }
            }
            // The three uninstall-card buttons are passed with a left of 22, which matches the
            // note above them, a top of 108, which is below the note's bottom at 98, and a spacing
            // of 10.
            Theme.LayoutButtonRow(_uninstallRow, 22, 108, 10);
        }
    }
}
