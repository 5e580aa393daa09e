using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace PcroomRemoteManager
{
    /// <summary>설치 준비 — 관리자 권한, 폴더, pcroommgr:// 프로토콜 등록.</summary>
    public static class Setup
    {
        private static string SelfPath { get { return Assembly.GetExecutingAssembly().Location; } }

        public static bool IsAdmin()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>같은 인자로 UAC 승격 재실행. 시작했으면 true.</summary>
        public static bool RelaunchElevated(string[] args)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // 승격 창(UAC)은 Windows에만 있어요 — 다른 곳에서 다시 띄우면 또 권한 없이 돌아 끝없이 반복돼요.
                Log.Error("승격 재실행은 Windows에서만 가능 — 관리자(root)로 다시 실행해 주세요");
                return false;
            }
            try
            {
                string argLine = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
                // The runas verb with ShellExecute asks for elevation; true only means the new
                // process started, and a declined prompt throws and returns false.
                Process.Start(new ProcessStartInfo(SelfPath, argLine) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Exception e)
            {
                Log.Error("승격 재실행 실패: " + e.Message);
                return false;
            }
        }

        /// <summary>폴더를 만들고, 브라우저의 pcroommgr:// 호출이 이 exe를 URI 인자 하나로 띄우도록 등록해요.</summary>
        public static bool Run()
        {
            try
            {
                Config.EnsureDirs();
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\pcroommgr"))
                {
                    key.SetValue("", "URL:pcroommgr Protocol");
                    // The empty "URL Protocol" value marks the key as a URL scheme handler.
                    key.SetValue("URL Protocol", "");
                    using (var cmd = key.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + SelfPath + "\" \"%1\"");
                }
                Log.Info("pcroommgr 프로토콜 등록: " + SelfPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("setup 실패(폴더/프로토콜 등록): " + e.Message);
                return false;
            }
        }

        /// <summary>Moonlight.exe가 없을 때 — 설치파일이 없으면 sync로 받은 뒤 설치해요.</summary>
        public static void EnsureMoonlight()
        {
            var manifest = Manifest.LoadLocal();
            var p = manifest != null ? manifest.Find("moonlight") : null;
            // Sync runs when the manifest lacks moonlight or its installer file is gone, and the
            // manifest is reloaded because Sync rewrote it.
            if (p == null || !File.Exists(p.InstallerPath))
            {
                Log.Info("[moonlight] 설치파일 없음 — sync 실행");
                if (!Sync.Run()) return;
                manifest = Manifest.LoadLocal();
                p = manifest != null ? manifest.Find("moonlight") : null;
            }
            // Install is skipped when detect_path already exists; a failed Sync returned above
            // before this point.
            if (p != null && !Installer.IsInstalled(p)) Installer.Install(p);
        }
    }
}
