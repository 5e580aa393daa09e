/*
 * Fetches the server manifest and downloads each installer whose version or file name differs from
 * the local manifest, or whose file is missing. It then saves the server JSON as the new local
 * manifest. Any exception, including a failed download, returns false before that save.
 */
using System;
using System.IO;

namespace PcroomRemoteManager
{
    /// <summary>서버 manifest 기준으로 설치파일을 최신화하고 로컬 manifest를 저장해요.</summary>
    public static class Sync
    {
        public static bool Run()
        {
            try
            {
                Config.EnsureDirs();
                Log.Info("서버 manifest 확인: " + Config.ManifestUrl);
                string json = Net.GetText(Config.ManifestUrl);
                var server = Manifest.Parse(json);
                if (server == null || server.programs == null)
                {
                    Log.Error("서버 manifest 형식 이상");
                    return false;
                }
                var local = Manifest.LoadLocal();
                int fetched = 0;
                foreach (var p in server.programs)
                {
                    var old = local != null ? local.Find(p.id) : null;
                    if (old != null && old.version == p.version && old.installer == p.installer && File.Exists(p.InstallerPath))
                    {
                        Log.Info(string.Format("[{0}] 최신 ({1})", p.id, p.version));
                        continue;
                    }
                    Log.Info(string.Format("[{0}] 다운로드: {1} ({2})", p.id, p.installer, p.version));
                    // The file name is escaped for the URL, so "My Setup.exe" becomes
                    // "My%20Setup.exe".
                    Net.GetFile(Config.DownloadsBase + Uri.EscapeDataString(p.installer), p.InstallerPath);
                    fetched++;
                }
                // Written last, so after a failed download the old manifest stays and the next run
                // retries that file.
                File.WriteAllText(Config.LocalManifestPath, json);
                Log.Info("sync 완료 — 새로 받은 설치파일 " + fetched + "개");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("sync 실패: " + e.Message);
                return false;
            }
        }
    }
}
