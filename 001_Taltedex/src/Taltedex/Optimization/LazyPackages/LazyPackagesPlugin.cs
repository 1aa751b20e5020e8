/*
 * Turns on lazy package loading by patching VarPackage.Scan, FileEntryStream.TryOpen and, when
 * allowed, VarPackage.SyncJSONCache with handlers from PackageLazyOpen, and adds
 * PackageEntryCache.Save as a postfix of FileManager.Refresh. Enable sets the cache path first,
 * then self-disables when PackageLazyOpen is not Ready. Every missing target or failed patch is
 * collected; if any exists, all patches under this Harmony id are removed and the module disables
 * itself. LogStats reports PackageLazyOpen's counters, and a local Log class prefixes this
 * namespace's messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MVR.FileManagement;

namespace Taltedex.Optimization.LazyPackages
{
    /// <summary>
    /// Lazy packages: VarPackage.Scan is served from taltedex-cache/packages.bin
    /// (see <see cref="PackageLazyOpen"/>), a zip is opened on the first read of
    /// one of its files, and the package JSON cache sync is skipped. The cache is
    /// saved after each <c>FileManager.Refresh</c>, where the scans happen.
    /// </summary>
    internal sealed class LazyPackagesPlugin : TaltedexModule
    {
        /// <summary>
        /// This is also the Harmony id, so UnpatchSelf removes only this module's patches.
        /// </summary>
        public const string Guid = "vambooster.lazypackages";

        private Harmony _harmony;
        /// <summary>
        /// Collects one message per target that could not be found or patched.
        /// </summary>
        private readonly List<string> _failures = new List<string>();

        public override string Name { get { return "LazyPackages"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("LazyPackages", "Enabled", true,
                "Rebuilds each package's entries from taltedex-cache/packages.bin instead of opening and scanning its zip " +
                "at every boot: a zip is opened only when one of its files is first read, meta.json is served from the " +
                "cache, and the package JSON cache is not filled. A package whose size or date changed is scanned natively " +
                "again. false = every package is opened and scanned at boot, as VaM does.");
            // The setting is read once, at bind time.
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            Log.Init(log);
            // The cache path is set before any check: packages.bin in taltedex-cache beside the
            // data folder.
            PackageEntryCache.SetCacheFile(Path.Combine(
                Path.Combine(Directory.GetParent(Application.dataPath).FullName, "taltedex-cache"), "packages.bin"));

            // When PackageLazyOpen is not Ready, nothing is patched and the module disables
            // itself.
            if (!PackageLazyOpen.Ready)
            {
                log.LogError("[LazyPackages] native target not found (VarPackage changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            Patch(AccessTools.Method(typeof(VarPackage), "Scan"), "VarPackage.Scan", "ScanPrefix", "ScanPostfix");
            // The TryOpen overload taking a VarFileEntry is chosen by its parameter types.
            Patch(AccessTools.Method(typeof(FileEntryStream), "TryOpen", new[] { typeof(VarFileEntry) }),
                "FileEntryStream.TryOpen", "StreamPrefix", null);
            // SyncJSONCache is patched only when PackageLazyOpen allows trimming.
            if (PackageLazyOpen.CanTrimJsonCache)
                Patch(AccessTools.Method(typeof(VarPackage), "SyncJSONCache"), "VarPackage.SyncJSONCache",
                    "SkipSyncJSONCachePrefix", null);
            try
            {
                // The parameterless Refresh overload gets Save as a postfix, which writes the
                // cache after each refresh.
                var refresh = AccessTools.Method(typeof(FileManager), "Refresh", Type.EmptyTypes);
                if (refresh == null) _failures.Add("FileManager.Refresh: method not found");
                else _harmony.Patch(refresh,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(PackageEntryCache), "Save")));
            }
            catch (Exception ex)
            {
                _failures.Add("FileManager.Refresh: " + ex.Message);
            }

            // Any failure removes every patch already applied, so no partial patch set stays
            // active.
            if (_failures.Count > 0)
            {
                foreach (var f in _failures) log.LogError("[LazyPackages]   FAILED: " + f);
                log.LogError("[LazyPackages] incomplete patch set — DISABLED (native package scan intact).");
                // Errors while unpatching are swallowed, so the module still ends up disabled.
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }

            log.LogInfo("[LazyPackages] active (" + PackageEntryCache.Count + " package(s) in " +
                PackageEntryCache.CacheFile + ").");
        }

        /// <summary>
        /// Failures are recorded rather than thrown, so every target is tried and all problems are
        /// logged together.
        /// </summary>
        private void Patch(MethodInfo target, string label, string prefixName, string postfixName)
        {
            try
            {
                if (target == null)
                {
                    _failures.Add(label + ": method not found");
                    return;
                }
                // No postfix is attached when postfixName is null.
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(PackageLazyOpen), prefixName)),
                    postfix: postfixName == null ? null
                        : new HarmonyMethod(AccessTools.Method(typeof(PackageLazyOpen), postfixName)));
            }
            catch (Exception ex)
            {
                _failures.Add(label + ": " + ex.Message);
            }
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format(
                "[LazyPackages] {0} package(s) rebuilt from the cache, {1} captured to it, {2} zip(s) opened on first read " +
                "({3} refused), {4} JSON cache(s) trimmed.",
                PackageLazyOpen.RebuiltFromCache, PackageLazyOpen.CapturedToCache, PackageLazyOpen.LazyZipOpens,
                PackageLazyOpen.LazyZipOpensRefused, PackageLazyOpen.JsonCachesTrimmed));
        }
    }


    /// <summary>
    /// Messages are dropped until Init runs; Enable calls Init first.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo("[LazyPackages] " + msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning("[LazyPackages] " + msg); }
        public static void Error(string msg) { if (_log != null) _log.LogError("[LazyPackages] " + msg); }
    }
}
