/*
 * A command-line tool that indexes every morph of one VaM folder into a single binary file. Main
 * scans AddonPackages for .var archives, skipping any that have a ".disabled" file beside them,
 * and reads each through ReadPackage into a Group of Rows. It marks the newest version of each
 * creator-package key as latest and then appends one Group for the loose morph files. The package
 * list is hashed into a short signature. Everything is then written with BinaryWriter: a header,
 * then each group followed by its rows. The loose group is added after hashing, so it is written
 * last and left out of the signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace Taltedex.StoreBuilder
{
    /// <summary>
    /// Builds the MorphStore cold store: reads every morph (.vmi) of a VaM folder, loose and in
    /// the .var packages, and writes taltedex-cache/morphstore.bin in MorphStoreReader.Load's layout.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The first value in the file, written before the signature.
        /// </summary>
        private const int FormatVersion = 1;
        private const string MorphsFolder = "Custom/Atom/Person/Morphs/";

        /// <summary>
        /// One package version, or the loose morph folder. Latest starts true, so the loose group,
        /// which never goes through the newest-version loop, is written as latest.
        /// </summary>
        private sealed class Group
        {
            public string PackageUid = string.Empty;
            public string GroupKey = string.Empty;
            public int Version;
            public long Size;
            public long Ticks;
            public bool Latest = true;
            public bool InPackage;
            public bool DemandLoaded;
            public readonly List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// Bits is a flag set: 1 means pose control, 2 means the morph has formulas, and 4 means it
        /// came from a package that is not preloaded (see MakeRow).
        /// </summary>
        private sealed class Row
        {
            public string Uid, Name, DisplayName, Region, Group;
            public byte Bits;
        }

        private static int Main(string[] args)
        {
            // Exactly one argument is accepted, and it must name an existing folder; anything else
            // exits with code 1.
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: store-builder <VaM folder>");
                return 1;
            }
            string vam = Path.GetFullPath(args[0]);

            var groups = new List<Group>();
            string packages = Path.Combine(vam, "AddonPackages");
            if (Directory.Exists(packages))
            {
                foreach (string var in Directory.GetFiles(packages, "*.var", SearchOption.AllDirectories))
                {
                    // The check looks for a file named "<name>.var.disabled" next to the package.
                    if (File.Exists(var + ".disabled"))
                    {
                        Console.WriteLine("  skipped (disabled): " + var);
                        continue;
                    }
                    Group g = ReadPackage(var);
                    if (g != null) groups.Add(g);
                }
            }
            // The ordinal sort makes the output order and the signature independent of file-system
            // order and culture.
            groups.Sort((a, b) => string.CompareOrdinal(a.PackageUid, b.PackageUid));

            // latest = the newest installed version of its group
            var newest = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Group g in groups)
            {
                int v;
                // Keeps the highest version per key. For example, A.B.2 and A.B.5 leave
                // newest["A.B"] = 5.
                if (!newest.TryGetValue(g.GroupKey, out v) || g.Version > v) newest[g.GroupKey] = g.Version;
            }
            var sig = new StringBuilder();
            foreach (Group g in groups)
            {
                // Two packages with the same key and the same version would both be marked latest.
                g.Latest = newest[g.GroupKey] == g.Version;
                // One line of "uid|size|ticks" per package. Adding, removing, resizing or touching
                // any package changes the signature, while loose morphs never do.
                sig.Append(g.PackageUid).Append('|').Append(g.Size).Append('|').Append(g.Ticks).Append('\n');
            }

            groups.Add(ReadLoose(vam));

            // The first 16 hex characters are the first 8 bytes of the SHA-256 hash.
            string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sig.ToString()))).Substring(0, 16);
            string outPath = Path.Combine(Path.Combine(vam, "taltedex-cache"), "morphstore.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            int total = 0;
            // BinaryWriter writes each string as a length prefix followed by UTF-8 bytes, so the
            // fields need no separators.
            using (var bw = new BinaryWriter(File.Create(outPath), Encoding.UTF8))
            {
                bw.Write(FormatVersion);
                bw.Write(signature);
                bw.Write(groups.Count);
                foreach (Group g in groups)
                {
                    bw.Write(g.PackageUid);
                    bw.Write(g.GroupKey);
                    bw.Write(g.Version);
                    bw.Write(g.Size);
                    bw.Write(g.Ticks);
                    // Group fields and row fields go out in a fixed order, which must match the
                    // order they are read back in.
                    bw.Write(g.Latest);
                    bw.Write(g.InPackage);
                    bw.Write(g.Rows.Count);
                    foreach (Row r in g.Rows)
                    {
                        bw.Write(r.Uid);
                        bw.Write(r.Name);
                        bw.Write(r.DisplayName);
                        bw.Write(r.Region);
                        bw.Write(r.Group);
                        bw.Write(r.Bits);
                    }
                    total += g.Rows.Count;
                    Console.WriteLine(string.Format("  {0}: {1} morphs{2}{3}",
                        g.InPackage ? g.PackageUid : "(loose)", g.Rows.Count,
                        g.InPackage && g.Latest ? ", latest" : string.Empty,
                        g.DemandLoaded ? ", demand-loaded" : string.Empty));
                }
            }
            Console.WriteLine(string.Format("store-builder: wrote {0} — {1} morphs in {2} groups. Signature {3}.",
                outPath, total, groups.Count, signature));
            return 0;
        }

        private static Group ReadPackage(string path)
        {
            // <Creator>.<Package>.<Version>.var
            string uid = Path.GetFileNameWithoutExtension(path);
            // For example, "Creator.Pack.12" splits into three parts with version 12. Names with
            // more dots or a non-numeric version are skipped.
            string[] parts = uid.Split('.');
            int version;
            if (parts.Length != 3 || !int.TryParse(parts[2], out version))
            {
                Console.WriteLine("  skipped (not Creator.Package.Version): " + path);
                return null;
            }
            var info = new FileInfo(path);
            var g = new Group
            {
                PackageUid = uid,
                GroupKey = parts[0] + "." + parts[1],
                Version = version,
                Size = info.Length,
                Ticks = info.LastWriteTimeUtc.Ticks,
                InPackage = true,
            };
            try
            {
                using (var zip = new ZipFile(path))
                {
                    // A package without meta.json is skipped entirely, morphs included.
                    ZipEntry meta = zip.GetEntry("meta.json");
                    if (meta == null)
                    {
                        Console.WriteLine("  skipped (no meta.json): " + path);
                        return null;
                    }
                    using (JsonDocument doc = Parse(zip.GetInputStream(meta)))
                    {
                        JsonElement options;
                        // The package counts as demand-loaded unless customOptions.preloadMorphs
                        // reads "true", so a missing customOptions also means demand-loaded.
                        g.DemandLoaded = !(doc.RootElement.TryGetProperty("customOptions", out options)
                            && Bool(options, "preloadMorphs"));
                    }
                    foreach (ZipEntry e in zip)
                    {
                        if (e.IsFile && IsMorph(e.Name))
                        {
                            using (JsonDocument doc = Parse(zip.GetInputStream(e)))
                            {
                                // The uid takes the form
                                // "Creator.Pack.12:/Custom/Atom/Person/Morphs/...". A morph whose
                                // JSON fails to parse throws to the catch below and drops the
                                // whole package.
                                g.Rows.Add(MakeRow(uid + ":/" + e.Name, doc.RootElement, g.DemandLoaded));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("  skipped (unreadable: " + ex.Message + "): " + path);
                return null;
            }
            // Rows are sorted by uid in ordinal order so that the output is stable between runs.
            g.Rows.Sort((a, b) => string.CompareOrdinal(a.Uid, b.Uid));
            return g;
        }

        private static Group ReadLoose(string vam)
        {
            // The loose group has an empty uid and key, version 0, and InPackage false.
            var g = new Group();
            string root = Path.Combine(vam, MorphsFolder);
            // When the folder is missing, the group is still returned and written, with zero rows.
            if (!Directory.Exists(root)) return g;
            foreach (string file in Directory.GetFiles(root, "*.vmi", SearchOption.AllDirectories))
            {
                var info = new FileInfo(file);
                // Size sums and Ticks takes the maximum over every file found, including files
                // that fail to parse below.
                g.Size += info.Length;
                g.Ticks = Math.Max(g.Ticks, info.LastWriteTimeUtc.Ticks);
                // The uid is the path relative to the VaM folder with forward slashes, e.g.
                // "Custom/Atom/Person/Morphs/female/x.vmi".
                string uid = Path.GetRelativePath(vam, file).Replace('\\', '/');
                try
                {
                    using (JsonDocument doc = Parse(File.OpenRead(file)))
                    {
                        g.Rows.Add(MakeRow(uid, doc.RootElement, false));
                    }
                }
                catch (Exception ex)
                {
                    // Unlike a package, one bad loose file skips only that file.
                    Console.WriteLine("  skipped (unreadable: " + ex.Message + "): " + uid);
                }
            }
            g.Rows.Sort((a, b) => string.CompareOrdinal(a.Uid, b.Uid));
            return g;
        }

        private static bool IsMorph(string name)
        {
            // The folder prefix must match case-sensitively, but the extension may be any case:
            // ".VMI" passes, while "custom/atom/..." does not.
            return name.StartsWith(MorphsFolder, StringComparison.Ordinal)
                && name.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase);
        }

        private static Row MakeRow(string uid, JsonElement vmi, bool demandLoaded)
        {
            string id = Str(vmi, "id");
            string display = Str(vmi, "displayName");
            JsonElement formulas;
            bool hasFormulas = vmi.TryGetProperty("formulas", out formulas)
                && formulas.ValueKind == JsonValueKind.Array && formulas.GetArrayLength() > 0;
            return new Row
            {
                Uid = uid,
                Name = id,
                DisplayName = display.Length > 0 ? display : id,
                Region = Str(vmi, "region"),
                Group = Str(vmi, "group"),
                Bits = (byte)((Bool(vmi, "isPoseControl") ? 1 : 0) | (hasFormulas ? 2 : 0) | (demandLoaded ? 4 : 0)),
            };
        }

        private static JsonDocument Parse(Stream s)
        {
            // Disposes the stream once parsing has read it, for both zip entries and loose files.
            using (s)
            {
                return JsonDocument.Parse(s, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
        }

        // VaM writes every value as a string ("true", "0.5").
        private static string Str(JsonElement o, string name)
        {
            JsonElement v;
            // A non-object, or a missing property, gives an empty string rather than null.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v)) return string.Empty;
            // Numbers and literals come back as their JSON text, so they still compare as text in
            // Bool.
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        }

        private static bool Bool(JsonElement o, string name)
        {
            // Anything other than "true" in any letter case, including a missing property, is
            // false.
            return string.Equals(Str(o, name), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
