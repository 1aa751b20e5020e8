// Stand-in for VaM's MVR.FileManagement file and directory entries (FileEntry, SystemFileEntry,
// DirectoryEntry, VarFileEntry, VarDirectoryEntry): a loose file under the VaM folder, or a file
// inside a .var package ("Creator.Package.Version:/internal/path").
using System;
using System.Collections.Generic;
using System.IO;

namespace MVR.FileManagement
{
    public abstract class FileEntry
    {
        public string Path { get; protected set; }
        public string SlashPath { get; protected set; }
        public string Uid { get; protected set; }
        public string UidLowerInvariant { get; protected set; }
        public string Name { get; protected set; }
        public DateTime LastWriteTime { get; protected set; }
        public long Size { get; protected set; }

        // A file is hidden in VaM's browser by a "<file>.hide" flag beside it (package files: under AddonPackagesFilePrefs).
        public abstract bool IsHidden();

        protected void SetPaths(string path, string uid)
        {
            Path = path;
            SlashPath = path.Replace('\\', '/');
            Uid = uid;
            UidLowerInvariant = uid.ToLowerInvariant();
            Name = System.IO.Path.GetFileName(SlashPath);
        }
    }

    public class SystemFileEntry : FileEntry
    {
        public SystemFileEntry(string path)
        {
            SetPaths(path, path.Replace('\\', '/'));
            var fi = new FileInfo(FileManager.FullPath(path));
            LastWriteTime = fi.LastWriteTime;
            Size = fi.Length;
        }

        public override bool IsHidden() { return File.Exists(FileManager.FullPath(Path) + ".hide"); }
    }

    public class VarFileEntry : FileEntry
    {
        public VarPackage Package { get; private set; }
        public string InternalSlashPath { get; private set; }
        public bool Simulated { get; private set; }

        public VarFileEntry(VarPackage vp, string entryName, DateTime lastWriteTime, long size, bool simulated)
        {
            Package = vp;
            InternalSlashPath = entryName.Replace('\\', '/');
            SetPaths(vp.Path + ":/" + InternalSlashPath, vp.Uid + ":/" + InternalSlashPath);
            LastWriteTime = lastWriteTime;
            Size = size;
            Simulated = simulated;
        }

        public override bool IsHidden()
        {
            return File.Exists(FileManager.FullPath("AddonPackagesFilePrefs/" + Package.Uid + "/" + InternalSlashPath + ".hide"));
        }
    }

    public abstract class DirectoryEntry
    {
        public string Path { get; protected set; }
        public string Uid { get; protected set; }
        public string UidLowerInvariant { get; protected set; }

        public abstract bool IsHidden();
    }

    public class VarDirectoryEntry : DirectoryEntry
    {
        public VarPackage Package { get; private set; }
        public string InternalSlashPath { get; private set; }
        public VarDirectoryEntry Parent { get; private set; }
        public List<VarDirectoryEntry> VarSubDirectories = new List<VarDirectoryEntry>();
        public List<VarFileEntry> VarFileEntries = new List<VarFileEntry>();

        public VarDirectoryEntry(VarPackage vp, string entryName, VarDirectoryEntry parent)
        {
            Package = vp;
            Parent = parent;
            InternalSlashPath = entryName.Replace('\\', '/');
            Path = vp.Path + ":/" + InternalSlashPath;
            Uid = vp.Uid + ":/" + InternalSlashPath;
            UidLowerInvariant = Uid.ToLowerInvariant();
        }

        public void AddSubDirectory(VarDirectoryEntry subDir) { VarSubDirectories.Add(subDir); }
        public void AddFileEntry(VarFileEntry fileEntry) { VarFileEntries.Add(fileEntry); }

        public override bool IsHidden()
        {
            return File.Exists(FileManager.FullPath("AddonPackagesFilePrefs/" + Package.Uid + "/" + InternalSlashPath + ".hide"));
        }
    }
}
