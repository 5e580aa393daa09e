/*
 * Sends JSON requests to the backend and wraps each reply in an ApiResult, whose typed getters
 * read fields from the parsed body. Call tries GoBase first, then ServerBase when the two differ.
 * It remembers whichever base answered with any HTTP status in the static activeBase, so later
 * calls go straight there. If the remembered base cannot be reached, it is cleared and the next
 * call tries both bases again. Parse fills Data only when the body is a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PcroomRemoteManager
{
    /// <summary>피방Go 백엔드 응답.</summary>
    public class ApiResult
    {
        /// <summary>
        /// HTTP status of the reply; stays 0 when no base gave a response.
        /// </summary>
        public int Status;
        public Dictionary<string, object> Data = new Dictionary<string, object>();
        /// <summary>
        /// Set only when no base produced an HTTP response; holds the last exception message, or
        /// "network" when none was recorded.
        /// </summary>
        public string NetError;

        /// <summary>
        /// Returns "" for a missing or null key. Values are formatted with the invariant culture,
        /// so 1.5 reads "1.5" on any system locale.
        /// </summary>
        public string Str(string k) { object v; if (Data == null || !Data.TryGetValue(k, out v) || v == null) return ""; return Convert.ToString(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// True only for a real JSON boolean true; the string "true" or the number 1 give false.
        /// </summary>
        public bool Bool(string k) { object v; return Data != null && Data.TryGetValue(k, out v) && v is bool && (bool)v; }
        public bool Has(string k) { object v; return Data != null && Data.TryGetValue(k, out v) && v != null; }
        /// <summary>
        /// Null when the key is missing or its value is not a nested JSON object.
        /// </summary>
        public Dictionary<string, object> Dict(string k) { object v; if (Data != null && Data.TryGetValue(k, out v)) return v as Dictionary<string, object>; return null; }
        public string Error { get { return Str("error"); } }
    }

    /// <summary>피방Go 백엔드 클라이언트.</summary>
    public static class GoApi
    {
        private static string activeBase = null;

        public static ApiResult Call(string method, string path, object body, string token)
        {
            var res = new ApiResult();

            // Example: with both environment variables unset, GoBase equals ServerBase, so only
            // one base is tried.
            string[] bases = activeBase != null ? new[] { activeBase }
                : (Config.GoBase == Config.ServerBase ? new[] { Config.GoBase } : new[] { Config.GoBase, Config.ServerBase });

            string lastNetErr = "";
            foreach (var baseUrl in bases)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
                    req.Method = method;
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 30000;
                    req.UserAgent = "ELREZO-Go/" + Config.ManagerVersion;
                    req.ContentType = "application/json";
                    if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;

                    if (body != null)
                    {
                        var json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                        req.ContentLength = json.Length;
                        using (var s = req.GetRequestStream()) s.Write(json, 0, json.Length);
                    }
                    else if (method == "POST")
                    {
                        req.ContentLength = 0;
                    }

                    // GetResponse throws WebException for error statuses such as 401 or 500; those
                    // are handled in the catch below.
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        res.Status = (int)resp.StatusCode;
                        Parse(resp, res);
                    }
                    activeBase = baseUrl;
                    return res;
                }
                catch (WebException ex)
                {
                    // A response here means the server did answer, so its status and body are
                    // returned and this base is still kept as active.
                    var resp = ex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        res.Status = (int)resp.StatusCode;
                        Parse(resp, res);
                        resp.Close();
                        activeBase = baseUrl;
                        return res;
                    }
                    lastNetErr = ex.Message;
                }
                catch (Exception ex)
                {
                    lastNetErr = ex.Message;
                }
            }

            // Reached only when every base failed without any HTTP response.
            activeBase = null;
            res.NetError = string.IsNullOrEmpty(lastNetErr) ? "network" : lastNetErr;
            return res;
        }

        private static void Parse(HttpWebResponse resp, ApiResult res)
        {
            try
            {
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    // A JSON array or scalar casts to null, leaving Data as the empty dictionary;
                    // malformed JSON is swallowed the same way.
                    var dict = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                    if (dict != null) res.Data = dict;
                }
            }
            catch { }
        }
    }
}
