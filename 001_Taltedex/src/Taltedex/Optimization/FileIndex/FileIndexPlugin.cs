/*
 * Lets FileManager.FindVarFilesRegex and FileManager.FindVarDirectories be answered by prefixes in
 * VarPathIndex, and hooks FileManager.Refresh and FileManager.ClearAll so the index is invalidated
 * after them. BindConfig reads two settings. Enabled is off by default, and Verify is written
 * straight into the static VarPathIndex.Verify, which the prefixes read. Enable installs both
 * search prefixes as a pair: if either one fails, every patch is removed and the module disables
 * itself, so native search runs unchanged. A missing invalidation hook only produces a warning.
 * LogStats reports the counters kept by VarPathIndex, and in Verify mode it adds a verdict.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MVR.FileManagement;

namespace Taltedex.Optimization.FileIndex
{
    /// <summary>
    /// Index de chemins pour <c>FileManager.FindVarFilesRegex(string)</c>.
    ///
    /// FindVarFilesRegex(string) parcourt toutes les entrées de chaque package ;
    /// ce module sert la recherche depuis un index. Désactivé par défaut ; le
    /// mode Verify rejoue aussi le scan natif et logue toute divergence.
    /// L'index est invalidé après <c>FileManager.Refresh</c> et
    /// <c>FileManager.ClearAll</c>.
    /// </summary>
    internal sealed class FileIndexPlugin : TaltedexModule
    {
        public const string Guid = "vambooster.fileindex";

        private Harmony _harmony;
        private readonly List<string> _failures = new List<string>();

        public override string Name { get { return "FileIndex"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("FileIndex", "Enabled", false,
                "Serves FindVarFilesRegex from an index instead of scanning all entries of all packages. " +
                "Paid on every folder navigation and at boot. Measured at -72 % per call (208 ms native vs 58 ms " +
                "indexed, 8814 packages). DISABLED BY DEFAULT: global path — enable it first with Verify=true " +
                "and check for 0 divergence.");
            var verify = config.Bind("FileIndex", "Verify", false,
                "Validation pass: ALSO runs the full native scan on every request and logs any divergence. " +
                "SLOWER THAN NATIVE — only enable it to validate, never in normal use.");
            Enabled = en.Value;
            VarPathIndex.Verify = verify.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            // Log is initialised before any patching so that the warnings from InvalidateOn reach
            // the BepInEx log. Until Init runs, Log silently drops every message.
            Log.Init(log);

            // Ready depends on VarPathIndex's own reflection lookups. When it is false, the method
            // returns before a Harmony instance is created, so nothing has been patched.
            if (!VarPathIndex.Ready)
            {
                log.LogError("[FileIndex] native target not found (FileManager changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            // UnpatchSelf removes only the patches registered under this Harmony id, so other
            // modules' patches on the same methods are left alone.
            _harmony = new Harmony(Guid);
            Patch(VarPathIndex.M_FindVarFilesRegex, "FileManager.FindVarFilesRegex", "FindVarFilesRegexPrefix");
            Patch(VarPathIndex.M_FindVarDirectories, "FileManager.FindVarDirectories", "FindVarDirectoriesPrefix");

            // All-or-nothing: if one prefix failed, the one that succeeded is removed too, so a
            // search never goes through the index on one path and the native scan on the other.
            if (_failures.Count > 0)
            {
                foreach (var f in _failures) log.LogError("[FileIndex]   FAILED: " + f);
                log.LogError("[FileIndex] incomplete index — DISABLED (native searches intact).");
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }

            // The invalidation hooks are installed after the failure check, so a missing Refresh
            // or ClearAll leaves the module active and only logs a warning.
            InvalidateOn(AccessTools.Method(typeof(FileManager), "Refresh", Type.EmptyTypes), "Refresh");
            InvalidateOn(AccessTools.Method(typeof(FileManager), "ClearAll", Type.EmptyTypes), "ClearAll");

            log.LogInfo("[FileIndex] " + (VarPathIndex.Verify
                ? "active IN VERIFICATION MODE (slower than native: index + native scan compared)."
                : "active."));
        }

        /// <summary>
        /// Patch never throws. A null target or any exception adds "label: reason" to _failures,
        /// and Enable checks that list after both calls.
        /// </summary>
        private void Patch(MethodInfo target, string label, string prefixName)
        {
            try
            {
                if (target == null)
                {
                    _failures.Add(label + ": method not found");
                    return;
                }
                var prefix = new HarmonyMethod(AccessTools.Method(typeof(VarPathIndex), prefixName));
                // Harmony orders this prefix after any prefix registered under the id
                // "vambooster.probe" on the same method.
                prefix.after = new[] { "vambooster.probe" };
                _harmony.Patch(target, prefix: prefix);
            }
            catch (Exception ex)
            {
                _failures.Add(label + ": " + ex.Message);
            }
        }

        private void InvalidateOn(MethodInfo target, string label)
        {
            try
            {
                if (target == null)
                {
                    Log.Warn("[FileIndex] " + label + " not found — explicit invalidation missing (the Count check stays in place).");
                    return;
                }
                // Invalidate is a postfix, so it runs only after the native Refresh or ClearAll
                // has finished.
                _harmony.Patch(target,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(VarPathIndex), "Invalidate")));
            }
            catch (Exception ex)
            {
                Log.Warn("[FileIndex] cannot invalidate " + label + " (" + ex.Message + ").");
            }
        }

        public override void LogStats(ManualLogSource log)
        {
            // Placeholder {6} (DirsServed) sits second in the text but is the last argument, so
            // both lists must be changed together.
            log.LogInfo(string.Format(
                "[FileIndex] {0} file searches and {6} directory searches served from the index. {1} build(s), {2} group keys scanned, " +
                "{3} selection cache purge(s). Fallbacks: {4} collection missing, {5} error(s).",
                VarPathIndex.FilesServed, VarPathIndex.Builds, VarPathIndex.ScannedGroups,
                VarPathIndex.SelectionPurges, VarPathIndex.NotReady, VarPathIndex.Errors, VarPathIndex.DirsServed));
            if (VarPathIndex.Verify)
            {
                // Verified requests are the file searches plus the directory searches served,
                // because in Verify mode each one is also replayed natively.
                long verified = VarPathIndex.FilesServed + VarPathIndex.DirsServed;
                // Zéro requête vérifiée = INCONCLUSIF, pas validé.
                string verdict = VarPathIndex.Divergences > 0
                    ? "NE PAS DESACTIVER Verify: the index diverges, see the DIVERGENCE lines above."
                    : verified == 0
                        ? "NOTHING VERIFIED: no request went through the index this session. This is NOT a pass — replay a session that browses folders."
                        : "Index matches native over " + verified + " verified request(s) — Verify can go back to false.";
                // The verdict checks divergences first and then zero traffic. For example, 0
                // divergences over 0 requests reports "nothing verified" rather than a pass.
                log.LogInfo(string.Format(
                    "[FileIndex] VERIFICATION: {0} divergence(s) over {1} verified request(s), {2} entries re-scanned natively. {3}",
                    VarPathIndex.Divergences, verified, VarPathIndex.ScannedEntriesNative, verdict));
            }
        }
    }


    /// <summary>
    /// Null-guarded static logger for this namespace. Nothing is written until Init has been
    /// called.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
        public static void Error(string msg) { if (_log != null) _log.LogError(msg); }
    }
}
