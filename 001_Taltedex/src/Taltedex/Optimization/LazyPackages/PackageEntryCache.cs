using System;
using System.Collections.Generic;
using System.IO;

namespace Taltedex.Optimization.LazyPackages
{
    /// <summary>
    /// A cache that stores, per package, the complete (unsorted) list of
    /// VarFileEntry, VarDirectoryEntry and the package meta.json
    /// for each .var (persisted on disk as packages.bin).
    ///
    /// Purpose: spare the cost of opening and scanning the whole zip on every
    /// session just to rebuild the entry structure. The records are keyed by
    /// path and validated against the file's size and last write time.
    /// </summary>
    internal static class PackageEntryCache
    {
        /// <summary>
        /// One record per .var path. Size and Ticks are the file's length and LastWriteTime.Ticks
        /// at capture, and TryGet accepts the record only when both match exactly. Dirs or Files
        /// may be null in memory, but Save writes them as empty arrays.
        /// </summary>
        public class CachedPackage
        {
            public long Size;
            public long Ticks;
            public CachedDir[] Dirs;
            public CachedFile[] Files;
            // meta.json captured at Scan (null = absent).
            public byte[] Meta;
        }

        public struct CachedDir
        {
            public string Path;     // internal path, slash '/' (VarDirectoryEntry.InternalSlashPath)
            public int ParentIndex; // index within Dirs of the parent, -1 = root
        }

        public struct CachedFile
        {
            public string Name;     // VarFileEntry.InternalSlashPath (internal path, name)
            public int DirIndex;    // index within Dirs (-1 = root)
            public long Ticks;      // FileEntry.LastWriteTime
            public long Size;       // FileEntry.Size
        }

        // ASCII 'VLPC'.
        private const int Magic = 0x564C5043;
        // Format 2 : adds the per-package meta.json capture to the entries.
        private const int FormatVersion = 2;

        private static readonly object _lock = new object();
        private static Dictionary<string, CachedPackage> _cache; // null = not loaded
        /// <summary>
        /// Set by Put and cleared only after a successful Save, so a failed Save is retried on the
        /// next call.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// EnsureLoaded reads the path only once. Setting it later does not reload the table, but
        /// Save writes the loaded table to the new path. A null path means an empty table that is
        /// never saved.
        /// </summary>
        private static string _file;

        // Minimum size on disk of a record. An untrusted count is bounded by the
        // REMAINING bytes in the file divided by these minimums: an absurd value
        // raises.
        private const int MinPackageBytes = 20;
        /// <summary>
        /// These are lower bounds, not exact record sizes. A dir record is at least a 1-byte string
        /// length prefix plus a 4-byte int, so dividing by 4 never rejects a valid count. For
        /// example, 1000 bytes left allows at most 250 dirs.
        /// </summary>
        private const int MinDirBytes = 4;
        private const int MinFileBytes = 16;

        public static void SetCacheFile(string path) { _file = path; }
        public static string CacheFile { get { return _file; } }

        // Validates an untrusted count read from the file: a truncated or
        // corrupted packages.bin must throw instead of ballooning into a
        // NegativeArraySizeException/OOM. The caller discards the table as unreadable.
        private static void CheckCount(long value, long maxItems, string what)
        {
            // Counts are read as int and widened, so a corrupted negative value is rejected by
            // value < 0.
            if (value < 0 || value > maxItems)
                throw new InvalidDataException("packages.bin corrompu : " + what +
                    " hors bornes (" + value + " > " + maxItems + ")");
        }

