/*
 * Compares an installed manifest with a newer one and sorts the entries into added, updated and
 * deleted, matching files by exact, case-sensitive relative path. If both totals and the file
 * counts agree, it returns empty lists without checking individual files. Updated holds the newer
 * entries whose hash or size changed, and deleted holds old entries absent from the newer
 * manifest. For example, current {a, b} against updated {a with a new hash, c} gives added [c],
 * updated [a], deleted [b].
 */
using Launcher.Model;

namespace Launcher.Util
{
    public static class DiffManifest
    {
        public static ManifestDiff CalculateDiff(Manifest currentManifest, Manifest updatedManifest)
        {
            List<FileEntry> TempFileAdded = new List<FileEntry>();
            List<FileEntry> TempFileUpdated = new List<FileEntry>();
            List<FileEntry> TempFileDeleted = new List<FileEntry>();
            if (currentManifest.TotalHashMD5 == updatedManifest.TotalHashMD5
                 && currentManifest.TotalSize == updatedManifest.TotalSize
                 && updatedManifest.Files.Count == currentManifest.Files.Count)
            {
                Console.WriteLine($"no update found");
                return new ManifestDiff(TempFileAdded, TempFileUpdated, TempFileDeleted);
            }
            foreach (var file in updatedManifest.Files)
            {
                var found = currentManifest.Files.Find(x => x.RelativePath == file.RelativePath);
                if (found != null)
                {
                    if (found.HashMD5 != file.HashMD5 || found.Size != file.Size)
                    {
                        TempFileUpdated.Add(file);
                    }
                }
                else
                {
                    TempFileAdded.Add(file);
                }
            }
            foreach (var file in currentManifest.Files)
            {
                var found = updatedManifest.Files.Find(x => x.RelativePath == file.RelativePath);
                if (found == null)
                {
                    TempFileDeleted.Add(file);
                }
            }
            return new ManifestDiff(TempFileAdded, TempFileUpdated, TempFileDeleted);
        }
    }

}
