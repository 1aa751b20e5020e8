/*
 * Builds a list of item entries for each catalog folder from the .vam files FileManager finds,
 * reading each file's JSON and package data without creating any item. The entries are saved as a
 * tab-separated cache whose first line hashes every file's uid, size and write time, and the cache
 * is read back while that hash matches. Entries sharing a logical key resolve to the one with the
 * highest package version. Lookups by internal uid or package path always reach that winner,
 * lookups by uid reach it only under DedupCatalog, and only under DedupCatalog are the losing
 * entries left off the list. Each folder's index is kept until FileManager's last package refresh
 * time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;



namespace Taltedex.Optimization.LazyItems {
    /// <summary>
    /// Index d'un dossier du catalogue (Custom/Clothing/Female/, ...) : les métadonnées de
    /// chaque fichier d'objet (.vam), libre ou en paquet, lues sans instancier un seul objet.
    ///
    /// Sauvegardé sous CacheDir et relu tant qu'aucun fichier d'objet n'a changé
    /// (signature : uid, taille et date de chaque .vam trouvé par FileManager).
    /// </summary>
    internal sealed class ItemIndex {

        internal sealed class Entry {
            public string Uid;              // uid à l'exécution : le chemin du .vam, préfixé du paquet
            public string InternalUid;      // "uid" du JSON de l'objet
            public string BackupId;         // chemin dans le paquet : l'uid d'une copie libre
            public string DisplayName;
            public string CreatorName;
            public string PackageUid;
            public string PackageLicense;
            public bool IsLatestVersion;
            /// <summary>
            /// With -1, a packaged copy with version 0 or higher replaces a loose copy of the same
            /// logical key when Build picks winners.
            /// </summary>
            public int Version = -1;        // -1 hors paquet
            public string[] Tags;
            /// <summary>
            /// Records whether the JSON had an isRealItem value at all, so a missing value stays
            /// distinct from false.
            /// </summary>
            public bool HasIsRealItem;
            public bool IsRealItem;

            /// <summary>L'objet logique : le même uid interne livré dans plusieurs paquets.</summary>
            public string LogicalKey {
                // Two packages that ship the same internal uid X share the key X; without an
                // internal uid, the path inside the package is used, then Uid.
                get { return !string.IsNullOrEmpty(InternalUid) ? InternalUid : (BackupId ?? Uid); }
            }
        }

        private static readonly Dictionary<string, ItemIndex> _bySearchPath = new Dictionary<string, ItemIndex>();

        public static string CacheDir {
            get {
                // The cache sits under the parent of Application.dataPath, in
                // taltedex-cache/items.
                string root = Directory.GetParent(Application.dataPath).FullName;
                return Path.Combine(Path.Combine(root, "taltedex-cache"), "items");
            }
        }

        /// <summary>Les entrées du panneau : une par objet logique sous DedupCatalog, sinon toutes.</summary>
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// One ordinal dictionary holds all three kinds of key; Build writes uids last, so a uid
        /// overrides an equal internal uid or path.
        /// </summary>
        private readonly Dictionary<string, Entry> _byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private DateTime _refreshTime;

        /// <summary>L'index d'un dossier, reconstruit après chaque FileManager.Refresh.</summary>
        public static ItemIndex For(string searchPath) {
            ItemIndex idx;
            // The index is rebuilt on first request and whenever lastPackageRefreshTime differs
            // from the value stamped at build.
            if (!_bySearchPath.TryGetValue(searchPath, out idx)
                || idx._refreshTime != FileManager.lastPackageRefreshTime) {
                idx = Build(searchPath);
                _bySearchPath[searchPath] = idx;
            }
            return idx;
        }

        /// <summary>L'entrée dont l'Uid, l'InternalUid ou le BackupId est cette clé.</summary>
        public Entry Find(string key) {
            Entry e;
            // A null key returns null without a lookup.
            return key != null && _byKey.TryGetValue(key, out e) ? e : null;
        }

        // =================================================================
        // CONSTRUCTION
        // =================================================================

        private static ItemIndex Build(string searchPath) {
            var idx = new ItemIndex { _refreshTime = FileManager.lastPackageRefreshTime };
            bool dedup = LazyItemsPlugin.DedupCatalog;
            var files = new List<FileEntry>();
            // The trailing slash is trimmed, and only names ending in .vam match.
            FileManager.FindAllFilesRegex(searchPath.TrimEnd('/'), @"\.vam$", files);

            var sig = new StringBuilder();
            foreach (FileEntry fe in files)
                sig.Append(fe.Uid).Append('|').Append(fe.Size).Append('|').Append(fe.LastWriteTime.Ticks).Append('\n');
            string signature = Hash(sig.ToString());
            // For example, Custom/Clothing/Female/ gives Custom_Clothing_Female.tsv.
            string cacheFile = Path.Combine(CacheDir, searchPath.TrimEnd('/').Replace('/', '_') + ".tsv");

            List<Entry> all = ReadCache(cacheFile, signature);
            bool fromCache = all != null;
            if (!fromCache) {
                all = new List<Entry>(files.Count);
                foreach (FileEntry fe in files) {
                    Entry e = Read(fe);
                    if (e != null) all.Add(e);
                }
                // The cache is written only after a fresh read, never when it was just loaded.
                WriteCache(cacheFile, signature, all);
            }

            // Gagnant de chaque objet logique : la version de paquet la plus haute.
            var winners = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (Entry e in all) {
                Entry w;
                // The first entry of a key wins unless a later one has a strictly higher Version,
                // so equal versions keep the earlier entry.
                if (!winners.TryGetValue(e.LogicalKey, out w) || e.Version > w.Version) winners[e.LogicalKey] = e;
            }
            foreach (Entry e in all) {
                Entry w = winners[e.LogicalKey];
                // Package paths and internal uids lead to the winner whether or not dedup is on.
                if (!string.IsNullOrEmpty(e.BackupId)) idx._byKey[e.BackupId] = w;
                if (!string.IsNullOrEmpty(e.InternalUid)) idx._byKey[e.InternalUid] = w;
            }
            foreach (Entry e in all) {
                // Une copie en double répond par le gagnant (même mécanique que le repli natif sur l'internalId).
                idx._byKey[e.Uid] = dedup ? winners[e.LogicalKey] : e;
                // Under dedup one entry per logical key is listed; without dedup, every file is
                // listed.
                if (!dedup || winners[e.LogicalKey] == e) idx.Entries.Add(e);
            }
            Log.Info(string.Format("index {0}: {1} item files, {2} panel entries ({3})",
                searchPath, all.Count, idx.Entries.Count, fromCache ? "read from cache" : "built"));
            return idx;
        }

        /// <summary>Les champs que SyncCustomItems lirait : le JSON du .vam et son paquet.</summary>
        private static Entry Read(FileEntry fe) {
            try {
                JSONNode j = JSON.Parse(FileManager.ReadAllText(fe));
                // A parse result of null skips the file, and any exception is logged and also
                // skips it.
                if (j == null) return null;
                var e = new Entry { Uid = fe.Uid, IsLatestVersion = true };
                e.InternalUid = Str(j, "uid");
                // With no displayName, the file name without its extension is used.
                e.DisplayName = Str(j, "displayName") ?? Path.GetFileNameWithoutExtension(fe.Path);
                e.CreatorName = Str(j, "creatorName");
                string tags = Str(j, "tags");
                if (tags != null) e.Tags = SplitTags(tags);
                string real = Str(j, "isRealItem");
                // isRealItem is converted to a bool only when its value is non-empty.
                if (real != null) { e.HasIsRealItem = true; e.IsRealItem = j["isRealItem"].AsBool; }

                // A packaged file takes its BackupId, version and newest-enabled flag from the
                // package; loose files keep Version -1 and IsLatestVersion true.
                VarFileEntry ve = fe as VarFileEntry;
                if (ve != null) {
                    e.BackupId = ve.InternalSlashPath;
                    e.PackageUid = ve.Package.Uid;
                    e.PackageLicense = ve.Package.LicenseType;
                    e.IsLatestVersion = ve.Package.isNewestEnabledVersion;
                    e.Version = ve.Package.Version;
                }
                return e;
            } catch (Exception ex) {
                Log.Warn("item index: unreadable " + fe.Uid + " (" + ex.Message + ")");
                return null;
            }
        }

        private static string Str(JSONNode j, string key) {
            JSONNode n = j[key];
            // Missing and empty values both become null, so fallbacks and the cache treat them
            // alike.
            return n == null || string.IsNullOrEmpty(n.Value) ? null : n.Value;
        }

        /// <summary>
        /// Empty pieces are dropped; for example, " a, ,b " gives [a, b].
        /// </summary>
        private static string[] SplitTags(string tags) {
            var list = new List<string>();
            foreach (string t in tags.Split(',')) {
                string s = t.Trim();
                if (s.Length > 0) list.Add(s);
            }
            return list.ToArray();
        }

        // =================================================================
        // CACHE
        // =================================================================

        private static List<Entry> ReadCache(string file, string signature) {
            try {
                if (!File.Exists(file)) return null;
                string[] lines = File.ReadAllLines(file);
                // A missing or mismatched signature line returns null, and Build then rereads
                // every file.
                if (lines.Length == 0 || lines[0] != signature) return null;
                var list = new List<Entry>(lines.Length - 1);
                for (int i = 1; i < lines.Length; i++) {
                    string[] f = lines[i].Split('\t');
                    // A line with fewer than 12 fields rejects the whole cache; a failing
                    // int.Parse reaches the catch with the same result.
                    if (f.Length < 12) return null;
                    list.Add(new Entry {
                        Uid = f[0], InternalUid = Null(f[1]), BackupId = Null(f[2]),
                        DisplayName = Null(f[3]), CreatorName = Null(f[4]),
                        PackageUid = Null(f[5]), PackageLicense = Null(f[6]),
                        IsLatestVersion = f[7] == "1", Version = int.Parse(f[8]),
                        Tags = f[9].Length > 0 ? SplitTags(f[9]) : null,
                        HasIsRealItem = f[10] == "1", IsRealItem = f[11] == "1",
                    });
                }
                return list;
            } catch (Exception ex) {
                Log.Warn("item index cache unreadable, rebuilt (" + ex.Message + ")");
                return null;
            }
        }

        private static void WriteCache(string file, string signature, List<Entry> all) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The signature comes first, then one line per entry with 12 tab-separated fields
                // in the order ReadCache reads them, with booleans written as 1 or 0.
                var sb = new StringBuilder(signature).Append('\n');
                foreach (Entry e in all) {
                    sb.Append(Field(e.Uid)).Append('\t').Append(Field(e.InternalUid)).Append('\t')
                      .Append(Field(e.BackupId)).Append('\t').Append(Field(e.DisplayName)).Append('\t')
                      .Append(Field(e.CreatorName)).Append('\t').Append(Field(e.PackageUid)).Append('\t')
                      .Append(Field(e.PackageLicense)).Append('\t').Append(e.IsLatestVersion ? "1" : "0").Append('\t')
                      .Append(e.Version).Append('\t').Append(e.Tags != null ? Field(string.Join(",", e.Tags)) : string.Empty).Append('\t')
                      .Append(e.HasIsRealItem ? "1" : "0").Append('\t').Append(e.IsRealItem ? "1" : "0").Append('\n');
                }
                // A write failure is only logged; Build still uses the entries it just read.
                File.WriteAllText(file, sb.ToString());
            } catch (Exception ex) {
                Log.Warn("item index cache not written (" + ex.Message + ")");
            }
        }

        private static string Field(string s) {
            // Tabs and line breaks become spaces so no value can split a line or a column.
            return s == null ? string.Empty : s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// Turns an empty field back into null; Uid is read without it.
        /// </summary>
        private static string Null(string s) { return s.Length == 0 ? null : s; }

        // FNV-1a 64 bits : stable d'une session à l'autre, contrairement à string.GetHashCode.
        private static string Hash(string s) {
            // Standard 64-bit FNV-1a offset basis and prime; each UTF-16 char is folded in whole,
            // and the result is 16 lowercase hex digits.
            ulong h = 14695981039346656037UL;
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return h.ToString("x16");
        }
    }
}