        // Lazy loading: the table is parsed at first use.
        private static void EnsureLoaded()
        {
            // This is a fast path without the lock. The check is repeated inside the lock so only
            // one thread parses the file.
            if (_cache != null) return;
            lock (_lock)
            {
                if (_cache != null) return;
                // Paths that differ only in case share one record.
                var cp = new Dictionary<string, CachedPackage>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (_file != null && File.Exists(_file))
                    {
                        using (var fs = File.Open(_file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var br = new BinaryReader(fs))
                        {
                            // A wrong magic or an older format version gives an empty table
                            // without an error. Postfix captures then refill it, and the next Save
                            // overwrites the file.
                            if (br.ReadInt32() == Magic && br.ReadInt32() == FormatVersion)
                            {
                                long fileLen = fs.Length;
                                int count = br.ReadInt32();
                                CheckCount(count, (fileLen - fs.Position) / MinPackageBytes, "count");
                                for (int p = 0; p < count; p++)
                                {
                                    string path = br.ReadString();
                                    // Object initializers evaluate in order, so Size is read
                                    // before Ticks, matching the order Save writes them.
                                    var pkg = new CachedPackage { Size = br.ReadInt64(), Ticks = br.ReadInt64() };
                                    int dc = br.ReadInt32();
                                    CheckCount(dc, (fileLen - fs.Position) / MinDirBytes, "dc");
                                    var dirs = new CachedDir[dc];
                                    for (int d = 0; d < dc; d++)
                                    {
                                        dirs[d].Path = br.ReadString();
                                        dirs[d].ParentIndex = br.ReadInt32();
                                    }
                                    pkg.Dirs = dirs;
                                    int fc = br.ReadInt32();
                                    CheckCount(fc, (fileLen - fs.Position) / MinFileBytes, "fc");
                                    var files = new CachedFile[fc];
                                    for (int f = 0; f < fc; f++)
                                    {
                                        files[f].Name = br.ReadString();
                                        files[f].DirIndex = br.ReadInt32();
                                        files[f].Ticks = br.ReadInt64();
                                        files[f].Size = br.ReadInt64();
                                    }
                                    pkg.Files = files;
                                    int ml = br.ReadInt32(); // -1 = meta.json absent
                                    if (ml >= 0)
                                    {
                                        // Meta is raw bytes, so its length is bounded by the
                                        // remaining byte count itself.
                                        CheckCount(ml, fileLen - fs.Position, "metaLen");
                                        pkg.Meta = br.ReadBytes(ml); // CheckCount: ml <= bytes restants du fichier
                                    }
                                    else pkg.Meta = null;
                                    cp[path] = pkg; // last duplicate wins
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including EndOfStream on a truncated file, drops the partly
                    // read table, so every package is rescanned and captured again.
                    cp.Clear();
                    Log.Warn("unreadable package cache, rebuilding: " + ex.Message);
                }
                // This is assigned even after a failure, so the file is parsed at most once per
                // process.
                _cache = cp;
            }
        }

        public static int Count { get { EnsureLoaded(); lock (_lock) return _cache.Count; } }

        /// <summary>
        /// Returns the entries of the package at <paramref name="path"/> if they are
        /// known for these (size,lastWrite) stamps; false otherwise.
        /// </summary>
        public static bool TryGet(string path, long size, long ticks, out CachedPackage cp)
        {
            EnsureLoaded();
            lock (_lock)
            {
                // A file rewritten with the same size but a new write time is a miss.
                if (_cache.TryGetValue(path, out cp) && cp.Size == size && cp.Ticks == ticks)
                    return true;
            }
            cp = null;
            return false;
        }

        public static void Put(string path, long size, long ticks, CachedDir[] dirs, CachedFile[] files, byte[] meta)
        {
            EnsureLoaded();
            lock (_lock)
            {
                _cache[path] = new CachedPackage { Size = size, Ticks = ticks, Dirs = dirs, Files = files, Meta = meta };
                _dirty = true;
            }
        }

        /// <summary>Bytes of meta.json captured for this package (null = absent/unknown).</summary>
        public static byte[] GetMetaBytes(string path)
        {
            EnsureLoaded();
            lock (_lock)
            {
                CachedPackage cp;
                if (_cache.TryGetValue(path, out cp)) return cp.Meta;
            }
            return null;
        }

        public static void Save()
        {
            lock (_lock)
            {
                // Save does not load the table: if nothing was ever loaded or put, there is
                // nothing to write.
                if (_cache == null || !_dirty || _file == null) return;
                try
                {
                    // Writing to a .tmp file first means an interrupted write leaves the previous
                    // packages.bin untouched.
                    string tmp = _file + ".tmp";
                    string dir = Path.GetDirectoryName(tmp);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    using (var fs = File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var bw = new BinaryWriter(fs))
                    {
                        bw.Write(Magic);
                        bw.Write(FormatVersion);
                        bw.Write(_cache.Count);
                        foreach (var kv in _cache)
                        {
                            var p = kv.Value;
                            bw.Write(kv.Key);
                            bw.Write(p.Size); bw.Write(p.Ticks);
                            // Null arrays are written as a zero count, so a reloaded record always
                            // has non-null arrays.
                            var dirs = p.Dirs ?? new CachedDir[0];
                            bw.Write(dirs.Length);
                            for (int d = 0; d < dirs.Length; d++)
                            {
                                // BinaryWriter.Write(string) throws on null, so null paths and
                                // names are written as empty strings.
                                bw.Write(dirs[d].Path ?? string.Empty);
                                bw.Write(dirs[d].ParentIndex);
                            }
                            var files = p.Files ?? new CachedFile[0];
                            bw.Write(files.Length);
                            for (int f = 0; f < files.Length; f++)
                            {
                                bw.Write(files[f].Name ?? string.Empty);
                                bw.Write(files[f].DirIndex);
                                bw.Write(files[f].Ticks);
                                bw.Write(files[f].Size);
                            }
                            // -1 is the absent marker that the reader checks with ml >= 0.
                            if (p.Meta == null) bw.Write(-1);
                            else { bw.Write(p.Meta.Length); bw.Write(p.Meta); }
                        }
                    }
                    // File.Move fails when the target exists, so the old file is deleted first. A
                    // crash between the two steps leaves only the .tmp file, and the next load
                    // then starts from an empty table.
                    if (File.Exists(_file)) File.Delete(_file);
                    File.Move(tmp, _file);
                    _dirty = false;
                    Log.Info("cache packages sauve (" + _cache.Count + " packages) : " + _file);
                }
                catch (Exception ex) { Log.Warn("failed to save package cache: " + ex.Message); }
            }
        }
    }
}
