/*
 * A pill-shaped on/off switch that paints its own track and round knob. Value is the single source
 * of state. Clicking flips it when enabled, and ValueChanged fires only when the value really
 * changes. Hover changes the track color only while the switch is off.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>圆角胶囊开关，用于高级设置中的布尔项。OnColor / OffColor 可覆盖。</summary>
    internal sealed class ToggleSwitch : Control
    {
        private bool _on;
        private bool _hover;

        public event EventHandler ValueChanged;

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(44, 24);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Public fields rather than properties, so changing them does not repaint until the next
        /// Invalidate.
        /// </summary>
        public Color OnColor = Theme.Accent;
        public Color OffColor = Theme.ToggleOff;

        public bool Value
        {
            get { return _on; }
            set
            {
                // Assigning the current value again does nothing: no repaint and no event.
                if (_on != value)
                {
                    _on = value;
                    Invalidate();
                    // The handler is copied to a local first, so the null check and the call see
                    // the same delegate.
                    var h = ValueChanged;
                    if (h != null) h(this, EventArgs.Empty);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Disabled wins over every other state, then on, then hover, then off. So hover never
            // tints an on switch.
            Color track = !Enabled ? Theme.DisabledTrack : (_on ? OnColor : (_hover ? Theme.ToggleHover : OffColor));
            Theme.FillRound(g, rect, Height / 2, track);

            // At the default 44x24 size the knob is 18px across. It sits at x 3 when off and at
            // 44-18-3 = 23 when on, leaving a 3px inset on every side.
            int d = Height - 6;
            int x = _on ? Width - d - 3 : 3;
            var rKnob = new Rectangle(x, 3, d, d);
            Theme.FillRound(g, rKnob, d / 2, Color.White);
        }

        protected override void OnClick(EventArgs e)
        {
            if (!Enabled) return;
            // Goes through the Value setter so that a click repaints and raises ValueChanged
            // before the base Click event.
            Value = !_on;
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    }
}
