using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mapUpdate.Tests
{
    /// <summary>
    /// 1 テスト分の実行環境: 一時フォルダにコピーしたアプリのバンドル、スタンドインサーバー、ディスク表、画面(標準入出力)
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        /// <summary>
        /// Walks up the parent folders from the test's base directory until one holds
        /// src/MapUpdateGlobalAdv.csproj; being static, it is worked out once for all sessions.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mapupd-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly int Port = FreePort();
        public string Bundle => Path.Combine(Dir, "MapUpdateGlobalAdv.app");
        public string MonoBundle => Path.Combine(Bundle, "Contents", "MonoBundle");
        public string Disks => Path.Combine(Dir, "disks");
        public string Home => Path.Combine(Dir, "home");
        public string State => Path.Combine(Dir, "state");
        /// <summary>
        /// These are public fields read only at launch, so a test must change them before Start or
        /// Launch; they reach the app as LANG and STUB_DARWIN_RELEASE.
        /// </summary>
        public string Lang = "en_US.UTF-8";
        public string DarwinRelease = "23.6.0";
        Process server, app;
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Offset in output where the next Expect starts searching; each Expect moves it past what
        /// it returned, so the same text is never matched twice.
        /// </summary>
        int mark;

        /// <summary>
        /// Pass serverUp false to begin with no server at all; a test can call StartServer later.
        /// </summary>
        public AppSession(bool serverUp = true, params string[] serverArgs)
        {
            CopyDir(Path.Combine(Repo, "src", "bin", "MapUpdateGlobalAdv.app"), Bundle);
            string cfg = Path.Combine(MonoBundle, "MapUpdateGlobalAdv.exe.config");
            // Only the bundle copy is edited: its server address moves from the fixed port 18080
            // to this session's port.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("http://127.0.0.1:18080", "http://127.0.0.1:" + Port));
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            // An empty disk table means no card is present until MakeCard adds a line.
            File.WriteAllText(Disks, "");
            if (serverUp) StartServer(serverArgs);
        }

        static string ServerExe => Path.Combine(Repo, "stubs", "server", "bin", "Debug", "net48", "StandInServer.exe");

        string ServerArgs(string[] extra) => string.Join(" ", new[] { "--port", Port.ToString(), "--state", Q(State), "--disks", Q(Disks), "--part-size", "1000" }) + " " + string.Join(" ", extra);

        public void StartServer(params string[] extra)
        {
            server = Run("mono", Q(ServerExe) + " " + ServerArgs(extra), null);
            string line;
            // Returning only after the "listening" line means the app's requests can't arrive
            // before the listener has started; if the server exits first, ReadLine gives null and
            // the loop ends.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
            // Keeps draining the server's later log lines on a background thread, so a full pipe
            // never blocks its request handlers.
            new Thread(() => { try { while (server.StandardOutput.ReadLine() != null) { } } catch { } }) { IsBackground = true }.Start();
        }

        public void StopServer()
        {
            try { server.Kill(); server.WaitForExit(); } catch { }
        }

        /// <summary>make-card でカードを作り、ディスク表に入れる。戻り値はボリュームのパス</summary>
        public string MakeCard(string volume, string version, string disk = "disk4", params string[] extra)
        {
            string path = Path.Combine(Dir, "vols", volume);
            // Passes the same state folder and disk table as the running server, so the new card
            // is in the cards the server checks, and its disk line is in the table the app reads.
            var p = Run("mono", Q(ServerExe) + " make-card --version " + version + " --volume " + Q(path) + " --disk " + disk + " " + ServerArgs(extra), null);
            // The printed CID is read to the end before WaitForExit, so a full pipe can't stall
            // the child.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return path;
        }

        /// <summary>ランチャーからアプリを起動する</summary>
        public void Start(params string[] args)
        {
            app = Launch(args);
            // Each line is appended under the output lock, and PulseAll wakes any Expect waiting
            // on that lock.
            app.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) { output.Append(e.Data).Append('\n'); Monitor.PulseAll(output); } };
            app.BeginOutputReadLine();
        }

        /// <summary>同じ環境でもう1つ起動する(多重起動)</summary>
        public Process Launch(params string[] args)
        {
            string launcher = Path.Combine(Bundle, "Contents", "MacOS", "MapUpdateGlobalAdv");
            var a = new StringBuilder();
            foreach (string s in args) a.Append(' ').Append(Q(s));
            // Only the launched app gets these variables; Launch returns the process without an
            // output reader, and Start adds one.
            return Run(launcher, a.ToString(), p =>
            {
                p.EnvironmentVariables["STUB_DISKS"] = Disks;
                p.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
                p.EnvironmentVariables["HOME"] = Home;
                p.EnvironmentVariables["LANG"] = Lang;
                p.EnvironmentVariables["STUB_DARWIN_RELEASE"] = DarwinRelease;
            });
        }

        /// <summary>前回の Expect 以降の出力に text が出るまで待ち、それを含む画面を返す</summary>
        public string Expect(string text, int seconds = 90)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (output)
            {
                while (true)
                {
                    string all = output.ToString();
                    int i = all.IndexOf(text, mark, StringComparison.Ordinal);
                    if (i >= 0)
                    {
                        // The screen holding the match runs from the nearest "=== " header before
                        // it to the "\n===\n" footer after it; e is the first footer after that
                        // header and shows whether that screen had already closed before the
                        // match.
                        int start = all.LastIndexOf("=== ", i, StringComparison.Ordinal);
                        int stop = all.IndexOf("\n===\n", i, StringComparison.Ordinal);
                        int e = all.IndexOf("\n===\n", start < 0 ? 0 : start, StringComparison.Ordinal);
                        if (start < 0 || (e >= 0 && e < i))
                        {
                            // 画面の外の行(open <url> など)
                            start = i;
                            // Takes the rest of the match's line. With the newline at n, stop is
                            // n-4, so mark becomes n+1, the start of the next line; if the line
                            // isn't finished yet, it waits for more output.
                            stop = all.IndexOf('\n', i) - 4;
                            if (stop < 0) { Monitor.Wait(output, 200); continue; }
                        }
                        // When the match is inside a screen whose footer hasn't arrived, it waits
                        // until the deadline; past that, it returns everything up to the current
                        // end of the output.
                        if (stop < 0 && DateTime.Now < end) { Monitor.Wait(output, 200); continue; }
                        // The footer is five characters long, so stop+5 puts mark just after it.
                        mark = stop < 0 ? all.Length : stop + 5;
                        return all.Substring(Math.Max(start, 0), mark - Math.Max(start, 0));
                    }
                    // The failure message shows at most the last 4000 characters of the output.
                    if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("'" + text + "' not shown. Output:\n" + all.Substring(Math.Max(0, all.Length - 4000)));
                    Monitor.Wait(output, 500);
                }
            }
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(string line)
        {
            app.StandardInput.WriteLine(line);
            app.StandardInput.Flush();
        }

        /// <summary>画面の text まで待ってから操作する</summary>
        public string Do(string text, string line)
        {
            string screen = Expect(text);
            Send(line);
            return screen;
        }

        public int WaitExit(int seconds = 60)
        {
            // The timed wait fails the test if the app keeps running; the untimed WaitForExit then
            // also waits for the redirected output to be read to its end, so Output holds the
            // final lines.
            Assert.True(app.WaitForExit(seconds * 1000), "app did not end");
            app.WaitForExit();
            return app.ExitCode;
        }

        public void Eject(string disk)
        {
            var lines = File.ReadAllLines(Disks);
            // A card is pulled by removing its disk's lines from the table; the volume folder
            // itself stays.
            File.WriteAllLines(Disks, Array.FindAll(lines, l => !l.StartsWith(disk + "\t")));
        }

        public void Dispose()
        {
            // Closing input first gives the app up to five seconds to end before it is killed;
            // errors are swallowed so that stopping the server and removing the folder still run.
            try { if (app != null && !app.HasExited) { app.StandardInput.Close(); if (!app.WaitForExit(5000)) app.Kill(); } } catch { }
            StopServer();
            try { Directory.Delete(Dir, true); } catch { }
        }

        static Process Run(string file, string args, Action<ProcessStartInfo> env)
        {
            // .NET requires shell execution to be off for input and output to be redirected;
            // standard output is decoded as UTF-8.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.StandardOutputEncoding = Encoding.UTF8;
            env?.Invoke(psi);
            return Process.Start(psi);
        }

        /// <summary>
        /// Wraps an argument in double quotes so that a path with spaces stays one argument.
        /// </summary>
        static string Q(string s) => "\"" + s + "\"";

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            // 実行で作られたファイル(ログ、進捗、バックアップ一覧、地図情報)はコピーしない
            foreach (string f in Directory.GetFiles(from))
                if (!f.EndsWith(".csv") && !f.EndsWith("mapInfo.xml")) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (Path.GetFileName(d) != "log") CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
            // Makes the launcher in the copied MacOS folder executable so that Launch can start
            // it.
            if (to.EndsWith("MacOS")) Process.Start("chmod", "+x \"" + Path.Combine(to, "MapUpdateGlobalAdv") + "\"").WaitForExit();
        }

        static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "src", "MapUpdateGlobalAdv.csproj"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }
}
