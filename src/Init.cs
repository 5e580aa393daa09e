using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace PcroomRemoteManager
{
    public static class Net
    {
        /// <summary>
        /// Runs once before Net is first used, so each download through this class asks for TLS 1.2
        /// unless later code changes the process-wide setting.
        /// </summary>
        static Net()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Fetches the whole response body and decodes it as UTF-8; network and HTTP errors reach
        /// the caller as WebClient exceptions.
        /// </summary>
        public static string GetText(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                return wc.DownloadString(url);
            }
        }

        /// <summary>
        /// Downloads into destPath plus .tmp and moves the file into place only after success, so a
        /// failed or partial download never replaces an existing file at destPath.
        /// </summary>
        public static void GetFile(string url, string destPath)
        {
            var tmp = destPath + ".tmp";
            using (var wc = new WebClient())
            {
                // Forwards byte counts to Prog.Download; TotalBytesToReceive is -1 when the server
                // sends no length.
                wc.DownloadProgressChanged += (s, e) =>
                {
                    Prog.Download(e.BytesReceived, e.TotalBytesToReceive);
                };
                // The async download is used for its progress events; this event blocks the call
                // until the completion handler has stored the error, if any, and signalled.
                var done = new System.Threading.ManualResetEvent(false);
                Exception err = null;
                wc.DownloadFileCompleted += (s, e) => { err = e.Error; done.Set(); };
                wc.DownloadFileAsync(new Uri(url), tmp);
                done.WaitOne();
                // Removes the partial temp file before rethrowing and ignores any failure to
                // delete it, so the caller sees the download error rather than a cleanup error.
                if (err != null)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    throw err;
                }
            }
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(tmp, destPath);
        }
    }

    public static class Notice
    {
        private const bool ShowEnabled = false;
        public static void ShowConnecting(int seconds)
        {
        }
    }

    public static class Program
    {
        /// <summary>
        /// AttachConsole lets output reach the parent's console, and the other two imports hide
        /// this process's console window in HideConsole.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static int Main(string[] args)
        {
            // For the three console-style commands, attaches to the parent process's console (-1
            // selects the parent) so log output shows in the terminal that started it; errors are
            // ignored.
            if (args.Length > 0)
            {
                var c = args[0].ToLowerInvariant();
                if (c == "sync" || c == "install" || c == "check")
                {
                    try { AttachConsole(-1); } catch { }
                }
            }
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            // Arguments are masked because a protocol link can carry a token in its query.
            Log.Info("PcroomRemoteManager v" + Config.ManagerVersion + " 시작 — 인자: " + MaskToken(string.Join(" ", args)));
            if (args.Length == 0)
            {
                Log.Info("인자 없음 — 유저 더블클릭으로 판단, setup 실행");
                args = new[] { "setup" };
            }

            string command;
            var query = new Dictionary<string, string>();
            if (args[0].StartsWith("pcroommgr://", StringComparison.OrdinalIgnoreCase))
                ParseProtocolUri(args[0], out command, query);
            else
                command = args[0].ToLowerInvariant();

            try
            {
                // Exit codes are 0 for success, 1 for a usage error or unknown command, 2 for a
                // failed handler, 4 for a failed elevation relaunch, 5 for a failed connect and 9
                // for any exception reaching the catch; go, serve and watch return their own
                // codes.
                switch (command)
                {
                    case "sync":
                        return Sync.Run() ? 0 : 2;

                    case "setup":
                        // Without administrator rights the process relaunches itself elevated with
                        // the same arguments and returns, so the setup work runs only in the
                        // elevated copy.
                        if (!Setup.IsAdmin())
                        {
                            // 관리자 권한이 없으면 창을 만들기 전에 승격 재실행
                            Log.Info("관리자 권한 필요 — 승격 재실행 요청(UAC)");
                            return Setup.RelaunchElevated(args) ? 0 : 4;
                        }
                        // 설치·다운로드를 SetupUi 안에서 수행
                        return SetupUi.Run(delegate
                        {
                            // Sync runs only if Setup succeeded; the first failure makes the
                            // delegate return false, which maps to exit code 2.
                            if (!Setup.Run()) return false;
                            if (!Sync.Run()) return false;
                            Log.Info("setup 완료 — 프로토콜 등록·설치파일 저장 끝. 웹이 자동으로 감지합니다.");
                            return true;
                        }) ? 0 : 2;

                    case "install":
                        if (args.Length < 2) { Log.Error("install <id>"); return 1; }
                        return InstallOne(args[1]) ? 0 : 2;

                    case "check":
                        return Check() ? 0 : 2;

                    case "go":
                        return GoApp.Run();

                    case "watch":
                        if (args.Length < 2) { return 1; }
                        return StreamWatch(args[1]);

                    case "serve":
                        return LocalServer.Run();
                    case "ping":
                        {
                            // The exit code is 0 whether or not the ping reached the server.
                            string nonce = Get(query, "nonce");
                            Log.Info("ping 수신 — nonce=" + nonce + " 서버 전송 시도");
                            bool sent = ServerApi.Ping(nonce);
                            Log.Info("ping 전송 " + (sent ? "성공" : "실패"));
                            return 0;
                        }

                    case "connect":
                        // Hides the console window so none stays visible while the connect steps
                        // run.
                        HideConsole();
                        if (!DoConnect(query)) return 5;
                        Notice.ShowConnecting(45);
                        return 0;

                    default:
                        Log.Error("알 수 없는 명령: " + command);
                        PrintUsage();
                        return 1;
                }
            }
            catch (Exception e)
            {
                // Catches exceptions from every handler, including VerifyToken errors other than
                // WebException, and reports them as exit code 9.
                Log.Error("치명 오류: " + e.Message);
                return 9;
            }
        }

        private static void ParseProtocolUri(string raw, out string command, Dictionary<string, string> query)
        {
            // Trailing slashes are trimmed from the whole body here and again from the path below,
            // because a slash before the question mark is not at the end of the body.
            string body = raw.Substring("pcroommgr://".Length).TrimEnd('/');
            int q = body.IndexOf('?');
            string path = q < 0 ? body : body.Substring(0, q);
            command = path.TrimEnd('/').ToLowerInvariant();
            if (q >= 0)
            {
                foreach (string pair in body.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = Uri.UnescapeDataString(pair.Substring(0, eq));
                    string v = Uri.UnescapeDataString(pair.Substring(eq + 1));
                    query[k] = v;
                }
            }
        }

        /// <summary>
        /// Installs one entry by id from the locally stored manifest; fails when there is no local
        /// manifest or no such entry, and returns true without installing when the program is
        /// already detected.
        /// </summary>
        private static bool InstallOne(string id)
        {
            var manifest = Manifest.LoadLocal();
            if (manifest == null) { Log.Error("로컬 manifest 없음 — sync 먼저"); return false; }
            var p = manifest.Find(id);
            if (p == null) { Log.Error("manifest에 없는 id: " + id); return false; }
            if (Installer.IsInstalled(p))
            {
                Log.Info(string.Format("[{0}] 이미 설치됨", p.id));
                return true;
            }
            return Installer.Install(p);
        }

        /// <summary>
        /// Logs an installed or not-installed line for each program in the local manifest, failing
        /// only when the manifest or its program list is missing.
        /// </summary>
        private static bool Check()
        {
            var manifest = Manifest.LoadLocal();
            if (manifest == null || manifest.programs == null) { Log.Error("로컬 manifest 없음 — sync 먼저"); return false; }
            foreach (var p in manifest.programs)
            {
                Log.Info(string.Format("[{0}] {1}", p.id, Installer.IsInstalled(p) ? "설치됨" : "미설치"));
            }
            return true;
        }

        // ---------------- connect ----------------

        /// <summary>외부에서 connect 처리를 호출하기 위한 진입점.</summary>
        public static bool DoConnectPublic(Dictionary<string, string> q)
        {
            return DoConnect(q);
        }

        // connect: 토큰 검증 → 미설치 시 자동 설치 → 원격 실행
        private static bool DoConnect(Dictionary<string, string> q)
        {
            // Get returns an empty string for a missing key, so a missing token and an empty one
            // are both rejected here.
            string token = Get(q, "token");
            if (token.Length == 0) { Log.Error("connect: token 파라미터 없음"); return false; }

            VerifyResponse v;
            // Only WebException, which WebClient raises for HTTP errors and unreachable servers,
            // is handled here; other exceptions propagate to the caller.
            try
            {
                v = ServerApi.VerifyToken(token);
            }
            catch (WebException e)
            {
                Log.Error("토큰 검증 실패(무효/만료/서버 불가): " + e.Message);
                return false;
            }
            // A response is usable only with success set and a nonempty remote_type, which selects
            // both the manifest entry to install and the connect branch below.
            if (v == null || !v.success || string.IsNullOrEmpty(v.remote_type))
            {
                Log.Error("토큰 검증 응답 형식 이상");
                return false;
            }

            Log.Info("토큰 검증 성공 — type=" + v.remote_type + " id=" + v.remote_id);

            // 미설치면 로컬 저장본으로 자동 설치
            Manifest manifest = Manifest.LoadLocal();
            // When the local manifest or its entry for remote_type is missing, no install is tried
            // and the connect goes ahead with whatever is already present.
            ProgramInfo prog = (manifest != null) ? manifest.Find(v.remote_type) : null;
            bool freshlyInstalled = false;
            if (prog != null && !Installer.IsInstalled(prog))
            {
                Log.Info("[" + v.remote_type + "] 미설치 감지 — 로컬 저장본으로 설치");
                if (!Installer.Install(prog))
                {
                    Log.Error("설치 실패 — 연결 중단");
                    return false;
                }
                freshlyInstalled = true;
            }

            // The branch match ignores case.
            switch ((v.remote_type ?? "").ToLowerInvariant())
            {
                case "parsec":
                    // 갓 설치한 경우 첫 기동 대기
                    if (freshlyInstalled)
                    {
                        Log.Info("Parsec 첫 기동 대기 (8초)");
                        // Waits 8 seconds only after a fresh install, before the link is opened.
                        System.Threading.Thread.Sleep(8000);
                    }
                    // remote_id is escaped into the link path and the link goes to the shell's
                    // registered handler; a null id becomes an empty path segment.
                    return LaunchUri("parsec://pc/" + Uri.EscapeDataString(v.remote_id ?? ""));

                case "sunshine":
                    return ConnectSunshine(v);

                default:
                    Log.Error("알 수 없는 remote_type: " + v.remote_type);
                    return false;
            }
        }

        /// <summary>sunshine_host(없으면 remote_id)로 접속하고, 실패 시 다른 좌석으로 교체한다.</summary>
        private static bool ConnectSunshine(VerifyResponse v)
        {
            // sunshine_host is preferred, with remote_id as the fallback seat address.
            string host = !string.IsNullOrEmpty(v.sunshine_host) ? v.sunshine_host : v.remote_id;
            if (string.IsNullOrEmpty(host))
            {
                Log.Error("sunshine: 좌석 주소 없음");
                return false;
            }
            // The ticket and pairing flag are replaced after each failover, so later attempts pair
            // with the new seat.
            string ticket = v.pair_ticket;
            bool? serverNeedPair = v.need_pair;

            // 접속 실패 시 다른 좌석으로 교체 후 재시도(최대 3회 시도)
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // At most three connect attempts; after a failed first or second attempt a
                // failover is requested, but without a ticket none is possible and the loop stops.
                if (ConnectSunshineOnce(host, ticket, serverNeedPair)) return true;
                if (attempt == 2 || string.IsNullOrEmpty(ticket)) break;
                // While the server answers waiting without a seat, the request repeats every 5
                // seconds up to 50 times, about 250 seconds, before the checks below decide.
                var f = ServerApi.SunshineFailover(ticket);
                // 대기 중(waiting)이면 5초 간격으로 다시 요청
                for (int wi = 0; f != null && !f.ok && f.waiting && wi < 50; wi++)
                {
                    if (wi == 0) Log.Info("[failover] 빈 좌석 없음 — PC가 켜질 때까지 대기");
                    System.Threading.Thread.Sleep(5000);
                    f = ServerApi.SunshineFailover(ticket);
                }
                // A null response, a refusal or an empty host ends the connect with false, logging
                // the server's reason when there is one.
                if (f == null || !f.ok || string.IsNullOrEmpty(f.host))
                {
                    Log.Error("[failover] 다른 좌석으로 교체 불가: " + (f != null ? f.reason : "서버 응답 없음"));
                    return false;
                }
                Log.Info("[failover] 좌석 교체: " + host + " → " + f.host);
                host = f.host;
                ticket = f.pair_ticket;
                // A replacement seat is treated as unpaired, forcing the pairing step on the next
                // attempt regardless of any marker file.
                serverNeedPair = true;
            }
            return false;
        }

        /// <summary>
        /// Makes one attempt on a single seat: checks the host, makes sure the client executable
        /// exists, probes the seat port, pairs by PIN when needed, then starts streaming and a
        /// watcher. Each failure is logged and returns false so ConnectSunshine can fail over.
        /// </summary>
        private static bool ConnectSunshineOnce(string host, string pairTicket, bool? serverNeedPair)
        {
            // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 addresses; anything else is
            // rejected before the host is put on a command line.
            if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                Log.Error("[sunshine] 좌석 주소 형식 오류 host=" + host);
                return false;
            }
            var manifest = Manifest.LoadLocal();
            var prog = manifest != null ? manifest.Find("moonlight") : null;
            // The executable path is the detect_path of the "moonlight" manifest entry, with a
            // fixed default when the manifest, the entry or that field is absent.
            string mlPath = (prog != null && !string.IsNullOrEmpty(prog.detect_path))
                ? prog.detect_path
                : @"C:\Program Files\Moonlight Game Streaming\Moonlight.exe";
            if (!System.IO.File.Exists(mlPath))
            {
                // Setup.EnsureMoonlight is the first remedy for a missing executable; the manifest
                // install below runs only if the file is still absent afterwards.
                Setup.EnsureMoonlight();
            }
            if (!System.IO.File.Exists(mlPath))
            {
                if (prog == null)
                {
                    Log.Error("manifest에 moonlight 항목 없음 — sync 먼저");
                    return false;
                }
                Log.Info("[moonlight] 미설치 감지 — 로컬 저장본으로 설치");
                if (!Installer.Install(prog))
                {
                    Log.Error("Moonlight 설치 실패");
                    return false;
                }
                // The installer can return before the file appears, so the path is polled once a
                // second for up to 15 seconds.
                int waited = 0;
                while (waited < 15 && !System.IO.File.Exists(mlPath)) { System.Threading.Thread.Sleep(1000); waited++; }
                if (!System.IO.File.Exists(mlPath))
                {
                    Log.Error("설치 후에도 Moonlight.exe 없음: " + mlPath);
                    return false;
                }
            }

            // Pairing state is kept per host as a marker file under Config.RootDir, with colons
            // and dots turned into underscores: host seat-3.local gives
            // sunshine_paired_seat-3_local.flag. Only its existence is checked below.
            string marker = System.IO.Path.Combine(Config.RootDir, "sunshine_paired_" + host.Replace(':', '_').Replace('.', '_') + ".flag");
            // 좌석 포트(47989) 연결 확인 — 최대 8초, 연결 성공만 통과로 인정
            bool portOk = false;
            var portWatch = System.Diagnostics.Stopwatch.StartNew();
            // Probes the seat port until a connect succeeds or 8 seconds have passed; each try
            // waits up to 1.5 seconds and a failed try sleeps 0.5 seconds. The time is checked
            // before each try, so the total can run somewhat past 8 seconds.
            while (portWatch.ElapsedMilliseconds < 8000 && !portOk)
            {
                try
                {
                    using (var ptc = new System.Net.Sockets.TcpClient())
                    {
                        var par = ptc.BeginConnect(host, 47989, null, null);
                        // WaitOne returning true only means the connect attempt finished;
                        // Connected tells whether it succeeded.
                        if (par.AsyncWaitHandle.WaitOne(1500) && ptc.Connected) portOk = true;
                    }
                }
                catch { }
                if (!portOk) System.Threading.Thread.Sleep(500);
            }
            if (!portOk)
            {
                Log.Error("[sunshine] 좌석 포트(47989) 응답 없음 — 접속 불가 좌석 host=" + host);
                return false;
            }
            Log.Info("[sunshine] 좌석 포트 확인 " + portWatch.ElapsedMilliseconds + "ms");

            // Pairs when the server asks for it or when no marker exists for this host.
            if (serverNeedPair == true || !System.IO.File.Exists(marker))
            {
                // 기존 Moonlight/레지스트리 상태를 비워 항상 새 PIN 페어링으로 시작
                try
                {
                    // Kills running client processes and deletes the client's per-user registry
                    // settings and the marker, so the new pairing starts from a clean state; each
                    // step ignores its own errors and a missing key.
                    foreach (var mp in Process.GetProcessesByName("Moonlight"))
                    {
                        try { mp.Kill(); } catch { }
                    }
                }
                catch { }
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Moonlight Game Streaming Project", false); } catch { }
                try { System.IO.File.Delete(marker); } catch { }

                // The ticket is checked after the cleanup, so a missing ticket still leaves the
                // host unpaired and the next run pairs again.
                if (string.IsNullOrEmpty(pairTicket))
                {
                    Log.Error("sunshine: pair_ticket 없음(서버 응답 확인)");
                    return false;
                }

                // Draws a four-digit PIN from 1000 to 9999: a random unsigned value of 123456789
                // gives 123456789 mod 9000 = 3789, and adding 1000 gives 4789.
                var pinBytes = new byte[4];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(pinBytes);
                var pin = (1000 + (int)(BitConverter.ToUInt32(pinBytes, 0) % 9000)).ToString();
                Log.Info("[sunshine] 첫 연결 — 자동 페어링 시작 host=" + host);
                // The pairing client is started with the PIN first, and the same PIN is sent to
                // the server 3 seconds later.
                var pairProc = Process.Start(new ProcessStartInfo(mlPath, "pair " + host + " --pin " + pin) {UseShellExecute = false});

                System.Threading.Thread.Sleep(3000);
                SunshinePinResponse pinResult = null;
                // Registers the PIN with the server for this ticket and machine name in up to
                // three tries 1.5 seconds apart; SunshinePin returns null on network errors.
                for (int pi = 0; pi < 3; pi++)
                {
                    pinResult = ServerApi.SunshinePin(pairTicket, pin, Environment.MachineName);
                    if (pinResult != null && pinResult.success) break;
                    Log.Info("[sunshine] PIN 등록 재시도 " + (pi + 1));
                    System.Threading.Thread.Sleep(1500);
                }
                if (pinResult == null || !pinResult.success)
                {
                    Log.Error("[sunshine] PIN 자동 등록 실패 — 페어링 중단");
                    // The pairing process is killed on failure so it does not keep waiting for a
                    // PIN that will never be accepted.
                    try { if (!pairProc.HasExited) pairProc.Kill(); } catch { }
                    return false;
                }

                // 페어링 완료 감지: exit 0 또는 서버 paired 확인
                bool paired = false;
                bool exited = false;
                // Checks for up to about 45 seconds: each second either the pairing process exits,
                // where exit code 0 means paired and any other code ends the wait as failed, or
                // the server is asked whether the ticket is paired.
                for (int tick = 0; tick < 45 && !paired; tick++)
                {
                    if (pairProc.WaitForExit(1000))
                    {
                        exited = true;
                        paired = (pairProc.ExitCode == 0);
                        break;
                    }
                    if (ServerApi.SunshinePaired(pairTicket))
                    {
                        // After the server reports success, waits 2.5 seconds before the pairing
                        // process is killed below.
                        System.Threading.Thread.Sleep(2500);
                        paired = true;
                        break;
                    }
                }
                // Kills the pairing process if still running, whether the server confirmed pairing
                // or the wait timed out.
                if (!pairProc.HasExited)
                {
                    try { pairProc.Kill(); } catch { }
                }
                if (!paired)
                {
                    Log.Error("[sunshine] 페어링 실패 (" + (exited ? ("exit=" + pairProc.ExitCode) : "timeout") + ")");
                    return false;
                }
                // The marker is written only after success; its content is a timestamp, and only
                // its presence matters to the check above.
                System.IO.File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Log.Info("[sunshine] 페어링 성공 — 마커 저장");
            }

            // 스트림은 1080p/60fps로 시작
            try
            {
                // Starts streaming the host's "Desktop" app at 1080p and 60 fps with the set
                // bitrate in borderless mode; the started process is not awaited.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mlPath, "stream " + host + " \"Desktop\" --1080 --fps 60 --bitrate 20000 --display-mode borderless") { UseShellExecute = false });
                Log.Info("[sunshine] 스트림 시작: " + host);
                // 세션 감시 프로세스 — 원격 세션이 끝나면 Moonlight를 닫음
                try
                {
                    // Starts this same executable hidden with the watch command and host; a
                    // failure here is logged but does not fail the connect.
                    string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(self, "watch " + host) { UseShellExecute = false, CreateNoWindow = true });
                }
                catch (System.Exception we) { Log.Error("[sunshine] 감시 시작 실패(무시): " + we.Message); }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("[sunshine] 스트림 실행 실패: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Runs in the hidden watcher process and polls once a second. It ends when the local
        /// client has been gone too long, or when the server reports a session that had been active
        /// as ended, killing the local client, or after 50400 ticks, about 14 hours.
        /// </summary>
        private static int StreamWatch(string host)
        {
            bool created;
            // A named mutex lets only one watcher run at a time; a second one returns 0
            // immediately.
            using (var mtx = new System.Threading.Mutex(true, "PcroomStreamWatch", out created))
            {
                if (!created) return 0; // 이미 감시 중이면 중복 방지
                bool sawActive = false;
                int miss = 0;
                for (int tick = 0; tick < 50400; tick++) // 최대 14시간
                {
                    System.Threading.Thread.Sleep(1000);
                    bool local = System.Diagnostics.Process.GetProcessesByName("Moonlight").Length > 0;
                    if (!local)
                    {
                        miss++;
                        // During the first 90 ticks up to 60 consecutive seconds without the
                        // client process are tolerated, ending on the 61st; after that the watcher
                        // ends on the 6th consecutive miss.
                        if (miss > (tick < 90 ? 60 : 5)) return 0; // 시작 직후에는 유예를 길게
                    }
                    else miss = 0;
                    // StreamAlive returns null when unknown, which is ignored; false ends the
                    // session only after true was seen once, so a session that has not started yet
                    // is not taken as ended.
                    var st = ServerApi.StreamAlive(host);
                    if (st == true) sawActive = true;
                    else if (st == false && sawActive)
                    {
                        // 원격 세션이 끝남 → 로컬 Moonlight 종료
                        Log.Info("[watch] 세션 종료 확인 — Moonlight 닫음");
                        foreach (var mp in System.Diagnostics.Process.GetProcessesByName("Moonlight"))
                        {
                            try { mp.Kill(); } catch { }
                        }
                        return 0;
                    }
                }
            }
            return 0;
        }



        /// <summary>
        /// Opens the URI through the shell so its registered protocol handler runs; failures are
        /// logged and return false.
        /// </summary>
        private static bool LaunchUri(string uri)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                Log.Info("연결 실행: " + uri);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("연결 실행 실패(" + uri + "): " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Hides this process's console window, 0 being the hide command for ShowWindow; a missing
        /// window or failed call is ignored.
        /// </summary>
        private static void HideConsole()
        {
            try { ShowWindow(GetConsoleWindow(), 0); } catch { }
        }

        /// <summary>
        /// Waits for a key when a console is available; ReadKey throws when input is redirected or
        /// absent, and that case is ignored.
        /// </summary>
        private static void PauseIfInteractive()
        {
            try
            {
                Console.WriteLine("(아무 키나 누르면 닫힙니다)");
                Console.ReadKey(true);
            }
            catch { }
        }

        /// <summary>
        /// Replaces each token value with ***, ignoring case, up to the next ampersand, whitespace
        /// or double quote: connect?token=abc&amp;x=1 becomes connect?token=***&amp;x=1.
        /// </summary>
        private static string MaskToken(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                s, "(token=)[^&\\s\"]+", "$1***", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns an empty string for a missing key, so callers test for emptiness rather than
        /// null.
        /// </summary>
        private static string Get(Dictionary<string, string> d, string k)
        {
            string v;
            return d.TryGetValue(k, out v) ? v : "";
        }

        private static void PrintUsage()
        {
            Console.WriteLine("사용법:");
            Console.WriteLine("  PcroomRemoteManager.exe sync                 서버 manifest 기준 설치파일 최신화");
            Console.WriteLine("  PcroomRemoteManager.exe setup                sync + 설치(골격: 전체)");
            Console.WriteLine("  PcroomRemoteManager.exe install <id>         특정 프로그램 설치");
            Console.WriteLine("  PcroomRemoteManager.exe check                설치 상태 감지");
            Console.WriteLine("  PcroomRemoteManager.exe \"pcroommgr://...\"    브라우저 프로토콜 호출 형태");
        }

    }
    // ================= DTOs (JavaScriptSerializer) =================
    public class VerifyResponse
    {
        /// <summary>
        /// Property names match the server's JSON keys, which is how JavaScriptSerializer fills
        /// them.
        /// </summary>
        public bool success { get; set; }
        public string remote_type { get; set; }
        public string remote_id { get; set; }
        public string mpcview_id { get; set; }
        public string mpcview_pw { get; set; }
        public string sunshine_host { get; set; }
        public string pair_ticket { get; set; }
        /// <summary>
        /// Nullable so an absent need_pair stays null; only true forces pairing in
        /// ConnectSunshineOnce.
        /// </summary>
        public bool? need_pair { get; set; }
    }

    public class SunshinePinResponse
    {
        public bool success { get; set; }
        public int status { get; set; }
        public string error { get; set; }
    }

    public class SunshineFailoverResponse
    {
        public bool ok { get; set; }
        public string host { get; set; }
        public string pair_ticket { get; set; }
        public string reason { get; set; }
        /// <summary>
        /// waiting with ok false means no seat is free yet, so ConnectSunshine polls again instead
        /// of failing.
        /// </summary>
        public bool waiting { get; set; }
    }

    public class SunshinePairedResponse
    {
        public bool paired { get; set; }
        public int status { get; set; }
    }

    /// <summary>
    /// Calls the manager endpoints under Config.ServerBase with WebClient in UTF-8, posting JSON
    /// bodies or sending query-string GETs.
    /// </summary>
    public static class ServerApi
    {
        /// <summary>
        /// Posts the pair ticket and returns the parsed failover answer, or null after logging when
        /// the request or parsing fails.
        /// </summary>
        public static SunshineFailoverResponse SunshineFailover(string ticket)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Encoding = System.Text.Encoding.UTF8;
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    string req = ser.Serialize(new { pair_ticket = ticket });
                    string resp = wc.UploadString(Config.ServerBase + "/api/manager/sunshine-failover", "POST", req);
                    return ser.Deserialize<SunshineFailoverResponse>(resp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("sunshine-failover 요청 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>원격 Sunshine 활성 세션 여부(알 수 없으면 null).</summary>
        public static bool? StreamAlive(string host)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string resp = wc.DownloadString(Config.ServerBase + "/api/manager/stream-alive?host=" + Uri.EscapeDataString(host ?? ""));
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp);
                    object a;
                    // Any error, a missing active key or a non-boolean value yields null, which
                    // StreamWatch treats as unknown.
                    if (d != null && d.TryGetValue("active", out a) && a is bool) return (bool)a;
                    return null;
                }
            }
            catch { return null; }
        }

        /// <summary>서버에 페어링 성공 여부 확인</summary>
        public static bool SunshinePaired(string ticket)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string resp = wc.DownloadString(Config.ServerBase + "/api/manager/sunshine-paired?ticket=" + Uri.EscapeDataString(ticket ?? ""));
                    var p = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SunshinePairedResponse>(resp);
                    // Request and parse errors return false, so while pairing they look the same
                    // as not yet paired.
                    return p != null && p.paired;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Posts the nonce and reports whether the request completed without an exception; the
        /// response body is ignored.
        /// </summary>
        public static bool Ping(string nonce)
        {
            try {
                // This process-wide setting replaces the TLS 1.2-only value from Net's static
                // constructor for all later requests.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Encoding = System.Text.Encoding.UTF8;
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    string req = ser.Serialize(new { nonce = nonce });
                    wc.UploadString(Config.ServerBase + "/api/manager/ping", "POST", req);
                }
                return true;
            }
            catch (Exception ex) {
                Log.Error("ping 전송 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the other calls, errors are not caught here; DoConnect handles WebException from
        /// it.
        /// </summary>
        public static VerifyResponse VerifyToken(string token)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Encoding = System.Text.Encoding.UTF8;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string req = ser.Serialize(new { token = token });
                string resp = wc.UploadString(Config.ServerBase + "/api/manager/verify", "POST", req);
                return ser.Deserialize<VerifyResponse>(resp);
            }
        }

        /// <summary>
        /// Posts ticket, PIN and client name, and returns the parsed result or null after logging a
        /// failure.
        /// </summary>
        public static SunshinePinResponse SunshinePin(string ticket, string pin, string clientName)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Encoding = System.Text.Encoding.UTF8;
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    string req = ser.Serialize(new { pair_ticket = ticket, pin = pin, client_name = clientName });
                    string resp = wc.UploadString(Config.ServerBase + "/api/manager/sunshine-pin", "POST", req);
                    return ser.Deserialize<SunshinePinResponse>(resp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("sunshine-pin 전송 실패: " + ex.Message);
                return null;
            }
        }
    }
}
