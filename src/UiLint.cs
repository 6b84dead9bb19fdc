/*
 * Runs a headless layout audit: it builds the main window and its engine, shows every page in
 * turn, walks the visible control tree and both first-run dialog steps, and collects text
 * descriptions of controls whose geometry would clip or hide content. Sizes are measured with
 * TextRenderer against each control's current bounds, so the checks only mean something after the
 * forms have been shown and their messages pumped. Run gathers everything into one list, writes it
 * to an optional file and to the console, and returns 0 for no problems and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using KidsPCGuard.Core;
using KidsPCGuard.UI;

namespace KidsPCGuard
{
    // -------------------------------------------------------------------
    // 界面布局回归审计（--lint）
    // -------------------------------------------------------------------
    // 构造完整界面 + 把每个页面都显示一遍，扫描可见控件树，找出
    // “布局上会出问题”的控件（文字/数字被裁掉、按钮过窄、尺寸塌陷等）。
    // 不依赖截图、不依赖视力判断，纯靠控件几何与 TextRenderer 测量，稳定可复现。
    //
    // 为什么只报 Label/按钮而不查 Panel：Panel 的大小由父容器分配，
    // 无头构造下尚未做过完整的 WinForms 布局传递，此时 Panel.Width 还是 0，
    // 检查它没有意义。文字溢出才是真会让人看见问题的东西。
    internal static class UiLint
    {
        public static int Run(string[] args)
        {
            string startPage = "dashboard";
            string outFile = null;
            // Scanning stops one short of the end because each flag takes the following argument
            // as its value; a flag given last with no value is ignored, and a repeated flag keeps
            // its later value.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--startpage", StringComparison.OrdinalIgnoreCase))
                    startPage = args[i + 1];
                if (string.Equals(args[i], "--out", StringComparison.OrdinalIgnoreCase))
                    outFile = args[i + 1];
            }

            Log.Init(Paths.DataDir);
            Log.Info("开始界面布局自检");

            List<string> problems = new List<string>();
            int visited = 0;

            ShellForm shell = null;
            try
            {
                GuardEngine engine = new GuardEngine(ConfigStore.Instance);
                shell = new ShellForm(engine, startPage);
                // 需要真正建出句柄，DPI 相关的布局迟到计算才会发生，
                // 否则审计到的尺寸可能是未经 DPI 缩放的设计尺寸。
                shell.CreateControl();
                shell.Show();
                // Pumps pending window messages so the show and layout work actually happens
                // before anything is measured.
                Application.DoEvents();

                Control content = null;
                foreach (KeyValuePair<string, PageBase> kv in shell.AllPages)
                {
                    // Each page is shown before it is walked, so only the active page's controls
                    // carry real sizes at the time they are measured. Only the pages' container is
                    // walked per page; the shared navigation is walked once below.
                    shell.ShowPage(kv.Key);
                    Application.DoEvents();
                    // Remembered so the navigation pass below can skip this container; after the
                    // loop it holds the parent of the last page shown.
                    content = kv.Value.Parent;
                    Walk(content, kv.Value.Title, problems, ref visited);
                }
                // Every direct child of the shell other than that container is audited under the
                // navigation label.
                foreach (Control c in shell.Controls)
                    if (c != content) Check(c, "导航", problems, 0, ref visited);
                CheckFirstRunDialogs(problems, ref visited);
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the interface becomes one problem entry,
                // so the run still reports and exits with 1.
                problems.Add("构造界面时抛异常：" + ex.Message);
                Log.Error("布局自检异常", ex);
            }
            finally
            {
                // Disposal errors are swallowed so they cannot replace the report.
                if (shell != null) { try { shell.Dispose(); } catch { } }
            }

            // 结果走文件而不是控制台：exe 是 WinExe，直接往屏幕回写不可靠。
            StringBuilder sb = new StringBuilder();
            if (problems.Count == 0)
            {
                sb.AppendLine("LAYOUT OK（检查了 " + visited + " 个控件）");
            }
            else
            {
                sb.AppendLine("LAYOUT 问题 " + problems.Count + " 处（检查了 " + visited + " 个控件）：");
                for (int i = 0; i < problems.Count; i++)
                    sb.AppendLine("  " + (i + 1) + ". " + problems[i]);
            }
            if (outFile != null)
            {
                // The report is written as UTF-8 with a byte order mark; if the write fails the
                // error is dropped and the console output below still happens.
                try { System.IO.File.WriteAllText(outFile, sb.ToString(), new System.Text.UTF8Encoding(true)); }
                catch { }
            }

            if (problems.Count == 0)
            {
                Console.WriteLine("LAYOUT OK（检查了 " + visited + " 个控件）");
                return 0;
            }
            Console.WriteLine("LAYOUT 问题 " + problems.Count + " 处（检查了 " + visited + " 个控件）：");
            for (int i = 0; i < problems.Count; i++)
                Console.WriteLine("  " + (i + 1) + ". " + problems[i]);
            return 1;
        }

        // 遍历一棵控件树，記录问题。pageName 用于定位是哪一页出的事。
        private static void Walk(Control root, string pageName, List<string> problems, ref int visited)
        {
            // Only the children are checked; root itself is neither counted nor inspected.
            foreach (Control c in root.Controls)
                Check(c, pageName, problems, 0, ref visited);
        }

        // ------------------------------------------------------------------
        // 首次运行两步窗体
        // ------------------------------------------------------------------
        // UiLint.Walk 从 ShellForm 往下遍历，抓不到首次运行窗口（它不是 ShellForm 的子控件）。
        // 而这两个窗口正是用户第一次勾选家长控制时看到的界面，必须单独审计，
        // 否则布局回归会漏掉最容易出问题的那一块。
        private static void CheckFirstRunDialogs(List<string> problems, ref int visited)
        {
            CheckFirstRunDialog(0, "首次运行-设密码", problems, ref visited);
            CheckFirstRunDialog(1, "首次运行-作息", problems, ref visited);
        }

        private static void CheckFirstRunDialog(int step, string name, List<string> problems, ref int visited)
        {
            FirstRunDialog dlg = null;
            try
            {
                // The integer picks which step of the first-run dialog is built; Run audits steps
                // 0 and 1.
                dlg = new FirstRunDialog(step);
                // 显示一下，让内部的 DockStyle.Fill 区域和 BringToFront 顺序真正应用。
                // 只构造不 Show 的话，控件顺序就是原样，发现不了只有在显示时才会暴露的问题。
                dlg.Show();
                Application.DoEvents();

                // 检查一：BringToFront 的结果
                // 铺满客户区的容器若排在按钮前面，就会挡住按钮，界面上“什么都没有可点”。
                // 这里审计“下一步/完成”按钮是否出现在 Controls 列表里排在前面的 Fill 容器之后（= 被遮挡）。
                int firstFill = int.MaxValue;
                // Controls index order is z-order with index 0 frontmost; this finds the frontmost
                // Fill-docked control, and int.MaxValue means there is none.
                foreach (Control c in dlg.Controls)
                    if (c.Dock == DockStyle.Fill)
                        firstFill = Math.Min(firstFill, dlg.Controls.IndexOf(c));

                foreach (Control c in dlg.Controls)
                {
                    ButtonBase b = c as ButtonBase;
                    if (b == null) continue;
                    if (b.Text != "下一步" && b.Text != "完成") continue; // 纯图标按钮会误判

                    int z = dlg.Controls.IndexOf(c);
                    // A larger index means further back: with a Fill container at 0 and the button
                    // at 2, the button is reported as covered.
                    if (firstFill != int.MaxValue && z > firstFill)
                        problems.Add(name + " / 按钮 \"" + b.Text + "\" 被铺满客户区的容器挡住" +
                                     "（按钮 z=" + z + "，前面容器 z=" + firstFill + "）：界面上看不见也点不到");

                    // 检查二：按钮必须完全落在客户区内
                    if (c.Left < 0 || c.Top < 0 ||
                        c.Right > dlg.ClientSize.Width || c.Bottom > dlg.ClientSize.Height)
                        problems.Add(name + " / 按钮 \"" + b.Text + "\" 位置 " + c.Bounds +
                                     " 超出客户区 " + dlg.ClientSize);
                }

                // After the button checks, the whole dialog goes through the same generic audit as
                // the pages.
                Walk(dlg, name, problems, ref visited);
            }
            catch (Exception ex)
            {
                problems.Add(name + " 构造/显示时抛异常：" + ex.Message);
            }
            finally
            {
                // Hidden before disposal; any error during cleanup is ignored so the next step can
                // still be audited.
                if (dlg != null) { try { dlg.Hide(); dlg.Dispose(); } catch { } }
            }
        }

        private static void Check(Control c, string pageName, List<string> problems, int depth, ref int visited)
        {
            // Visible reads false for any control inside a hidden parent, so hidden subtrees are
            // still walked but add nothing to the count or the problem list.
            if (c.Visible)
            {
                visited++;
                Inspect(c, pageName, problems);
            }
            // 卡片内的子控件：越出卡片右/下边界，就是被卡片裁掉的信号。
            Control parent = c.Parent;
            // Depth counts levels below the walk root starting at 0, so only controls at depths 0
            // to 2 are tested against a CardPanel parent; the 2px allowance means a child ending
            // at 402 in a 400px card passes and one ending at 403 is reported.
            if (parent != null && depth < 3 && c.Visible && parent is CardPanel)
            {
                // 容器必须装得下自己：右边贴到容器右沿之后，就是父级容不下的信号。
                if (c.Right > parent.ClientSize.Width + 2)
                    problems.Add(pageName + " / " + c.GetType().Name + " \"" + Text(c) + "\" 右边界 " +
                                 c.Right + " 超出卡片 " + parent.ClientSize.Width);
                if (c.Bottom > parent.ClientSize.Height + 2)
                    problems.Add(pageName + " / " + c.GetType().Name + " \"" + Text(c) + "\" 下边界 " +
                                 c.Bottom + " 超出卡片 " + parent.ClientSize.Height);
            }
            foreach (Control ch in c.Controls)
                Check(ch, pageName, problems, depth + 1, ref visited);
        }

        private static void Inspect(Control c, string pageName, List<string> problems)
        {
            // 1) 尺寸塌陷：有父容器说明它本该参与排版，却被压成 0。
            if (!(c is Divider))     // 分隔线高度本来就是 1
            {
                // Anything narrower or shorter than 8px counts as collapsed, for example a 92x6
                // control; the early return skips the text checks, whose measurements would mean
                // little at that size.
                if (c.Width < 8 || c.Height < 8)
                {
                    problems.Add(pageName + " / " + c.GetType().Name + " \"" + Text(c) +
                                 "\" 尺寸塌陷 " + c.Width + "x" + c.Height);
                    return;
                }
            }

            Label l = c as Label;
            // Only fixed-size labels are measured, since an AutoSize label grows to fit its own
            // text.
            if (l != null && l.Text.Length > 0 && !l.AutoSize && !IsIconFont(l))
            {
                // NoPadding measures the bare text and the +2 below absorbs rounding; a
                // single-line text that fits ends the inspection here.
                Size sz = TextRenderer.MeasureText(l.Text, l.Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int w = sz.Width;
                // 有显式换行的文字不能只看单行宽度，要往下数行数。
                if (w <= l.Width + 2 && l.Text.IndexOf('\n') < 0)
                    return;

                // 单行放不下时文字会换行，只要换行后的高度够就不算被裁。
                Size one = TextRenderer.MeasureText("中", l.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                // The height of one sample ideograph in this font is used as the height of every
                // wrapped line.
                int lineH = one.Height;
                int lines = 0;
                string[] raws = l.Text.Replace("\r\n", "\n").Split('\n');
                // Clamped to 1 so the division below can never divide by zero.
                int wrapW = Math.Max(1, l.Width);
                foreach (string raw in raws)
                {
                    Size rs = TextRenderer.MeasureText(raw, l.Font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    int tw = rs.Width;
                    // Each source line adds its own wrap count, at least one line. Example: a
                    // 250px line in a 100px label gives ceil(2.5) = 3 lines.
                    lines += Math.Max(1, (int)Math.Ceiling(tw / (double)wrapW));
                }
                // Four pixels of slack are added: two source lines of 150px in a 100px label wrap
                // to 2 lines each, so with a 20px line height the label needs 4 x 20 + 4 = 84px
                // and is reported if shorter than 82px.
                int needH = lines * lineH + 4;
                if (needH > l.Height + 2)
                    problems.Add(pageName + " / Label \"" + Short(l.Text) + "\" 换行后需要 " + needH +
                                 "px 高，只有 " + l.Height + "px（文字被裁）");
            }

            FlatButton b = c as FlatButton;
            if (b != null && b.Text.Length > 0)
            {
                Size sz = TextRenderer.MeasureText(b.Text, b.Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int w = sz.Width;
                // 按钮文字按单行宽高判断。
                if (w > b.Width - 4)
                    problems.Add(pageName + " / 按钮 \"" + Short(b.Text) + "\" 需要 " + w +
                                 "px，按钮只有 " + b.Width + "px（文字会溢出）");
                // Six pixels of vertical room are required, so a 38px-high button accepts text up
                // to 32px high.
                int needH = sz.Height + 6;
                if (needH > b.Height)
                    problems.Add(pageName + " / 按钮 \"" + Short(b.Text) + "\" 需要 " + needH +
                                 "px 高，按钮只有 " + b.Height + "px（文字被裁）");
            }
        }

        // 图标字体（Segoe UI Symbol / Emoji）里放的不是真文字，MeasureText 会把
        // 一个 emoji 量出 20-30px，会误判成“文字被裁”。这里统一不按 AutoSize=false 来查。
        private static bool IsIconFont(Label l)
        {
            return l.Font != null &&
                   (l.Font.Name == "Segoe UI Emoji" || l.Font.Name == "Segoe UI Symbol");
        }

        /// <summary>
        /// Labels and buttons are identified by their shortened text; any other control falls back
        /// to its Name.
        /// </summary>
        private static string Text(Control c)
        {
            Label l = c as Label;
            if (l != null) return Short(l.Text);
            ButtonBase b = c as ButtonBase;
            if (b != null) return Short(b.Text);
            return c.Name;
        }

        /// <summary>
        /// Null or empty gives an empty string; line breaks become spaces so each problem stays on
        /// one line, and text longer than 24 characters is cut to 24 plus an ellipsis.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 24 ? s.Substring(0, 24) + "…" : s;
        }
    }
}
