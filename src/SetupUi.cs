/*
 * Shows a small progress window while a work function runs on a background thread. Run subscribes
 * to Log.Written and Prog.DownloadChanged, so each log line becomes the status text and each
 * download update moves the bar. Both are marshalled to the UI thread through Post, and the
 * handlers are removed after the window closes. When work ends, Finish closes the window on
 * success or shows the last log line with a Close button on failure, and Run returns work's
 * result.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>setup 진행 창 — 하는 일과 다운로드 진행률, 결과를 보여줘요.</summary>
    internal class SetupUi : Form
    {
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button btn = new Button();
        /// <summary>
        /// The latest message from Log.Written, shown under the failure text by Finish.
        /// </summary>
        private string lastLine = "";

        private SetupUi()
        {
            Text = "PcroomRemoteManager 설치";
            ClientSize = new Size(460, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { AutoSize = false, Text = "원격 프로그램 설치" };
            title.Font = new Font("Malgun Gothic", 15f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(37, 99, 235);
            title.SetBounds(24, 16, 412, 34);

            status.AutoSize = false;
            status.Text = "준비하는 중…";
            status.SetBounds(24, 64, 412, 24);

            bar.SetBounds(24, 96, 412, 20);

            btn.Text = "닫기";
            btn.SetBounds(336, 134, 100, 32);
            btn.Visible = false;
            btn.Click += (s, e) => Close();

            Controls.Add(title);
            Controls.Add(status);
            Controls.Add(bar);
            Controls.Add(btn);
        }

        private void Post(Action a)
        {
            // Updates before the handle exists are dropped, and an exception from BeginInvoke
            // after the window closes is swallowed.
            try { if (IsHandleCreated) BeginInvoke(new MethodInvoker(() => a())); } catch { }
        }

        /// <summary>work를 UI 스레드 밖에서 돌리고 결과를 보여줘요. 성공하면 창이 저절로 닫혀요.</summary>
        public static bool Run(Func<bool> work)
        {
            Application.EnableVisualStyles();
            using (var f = new SetupUi())
            {
                bool ok = false;
                Action<string> onLine = m => { f.lastLine = m; f.Post(() => f.status.Text = m); };
                Action<long, long> onDownload = (got, total) =>
                    f.Post(() => f.bar.Value = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0);
                Log.Written += onLine;
                Prog.DownloadChanged += onDownload;
                f.Shown += (s, e) => new Thread(() =>
                {
                    // An exception leaves ok false and is logged, which also sets lastLine for
                    // Finish.
                    try { ok = work(); }
                    catch (Exception ex) { Log.Error("setup 오류: " + ex.Message); }
                    f.Post(() => f.Finish(ok));
                }) { IsBackground = true }.Start();
                Application.Run(f);
                Log.Written -= onLine;
                Prog.DownloadChanged -= onDownload;
                return ok;
            }
        }

        private void Finish(bool ok)
        {
            // Closing ends Application.Run, so a successful setup needs no click.
            if (ok) { Close(); return; }
            bar.Visible = false;
            status.SetBounds(24, 60, 412, 60);
            status.Text = "설치를 마치지 못했어요.\n" + lastLine;
            status.ForeColor = Color.FromArgb(200, 40, 40);
            btn.Visible = true;
            AcceptButton = btn;
        }
    }
}
