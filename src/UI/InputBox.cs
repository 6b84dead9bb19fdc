/*
 * Wraps a borderless TextBox in a 38-pixel panel that paints its own rounded frame. LayoutInner
 * centres the inner box vertically and is rerun on resize and font change. Focus events on the
 * inner box switch the frame between a thin default stroke and a thicker accent stroke.
 * Placeholder text goes through a Win32 cue-banner message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>带圆角描边的输入容器：把内层 TextBox 装进一个 38 像素高的面板里，
    /// 文本垂直居中（根据字体自适应），占位文字通过 EM_SETCUEBANNER 实现。</summary>
    internal sealed class InputBox : Panel
    {
        /// <summary>
        /// Public so callers read and write the text and subscribe to events directly; the panel
        /// only owns layout and the frame.
        /// </summary>
        public TextBox Inner = new TextBox();
        /// <summary>
        /// Set by the inner box's focus events, not the panel's, because the panel itself never
        /// holds keyboard focus.
        /// </summary>
        private bool _focus;
        private Color _border = Theme.BorderStrong;

        public InputBox()
        {
            Height = 38;
            BackColor = Theme.Surface;
            Padding = new Padding(11, 0, 11, 0);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);

            Inner.BorderStyle = BorderStyle.None;
            Inner.Font = Theme.Body;
            Inner.BackColor = Theme.Surface;
            Controls.Add(Inner);
            LayoutInner();
            Inner.GotFocus += delegate { _focus = true; Invalidate(); };
            Inner.LostFocus += delegate { _focus = false; Invalidate(); };
        }

        /// <summary>
        /// Example: Height 38 with a PreferredHeight of 20 gives top (38-20)/2 = 9. Max(0) keeps a
        /// taller box pinned to the top, and Max(1) stops the width going to zero or below on a
        /// very narrow panel.
        /// </summary>
        private void LayoutInner()
        {
            int th = Inner.PreferredHeight;
            int w = Width - Padding.Left - Padding.Right;
            Inner.SetBounds(Padding.Left, Math.Max(0, (Height - th) / 2), Math.Max(1, w), th);
        }

        protected override void OnResize(EventArgs eventargs) { base.OnResize(eventargs); LayoutInner(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); LayoutInner(); }

        /// <summary>设置 TextBox 的低灰色占位提示文本</summary>
        public void SetPlaceholder(string text)
        {
            TextBoxEx.PlaceholderTextSafe(Inner, text);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            // Width-1 and Height-1 keep the right and bottom edges of the stroke inside the client
            // area.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, 6, Theme.Surface);
            // Focused draws 2px in the accent color, otherwise 1px in _border.
            Theme.DrawRound(g, r, 6, _focus ? Theme.Accent : _border, _focus ? 2f : 1f);
        }
    }

    internal static class TextBoxEx
    {
        /// <summary>
        /// With wParam zero, Windows hides the cue banner while the box has focus.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        public static void PlaceholderTextSafe(this TextBox tb, string text)
        {
            // Reading Handle forces the native window to exist so the message has a target; any
            // failure is swallowed and the box just shows no placeholder.
            try { NativeMethods.SendMessage(tb.Handle, EM_SETCUEBANNER, IntPtr.Zero, text); }
            catch { }
        }
    }
}
