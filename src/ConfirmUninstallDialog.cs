/*
 * Builds a fixed-size, always-on-top modal form with two check boxes and two buttons, and exposes
 * the boxes' checked states through KeepRecords and RestoreHosts for the caller to read after
 * ShowDialog returns. Record keeping starts unchecked and the hosts restore starts checked; the
 * red button returns OK and the grey one Cancel, and each closes the form.
 */
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.UI;

namespace KidsPCGuard
{
    // “确认卸载”窗口：用户点“卸载”后先看到这个对话框，
    // 让孩子/家长自己决定要不要保留使用记录，而不是悄无声息地删光。
    internal sealed class ConfirmUninstallDialog : Form
    {
        /// <summary>
        /// Read live from the check box, so the value reflects whatever the user left ticked when
        /// the form closed; it stays readable until the form is disposed.
        /// </summary>
        public bool KeepRecords { get { return _keepRecords.Checked; } }
        // 是否把 hosts 还原为安装前的原始内容。默认还原——卸载后应该上得了网。
        public bool RestoreHosts { get { return _restoreHosts.Checked; } }

        /// <summary>
        /// Created with the form so the properties above work both before and after the dialog is
        /// shown.
        /// </summary>
        private readonly CheckBox _keepRecords = new CheckBox();
        private readonly CheckBox _restoreHosts = new CheckBox();

        public ConfirmUninstallDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the title bar has no close button, so the two buttons below
            // are the intended way out.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Surface;
            ClientSize = new Size(470, 356);
            Font = Theme.Body;
            ShowInTaskbar = false;
            TopMost = true;
            Text = "卸载确认";

            Label title = new Label();
            title.Text = "确认卸载";
            title.Font = Theme.H2;
            title.ForeColor = Theme.Text;
            title.BackColor = Color.Transparent;
            title.AutoSize = false;
            title.SetBounds(26, 20, 418, 28);
            Controls.Add(title);

            Label sub = new Label();
            sub.Text = "卸载前请确认下面两项。默认设置最干净；"
                     + "如果想留着孩子的使用记录以便日后查看，勾选第一项。";
            sub.Font = Theme.Small;
            sub.ForeColor = Theme.TextMuted;
            sub.BackColor = Color.Transparent;
            sub.AutoSize = false;
            sub.SetBounds(26, 52, 418, 40);
            Controls.Add(sub);

            // 默认不保留记录（最干净）；要保留时家长自己勾选。hosts 一项与它无关，始终可改。
            StyleCheck(_keepRecords,
                "把使用记录导出到桌面后，再删除程序", 104, false);
            Controls.Add(_keepRecords);

            StyleCheck(_restoreHosts,
                "把系统 hosts 文件还原成安装前的原始内容", 138, true);
            Controls.Add(_restoreHosts);

            Label warn = new Label();
            warn.Text = "注意：卸载后电脑将不再有任何时间管控。";
            warn.Font = Theme.Small;
            warn.ForeColor = Theme.Danger;
            warn.BackColor = Color.Transparent;
            warn.AutoSize = false;
            warn.SetBounds(46, 196, 400, 20);
            Controls.Add(warn);

            // 左右放主次两个按钮，一眼就能看出哪个是不可逆的——而不是两个按钮挤在右下角。
            FlatButton ok = new FlatButton();
            ok.Text = "确认卸载";
            ok.Fill = Theme.Danger;
            ok.HoverFill = ColorTranslator.FromHtml("#C53333");
            ok.PressFill = ColorTranslator.FromHtml("#A82B2B");
            ok.SetBounds(352, 296, 92, 38);
            // For a modal form this result becomes the return value of ShowDialog, which callers
            // compare with OK before doing anything.
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);

            FlatButton cancel = new FlatButton();
            cancel.Text = "取消";
            cancel.Fill = ColorTranslator.FromHtml("#EEF1F5");
            cancel.TextColor = Theme.TextMuted;
            cancel.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
            cancel.PressFill = ColorTranslator.FromHtml("#D8DDE5");
            cancel.SetBounds(252, 296, 92, 38);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
        }

        /// <summary>
        /// Applies the shared flat look, places the box as a 420x26 row at height y and sets its
        /// initial tick state; the two rows sit at 104 and 138, 34px apart.
        /// </summary>
        private void StyleCheck(CheckBox c, string text, int y, bool value)
        {
            c.Text = text;
            c.Font = Theme.Body;
            c.ForeColor = Theme.Text;
            c.BackColor = Color.Transparent;
            c.FlatStyle = FlatStyle.Flat;
            c.FlatAppearance.BorderSize = 0;
            c.AutoSize = false;
            c.SetBounds(26, y, 420, 26);
            c.Checked = value;
        }
    }
}
