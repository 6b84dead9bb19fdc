/*
 * Custom-painted WinForms controls: a per-day usage bar chart with limit markers, a ranked
 * horizontal bar chart, a progress ring, removable chips with a wrapping chip panel, and a list
 * editor built from those chips. Each control paints itself entirely in OnPaint, takes new data
 * through a setter or public fields, and calls Invalidate to repaint. The two charts keep a hover
 * index that the mouse handlers update, and OnPaint reads it to highlight a bar. ListEditor owns a
 * string list and rebuilds its chips from that list after every add, remove or SetItems call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI {
    /// <summary>
    /// Vertical bar chart with one bar per entry in _days. Each bar is scaled against a shared
    /// minute axis and can carry a dashed marker at the matching daily limit.
    /// </summary>
    internal sealed class UsageBarChart : Control {
        private List<DayUsage> _days = new List<DayUsage>();
        /// <summary>
        /// Paired with _days by index. A missing entry, zero or a negative value means that day has
        /// no limit marker and no over-limit colour.
        /// </summary>
        private List<int> _limits = new List<int>();
        /// <summary>
        /// Index of the bar under the mouse, or -1 when no bar is hovered.
        /// </summary>
        private int _hover = -1;

        public UsageBarChart() {
            // Double buffering, with all painting done in WM_PAINT, keeps hover repaints from
            // flickering. ResizeRedraw repaints the whole control after a resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        /// <summary>
        /// Null arguments become empty lists. The hover index is reset because the old index may
        /// not exist in the new data.
        /// </summary>
        public void SetData(List<DayUsage> days, List<int> limits) {
            _days = days ?? new List<DayUsage>();
            _limits = limits ?? new List<int>();
            _hover = -1;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            g.Clear(BackColor);
            if (_days.Count == 0) {
                TextRenderer.DrawText(g, "暂无数据", Theme.Small, ClientRectangle, Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // Margin sizes: the left margin holds the axis labels and the bottom margin holds the
            // two-line day tags. OnMouseMove repeats the left and right values, so they must
            // change together.
            int left = 46, right = 12, top = 18, bottom = 30;
            // The plot is kept at least 10 px in each direction, so a very small control still
            // gets positive sizes.
            Rectangle plot = new Rectangle(left, top, Math.Max(10, Width - left - right), Math.Max(10, Height - top - bottom));
            int n = _days.Count;
            // The axis never goes below 30 minutes. It grows to cover the largest usage and the
            // largest positive limit, so every limit marker fits on the plot.
            double maxMinutes = 30;
            for (int i = 0; i < n; i++) {
                double m = _days[i].TotalSeconds / 60.0;
                if (m > maxMinutes) maxMinutes = m;
                if (i < _limits.Count && _limits[i] > 0 && _limits[i] > maxMinutes) maxMinutes = _limits[i];
            }
            // Rounds the axis up to a whole 30 minutes. For example, a peak of 95 gives ceil(3.17)
            // = 4, so the axis runs to 120.
            maxMinutes = Math.Ceiling(maxMinutes / 30.0) * 30.0;
            if (maxMinutes <= 0) maxMinutes = 60;
            using (Pen grid = new Pen(ColorTranslator.FromHtml("#EDF0F4")))
            using (SolidBrush axisBrush = new SolidBrush(Theme.TextFaint)) {
                int ticks = 4;
                for (int i = 0; i <= ticks; i++) {
                    // Places five evenly spaced gridlines from the bottom of the plot to the top.
                    // A 120-minute axis is labelled 0, 30m, 1h, 1.5h and 2h.
                    int y = plot.Bottom - (int)(plot.Height * i / (double)ticks);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string label = AxisLabel(i == 0 ? 0 : maxMinutes * i / ticks);
                    TextRenderer.DrawText(g, label, Theme.Tiny, new Rectangle(0, y - 8, left - 6, 16), Theme.TextFaint, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
            // Each day gets an equal slot. The bar is the slot minus a 10 px gap, clamped to 6–34
            // px. For example, a 280 px plot with 7 days gives slot 40 and bar 30.
            double slot = plot.Width / (double)n;
            double barW = Math.Max(6, Math.Min(34, slot - 10));
            for (int i = 0; i < n; i++) {
                DayUsage d = _days[i];
                double m = d.TotalSeconds / 60.0;
                int limit = i < _limits.Count ? _limits[i] : 0;
                int centerX = (int)(plot.Left + slot * i + slot / 2.0);
                int x = (int)(centerX - barW / 2.0);
                // Bar height is proportional to the axis. A very small positive usage, such as 1
                // minute on a 200 px plot with a 120-minute axis, truncates to 1 px and is raised
                // to 2 px so it stays visible.
                int h = (int)(plot.Height * (m / maxMinutes));
                if (h < 2 && m > 0) h = 2;
                int y = plot.Bottom - h;
                bool over = limit > 0 && m > limit;
                // The hover colour takes precedence over the over-limit colour. A day with zero
                // usage uses its own grey even when hovered.
                Color fill = i == _hover ? Theme.AccentDark : over ? Theme.Danger : Theme.Accent;
                if (m <= 0) fill = ColorTranslator.FromHtml("#DCE1E9");
                if (h > 0) {
                    Rectangle bar = new Rectangle(x, y, (int)barW, h);
                    // A vertical gradient runs from a lightened copy of the fill at the top down
                    // to the fill itself at the base.
                    using (LinearGradientBrush lg = new LinearGradientBrush(bar, ColorTranslator.FromHtml(ColorAdjust(fill, 0.18f)), fill, LinearGradientMode.Vertical)) {
                        g.FillRectangle(lg, bar);
                    }
                } else {
                    // Days with zero height get a thin 3 px strip on the baseline instead of a
                    // bar.
                    using (SolidBrush empty = new SolidBrush(ColorTranslator.FromHtml("#E7EBF1")))
                        g.FillRectangle(empty, new Rectangle(x, plot.Bottom - 3, (int)barW, 3));
                }
                if (limit > 0) {
                    // The limit marker uses the same scale as the bars and extends 3 px past each
                    // side of the bar. It is skipped when it would fall on or below the baseline.
                    int ly = plot.Bottom - (int)(plot.Height * (limit / maxMinutes));
                    if (ly > plot.Top - 4 && ly < plot.Bottom) {
                        using (Pen lp = new Pen(ColorTranslator.FromHtml("#F0A0A0"), 1f)) {
                            lp.DashStyle = DashStyle.Dash;
                            g.DrawLine(lp, x - 3, ly, x + (int)barW + 3, ly);
                        }
                    }
                }
                DateTime day;
                string tag = i.ToString();
                // Parsed dates give a two-line tag: the weekday, then the day of the month. The
                // weekday array is ordered Sunday first to match DayOfWeek. An unparsable date
                // falls back to the bar index.
                if (DateTime.TryParseExact(d.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out day)) {
                    string[] zh = new string[] { "日", "一", "二", "三", "四", "五", "六" };
                    tag = zh[(int)day.DayOfWeek] + "\n" + day.Day.ToString();
                }
                using (StringFormat sf = new StringFormat(StringFormatFlags.LineLimit))
                using (SolidBrush tagBrush = new SolidBrush(Theme.TextFaint)) {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Near;
                    // The tag box spans the whole slot under the plot and is 26 px tall, which
                    // fits both lines.
                    g.DrawString(tag, Theme.Tiny, tagBrush, new RectangleF(plot.Left + (float)slot * i, plot.Bottom + 4, (float)slot, 26), sf);
                }
                if (_hover == i) {
                    // The tooltip is a 104×24 box centred on the bar, 30 px above its top, and
                    // clamped to stay at least 2 px below the control's top edge.
                    Rectangle tip = new Rectangle(centerX - 52, Math.Max(2, y - 30), 104, 24);
                    Theme.FillRound(g, tip, 5, ColorTranslator.FromHtml("#1D2537"));
                    string text = TimeEngine.Clock(d.TotalSeconds);
                    TextRenderer.DrawText(g, text, Theme.Tiny, tip, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
        /// <summary>
        /// Whole multiples of 30 from 60 minutes upward become hours. The minutes part is then 0 or
        /// 30, so mm / 6 gives the decimal 0 or 5: 90 becomes 1.5h. Other values stay in minutes,
        /// such as 45m.
        /// </summary>
        private static string AxisLabel(double minutes) {
            int m = (int)Math.Round(minutes);
            if (m <= 0) return "0";
            if (m >= 60 && m % 30 == 0) {
                int h = m / 60, mm = m % 60;
                return mm == 0 ? h + "h" : h + "." + (mm / 6) + "h";
            }
            return m + "m";
        }
        /// <summary>
        /// Moves each channel toward 255 by the given fraction and returns a hex string. With 0.18,
        /// a channel of 0 becomes (int)45.9 = 45, written as 2D.
        /// </summary>
        private static string ColorAdjust(Color c, float lighten) {
            int r = Math.Min(255, (int)(c.R + (255 - c.R) * lighten));
            int g = Math.Min(255, (int)(c.G + (255 - c.G) * lighten));
            int b = Math.Min(255, (int)(c.B + (255 - c.B) * lighten));
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            // Same left margin and slot width as OnPaint; positions left of the plot or past the
            // last slot give -1.
            int left = 46;
            int plotW = Math.Max(10, Width - left - 12);
            double slot = plotW / (double)Math.Max(1, _days.Count);
            int idx = (int)Math.Floor((e.X - left) / slot);
            if (idx < 0 || idx >= _days.Count) idx = -1;
            // Repaints only when the hovered bar changes, not on every mouse movement within the
            // same slot.
            if (idx != _hover) {
                _hover = idx;
                Invalidate();
            }
            Cursor = idx >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Leaving the control clears the highlight and the tooltip.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }

    /// <summary>
    /// Horizontal bars, one row per item in list order. Each row shows a name label, a rounded
    /// track, a bar scaled to the largest value, and a duration text.
    /// </summary>
    internal sealed class RankBarChart : Control {
        private List<KeyValuePair<string, int>> _items = new List<KeyValuePair<string, int>>();
        private int _hover = -1;
        private int _rowHeight = 30;
        private int _labelWidth = 118;

        public RankBarChart() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        public void SetData(List<KeyValuePair<string, int>> items) {
            _items = items ?? new List<KeyValuePair<string, int>>();
            _hover = -1;
            Invalidate();
        }

        public void SetLabelWidth(int w) {
            _labelWidth = w;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            g.Clear(BackColor);
            if (_items.Count == 0) {
                TextRenderer.DrawText(g, "暂无数据", Theme.Small, ClientRectangle, Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // max starts at 1, so the division below never divides by zero, even when every value
            // is zero.
            int max = 1;
            foreach (KeyValuePair<string, int> kv in _items) if (kv.Value > max) max = kv.Value;
            int valueW = 62;
            int barX = _labelWidth;
            // The bar area fills the width left between the label column and the 62 px value
            // column, with a minimum of 20 px.
            int barW = Math.Max(20, Width - barX - valueW);
            for (int i = 0; i < _items.Count; i++) {
                int y = i * _rowHeight;
                // Rows whose top lies below the control are not drawn. Rows are never scrolled.
                if (y > Height) break;
                KeyValuePair<string, int> kv = _items[i];
                bool hover = i == _hover;
                Color col = hover ? Theme.AccentDark : Theme.Accent;
                // The key is shown through AppNames.Friendly, right-aligned in the label column,
                // and cut short with an ellipsis when it is too long.
                TextRenderer.DrawText(g, AppNames.Friendly(kv.Key), Theme.Body, new Rectangle(0, y, _labelWidth - 8, _rowHeight), hover ? Theme.Text : Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                int barH = 12;
                int by = y + (_rowHeight - barH) / 2;
                Rectangle track = new Rectangle(barX, by, barW, barH);
                Theme.FillRound(g, track, barH / 2, ColorTranslator.FromHtml("#F0F2F6"));
                // Bars are proportional to the largest value: 300 out of a maximum of 600 on a 200
                // px track gives 100 px. Small or zero values are raised to 3 px.
                int w = (int)(barW * (double)kv.Value / max);
                if (w < 3) w = 3;
                Rectangle bar = new Rectangle(barX, by, w, barH);
                using (LinearGradientBrush lg = new LinearGradientBrush(bar, ColorTranslator.FromHtml("#6D95F8"), col, LinearGradientMode.Horizontal)) {
                    Theme.FillRound(g, bar, barH / 2, Color.Transparent);
                    using (GraphicsPath p = Theme.RoundRect(bar, barH / 2)) g.FillPath(lg, p);
                }
                TextRenderer.DrawText(g, TimeEngine.HumanDuration(kv.Value), Theme.Small, new Rectangle(barX + barW + 6, y, valueW - 8, _rowHeight), Theme.TextMuted, TextFormatFlags.VerticalCenter);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            // Rows have a fixed height, so the row index is the mouse Y divided by the row height:
            // Y = 65 with 30 px rows gives row 2.
            int idx = e.Y / _rowHeight;
            if (idx < 0 || idx >= _items.Count) idx = -1;
            if (idx != _hover) {
                _hover = idx;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }

    /// <summary>
    /// Circular gauge. Its settings are public fields, so assigning them does not repaint the
    /// control; the caller has to invalidate it.
    /// </summary>
    internal sealed class ProgressRing : Control {
        public double Value;
        public string CenterText = "";
        public string SubText = "";
        public Color RingColor = Theme.Accent;
        public Color TrackColor = ColorTranslator.FromHtml("#EDF0F5");

        public ProgressRing() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            g.Clear(BackColor);
            // The ring fits the smaller side minus 8 px and is centred. Nothing is drawn when that
            // leaves 10 px or less.
            int size = Math.Min(Width, Height) - 8;
            if (size <= 10) return;
            int x = (Width - size) / 2, y = (Height - size) / 2;
            Rectangle rect = new Rectangle(x, y, size, size);
            // Stroke width is one twelfth of the ring size with a minimum of 8 px: a 200 px ring
            // gets 16 px.
            int thick = Math.Max(8, size / 12);
            using (Pen track = new Pen(TrackColor, thick)) {
                track.StartCap = LineCap.Round;
                track.EndCap = LineCap.Round;
                g.DrawArc(track, rect, 0, 360);
            }
            // Value is clamped to the range 0–1 before drawing. The full ring drawn above is the
            // background track.
            double v = Value;
            if (v < 0) v = 0;
            if (v > 1) v = 1;
            // Near-zero values skip the fill arc, so the round caps do not leave a dot. The fill
            // starts at -90° (the top) and sweeps clockwise: 0.25 gives a 90° arc.
            if (v > 0.001) {
                using (Pen fill = new Pen(RingColor, thick)) {
                    fill.StartCap = LineCap.Round;
                    fill.EndCap = LineCap.Round;
                    g.DrawArc(fill, rect, -90, (float)(360 * v));
                }
            }
            if (CenterText.Length > 0) {
                // The centre text uses the band from 12% to 67% of the ring height, and the
                // sub-text starts at 66%.
                Rectangle t = new Rectangle(x, (int)(y + size * 0.12), size, (int)(size * 0.55));
                TextRenderer.DrawText(g, CenterText, Theme.NumeralSm, t, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            if (SubText.Length > 0) {
                Rectangle t = new Rectangle(x, (int)(y + size * 0.66), size, 20);
                TextRenderer.DrawText(g, SubText, Theme.Tiny, t, Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Rounded label with an optional remove glyph at its right end. It sizes itself from its text.
    /// </summary>
    internal sealed class Chip : Control {
        public event EventHandler Removed;
        public event EventHandler Clicked;
        private bool _hover;

        public string ChipText {
            get { return _text; }
            // Setting the text resizes the chip. Changes to PadX, Removable or Font take effect on
            // the size only the next time ChipText is set.
            set {
                _text = value ?? "";
                Size = Measure();
                Invalidate();
            }
        }
        private string _text = "";
        public Color Fill = ColorTranslator.FromHtml("#EEF2F8");
        public Color Stroke = ColorTranslator.FromHtml("#DCE3EE");
        public Color TextColor = Theme.Text;
        public bool Removable = true;
        public int PadX = 11;

        public Chip() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Small;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = Measure();
        }
        /// <summary>
        /// Width is the padding on both sides, plus the measured text width and 2 px, plus 16 px
        /// for the remove glyph, with a minimum of 34. For example, 40 px of text with default
        /// padding gives 22 + 42 + 16 = 80. Height is fixed at 28.
        /// </summary>
        private Size Measure() {
            int extra = PadX * 2;
            if (!string.IsNullOrEmpty(_text)) extra += (int)Math.Ceiling((double)TextRenderer.MeasureText(_text, Font).Width) + 2;
            if (Removable) extra += 16;
            return new Size(Math.Max(34, extra), 28);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.SetQuality(g);
            Rectangle body = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill = _hover ? ColorTranslator.FromHtml("#E2E9F6") : Fill;
            Theme.FillRound(g, body, 14, fill);
            // A stroke colour with alpha 0 turns the outline off.
            if (Stroke.A != 0) Theme.DrawRound(g, body, 14, Stroke, 1);
            int tx = PadX;
            if (!string.IsNullOrEmpty(_text)) {
                // Text space stops 18 px short of the right edge when the remove glyph is shown.
                Rectangle tr = new Rectangle(tx, 0, Width - tx - (Removable ? 18 : 0), Height);
                TextRenderer.DrawText(g, _text, Font, tr, TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            if (Removable) {
                Rectangle xr = new Rectangle(Width - 20, 0, 16, Height);
                using (Font glyph = new Font("Segoe UI Symbol", 7.5f))
                    TextRenderer.DrawText(g, "✕", glyph, xr, _hover ? Theme.Danger : Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        /// <summary>
        /// The remove hit area is 22 px wide, slightly wider than the 16 px glyph box, so clicks
        /// near the glyph also count.
        /// </summary>
        private Rectangle RemoveHit { get { return new Rectangle(Width - 22, 0, 22, Height); } }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// A press on the remove area raises only Removed and skips both Clicked and the base
        /// handler. Any other press raises Clicked.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            if (Removable && RemoveHit.Contains(e.Location)) {
                if (Removed != null) Removed(this, EventArgs.Empty);
                return;
            }
            if (Clicked != null) Clicked(this, EventArgs.Empty);
            base.OnMouseDown(e);
        }
    }

    internal sealed class ChipFlow : Panel {
        public ChipFlow() {
            AutoScroll = false;
            BackColor = Color.Transparent;
        }
        /// <summary>
        /// Lays out the child chips left to right with 6 px gaps, wrapping to a new row when the
        /// next chip would pass the given width. It then sets its own height to fit.
        /// </summary>
        public void LayoutChips(int width) {
            int x = 0, y = 0, rowH = 0;
            foreach (Control c in Controls) {
                string cat = c.Tag as string;
                // A child tagged "fill" is stretched to the full width, so it takes a row of its
                // own.
                if (cat == "fill") c.Width = width;
                // The x > 0 check keeps a chip wider than the row on the current empty row instead
                // of wrapping it forever. For example, at width 200 three 80 px chips sit at x =
                // 0, 86, and then at the start of a second row at y = 34.
                if (x + c.Width > width && x > 0) {
                    x = 0;
                    y += rowH + 6;
                    rowH = 0;
                }
                c.Location = new Point(x, y);
                x += c.Width + 6;
                if (c.Height > rowH) rowH = c.Height;
            }
            // Height is the last row's bottom plus 4 px, with a minimum of 28. The example above
            // gives 34 + 28 + 4 = 66.
            Height = Math.Max(28, y + rowH + (rowH > 0 ? 4 : 0));
        }
    }

    /// <summary>
    /// Text box plus add button above a chip flow and a hint label. It edits an in-memory string
    /// list and raises ListChanged after each add or chip removal, but not after SetItems.
    /// </summary>
    internal sealed class ListEditor : Panel {
        public event EventHandler ListChanged;
        private readonly InputBox _input;
        private readonly FlatButton _add;
        private readonly ChipFlow _flow;
        private readonly Label _hint;
        private readonly List<string> _items;
        /// <summary>
        /// Optional. It returns the cleaned value to store, or null to reject the input. When it is
        /// absent, input is only trimmed.
        /// </summary>
        private readonly Func<string, string> _normalizer;

        public string Placeholder { get; set; }
        public string AddButtonText { get { return _add.Text; } set { _add.Text = value; } }
        public bool AllowDuplicates { get; set; }

        public ListEditor() : this(null) { }
        public ListEditor(Func<string, string> normalizer) {
            _items = new List<string>();
            _normalizer = normalizer;
            BackColor = Color.Transparent;
            Height = 132;
            _input = new InputBox();
            _input.SetBounds(0, 0, 0, 38);
            // Enter adds the current text. Suppressing the key press keeps the Enter key from also
            // reaching the text box.
            _input.Inner.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) {
                    e.SuppressKeyPress = true;
                    AddCurrent();
                }
            };
            Controls.Add(_input);
            _add = new FlatButton();
            _add.Text = "添加";
            _add.SetBounds(0, 0, 74, 38);
            _add.Click += delegate { AddCurrent(); };
            Controls.Add(_add);
            _flow = new ChipFlow();
            _flow.SetBounds(0, 46, 0, 40);
            Controls.Add(_flow);
            _hint = new Label();
            _hint.Font = Theme.Tiny;
            _hint.ForeColor = Theme.TextFaint;
            _hint.BackColor = Color.Transparent;
            _hint.AutoSize = false;
            _hint.SetBounds(0, 0, 0, 20);
            Controls.Add(_hint);
            Resize += delegate { LayoutParts(); };
        }
        /// <summary>
        /// The input gets the row width minus 84 px, which leaves a 10 px gap before the 74 px
        /// button. The hint sits 4 px below the flow's current height, so the flow must be laid out
        /// first.
        /// </summary>
        private void LayoutParts() {
            int w = Math.Max(120, Width);
            _add.Location = new Point(w - 74, 0);
            _input.SetBounds(0, 0, w - 84, 38);
            _flow.SetBounds(0, 46, w, _flow.Height);
            _hint.SetBounds(0, _flow.Bottom + 4, w, 20);
        }

        /// <summary>
        /// Returns the live list, so changes made through it appear only after the next rebuild.
        /// </summary>
        public List<string> Items { get { return _items; } }
        public void SetItems(IEnumerable<string> items) {
            // Cleaned before clearing, so handing in Items itself keeps its entries.
            List<string> clean = Json.Clean(items);
            _items.Clear();
            _items.AddRange(clean);
            Rebuild();
        }
        /// <summary>
        /// One text serves both as the hint label and as the input placeholder.
        /// </summary>
        public void SetHint(string text) {
            _hint.Text = text;
            Placeholder = text;
            _input.SetPlaceholder(text);
        }
        private void AddCurrent() {
            string raw = _input.Inner.Text;
            // Empty input is ignored; whitespace-only input continues to the branches below,
            // where the normalizer rejects it or trimming leaves nothing to add.
            if (string.IsNullOrEmpty(raw)) return;
            // Duplicate checks compare the normalized value, ignoring case, so two inputs that
            // normalize to the same entry count as duplicates.
            if (_normalizer != null) {
                string norm = _normalizer(raw);
                if (norm == null) {
                    Msg.Warn(this, "格式不对", "「" + raw.Trim() + "」不是有效的网址或域名。\n请直接填域名，例如 douyin.com");
                    _input.Inner.SelectAll();
                    return;
                }
                if (!AllowDuplicates) {
                    foreach (string x in _items) {
                        if (string.Equals(x, norm, StringComparison.OrdinalIgnoreCase)) {
                            Msg.Info(this, "已经存在", "「" + norm + "」已经在列表里了。");
                            _input.Inner.Clear();
                            return;
                        }
                    }
                }
                raw = norm;
            } else {
                // Without a normalizer, duplicates are also compared ignoring case, but they are
                // dropped silently with no message.
                raw = raw.Trim();
                if (raw.Length == 0) { _input.Inner.Clear(); return; }
                if (!AllowDuplicates) {
                    foreach (string x in _items) {
                        if (string.Equals(x, raw, StringComparison.OrdinalIgnoreCase)) { _input.Inner.Clear(); return; }
                    }
                }
            }
            // Both branches end here with the cleaned value. It is appended, the input is cleared,
            // the chips are rebuilt, and then listeners are told.
            _items.Add(raw);
            _input.Inner.Clear();
            Rebuild();
            if (ListChanged != null) ListChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Replaces every chip with fresh ones that match _items, then re-wraps the flow and
        /// re-places the parts under it.
        /// </summary>
        private void Rebuild() {
            _flow.SuspendLayout();
            // Disposing a chip also takes it out of the flow, so old chips free their handles.
            while (_flow.Controls.Count > 0) _flow.Controls[0].Dispose();
            foreach (string item in _items) {
                Chip c = new Chip();
                c.ChipText = item;
                // Each handler keeps its own copy of the item. Removal drops the first entry equal
                // to it and then rebuilds the chips.
                string captured = item;
                c.Removed += delegate {
                    _items.Remove(captured);
                    Rebuild();
                    if (ListChanged != null) ListChanged(this, EventArgs.Empty);
                };
                _flow.Controls.Add(c);
            }
            _flow.ResumeLayout();
            // Chips are positioned first, because that sets the flow height that LayoutParts uses
            // to place the hint.
            _flow.LayoutChips(Math.Max(120, Width));
            LayoutParts();
            Invalidate();
        }
    }
}
