/*
 * Settings page for the website blacklist that edits the blocked-domain list and two switches,
 * stores them in the shared ConfigStore, and pushes the result to the hosts file straight away.
 * Build creates the controls once, then Load copies the current configuration into them. Every
 * user edit goes through Save, which writes the store and calls ApplyInternal to add or remove
 * hosts entries, notify the engine and redraw the status card. The _loading and _applying flags
 * keep these steps from feeding back into each other. LayoutAll stretches the cards on every
 * resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    /// <summary>网站拦截页：hosts 黑名单 + 浏览器窗口标题兜底。</summary>
    internal sealed class SitesPage : PageBase
    {
        private readonly GuardEngine _engine;
        private readonly ConfigStore _store;
        private ListEditor _sites;
        private ToggleSwitch _hostsOn;
        private ToggleSwitch _titleOn;
        private Label _status;
        private Label _detail;
        private FlatButton _applyBtn;
        private Label _presetHint;
        private CardPanel _actionCard;
        /// <summary>
        /// Set while ApplyInternal runs, so a nested call made while it is still running returns at
        /// once instead of touching hosts again.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// True while Load fills the controls; Save checks it so that change events raised by that
        /// filling don't write the same values back and reapply hosts.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// The list card's four buttons, flowed together by LayoutAll as one wrapping row.
        /// </summary>
        private readonly List<FlatButton> _actionRow = new List<FlatButton>();

        public SitesPage(GuardEngine engine)
        {
            _engine = engine;
            _store = engine.Store;
            this.AutoScroll = true;
            // Build must run first because Load writes into the controls it creates.
            Build();
            Load();
        }

        public override string Title { get { return "网站拦截"; } }

        // ----------------------------------------------------------------
        // 构建
        // ----------------------------------------------------------------
        private void Build()
        {
            var h1 = new Label { Text = "网站拦截", Font = Theme.H1, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h1.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(h1);

            var sub = new Label
            {
                Text = "把不想让孩子访问的网站加进来。拦截在 DNS 层面生效，浏览器、微信内置网页都拦得住。",
                Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false,
            };
            sub.SetBounds(0, 38, 780, 24);
            Body.Controls.Add(sub);

            // Cards stack with a 16 px gap, each step adding the card height plus 16: 64, then 202
            // (122+16), 346 (128+16) and 630 (268+16). Card widths are left at 0 here and set
            // later by LayoutAll.
            int y = 64;
            // 状态卡
            var status = new CardPanel();
            status.SetBounds(0, y, 0, 122);
            Body.Controls.Add(status);
            _status = new Label { Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            _status.SetBounds(22, 18, 600, 24);
            status.Controls.Add(_status);
            _detail = new Label { Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            _detail.SetBounds(22, 46, 700, 40);
            status.Controls.Add(_detail);

            y += 138;
            // 开关卡
            var sw = new CardPanel();
            sw.SetBounds(0, y, 0, 128);
            Body.Controls.Add(sw);

            _hostsOn = new ToggleSwitch();
            _hostsOn.SetBounds(22, 26, 44, 24);
            sw.Controls.Add(_hostsOn);
            AddLab(sw, "启用 hosts 拦截（推荐）", 78, 27, "把域名指向 0.0.0.0，浏览器根本解析不到，最彻底。需要管理员权限。");

            _titleOn = new ToggleSwitch();
            _titleOn.SetBounds(22, 74, 44, 24);
            sw.Controls.Add(_titleOn);
            AddLab(sw, "启用标题兜底拦截", 78, 75, "补 hosts 漏掉的子域名：识别到浏览器窗口标题里有黑名单网站时，弹出禁止提示。");

            // Each switch change saves immediately, which also reapplies hosts through
            // ApplyInternal.
            _hostsOn.ValueChanged += delegate { Save(); };
            _titleOn.ValueChanged += delegate { Save(); };

            y += 144;
            // 网站列表卡
            var list = new CardPanel();
            list.SetBounds(0, y, 0, 268);
            Body.Controls.Add(list);

            var h3 = new Label { Text = "禁止访问的网站", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h3.SetBounds(22, 18, 400, 24);
            list.Controls.Add(h3);

            // Entries pass through HostsBlocker.NormalizeDomain before the editor keeps them.
            _sites = new ListEditor(HostsBlocker.NormalizeDomain);
            _sites.SetBounds(22, 56, 0, 150);
            _sites.SetHint("输入网址或域名后回车，例如 douyin.com 或 https://www.bilibili.com");
            list.Controls.Add(_sites);
            // Like the switches, any list change saves and applies at once, with no confirmation.
            _sites.ListChanged += delegate { Save(); };

            _applyBtn = new FlatButton { Text = "立即应用" };
            _applyBtn.Click += delegate { ApplyNow(); };
            list.Controls.Add(_applyBtn);

            var clear = new FlatButton
            {
                Text = "清空并撤销",
                Fill = Theme.Surface,
                TextColor = Theme.Danger,
                Outline = true,
                OutlineColor = ColorTranslator.FromHtml("#F3C6C6"),
                HoverFill = Theme.DangerSoft,
                PressFill = Theme.DangerSoft,
            };
            clear.Click += delegate { ClearAll(); };
            list.Controls.Add(clear);

            var view = new FlatButton
            {
                Text = "查看 hosts 内容",
                Fill = Theme.Surface,
                TextColor = Theme.TextMuted,
                Outline = true,
                OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover,
                PressFill = Theme.SurfacePress,
            };
            view.Click += delegate { ShowHosts(); };
            list.Controls.Add(view);

            var restore = new FlatButton
            {
                Text = "还原 hosts",
                Fill = Theme.Surface,
                TextColor = Theme.TextMuted,
                Outline = true,
                OutlineColor = Theme.BorderStrong,
                HoverFill = Theme.SurfaceHover,
                PressFill = Theme.SurfacePress,
            };
            restore.Click += delegate { Restore(); };
            list.Controls.Add(restore);

            _actionRow.Add(_applyBtn);
            _actionRow.Add(clear);
            _actionRow.Add(view);
            _actionRow.Add(restore);
            _actionCard = list;

            y += 284;
            // 快捷添加
            var tpl = new CardPanel();
            tpl.SetBounds(0, y, 0, 190);
            Body.Controls.Add(tpl);
            var h32 = new Label { Text = "快捷添加", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h32.SetBounds(22, 18, 400, 24);
            tpl.Controls.Add(h32);

            _presetHint = new Label { Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            _presetHint.SetBounds(22, 46, 780, 20);
            tpl.Controls.Add(_presetHint);

            // Preset rows sit 44 px apart (76, 120, 164) inside the 190 px card, and each domain
            // list is pipe-separated.
            AddPreset(tpl, "短视频", 76, "douyin.com|kuaishou.com|ixigua.com|huya.com|douyu.com|youtube.com|bilibili.com");
            AddPreset(tpl, "游戏平台", 120, "steampowered.com|store.steampowered.com|wegame.com|17173.com|gamersky.com");
            AddPreset(tpl, "社交聊天", 164, "qq.com|tiktok.com|instagram.com|facebook.com|twitter.com|x.com|discord.com");

            // Resizing reruns LayoutAll; the direct call sizes the cards for the initial width.
            this.Resize += delegate { LayoutAll(); };
            LayoutAll();
        }

        /// <summary>
        /// Builds a switch row as a 22 px label at the given position with a smaller hint line
        /// directly beneath it.
        /// </summary>
        private void AddLab(Control parent, string text, int x, int y, string hint)
        {
            var l = new Label { Text = text, Font = Theme.Body, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            l.SetBounds(x, y, 400, 22);
            parent.Controls.Add(l);
            var h = new Label { Text = hint, Font = Theme.Tiny, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(x, y + 22, 780, 18);
            parent.Controls.Add(h);
        }

        /// <summary>
        /// Builds one preset row: a category tag at x = 22, followed by one clickable chip per
        /// domain in the pipe-separated list.
        /// </summary>
        private void AddPreset(Control parent, string label, int y, string sites)
        {
            var tag = new FlatButton
            {
                Text = label,
                Fill = Theme.Surface,
                TextColor = Theme.Accent,
                Outline = true,
                OutlineColor = ColorTranslator.FromHtml("#C3D4F8"),
                HoverFill = Theme.AccentSoft,
                PressFill = Theme.AccentSoft,
            };
            tag.SetBounds(22, y, 130, 32);
            parent.Controls.Add(tag);

            var arr = sites.Split('|');
            // Chips run left to right from x = 162, each one advancing by its own width plus 6 px,
            // and they never wrap to a new line.
            int chipX = 162;
            foreach (var item in arr)
            {
                var chip = new Chip();
                chip.ChipText = item;
                chip.Removable = false;
                chip.Fill = Theme.SurfaceAlt;
                chip.Stroke = Theme.Border;
                chip.Cursor = Cursors.Hand;
                chip.Location = new Point(chipX, y);
                // Each chip is bound to its own domain, so clicking it adds exactly that entry.
                var captured = item;
                chip.Clicked += delegate
                {
                    // The domain is appended to the editor's list, and SetItems is called with
                    // that list to refresh the display; Save then stores and applies it like a
                    // typed entry.
                    _sites.Items.Add(captured);
                    _sites.SetItems(_sites.Items);
                    Save();
                };
                parent.Controls.Add(chip);
                chipX += chip.Width + 6;
            }
        }

        // ----------------------------------------------------------------
        // 数据
        // ----------------------------------------------------------------
        public override void RefreshView() { Load(); }

        private void Load()
        {
            // Reads the store snapshot and fills the editor and both switches under _loading; the
            // finally block clears the flag even if a setter throws, so later edits are still
            // saved.
            var c = _store.Current;
            _loading = true;
            try
            {
                _sites.SetItems(c.BlockedSites);
                _hostsOn.Value = c.HostsBlockEnabled;
                _titleOn.Value = c.TitleWatchEnabled;
            }
            finally
            {
                _loading = false;
            }
            // Status and layout are refreshed after the flag is cleared, so they reflect the
            // values just loaded.
            UpdateStatus();
            LayoutAll();
        }

        private void Save()
        {
            if (_loading) return;
            // The items are copied into a new list, so the stored configuration does not share the
            // editor's list instance.
            var sites = new List<string>(_sites.Items);
            bool hosts = _hostsOn.Value;
            bool title = _titleOn.Value;
            _store.Mutate(c => { c.BlockedSites = sites; c.HostsBlockEnabled = hosts; c.TitleWatchEnabled = title; });
            // Every save ends here, so any list or switch change reaches the hosts file without
            // pressing the apply button.
            ApplyInternal();
        }

        private void ApplyNow()
        {
            // Only this manual path asks for confirmation first; Save applies without prompting.
            if (!Msg.Confirm(this, "立即应用", "现在就把黑名单写入 hosts 文件吗？")) return;
            ApplyInternal();
        }

        private void ApplyInternal()
        {
            if (_applying) return;
            _applying = true;
            try
            {
                var c = _store.Current;
                // Hosts entries are removed when the switch is off or the list is empty, so
                // clearing the last site removes the block even while the switch is on.
                if (!c.HostsBlockEnabled || c.BlockedSites.Count == 0)
                {
                    HostsBlocker.Remove();
                }
                else
                {
                    var res = HostsBlocker.Apply(c.BlockedSites);
                    // A failed write only warns, because the configuration was already stored and
                    // keeps the new values.
                    if (!res.Ok) Msg.Warn(this, "写入 hosts 失败", res.Message);
                }
                // The engine is notified on both branches, including after a failed write.
                _engine.OnConfigChanged();
                UpdateStatus();
            }
            finally
            {
                _applying = false;
            }
        }

        private void UpdateStatus()
        {
            var c = _store.Current;
            bool admin = HostsBlocker.HasAdminPrivilege;
            int cur = HostsBlocker.CurrentEntryCount();
            int want = HostsBlocker.BuildEntries(c.BlockedSites).Count;
            // Branch order matters: missing admin rights wins over every other state, then an
            // empty list, then the enabled and disabled cases.
            if (!admin)
            {
                _status.Text = "⚠ 当前没有管理员权限，hosts 拦截无法生效";
                _status.ForeColor = Theme.Warn;
                _detail.Text = "请以管理员身份运行本程序（右键 → 以管理员身份运行），或重新运行安装包。";
            }
            else if (c.BlockedSites.Count == 0)
            {
                _status.Text = "黑名单为空，当前没有拦截任何网站";
                _status.ForeColor = Theme.Text;
                _detail.Text = "在上面添加网址后会立即写入 hosts。";
            }
            else if (c.HostsBlockEnabled)
            {
                // hosts 里一条规则也没有（写入失败或刚还原过）时不能说已生效。
                _status.Text = (cur > 0 ? "✔ 拦截已生效：" : "⚠ 拦截未生效：") + c.BlockedSites.Count + " 个网站 / " + cur + " 条规则";
                // Example: 3 sites with 5 rules in hosts but 6 built gives the green "effective"
                // text with 3 sites / 5 rules plus the pending-rules note; with 0 rules in hosts
                // the same line switches to the warning text and Warn colour.
                _status.ForeColor = cur > 0 ? Theme.Success : Theme.Warn;
                _detail.Text = "hosts 文件路径：" + Paths.HostsFile + (want != cur ? "（部分规则待写入）" : "");
            }
            else
            {
                _status.Text = "已关闭 hosts 拦截（仅保留标题兜底）";
                _status.ForeColor = Theme.TextMuted;
                _detail.Text = "黑名单里还有 " + c.BlockedSites.Count + " 个网站，打开上面的开关即可重新生效。";
            }
            // The preset hint is reset on every status update, whichever branch ran.
            _presetHint.Text = "点击下面的标签即可加入黑名单，也可以直接在上面的输入框里粘贴网址。";
        }

        private void ClearAll()
        {
            if (!Msg.Confirm(this, "清空黑名单", "确定要移除全部网站并撤销 hosts 拦截吗？")) return;
            // Emptying the editor and saving stores an empty list, which ApplyInternal turns into
            // HostsBlocker.Remove.
            _sites.SetItems(new List<string>());
            Save();
            Msg.Info(this, "已清空", "hosts 拦截区块已移除，系统 hosts 文件已恢复原状。");
        }

        private void ShowHosts()
        {
            try
            {
                // A missing file gets its own message, and any read or dialog error is shown as a
                // warning instead of propagating.
                if (!System.IO.File.Exists(Paths.HostsFile))
                {
                    Msg.Info(this, "hosts 不存在", "系统中没有找到 hosts 文件。");
                    return;
                }
                string text;
                using (var sr = new System.IO.StreamReader(Paths.HostsFile, System.Text.Encoding.Default))
                {
                    text = sr.ReadToEnd();
                }
                using (var dlg = new HostsViewer(text))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                Msg.Warn(this, "读取失败", ex.Message);
            }
        }

        private void Restore()
        {
            if (!Msg.Confirm(this, "还原 hosts", "将把 hosts 文件还原成安装前的原始内容，确定吗？")) return;
            // Only the hosts file is restored and the blacklist in the store is kept, so with
            // hosts blocking on, the next Save writes its entries back.
            string msg = HostsBlocker.RestoreOriginal();
            UpdateStatus();
            Msg.Info(this, "还原完成", msg);
        }

        private void LayoutAll()
        {
            // Below 200 px nothing is resized.
            int w = ContentWidth;
            if (w < 200) return;
            foreach (Control c in Body.Controls)
            {
                if (c is CardPanel)
                {
                    // Cards take the full width; inside them the list editor keeps 22 px margins
                    // (w − 44) and labels narrower than 400 px get w − 60. For w = 800 that gives
                    // cards 800, the editor 756 and such labels 740.
                    c.Width = w;
                    foreach (Control d in c.Controls)
                    {
                        if (d is ListEditor) d.Width = w - 44;
                        else if (d is Label && d.Width < 400) d.Width = w - 60;
                    }
                }
            }

            // 操作按钮单行自动换行排版
            if (_actionCard != null)
                Theme.LayoutButtonRow(_actionRow, 22, 216, 8);
        }
    }

    /// <summary>
    /// Resizable window that shows the given hosts text read-only in an unwrapped, scrollable
    /// monospace box, with a Close button in a bar along the bottom.
    /// </summary>
    internal sealed class HostsViewer : Form
    {
        public HostsViewer(string content)
        {
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Theme.Surface;
            this.ClientSize = new Size(760, 560);
            // 等宽字体只建一份，窗口释放时一起释放。
            Font mono = new Font("Consolas", 9.5f);
            this.Disposed += delegate { mono.Dispose(); };
            this.Font = mono;
            this.Text = "hosts 文件内容（只读）";

            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, BackColor = Theme.SurfaceAlt, BorderStyle = BorderStyle.None,
                Text = content, Font = mono,
            };
            this.Controls.Add(box);
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Surface };
            this.Controls.Add(bar);
            var close = new FlatButton { Text = "关闭" };
            close.SetBounds(bar.Width - 106, 10, 92, 36);
            // Anchored right so the button follows the bar's right edge when the window is
            // resized.
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Click += delegate { this.Close(); };
            bar.Controls.Add(close);
        }
    }
}
