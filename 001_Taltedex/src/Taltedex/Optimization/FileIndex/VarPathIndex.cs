/*
 * Serves two FileManager lookups from an index over its package file and directory sets instead of
 * scanning the sets on every call. The Harmony prefixes either fill the result and return false,
 * or return true so the original runs when data is unavailable or anything throws. GetSnapshot
 * groups files by parent directory and directories by full path, noting each file's enumeration
 * position, and is reused until a set's count changes or Invalidate clears it. Group selections
 * and compiled regexes are cached under one lock, and Verify checks answers against a full scan.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using MVR.FileManagement;

namespace Taltedex.Optimization.FileIndex
{
    internal static class VarPathIndex
    {
        /// <summary>
        /// When true, every served call also runs the linear scan in VerifyFiles or VerifyDirs and
        /// logs any mismatch. The indexed result is returned either way.
        /// </summary>
        internal static bool Verify;

        /// <summary>
        /// Target methods and fields are resolved by name and exact signature. Ready is false if
        /// any of them is missing.
        /// </summary>
        internal static readonly MethodInfo M_FindVarFilesRegex = AccessTools.Method(
            typeof(FileManager), "FindVarFilesRegex",
            new Type[] { typeof(string), typeof(string), typeof(List<FileEntry>) });

        internal static readonly MethodInfo M_FindVarDirectories = AccessTools.Method(
            typeof(FileManager), "FindVarDirectories",
            new Type[] { typeof(string), typeof(bool) });

        internal static readonly MethodInfo M_CleanDirectoryPath = AccessTools.Method(
            typeof(FileManager), "CleanDirectoryPath", new Type[] { typeof(string) });

        private static readonly FieldInfo F_allVarFileEntries =
            AccessTools.Field(typeof(FileManager), "allVarFileEntries");
        private static readonly FieldInfo F_allVarDirectoryEntries =
            AccessTools.Field(typeof(FileManager), "allVarDirectoryEntries");

        /// <summary>
        /// Both caches are emptied entirely when full, rather than evicting single entries.
        /// </summary>
        private const int MaxSelectionCache = 512;
        private const int MaxRegexCache = 64;

        internal static bool Ready
        {
            get
            {
                return M_FindVarFilesRegex != null && M_FindVarDirectories != null &&
                       M_CleanDirectoryPath != null &&
                       F_allVarFileEntries != null && F_allVarDirectoryEntries != null;
            }
        }

        /// <summary>
        /// Statistics: calls served, fallbacks (NotReady, Errors), snapshot builds, mismatches
        /// found by Verify, scanning work, and selection-cache purges.
        /// </summary>
        internal static long FilesServed;
        internal static long DirsServed;
        internal static long Builds;
        internal static long NotReady;
        internal static long Errors;
        internal static long Divergences;
        internal static long ScannedGroups;
        internal static long ScannedEntriesNative;
        internal static long SelectionPurges;

        /// <summary>
        /// Guards _snap, the regex cache and each snapshot's selection cache.
        /// </summary>
        private static readonly object _lock = new object();
        private static Snapshot _snap;
        private static readonly Dictionary<string, Regex> _regexCache =
            new Dictionary<string, Regex>(StringComparer.Ordinal);

        /// <summary>
        /// Forces the next lookup to rebuild. The count check in GetSnapshot cannot detect a change
        /// to the sets that leaves both counts the same.
        /// </summary>
        internal static void Invalidate()
        {
            lock (_lock) { _snap = null; }
        }

        internal static bool FindVarFilesRegexPrefix(string dir, string regex, List<FileEntry> foundFiles)
        {
            try
            {
                // With no output list there is nothing to fill, so the original method handles the
                // call.
                if (foundFiles == null) return true;
                var allFiles = F_allVarFileEntries.GetValue(null) as HashSet<VarFileEntry>;
                if (allFiles == null) { NotReady++; return true; }

                string clean = FileManager.CleanDirectoryPath(dir);
                if (clean == null) { NotReady++; return true; }

                var snap = GetSnapshot(allFiles, null);
                if (snap == null) { NotReady++; return true; }

                // In Full groups only the name regex is tested. In Partial groups each entry's own
                // path must also start with clean.
                var sel = GetSelection(snap, clean);
                var re = GetRegex(regex);

                var hits = new List<Ranked>();
                for (int g = 0; g < sel.Full.Count; g++)
                {
                    var group = sel.Full[g];
                    for (int i = 0; i < group.Count; i++)
                    {
                        if (re.IsMatch(group[i].Entry.Name)) hits.Add(group[i]);
                    }
                }
                for (int g = 0; g < sel.Partial.Count; g++)
                {
                    var group = sel.Partial[g];
                    for (int i = 0; i < group.Count; i++)
                    {
                        var e = group[i].Entry;
                        if (StartsWithNative(e.InternalSlashPath, clean) && re.IsMatch(e.Name))
                            hits.Add(group[i]);
                    }
                }
                // Groups come out in dictionary order. Sorting by Pos restores the set's
                // enumeration order at snapshot time, which is the order VerifyFiles scans and
                // compares. Positions are unique, so the unstable List.Sort still gives one fixed
                // order.
                hits.Sort(CompareRank);

                if (Verify) VerifyFiles(allFiles, clean, regex, hits);

                // foundFiles is appended only after matching and verification finish, so an
                // exception earlier leaves it untouched for the native fallback. Hits are added
                // after anything the list already holds.
                for (int i = 0; i < hits.Count; i++) foundFiles.Add(hits[i].Entry);
                FilesServed++;
                // Returning false makes Harmony skip the original FindVarFilesRegex.
                return false;
            }
            catch (Exception e)
            {
                // An invalid pattern throws in the Regex constructor and also lands here.
                Log.Warn("[FileIndex] FindVarFilesRegex: native fallback (" + e.Message + ").");
                Errors++;
                return true;
            }
        }

        internal static bool FindVarDirectoriesPrefix(string dir, bool exactMatch,
            ref List<VarDirectoryEntry> __result)
        {
            try
            {
                // Only exact-match lookups are indexed. The prefix form falls through to the
                // native code.
                if (!exactMatch) return true;

                var allDirs = F_allVarDirectoryEntries.GetValue(null) as HashSet<VarDirectoryEntry>;
                if (allDirs == null) { NotReady++; return true; }

                string clean = FileManager.CleanDirectoryPath(dir);
                if (clean == null) { NotReady++; return true; }

                // The directory set is passed in and the file set is read inside GetSnapshot. One
                // snapshot covers both sets, so both must exist.
                var snap = GetSnapshot(null, allDirs);
                if (snap == null) { NotReady++; return true; }

                List<VarDirectoryEntry> got;
                // A copy is returned so the caller cannot alter the snapshot's list. An unknown
                // path yields an empty list, never null.
                var res = snap.DirsExact.TryGetValue(clean, out got)
                    ? new List<VarDirectoryEntry>(got)
                    : new List<VarDirectoryEntry>();

                if (Verify) VerifyDirs(allDirs, clean, res);
                // __result supplies the return value of the skipped original.
                __result = res;
                DirsServed++;
                return false;
            }
            catch (Exception e)
            {
                Log.Warn("[FileIndex] FindVarDirectories: native fallback (" + e.Message + ").");
                Errors++;
                return true;
            }
        }

        /// <summary>
        /// Ascending by snapshot position.
        /// </summary>
        private static int CompareRank(Ranked a, Ranked b)
        {
            return a.Pos.CompareTo(b.Pos);
        }

        private static Regex GetRegex(string pattern)
        {
            lock (_lock)
            {
                Regex re;
                // Patterns are keyed ordinally as given. At 64 entries the cache is emptied before
                // the new one is added. IgnoreCase must stay in step with VerifyFiles.
                if (_regexCache.TryGetValue(pattern, out re)) return re;
                if (_regexCache.Count >= MaxRegexCache) _regexCache.Clear();
                re = new Regex(pattern, RegexOptions.IgnoreCase);
                _regexCache[pattern] = re;
                return re;
            }
        }

        private static GroupSelection GetSelection(Snapshot snap, string clean)
        {
            lock (_lock)
            {
                GroupSelection sel;
                // Selections are cached per cleaned directory inside the snapshot, so a rebuilt
                // snapshot starts with an empty cache.
                if (snap.SelectionCache.TryGetValue(clean, out sel)) return sel;
                if (snap.SelectionCache.Count >= MaxSelectionCache)
                {
                    snap.SelectionCache.Clear();
                    SelectionPurges++;
                }
                sel = new GroupSelection();
                sel.Full = new List<List<Ranked>>();
                sel.Partial = new List<List<Ranked>>();
                // Meme predicat que le natif : key.StartsWith(clean) pose le groupe
                // en Full (dedans), clean.StartsWith(key) en Partial (au-dessus,
                // entrees a re-tester).
                for (int i = 0; i < snap.GroupKeys.Count; i++)
                {
                    string key = snap.GroupKeys[i];
                    ScannedGroups++;
                    // Example with clean "Custom/Hair": key "Custom/Hair/Female" is Full. Key
                    // "Custom" is Partial, and its entry "Custom/HairBand.vap" still matches,
                    // because the test is a plain string prefix rather than a path segment. The
                    // root key "" is Partial for any non-empty clean.
                    if (StartsWithNative(key, clean)) sel.Full.Add(snap.FileGroups[key]);
                    else if (StartsWithNative(clean, key)) sel.Partial.Add(snap.FileGroups[key]);
                }
                snap.SelectionCache[clean] = sel;
                return sel;
            }
        }

        private static Snapshot GetSnapshot(HashSet<VarFileEntry> files, HashSet<VarDirectoryEntry> dirs)
        {
            lock (_lock)
            {
                if (files == null) files = F_allVarFileEntries.GetValue(null) as HashSet<VarFileEntry>;
                if (dirs == null) dirs = F_allVarDirectoryEntries.GetValue(null) as HashSet<VarDirectoryEntry>;
                // If either set is missing, callers count NotReady and let the original run.
                if (files == null || dirs == null) return null;

                if (_snap != null &&
                    _snap.FileCount == files.Count && _snap.DirCount == dirs.Count)
                    return _snap;

                var snap = new Snapshot();
                snap.FileCount = files.Count;
                snap.DirCount = dirs.Count;
                snap.FileGroups = new Dictionary<string, List<Ranked>>(StringComparer.Ordinal);
                snap.DirsExact = new Dictionary<string, List<VarDirectoryEntry>>(StringComparer.Ordinal);
                snap.SelectionCache = new Dictionary<string, GroupSelection>(StringComparer.Ordinal);

                // pos advances for every enumerated entry, including those with a null path, so it
                // equals the entry's index in the set's enumeration.
                int pos = 0;
                foreach (var f in files)
                {
                    string p = f.InternalSlashPath;
                    if (p != null)
                    {
                        int slash = p.LastIndexOf('/');
                        // The group key is the path up to its last '/'. A path with no slash, or
                        // whose only slash comes first, goes in the "" group. For example,
                        // "Custom/Hair/a.vam" is grouped under "Custom/Hair".
                        string dirKey = slash > 0 ? p.Substring(0, slash) : string.Empty;
                        List<Ranked> ranked;
                        if (!snap.FileGroups.TryGetValue(dirKey, out ranked))
                        {
                            ranked = new List<Ranked>();
                            snap.FileGroups[dirKey] = ranked;
                        }
                        Ranked r;
                        r.Pos = pos;
                        r.Entry = f;
                        ranked.Add(r);
                    }
                    pos++;
                }
                foreach (var d in dirs)
                {
                    // Directories are keyed ordinally by full path, so a lookup must supply the
                    // exact cleaned string. Entries sharing a path stay in set order.
                    string k = d.InternalSlashPath;
                    if (k != null)
                    {
                        List<VarDirectoryEntry> list;
                        if (!snap.DirsExact.TryGetValue(k, out list))
                        {
                            list = new List<VarDirectoryEntry>();
                            snap.DirsExact[k] = list;
                        }
                        list.Add(d);
                    }
                }
                // GroupKeys fixes the scan order for GetSelection and is built once per snapshot.
                snap.GroupKeys = new List<string>(snap.FileGroups.Keys);

                // The new snapshot replaces the old one, and with it every cached selection.
                _snap = snap;
                Builds++;
                Log.Info(string.Format(
                    "[FileIndex] index construit : {0} fichiers en {1} dossiers, {2} dossiers indexes.",
                    snap.FileCount, snap.GroupKeys.Count, snap.DirsExact.Count));
                return snap;
            }
        }

        private static bool StartsWithNative(string value, string prefix)
        {
            // Null values never match. StartsWith(string) uses the default culture-sensitive
            // comparison, and VerifyFiles uses this same helper, so both sides test alike.
            return value != null && value.StartsWith(prefix);
        }

        private static void VerifyFiles(HashSet<VarFileEntry> all, string clean, string regex,
            List<Ranked> hits)
        {
            // Walks the whole set in enumeration order with the path prefix and case-insensitive
            // regex tests. It then requires the same count and the same entry at each index as the
            // indexed hits.
            var native = new List<VarFileEntry>();
            foreach (var f in all)
            {
                ScannedEntriesNative++;
                if (StartsWithNative(f.InternalSlashPath, clean) && Regex.IsMatch(f.Name, regex, RegexOptions.IgnoreCase))
                    native.Add(f);
            }
            bool ok = native.Count == hits.Count;
            if (ok)
                for (int i = 0; i < native.Count; i++)
                    if (!ReferenceEquals(native[i], hits[i].Entry)) { ok = false; break; }
            if (!ok)
            {
                Divergences++;
                Log.Error(string.Format("[FileIndex] DIVERGENCE FindVarFilesRegex dir='{0}' regex='{1}' : index {2} resultats, natif {3}.",
                    clean, regex, hits.Count, native.Count));
            }
        }

        private static void VerifyDirs(HashSet<VarDirectoryEntry> all, string clean,
            List<VarDirectoryEntry> got)
        {
            var native = new List<VarDirectoryEntry>();
            foreach (var d in all)
            {
                ScannedEntriesNative++;
                // == on strings is ordinal, matching the ordinal DirsExact keys.
                if (d.InternalSlashPath == clean) native.Add(d);
            }
            bool ok = native.Count == got.Count;
            if (ok)
                for (int i = 0; i < native.Count; i++)
                    if (!ReferenceEquals(native[i], got[i])) { ok = false; break; }
            if (!ok)
            {
                Divergences++;
                Log.Error(string.Format("[FileIndex] DIVERGENCE FindVarDirectories dir='{0}' : index {1} resultats, natif {2}.",
                    clean, got.Count, native.Count));
            }
        }

        /// <summary>
        /// Groups chosen for one cleaned directory. Full needs only the name test, and Partial also
        /// needs the path test.
        /// </summary>
        private sealed class GroupSelection
        {
            public List<List<Ranked>> Full;
            public List<List<Ranked>> Partial;
        }

        /// <summary>
        /// A file entry paired with its position in the set's enumeration at snapshot time.
        /// </summary>
        private struct Ranked
        {
            public int Pos;
            public VarFileEntry Entry;
        }

        /// <summary>
        /// Index over one state of the two FileManager sets. FileCount and DirCount are the counts
        /// GetSnapshot compares to decide reuse.
        /// </summary>
        private sealed class Snapshot
        {
            public Dictionary<string, List<Ranked>> FileGroups;
            public List<string> GroupKeys;
            public Dictionary<string, List<VarDirectoryEntry>> DirsExact;
            public Dictionary<string, GroupSelection> SelectionCache;
            public int FileCount;
            public int DirCount;
        }
    }
}
