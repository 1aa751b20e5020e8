// Stand-in for VaM's MVR.FileManagement.FileManager: the package registry (AddonPackages/*.var) with its
// global indexes, and file lookup and reading for package files and loose files under the VaM folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MVR.FileManagement
{
    public partial class FileManager : MonoBehaviour
    {
        public static DateTime lastPackageRefreshTime;

        protected static Dictionary<string, VarPackage> packagesByUid;
        protected static Dictionary<string, VarPackage> packagesByPath;
        protected static HashSet<VarPackage> enabledPackages;
        protected static Dictionary<string, VarFileEntry> uidToVarFileEntry;
        protected static Dictionary<string, VarFileEntry> pathToVarFileEntry;
        protected static Dictionary<string, VarDirectoryEntry> uidToVarDirectoryEntry;
        protected static Dictionary<string, VarDirectoryEntry> pathToVarDirectoryEntry;
        protected static Dictionary<string, VarDirectoryEntry> varPackagePathToRootVarDirectory;
        protected static HashSet<VarFileEntry> allVarFileEntries;
        protected static HashSet<VarDirectoryEntry> allVarDirectoryEntries;

        // The VaM folder is the parent of Application.dataPath (<VaM>/VaM_Data).
        internal static string FullPath(string path)
        {
            return System.IO.Path.IsPathRooted(path) ? path
                : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), path);
        }

        public static void Refresh()
        {
            if (packagesByUid == null) packagesByUid = new Dictionary<string, VarPackage>();
            if (packagesByPath == null) packagesByPath = new Dictionary<string, VarPackage>();
            if (enabledPackages == null) enabledPackages = new HashSet<VarPackage>();
            if (uidToVarFileEntry == null) uidToVarFileEntry = new Dictionary<string, VarFileEntry>();
            if (pathToVarFileEntry == null) pathToVarFileEntry = new Dictionary<string, VarFileEntry>();
            if (uidToVarDirectoryEntry == null) uidToVarDirectoryEntry = new Dictionary<string, VarDirectoryEntry>();
            if (pathToVarDirectoryEntry == null) pathToVarDirectoryEntry = new Dictionary<string, VarDirectoryEntry>();
            if (varPackagePathToRootVarDirectory == null) varPackagePathToRootVarDirectory = new Dictionary<string, VarDirectoryEntry>();
            if (allVarFileEntries == null) allVarFileEntries = new HashSet<VarFileEntry>();
            if (allVarDirectoryEntries == null) allVarDirectoryEntries = new HashSet<VarDirectoryEntry>();

            string dir = FullPath("AddonPackages");
            var found = new HashSet<string>();
            if (Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, "*.var", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string path in files)
                {
                    found.Add(path);
                    string uid = System.IO.Path.GetFileNameWithoutExtension(path);
                    if (packagesByPath.ContainsKey(path) || packagesByUid.ContainsKey(uid)) continue;
                    if (!Regex.IsMatch(uid, @"^[^.]+\.[^.]+\.[0-9]+$"))
                    {
                        Debug.LogError("VAR file " + path + " is not named Creator.Package.Version.var: skipped");
                        continue;
                    }
                    var vp = new VarPackage(uid, path);
                    vp.Scan();
                    Register(vp);
                }
            }
            foreach (VarPackage vp in new List<VarPackage>(packagesByPath.Values))
                if (!found.Contains(vp.Path)) Unregister(vp);

            var newest = new Dictionary<string, VarPackage>();
            foreach (VarPackage vp in packagesByUid.Values)
            {
                VarPackage cur;
                if (vp.Enabled && !vp.invalid && (!newest.TryGetValue(vp.GroupUid, out cur) || cur.Version < vp.Version))
                    newest[vp.GroupUid] = vp;
            }
            foreach (VarPackage vp in packagesByUid.Values)
            {
                VarPackage cur;
                vp.isNewestEnabledVersion = newest.TryGetValue(vp.GroupUid, out cur) && cur == vp;
            }
            lastPackageRefreshTime = DateTime.Now;
        }

        private static void Register(VarPackage vp)
        {
            packagesByUid[vp.Uid] = vp;
            packagesByPath[vp.Path] = vp;
            if (vp.invalid || !vp.Enabled) return;
            enabledPackages.Add(vp);
            varPackagePathToRootVarDirectory[vp.Path] = vp.RootDirectory;
            foreach (VarFileEntry fe in vp.FileEntries)
            {
                uidToVarFileEntry[fe.Uid] = fe;
                pathToVarFileEntry[fe.Path] = fe;
                allVarFileEntries.Add(fe);
            }
            foreach (VarDirectoryEntry de in vp.DirectoryEntries)
            {
                uidToVarDirectoryEntry[de.Uid] = de;
                pathToVarDirectoryEntry[de.Path] = de;
                allVarDirectoryEntries.Add(de);
            }
        }

        private static void Unregister(VarPackage vp)
        {
            packagesByUid.Remove(vp.Uid);
            packagesByPath.Remove(vp.Path);
            enabledPackages.Remove(vp);
            varPackagePathToRootVarDirectory.Remove(vp.Path);
            if (vp.FileEntries != null)
                foreach (VarFileEntry fe in vp.FileEntries)
                {
                    uidToVarFileEntry.Remove(fe.Uid);
                    pathToVarFileEntry.Remove(fe.Path);
                    allVarFileEntries.Remove(fe);
                }
            if (vp.DirectoryEntries != null)
                foreach (VarDirectoryEntry de in vp.DirectoryEntries)
                {
                    uidToVarDirectoryEntry.Remove(de.Uid);
                    pathToVarDirectoryEntry.Remove(de.Path);
                    allVarDirectoryEntries.Remove(de);
                }
            vp.Close();
        }

        public static void ClearAll()
        {
            if (packagesByUid != null)
                foreach (VarPackage vp in packagesByUid.Values) vp.Close();
            packagesByUid = null;
            packagesByPath = null;
            enabledPackages = null;
            uidToVarFileEntry = null;
            pathToVarFileEntry = null;
            uidToVarDirectoryEntry = null;
            pathToVarDirectoryEntry = null;
            varPackagePathToRootVarDirectory = null;
            allVarFileEntries = null;
            allVarDirectoryEntries = null;
        }

        public static string PackageIDToPackageGroupID(string packageId)
        {
            return Regex.Replace(packageId, @"\.([0-9]+|latest)$", string.Empty);
        }

        // "Creator.Package.latest" is the newest enabled version of that group.
        public static VarPackage GetPackage(string packageUid)
        {
            if (packagesByUid == null || packageUid == null) return null;
            VarPackage vp;
            if (packageUid.EndsWith(".latest"))
            {
                string group = PackageIDToPackageGroupID(packageUid);
                foreach (VarPackage p in packagesByUid.Values)
                    if (p.isNewestEnabledVersion && p.GroupUid == group) return p;
                return null;
            }
            return packagesByUid.TryGetValue(packageUid, out vp) ? vp : null;
        }

        public static bool IsFileInPackage(string path) { return path.Contains(":/"); }

        public static string NormalizeLoadPath(string path)
        {
            if (path == null) return null;
            string p = path.Replace('\\', '/');
            int colon = p.IndexOf(":/", StringComparison.Ordinal);
            if (colon > 0 && p.Substring(0, colon).EndsWith(".latest"))
            {
                VarPackage vp = GetPackage(p.Substring(0, colon));
                if (vp != null) p = vp.Uid + p.Substring(colon);
            }
            return p;
        }

        public static VarFileEntry GetVarFileEntry(string path)
        {
            if (uidToVarFileEntry == null || path == null) return null;
            string p = NormalizeLoadPath(path);
            VarFileEntry fe;
            if (uidToVarFileEntry.TryGetValue(p, out fe) || pathToVarFileEntry.TryGetValue(p, out fe)) return fe;
            return null;
        }

        public static FileEntry GetFileEntry(string path, bool restrictPath = false)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (IsFileInPackage(path)) return GetVarFileEntry(path);
            string full = System.IO.Path.GetFullPath(FullPath(path));
            if (restrictPath && !full.StartsWith(System.IO.Path.GetFullPath(FullPath(".")))) return null;
            return File.Exists(full) ? new SystemFileEntry(path) : null;
        }

        public static bool FileExists(string path) { return GetFileEntry(path) != null; }

        public static string ReadAllText(FileEntry fe)
        {
            using (var fes = new FileEntryStream(fe))
            using (var sr = new StreamReader(fes.Stream))
                return sr.ReadToEnd();
        }

        public static string ReadAllText(string path)
        {
            FileEntry fe = GetFileEntry(path);
            if (fe == null) throw new FileNotFoundException("file not found: " + path);
            return ReadAllText(fe);
        }

        public static byte[] ReadAllBytes(FileEntry fe)
        {
            using (var fes = new FileEntryStream(fe))
            using (var ms = new MemoryStream())
            {
                fes.Stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static byte[] ReadAllBytes(string path)
        {
            FileEntry fe = GetFileEntry(path);
            if (fe == null) throw new FileNotFoundException("file not found: " + path);
            return ReadAllBytes(fe);
        }

        public static string CleanDirectoryPath(string path)
        {
            return path == null ? null : Regex.Replace(path.Replace('\\', '/'), "/+$", string.Empty);
        }

        // Loose files under dir, then package files under the same internal dir.
        public static void FindAllFilesRegex(string dir, string regex, List<FileEntry> foundFiles, bool recursive = true)
        {
            string full = FullPath(dir);
            if (Directory.Exists(full))
            {
                string[] files = Directory.GetFiles(full, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                    if (Regex.IsMatch(System.IO.Path.GetFileName(f), regex, RegexOptions.IgnoreCase))
                        foundFiles.Add(new SystemFileEntry(System.IO.Path.Combine(dir, System.IO.Path.GetRelativePath(full, f))));
            }
            FindVarFilesRegex(dir, regex, foundFiles);
        }

        public static void FindVarFilesRegex(string dir, string regex, List<FileEntry> foundFiles)
        {
            if (allVarFileEntries == null) return;
            string clean = CleanDirectoryPath(dir);
            foreach (VarFileEntry fe in allVarFileEntries)
                if (fe.InternalSlashPath.StartsWith(clean) && Regex.IsMatch(fe.Name, regex, RegexOptions.IgnoreCase))
                    foundFiles.Add(fe);
        }

        public static List<VarDirectoryEntry> FindVarDirectories(string dir, bool exactMatch = true)
        {
            var result = new List<VarDirectoryEntry>();
            if (allVarDirectoryEntries == null) return result;
            string clean = CleanDirectoryPath(dir);
            foreach (VarDirectoryEntry de in allVarDirectoryEntries)
                if (exactMatch ? de.InternalSlashPath == clean : de.InternalSlashPath.StartsWith(clean))
                    result.Add(de);
            return result;
        }

        // A loose folder changed since the time given (its own write time, or a sub-folder's when recursing).
        public static bool CheckIfDirectoryChanged(string path, DateTime previousCheckTime, bool recurse = true)
        {
            string full = FullPath(path);
            if (!Directory.Exists(full)) return false;
            if (Directory.GetLastWriteTime(full) > previousCheckTime) return true;
            if (recurse)
                foreach (string sub in Directory.GetDirectories(full))
                    if (CheckIfDirectoryChanged(sub, previousCheckTime, true)) return true;
            return false;
        }
    }
}
