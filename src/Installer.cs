/*
 * Runs a program's saved installer with its silent arguments and judges success only by whether
 * detect_path exists afterwards. Every outcome of Install, including a missing installer or a
 * failed start, is appended as one tab-separated line to Config.LedgerLogPath.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PcroomRemoteManager
{
    /// <summary>로컬에 저장된 설치파일을 조용히 실행하고, detect_path로 설치 여부를 봐요.</summary>
    public static class Installer
    {
        public static bool IsInstalled(ProgramInfo p)
        {
            // A null or empty detect_path counts as not installed.
            return !string.IsNullOrEmpty(p.detect_path) && File.Exists(p.detect_path);
        }

        public static bool Install(ProgramInfo p)
        {
            string setup = Path.GetFullPath(p.InstallerPath);
            if (!File.Exists(setup))
            {
                Log.Error(string.Format("[{0}] 설치파일 없음 — sync 먼저: {1}", p.id, setup));
                Ledger(p, "no-installer");
                return false;
            }
            Log.Info(string.Format("[{0}] 설치 실행: {1} {2}", p.id, p.installer, p.silent_args));
            int exit;
            try
            {
                using (var proc = Process.Start(new ProcessStartInfo(setup, p.silent_args ?? "") { UseShellExecute = false }))
                {
                    proc.WaitForExit();
                    exit = proc.ExitCode;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("[{0}] 설치파일 실행 실패: {1}", p.id, e.Message));
                Ledger(p, "start-failed");
                return false;
            }
            // The exit code is only recorded: a nonzero exit with the detect file present still
            // returns true.
            bool ok = IsInstalled(p);
            Ledger(p, (ok ? "installed" : "not-detected") + " exit=" + exit);
            if (ok) Log.Info(string.Format("[{0}] 설치 완료 (exit={1})", p.id, exit));
            else Log.Error(string.Format("[{0}] 설치 후에도 감지 안 됨 (exit={1}): {2}", p.id, exit, p.detect_path));
            return ok;
        }

        // 로컬 설치 기록
        private static void Ledger(ProgramInfo p, string result)
        {
            try
            {
                // One line per call, for example time, id, version and "installed exit=0"; write
                // errors are swallowed so the ledger cannot change Install's result.
                File.AppendAllText(Config.LedgerLogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}{4}",
                    DateTime.Now, p.id, p.version, result, Environment.NewLine));
            }
            catch { }
        }
    }
}
