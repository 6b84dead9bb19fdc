/*
 * Borderless, topmost red banner that names a site. It is horizontally centred at 22% of the
 * primary screen height and closes itself six seconds after construction, not after showing. Flash
 * shows it fully transparent, brings it forward and fades it in with a short-lived 40 ms timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>Non-modal banner shown briefly when a blocked site is entered.</summary>
    sealed class SiteBlockBanner : Form
    {
        readonly System.Windows.Forms.Timer _timer;

        public SiteBlockBanner(string site)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Danger;
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            Font = Theme.Body;
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // The width is capped at 520 and keeps 30 px of margin per side on narrow screens. On
            // a 1080 px tall screen, the top edge lands at y=237.
            int w = Math.Min(520, screen.Width - 60);
            int h = 74;
            Location = new Point((screen.Width - w) / 2, (int)(screen.Height * 0.22));
            Size = new Size(w, h);

            var label = new Label();
            label.Text = "⛔  「" + site + "」已被家长列入禁止访问的网站";
            label.Font = Theme.BodyBold;
            label.ForeColor = Color.White;
            label.BackColor = Color.Transparent;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Dock = DockStyle.Fill;
            Controls.Add(label);

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 6000;
            _timer.Tick += delegate { _timer.Stop(); Close(); };
            _timer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping here prevents a later tick from calling Close a second time when the banner
            // is closed by other means.
            _timer.Stop();
            base.OnFormClosing(e);
        }

        public void Flash()
        {
            Opacity = 0;
            Show();
            Native.ForceForeground(Handle);
            System.Windows.Forms.Timer fade = new System.Windows.Forms.Timer();
            fade.Interval = 40;
            fade.Tick += delegate
            {
                // The value is clamped so the last step lands exactly on 1.0, which meets the stop
                // test. At 0.18 per tick, that takes about six ticks, roughly 240 ms; the timer
                // then stops and disposes itself.
                Opacity = Math.Min(1.0, Opacity + 0.18);
                if (Opacity >= 1.0) { fade.Stop(); fade.Dispose(); }
            };
            fade.Start();
        }
    }
}
