/*
 * Runs the Go sign-in and connect flow in a window that can restart for another account. Each pass
 * opens a GoForm and, once it is shown, runs Work on a background thread while Application.Run
 * blocks the calling thread. Work logs in with saved or typed credentials and keeps calling
 * connect until the server stops asking for a store code. It then passes the returned token to
 * Program.DoConnectPublic. The thread reports through form.Done with a callback that sends an
 * inquiry, and Run returns 0 on success, 2 on failure and 3 when the window closes without a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace PcroomRemoteManager
{
    /// <summary>피방Go — 로그인(저장된 로그인 또는 로그인 창), 매장 코드, 접속 토큰, connect까지 한 번에.</summary>
    internal static class GoApp
    {
        private const string NetMessage = "서버에 연결하지 못했어요. 인터넷 연결을 확인해 주세요.";

        public static int Run()
        {
            Application.EnableVisualStyles();
            while (true)
            {
                // The worker thread writes this captured local, so it stays 3 when Work returns
                // null or the window closes first.
                int result = 3; // 끝내기 전에 닫음(취소)
                using (var form = new GoForm())
                {
                    // Work starts only after Shown, so the window handle that Cancel's Invoke
                    // needs already exists; IsBackground keeps this thread from holding the
                    // process open.
                    form.Shown += (s, e) => new Thread(() =>
                    {
                        string session, message, kakao;
                        bool? ok = Work(form, out session, out message, out kakao);
                        if (ok == null) return;
                        result = ok.Value ? 0 : 2;
                        if (!ok.Value) Log.Error("피방Go 실패: " + message);
                        form.Done(ok.Value, message, kakao, text => SendInquiry(session, text, message));
                    }) { IsBackground = true }.Start();
                    Application.Run(form);
                    if (!form.SwitchAccount) return result;
                }
                Log.Info("다른 계정으로 로그인");
            }
        }

        /// <summary>성공 true, 실패 false(message에 이유), 취소 null.</summary>
        private static bool? Work(GoForm form, out string session, out string message, out string kakao)
        {
            session = null; message = null; kakao = null;
            string user, pass, error = null;
            // A rejected login clears saved, so later passes ask through the form, and only
            // credentials typed there are written back by Cred.Save.
            bool saved = Cred.Load(out user, out pass);
            ApiResult r;
            while (true)
            {
                if (!saved)
                {
                    string[] login = form.AskLogin(error);
                    if (login == null) { Cancel(form); return null; }
                    user = login[0]; pass = login[1];
                }
                form.SetStatus("로그인하는 중…");
                r = GoApi.Call("POST", "/api/go/login", new { username = user, password = pass }, null);
                if (r.NetError != null) { message = NetMessage; return false; }
                // Success needs both status 200 and a token; anything else puts r.Error into the
                // next login prompt.
                if (r.Status == 200 && r.Has("token")) break;
                Log.Error("로그인 거절: " + r.Error);
                error = r.Error;
                saved = false;
            }
            if (!saved) Cred.Save(user, pass);
            session = r.Str("token");
            form.ShowSwitchLink(true);

            // The first connect sends a null store_code, and the server's need_store_code flag
            // decides whether the form asks for one.
            string store = null;
            while (true)
            {
                form.SetStatus("접속할 PC를 찾는 중…");
                r = GoApi.Call("POST", "/api/go/connect", new { store_code = store }, session);
                if (r.NetError != null) { message = NetMessage; return false; }
                if (!r.Bool("need_store_code")) break;
                store = form.AskStoreCode(r.Error);
                if (store == null) { Cancel(form); return null; }
            }
            // Read before the status check, so form.Done gets kakao on failures too.
            kakao = r.Str("kakao_url");
            if (r.Status != 200 || !r.Has("token"))
            {
                message = r.Error.Length > 0 ? r.Error : "접속 정보를 받지 못했어요.";
                return false;
            }
            form.SetStatus("원격 PC에 연결하는 중…");
            if (Program.DoConnectPublic(new Dictionary<string, string> { { "token", r.Str("token") } })) return true;
            message = "원격 PC에 연결하지 못했어요. 잠시 후 다시 시도해 주세요.";
            return false;
        }

        /// <summary>문의를 보내요. 접수되면 null, 아니면 보여줄 오류.</summary>
        private static string SendInquiry(string session, string text, string state)
        {
            var r = GoApi.Call("POST", "/api/go/inquiry", new { message = text, state = state }, session);
            if (r.NetError != null) return NetMessage;
            if (r.Status == 200) return null;
            return r.Error.Length > 0 ? r.Error : "문의를 보내지 못했어요. 잠시 후 다시 시도해 주세요.";
        }

        private static void Cancel(GoForm form)
        {
            // Close has to run on the UI thread; any exception from Invoke is swallowed.
            try { form.Invoke(new MethodInvoker(form.Close)); } catch { }
        }
    }
}
