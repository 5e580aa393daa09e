/*
 * Modal login form for a user name and password, opened with an optional error message shown in
 * red. The login button closes the dialog only when both fields are filled, and the caller reads
 * UserName and Password after ShowDialog returns OK. A link opens the sign-up page in the default
 * browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>ELREZO — 아이디/비밀번호 로그인 창. 첫 설치나 저장된 로그인이 틀렸을 때 띄워요.</summary>
    internal class LoginDialog : Form
    {
        private readonly TextBox user = new TextBox();
        private readonly TextBox pass = new TextBox();

        /// <summary>
        /// Trimmed, so " abc " comes back as "abc", and a name of spaces only counts as empty.
        /// </summary>
        public string UserName { get { return user.Text.Trim(); } }
        /// <summary>
        /// Not trimmed, so leading or trailing spaces stay part of the password.
        /// </summary>
        public string Password { get { return pass.Text; } }

        public LoginDialog(string errorMessage)
        {
            Text = "피방Go 로그인";
            ClientSize = new Size(400, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var titleLabel = new Label { AutoSize = false, Text = "로그인" };
            titleLabel.Font = new Font("Malgun Gothic", 15f, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(37, 99, 235);
            titleLabel.SetBounds(24, 16, 352, 32);
            Controls.Add(titleLabel);

            var userLabel = new Label { AutoSize = false, Text = "아이디" };
            userLabel.SetBounds(24, 60, 352, 20);
            Controls.Add(userLabel);
            user.SetBounds(24, 82, 352, 28);
            user.Font = new Font("Malgun Gothic", 11f);
            Controls.Add(user);

            var passLabel = new Label { AutoSize = false, Text = "비밀번호" };
            passLabel.SetBounds(24, 120, 352, 20);
            Controls.Add(passLabel);
            pass.SetBounds(24, 142, 352, 28);
            pass.Font = new Font("Malgun Gothic", 11f);
            pass.UseSystemPasswordChar = true;
            Controls.Add(pass);

            // A null message shows an empty label.
            var err = new Label { AutoSize = false, ForeColor = Color.FromArgb(200, 40, 40), Text = errorMessage ?? "" };
            err.SetBounds(24, 176, 352, 20);
            Controls.Add(err);

            var noteLabel = new Label { AutoSize = false, ForeColor = Color.FromArgb(110, 110, 110) };
            noteLabel.Text = "한 번 로그인하면 이 PC에 저장되어, 다음부터는 아이콘만 누르면 바로 접속돼요.";
            noteLabel.SetBounds(24, 200, 352, 40);
            Controls.Add(noteLabel);

            var signup = new LinkLabel { AutoSize = true, Text = "처음이세요? 회원가입 (signup-portal.example)" };
            signup.Location = new Point(24, 250);
            signup.LinkClicked += (s, e) =>
            {
                // A failure to launch the browser is ignored.
                try { Process.Start(new ProcessStartInfo("https://signup-portal.example") { UseShellExecute = true }); } catch { }
            };
            Controls.Add(signup);

            var ok = new Button { Text = "로그인" };
            ok.SetBounds(196, 284, 88, 32);
            var cancel = new Button { Text = "취소" };
            cancel.SetBounds(290, 284, 86, 32);

            // Empty fields keep the dialog open with an error; otherwise setting DialogResult
            // closes it with OK.
            ok.Click += (s, e) =>
            {
                if (UserName.Length == 0 || Password.Length == 0)
                    err.Text = "아이디와 비밀번호를 입력해 주세요.";
                else DialogResult = DialogResult.OK;
            };
            // With None, the button never closes the form by itself, even when Enter triggers it
            // through AcceptButton, so the empty-field check above always runs first.
            ok.DialogResult = DialogResult.None;
            // Escape or the Cancel button closes the dialog with Cancel, so the caller gets no
            // credentials.
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Puts the cursor in the user name box when it is empty, otherwise in the password
            // box.
            Shown += (s, e) => { if (UserName.Length == 0) user.Focus(); else pass.Focus(); };
        }
    }
}
