/*
 * Keeps one saved user name and password as a small JSON object, encrypted with Windows DPAPI for
 * the current user plus a fixed entropy string. Save writes the file, Load decrypts and validates
 * it, and Clear deletes it. Load treats any failure as having nothing saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PcroomRemoteManager
{
    /// <summary>로그인 정보 저장 — Windows DPAPI로 암호화해 %LOCALAPPDATA%\ELREZO\go.dat에 둬요.</summary>
    public static class Cred
    {
        /// <summary>
        /// Save and Load must use the same bytes; changing them makes existing files fail to
        /// decrypt, so Load returns false.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ELREZO-Go-v1");

        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELREZO");
                return Path.Combine(dir, "go.dat");
            }
        }

        /// <summary>
        /// Returns true only when both "u" and "p" are present and non-empty. The out values may
        /// already be set when it returns false because a field was empty.
        /// </summary>
        public static bool Load(out string user, out string pass)
        {
            user = null; pass = null;
            try
            {
                if (!File.Exists(FilePath)) return false;
                byte[] enc = File.ReadAllBytes(FilePath);
                // CurrentUser scope ties the data to this Windows account; decryption under
                // another account throws and is logged as a read failure.
                byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                string text = Encoding.UTF8.GetString(dec);
                var dict = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (dict == null || !dict.ContainsKey("u") || !dict.ContainsKey("p")) return false;
                user = Convert.ToString(dict["u"]); pass = Convert.ToString(dict["p"]);
                return !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass);
            }
            catch (Exception ex) { Log.Error("저장된 로그인 읽기 실패: " + ex.Message); return false; }
        }

        public static void Save(string user, string pass)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The short keys "u" and "p" are the ones Load checks for.
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "u", user }, { "p", pass } });
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                byte[] enc = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                // Overwrites any earlier file, so only one login is kept.
                File.WriteAllBytes(FilePath, enc);
                Log.Info("로그인 정보를 이 PC에 저장");
            }
            catch (Exception ex) { Log.Error("로그인 정보 저장 실패: " + ex.Message); }
        }

        public static void Clear()
        {
            // Errors while deleting are ignored.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }
    }
}
