/*
 * A control showing a clamped integer with a minus zone on the left, a plus zone on the right and
 * the value and unit in between. A mouse press in a side zone goes through the Value setter. The
 * setter clamps to min..max and raises ValueChanged only when the value really changes.
 * SetValueSilent clamps without raising the event. The side under the cursor is tracked only to
 * highlight it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>「− 数值 单位 +」步进器：点两侧按 step 增减，限制在 min..max 之间。</summary>
    internal sealed class Stepper : Control
    {
        private readonly int _min, _max, _step;
        private readonly string _unit;
        private int _value;
        /// <summary>
        /// -1 means the cursor is over minus, 1 over plus, and 0 over neither.
        /// </summary>
        private int _hoverSide;

        public event EventHandler ValueChanged;

        public Stepper(int value, int min, int max, int step, string unit)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = Theme.BodyBold;
            Size = new Size(160, 38);
            Cursor = Cursors.Hand;
            _min = min;
            _max = max;
            // A step below 1 becomes 1, so a click always moves the value unless it is already at
            // the limit.
            _step = Math.Max(1, step);
            _unit = unit ?? "";
            // The initial value is clamped and set without raising ValueChanged. If min exceeds
            // max, every value clamps to min.
            _value = Clamp(value);
        }

        /// <summary>读屏软件读到的名字。</summary>
        public string Caption
        {
            get { return AccessibleName; }
            set { AccessibleName = value; }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                int v = Clamp(value);
                // At max 120 with step 5, plus gives 125, which clamps back to 120. That is no
                // change, so there is no repaint and no event.
                if (v == _value) return;
                _value = v;
                Invalidate();
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call cannot leave it null.
                var h = ValueChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>改值但不触发 ValueChanged（载入配置时用）。</summary>
        public void SetValueSilent(int value)
        {
            _value = Clamp(value);
            Invalidate();
        }

        private int Clamp(int v)
        {
            return Math.Max(_min, Math.Min(_max, v));
        }

        /// <summary>
        /// Each side zone is 36 px wide, or a third of the width when the control is narrower than
        /// 108 px.
        /// </summary>
        private int ButtonWidth { get { return Math.Min(36, Width / 3); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, 8, Enabled ? Theme.Surface : Theme.SurfaceAlt);
            Theme.DrawRound(g, r, 8, Theme.BorderStrong, 1f);
            int bw = ButtonWidth;
            Rectangle minus = new Rectangle(0, 0, bw, Height);
            Rectangle plus = new Rectangle(Width - bw, 0, bw, Height);
            // The hovered side gets a highlight inset 4 px on each edge.
            if (_hoverSide != 0) Theme.FillRound(g, Rectangle.Inflate(_hoverSide < 0 ? minus : plus, -4, -4), 6, Theme.SurfaceHover);
            Color sign = Enabled ? Theme.Accent : Theme.TextFaint;
            // A sign turns faint when its limit is reached, showing that the click will do
            // nothing.
            TextRenderer.DrawText(g, "−", Theme.H3, minus, _value > _min ? sign : Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "+", Theme.H3, plus, _value < _max ? sign : Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Rectangle mid = new Rectangle(bw, 0, Width - bw * 2, Height);
            TextRenderer.DrawText(g, _value + " " + _unit, Font, mid, Enabled ? Theme.Text : Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Enabled) return;
            // The value changes once per press, with no repeat while the button is held. The
            // middle zone ignores clicks.
            if (e.X < ButtonWidth) Value = _value - _step;
            else if (e.X >= Width - ButtonWidth) Value = _value + _step;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // These are the same zone boundaries as in OnMouseDown, so the highlight matches where
            // a click would act.
            int side = e.X < ButtonWidth ? -1 : (e.X >= Width - ButtonWidth ? 1 : 0);
            if (side != _hoverSide) { _hoverSide = side; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clearing the side removes the highlight once the cursor leaves the control.
            _hoverSide = 0;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }
}
