using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ICSharpCode.SharpZipLib.Zip;
using MVR.FileManagement;
using UnityEngine;

namespace Taltedex.Optimization.LazyPackages
{
    /// <summary>
    /// Lazy package reading.
    ///
    /// This class is NOT an attribute-driven HarmonyPatch: its methods are used as
    /// manual Harmony prefixes/postfixes.
    ///
    /// VarPackage.Scan is replaced (Harmony prefix) by a rebuild from
    /// <see cref="PackageEntryCache"/> when the package's size and last write time
    /// match the cached record; otherwise the original Scan runs and the postfix
    /// captures its result for the next session.
    /// VarPackage.SyncJSONCache is replaced by clearing the jsonCache field.
    /// FileEntryStream.TryOpen serves meta.json from the cached image when the zip
    /// is not open yet, and otherwise opens the zip before the original runs.
    /// </summary>
    internal static class PackageLazyOpen
    {
        // ---- counters for the mod log --------------------------------------
        public static int RebuiltFromCache;
        public static int CapturedToCache;
        public static int LazyZipOpens;
        public static int LazyZipOpensRefused;
        public static int JsonCachesTrimmed;

        /// <summary>
        /// These are all the reflected members that RebuildFromCache, StreamPrefix and
        /// EnsureZipOpen invoke. jsonCache and packagesByUid are left out because without them the
        /// code only degrades: no trimming, and reopening is always allowed.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return _setFileEntries != null && _setDirEntries != null && _setRootDir != null &&
                       _setLastWrite != null && _setSize != null && _setIsSimulated != null &&
                       _setInvalid != null && _setZipFile != null && _fDirLookup != null &&
                       _fMetaEntry != null && _mSyncEnabled != null && _setStream != null;
            }
        }

        /// <summary>True once the <c>jsonCache</c> field was resolved.
        /// Separate from <see cref="Ready"/> by design.</summary>
        internal static bool CanTrimJsonCache { get { return _fJsonCache != null; } }

        // ------------------------------------------------------------------
        // Harmony prefix for: VarPackage.SyncJSONCache()
        // Sets the private jsonCache field to null and skips the original body.
        // ------------------------------------------------------------------
        public static bool SkipSyncJSONCachePrefix(VarPackage __instance)
        {
            // This returns false even when the field was not resolved, so the original
            // SyncJSONCache body never runs while this prefix is installed.
            try { if (_fJsonCache != null) { _fJsonCache.SetValue(__instance, null); JsonCachesTrimmed++; } }
            catch (Exception ex) { Log.Error("SkipSyncJSONCachePrefix failed (field left as is): " + ex); }
            return false;
        }

        // ------------------------------------------------------------------
        // Harmony prefix for: VarPackage.Scan()
        // Returning false replaces the original execution.
        // ------------------------------------------------------------------
        public static bool ScanPrefix(VarPackage __instance)
        {
            try
            {
                string path = __instance.Path;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return true;               // let it do its thing (edge case)

                FileInfo fi = new FileInfo(path);
                long size = fi.Length;
                // The stamp must be computed exactly as in ScanPostfix, otherwise every lookup
                // misses.
                long ticks = fi.LastWriteTime.Ticks;

                PackageEntryCache.CachedPackage cp;
                // A record whose arrays are null counts as a miss.
                if (!PackageEntryCache.TryGet(path, size, ticks, out cp) ||
                    cp.Files == null || cp.Dirs == null)
                    return true;               // cache miss: normal original scan + capture

                // The zip stays closed after this; EnsureZipOpen opens it on the first stream
                // request.
                RebuildFromCache(__instance, cp, size, ticks);
                RebuiltFromCache++;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("ScanPrefix failed (fallback to original Scan): " + ex);
                return true;                   // the full cost is paid, but recovery is guaranteed
            }
        }

        // ------------------------------------------------------------------
        // Harmony postfix for: VarPackage.Scan()
        // Captures the entry list and meta.json into the cache, for use in the
        // NEXT session.
        // ------------------------------------------------------------------
        public static void ScanPostfix(VarPackage __instance)
        {
            try
            {
                string path = __instance.Path;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                ZipFile zf = __instance.ZipFile;
                if (zf == null) return;                 // Scan detected orphan/flat
                // Harmony runs this postfix even when ScanPrefix skipped Scan. A package rebuilt
                // from the cache has no ZipFile yet and leaves at the check above, so it is never
                // recaptured from its own cached state.
                if (!(_fMetaEntry.GetValue(__instance) is VarFileEntry)) return; // no recognized meta.json

                FileInfo fi = new FileInfo(path);
                long size = fi.Length;
                long ticks = fi.LastWriteTime.Ticks;
                PackageEntryCache.CachedPackage existing;
                if (PackageEntryCache.TryGet(path, size, ticks, out existing) && existing.Files != null)
                    return;                               // already cached

                List<VarFileEntry> fileEntries = __instance.FileEntries;
                if (fileEntries == null) return;

                // One directory per distinct path prefix, in first-seen order (item 0 = root).
                List<PackageEntryCache.CachedDir> dirs = new List<PackageEntryCache.CachedDir>();
                Dictionary<string, int> dirIndex = new Dictionary<string, int>(StringComparer.Ordinal);
                // The root is always item 0, which RebuildFromCache takes as the root directory.
                dirs.Add(new PackageEntryCache.CachedDir { Path = string.Empty, ParentIndex = -1 });
                dirIndex[string.Empty] = 0;

                PackageEntryCache.CachedFile[] files = new PackageEntryCache.CachedFile[fileEntries.Count];
                for (int i = 0; i < fileEntries.Count; i++)
                {
                    VarFileEntry fe = fileEntries[i];
                    string np = fe.InternalSlashPath;
                    int cur = 0;                 // 0 = root
                    int from = 0;
                    int slash;
                    // Every slash ends a directory prefix. For "a/b/c.json", "a" is added with
                    // parent 0, then "a/b" with parent "a", and the file gets the index of "a/b".
                    // A parent is always added before its children, so ParentIndex is lower than
                    // the child's own index, which RebuildFromCache relies on.
                    while ((slash = np.IndexOf('/', from)) >= 0)
                    {
                        string prefix = np.Substring(0, slash);
                        int index;
                        if (!dirIndex.TryGetValue(prefix, out index))
                        {
                            index = dirs.Count;
                            dirs.Add(new PackageEntryCache.CachedDir { Path = prefix, ParentIndex = cur });
                            dirIndex[prefix] = index;
                        }
                        cur = index;
                        from = slash + 1;
                    }
                    files[i] = new PackageEntryCache.CachedFile
                    {
                        Name = np,
                        DirIndex = cur,
                        Ticks = fe.LastWriteTime.Ticks,
                        Size = fe.Size,
                    };
                }

                // Full meta.json, captured from the same open zip.
                byte[] meta = ReadZipEntryBytes(zf, "meta.json");
                // This only marks the cache dirty; nothing reaches disk until
                // PackageEntryCache.Save.
                PackageEntryCache.Put(path, size, ticks, dirs.ToArray(), files, meta);
                CapturedToCache++;
            }
            catch (Exception ex)
            {
                Log.Error("ScanPostfix capture failed: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Rebuild of the Scan state from the cache. The zip is NOT opened.
        // ------------------------------------------------------------------
        private static void RebuildFromCache(VarPackage pkg, PackageEntryCache.CachedPackage cp, long size, long ticks)
        {
            PackageEntryCache.CachedDir[] cdirs = cp.Dirs;
            PackageEntryCache.CachedFile[] cfiles = cp.Files;

            // Same call the original Scan makes.
            _mSyncEnabled.Invoke(pkg, null);

            List<VarDirectoryEntry> allDirs = new List<VarDirectoryEntry>(cdirs.Length);
            // On duplicate paths the last directory wins in the lookup.
            var dirIndex = new Dictionary<string, VarDirectoryEntry>(cdirs.Length);
            for (int i = 0; i < cdirs.Length; i++)
            {
                PackageEntryCache.CachedDir cd = cdirs[i];
                // A parent is used only if its index points to an already built directory.
                // Otherwise the directory is left parentless and attached to no other directory.
                VarDirectoryEntry parent = (cd.ParentIndex >= 0 && cd.ParentIndex < allDirs.Count)
                                           ? allDirs[cd.ParentIndex] : null;
                VarDirectoryEntry d = new VarDirectoryEntry(pkg, cd.Path, parent);
                if (parent != null) parent.AddSubDirectory(d);
                allDirs.Add(d);
                dirIndex[cd.Path] = d;
            }
            VarDirectoryEntry root;
            if (allDirs.Count > 0) root = allDirs[0];
            else
            {
                root = new VarDirectoryEntry(pkg, string.Empty, null);
                allDirs.Add(root);
                dirIndex[string.Empty] = root;
            }

            List<VarFileEntry> allFiles = new List<VarFileEntry>(cfiles.Length);
            VarFileEntry meta = null;
            for (int i = 0; i < cfiles.Length; i++)
            {
                PackageEntryCache.CachedFile cf = cfiles[i];
                VarFileEntry fe = new VarFileEntry(pkg, cf.Name,
                                                   new DateTime(cf.Ticks), cf.Size, false);
                allFiles.Add(fe);
                // A DirIndex outside Dirs attaches the file to the root instead.
                if (cf.DirIndex >= 0 && cf.DirIndex < allDirs.Count) allDirs[cf.DirIndex].AddFileEntry(fe);
                else root.AddFileEntry(fe);
                // Only a top-level entry with this exact case counts as the package meta.
                if (cf.Name == "meta.json") meta = fe;
            }

            // Properties via setters
            _setFileEntries.Invoke(pkg, new object[] { allFiles });
            _setDirEntries.Invoke(pkg, new object[] { allDirs });
            _fDirLookup.SetValue(pkg, dirIndex);
            _setRootDir.Invoke(pkg, new object[] { root });
            _setLastWrite.Invoke(pkg, new object[] { new DateTime(ticks) });
            _setSize.Invoke(pkg, new object[] { size });
            _setIsSimulated.Invoke(pkg, new object[] { false });

            // metaEntry (direct field)
            _fMetaEntry.SetValue(pkg, meta);

            // Tail: with a meta entry, SyncJSONCache; without one, the package is invalid.
            if (meta != null) pkg.SyncJSONCache();
            else _setInvalid.Invoke(pkg, new object[] { true });
        }

        // ------------------------------------------------------------------
        // Stream side: lazily open the zip before FileEntryStream.TryOpen.
        // ------------------------------------------------------------------
        /// <returns>
        /// true  = let the original TryOpen run (the zip has been opened if needed).
        /// false = meta.json of a package whose zip is not open yet was served
        ///         from the cached image instead of opening the zip.
        /// </returns>
        public static bool StreamPrefix(FileEntryStream __instance, VarFileEntry entry)
        {
            try
            {
                if (entry == null || entry.Simulated) return true; // simulated: original TryOpen never opens

                VarPackage pkg = entry.Package;
                if (pkg == null) return true;                      // null package: the original handles it

                // This applies only to meta.json and only while the zip is closed, so reading the
                // package metadata does not open the zip. A package with no cached image falls
                // through and opens the zip.
                if (pkg.ZipFile == null && entry.InternalSlashPath == "meta.json")
                {
                    byte[] img = PackageEntryCache.GetMetaBytes(pkg.Path);
                    if (img != null)
                    {
                        // The read-only MemoryStream wraps the cached array, so consumers cannot
                        // alter the bytes held by PackageEntryCache.
                        _setStream.Invoke(__instance, new object[] { new MemoryStream(img, false) });
                        return false;
                    }
                }
                EnsureZipOpen(pkg);
                return true;
            }
            catch (Exception ex)
            {
                // Failure of the interception itself: open the zip anyway and run the
                // original TryOpen.
                Log.Error("StreamPrefix failed (fallback to zip read): " + ex);
                // Errors here are swallowed so the original TryOpen still runs.
                try { EnsureZipOpen(entry != null ? entry.Package : null); } catch { }
                return true;
            }
        }

        // Lock for EnsureZipOpen: protects only the open-and-assign sequence.
        private static readonly object _lock = new object();

        public static void EnsureZipOpen(VarPackage pkg)
        {
            // This is an unlocked check. The ZipFile check is repeated inside the lock so that two
            // threads never both open and assign a zip.
            if (pkg == null || pkg.IsSimulated || pkg.ZipFile != null) return;

            lock (_lock)
            {
                if (pkg.ZipFile != null) return; // another thread opened it while we waited
                string path = pkg.Path;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

                // Never reopen a package that is no longer the registered instance
                // for its UID.
                if (!IsStillRegistered(pkg)) { LazyZipOpensRefused++; return; }

                // FileShare.Delete | ReadWrite lets other code replace or delete the .var while it
                // is open. IsStreamOwner makes closing the ZipFile also close the FileStream.
                ZipFile zf = new ZipFile(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.ReadWrite));
                zf.IsStreamOwner = true;
                _setZipFile.Invoke(pkg, new object[] { zf });
                LazyZipOpens++;
            }
        }

        // True while the manager's UID registry still points to this exact instance.
        // If the registry cannot be resolved or read, the reopening is allowed.
        private static bool IsStillRegistered(VarPackage pkg)
        {
            // An unresolved registry field never blocks an open.
            if (_fPackagesByUid == null) return true;
            try
            {
                object raw = _fPackagesByUid.GetValue(null);
                var map = raw as Dictionary<string, VarPackage>;
                if (map == null) return true;
                VarPackage cur;
                // A null Uid makes TryGetValue throw, which the catch turns into allowing the
                // reopen.
                return map.TryGetValue(pkg.Uid, out cur) && ReferenceEquals(cur, pkg);
            }
            catch { return true; }
        }

        // Drains a zip entry through a buffer.
        private static byte[] ReadZipEntryBytes(ZipFile zf, string name)
        {
            ZipEntry e = zf.GetEntry(name);
            if (e == null) return null;
            using (Stream s = zf.GetInputStream(e))
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int r;
                while ((r = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, r);
                // ToArray returns exactly the bytes read, whatever size the entry header reports.
                return ms.ToArray();
            }
        }

        // ---- resolved by NAME (Ready). -------
        private static readonly MethodInfo _setFileEntries = AccessTools.PropertySetter(typeof(VarPackage), "FileEntries");
        private static readonly MethodInfo _setDirEntries  = AccessTools.PropertySetter(typeof(VarPackage), "DirectoryEntries");
        private static readonly MethodInfo _setRootDir     = AccessTools.PropertySetter(typeof(VarPackage), "RootDirectory");
        private static readonly MethodInfo _setLastWrite   = AccessTools.PropertySetter(typeof(VarPackage), "LastWriteTime");
        private static readonly MethodInfo _setSize        = AccessTools.PropertySetter(typeof(VarPackage), "Size");
        private static readonly MethodInfo _setIsSimulated = AccessTools.PropertySetter(typeof(VarPackage), "IsSimulated");
        private static readonly MethodInfo _setInvalid     = AccessTools.PropertySetter(typeof(VarPackage), "invalid");
        private static readonly MethodInfo _setZipFile     = AccessTools.PropertySetter(typeof(VarPackage), "ZipFile");
        private static readonly FieldInfo  _fDirLookup     = AccessTools.Field(typeof(VarPackage), "_DirectoryEntryLookup");
        private static readonly FieldInfo  _fMetaEntry     = AccessTools.Field(typeof(VarPackage), "metaEntry");
        private static readonly MethodInfo _mSyncEnabled   = AccessTools.Method(typeof(VarPackage), "SyncEnabled");
        private static readonly MethodInfo _setStream      = AccessTools.PropertySetter(typeof(FileEntryStream), "Stream");
        private static readonly FieldInfo  _fJsonCache     = AccessTools.Field(typeof(VarPackage), "jsonCache");
        private static readonly FieldInfo _fPackagesByUid  = AccessTools.Field(typeof(FileManager), "packagesByUid");
    }
}
