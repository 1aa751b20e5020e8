/*
 * Pre-sizes the static dictionaries that FileManager fills during Refresh, using the entry counts
 * recorded after the previous Refresh. Enable stores the path of a plain-text size file and
 * installs a Harmony prefix and postfix on the parameterless Refresh. Any failure along the way
 * marks the module SelfDisabled and leaves Refresh unpatched. The prefix reads the file through
 * Load and replaces the still-null globals with dictionaries sized at each recorded count plus 10
 * %. The postfix reads the finished counts back through reflection and writes them with Save for
 * the next launch. On a first launch no file exists, so only the postfix acts.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Taltedex.Optimization;
using MVR.FileManagement;

namespace Taltedex.Optimization.BootFix
{
    internal sealed class BootFixPlugin : TaltedexModule
    {
        /// <summary>
        /// Harmony instance id. UnpatchSelf in the failure path removes only the patches made under
        /// this id.
        /// </summary>
        public const string Guid = "vambooster.bootfix";
        private Harmony _harmony;


        public override string Name { get { return "BootFix"; } }

        public override void BindConfig(ConfigFile config)
        {
            // Defaults to on. Enabled takes the config value once, at bind time.
            var e = config.Bind("BootFix", "Enabled", true,
                "Pre-allocates FileManager's global indexes to the size of the previous Refresh (stored in taltedex-cache/boot-sizes.txt), instead of letting a dictionary of ~2 M entries resize a couple dozen times at boot. Measured at -1.15 s (-11 %) on a library of 7859 packages. No effect on the very first launch, which just records the sizes.");
            Enabled = e.Value;
        }

        public override void Enable(ManualLogSource log, UnityEngine.GameObject host)
        {
            // Routes DictPresize's messages to this module's logger. Until Init runs, Log silently
            // drops them.
            Log.Init(log);

            try
            {
                // The size file sits in taltedex-cache inside the parent of Application.dataPath.
                // It must be set before patching, because Load and Save both return early on an
                // empty path. An exception here, such as a missing parent directory, disables the
                // module.
                DictPresize.SetSizeFile(System.IO.Path.Combine(
                    System.IO.Path.Combine(System.IO.Directory.GetParent(UnityEngine.Application.dataPath).FullName, "taltedex-cache"),
                    "boot-sizes.txt"));
            }
            catch (Exception e)
            {
                log.LogError("[BootFix] cache path unavailable — DISABLED: " + e.Message);
                SelfDisabled = true;
                return;
            }

            // Only the overload with no parameters is patched. Ready confirms that all seven
            // FileManager fields resolved. If one were missing, the prefix and postfix would hit a
            // null FieldInfo, so the module stays off instead.
            var refresh = AccessTools.Method(typeof(FileManager), "Refresh", Type.EmptyTypes);
            if (refresh == null || !DictPresize.Ready)
            {
                log.LogError("[BootFix] native target not found (FileManager changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            try
            {
                // Prefix and postfix are installed in one call. If Patch throws, UnpatchSelf
                // removes whatever part was applied, so Refresh is left in its native form.
                _harmony.Patch(refresh,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(DictPresize), "RefreshPrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(DictPresize), "RefreshPostfix")));
            }
            catch (Exception e)
            {
                log.LogError("[BootFix] patch failed (" + e.Message + ") — DISABLED.");
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }

            log.LogInfo("[BootFix] active.");
        }

        public override void LogStats(ManualLogSource log)
        {
            // Applied is true only after a prefix in this session installed all seven
            // dictionaries. A missing or rejected size file, or a Refresh that found the globals
            // already present, therefore also produces the not-pre-sized message.
            log.LogInfo(DictPresize.Applied
                ? string.Format("[BootFix] indexes pre-sized ({0:N0} entries for pathToVarFileEntry).",
                    DictPresize.PresizedPathToFile)
                : "[BootFix] indexes not pre-sized (first launch: sizes recorded for the next one).");
        }
    }

    /// <summary>
    /// Static forwarder to the module's BepInEx logger, so the static patch methods can log. Each
    /// call is a no-op until Init has stored a logger.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
        public static void Error(string msg) { if (_log != null) _log.LogError(msg); }
    }

    /// <summary>
    /// Reflection handles to seven static FileManager dictionaries, plus the size-file state shared
    /// by the Harmony prefix and postfix.
    /// </summary>
    internal static class DictPresize
    {
        private static readonly Type T = typeof(FileManager);
        private static readonly System.Reflection.FieldInfo F_uidToVarFileEntry =
            AccessTools.Field(T, "uidToVarFileEntry");
        private static readonly System.Reflection.FieldInfo F_pathToVarFileEntry =
            AccessTools.Field(T, "pathToVarFileEntry");
        private static readonly System.Reflection.FieldInfo F_uidToVarDirectoryEntry =
            AccessTools.Field(T, "uidToVarDirectoryEntry");
        private static readonly System.Reflection.FieldInfo F_pathToVarDirectoryEntry =
            AccessTools.Field(T, "pathToVarDirectoryEntry");
        private static readonly System.Reflection.FieldInfo F_varPackagePathToRoot =
            AccessTools.Field(T, "varPackagePathToRootVarDirectory");
        private static readonly System.Reflection.FieldInfo F_packagesByUid =
            AccessTools.Field(T, "packagesByUid");
        private static readonly System.Reflection.FieldInfo F_packagesByPath =
            AccessTools.Field(T, "packagesByPath");

        /// <summary>
        /// Capacity headroom. Each recorded count is multiplied by 1.1, so growth of up to 10 %
        /// since the recorded run fits without a resize.
        /// </summary>
        private const double Margin = 1.1;

        private static string _sizeFile;
        /// <summary>
        /// Set by the prefix only after all seven dictionaries were installed. LogStats reads it
        /// together with PresizedPathToFile.
        /// </summary>
        internal static bool Applied;
        internal static int PresizedPathToFile;

        /// <summary>
        /// True only when every FileManager field below was found. Enable refuses to patch
        /// otherwise.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return F_uidToVarFileEntry != null && F_pathToVarFileEntry != null &&
                       F_uidToVarDirectoryEntry != null && F_pathToVarDirectoryEntry != null &&
                       F_varPackagePathToRoot != null && F_packagesByUid != null &&
                       F_packagesByPath != null;
            }
        }

        internal static void SetSizeFile(string path) { _sizeFile = path; }

        // Prefix : installe des dictionnaires deja dimensionnes AVANT que Refresh ne
        // remplisse les globaux. Sans effet si pathToVarFileEntry existe deja.
        internal static void RefreshPrefix()
        {
            try
            {
                // Replacing a non-null dictionary would drop whatever it already holds, so only a
                // Refresh that starts from null globals is pre-sized.
                if (F_pathToVarFileEntry.GetValue(null) != null) return;

                var sizes = Load();
                // Load returns null when the file is absent or has no positive pathFile value,
                // which is the first-launch case.
                if (sizes == null) return;

                // Each global gets a new empty dictionary with capacity Cap(count). For example, a
                // recorded pathFile of 2,000,000 gives 2,200,000. No comparer is passed, so keys
                // use the default string comparer.
                F_uidToVarFileEntry.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarFileEntry>(Cap(sizes.UidFile)));
                F_pathToVarFileEntry.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarFileEntry>(Cap(sizes.PathFile)));
                F_uidToVarDirectoryEntry.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarDirectoryEntry>(Cap(sizes.UidDir)));
                F_pathToVarDirectoryEntry.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarDirectoryEntry>(Cap(sizes.PathDir)));
                F_varPackagePathToRoot.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarDirectoryEntry>(Cap(sizes.RootDir)));
                F_packagesByUid.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarPackage>(Cap(sizes.PkgUid)));
                F_packagesByPath.SetValue(null, new System.Collections.Generic.Dictionary<string, MVR.FileManagement.VarPackage>(Cap(sizes.PkgPath)));
                Applied = true;
                PresizedPathToFile = Cap(sizes.PathFile);
                Log.Info(string.Format("[BootFix] indexes pre-sized from the previous run (pathToVarFileEntry : {0:N0} entrees).",
                    PresizedPathToFile));
            }
            catch (Exception e)
            {
                // A reflection or allocation failure leaves Refresh to run normally. Dictionaries
                // set before the failure stay in place, and Applied stays false.
                Log.Warn("[BootFix] pre-dimensionnement ignore (" + e.Message + ").");
            }
        }

        // Postfix : memorise les tailles finales pour le prochain boot. Ignore un
        // Refresh sans entree pour ne pas s'ecraser avec du vide.
        internal static void RefreshPostfix()
        {
            try
            {
                // Counts are read after Refresh has filled the globals. Only pathFile decides
                // whether to save; the other six counts are written as found, zeros included.
                var sizes = new Sizes();
                sizes.UidFile = Count(F_uidToVarFileEntry);
                sizes.PathFile = Count(F_pathToVarFileEntry);
                sizes.UidDir = Count(F_uidToVarDirectoryEntry);
                sizes.PathDir = Count(F_pathToVarDirectoryEntry);
                sizes.RootDir = Count(F_varPackagePathToRoot);
                sizes.PkgUid = Count(F_packagesByUid);
                sizes.PkgPath = Count(F_packagesByPath);
                if (sizes.PathFile > 0) Save(sizes);
            }
            catch (Exception e)
            {
                Log.Warn("[BootFix] tailles non memorisees (" + e.Message + ").");
            }
        }

        private sealed class Sizes
        {
            /// <summary>
            /// One count per global dictionary, matching the keys that Save writes and Load reads.
            /// </summary>
            public int UidFile, PathFile, UidDir, PathDir, RootDir, PkgUid, PkgPath;
        }

        private static int Cap(int n)
        {
            // Zero or negative counts give capacity 0, as a default dictionary would have. The
            // clamp keeps n * 1.1 from overflowing the cast. Values from Load are at most
            // 50,000,000, which gives at most 55,000,000.
            if (n <= 0) return 0;
            double c = n * Margin;
            return c > int.MaxValue ? int.MaxValue : (int)c;
        }

        private static int Count(System.Reflection.FieldInfo f)
        {
            // Count is looked up on the runtime type, so any collection exposing a Count property
            // works. A null field, or a type without Count, yields 0.
            object o = f.GetValue(null);
            if (o == null) return 0;
            var p = o.GetType().GetProperty("Count");
            return p != null ? (int)p.GetValue(o, null) : 0;
        }

        private static Sizes Load()
        {
            // No file means nothing to pre-size from; the caller treats null as "leave Refresh
            // alone".
            if (string.IsNullOrEmpty(_sizeFile) || !File.Exists(_sizeFile)) return null;
            var s = new Sizes();
            foreach (string line in File.ReadAllLines(_sizeFile))
            {
                int eq = line.IndexOf('=');
                // Skips lines with no '=' or with '=' first. This also skips the '#' header line
                // that Save writes.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                int val;
                if (!int.TryParse(line.Substring(eq + 1).Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out val)) continue;
                // Negative values and values over 50,000,000 are dropped, so a damaged file cannot
                // request a huge allocation; the field then stays 0.
                if (val < 0 || val > 50000000) continue;
                // Unknown keys are ignored, and a repeated key keeps its last value.
                switch (key)
                {
                    case "uidFile": s.UidFile = val; break;
                    case "pathFile": s.PathFile = val; break;
                    case "uidDir": s.UidDir = val; break;
                    case "pathDir": s.PathDir = val; break;
                    case "rootDir": s.RootDir = val; break;
                    case "pkgUid": s.PkgUid = val; break;
                    case "pkgPath": s.PkgPath = val; break;
                }
            }
            // Without a positive pathFile the file counts as absent, even if other keys parsed.
            return s.PathFile > 0 ? s : null;
        }

        private static void Save(Sizes s)
        {
            // The parent directory is created on demand. WriteAllLines replaces the whole file,
            // and invariant formatting matches the invariant parse in Load.
            if (string.IsNullOrEmpty(_sizeFile)) return;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var dir = System.IO.Path.GetDirectoryName(_sizeFile);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            File.WriteAllLines(_sizeFile, new[] {
                "# tailles des index FileManager au dernier Refresh — sert a pre-dimensionner au boot suivant",
                "uidFile=" + s.UidFile.ToString(inv),
                "pathFile=" + s.PathFile.ToString(inv),
                "uidDir=" + s.UidDir.ToString(inv),
                "pathDir=" + s.PathDir.ToString(inv),
                "rootDir=" + s.RootDir.ToString(inv),
                "pkgUid=" + s.PkgUid.ToString(inv),
                "pkgPath=" + s.PkgPath.ToString(inv) });
        }
    }
}
