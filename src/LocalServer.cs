/*
 * Answers ping and connect requests from a web page over a loopback HTTP listener on port 18750.
 * Run accepts requests in an endless loop and hands each one to Handle on a thread-pool thread, so
 * a slow connect does not hold up later requests. Handle turns the query string into a dictionary,
 * routes by path and always writes a JSON object with an ok field, using status 404 for unknown
 * paths and 500 when handling throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PcroomRemoteManager
{
    /// <summary>serve — 웹 페이지가 프로토콜 대신 부르는 루프백 HTTP(ping, connect).</summary>
    public static class LocalServer
    {
        public const int Port = 18750;

        public static int Run()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Log.Info("serve 시작 — http://127.0.0.1:" + Port + "/");
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var q = new Dictionary<string, string>();
            foreach (string k in ctx.Request.QueryString.AllKeys)
                if (k != null) q[k] = ctx.Request.QueryString[k];
            int status = 200;
            object result;
            try
            {
                // Trailing slashes and case are ignored, so "/Ping/" routes like "/ping".
                switch (ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant())
                {
                    case "/ping":
                        string nonce = q.ContainsKey("nonce") ? q["nonce"] : "";
                        Log.Info("serve ping — nonce=" + nonce);
                        result = new { ok = ServerApi.Ping(nonce) };
                        break;
                    case "/connect":
                        Log.Info("serve connect 요청");
                        // The whole query dictionary is passed on, the same shape GoApp builds
                        // with only a token.
                        result = new { ok = Program.DoConnectPublic(q) };
                        break;
                    default:
                        status = 404;
                        result = new { ok = false, error = "not found" };
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error("serve 처리 오류: " + e.Message);
                status = 500;
                result = new { ok = false, error = e.Message };
            }
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The wildcard header lets a page from any origin read the JSON answer.
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }
    }
}
