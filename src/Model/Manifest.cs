/*
 * XML manifest: file entries plus MD5 and size totals for the whole set.
 */
namespace Launcher.Model
{
    public class Manifest
    {
        public List<FileEntry> Files { get; set; } = new List<FileEntry>();
        
        public string TotalHashMD5 { get; set; }
        
        public long TotalSize { get; set; }
    }
}
