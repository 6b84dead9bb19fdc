/*
 * Draws a one-pixel line in the theme border color: horizontal by default, or vertical when the
 * bool constructor gets true, which fixes width instead.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>简单的细分隔线（浅灰色条），支持横向与纵向。</summary>
    internal sealed class Divider : Control
    {
        private readonly bool _vertical;
        public Divider() { Height = 1; BackColor = Theme.Border; }
        public Divider(bool vertical) { _vertical = vertical; if (vertical) Width = 1; else Height = 1; BackColor = Theme.Border; }
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(BackColor); }
    }
}
