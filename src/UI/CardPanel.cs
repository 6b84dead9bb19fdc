/*
 * A panel that paints its own rounded background. The base background is painted first, then the
 * Fill colour and a 1 px Stroke outline with corner Radius.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>白底圆角卡片。Stroke 为 Transparent 时不画边框。</summary>
    internal class CardPanel : Panel
    {
        /// <summary>
        /// These are plain fields, so setting them does not repaint the panel; call Invalidate
        /// afterwards.
        /// </summary>
        public Color Fill = Theme.Surface;
        public Color Stroke = Theme.Border;
        public int Radius = 10;

        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            // Shrinking the size by one pixel keeps the right and bottom edges of the 1 px stroke
            // inside the client area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, Radius, Fill);
            Theme.DrawRound(g, r, Radius, Stroke, 1f);
        }
    }
}
