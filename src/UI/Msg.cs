/*
 * Replaces the standard message box with a themed one. Each of the three static helpers builds a
 * private Dialog, shows it modally over the owner and disposes it. Info and Warn show a single
 * acknowledge button and differ only in the heading icon and colour. Confirm adds an OK button and
 * returns true only when that button closed the dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KidsPCGuard.UI
{
    /// <summary>Themed message boxes to replace default MessageBox.</summary>
    static class Msg
    {
        public static void Info(IWin32Window owner, string title, string text)
        {
            using (var d = new Dialog(title, text, false)) { d.ShowDialog(owner); }
        }

        public static void Warn(IWin32Window owner, string title, string text)
        {
            using (var d = new Dialog(title, text, false, true)) { d.ShowDialog(owner); }
        }

        public static bool Confirm(IWin32Window owner, string title, string text)
        {
            using (var d = new Dialog(title, text, true)) { return d.ShowDialog(owner) == DialogResult.OK; }
        }

        sealed class Dialog : Form
        {
            /// <summary>
            /// The three-argument form chains to the full constructor with warn false.
            /// </summary>
            public Dialog(string title, string text, bool yesNo) : this(title, text, yesNo, false) { }

            public Dialog(string title, string text, bool yesNo, bool warn)
            {
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ControlBox = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Theme.Surface;
                // The yes/no layout is 22 px taller, and its button row moves from y=126 to y=148
                // to match.
                ClientSize = new Size(430, yesNo ? 200 : 178);
                Font = Theme.Body;
                ShowInTaskbar = false;
                TopMost = true;

                var head = new Label();
                head.Text = (warn ? "⚠  " : "ℹ  ") + title;
                head.Font = Theme.H3;
                head.ForeColor = warn ? Theme.Warn : Theme.Text;
                head.BackColor = Color.Transparent;
                head.AutoSize = false;
                head.SetBounds(24, 20, 382, 26);
                Controls.Add(head);

                var body = new Label();
                body.Text = text;
                body.Font = Theme.Body;
                body.ForeColor = Theme.TextMuted;
                body.BackColor = Color.Transparent;
                body.AutoSize = false;
                body.SetBounds(24, 54, 382, 74);
                Controls.Add(body);

                int btnW = 88;
                int y = yesNo ? 148 : 126;
                // Buttons are right-aligned to x=406, which is 24 px inside the 430 px client
                // width. With 88 px buttons, the first one sits at 318. When OK is present it
                // takes that slot, and Cancel shifts left by 96 px to 222.
                int r = 406 - btnW;

                if (yesNo)
                {
                    var ok = new FlatButton();
                    ok.Text = "确定";
                    ok.SetBounds(r, y, btnW, 36);
                    ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
                    Controls.Add(ok);
                    r -= btnW + 8;
                }

                var cancel = new FlatButton();
                cancel.Text = yesNo ? "取消" : "知道了";
                cancel.Fill = ColorTranslator.FromHtml("#EEF1F5");
                cancel.TextColor = Theme.TextMuted;
                cancel.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
                cancel.PressFill = ColorTranslator.FromHtml("#D8DDE5");
                cancel.SetBounds(r, y, btnW, 36);
                // With ControlBox off, these buttons are the main way to close the dialog. Confirm
                // treats any result other than OK as a no.
                cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(cancel);
            }
        }
    }
}
