/*
 * One manifest entry: path relative to its base, size, MD5 hash.
 */
namespace Launcher.Model
{
    public class FileEntry
    {
        public string RelativePath { get; set; }
        
        public long Size { get; set; }
        
        public string HashMD5 { get; set; }
    }
}
