/*
 * Asks for a store code in a fixed-size window and shows an optional server message under the
 * input. Code returns the trimmed text. OK accepts only a non-empty code and otherwise writes a
 * warning in the message label; Cancel or Escape closes with DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>ELREZO — 매장 코드 입력 창. 서버가 매장 코드를 물을 때 띄워요.</summary>
    internal class StoreDialog : Form
    {
        private readonly TextBox code = new TextBox();

        /// <summary>
        /// Trimmed, so input of only spaces counts as empty.
        /// </summary>
        public string Code { get { return code.Text.Trim(); } }

        public StoreDialog(string errorMessage)
        {
            Text = "피방Go 매장 코드";
            ClientSize = new Size(400, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var titleLabel = new Label { AutoSize = false, Text = "매장 코드" };
            titleLabel.Font = new Font("Malgun Gothic", 15f, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(37, 99, 235);
            titleLabel.SetBounds(24, 16, 352, 32);
            Controls.Add(titleLabel);

            var codeLabel = new Label { AutoSize = false, Text = "카운터에서 받은 매장 코드를 입력해 주세요" };
            codeLabel.SetBounds(24, 60, 352, 20);
            Controls.Add(codeLabel);
            code.SetBounds(24, 82, 352, 28);
            code.Font = new Font("Malgun Gothic", 11f);
            Controls.Add(code);

            var err = new Label { AutoSize = false, ForeColor = Color.FromArgb(200, 40, 40), Text = errorMessage ?? "" };
            err.SetBounds(24, 120, 352, 40);
            Controls.Add(err);

            var ok = new Button { Text = "확인" };
            ok.SetBounds(196, 174, 88, 32);
            var cancel = new Button { Text = "취소" };
            cancel.SetBounds(290, 174, 86, 32);

            ok.Click += (s, e) =>
            {
                if (Code.Length == 0) err.Text = "매장 코드를 입력해 주세요.";
                else DialogResult = DialogResult.OK;
            };
            // None keeps the button from closing the form by itself, so the Click check decides,
            // and setting DialogResult there closes it.
            ok.DialogResult = DialogResult.None;
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter runs the same empty check through AcceptButton.
            AcceptButton = ok;
            CancelButton = cancel;

            // Focus is set after Shown so typing goes straight into the box.
            Shown += (s, e) => code.Focus();
        }
    }
}
