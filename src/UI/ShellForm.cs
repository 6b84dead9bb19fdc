/*
 * Builds the whole main window in the constructor: a dark nav strip of FlatButtons, a content
 * panel holding seven hidden pages, a tray icon with a menu, and a one-second timer. ShowPage is
 * the single switch point. It shows one page, recolours the nav, records _current and calls
 * RefreshView. The close box only hides the window, and a real close happens only after
 * ExitFromTray sets _exiting. OnFormClosed then stops the timer, hides the tray icon and stops the
 * engine. Engine notices become balloon tips or sounds according to the current config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;
using KidsPCGuard.Core;
using KidsPCGuard.UI.Pages;

namespace KidsPCGuard.UI
{
    /// <summary>
    /// 主窗口：左侧导航 + 右侧七个页面，外加托盘图标。
    /// 关掉窗口只是隐藏，程序留在托盘继续计时；从托盘打开窗口或退出程序都要家长密码。
    /// 句柄在构造时就建好：开机自启时窗口不显示，云同步、管理端和局域网看板也要借它切回 UI 线程。
    /// </summary>
    internal sealed class ShellForm : Form
    {
        private readonly GuardEngine _engine;
        /// <summary>
        /// The list keeps insertion order and is searched by a linear, case-insensitive scan. _nav
        /// uses the same key strings, and ShowPage indexes it directly.
        /// </summary>
        private readonly List<KeyValuePair<string, PageBase>> _pages = new List<KeyValuePair<string, PageBase>>();
        private readonly Dictionary<string, FlatButton> _nav = new Dictionary<string, FlatButton>();
        private readonly Panel _content;
        private readonly NotifyIcon _tray;
        private readonly Timer _timer;
        private string _current;
        private bool _exiting;

        public ShellForm(GuardEngine engine, string startPage)
        {
            _engine = engine;
            Text = "KidsPCGuard 家长管控";
            Font = Theme.Body;
            BackColor = Theme.SurfaceAlt;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1120, 760);
            MinimumSize = new Size(900, 600);
            Icon = SystemIcons.Shield;

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.SurfaceAlt };
            // The Fill panel is added before the Left nav. WinForms docks later-added controls
            // first, so the nav claims its 196 px and the content takes the rest.
            Controls.Add(_content);
            Panel nav = new Panel { Dock = DockStyle.Left, Width = 196, BackColor = ColorTranslator.FromHtml("#1A2234") };
            Controls.Add(nav);
            Label brand = new Label
            {
                Text = "KidsPCGuard", Font = Theme.H2, ForeColor = Color.White, BackColor = Color.Transparent,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft
            };
            brand.SetBounds(20, 18, 170, 36);
            nav.Controls.Add(brand);

            AddPage(nav, "dashboard", "概览", new DashboardPage(engine));
            AddPage(nav, "stats", "使用统计", new StatsPage(engine));
            AddPage(nav, "schedule", "时间计划", new SchedulePage(engine));
            AddPage(nav, "apps", "应用管理", new AppsPage(engine));
            AddPage(nav, "sites", "网站拦截", new SitesPage(engine));
            AddPage(nav, "security", "安全与密码", new SecurityPage(engine));
            AddPage(nav, "about", "关于", new AboutPage(engine));

            _tray = new NotifyIcon();
            _tray.Icon = SystemIcons.Shield;
            _tray.Text = "KidsPCGuard 家长管控";
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开主界面", null, delegate { OpenFromTray(); });
            menu.Items.Add("退出程序", null, delegate { ExitFromTray(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { OpenFromTray(); };
            _tray.Visible = true;
            // OnNotice logs every notice and only then decides on balloon and sound.
            engine.Tracker.Notice += OnNotice;

            // 窗口显示时每秒刷新概览
            _timer = new Timer();
            _timer.Interval = 1000;
            // The timer keeps running while the window is hidden. A tick only feeds a snapshot to
            // the dashboard, and only while it is the visible current page.
            _timer.Tick += delegate
            {
                DashboardPage d = CurrentPage as DashboardPage;
                if (Visible && d != null) d.Tick(_engine.Snapshot());
            };
            _timer.Start();

            // An empty or unknown start key falls back to the dashboard. The match ignores case,
            // so "Stats" opens the statistics page.
            ShowPage(string.IsNullOrEmpty(startPage) || FindPage(startPage) == null ? "dashboard" : startPage);
            IntPtr created = Handle;
        }

        public IEnumerable<KeyValuePair<string, PageBase>> AllPages { get { return _pages; } }

        private PageBase CurrentPage { get { return FindPage(_current); } }

        private PageBase FindPage(string key)
        {
            foreach (KeyValuePair<string, PageBase> kv in _pages)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        private void AddPage(Panel nav, string key, string label, PageBase page)
        {
            page.Text = label;
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _content.Controls.Add(page);
            _pages.Add(new KeyValuePair<string, PageBase>(key, page));

            FlatButton b = new FlatButton
            {
                Text = label, Fill = Color.Transparent, TextColor = ColorTranslator.FromHtml("#C8D0DF"),
                HoverFill = ColorTranslator.FromHtml("#26304A"), PressFill = ColorTranslator.FromHtml("#2E3956")
            };
            // Buttons stack 46 px apart from y = 70, below the brand label. The third page has a
            // count of 2 at this point, so its button sits at 162.
            b.SetBounds(12, 70 + (_nav.Count * 46), 172, 40);
            // Each call captures its own key, so every button opens its own page.
            b.Click += delegate { ShowPage(key); };
            nav.Controls.Add(b);
            _nav[key] = b;
        }

        /// <summary>只显示这一页，并让它重新读一遍数据。</summary>
        public void ShowPage(string key)
        {
            PageBase page = FindPage(key);
            // An unknown key changes nothing, and the current page stays as it is.
            if (page == null) return;
            foreach (KeyValuePair<string, PageBase> kv in _pages)
            {
                bool on = kv.Value == page;
                kv.Value.Visible = on;
                FlatButton b = _nav[kv.Key];
                b.Fill = on ? Theme.Accent : Color.Transparent;
                b.TextColor = on ? Color.White : ColorTranslator.FromHtml("#C8D0DF");
                if (on) _current = kv.Key;
            }
            // A failing refresh is logged and swallowed, so a nav click or a reopen never throws.
            try
            {
                page.RefreshView();
            }
            catch (Exception ex)
            {
                Log.Error("刷新页面失败 " + key, ex);
            }
        }

        private void OnNotice(object sender, NoticeEventArgs e)
        {
            AppConfig cfg = _engine.Store.Current;
            // Detail goes on a second line only when it is non-empty.
            string text = string.IsNullOrEmpty(e.Detail) ? e.Message : e.Message + Environment.NewLine + e.Detail;
            Log.Info("提醒：" + text);
            // Warning, LimitReached and ForbiddenStart use the warning icon and Exclamation sound.
            // Every other kind uses the info icon and Asterisk.
            bool warn = e.Kind == NoticeKind.Warning || e.Kind == NoticeKind.LimitReached || e.Kind == NoticeKind.ForbiddenStart;
            if (cfg.BalloonNotify)
                _tray.ShowBalloonTip(6000, "KidsPCGuard", text, warn ? ToolTipIcon.Warning : ToolTipIcon.Info);
            if (cfg.SoundNotify)
                (warn ? SystemSounds.Exclamation : SystemSounds.Asterisk).Play();
        }

        private void OpenFromTray()
        {
            // An already visible window is just brought forward, with no password.
            if (Visible)
            {
                Activate();
                return;
            }
            // There is no owner because the window is hidden. A refused or cancelled prompt leaves
            // it hidden.
            if (!PasswordDialog.Ask(null, "打开主界面", "进入设置需要家长密码。", true)) return;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            // The last shown page is reloaded, so its data is current after being hidden.
            ShowPage(_current);
        }

        private void ExitFromTray()
        {
            // The dialog is owned by the form only when the form is on screen.
            if (!PasswordDialog.Ask(Visible ? this : null, "退出程序", "退出后将不再计时和管控，需要家长密码。", true)) return;
            // The flag holds the time in the sortable "s" format. A failed write is only logged,
            // and the exit still goes ahead.
            try { File.WriteAllText(Paths.ShutdownFlag, DateTime.Now.ToString("s")); }
            catch (Exception ex) { Log.Warn("写退出标记失败: " + ex.Message); }
            Log.Info("家长从托盘退出程序");
            // This must be set before Close, or OnFormClosing would cancel the close and just hide
            // the window.
            _exiting = true;
            Close();
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 点右上角关闭只是隐藏到托盘
            if (e.CloseReason == CloseReason.UserClosing && !_exiting)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first so no tick runs during teardown, the tray icon is hidden so it
            // does not linger, and then the engine stops.
            _timer.Stop();
            _tray.Visible = false;
            _engine.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
