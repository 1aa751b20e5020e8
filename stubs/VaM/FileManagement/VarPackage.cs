// Stand-in for VaM's MVR.FileManagement.VarPackage: one AddonPackages/Creator.Package.Version.var zip,
// scanned with SharpZipLib into its file and directory entries.
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SimpleJSON;

namespace MVR.FileManagement
{
    public class VarPackage
    {
        protected Dictionary<string, VarDirectoryEntry> _DirectoryEntryLookup;
        protected VarFileEntry metaEntry;
        protected Dictionary<string, JSONNode> jsonCache;
        private JSONNode _meta;

        public VarPackage(string uid, string path)
        {
            Uid = uid;
            UidLowerInvariant = uid.ToLowerInvariant();
            Path = path;
            string[] parts = uid.Split('.');
            Creator = parts[0];
            Name = parts[1];
            Version = int.Parse(parts[2]);
        }

        public string Uid { get; private set; }
        public string UidLowerInvariant { get; private set; }
        public string Path { get; private set; }
        public string Creator { get; private set; }
        public string Name { get; private set; }
        public int Version { get; private set; }
        internal string GroupUid { get { return Creator + "." + Name; } }
        public bool Enabled { get; private set; }
        public bool isNewestEnabledVersion { get; internal set; }

        public List<VarFileEntry> FileEntries { get; private set; }
        public List<VarDirectoryEntry> DirectoryEntries { get; private set; }
        public VarDirectoryEntry RootDirectory { get; private set; }
        public DateTime LastWriteTime { get; private set; }
        public long Size { get; private set; }
        public bool IsSimulated { get; private set; }
        public bool invalid { get; private set; }
        public ZipFile ZipFile { get; private set; }

        // Read from meta.json on first use, through the package's file stream.
        public string LicenseType
        {
            get
            {
                if (_meta == null && metaEntry != null)
                {
                    try { _meta = JSON.Parse(FileManager.ReadAllText(metaEntry)); }
                    catch (Exception e) { UnityEngine.Debug.LogError("Cannot read meta.json of " + Uid + ": " + e.Message); }
                }
                JSONNode license = _meta != null ? _meta["licenseType"] : null;
                return license != null ? license.Value : null;
            }
        }

        // A package is disabled by a "<package>.var.disabled" flag file beside it.
        protected void SyncEnabled() { Enabled = !File.Exists(Path + ".disabled"); }

        public void Scan()
        {
            var fi = new FileInfo(Path);
            LastWriteTime = fi.LastWriteTime;
            Size = fi.Length;
            IsSimulated = false;
            SyncEnabled();
            FileEntries = new List<VarFileEntry>();
            DirectoryEntries = new List<VarDirectoryEntry>();
            _DirectoryEntryLookup = new Dictionary<string, VarDirectoryEntry>();
            RootDirectory = GetOrAddDirectory(string.Empty);
            try
            {
                var zf = new ZipFile(File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.ReadWrite));
                zf.IsStreamOwner = true;
                ZipFile = zf;
                foreach (ZipEntry ze in zf)
                {
                    if (!ze.IsFile) continue;
                    string name = ze.Name.Replace('\\', '/');
                    int slash = name.LastIndexOf('/');
                    var fe = new VarFileEntry(this, name, ze.DateTime, ze.Size, false);
                    FileEntries.Add(fe);
                    GetOrAddDirectory(slash > 0 ? name.Substring(0, slash) : string.Empty).AddFileEntry(fe);
                    if (name == "meta.json") metaEntry = fe;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Exception during scan of package " + Uid + ": " + e.Message);
                invalid = true;
                return;
            }
            if (metaEntry != null) SyncJSONCache();
            else invalid = true;
        }

        private VarDirectoryEntry GetOrAddDirectory(string path)
        {
            VarDirectoryEntry d;
            if (_DirectoryEntryLookup.TryGetValue(path, out d)) return d;
            int slash = path.LastIndexOf('/');
            VarDirectoryEntry parent = path.Length == 0 ? null : GetOrAddDirectory(slash > 0 ? path.Substring(0, slash) : string.Empty);
            d = new VarDirectoryEntry(this, path, parent);
            if (parent != null) parent.AddSubDirectory(d);
            DirectoryEntries.Add(d);
            _DirectoryEntryLookup[path] = d;
            return d;
        }

        // Parses the package's JSON files (.json, .vmi, .vam) once, so lookups spare a zip read.
        public void SyncJSONCache()
        {
            jsonCache = new Dictionary<string, JSONNode>();
            foreach (VarFileEntry fe in FileEntries)
            {
                string p = fe.InternalSlashPath;
                if (!p.EndsWith(".json") && !p.EndsWith(".vmi") && !p.EndsWith(".vam")) continue;
                try { jsonCache[p] = JSON.Parse(FileManager.ReadAllText(fe)); }
                catch (Exception) { }
            }
        }

        public JSONNode GetJSONCache(string path)
        {
            JSONNode n;
            return jsonCache != null && jsonCache.TryGetValue(path, out n) ? n : null;
        }

        internal void Close()
        {
            if (ZipFile != null) ZipFile.Close();
            ZipFile = null;
        }
    }
}
