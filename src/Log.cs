/*
 * Writes timestamped lines to the console and the manager log file under one lock, then raises
 * Written with the bare message so a window can show progress. Prog forwards download byte counts
 * the same way.
 */
using System;
using System.IO;

namespace PcroomRemoteManager
{
    /// <summary>관리자 로그 — 시간을 붙여 콘솔과 Config.ManagerLogPath에 한 줄씩 남겨요.</summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>남긴 줄(시간 제외) — 설치 창이 진행 상황으로 보여줘요.</summary>
        public static event Action<string> Written;

        public static void Info(string message) { Write("INFO", message); }

        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message;
            // The lock keeps lines from concurrent threads from interleaving in the file.
            lock (Gate)
            {
                try { Console.WriteLine(line); } catch { }
                try
                {
                    Directory.CreateDirectory(Config.RootDir);
                    File.AppendAllText(Config.ManagerLogPath, line + Environment.NewLine);
                }
                catch { }
            }
            // The handler is copied before the null check so an unsubscribe in between cannot
            // break the call; it runs on the caller's thread, outside the lock.
            var h = Written;
            if (h != null) h(message);
        }
    }

    /// <summary>다운로드 진행률을 보여주는 쪽(설치 창)에 전달해요.</summary>
    public static class Prog
    {
        public static event Action<long, long> DownloadChanged;

        public static void Download(long received, long total)
        {
            var h = DownloadChanged;
            if (h != null) h(received, total);
        }
    }
}
