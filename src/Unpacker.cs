using NotRokatuschLoader.Properties;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace NotRokatuschLoader
{
    /// <summary>
    /// Installs the game's files, embedded as one zip archive in Resources.data, into the target
    /// folder.
    /// </summary>
    public class Unpacker : IDisposable
    {
        private const string archiveFilename = "data.zip.temp";

        private readonly string targetPath;
        private readonly string archiveFilePath;

        public Unpacker(string targetPath)
        {
            this.targetPath = targetPath;
            this.archiveFilePath = Path.Combine(targetPath, archiveFilename);
        }

        public Task CopyFilesAsync()
        {
            return Task.Run(() =>
            {
                File.WriteAllBytes(this.archiveFilePath, Resources.data);
            });
        }

        public Task UnpackFilesAsync()
        {
            return Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(this.archiveFilePath, this.targetPath);
            });
        }

        public void Dispose()
        {
            // Deleting the archive copy leaves just the game's files in the target folder.
            File.Delete(this.archiveFilePath);
        }
    }
}
