using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Launcher.Tests
{
    // The built launcher, run from a copy of its folder against the stand-in patch server and game.
    public class LauncherTests
    {
        [Fact]
        public void UpdatesItsOwnFolderAndTheGameFolder()
        {
            using var sandbox = new LauncherSandbox();
            File.WriteAllText(sandbox.Patch("tdgame/data/level2.txt"), "level 2");
            // A file whose name is also part of its folder's name.
            Directory.CreateDirectory(sandbox.Patch("tdgame/tools"));
            File.WriteAllText(sandbox.Patch("tdgame/tools/tool"), "tool 1");
            sandbox.StartServer();

            var first = sandbox.Run();

            // The first run prints the version from the base.yaml it started with; the base.yaml
            // from the patch replaces it during that run.
            Assert.Contains("Launcher Version: 1.0.0", first);
            Assert.StartsWith("Version: 1.0.1", File.ReadAllText(sandbox.Launcher("base.yaml")));
            Assert.True(File.Exists(sandbox.Launcher("manifest.xml")));
            // Settings.yaml was not copied into the sandbox, so this default path comes from the
            // launcher itself.
            Assert.Equal("TDGamePath: apps/tdgame", File.ReadAllText(sandbox.Launcher("Settings.yaml")).Trim());
            Assert.Equal(File.ReadAllBytes(sandbox.Patch("tdgame/TDGame.dll")), File.ReadAllBytes(sandbox.Launcher("apps/tdgame/TDGame.dll")));
            Assert.Equal("level 2", File.ReadAllText(sandbox.Launcher("apps/tdgame/data/level2.txt")));
            Assert.Equal("tool 1", File.ReadAllText(sandbox.Launcher("apps/tdgame/tools/tool")));
            Assert.True(File.Exists(sandbox.Launcher("apps/tdgame/manifest.xml")));

            // Restarting the server rewrites the manifests from the changed patch files.
            sandbox.StopServer();
            File.WriteAllText(sandbox.Patch("tdgame/data/level1.txt"), "level 1, rebalanced");
            File.WriteAllText(sandbox.Patch("tdgame/tools/tool"), "tool 2");
            sandbox.StartServer();
            var second = sandbox.Run();

            Assert.Contains("Launcher Version: 1.0.1", second);
            Assert.Equal("level 1, rebalanced", File.ReadAllText(sandbox.Launcher("apps/tdgame/data/level1.txt")));
            Assert.Equal("tool 2", File.ReadAllText(sandbox.Launcher("apps/tdgame/tools/tool")));

            // A patch that only deletes a file.
            sandbox.StopServer();
            File.Delete(sandbox.Patch("tdgame/data/level2.txt"));
            sandbox.StartServer();
            sandbox.Run();

            Assert.False(File.Exists(sandbox.Launcher("apps/tdgame/data/level2.txt")));

            // Nothing has changed since the last run, so both the launcher folder and the game
            // folder report no update.
            Assert.Equal(2, Regex.Count(sandbox.Run(), "no update found"));
        }

        [Fact]
        public void MovesAFileInUseAsideAndRestarts()
        {
            using var sandbox = new LauncherSandbox();
            File.WriteAllText(sandbox.Patch("launcher/notes.txt"), "new notes");
            File.WriteAllText(sandbox.Launcher("notes.txt"), "old notes");
            // A new build of the running launcher's own executable.
            File.WriteAllBytes(sandbox.Patch("launcher/Launcher"), [.. File.ReadAllBytes(sandbox.Launcher("Launcher")), 0]);
            sandbox.StartServer();

            string output;
            // notes.txt is held open with FileShare.None for the whole run, so the launcher finds
            // it in use.
            using (new FileStream(sandbox.Launcher("notes.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                output = sandbox.Run();
            }

            Assert.Contains("restarting...", output);
            Assert.Equal("new notes", File.ReadAllText(sandbox.Launcher("notes.txt")));
            Assert.Equal(File.ReadAllBytes(sandbox.Patch("launcher/Launcher")), File.ReadAllBytes(sandbox.Launcher("Launcher")));
            // After the restart the launcher goes on to start the game, and by then its temp_patch
            // folder is gone.
            sandbox.WaitForGame();
            Assert.False(Directory.Exists(sandbox.Launcher("temp_patch")));
        }

        [Fact]
        public void StopsAtAManifestEntryOutsideTheFolder()
        {
            using var sandbox = new LauncherSandbox();
            File.WriteAllText(sandbox.Patch("outside.txt"), "served beside the launcher's folder");
            sandbox.StartServer();
            var manifest = File.ReadAllText(sandbox.Patch("launcher/manifest.xml"));
            // The manifest is edited after the server wrote it. The server reads files on each
            // request, so the launcher receives the altered entry.
            File.WriteAllText(sandbox.Patch("launcher/manifest.xml"), manifest.Replace(">base.yaml<", ">../outside.txt<"));

            var output = sandbox.Run();

            Assert.Contains("manifest entry outside of target folder: ../outside.txt", output);
            // Searches the whole launcher folder, so a copy written anywhere in it would fail the
            // test.
            Assert.Empty(Directory.GetFiles(sandbox.Launcher(""), "outside.txt", SearchOption.AllDirectories));
        }

        [Fact]
        public void SkipsBothUpdatesWhenCheckAndDownloadPatchIsFalse()
        {
            using var sandbox = new LauncherSandbox();
            var baseYaml = sandbox.Launcher("base.yaml");
            File.WriteAllText(baseYaml, File.ReadAllText(baseYaml).Replace("CheckAndDownloadPatch: true", "CheckAndDownloadPatch: false"));
            sandbox.StartServer();

            var output = sandbox.Run();

            Assert.Contains("Launcher Version: 1.0.0", output);
            Assert.DoesNotContain("downloading manifest", output);
            // Neither folder was patched, so no manifest was stored and the game folder was never
            // created.
            Assert.False(File.Exists(sandbox.Launcher("manifest.xml")));
            Assert.False(Directory.Exists(sandbox.Launcher("apps/tdgame")));
        }

        [Fact]
        public void StartsTheGameFromTheSetFolderAndClosesTheRunningOne()
        {
            using var sandbox = new LauncherSandbox();
            File.WriteAllText(sandbox.Launcher("Settings.yaml"), "TDGamePath: games/td\n");
            sandbox.StartServer();
            // A closed game that its parent has not reaped yet.
            using var parent = Process.Start("/bin/sh", ["-c", $"'{sandbox.Patch("tdgame/TDGame")}' & exec sleep 60"]);
            // Killing the child leaves it unreaped, because exec sleep replaced the shell that
            // started it. The later WaitForGame calls expect exactly one game, so this one must
            // not count.
            sandbox.WaitForGame().Kill();

            sandbox.Run();
            var first = sandbox.WaitForGame();
            // The game is installed and run under the folder set in Settings.yaml.
            Assert.Equal(sandbox.Launcher("games/td/TDGame"), first.MainModule!.FileName);

            sandbox.Run();
            var second = sandbox.WaitForGame();
            // The second run closes the first game, so exactly one game remains, with a new
            // process id.
            Assert.NotEqual(first.Id, second.Id);
            parent.Kill();
        }
    }
}
