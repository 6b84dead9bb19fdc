/*
 * Edits three process-name lists held in the shared ConfigStore: programs whose use is not timed,
 * programs to be ended, and processes never ended, plus a switch that pauses timing while a
 * whitelisted program is used. The constructor builds the cards once, then LoadAll copies the
 * store's current config into the editors and labels, and RefreshView repeats that copy. Editor
 * changes, picks from the process picker and the game preset are each written back through
 * ConfigStore.Mutate with a fresh copy of the list. ProcessPickerDialog lists running windowed
 * processes and hands one process name back to Pick. LayoutAll stretches cards and rows to the
 * content width on every resize.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    /// <summary>应用管理页：白名单、黑名单、保护名单。</summary>
    internal sealed class AppsPage : PageBase
    {
        private readonly GuardEngine _engine;
        /// <summary>
        /// Reads of the lists go through Current and writes through Mutate.
        /// </summary>
        private readonly ConfigStore _store;

        private ListEditor _white;
        private ListEditor _black;
        private ListEditor _protect;
        private ToggleSwitch _pauseOnWhite;
        private Label _whiteCount, _blackCount, _hostsHint;
        private Label _pauseLabel;

        /// <summary>
        /// The bar and its buttons are kept so that LayoutAll can widen the row and lay the three
        /// buttons out again after a resize.
        /// </summary>
        private Panel _bar;
        private readonly List<FlatButton> _barButtons = new List<FlatButton>();

        public AppsPage(GuardEngine engine)
        {
            _engine = engine;
            _store = engine.Store;
            AutoScroll = true;
            // Build must run before LoadAll, because LoadAll writes into the editors, switch and
            // labels that Build creates.
            Build();
            LoadAll();
        }

        public override string Title { get { return "应用管理"; } }

        private void Build()
        {
            Label pageTitle = new Label();
            pageTitle.Text = "应用管理";
            pageTitle.Font = Theme.H1; pageTitle.ForeColor = Theme.Text; pageTitle.BackColor = Color.Transparent;
            pageTitle.AutoSize = false; pageTitle.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(pageTitle);

            Label hint = new Label();
            hint.Text = "白名单里的程序不计时间；黑名单里的程序一打开就会被自动结束。";
            hint.Font = Theme.Small; hint.ForeColor = Theme.TextMuted; hint.BackColor = Color.Transparent;
            hint.AutoSize = false; hint.SetBounds(0, 38, 760, 24);
            Body.Controls.Add(hint);

            // y is the running top edge of the next block, and NewCard hands back the next free y
            // through its out parameter.
            int y = 64;

            // 白名单
            CardPanel wcard = NewCard(0, y, 0, 250, "白名单程序（使用时不计时）", out y);
            _white = new ListEditor(NormalizeApp);
            // Width 0 is replaced by LayoutAll, which sets every ListEditor to the content width
            // minus 44.
            _white.SetBounds(22, 56, 0, 120);
            _white.SetHint("输入进程名后回车，例如 winword、code、wps");
            wcard.Controls.Add(_white);

            _whiteCount = new Label();
            _whiteCount.Font = Theme.Small; _whiteCount.ForeColor = Theme.TextMuted; _whiteCount.BackColor = Color.Transparent;
            _whiteCount.AutoSize = false; _whiteCount.SetBounds(22, 186, 400, 20);
            wcard.Controls.Add(_whiteCount);

            _pauseOnWhite = new ToggleSwitch();
            _pauseOnWhite.SetBounds(600, 16, 44, 24);
            wcard.Controls.Add(_pauseOnWhite);
            Label pl = new Label();
            pl.Text = "用白名单程序时暂停计时";
            pl.Font = Theme.Small; pl.ForeColor = Theme.TextMuted; pl.BackColor = Color.Transparent;
            pl.AutoSize = false; pl.SetBounds(656, 17, 200, 22);
            wcard.Controls.Add(pl);
            _pauseLabel = pl;
            // The card title, added first, spans the card width; the switch and its label go above it.
            _pauseOnWhite.BringToFront(); pl.BringToFront();

            // The list and the switch both call SaveWhite, so each change to either one writes the
            // whole whitelist and the switch state together.
            _white.ListChanged += delegate { SaveWhite(); };
            _pauseOnWhite.ValueChanged += delegate { SaveWhite(); };

            // 黑名单
            CardPanel bcard = NewCard(0, y, 0, 250, "禁止使用的程序（发现即结束）", out y);
            _black = new ListEditor(NormalizeApp);
            _black.SetBounds(22, 56, 0, 120);
            _black.SetHint("输入进程名后回车，例如 steam、lol、wegame");
            bcard.Controls.Add(_black);
            _black.ListChanged += delegate { SaveBlack(); };

            _blackCount = new Label();
            _blackCount.Font = Theme.Small; _blackCount.ForeColor = Theme.TextMuted; _blackCount.BackColor = Color.Transparent;
            _blackCount.AutoSize = false; _blackCount.SetBounds(22, 186, 400, 20);
            bcard.Controls.Add(_blackCount);

            // 快捷按钮行
            Panel bar = new Panel();
            bar.BackColor = Color.Transparent;
            // The bar is given its real width by LayoutAll.
            bar.SetBounds(0, y, 0, 38);
            Body.Controls.Add(bar);
            FlatButton pick = MakeButton("从运行中的程序添加（白名单）", Theme.Surface, Theme.Text);
            FlatButton pick2 = MakeButton("从运行中的程序添加（黑名单）", Theme.Surface, Theme.Text);
            FlatButton preset = MakeButton("一键添加常见游戏", Theme.Surface, Theme.Text);
            pick.Click += delegate { Pick("white"); };
            pick2.Click += delegate { Pick("black"); };
            preset.Click += delegate { PresetGames(); };
            _bar = bar;
            _barButtons.Add(pick); _barButtons.Add(pick2); _barButtons.Add(preset);
            bar.Controls.Add(pick);
            bar.Controls.Add(pick2);
            bar.Controls.Add(preset);
            // The bar is not a card, so y is advanced by hand: 38 pixels of bar plus a 16-pixel
            // gap, matching the gap NewCard leaves.
            y += 54;

            // 保护名单
            CardPanel pcard = NewCard(0, y, 0, 220, "系统保护名单（永远不会结束）", out y);
            _protect = new ListEditor(NormalizeApp);
            _protect.SetBounds(22, 56, 0, 110);
            _protect.SetHint("系统关键进程在列表里，避免误伤导致系统异常");
            pcard.Controls.Add(_protect);
            _protect.ListChanged += delegate { SaveProtect(); };

            _hostsHint = new Label();
            _hostsHint.Font = Theme.Tiny;
            _hostsHint.ForeColor = Theme.TextFaint;
            _hostsHint.BackColor = Color.Transparent;
            _hostsHint.AutoSize = false;
            _hostsHint.SetBounds(22, 176, 760, 34);
            pcard.Controls.Add(_hostsHint);

            // Layout depends on ContentWidth, so it is redone on every resize and once now that
            // all controls exist.
            Resize += delegate { LayoutAll(); };
            LayoutAll();
        }

        /// <summary>
        /// Adds a card to Body with an H3 title at (22, 18) and returns it; nextY is y + h + 16, so
        /// a card at y 64 with height 250 gives 330 for the next block.
        /// </summary>
        private CardPanel NewCard(int x, int y, int w, int h, string title, out int nextY)
        {
            CardPanel c = new CardPanel();
            c.SetBounds(x, y, w, h);
            Body.Controls.Add(c);
            Label t = new Label();
            t.Text = title;
            t.Font = Theme.H3; t.ForeColor = Theme.Text; t.BackColor = Color.Transparent;
            t.AutoSize = false; t.SetBounds(22, 18, 600, 24);
            c.Controls.Add(t);
            nextY = y + h + 16;
            return c;
        }

        /// <summary>
        /// Surface-filled buttons get an outline and the surface hover and press shades; any other
        /// fill uses AccentDark for both hover and press. Height is fixed at 34, and width is not
        /// set here.
        /// </summary>
        private FlatButton MakeButton(string text, Color fill, Color tc)
        {
            FlatButton b = new FlatButton();
            b.Text = text;
            b.Fill = fill; b.TextColor = tc;
            b.Outline = fill == Theme.Surface;
            b.OutlineColor = Theme.BorderStrong;
            b.HoverFill = fill == Theme.Surface ? Theme.SurfaceHover : Theme.AccentDark;
            b.PressFill = fill == Theme.Surface ? Theme.SurfacePress : Theme.AccentDark;
            b.Font = Theme.Body;
            b.Height = 34;
            return b;
        }

        /// <summary>把用户输入整理成进程名：去掉路径、扩展名、转小写。</summary>
        private static string NormalizeApp(string raw)
        {
            if (raw == null) return null;
            string s = raw.Trim();
            // Only a backslash counts as a path separator, so "C:\Games\Steam.exe" becomes
            // "Steam.exe" and then "steam".
            int slash = s.LastIndexOf('\\');
            if (slash >= 0) s = s.Substring(slash + 1);
            int dot = s.LastIndexOf('.');
            // dot > 0 stops a leading dot from emptying the name. Only the last extension goes, so
            // "battle.net.exe" gives "battle.net", but "battle.net" typed on its own loses ".net"
            // and becomes "battle".
            if (dot > 0) s = s.Substring(0, dot);
            s = s.ToLowerInvariant();
            // Names shorter than 2 or longer than 40 characters give null, as does any character
            // other than a letter, digit, underscore, hyphen or dot; "my game" fails on the space.
            if (s.Length < 2 || s.Length > 40) return null;
            foreach (char c in s)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return null;
            }
            return s;
        }

        public override void RefreshView()
        {
            LoadAll();
        }

        private void LoadAll()
        {
            // The count labels are built from the config's lists rather than from the editors, and
            // LayoutAll runs at the end so the new text gets its widths.
            AppConfig c = _store.Current;
            _white.SetItems(c.WhitelistApps);
            _black.SetItems(c.BlockedApps);
            _protect.SetItems(c.ProtectedProcesses);
            _pauseOnWhite.Value = c.PauseOnWhitelist;
            _whiteCount.Text = c.WhitelistApps.Count + " 个程序不计时间。常见做法：把 Word / 画图 / 查资料工具加进来。";
            _blackCount.Text = c.BlockedApps.Count + " 个程序被禁止。程序名就是任务管理器里「详细信息」那一列的名字。";
            _hostsHint.Text = "程序被杀不掉多半是它在保护名单里；想让某个系统进程绝对安全，也可以手动加进来。";
            LayoutAll();
        }

        private void SaveWhite()
        {
            // The editor's items are copied into a new list before Mutate, so the config receives
            // its own list and the delegate captures a fixed snapshot.
            List<string> w = new List<string>(_white.Items);
            bool pause = _pauseOnWhite.Value;
            _store.Mutate(delegate(AppConfig c)
            {
                c.WhitelistApps = w;
                c.PauseOnWhitelist = pause;
            });
        }

        private void SaveBlack()
        {
            // The copy is made for the same reason as in SaveWhite.
            List<string> b = new List<string>(_black.Items);
            _store.Mutate(delegate(AppConfig c) { c.BlockedApps = b; });
        }

        private void SaveProtect()
        {
            List<string> p = new List<string>(_protect.Items);
            _store.Mutate(delegate(AppConfig c) { c.ProtectedProcesses = p; });
        }

        private void Pick(string target)
        {
            // Any target other than "white" goes to the blacklist.
            using (ProcessPickerDialog dlg = new ProcessPickerDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // An OK result with an empty name changes nothing.
                if (dlg.SelectedProcessName.Length == 0) return;
                if (target == "white")
                {
                    // The picked name is added directly to the editor's Items, with no
                    // NormalizeApp and no duplicate check, so it keeps the process's own casing.
                    // SetItems is then given that same list, and the save follows directly.
                    _white.Items.Add(dlg.SelectedProcessName);
                    _white.SetItems(_white.Items);
                    SaveWhite();
                }
                else
                {
                    _black.Items.Add(dlg.SelectedProcessName);
                    _black.SetItems(_black.Items);
                    SaveBlack();
                }
            }
        }

        private void PresetGames()
        {
            string[] games = new string[]
            {
                "steam", "steamwebhelper", "lol", "crossfire", "dnf", "wegame",
                "qqgame", "battle.net", "minecraft", "javaw", "genshin", "honorofkings"
            };
            // Names are compared without case, because a name taken from the process picker keeps
            // its own spelling, so each preset is added at most once.
            // Example: with "Steam" and "lol" already listed, ten names are added.
            List<string> existing = new List<string>(_black.Items);
            // added counts only names not already present, comparing against the growing existing
            // list.
            int added = 0;
            foreach (string g in games)
            {
                bool exists = false;
                foreach (string e in existing) if (string.Equals(e, g, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                if (!exists) { existing.Add(g); added++; }
            }
            // When every preset is already listed, nothing is saved and the editor is left as it
            // is.
            if (added == 0)
            {
                Msg.Info(this, "已经都在列表里了", "常见游戏程序已经全部加入黑名单。");
                return;
            }
            // existing already holds the old items followed by the new ones, so it replaces the
            // editor's contents in a single call.
            _black.SetItems(existing);
            SaveBlack();
            Msg.Info(this, "已添加", "新增 " + added + " 个常见游戏程序到黑名单。\n\n如果某个游戏不在其中，可以点上面的「从运行中的程序添加」。");
        }

        private void LayoutAll()
        {
            // Below 200 pixels nothing is laid out, which also covers calls made before the page
            // has a real size.
            int w = ContentWidth;
            if (w < 200) return;
            foreach (Control c in Body.Controls)
            {
                if (c is CardPanel)
                {
                    c.Width = w;
                    foreach (Control cc in c.Controls)
                    {
                        ListEditor le = cc as ListEditor;
                        if (le != null) le.Width = w - 44;
                        else
                        {
                            Label l = cc as Label;
                            // Labels placed at x 22 are stretched to w - 44. These are the card
                            // titles, the count labels and the hosts hint; the pause label sits
                            // elsewhere and is placed below.
                            if (l != null && l.Left == 22) l.Width = w - 44;
                        }
                    }
                }
            }
            if (_pauseOnWhite != null && _pauseOnWhite.Parent != null)
            {
                // The switch and its label are right-aligned: a label width plus 4, a 24-pixel
                // right margin, a 12-pixel gap and a 44-pixel switch, never left of x 320. For
                // example, w 900 and lw 144 give sx 676, with the label at 732 ending at 876,
                // which is w - 24.
                int lw = TextRenderer.MeasureText("用白名单程序时暂停计时", Theme.Small).Width + 4;
                int sx = Math.Max(320, w - 24 - lw - 12 - 44);
                _pauseOnWhite.Location = new Point(sx, 16);
                if (_pauseLabel != null) _pauseLabel.SetBounds(sx + 56, 17, lw, 22);
            }
            if (_bar != null)
            {
                _bar.Width = w;
                // The buttons are placed within the bar from (0, 0) with a 10-pixel gap.
                Theme.LayoutButtonRow(_barButtons, 0, 0, 10);
            }
        }
    }

    /// <summary>从当前运行的程序里挑一个，名字取自 Process.ProcessName。</summary>
    internal sealed class ProcessPickerDialog : Form
    {
        private ListView _list;

        /// <summary>
        /// Stays null until AcceptPick sets it from the chosen row's Tag.
        /// </summary>
        public string SelectedProcessName { get; private set; }

        public ProcessPickerDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(520, 520);
            Font = Theme.Body;
            ShowInTaskbar = false;
            Text = "选择程序";

            Label t = new Label();
            t.Text = "选择一个正在运行的程序";
            t.Font = Theme.H2; t.ForeColor = Theme.Text; t.BackColor = Color.Transparent;
            t.AutoSize = false; t.SetBounds(22, 16, 460, 28);
            Controls.Add(t);

            Label h = new Label();
            h.Text = "「进程名」一列就是需要填进白名单 / 黑名单的内容。";
            h.Font = Theme.Small; h.ForeColor = Theme.TextMuted; h.BackColor = Color.Transparent;
            h.AutoSize = false; h.SetBounds(22, 46, 460, 20);
            Controls.Add(h);

            _list = new ListView();
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.GridLines = false;
            _list.BorderStyle = BorderStyle.None;
            _list.Font = Theme.Small;
            _list.SetBounds(18, 72, 484, 380);
            _list.Columns.Add("窗口标题", 250);
            _list.Columns.Add("进程名", 150);
            _list.Columns.Add("PID", 70);
            // Double-click and the OK button both go through AcceptPick, so the same no-selection
            // check applies to each.
            _list.DoubleClick += delegate { AcceptPick(); };
            Controls.Add(_list);

            FlatButton ok = new FlatButton();
            ok.Text = "选中";
            ok.SetBounds(412, 462, 90, 38);
            ok.Click += delegate { AcceptPick(); };
            Controls.Add(ok);

            FlatButton cancel = new FlatButton();
            cancel.Text = "取消";
            cancel.Fill = Color.FromArgb(0xEE, 0xF1, 0xF5);
            cancel.TextColor = Theme.TextMuted;
            cancel.HoverFill = Color.FromArgb(0xE3, 0xE7, 0xED);
            cancel.PressFill = Color.FromArgb(0xD8, 0xDD, 0xE5);
            cancel.SetBounds(314, 462, 90, 38);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            // The list is filled once, when the dialog is built, and is not refreshed while the
            // dialog is open.
            FillList();
        }

        private void FillList()
        {
            _list.Items.Clear();
            // Keyed by process name with case ignored, so a program with several windowed
            // processes appears once, using the first one enumerated.
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Process[] procs;
            // If the process list cannot be read, the dialog opens empty.
            try { procs = Process.GetProcesses(); }
            catch { return; }
            foreach (Process p in procs)
            {
                // Reading a property of a process that has exited or cannot be accessed can throw.
                // The empty catch skips such a process, and finally still disposes it.
                try
                {
                    // Only processes with a main window and a non-empty title are listed, and
                    // names starting with KidsPCGuard are skipped.
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    string title = p.MainWindowTitle;
                    if (string.IsNullOrEmpty(title)) continue;
                    string name = p.ProcessName;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (name.StartsWith("KidsPCGuard", StringComparison.OrdinalIgnoreCase)) continue;
                    if (seen.ContainsKey(name)) continue;
                    seen[name] = title;
                    ListViewItem item = new ListViewItem(Truncate(title, 34));
                    item.SubItems.Add(name);
                    item.SubItems.Add(p.Id.ToString(CultureInfo.InvariantCulture));
                    // Tag holds the untruncated process name that AcceptPick returns; only the
                    // title column is shortened.
                    item.Tag = name;
                    _list.Items.Add(item);
                }
                catch
                {
                }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Line breaks become spaces before trimming. Text longer than n keeps its first n
        /// characters plus an ellipsis, so a 40-character title with n 34 shows as 35 characters.
        /// </summary>
        private static string Truncate(string s, int n)
        {
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length > n) return s.Substring(0, n) + "…";
            return s;
        }

        private void AcceptPick()
        {
            // With no row selected, a message is shown and the dialog stays open.
            if (_list.SelectedItems.Count == 0)
            {
                Msg.Info(this, "请先选择", "请在列表里点一行选中要添加的程序。");
                return;
            }
            SelectedProcessName = _list.SelectedItems[0].Tag as string;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
