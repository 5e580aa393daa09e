using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcroomRemoteManager.Tests
{
    /// <summary>One PC: a working directory prepared by stubs/start.sh, where the program runs as its start command runs it.</summary>
    public sealed class Pc
    {
        public const string Backend = "http://127.0.0.1:3100";
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PcroomRemoteManager.exe");
        /// <summary>
        /// A new GUID per instance, so tests never see each other's files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pcroom-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A test can change this before Run, for example to port 3199, to make the exe's server
        /// calls fail.
        /// </summary>
        public string Server = Backend;
        public string Output;

        public Pc()
        {
            Directory.CreateDirectory(Dir);
            // start.sh must exit 0 or the constructor fails; it runs inside Dir through Shell.
            Assert.Equal(0, Shell("bash " + Q(Path.Combine(Repo, "stubs", "start.sh"))));
        }

        private static string Repo
        {
            get
            {
                // Walks up from the exe's folder until one has stubs/start.sh; if none does, d
                // becomes null and the loop throws.
                var d = new DirectoryInfo(Path.GetDirectoryName(Exe));
                while (!File.Exists(Path.Combine(d.FullName, "stubs", "start.sh"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>A path under the program's folder, Config.RootDir, on this PC.</summary>
        public string Root(string name) { return Path.Combine(Dir, @"C:\RemotePrograms", name); }

        /// <summary>
        /// Reads the whole file on every access, so it includes lines from earlier runs in the same
        /// Dir and throws if the file does not exist yet.
        /// </summary>
        public string Log { get { return File.ReadAllText(Root("manager.log")); } }

        public int Run(params string[] args)
        {
            // exec replaces bash with mono so the exit code is the exe's; stdout and stderr both
            // go to out.txt in Dir and are read into Output.
            int exit = Shell("exec mono " + string.Join(" ", new[] { Exe }.Concat(args).Select(Q)) + " >out.txt 2>&1");
            Output = File.ReadAllText(Path.Combine(Dir, "out.txt"));
            return exit;
        }

        /// <summary>Starts a shell command here, with the server setting pointed at Server.</summary>
        public Process Start(string command)
        {
            // The command is one quoted bash -c argument, and WorkingDirectory makes relative
            // paths such as out.txt land in Dir.
            var psi = new ProcessStartInfo("bash", "-c " + Q(command)) { UseShellExecute = false, WorkingDirectory = Dir };
            psi.EnvironmentVariables["PCROOMMGR_SERVER_BASE"] = Server;
            return Process.Start(psi);
        }

        private int Shell(string command)
        {
            using (var p = Start(command))
            {
                // Each command gets two minutes; on timeout it is killed and the TimeoutException
                // carries the command.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(command); }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Single-quotes for bash, closing and reopening around each embedded quote: it's becomes
        /// 'it'\''s'.
        /// </summary>
        private static string Q(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }

        public static Dictionary<string, object> Call(string method, string path, string body = null, string token = null)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                if (token != null) wc.Headers["Authorization"] = "Bearer " + token;
                // GET uses DownloadString; other methods send body, an empty string when null, and
                // a non-2xx status throws WebException.
                string resp = method == "GET" ? wc.DownloadString(Backend + path) : wc.UploadString(Backend + path, method, body ?? "");
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp);
            }
        }

        public static IEnumerable<object> Pings
        {
            // JavaScriptSerializer gives JSON arrays inside Dictionary<string, object> as
            // ArrayList, hence the cast.
            get { return ((System.Collections.ArrayList)Call("GET", "/stub/state")["pings"]).Cast<object>(); }
        }

        public static bool Until(Func<bool> condition, int seconds)
        {
            // Checks first and then every 200 ms until the condition holds or seconds have passed.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (condition()) return true;
            return false;
        }

        /// <summary>Ends the streams and watches that a connect left running.</summary>
        public static void EndStreams()
        {
            // Matching the full command line ends only this exe's watch processes; the call waits
            // for pkill to finish.
            using (var p = Process.Start("pkill", "-f \"PcroomRemoteManager.exe watch\"")) p.WaitForExit();
            // Kill errors, such as from a process that already exited, are ignored.
            foreach (var m in Process.GetProcessesByName("Moonlight")) { try { m.Kill(); m.WaitForExit(); } catch { } }
        }
    }

    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Built once per test class, so its start.sh run happens before the tests' own Pcs.
        /// </summary>
        private readonly Pc first = new Pc();

        public void Dispose()
        {
            Pc.EndStreams();
            string pid = Path.Combine(first.Dir, "backend.pid");
            // The file holds a process id; killing that process ends the backend for the class.
            if (File.Exists(pid)) Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill();
            Directory.Delete(first.Dir, true);
        }
    }

    public class JobTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly Pc pc = new Pc();

        public void Dispose()
        {
            // Leftover processes from a connect are ended before the test's directory is deleted.
            Pc.EndStreams();
            Directory.Delete(pc.Dir, true);
        }

        /// <summary>
        /// Regex.Escape makes part literal, and matches do not overlap, so Count("aaa", "aa") is 1.
        /// </summary>
        private static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

        [Fact]
        public void UnknownCommandPrintsUsageAndExits1()
        {
            Assert.Equal(1, pc.Run("nosuch"));
            Assert.Contains("사용법:", pc.Output);
            Assert.Contains("알 수 없는 명령: nosuch", pc.Log);
        }

        /// <summary>
        /// The second sync must find every installer current and download nothing.
        /// </summary>
        [Fact]
        public void SyncSavesInstallersAndManifestThenDownloadsNothingNew()
        {
            Assert.Equal(0, pc.Run("sync"));
            foreach (var f in new[] { "parsec-windows.exe", "MoonlightSetup.exe" })
                Assert.True(File.Exists(Path.Combine(pc.Root("installers"), f)), f);
            Assert.True(File.Exists(pc.Root("manifest.local.json")));
            Assert.Equal(0, pc.Run("sync"));
            Assert.Contains("새로 받은 설치파일 0개", pc.Output);
        }

        [Fact]
        public void SyncFailsWithReasonWhenBackendIsDown()
        {
            pc.Server = "http://127.0.0.1:3199";
            // A failed sync gives exit 2 and logs the reason.
            Assert.Equal(2, pc.Run("sync"));
            Assert.Contains("sync 실패", pc.Log);
        }

        [Fact]
        public void CheckListsEveryProgramOfTheManifest()
        {
            // Before any sync there is no local manifest and check exits 2; after sync every
            // program shows as not installed.
            Assert.Equal(2, pc.Run("check"));
            Assert.Contains("로컬 manifest 없음", pc.Output);
            pc.Run("sync");
            Assert.Equal(0, pc.Run("check"));
            Assert.Contains("[parsec] 미설치", pc.Output);
            Assert.Contains("[moonlight] 미설치", pc.Output);
        }

        [Fact]
        public void InstallRunsTheSavedSetupAndRefusesWhatItLacks()
        {
            // Install refuses without a manifest and for an unknown id, both with exit 2, then
            // succeeds for moonlight and records it in the ledger.
            Assert.Equal(2, pc.Run("install", "moonlight"));
            Assert.Contains("로컬 manifest 없음", pc.Output);
            pc.Run("sync");
            Assert.Equal(2, pc.Run("install", "nosuch"));
            Assert.Contains("manifest에 없는 id: nosuch", pc.Output);
            Assert.Equal(0, pc.Run("install", "moonlight"));
            Assert.Contains("installed", File.ReadAllText(pc.Root("ledger_local.log")));
            pc.Run("check");
            Assert.Contains("[moonlight] 설치됨", pc.Output);
        }

        [Fact]
        public void SetupRegistersTheProtocolAndSavesTheInstallers()
        {
            Assert.Equal(0, pc.Run("setup"));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\pcroommgr\shell\open\command"))
                Assert.Equal("\"" + Pc.Exe + "\" \"%1\"", key.GetValue(""));
            Assert.True(File.Exists(pc.Root("manifest.local.json")));
        }

        [Fact]
        public void ConnectInstallsMoonlightPairsAndStreamsThenSkipsPairingNextTime()
        {
            Assert.Equal(0, pc.Run("pcroommgr://connect?token=sun-a"));
            Assert.Contains("[moonlight] 설치 완료", pc.Output);
            Assert.True(File.Exists(pc.Root("sunshine_paired_127_0_0_2.flag")));
            // The stream starts in the background, so the backend is polled for up to 10 seconds.
            Assert.True(Pc.Until(() => (bool)Pc.Call("GET", "/api/manager/stream-alive?host=127.0.0.2")["active"], 10));
            Assert.Equal(0, pc.Run("pcroommgr://connect?token=sun-a"));
            // The log holds both runs, so one pairing start means the second connect reused the
            // pairing.
            Assert.Equal(1, Count(pc.Log, "자동 페어링 시작"));
            Assert.Contains("[sunshine] 스트림 시작: 127.0.0.2", pc.Output);
        }

        [Fact]
        public void WatchClosesMoonlightWhenTheSessionEnds()
        {
            Assert.Equal(0, pc.Run("pcroommgr://connect?token=sun-a"));
            Assert.True(Pc.Until(() => (bool)Pc.Call("GET", "/api/manager/stream-alive?host=127.0.0.2")["active"], 10));
            Thread.Sleep(1500); // the watch sees the session alive first
            Pc.Call("POST", "/stub/end-session?host=127.0.0.2");
            // The watch ends Moonlight after the session ends; polling allows it 10 seconds.
            Assert.True(Pc.Until(() => Process.GetProcessesByName("Moonlight").Length == 0, 10));
            Assert.Contains("[watch] 세션 종료 확인", pc.Log);
        }

        [Fact]
        public void ConnectFailsOverFromASeatThatIsDown()
        {
            Assert.Equal(0, pc.Run("pcroommgr://connect?token=sun-down"));
            Assert.Contains("[failover] 좌석 교체: 127.0.0.4 →", pc.Output);
            Assert.Contains("페어링 성공", pc.Output);
        }

        [Fact]
        public void ConnectWithUnknownTokenExits5()
        {
            Assert.Equal(5, pc.Run("pcroommgr://connect?token=nosuch"));
            Assert.Contains("토큰 검증 실패", pc.Log);
            // The rejected token must not appear anywhere in the log.
            Assert.DoesNotContain("token=nosuch", pc.Log);
        }

        [Fact]
        public void ConnectToParsecInstallsItAndLaunchesItsUri()
        {
            pc.Run("sync");
            pc.Run("pcroommgr://connect?token=parsec-a");
            Assert.Contains("[parsec] 설치 완료", pc.Output);
            Assert.Contains("parsec://pc/pc-1001", pc.Output); // Mono cannot open the URI: the log shows the attempt
        }

        [Fact]
        public void PingSendsTheNonceToTheBackend()
        {
            string nonce = Guid.NewGuid().ToString("N");
            Assert.Equal(0, pc.Run("pcroommgr://ping?nonce=" + nonce));
            // Pings is the backend's record of received nonces, so the nonce must have reached the
            // server.
            Assert.Contains(nonce, Pc.Pings);
        }

        [Fact]
        public void ServeAnswersPingAndConnectAnd404()
        {
            var serve = pc.Start("exec mono '" + Pc.Exe + "' serve");
            try
            {
                var local = new WebClient();
                // serve needs time to start; a WebException before it listens counts as not ready
                // for up to 20 seconds.
                Assert.True(Pc.Until(() => { try { return local.DownloadString("http://127.0.0.1:18750/ping?nonce=serve-1") == "{\"ok\":true}"; } catch (WebException) { return false; } }, 20));
                Assert.Contains("serve-1", Pc.Pings);
                // An unknown token returns ok false with status 200, because the connect call
                // returned rather than threw.
                Assert.Equal("{\"ok\":false}", local.DownloadString("http://127.0.0.1:18750/connect?token=nosuch"));
                // WebClient throws on 404, and the status is read from the exception's response.
                var e = Assert.Throws<WebException>(() => local.DownloadString("http://127.0.0.1:18750/nosuch"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            }
            finally { serve.Kill(); }
        }

        [Fact]
        public void GoWithSavedLoginConnectsWithoutADialog()
        {
            // Logs in and sends store code GN01 for this account, so the exe's connect is not
            // asked for a code.
            string session = (string)Pc.Call("POST", "/api/go/login", "{\"username\":\"kim\",\"password\":\"pw1234\"}")["token"];
            Pc.Call("POST", "/api/go/connect", "{\"store_code\":\"GN01\"}", session); // the store code given once before
            Directory.SetCurrentDirectory(pc.Dir);
            Cred.Save("kim", "pw1234");
            // With saved credentials and a known store, go runs to the stream without any prompt.
            Assert.Equal(0, pc.Run("go"));
            Assert.Contains("[sunshine] 스트림 시작: 127.0.0.3", pc.Output);
        }
    }
}
