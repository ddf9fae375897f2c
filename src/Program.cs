/*
 * Runs a self-updating launcher that patches its own directory from a remote manifest, then
 * closes, patches and starts a game. UpdateWithManifest downloads manifest.xml, diffs it against
 * the local copy with DiffManifest, downloads added and changed files into a temp_patch folder,
 * copies that folder over the target directory and deletes removed files. Main closes the game
 * before patching it because its files may be in use. The launcher is updated first because
 * replacing its own running files forces a restart that ends this process. base.yaml and
 * Settings.yaml are read from the current working directory, not the launcher's own directory.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using Launcher.Util;
using Launcher.Model;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Diagnostics;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            //load launcher settings
            var baseConfiguration = LoadBaseConfiguration();
            // The launcher patches the folder holding its own binaries, which may differ from the
            // working directory.
            var launcherLocalPath = AppContext.BaseDirectory;
            var launcherManifestWebBaseUrl = baseConfiguration.Launcher.ManifestBaseUrl;
            var tdGameManifestWebBaseUrl = baseConfiguration.TDGame.ManifestBaseUrl;
            //start update
            Console.WriteLine($"Launcher Version: {baseConfiguration.Version}");
            if (baseConfiguration.CheckAndDownloadPatch)
            {
                UpdateWithManifest(launcherLocalPath, launcherManifestWebBaseUrl);
            }
            //load tdgame settings
            var settingsConfiguration = GetOrCreateSettingsConfiguration();
            if (string.IsNullOrEmpty(settingsConfiguration.TDGamePath))
            {
                // A missing or empty game path defaults to apps/tdgame relative to the working
                // directory and is saved so later runs reuse it.
                settingsConfiguration.TDGamePath = Path.Combine("apps", "tdgame");
                SaveSettingsConfiguration(settingsConfiguration);
            }
            var tdGameLocalPath = settingsConfiguration.TDGamePath;
            //close game if running
            CloseGameIfRunning(baseConfiguration.TDGame.ExecutableName, tdGameLocalPath);
            //start update
            if (baseConfiguration.CheckAndDownloadPatch)
            {
                UpdateWithManifest(tdGameLocalPath, tdGameManifestWebBaseUrl);
            }
            //reload configuration
            baseConfiguration = LoadBaseConfiguration();
            //start game
            StartGame(baseConfiguration.TDGame.ExecutableName, tdGameLocalPath);
            Console.ReadKey();
        }

        /// <summary>
        /// Recursively copies every file of sourceDirName into destinationDirName, overwriting
        /// existing files and creating folders as needed; launcherNeedsRestart is only ever set,
        /// never cleared, and becomes true when any target file was in use.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destinationDirName, ref bool launcherNeedsRestart)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();
            Directory.CreateDirectory(destinationDirName);
            foreach (FileInfo file in dir.GetFiles())
            {
                string tempPath = Path.Combine(destinationDirName, file.Name);
                try
                {
                    file.CopyTo(tempPath, true);
                }
                catch(IOException exception)
                {
                    //26 is ETXTBSY: the running executable on Linux
                    if(exception.Message.Contains("because it is being used by another process") || exception.HResult == 26)
                    {
                        // Overwriting failed because the target is in use, so it is moved aside to
                        // a .old name beside the source file inside the temp folder, and the new
                        // copy then takes its place; the moved file stays in the temp folder,
                        // which UpdateWithManifest keeps until the next run's cleanup.
                        File.Move(tempPath, file.FullName + ".old", true);
                        file.CopyTo(tempPath, true);
                        launcherNeedsRestart = true;
                    }
                    else
                    {
                        // Any other IO error aborts the rest of the copy and the whole update.
                        throw;
                    }
                }
            }
            foreach (DirectoryInfo subdir in dirs)
            {
                string tempPath = Path.Combine(destinationDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, tempPath, ref launcherNeedsRestart);
            }
        }

        /// <summary>
        /// Deserializes base.yaml from the working directory, mapping PascalCase keys onto the
        /// property names.
        /// </summary>
        static BaseConfiguration LoadBaseConfiguration()
        {
            var yaml = File.ReadAllText($"base.yaml");
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(PascalCaseNamingConvention.Instance)
                .Build();
            return deserializer.Deserialize<BaseConfiguration>(yaml);
        }

        /// <summary>
        /// Brings localManifestBaseDir in line with the manifest at webManifestBaseUrl; both get a
        /// trailing separator first so plain string concatenation builds child paths and URLs.
        /// </summary>
        static void UpdateWithManifest(string localManifestBaseDir, string webManifestBaseUrl)
        {
            if (!localManifestBaseDir.EndsWith(Path.DirectorySeparatorChar))
            {
                localManifestBaseDir += Path.DirectorySeparatorChar;
            }
            if (!webManifestBaseUrl.EndsWith("/"))
            {
                webManifestBaseUrl += "/";
            }
            var launcherNeedsRestart = false;
            var localTempPatchDir = localManifestBaseDir + "temp_patch";
            Directory.CreateDirectory(localManifestBaseDir);
            XmlSerializer xs = new(typeof(Manifest));
            Console.WriteLine("downloading manifest...");
            // The local manifest stays open through the whole update so it can be rewritten in
            // place once the new files are applied.
            using (Stream localStream = new FileStream(localManifestBaseDir + $"//manifest.xml", FileMode.OpenOrCreate))
            using (Stream remoteStream = new MemoryStream(new WebClient().DownloadData(webManifestBaseUrl + "manifest.xml")))
            {
                Console.WriteLine("deserializing manifest...");
                Manifest currentManifest = new Manifest();
                // On a first run OpenOrCreate yields an empty file, leaving currentManifest with
                // no files, so every remote entry counts as added.
                if (localStream.Length > 0)
                {
                    currentManifest = (Manifest)xs.Deserialize(localStream);
                }
                Manifest patchedManifest = (Manifest)xs.Deserialize(remoteStream);
                Console.WriteLine("comparing manifest...");
                var diff = DiffManifest.CalculateDiff(currentManifest, patchedManifest);
                // Leftovers from an earlier run, including .old files kept for a restart, are
                // removed before anything is downloaded.
                if (Directory.Exists(localTempPatchDir))
                {
                    Console.WriteLine("cleaning up...");
                    Directory.Delete(localTempPatchDir, true);
                }
                // When nothing changed, no temp folder is created and the local manifest is left
                // untouched.
                if (diff.Added.Count > 0 || diff.Updated.Count > 0 || diff.Deleted.Count > 0)
                {
                    Console.WriteLine("create temp folder...");
                    Directory.CreateDirectory(localTempPatchDir);
                    Console.WriteLine("downloading files...");
                    var fileCount = diff.Added.Count + diff.Updated.Count;
                    Console.WriteLine($"number of files: {fileCount}");
                    long downloadedBytes = 0;
                    int downloadedFiles = 0;
                    // Percent is downloaded bytes over the total size of added and updated files,
                    // with Math.Max keeping a zero total from dividing by zero; e.g. 512 of 2048
                    // bytes prints 25.00% and [0 / 2KiB].
                    Console.WriteLine($"{Math.Round((decimal)downloadedBytes / Math.Max(diff.AddedSize + diff.UpdatedSize, 1) * 100, 2)}% ({downloadedFiles}/{fileCount}) [{downloadedBytes / 1024} / {(diff.AddedSize + diff.UpdatedSize) / 1024}KiB]");

                    var downloader = new WebClient();
                    foreach (var file in diff.Added)
                    {
                        var fileFullPath = localTempPatchDir + Path.DirectorySeparatorChar + file.RelativePath;
                        // Rejects any entry whose relative path resolves outside temp_patch, such
                        // as one climbing out with .., before anything is written.
                        if (!IsInsideDirectory(localTempPatchDir, fileFullPath))
                        {
                            throw new InvalidDataException($"manifest entry outside of target folder: {file.RelativePath}");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(fileFullPath)!);
                        // Each file is fetched from the base URL plus the same relative path it is
                        // stored under.
                        downloader.DownloadFile(webManifestBaseUrl + file.RelativePath, fileFullPath);
                        downloadedBytes += file.Size;
                        downloadedFiles++;
                        Console.WriteLine($"{Math.Round((decimal)downloadedBytes / Math.Max(diff.AddedSize + diff.UpdatedSize, 1) * 100, 2)}% ({downloadedFiles}/{fileCount}) [{downloadedBytes / 1024} / {(diff.AddedSize + diff.UpdatedSize) / 1024}KiB] Name: {file.RelativePath}");
                    }
                    // Changed files take the same steps as new ones, and the progress counters
                    // continue from the added files.
                    foreach (var file in diff.Updated)
                    {
                        var fileFullPath = localTempPatchDir + Path.DirectorySeparatorChar + file.RelativePath;
                        if (!IsInsideDirectory(localTempPatchDir, fileFullPath))
                        {
                            throw new InvalidDataException($"manifest entry outside of target folder: {file.RelativePath}");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(fileFullPath)!);
                        downloader.DownloadFile(webManifestBaseUrl + file.RelativePath, fileFullPath);
                        downloadedBytes += file.Size;
                        downloadedFiles++;
                        Console.WriteLine($"{Math.Round((decimal)downloadedBytes / Math.Max(diff.AddedSize + diff.UpdatedSize, 1) * 100, 2)}% ({downloadedFiles}/{fileCount}) [{downloadedBytes / 1024} / {(diff.AddedSize + diff.UpdatedSize) / 1024}KiB] Name: {file.RelativePath}");
                    }
                    Console.WriteLine("copying files...");
                    // The target directory is touched only after every download has succeeded, so
                    // a failed download leaves the installed files as they were.
                    DirectoryCopy(localTempPatchDir, localManifestBaseDir, ref launcherNeedsRestart);
                    Console.WriteLine("deleting files...");
                    foreach (var file in diff.Deleted)
                    {
                        // Entries that resolve outside the base directory are skipped without
                        // stopping the update.
                        var deletePath = localManifestBaseDir + "//" + file.RelativePath;
                        if (IsInsideDirectory(localManifestBaseDir, deletePath))
                        {
                            File.Delete(deletePath);
                        }
                    }
                    // The old manifest is truncated and replaced with the new one in UTF-16, so
                    // the next run diffs against what was just installed.
                    localStream.SetLength(0);
                    var writer = new XmlTextWriter(localStream, System.Text.Encoding.Unicode);
                    xs.Serialize(writer, patchedManifest);
                    // While a restart is pending, the temp folder holding the moved .old files is
                    // kept and is then removed at the start of the next run.
                    if (!launcherNeedsRestart && Directory.Exists(localTempPatchDir))
                    {
                        Console.WriteLine("cleaning up...");
                        Directory.Delete(localTempPatchDir, true);
                    }
                    Console.WriteLine("updated");
                }
            }
            // The new launcher executable named in base.yaml is made executable and started, and
            // this process exits so it no longer holds the old files.
            if (launcherNeedsRestart)
            {
                var baseConfiguration = LoadBaseConfiguration();
                Console.WriteLine("restarting...");
                var executablePath = localManifestBaseDir + $"//{baseConfiguration.Launcher.ExecutableName}";
                MakeExecutable(executablePath);
                Process.Start(executablePath);
                Environment.Exit(0);
                Console.ReadKey();
            }
        }

        /// <summary>
        /// On non-Windows systems adds the owner execute bit while keeping the existing mode bits,
        /// so downloaded binaries can be started.
        /// </summary>
        private static void MakeExecutable(string executablePath)
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(executablePath, File.GetUnixFileMode(executablePath) | UnixFileMode.UserExecute);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form, collapsing .. segments, and checks that the path
        /// starts with the base plus a separator, ignoring case; e.g. base /app/temp_patch with
        /// /app/temp_patch/../x resolves to /app/x and returns false, and the trailing separator
        /// keeps /app/temp_patch2 from matching.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            var fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Settings.yaml from the working directory if it exists; otherwise returns an empty
        /// settings object whose null TDGamePath Main fills in.
        /// </summary>
        static SettingsConfiguration GetOrCreateSettingsConfiguration()
        {
            SettingsConfiguration? result;
            if (File.Exists("Settings.yaml"))
            {
                var yaml = File.ReadAllText($"Settings.yaml");
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(PascalCaseNamingConvention.Instance)
                    .Build();
                result = deserializer.Deserialize<SettingsConfiguration>(yaml);
            }
            else
            {
                result = new SettingsConfiguration();
            }
            return result;
        }

        /// <summary>
        /// Writes the settings as PascalCase YAML, replacing the whole file.
        /// </summary>
        static void SaveSettingsConfiguration(SettingsConfiguration settingsConfiguration)
        {

            var serializer = new SerializerBuilder()
               .WithNamingConvention(PascalCaseNamingConvention.Instance)
               .Build();
            var yaml = serializer.Serialize(settingsConfiguration);
            File.WriteAllText($"Settings.yaml", yaml);
        }

        /// <summary>
        /// GetProcessesByName expects names without an extension, so .exe is stripped; only
        /// processes whose main module path contains gamePath are killed, together with their child
        /// processes, so same-named programs elsewhere keep running.
        /// </summary>
        static void CloseGameIfRunning(string executableName, string gamePath)
        {
            if (executableName.EndsWith(".exe"))
            {
                executableName = executableName.Replace(".exe", "");
            }
            var processes = Process.GetProcessesByName(executableName);
            foreach (var process in processes)
            {
                if (process.MainModule?.FileName.Contains(gamePath) == true)
                {
                    process.Kill(true);
                }
            }
        }

        /// <summary>
        /// Starts the game with its own folder as the working directory and ends the launcher at
        /// once, without waiting for the game.
        /// </summary>
        static void StartGame(string executableName, string gamePath)
        {
            Process process = new();
            var executablePath = Path.Combine(gamePath, executableName);
            MakeExecutable(executablePath);
            process.StartInfo = new ProcessStartInfo(executablePath);
            process.StartInfo.WorkingDirectory = gamePath;
            process.Start();
            Environment.Exit(0);
        }
    }
}
