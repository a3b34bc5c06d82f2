// Stand-in for the ZipForge component (not served here): only the members the page calls, written on System.IO.Compression.ZipArchive.
// Nothing is encrypted: the page sets an algorithm but no password.
using System.IO;
using System.IO.Compression;

namespace ComponentAce.Compression.Archiver
{
    public enum EncryptionAlgorithm { Aes128 }
}

namespace ComponentAce.Compression.ZipForge
{
    public class ZipOptions
    {
        public bool Recurse { get; set; }
    }

    public class ZipForge
    {
        private ZipArchive archive;

        public string FileName { get; set; }
        public string BaseDir { get; set; }
        public Archiver.EncryptionAlgorithm EncryptionAlgorithm { get; set; }
        public ZipOptions Options { get; } = new ZipOptions();

        public void OpenArchive(FileMode mode)
        {
            archive = new ZipArchive(new FileStream(FileName, mode), ZipArchiveMode.Create);
        }

        // Adds every file under the folder, subfolders included, named by its path relative to BaseDir.
        public void AddFiles(string path)
        {
            string root = Path.GetFullPath(BaseDir.Replace('\\', '/'));
            foreach (string file in Directory.GetFiles(path.Replace('\\', '/'), "*", SearchOption.AllDirectories))
            {
                string name = Path.GetFullPath(file).Substring(root.Length).Replace('\\', '/').TrimStart('/');
                using (Stream entry = archive.CreateEntry(name).Open())
                using (FileStream source = File.OpenRead(file))
                {
                    source.CopyTo(entry);
                }
            }
        }

        public void CloseArchive()
        {
            if (archive != null) { archive.Dispose(); }
        }
    }
}
