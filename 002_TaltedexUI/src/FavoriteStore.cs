/*
 * Keeps a list of favorite plugin files in memory and saves it as JSON in a taltedex-data folder
 * beside the game's data folder. Items is filled lazily: All, Contains and Remove call Load, and
 * Add reaches it through Contains; Load reads the file once, and later calls return at once. Every
 * change rewrites the whole file through Save, which builds the JSON by hand with Quote. FromUrl
 * turns a URL into a Favorite. Resolve later turns that Favorite back into a loadable path, first
 * inside the package's latest version and then by a search for a single file with the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

namespace Taltedex.UI
{
    // Plugin favorites, persisted in taltedex-data as versioned JSON.
    //
    // Stored as package + path rather than as a resolved file path: the slot actually carrying a file moves
    // with every package update (foo.1.var, foo.2.var). Resolution happens on use
    // (FileManager.NormalizeLoadPath + FileExists), never at storage.
    internal static class FavoriteStore
    {
        /// <summary>
        /// Written into every saved file as "version"; Load does not read it back.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Shared in-memory list: filled by Load, appended by Add, pruned by Remove and written by
        /// Save. Entries are matched by Favorite.Key, not by reference.
        /// </summary>
        private static readonly List<Favorite> Items = new List<Favorite>();
        /// <summary>
        /// Set before the read is tried, so a missing or unreadable file still counts as loaded and
        /// is not read again.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Hands out the shared list itself, after making sure it has been loaded.
        /// </summary>
        internal static List<Favorite> All { get { Load(); return Items; } }

        // Parses a file URL: « package:/path » in a package, a plain path otherwise. The package id is
        // reduced to its group so the favorite keeps pointing at the package's current version.
        internal static Favorite FromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            var fav = new Favorite();
            // Ordinal search for the first ":/". Example: in "Foo.Bar.12:/Custom/x.cs" the prefix
            // "Foo.Bar.12" is 10 characters, so colon is 10.
            int colon = url.IndexOf(":/", StringComparison.Ordinal);
            // Requires a non-empty prefix, so a URL that starts with ":/" or has no ":/" at all is
            // kept as a plain path.
            if (colon > 0)
            {
                fav.PackageGroup = FileManager.PackageIDToPackageGroupID(url.Substring(0, colon));
                // colon + 1 skips only the colon, so the stored path keeps its leading slash
                // ("/Custom/x.cs" in the example above).
                fav.Path = url.Substring(colon + 1);
                fav.Label = fav.PackageGroup;
            }
            else
            {
                fav.PackageGroup = null;
                fav.Path = url;
                fav.Label = Path.GetFileNameWithoutExtension(url);
            }
            return fav;
        }

        // The load path for a favorite, or null if it cannot be reached.
        //   1. the stored path, normalised inside the latest version of its package;
        //   2. same file NAME searched in the package — for when folders were reorganised between releases.
        // Outside a package, FileExists alone suffices.
        internal static string Resolve(Favorite fav)
        {
            if (fav == null || string.IsNullOrEmpty(fav.Path))
                return null;
            try
            {
                if (!fav.InPackage)
                    return FileManager.FileExists(fav.Path) ? fav.Path : null;

                // Builds "<group>.latest:<path>", e.g. "Foo.Bar.latest:/Custom/x.cs" with the
                // slash kept by FromUrl.
                string resolved = FileManager.NormalizeLoadPath(fav.PackageGroup + ".latest:" + fav.Path);
                if (!string.IsNullOrEmpty(resolved) && FileManager.FileExists(resolved))
                    return resolved;

                // Reached when normalisation gives nothing or the normalised file does not exist.
                return FindByFileName(fav);
            }
            catch (Exception ex)
            {
                // Any exception from the file manager is logged and read as unreachable, so
                // callers only have to handle null.
                Warn($"cannot resolve « {fav.Label} »: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Scans every file entry of the latest package version and returns the Uid of the one
        /// entry whose file name matches, ignoring case.
        /// </summary>
        private static string FindByFileName(Favorite fav)
        {
            VarPackage package = FileManager.GetPackage(fav.PackageGroup + ".latest");
            if (package == null || package.FileEntries == null)
                return null;

            string wanted = Path.GetFileName(fav.Path);
            // A stored path that ends in a separator gives an empty name, and the search stops.
            if (string.IsNullOrEmpty(wanted))
                return null;

            // Exactly one candidate is accepted: two files sharing a name (images/a.jpg and thumbs/a.jpg)
            // make the fallback ambiguous, and opening the wrong one is worse than opening none.
            string found = null;
            int count = 0;
            for (int i = 0; i < package.FileEntries.Count; i++)
            {
                VarFileEntry entry = package.FileEntries[i];
                if (entry == null || string.IsNullOrEmpty(entry.InternalSlashPath)) continue;
                if (!string.Equals(Path.GetFileName(entry.InternalSlashPath), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                count++;
                // Keeps the last match; it is returned only when the count ends at exactly 1.
                found = entry.Uid;
            }
            // No match is silent; several matches are also refused, but with a warning.
            if (count != 1)
            {
                if (count > 1)
                    Warn($"« {fav.Label} »: {count} files named {wanted} in {package.Uid}, fallback abandoned.");
                return null;
            }
            Info($"« {fav.Label} »: path fell back to {found} (the original path changed).");
            return found;
        }

        /// <summary>
        /// Linear comparison by Key over the loaded list.
        /// </summary>
        internal static bool Contains(Favorite fav)
        {
            if (fav == null) return false;
            Load();
            string key = fav.Key;
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Key == key) return true;
            return false;
        }

        internal static bool Add(Favorite fav)
        {
            // Empty paths and duplicates are rejected. Contains also runs Load, so the list is
            // read before anything is appended.
            if (fav == null || string.IsNullOrEmpty(fav.Path) || Contains(fav))
                return false;
            Items.Add(fav);
            // Every successful add rewrites the whole file.
            Save();
            return true;
        }

        internal static void Remove(Favorite fav)
        {
            if (fav == null) return;
            Load();
            string key = fav.Key;
            // Runs backwards so RemoveAt does not skip the element that slides into index i; every
            // entry with the key is removed.
            for (int i = Items.Count - 1; i >= 0; i--)
                if (Items[i].Key == key) Items.RemoveAt(i);
            // Runs even when nothing matched.
            Save();
        }

        internal static string DataDirectory
        {
            get
            {
                // Application.dataPath is VaM_Data; its parent is the game root where taltedex-data lives.
                var root = Directory.GetParent(Application.dataPath);
                return Path.Combine(root.FullName, "taltedex-data");
            }
        }
        private static string FilePath { get { return Path.Combine(DataDirectory, "plugin-favorites.json"); } }

        internal static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            Items.Clear();
            try
            {
                string path = FilePath;
                // A missing file leaves an empty list, the first-run state.
                if (!File.Exists(path)) return;
                // A top level that is not a JSON object gives null here and is ignored; text that
                // cannot be parsed at all ends in the catch below.
                JSONClass root = JSON.Parse(File.ReadAllText(path)) as JSONClass;
                if (root == null) return;
                JSONArray list = ArrayOrNull(root["favorites"]);
                if (list == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    JSONClass obj = ObjectOrNull(list[i]);
                    if (obj == null) continue;
                    var fav = new Favorite();
                    // ReadString turns absent or empty fields into null, so a label that was saved
                    // as "" comes back null and is rebuilt below.
                    fav.PackageGroup = ReadString(obj, "package");
                    fav.Path = ReadString(obj, "path");
                    fav.Label = ReadString(obj, "label");
                    // Entries without a path are dropped.
                    if (string.IsNullOrEmpty(fav.Path)) continue;
                    if (string.IsNullOrEmpty(fav.Label))
                        fav.Label = fav.PackageGroup ?? Path.GetFileNameWithoutExtension(fav.Path);
                    Items.Add(fav);
                }
            }
            catch (Exception ex)
            {
                // Entries read before the exception stay in Items.
                Warn("cannot read favorites: " + ex.Message);
            }
        }

        private static string ReadString(JSONClass obj, string key)
        {
            if (obj == null) return null;
            JSONNode node = obj[key];
            if (node == null) return null;
            string value = node.Value;
            // Empty becomes null so callers test a single condition.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// The as-casts give null for a node of another JSON kind.
        /// </summary>
        private static JSONArray ArrayOrNull(JSONNode node) { return node == null ? null : node as JSONArray; }
        private static JSONClass ObjectOrNull(JSONNode node) { return node == null ? null : node as JSONClass; }

        internal static void Save()
        {
            try
            {
                // Creates taltedex-data on the first save and leaves it alone if it already
                // exists.
                Directory.CreateDirectory(DataDirectory);
                var sb = new StringBuilder();
                // One favorite per line, e.g. {"label": "Foo.Bar", "package": "Foo.Bar", "path":
                // "/Custom/x.cs"}.
                sb.Append('{').Append('\n');
                sb.Append("  \"version\": ").Append(FormatVersion).Append(",\n");
                sb.Append("  \"favorites\": [\n");
                for (int i = 0; i < Items.Count; i++)
                {
                    Favorite fav = Items[i];
                    sb.Append("    {");
                    sb.Append("\"label\": ").Append(Quote(fav.Label));
                    // The package key is written only for favorites inside a package, so plain
                    // files load back with a null group.
                    if (fav.InPackage)
                        sb.Append(", \"package\": ").Append(Quote(fav.PackageGroup));
                    sb.Append(", \"path\": ").Append(Quote(fav.Path));
                    sb.Append('}');
                    // Comma between items, none after the last, as JSON requires.
                    if (i < Items.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append("  ]\n}\n");
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Warn("cannot write favorites: " + ex.Message);
            }
        }

        private static string Quote(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Nothing is logged while Plugin.Log is null.
        /// </summary>
        private static void Warn(string message) { if (Plugin.Log != null) Plugin.Log.LogWarning("[PluginPanel] favorites: " + message); }
        private static void Info(string message) { if (Plugin.Log != null) Plugin.Log.LogInfo("[PluginPanel] favorites: " + message); }
    }
}
