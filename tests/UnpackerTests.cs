/*
 * Runs Unpacker end to end in a fresh temporary folder: the embedded archive is written,
 * extracted, then deleted on dispose, and the folder must end up holding exactly the game
 * executable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace NotRokatuschLoader.Tests
{
    public class UnpackerTests
    {
        [Fact]
        public async Task InstallLeavesTheGameExecutableAndNoArchive()
        {
            string targetPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(targetPath);
            try
            {
                // Leaving the using block deletes the archive copy before the assertion runs.
                using (Unpacker unpacker = new Unpacker(targetPath))
                {
                    await unpacker.CopyFilesAsync();
                    await unpacker.UnpackFilesAsync();
                }

                // GetFiles lists only top-level files, so a leftover archive or any extra file
                // fails the check.
                Assert.Equal(new[] { Path.Combine(targetPath, "NotRokatusch.exe") }, Directory.GetFiles(targetPath));
            }
            finally
            {
                Directory.Delete(targetPath, true);
            }
        }
    }
}
