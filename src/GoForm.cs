/*
 * Always-on-top progress window whose methods can be called from a thread other than the UI
 * thread; they marshal onto it with BeginInvoke or Invoke. Done ends a run: success closes the
 * window, and failure turns it into an error view with optional inquiry and chat links. Cancelled
 * and SwitchAccount tell the caller how the window was closed. AskLogin and AskStoreCode show
 * modal dialogs over the window and block the calling thread until the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>피방Go 진행/결과 창 — 진행 상황과 완료/오류 메시지.</summary>
    internal class GoForm : Form
    {
        private readonly Label title = new Label();
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button btn = new Button();
        private readonly LinkLabel switchLink = new LinkLabel();
        /// <summary>
        /// Set by the Cancel button, by the switch link, or by any close that happens before Done
        /// has run.
        /// </summary>
        public bool Cancelled;
        public bool SwitchAccount;   // true면 다른 계정 로그인으로 전환해서 닫은 것(취소 아님)
        /// <summary>
        /// Set inside Done so that closing the window afterwards is not counted as a cancel.
        /// </summary>
        private bool finished;

        public GoForm()
        {
            Text = "피방Go";
            ClientSize = new Size(460, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            title.AutoSize = false;
            title.Text = "피방Go";
            title.Font = new Font("Malgun Gothic", 15f, FontStyle.Bold | FontStyle.Italic);
            title.ForeColor = Color.FromArgb(37, 99, 235);
            title.SetBounds(24, 16, 412, 34);

            status.AutoSize = false;
            status.Text = "준비하는 중…";
            status.SetBounds(24, 64, 412, 24);

            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            bar.SetBounds(24, 96, 412, 20);

            switchLink.Text = "다른 계정으로 로그인";
            switchLink.AutoSize = true;
            switchLink.Location = new Point(24, 142);
            switchLink.Visible = false;
            // Deletes the saved login before closing, so the next sign-in has no stored
            // credentials. Cancelled is also set, so code that checks only Cancelled also sees
            // this close.
            switchLink.LinkClicked += (s, e) =>
            {
                SwitchAccount = true;
                Cancelled = true;
                Cred.Clear();
                Close();
            };

            btn.Text = "취소";
            btn.SetBounds(336, 134, 100, 32);
            btn.Click += (s, e) => { Cancelled = true; Close(); };

            Controls.Add(title);
            Controls.Add(status);
            Controls.Add(bar);
            Controls.Add(switchLink);
            Controls.Add(btn);

            // Covers the title-bar close button and every other way of closing: before Done, every
            // close counts as a cancel.
            FormClosing += (s, e) => { if (!finished) Cancelled = true; };
        }

        public void SetStatus(string text)
        {
            // BeginInvoke throws before the window handle exists, so the update is dropped
            // instead. Exceptions after the window is disposed are swallowed too.
            if (!IsHandleCreated) return;
            try { BeginInvoke(new MethodInvoker(() => { status.Text = text; })); } catch { }
        }

        public void ShowSwitchLink(bool show)
        {
            if (!IsHandleCreated) return;
            try { BeginInvoke(new MethodInvoker(() => { switchLink.Visible = show; })); } catch { }
        }

        public void Done(bool ok, string message, string kakaoUrl, Func<string, string> sendInquiry)
        {
            try
            {
                // Everything below runs on the UI thread. finished is set first so that the Close
                // call just below does not flag Cancelled.
                BeginInvoke(new MethodInvoker(() =>
                {
                    finished = true;
                    if (ok)
                    {
                        Close();
                        return;
                    }
                    bar.Visible = false;
                    // Enlarges the status label into the space the hidden progress bar used, so a
                    // multi-line error fits.
                    status.SetBounds(24, 60, 412, 60);
                    status.Text = message;
                    status.ForeColor = Color.FromArgb(200, 40, 40);
                    switchLink.Visible = false;

                    // A non-null sendInquiry adds a button that opens InquiryDialog with it; once
                    // that dialog returns OK, the button is relabelled and disabled.
                    if (sendInquiry != null)
                    {
                        var ask = new Button();
                        ask.Text = "관리자에게 문의 남기기";
                        ask.SetBounds(24, 134, 170, 32);
                        ask.Click += (s2, e2) =>
                        {
                            using (var dlg = new InquiryDialog(sendInquiry))
                            {
                                if (dlg.ShowDialog(this) == DialogResult.OK)
                                {
                                    ask.Text = "문의가 접수되었어요";
                                    ask.Enabled = false;
                                }
                            }
                        };
                        Controls.Add(ask);
                    }

                    if (!string.IsNullOrEmpty(kakaoUrl))
                    {
                        // Window grows from 190 to 218 pixels tall to fit the link placed at
                        // y=182.
                        ClientSize = new Size(460, 218);
                        var lnk = new LinkLabel();
                        lnk.AutoSize = true;
                        lnk.Text = "카카오톡으로 문의하기";
                        lnk.Location = new Point(24, 182);
                        lnk.LinkClicked += (s, e) =>
                        {
                            try { Process.Start(new ProcessStartInfo(kakaoUrl) { UseShellExecute = true }); } catch { }
                        };
                        Controls.Add(lnk);
                    }
                    btn.Text = "닫기";
                    // Pressing Enter now activates the Close button.
                    AcceptButton = btn;
                }));
            }
            catch { }
        }

        /// <summary>(UI 스레드에서 호출) 로그인 창을 띄워 [아이디, 비번]을 돌려줘요. 취소하면 null.</summary>
        public string[] AskLogin(string errorMessage)
        {
            // Invoke blocks until the dialog closes, so result is already set, or still null after
            // a cancel, when it is returned.
            string[] result = null;
            Invoke(new MethodInvoker(() =>
            {
                using (var dlg = new LoginDialog(errorMessage))
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        result = new[] { dlg.UserName, dlg.Password };
                }
            }));
            return result;
        }

        /// <summary>
        /// Same pattern as AskLogin: returns the entered code, or null when the dialog is
        /// cancelled.
        /// </summary>
        public string AskStoreCode(string errorMessage)
        {
            string result = null;
            Invoke(new MethodInvoker(() =>
            {
                using (var dlg = new StoreDialog(errorMessage))
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK) result = dlg.Code;
                }
            }));
            return result;
        }
    }
}
