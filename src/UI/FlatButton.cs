/*
 * A button that draws itself. The background comes from the disabled, pressed, hover and normal
 * colours in that order, an outline is optional, and the text is centred on one line. The mouse
 * overrides set hover and press flags and invalidate, so the next paint shows the new state. Every
 * style setter also invalidates. The default is an accent fill with white text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>扁平圆角按钮。只设 Text 时是主色按钮；Fill / HoverFill / PressFill / Outline 可覆盖。</summary>
    internal class FlatButton : Button
    {
        private Color _fill = Theme.Accent, _hoverFill = Theme.AccentDark, _pressFill = Theme.AccentDark;
        private Color _outlineColor = Theme.BorderStrong, _textColor = Color.White;
        private bool _outline;

        // 改了样式立刻重画。
        public Color Fill { get { return _fill; } set { _fill = value; Invalidate(); } }
        public Color HoverFill { get { return _hoverFill; } set { _hoverFill = value; Invalidate(); } }
        public Color PressFill { get { return _pressFill; } set { _pressFill = value; Invalidate(); } }
        public Color OutlineColor { get { return _outlineColor; } set { _outlineColor = value; Invalidate(); } }
        public Color TextColor { get { return _textColor; } set { _textColor = value; Invalidate(); } }
        public bool Outline { get { return _outline; } set { _outline = value; Invalidate(); } }

        /// <summary>
        /// Only the mouse overrides at the bottom set these flags, and OnPaint reads them.
        /// </summary>
        private bool _hover, _press;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The stock border is switched off. OnPaint below draws everything and never calls
            // base.OnPaint.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            Font = Theme.Body;
            Cursor = Cursors.Hand;
            Size = new Size(96, 34);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // Disabled beats pressed, which beats hover. A button held down under the cursor
            // therefore shows PressFill.
            Color fill = !Enabled ? Theme.DisabledTrack : (_press ? PressFill : (_hover ? HoverFill : Fill));
            Theme.FillRound(g, r, 6, fill);
            if (Outline) Theme.DrawRound(g, r, 6, OutlineColor, 1f);
            // A disabled button draws its text in TextFaint, whatever TextColor is.
            TextRenderer.DrawText(g, Text, Font, r, Enabled ? TextColor : Theme.TextFaint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the press flag, so dragging out while the button is held drops the
        /// pressed look.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _press = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _press = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _press = false; Invalidate(); base.OnMouseUp(e); }
    }
}
