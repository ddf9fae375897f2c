/*
 * Checks DiffManifest.CalculateDiff on manifests built in memory, with no files or server. One
 * case sorts entries by path into Added, Updated and Deleted and checks the size of the updates.
 * The other passes two manifests with equal totals and one identical file, and expects an empty
 * diff and a console message.
 */
using Launcher.Model;
using Launcher.Util;
using Xunit;

namespace Launcher.Tests
{
    public class DiffManifestTests
    {
        static FileEntry Entry(string path, long size, string hash) =>
            new FileEntry { RelativePath = path, Size = size, HashMD5 = hash };

        [Fact]
        public void ReportsAddedUpdatedAndDeletedFiles()
        {
            var current = new Manifest { TotalHashMD5 = "old", TotalSize = 30 };
            current.Files.Add(Entry("same.txt", 10, "a"));
            current.Files.Add(Entry("data/changed.txt", 10, "b"));
            current.Files.Add(Entry("gone.txt", 10, "c"));
            var updated = new Manifest { TotalHashMD5 = "new", TotalSize = 45 };
            updated.Files.Add(Entry("same.txt", 10, "a"));
            // Same path with a new size and hash, so it counts as updated. The expected
            // UpdatedSize of 25 is this file's new size alone, without the 10 bytes of new.txt.
            updated.Files.Add(Entry("data/changed.txt", 25, "b2"));
            updated.Files.Add(Entry("new.txt", 10, "d"));

            var diff = DiffManifest.CalculateDiff(current, updated);

            Assert.Equal("new.txt", Assert.Single(diff.Added).RelativePath);
            var changed = Assert.Single(diff.Updated);
            Assert.Equal("data/changed.txt", changed.RelativePath);
            Assert.Equal(25, diff.UpdatedSize);
            Assert.Equal("gone.txt", Assert.Single(diff.Deleted).RelativePath);
        }

        [Fact]
        public void ReportsNothingWhenTotalsAndCountAgree()
        {
            var current = new Manifest { TotalHashMD5 = "same", TotalSize = 10 };
            current.Files.Add(Entry("a.txt", 10, "a"));
            var updated = new Manifest { TotalHashMD5 = "same", TotalSize = 10 };
            updated.Files.Add(Entry("a.txt", 10, "a"));

            var output = new StringWriter();
            // Console output goes to this writer for the rest of the process. Test parallelization
            // is off for this assembly, so no other test writes to it meanwhile.
            Console.SetOut(output);

            var diff = DiffManifest.CalculateDiff(current, updated);

            Assert.Contains("no update found", output.ToString());
            Assert.Empty(diff.Added);
            Assert.Empty(diff.Updated);
            Assert.Empty(diff.Deleted);
        }
    }
}
