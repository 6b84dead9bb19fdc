/*
 * Modal form where a parent picks 5 to 600 extra minutes in steps of 5 and one of three scopes,
 * sees a preview of the resulting limit, and confirms. The preview reads the current limit from a
 * GuardEngine snapshot on every value or scope change. On confirm the scope becomes a date and
 * weekday pair for GuardEngine.AddBonus, and the form closes with DialogResult OK; Cancel closes
 * with DialogResult Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>
    /// 临时加时对话框：孩子的使用时限太紧张时，家长可以快速加时。
    /// 三种作用域：仅今天 / 每周这一天永久 / 每天都加（不推荐）。
    /// </summary>
    internal sealed class AddTimeDialog : Form
    {
        private readonly GuardEngine _engine;
        private readonly NumericUpDown _minutes = new NumericUpDown();
        private readonly RadioButton _today = new RadioButton();
        private readonly RadioButton _everyWeekday = new RadioButton();
        private readonly RadioButton _everyDay = new RadioButton();
        private readonly InputBox _note = new InputBox();
        private readonly Label _summary = new Label();

        public AddTimeDialog(GuardEngine engine)
        {
            _engine = engine;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box there is no title-bar close button; both buttons set
            // DialogResult before closing.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(430, 380);
            Font = Theme.Body;
            ShowInTaskbar = false;
            TopMost = true;

            Label title = new Label();
            title.Text = "临时加时";
            title.Font = Theme.H2;
            title.ForeColor = Theme.Text;
            title.BackColor = Color.Transparent;
            title.AutoSize = false;
            title.SetBounds(26, 20, 380, 28);
            Controls.Add(title);

            Label hint = new Label();
            hint.Text = "给今天临时加一些时间，孩子可以继续使用。加的时间会记录在计划页里，随时可以撤销。";
            hint.Font = Theme.Small;
            hint.ForeColor = Theme.TextMuted;
            hint.BackColor = Color.Transparent;
            hint.AutoSize = false;
            hint.SetBounds(26, 52, 380, 40);
            Controls.Add(hint);

            Label l1 = new Label();
            l1.Text = "增加时长（分钟）";
            l1.Font = Theme.Small;
            l1.ForeColor = Theme.TextMuted;
            l1.BackColor = Color.Transparent;
            l1.AutoSize = false;
            l1.SetBounds(26, 102, 200, 20);
            Controls.Add(l1);

            _minutes.SetBounds(26, 124, 130, 34);
            _minutes.Font = Theme.Body;
            _minutes.Minimum = 5;
            _minutes.Maximum = 600;
            _minutes.Increment = 5m;
            _minutes.Value = 30;
            Controls.Add(_minutes);

            _today.Text = "仅今天（" + DateTime.Now.ToString("M月d日") + "）";
            // Defaults to the today-only scope; radio buttons in the same container uncheck each
            // other.
            _today.Checked = true;
            StyleRadio(_today, 176, 128);
            Controls.Add(_today);

            _everyWeekday.Text = "每周这一天，永久生效";
            StyleRadio(_everyWeekday, 176, 160);
            Controls.Add(_everyWeekday);

            _everyDay.Text = "每天都加（不推荐）";
            StyleRadio(_everyDay, 176, 192);
            Controls.Add(_everyDay);

            Label l2 = new Label();
            l2.Text = "备注（可选）";
            l2.Font = Theme.Small;
            l2.ForeColor = Theme.TextMuted;
            l2.BackColor = Color.Transparent;
            l2.AutoSize = false;
            l2.SetBounds(26, 228, 200, 20);
            Controls.Add(l2);

            _note.SetBounds(26, 250, 378, 38);
            _note.SetPlaceholder("例如：今天作业提前写完了");
            Controls.Add(_note);

            _summary.Font = Theme.Small;
            _summary.ForeColor = Theme.Accent;
            _summary.BackColor = Color.Transparent;
            _summary.AutoSize = false;
            _summary.SetBounds(26, 296, 378, 20);
            Controls.Add(_summary);

            FlatButton ok = new FlatButton();
            ok.Text = "确定加时";
            ok.SetBounds(248, 322, 76, 36);
            ok.Click += delegate { Commit(); };
            Controls.Add(ok);

            FlatButton cancel = new FlatButton();
            cancel.Text = "取消";
            cancel.Fill = ColorTranslator.FromHtml("#EEF1F5");
            cancel.TextColor = Theme.TextMuted;
            cancel.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
            cancel.PressFill = ColorTranslator.FromHtml("#D8DDE5");
            cancel.SetBounds(164, 322, 76, 36);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            // Fills the preview once before wiring the handlers, which then keep it current.
            UpdateSummary();
            _minutes.ValueChanged += delegate { UpdateSummary(); };
            _today.CheckedChanged += delegate { UpdateSummary(); };
            _everyWeekday.CheckedChanged += delegate { UpdateSummary(); };
            _everyDay.CheckedChanged += delegate { UpdateSummary(); };
        }

        private void StyleRadio(RadioButton r, int x, int y)
        {
            r.Font = Theme.Small;
            r.ForeColor = Theme.Text;
            r.BackColor = Color.Transparent;
            r.FlatStyle = FlatStyle.Flat;
            r.FlatAppearance.BorderSize = 0;
            r.AutoSize = false;
            r.SetBounds(x, y, 230, 24);
        }

        private void UpdateSummary()
        {
            GuardStatus st = _engine.Snapshot();
            // Example: a current limit of 60 with 30 entered gives 90 in all three wordings; this
            // only previews, and Commit makes the change.
            int resulting = st.LimitMinutes + (int)_minutes.Value;
            if (_everyDay.Checked)
            {
                _summary.Text = "之后每天的上限会变成 " + resulting + " 分钟。";
            }
            else if (_everyWeekday.Checked)
            {
                _summary.Text = "以后每周" + WeekName(DateTime.Now.DayOfWeek) + "的上限会变成 " + resulting + " 分钟。";
            }
            else
            {
                _summary.Text = "今天的上限会从 " + st.LimitMinutes + " 分钟变成 " + resulting + " 分钟。";
            }
        }

        private static string WeekName(DayOfWeek d)
        {
            // Indexed by DayOfWeek, where Sunday is 0, so Sunday maps to 周日.
            string[] names = { "日", "一", "二", "三", "四", "五", "六" };
            return "周" + names[(int)d];
        }

        private void Commit()
        {
            int minutes = (int)_minutes.Value;
            // Scope mapping: today only gives today's date and weekday -1; every such weekday
            // gives an empty date and today's weekday number, e.g. 3 on Wednesday; every day gives
            // an empty date and -1.
            string date = _today.Checked ? DateTime.Now.ToString("yyyy-MM-dd") : "";
            int weekday = _today.Checked ? -1 : (_everyDay.Checked ? -1 : (int)DateTime.Now.DayOfWeek);
            // If no option is checked, the weekday scope is used.
            if (!_today.Checked && !_everyWeekday.Checked && !_everyDay.Checked)
                weekday = (int)DateTime.Now.DayOfWeek;
            // The note is trimmed, and an empty note is passed as an empty string.
            _engine.AddBonus(minutes, date, weekday, _note.Inner.Text.Trim());
            Log.Info("家长加时 " + minutes + " 分钟");
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
