/*
 * Holds the result of comparing two manifests as three lists of entries, stored exactly as passed
 * to the constructor.
 */
namespace Launcher.Model
{
    public class ManifestDiff
    {
        public List<FileEntry> Added { get; }

        /// <summary>
        /// Recomputed on every read by summing the listed entry sizes; UpdateWithManifest uses it
        /// for download progress.
        /// </summary>
        public long AddedSize
        {
            get
            {
                return Added.Sum(x => x.Size);
            }
        }

        public List<FileEntry> Updated { get; }
        
        public long UpdatedSize
        {
            get
            {
                return Updated.Sum(x => x.Size);
            }
        }

        public List<FileEntry> Deleted { get; }

        public ManifestDiff(
            List<FileEntry> added,
            List<FileEntry> updated,
            List<FileEntry> deleted)
        {
            Added = added;
            Updated = updated;
            Deleted = deleted;
        }
    }
}
