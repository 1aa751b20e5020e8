/*
 * Reads a versioned binary morph store and sorts its rows into per-folder buckets that can be
 * looked up by uid, name or display name. Load reads a version number, a signature and a list of
 * groups, each group holding rows. Each row goes through Index, which works out the row's bank
 * folder from its uid and adds the row to that folder's Bucket. ForFolder returns nothing until
 * Load has indexed rows. If reading fails, the buckets, row count and signature are cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Taltedex.Optimization.MorphStore
{
    internal sealed class MorphStoreReader
    {
        private const int FormatVersion = 1;

        /// <summary>
        /// Keys are path prefixes ending at the subfolder just after "Morphs/", with no trailing
        /// slash, as BankFolderOf builds them.
        /// </summary>
        private readonly Dictionary<string, Bucket> _byFolder = new Dictionary<string, Bucket>(StringComparer.Ordinal);

        public string Signature = string.Empty;
        public int TotalRows;
        public bool Loaded;

        public static string DefaultPath
        {
            get
            {
                // The cache folder sits beside the game's data folder, in its parent directory.
                var dataFolder = Directory.GetParent(Application.dataPath)!.FullName;
                return Path.Combine(Path.Combine(dataFolder, "taltedex-cache"), "morphstore.bin");
            }
        }

        /// <summary>
        /// Returns null when the folder had no indexed rows or Load has not succeeded.
        /// </summary>
        public Bucket? ForFolder(string folder)
        {
            Bucket? b;
            return _byFolder.TryGetValue(folder, out b) ? b : null;
        }

        public bool Load(string path)
        {
            if (!File.Exists(path))
            {
                Log.Warn($"store not found: {path}");
                return false;
            }

            try
            {
                using var fs = File.OpenRead(path);
                using var br = new BinaryReader(fs, Encoding.UTF8);
                // A version mismatch returns before any state is touched.
                if (br.ReadInt32() != FormatVersion)
                {
                    Log.Warn("store: unexpected format version");
                    return false;
                }

                Signature = br.ReadString();
                int groupCount = br.ReadInt32();
                for (int g = 0; g < groupCount; g++)
                {
                    // These group fields are not used, but they must still be read so the stream
                    // stays aligned for the fields that follow.
                    br.ReadString();
                    var groupKey = br.ReadString();
                    br.ReadInt32();
                    br.ReadInt64();
                    br.ReadInt64();
                    var latest = br.ReadBoolean();
                    var inPackage = br.ReadBoolean();
                    int rowCount = br.ReadInt32();
                    for (int f = 0; f < rowCount; f++)
                    {
                        var row = new Row
                        {
                            Uid = br.ReadString(),
                            Name = br.ReadString(),
                            DisplayName = br.ReadString(),
                            Region = br.ReadString(),
                            Group = br.ReadString(),
                            InPackage = inPackage,
                            IsLatest = latest,
                        };
                        // Flag byte: bit 0 marks a pose control, bit 1 a formula and bit 2 demand
                        // loading. For example, 5 gives pose control and demand loading.
                        byte bits = br.ReadByte();
                        row.IsPoseControl = (bits & 1) != 0;
                        row.HasFormula = (bits & 2) != 0;
                        row.DemandLoaded = (bits & 4) != 0;

                        Index(row, groupKey);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"store unreadable ({e.Message})");
                // Rows indexed before the failure are discarded so no partial store remains.
                _byFolder.Clear();
                TotalRows = 0;
                Signature = string.Empty;
                return false;
            }

            // A file that reads cleanly still returns false if no row had a bank folder.
            Loaded = TotalRows > 0;
            return Loaded;
        }

        private void Index(Row row, string groupKey)
        {
            // A row whose path has no bank folder is dropped and not counted in TotalRows.
            string internalPath = InternalPathOf(row.Uid);
            string? folder = BankFolderOf(internalPath);
            if (folder == null)
            {
                return;
            }

            if (!_byFolder.TryGetValue(folder, out var bucket))
            {
                bucket = new Bucket();
                _byFolder[folder] = bucket;
            }

            // Rows keeps every row, duplicates included. Each dictionary keeps only the first row
            // for a key, so a later duplicate appears only in Rows.
            bucket.Rows.Add(row);
            if (!bucket.ByUid.ContainsKey(row.Uid))
            {
                bucket.ByUid.Add(row.Uid, row);
            }

            if (!string.IsNullOrEmpty(row.Name) && !bucket.ByName.ContainsKey(row.Name))
            {
                bucket.ByName.Add(row.Name, row);
            }

            if (!string.IsNullOrEmpty(row.DisplayName) && !bucket.ByDisplayName.ContainsKey(row.DisplayName))
            {
                bucket.ByDisplayName.Add(row.DisplayName, row);
            }

            // A morph bundled in a .latest. package also gets an alias under the
            // <group>.latest:/<internal path> id.
            if (row.InPackage && row.IsLatest && !string.IsNullOrEmpty(groupKey))
            {
                string latestUid = groupKey + ".latest:/" + internalPath;
                if (!bucket.ByUid.ContainsKey(latestUid))
                {
                    bucket.ByUid.Add(latestUid, row);
                }
            }

            TotalRows++;
        }

        private static string InternalPathOf(string uid)
        {
            // For example, "pkg:/a/Morphs/female/x.vmi" gives "a/Morphs/female/x.vmi". A uid
            // without ":/" is returned unchanged.
            int i = uid.IndexOf(":/", StringComparison.Ordinal);
            return i < 0 ? uid : uid.Substring(i + 2);
        }

        private static string? BankFolderOf(string internalPath)
        {
            const string marker = "Morphs/";
            // For example, "a/Morphs/female/x.vmi" gives "a/Morphs/female". "a/Morphs/x.vmi" has
            // no subfolder after the marker, so it gives null.
            int i = internalPath.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0)
            {
                return null;
            }

            int start = i + marker.Length;
            int slash = internalPath.IndexOf('/', start);
            return slash < 0 ? null : internalPath.Substring(0, slash);
        }

        /// <summary>
        /// One morph entry. InPackage and IsLatest are copied from the header of the group the row
        /// belongs to.
        /// </summary>
        internal sealed class Row
        {
            public string Uid;
            public string Name;
            public string DisplayName;
            public string Region;
            public string Group;
            public bool IsPoseControl;
            public bool HasFormula;
            public bool DemandLoaded;
            public bool InPackage;
            public bool IsLatest;
            public string? LowerDisplay;
        }

        internal sealed class Bucket
        {
            public readonly Dictionary<string, Row> ByUid = new Dictionary<string, Row>(StringComparer.Ordinal);
            public readonly Dictionary<string, Row> ByName = new Dictionary<string, Row>(StringComparer.Ordinal);
            public readonly Dictionary<string, Row> ByDisplayName = new Dictionary<string, Row>(StringComparer.Ordinal);
            public readonly List<Row> Rows = new List<Row>();

            /// <summary>
            /// Counts uid keys, which include .latest aliases and leave out duplicate uids, so it
            /// can differ from Rows.Count.
            /// </summary>
            public int Count => ByUid.Count;
        }
    }
}
