/*
 * During a scene restore, rewrites a clothing or hair item id whose package version is not
 * installed so that it names the same path under the newest installed version. Enable finds
 * SetActiveClothingItem and SetActiveHairItem by their (string, bool, bool) signature and attaches
 * the two RestorePatches prefixes. If either patch fails, every patch under this Harmony id is
 * removed and the module disables itself. Each prefix acts only when fromRestore is true and the
 * selector finds no item under the given id. It then hands the id to Repoint together with a
 * lookup against the same selector. The counters in RestorePatches feed LogStats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MVR.FileManagement;
using UnityEngine;

namespace Taltedex.Optimization.RestoreFix
{
    /// <summary>
    /// A scene saved with a clothing or hair item from a package version that is
    /// no longer installed restores without that item: VaM finds nothing under
    /// the saved id. This module points such an id, during a scene restore, at
    /// the same path in the newest installed version of the package.
    /// </summary>
    internal sealed class RestoreFixPlugin : TaltedexModule
    {
        public const string Guid = "vambooster.restorefix";

        private Harmony _harmony;
        /// <summary>
        /// Filled by Patch and checked once, after both patch attempts have been made.
        /// </summary>
        private readonly List<string> _failures = new List<string>();

        public override string Name { get { return "RestoreFix"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("RestoreFix", "Enabled", true,
                "On scene restore, a clothing/hair item saved from a package version that is not installed is " +
                "taken from the newest installed version of the same package instead of being dropped.");
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            Log.Init(log);

            var args = new[] { typeof(string), typeof(bool), typeof(bool) };
            MethodInfo clothing = AccessTools.Method(typeof(DAZCharacterSelector), "SetActiveClothingItem", args);
            MethodInfo hair = AccessTools.Method(typeof(DAZCharacterSelector), "SetActiveHairItem", args);
            if (clothing == null || hair == null)
            {
                log.LogError("[RestoreFix] native target not found (DAZCharacterSelector changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            // Both targets are attempted before any check, so the error log lists every target
            // that failed, not just the first.
            Patch(clothing, "DAZCharacterSelector.SetActiveClothingItem", "SetActiveClothingItemPrefix");
            Patch(hair, "DAZCharacterSelector.SetActiveHairItem", "SetActiveHairItemPrefix");

            if (_failures.Count > 0)
            {
                foreach (var f in _failures) log.LogError("[RestoreFix]   FAILED: " + f);
                log.LogError("[RestoreFix] incomplete patch — DISABLED (native restore intact).");
                // Undoes a patch that did succeed, so the module never runs with only clothing or
                // only hair repointed.
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }
            log.LogInfo("[RestoreFix] active.");
        }

        private void Patch(MethodInfo target, string label, string prefixName)
        {
            try
            {
                // Any exception from Harmony becomes an entry in _failures instead of escaping
                // Enable.
                _harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(RestorePatches), prefixName)));
            }
            catch (Exception ex)
            {
                _failures.Add(label + ": " + ex.Message);
            }
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format(
                "[RestoreFix] {0} item id(s) repointed to the newest installed package version, {1} still unresolved.",
                RestorePatches.Repointed, RestorePatches.Unresolved));
        }
    }

    internal static class RestorePatches
    {
        internal static long Repointed;
        internal static long Unresolved;

        /// <summary>
        /// Caps logging at the first ten repointed and the first ten unresolved ids. The counters
        /// keep counting past the cap.
        /// </summary>
        private const int MaxReported = 10;

        public static void SetActiveClothingItemPrefix(DAZCharacterSelector __instance, ref string itemId, bool fromRestore)
        {
            // The ref parameter lets the prefix replace the id that the original method receives.
            // The first GetClothingItem check leaves ids that already resolve untouched.
            if (fromRestore && __instance != null && !string.IsNullOrEmpty(itemId) && __instance.GetClothingItem(itemId) == null)
                itemId = Repoint(itemId, id => __instance.GetClothingItem(id) != null);
        }

        public static void SetActiveHairItemPrefix(DAZCharacterSelector __instance, ref string itemId, bool fromRestore)
        {
            // Same rule as the clothing prefix, with the hair lookup used both for the check and
            // for Repoint's confirmation.
            if (fromRestore && __instance != null && !string.IsNullOrEmpty(itemId) && __instance.GetHairItem(itemId) == null)
                itemId = Repoint(itemId, id => __instance.GetHairItem(id) != null);
        }

        /// <summary>
        /// "Creator.Package.Version:/path" of a version that is not installed becomes
        /// the same path in "Creator.Package.latest", resolved as FavoriteStore does.
        /// </summary>
        private static string Repoint(string itemId, Func<string, bool> found)
        {
            int colon = itemId.IndexOf(":/", StringComparison.Ordinal);
            // An id without ":/", or with it at index 0, has no package prefix. Such an id is
            // returned unchanged and is not counted as unresolved.
            if (colon <= 0) return itemId;
            string packageId = itemId.Substring(0, colon);
            try
            {
                // The exact package version is installed, so a newer version is not looked for.
                // The id is returned without being counted.
                if (FileManager.GetPackage(packageId) != null) return itemId;

                string group = FileManager.PackageIDToPackageGroupID(packageId);
                // Substring(colon + 1) keeps the leading "/", so "Creator.Pack.3:/Custom/x.vam"
                // becomes "<group id>.latest:/Custom/x.vam" before NormalizeLoadPath resolves it.
                string resolved = FileManager.NormalizeLoadPath(group + ".latest:" + itemId.Substring(colon + 1));
                // The rewrite is kept only if the result is non-empty, differs from the input,
                // exists as a file, and is accepted by the selector's own lookup. This means a
                // repointed id is one the native method will find.
                if (!string.IsNullOrEmpty(resolved) && resolved != itemId && FileManager.FileExists(resolved) && found(resolved))
                {
                    // The post-increment compares the old count, so counts 0 through 9 are logged,
                    // which is the first ten.
                    if (Repointed++ < MaxReported) Log.Info("[RestoreFix] " + itemId + " -> " + resolved);
                    return resolved;
                }
            }
            catch (Exception ex)
            {
                // An exception falls through to the unresolved branch below, so it is counted
                // there as well.
                Log.Warn("[RestoreFix] cannot resolve " + itemId + " (" + ex.Message + ").");
            }
            // The original id is returned, so the native method behaves exactly as it would
            // without the module.
            if (Unresolved++ < MaxReported) Log.Warn("[RestoreFix] no installed version holds " + itemId);
            return itemId;
        }
    }

    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
        public static void Error(string msg) { if (_log != null) _log.LogError(msg); }
    }
}
