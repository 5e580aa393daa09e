/*
 * Modal dialog that collects a problem description and passes it to a sendInquiry callback
 * supplied by the caller. The callback returns null on success, which closes the dialog with OK.
 * Any other string is shown as the error, and the form is re-enabled so the user can try again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>ELREZO — 연결 실패/문제 시 관리자에게 보내는 문의 팝업.</summary>
    internal class InquiryDialog : Form
    {
        public InquiryDialog(Func<string, string> sendInquiry)
        {
            Text = "관리자에게 문의";
            ClientSize = new Size(420, 280);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { AutoSize = false, Text = "어떤 문제가 있었는지 적어 주세요" };
            title.Font = new Font("Malgun Gothic", 11f, FontStyle.Bold);
            title.SetBounds(20, 14, 380, 26);
            Controls.Add(title);

            // Caps what the user can type or paste at 800 characters.
            var box = new TextBox { Multiline = true, MaxLength = 800 };
            box.ScrollBars = ScrollBars.Vertical;
            box.SetBounds(20, 46, 380, 130);
            Controls.Add(box);

            var note = new Label { AutoSize = false, ForeColor = Color.FromArgb(110, 110, 110), Text = "연결 상태 정보가 함께 전달되고, 관리자가 확인 후 연락드려요." };
            note.SetBounds(20, 182, 380, 20);
            Controls.Add(note);

            var err = new Label { AutoSize = false, ForeColor = Color.FromArgb(200, 40, 40) };
            err.SetBounds(20, 204, 380, 20);
            Controls.Add(err);

            var send = new Button(); send.Text = "보내기"; send.SetBounds(206, 234, 94, 32);
            var cancel = new Button(); cancel.Text = "취소"; cancel.SetBounds(306, 234, 94, 32);
            cancel.DialogResult = DialogResult.Cancel;

            send.Click += (s, e) =>
            {
                // Input made only of whitespace trims to empty and is rejected before the callback
                // runs.
                string body = box.Text.Trim();
                if (body.Length == 0) { err.Text = "내용을 입력해 주세요."; return; }
                send.Enabled = false; cancel.Enabled = false; box.Enabled = false;
                err.Text = ""; note.Text = "보내는 중…";
                // sendInquiry runs on the UI thread and blocks the window until it returns.
                // DoEvents lets the disabled controls and the "sending" text repaint first.
                Application.DoEvents();
                string msg = null;
                // An exception from the callback becomes a fixed error message, so it is handled
                // like any failed send.
                try { msg = sendInquiry(body); }
                catch { msg = "문의를 보내지 못했어요. 잠시 후 다시 시도해 주세요."; }
                if (msg == null)
                {
                    // Setting DialogResult closes the modal dialog and makes ShowDialog return OK.
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    err.Text = msg;
                    note.Text = "연결 상태 정보가 함께 전달되고, 관리자가 확인 후 연락드려요.";
                    send.Enabled = true; cancel.Enabled = true; box.Enabled = true;
                }
            };

            Controls.Add(send);
            Controls.Add(cancel);
            CancelButton = cancel;
            Shown += (s, e) => box.Focus();
        }
    }
}
