/*
 * A scrollable page holding one auto-sizing Body panel, inset by Pad at top and left. Body grows
 * and shrinks with its children, but every resize sets its minimum width to ContentWidth, so it
 * never gets narrower than the visible content area. RefreshView is an empty hook for subclasses.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>
    /// 主窗口右侧各页面的基类：可滚动，内容放在 Body 里（子控件从 x = 0 起排），
    /// 页面按 ContentWidth 排版，切到这一页时 ShellForm 调 RefreshView。
    /// </summary>
    internal class PageBase : Panel
    {
        private const int Pad = 28;
        private readonly Panel _body;

        public PageBase()
        {
            AutoScroll = true;
            BackColor = Theme.SurfaceAlt;
            _body = new Panel();
            _body.BackColor = Color.Transparent;
            _body.Location = new Point(Pad, Pad);
            _body.AutoSize = true;
            _body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The bottom padding leaves a Pad-sized margin under the last child when the page
            // scrolls to the end.
            _body.Padding = new Padding(0, 0, 0, Pad);
            Controls.Add(_body);
        }

        /// <summary>导航里显示的名字；默认取 Text（ShellForm 会填上）。</summary>
        public virtual string Title { get { return Text; } }

        public virtual void RefreshView()
        {
        }

        public Panel Body { get { return _body; } }

        /// <summary>内容区可用宽度（去掉左右边距）。</summary>
        public int ContentWidth
        {
            // A client width of 800 gives 744. A client narrower than 56 gives 0 instead of a
            // negative width.
            get { return Math.Max(0, ClientSize.Width - Pad * 2); }
        }

        protected override void OnResize(EventArgs e)
        {
            // GrowAndShrink alone would size Body to its children, and this minimum keeps it at
            // least as wide as the content area.
            _body.MinimumSize = new Size(ContentWidth, 0);
            base.OnResize(e);
        }
    }
}
