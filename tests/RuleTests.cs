/*
 * Tests Program.GetVer and Program.CopyFolder directly, each on fresh temporary folders. They pin
 * down how a version is parsed and when a folder copy reports success or failure.
 */
using System;
using System.IO;
using Xunit;

namespace BoxClientInitService.Tests
{
    public class RuleTests
    {
        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void GetVerReadsAWholeNumberAndElseZero()
        {
            string folder = NewFolder();
            // With no version.txt the result is 0.
            Assert.Equal(0, Program.GetVer(folder));
            File.WriteAllText(Path.Combine(folder, "version.txt"), "1.2");
            // "1.2" is not a whole number, so the result is 0.
            Assert.Equal(0, Program.GetVer(folder));
            File.WriteAllText(Path.Combine(folder, "version.txt"), "12\r\n");
            // The trailing "\r\n" is tolerated, and 12 is returned.
            Assert.Equal(12, Program.GetVer(folder));
        }

        [Fact]
        public void CopyFolderCopiesNestedFoldersOverwritesAndKeepsOtherFiles()
        {
            string source = NewFolder(), dest = NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "nested");
            File.WriteAllText(Path.Combine(dest, "a.txt"), "old");
            File.WriteAllText(Path.Combine(dest, "other.txt"), "kept");

            // a.txt is overwritten, sub is created and b.txt copied into it, and other.txt is left
            // alone.
            Assert.True(Program.CopyFolder(source, dest));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dest, "other.txt")));

            // A locked file in a subfolder fails the whole copy, so the caller keeps the setup folder.
            using (new FileStream(Path.Combine(dest, "sub", "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(Program.CopyFolder(source, dest));
            // A missing source folder also gives false.
            Assert.False(Program.CopyFolder(Path.Combine(source, "missing"), dest));
        }
    }
}
