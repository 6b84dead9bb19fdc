/*
 * Builds the About page from three cards: the product card with version, live status and two
 * buttons, a fixed list of how the guard works, and a runtime-state card. LayoutAll resizes the
 * cards and their labels to the content width on every resize. RefreshView fills the status and
 * detail labels from an engine snapshot and the current config. The update button runs the full
 * flow: password, manifest fetch, version comparison, confirmation, checksum-verified download,
 * and a two-phase upgrade that ends this process. The console button opens the local web console
 * in the default browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    internal sealed class AboutPage : PageBase
    {
        private readonly GuardEngine _engine;
        private readonly Label _status;
        private readonly Label _detail;
        private Label _ver;
        private FlatButton _updateBtn;
        private FlatButton _consoleBtn;  // "打开管理端" 按钮，参与右对齐

        public AboutPage(GuardEngine engine)
        {
            _engine = engine;
            AutoScroll = true;

            // ——— 标题 ———
            var h = new Label { Text = "关于", Font = Theme.H1, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(h);

            var p = new CardPanel();
            // Width 0 here; LayoutAll sets every card's width to ContentWidth.
            p.SetBounds(0, 52, 0, 112);
            Body.Controls.Add(p);
            var info = new Label { Text = "KidsPCGuard 家长管控", Font = new Font(Theme.Family, 15f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            info.SetBounds(22, 14, 500, 30);
            p.Controls.Add(info);
            _ver = new Label { Text = "版本 " + TrimVersion(UpdateService.CurrentVersion) + "　|　适配 Windows 10 / 11 (64 位)　|　零外部依赖", Font = Theme.Small, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false };
            _ver.SetBounds(22, 48, 700, 20);
            p.Controls.Add(_ver);
            _status = new Label { Font = Theme.Small, ForeColor = Theme.Success, BackColor = Color.Transparent, AutoSize = false };
            _status.SetBounds(22, 74, 700, 20);
            p.Controls.Add(_status);
            // Moves the status label to the top of the card's z-order.
            _status.BringToFront();

            // —— 右侧按钮列：右对齐，避免窄窗口与宽按钮重叠 ——
            _updateBtn = new FlatButton
            {
                Text = "检查更新", Fill = Theme.Surface, TextColor = Theme.TextMuted,
                Outline = true, OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover, PressFill = Theme.SurfacePress
            };
            // These coordinates only hold until LayoutAll moves both buttons against the card's
            // right edge.
            _updateBtn.SetBounds(560, 44, 96, 30);
            _updateBtn.Click += OnCheckUpdate;
            p.Controls.Add(_updateBtn);
            _consoleBtn = new FlatButton
            {
                Text = "打开管理端", Fill = Theme.Surface, TextColor = Theme.TextMuted,
                Outline = true, OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover, PressFill = Theme.SurfacePress
            };
            _consoleBtn.SetBounds(560, 74, 96, 30);
            _consoleBtn.Click += OnOpenConsole;
            p.Controls.Add(_consoleBtn);

            // ——— 它是怎么工作的 ———
            var p2 = new CardPanel();
            p2.SetBounds(0, 176, 0, 400);
            Body.Controls.Add(p2);
            var tH = new Label { Text = "它是怎么工作的", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            tH.SetBounds(22, 18, 500, 24);
            p2.Controls.Add(tH);

            string[] items = {
                "· 开机随系统启动，常驻托盘，没有窗口干扰。关掉窗口只是隐藏，程序仍在后台计时。",
                "· 只统计「孩子真的在操作」的时间：长时间没有键盘鼠标动作会自动暂停。",
                "· 联网和断网都一样计时，程序完全不依赖网络。",
                "· 每天的时长、允许时段、禁用时段都能按周一到周日分别设置。",
                "· 网站拦截写进系统 hosts，浏览器解析不到域名，HTTPS 站点同样拦得住，不需要装证书。",
                "· hosts 里的规则由程序托管并定期校验，孩子手动删掉会被自动补回来。",
                "· 统计按「使用片段」记录，能看到每天分几次、每次多久、都在用哪些程序。",
                "· 关闭程序、进入设置、临时加时、卸载，全部需要家长密码；连输错会按指数时间冻结。"
            };
            // Each line is 40px tall on a 42px step, so the eight items span y 56 to 390, inside
            // the 400px card.
            int yy = 56;
            foreach (var s in items)
            {
                var l = new Label { Text = s, Font = Theme.Body, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
                l.SetBounds(22, yy, 780, 40);
                p2.Controls.Add(l);
                yy += 42;
            }

            // ——— 状态卡片 ———
            var p3 = new CardPanel();
            p3.SetBounds(0, 592, 0, 268);
            Body.Controls.Add(p3);
            var hS = new Label { Text = "运行状态", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            hS.SetBounds(22, 18, 500, 24);
            p3.Controls.Add(hS);
            _detail = new Label { Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            _detail.SetBounds(22, 50, 780, 200);
            p3.Controls.Add(_detail);

            // LayoutAll runs both on every resize and once right away, so the first paint already
            // has the correct widths.
            Resize += delegate { LayoutAll(); };
            LayoutAll();
        }

        private void LayoutAll()
        {
            int cw = ContentWidth;
            // Below 200px the layout is skipped, which leaves the previous widths in place.
            if (cw < 200) return;
            foreach (Control c in Body.Controls)
            {
                var card = c as CardPanel;
                if (card == null) continue;
                card.Width = cw;
                // Only labels are resized here. Buttons are placed after the loop.
                foreach (Control ch in card.Controls)
                {
                    var l = ch as Label;
                    if (l == null) continue;
                    // 标题与左侧文字的宽度都跟卡片走
                    if (l.Top == 18) { l.Width = cw - 44; continue; }
                    if (l.Left == 22) { l.Width = cw - 44; continue; }
                }
            }
            // 右侧按钮列右对齐
            if (_updateBtn != null && _updateBtn.Parent != null)
            {
                _updateBtn.Location = new Point(cw - 22 - 100, 44);
                if (_ver != null) _ver.Width = cw - 44 - 110;
            }
            if (_consoleBtn != null && _consoleBtn.Parent != null)
            {
                // The console button is sized to its measured text plus 28px of padding, so a
                // wider font still fits.
                int nw = TextRenderer.MeasureText(_consoleBtn.Text, _consoleBtn.Font).Width + 28;
                _consoleBtn.Width = nw;
                _consoleBtn.Location = new Point(cw - 22 - nw, 74);
                // Example: with cw 800 and nw 100 the status label gets 800-44-100-12 = 644. The
                // label never drops below 140 on narrow windows.
                _status.Width = Math.Max(140, cw - 44 - nw - 12);
            }
        }

        private void OnCheckUpdate(object sender, EventArgs e)
        {
            // Nothing happens unless the parent password is accepted.
            if (!PasswordDialog.Ask(this, "检查更新", "升级需要家长密码。", true)) return;
            string cur = UpdateService.CurrentVersion;
            var cfg = _engine.Store.Current;
            string url = UpdateService.ResolveManifestUrl(cfg, DeviceIdentity.Get(), cfg.UpdateChannel);
            // An empty URL means no update address is configured, so the user is only told the
            // current version.
            if (url.Length == 0)
            {
                Msg.Info(this, "检查更新",
                    "还没有配置更新地址，当前版本 " + cur + "。\n\n" +
                    "配置「云同步」的云端地址后，程序会自动到该地址的 /api/release 检查更新；\n" +
                    "也可以到项目发布页手动下载最新版 setup.exe，双击运行、选覆盖安装，效果一样。");
                return;
            }
            int httpStatus;
            UpdateInfo info = UpdateService.FetchManifest(url, out httpStatus);
            // A null manifest is split by HTTP status. A 404 is reported as already up to date,
            // and any other failure as a server that cannot be reached.
            if (info == null)
            {
                // 404＝云端还没发布过安装包；这通常是正常现象，不是故障
                if (httpStatus == 404)
                    Msg.Info(this, "检查更新", "已经是最新版本（" + cur + "）。");
                else
                    Msg.Info(this, "检查更新", "暂时连不上更新服务器，请稍后再试。\n当前版本 " + cur + "。");
                return;
            }

            // newer and forced give four cases. Neither means up to date. Forced without newer is
            // a publisher mismatch and is refused. The remaining two go on to confirmation.
            bool newer = UpdateService.HasUpdate(info, cur);
            bool forced = UpdateService.MustUpdate(info, cur);

            if (!newer && !forced)
            {
                Msg.Info(this, "检查更新", "已经是最新版本（" + cur + "）。");
                return;
            }
            if (!newer && forced)
            {
                Msg.Warn(this, "检查更新",
                    "云端要求最低版本 " + info.MinVersion + "，你当前是 " + cur + "；\n" +
                    "但云端清单上的版本是 " + info.Version + "，并不比当前新。\n" +
                    "这多半是发布方配置有误，请联系维护者。");
                return;
            }

            // HasUpdate can report an update whose version is below the current one. The dialog
            // then adds a rollback note so the parent knows it is an older build.
            bool downgrade = UpdateService.CompareVersion(info.Version, cur) < 0;
            string head = forced
                ? "云端要求至少 " + info.MinVersion + "，你现在是 " + cur + "，需要升级到 " + info.Version + "。"
                : "新版本 " + info.Version + " 可用（当前 " + cur + "）。";
            string rollback = downgrade ? "\n\n注意：这是一个较早的版本，由发布方指定用于回滚。" : "";
            string notes = string.IsNullOrEmpty(info.Notes) ? "" : "\n\n更新内容：\n" + info.Notes;
            if (!Msg.Confirm(this, forced ? "必须升级" : "发现新版本", head + rollback + notes + "\n\n现在下载并安装吗？"))
                return;

            // The button stays disabled until the finally block, so a second check cannot start
            // while the download is running.
            _updateBtn.Enabled = false;
            UseWaitCursor = true;
            _updateBtn.Text = "下载中…";
            string path;
            // The callback shows a plain downloading label for a negative pct and a percentage
            // otherwise. Refresh repaints right away because this handler does not return to the
            // message loop until the download call finishes.
            try { path = UpdateService.DownloadInstaller(info.Url, info.Version, info.Sha256,
                pct => { _updateBtn.Text = pct < 0 ? "下载中…" : "下载 " + pct + "%"; _updateBtn.Refresh(); }); }
            finally
            {
                UseWaitCursor = false;
                _updateBtn.Enabled = true;
                _updateBtn.Text = "检查更新";
            }

            // A null path covers both a failed download and a SHA-256 mismatch.
            if (path == null)
            {
                Msg.Warn(this, "检查更新", "下载失败或安装包校验未通过（防篡改检查），请检查网络后重试，\n或到发布页手动下载。");
                return;
            }
            if (!Msg.Confirm(this, "准备升级",
                "安装包已下载并通过完整性校验。\n\n" +
                "升级将自动完成，全程约 1 分钟：\n" +
                "　1. 本程序退出（守护进程同步暂停）；\n" +
                "　2. 安装包静默覆盖程序文件（配置与统计数据不受影响）；\n" +
                "　3. 新版自动启动。\n\n现在开始升级吗？"))
            {
                return;
            }

            // 两阶段升级：升级程序独立运行，主程序必须退出让出文件句柄。
            if (UpdateService.BeginTwoPhaseUpgrade(path))
            {
                Log.Info("两阶段升级已发起，主程序退出让出文件句柄");
                // Errors from Stop are ignored so that Exit is still reached.
                try { _engine.Stop(); } catch { }
                Environment.Exit(0);
            }
            else
            {
                Msg.Warn(this, "检查更新", "启动升级流程失败，请手动运行下载的安装包：\n" + path);
            }
        }

        // ── 打开家长管理端：主程序自己起的本机 HTTP 服务（网页 UI，127.0.0.1 only）──
        private void OnOpenConsole(object sender, EventArgs e)
        {
            AppConfig cfg = _engine.Store.Current;
            // Ports outside 1024–65535 fall back to the server default. For example, 80 uses
            // LocalApiServer.DefaultPort.
            int port = cfg.LocalApiPort >= 1024 && cfg.LocalApiPort <= 65535 ? cfg.LocalApiPort : LocalApiServer.DefaultPort;
            string url = "http://127.0.0.1:" + port + "/console";
            // The URL is built first so that the failure message further down can show it for
            // manual entry.
            if (!cfg.LocalApiEnabled)
            {
                Msg.Info(this, "家长管理端",
                    "本机管理 API 已在配置里关闭（LocalApiEnabled = false），管理端网页不可用。\n" +
                    "如需使用，请在配置文件中打开后重启程序。");
                return;
            }
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log.Info("已打开家长管理端 " + url);
            }
            catch (Exception ex)
            {
                Log.Error("打开家长管理端失败", ex);
                Msg.Warn(this, "家长管理端", "没能自动打开浏览器，请手动访问：\n" + url);
            }
        }

        private static string TrimVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            // 版本 1.7.1.0 → 1.7.1，少显示一位零
            var parts = v.Split('.');
            int n = Math.Min(3, parts.Length);
            string s = "";
            for (int i = 0; i < n; i++) s += (i > 0 ? "." : "") + parts[i];
            return s;
        }

        /// <summary>
        /// Reads a fresh snapshot and the current config on each call, so the text reflects the
        /// state at refresh time.
        /// </summary>
        public override void RefreshView()
        {
            GuardStatus s = _engine.Snapshot();
            AppConfig cfg = _engine.Store.Current;
            // Uses the same port fallback as OnOpenConsole, so the address shown here matches the
            // one that button opens.
            int webPort = cfg.LocalApiPort >= 1024 && cfg.LocalApiPort <= 65535 ? cfg.LocalApiPort : LocalApiServer.DefaultPort;
            int boardPort = cfg.LanBoardPort >= 1024 && cfg.LanBoardPort <= 65535 ? cfg.LanBoardPort : LanBoardServer.DefaultPort;
            _status.Text = "● 运行中　" + s.ReasonText;
            // Green while usage is being counted, and the warning color when counting is paused
            // for the reason shown.
            _status.ForeColor = s.Counting ? Theme.Success : Theme.Warn;

            string lan;
            // When the board port equals the console port, the board is reported as not started
            // and the user is asked to change it.
            if (!cfg.LanBoardEnabled)
                lan = "已关闭";
            else if (boardPort == webPort)
                lan = "未启动（端口与「本机管理端」相同 " + boardPort + "，请改一个）";
            else
            {
                // An empty IP string shows an address-lookup failure message, and an empty window
                // string is shown as open all day.
                string ip = LanBoardServer.LocalIPv4();
                string win = LanBoardServer.OpenWindowText(cfg);
                lan = "已开启（" + (ip.Length > 0 ? "http://" + ip + ":" + boardPort : "局域网地址获取失败") +
                      "，同一 WiFi 下免登录只读" + (win.Length > 0 ? "，开放时段 " + win : "，全天开放") + "）";
            }

            // One line per item, joined with Environment.NewLine. The cloud line adds binding
            // state and the number of pending uploads from SyncAgent only when sync is on.
            _detail.Text =
                "程序位置：" + Paths.AppDir + Environment.NewLine +
                "数据位置：" + Paths.DataDir + Environment.NewLine +
                "管理员权限：" + (AutoStart.IsElevated ? "是（拦截与锁屏功能完整）" : "否（部分功能受限）") + Environment.NewLine +
                "开机自启：" + (AutoStart.IsAutoStartSet() ? "已注册" : "未注册") + "　守护进程：" + (AutoStart.IsWatchdogTaskInstalled() ? "已创建" : "未创建") + Environment.NewLine +
                "hosts 拦截：" + (s.HostsActive ? "生效中，" + s.HostsEntryCount + " 条规则" : "未生效") + "　历史记录：保留 " + GuardEngine.KeepUsageDays + " 天" + Environment.NewLine +
                "本机管理端：" + (cfg.LocalApiEnabled ? "已开启（127.0.0.1:" + webPort + "，仅本机可访问）" : "已关闭") + Environment.NewLine +
                "局域网看板：" + lan + Environment.NewLine +
                "云同步：" + (cfg.CloudSyncEnabled ? "已开启（" + (string.IsNullOrEmpty(cfg.CloudDeviceToken) ? "未绑定小程序" : "已绑定小程序") + "，待补传 " + SyncAgent.PendingCount(Paths.DataDir) + " 份）" : "已关闭（数据不上云）");
        }
    }
}
