using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    // A temp folder with a copy of the built launcher and a patch folder served by the stand-in patch server.
    public sealed class LauncherSandbox : IDisposable
    {
        /// <summary>
        /// The test binaries sit three levels below the test project, for example
        /// tests/Launcher.Tests/bin/Debug/&lt;target&gt;, and Root is two levels above the project.
        /// </summary>
        static readonly string TestProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        static readonly string Root = Path.GetFullPath(Path.Combine(TestProject, "../.."));

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sandbox-" + Guid.NewGuid().ToString("N"));
        readonly int port;
        Process? server;
        int runs;

        public LauncherSandbox()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so that the
            // patch server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Only top-level files are copied, and manifest.xml and Settings.yaml are left out, so
            // the first run starts with neither.
            CopyFiles(Output("src"), Launcher(""), "manifest.xml", "Settings.yaml");
            CopyFiles(Output("stubs/TDGame"), Patch("tdgame"));
            CopyFiles(Path.Combine(Root, "stubs/patch/tdgame/data"), Patch("tdgame/data"));
            Directory.CreateDirectory(Patch("launcher"));
            PointAtServer(Path.Combine(Root, "src/base.yaml"), Launcher("base.yaml"));
            PointAtServer(Path.Combine(Root, "stubs/patch/launcher/base.yaml"), Patch("launcher/base.yaml"));
        }

        public string Launcher(string path) => Path.Combine(Dir, "launcher", path);

        public string Patch(string path) => Path.Combine(Dir, "patch", path);

        public void StartServer()
        {
            var log = Path.Combine(Dir, "server.log");
            using var http = new HttpClient();
            WaitUntil(() =>
            {
                // Started again where it exited before it served.
                if (server == null || server.HasExited)
                {
                    server = Start($"{Path.Combine(Output("stubs/PatchServer"), "PatchServer")} '{Patch("")}' {port}", Dir, log);
                }
                // .Result wraps a refused connection in AggregateException, which counts as not
                // ready yet.
                try { return http.GetAsync($"http://127.0.0.1:{port}/launcher/manifest.xml").Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            }, () => File.ReadAllText(log));
        }

        public void StopServer()
        {
            server?.Kill();
            server?.WaitForExit();
            server = null;
        }

        // Runs the launcher from its folder, as a user does, and returns what it printed.
        public string Run()
        {
            var log = Path.Combine(Dir, $"run{++runs}.log");
            using var launcher = Start("./Launcher", Launcher(""), log);
            Assert.True(launcher.WaitForExit(60000));
            return File.ReadAllText(log);
        }

        public Process[] Games() => Process.GetProcessesByName("TDGame").Where(game => IsGameUnder(game, Dir)).ToArray();

        public Process WaitForGame()
        {
            Process[] games = [];
            WaitUntil(() => (games = Games()).Length == 1);
            return games[0];
        }

        public void Dispose()
        {
            StopServer();
            foreach (var game in Games())
            {
                game.Kill();
                game.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }

        static bool IsGameUnder(Process game, string dir)
        {
            // MainModule throws for processes that are gone or cannot be read, and such processes
            // then don't count.
            try { return game.MainModule?.FileName.StartsWith(dir) == true; }
            catch (SystemException) { return false; }
        }

        /// <summary>
        /// Maps the same bin subpath onto another project; for example, Output("src") gives
        /// Root/src/bin/Debug/&lt;target&gt;.
        /// </summary>
        static string Output(string project) =>
            Path.Combine(Root, project, Path.GetRelativePath(TestProject, AppContext.BaseDirectory));

        static void CopyFiles(string from, string to, params string[] except)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from).Where(file => !except.Contains(Path.GetFileName(file))))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        void PointAtServer(string from, string to) =>
            File.WriteAllText(to, File.ReadAllText(from).Replace(":8000/", $":{port}/"));

        static Process Start(string command, string dir, string log) =>
            Process.Start(new ProcessStartInfo("/bin/sh", ["-c", $"exec {command} > '{log}' 2>&1"]) { WorkingDirectory = dir })!;

        static void WaitUntil(Func<bool> condition, Func<string>? what = null)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                {
                    Assert.Fail("timed out " + what?.Invoke());
                }
                Thread.Sleep(100);
            }
        }
    }
}
