// Stand-in for VaM's MVR.FileManagement.FileEntryStream: the read stream of a FileEntry, a loose file
// from disk or a package file from its package's open ZipFile.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace MVR.FileManagement
{
    public class FileEntryStream : IDisposable
    {
        public Stream Stream { get; protected set; }

        public FileEntryStream(FileEntry entry)
        {
            var ve = entry as VarFileEntry;
            if (ve != null) TryOpen(ve);
            else Stream = File.Open(FileManager.FullPath(entry.Path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        protected void TryOpen(VarFileEntry entry)
        {
            ZipFile zf = entry.Package.ZipFile;
            if (zf == null) throw new IOException("package " + entry.Package.Uid + " is not open");
            ZipEntry ze = zf.GetEntry(entry.InternalSlashPath);
            if (ze == null) throw new FileNotFoundException("not in package: " + entry.Uid);
            Stream = zf.GetInputStream(ze);
        }

        public void Dispose()
        {
            if (Stream != null) Stream.Dispose();
        }
    }
}
