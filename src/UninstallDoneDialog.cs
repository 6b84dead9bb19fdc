/*
 * Shows the cleanup report in a fixed-size, always-on-top form that, unlike the confirmation form,
 * appears in the taskbar; its single button closes it, which lets the caller continue to the
 * self-delete step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.UI;

namespace KidsPCGuard
{
    internal sealed class UninstallDoneDialog : Form
    {
        public UninstallDoneDialog(string report)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Surface;
            ClientSize = new Size(460, 280);
            Font = Theme.Body;
            ShowInTaskbar = true;
            TopMost = true;
            Text = "卸载完成";

            Label title = new Label();
            title.Text = "卸载完成";
            title.Font = new Font(Theme.Family, 17f, FontStyle.Bold);
            title.ForeColor = Theme.Success;
            title.BackColor = Color.Transparent;
            title.AutoSize = false;
            title.SetBounds(28, 24, 404, 30);
            Controls.Add(title);

            Label info = new Label();
            // The report is followed by a blank line and a fixed note about the pending file
            // removal, all in a label with a fixed 404x130 size.
            info.Text = report + Environment.NewLine + Environment.NewLine
                      + "程序文件将在几秒后自动删除。开始菜单与桌面上的快捷方式可以手动清理。";
            info.Font = Theme.Body;
            info.ForeColor = Theme.TextMuted;
            info.BackColor = Color.Transparent;
            info.AutoSize = false;
            info.SetBounds(28, 64, 404, 130);
            Controls.Add(info);

            FlatButton ok = new FlatButton();
            ok.Text = "完成";
            ok.SetBounds(340, 220, 92, 38);
            // Closes without setting DialogResult; the caller does not look at the result.
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
        }
    }
}
