/*
 * Modal dialog that edits a time-of-day range as minutes since midnight, using hour dropdowns and
 * 5-minute dropdowns. The constructor fills the four combos, selects the given start and end, and
 * only then wires their change events to refresh a preview line. OK converts the selections into
 * StartMinutes and EndMinutes. The preview marks a range whose end is not after its start as
 * crossing midnight.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>Dialog to pick a time range via 5-minute dropdowns.</summary>
    sealed class TimeRangeDialog : Form
    {
        /// <summary>
        /// Assigned only when OK is pressed; after Cancel, both keep their default of 0.
        /// </summary>
        public int StartMinutes { get; private set; }
        public int EndMinutes { get; private set; }

        readonly ComboBox _sh = new ComboBox();
        readonly ComboBox _sm = new ComboBox();
        readonly ComboBox _eh = new ComboBox();
        readonly ComboBox _em = new ComboBox();
        readonly Label _preview = new Label();

        public TimeRangeDialog(int start, int end, string title)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(400, 246);
            Font = Theme.Body;
            ShowInTaskbar = false;
            TopMost = true;
            Text = title;

            var head = new Label();
            head.Text = title;
            head.Font = Theme.H2;
            head.ForeColor = Theme.Text;
            head.BackColor = Color.Transparent;
            head.AutoSize = false;
            head.SetBounds(26, 18, 348, 28);
            Controls.Add(head);

            StyleCombo(_sh, 26, 82);
            StyleCombo(_sm, 86, 82);
            StyleCombo(_eh, 186, 82);
            StyleCombo(_em, 246, 82);

            // 24h, 5min steps
            for (int h = 0; h < 24; h++) _sh.Items.Add(h.ToString("00"));
            for (int h = 0; h < 24; h++) _eh.Items.Add(h.ToString("00"));
            for (int m = 0; m < 12; m++) _em.Items.Add((m * 5).ToString("00"));
            for (int m = 0; m < 12; m++) _sm.Items.Add((m * 5).ToString("00"));

            var lblFrom = new Label();
            lblFrom.Text = "从";
            lblFrom.BackColor = Color.Transparent;
            lblFrom.ForeColor = Theme.TextMuted;
            lblFrom.SetBounds(26, 56, 150, 20);
            Controls.Add(lblFrom);

            var lblTo = new Label();
            lblTo.Text = "到";
            lblTo.BackColor = Color.Transparent;
            lblTo.ForeColor = Theme.TextMuted;
            lblTo.SetBounds(186, 56, 200, 20);
            Controls.Add(lblTo);

            // This runs after the items are filled, because setting SelectedIndex needs the
            // entries present. The change handlers are attached only at the end of the
            // constructor, so these selections do not trigger UpdatePreview; the explicit call
            // below fills the preview instead.
            SetValue(_sh, _sm, start);
            SetValue(_eh, _em, end);

            _preview.Text = "";
            _preview.Font = Theme.Body;
            _preview.ForeColor = Theme.Accent;
            _preview.BackColor = Color.Transparent;
            _preview.AutoSize = false;
            _preview.SetBounds(26, 132, 348, 24);
            Controls.Add(_preview);

            var hint = new Label();
            hint.Text = "结束时间早于开始时间时，表示跨零点（例如 22:00 - 01:00）。";
            hint.Font = Theme.Small;
            hint.ForeColor = Theme.TextMuted;
            hint.BackColor = Color.Transparent;
            hint.AutoSize = false;
            hint.SetBounds(26, 156, 348, 38);
            Controls.Add(hint);

            UpdatePreview();

            var ok = new FlatButton();
            ok.Text = "确定";
            ok.SetBounds(286, 198, 88, 36);
            ok.Click += delegate
            {
                StartMinutes = Read(_sh, _sm);
                EndMinutes = Read(_eh, _em);
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);

            var cancel = new FlatButton();
            cancel.Text = "取消";
            cancel.Fill = ColorTranslator.FromHtml("#EEF1F5");
            cancel.TextColor = Theme.TextMuted;
            cancel.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
            cancel.PressFill = ColorTranslator.FromHtml("#D8DDE5");
            cancel.SetBounds(190, 198, 88, 36);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            _sh.SelectedIndexChanged += delegate { UpdatePreview(); };
            _sm.SelectedIndexChanged += delegate { UpdatePreview(); };
            _eh.SelectedIndexChanged += delegate { UpdatePreview(); };
            _em.SelectedIndexChanged += delegate { UpdatePreview(); };
        }

        void StyleCombo(ComboBox c, int x, int y)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Font = Theme.Body;
            // DropDownList blocks typed text, so Read only ever sees list entries.
            c.SetBounds(x, y, 52, 32);
            Controls.Add(c);
        }

        static void SetValue(ComboBox h, ComboBox m, int minutes)
        {
            // The input is clamped to 0..1440, and the minutes are rounded down to a 5-minute
            // step. For example, 487 becomes hour index 8 and minute index 1, shown as 08:05; a
            // negative input shows 00:00.
            minutes = Math.Max(0, Math.Min(1440, minutes));
            int hh = minutes / 60;
            int mm = (minutes % 60) / 5 * 5;
            h.SelectedIndex = Math.Min(23, hh);
            m.SelectedIndex = Math.Min(11, mm / 5);
        }

        static int Read(ComboBox h, ComboBox m)
        {
            int hh = 0, mm = 0;
            // The selected item's text is parsed back to a number. A combo with no selection
            // counts as 0.
            if (h.SelectedIndex >= 0) int.TryParse(h.Items[h.SelectedIndex].ToString(), out hh);
            if (m.SelectedIndex >= 0) int.TryParse(m.Items[m.SelectedIndex].ToString(), out mm);
            int min = hh * 60 + mm;
            if (min >= 1440) min = 0;
            return min;
        }

        void UpdatePreview()
        {
            int a = Read(_sh, _sm);
            int b = Read(_eh, _em);
            // Equal times also count as crossing midnight. For example, start 22:00 (1320) with
            // end 01:00 (60) gets the tag because 60 <= 1320, and 22:00 to 22:00 gets it too.
            string tail = b <= a ? "（跨零点）" : "";
            _preview.Text = TimeRange.FormatMinutes(a) + " - " + TimeRange.FormatMinutes(b) + " " + tail;
        }
    }
}
