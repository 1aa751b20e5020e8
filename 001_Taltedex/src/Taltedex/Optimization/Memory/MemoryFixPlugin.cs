/*
 * Frees memory after each scene load by watching SuperController.isLoading from a MonoBehaviour
 * added to the host object. MemoryFixWatcher samples the flag every frame and calls Pass when the
 * flag drops from true to false. Pass unloads unused assets, collects, waits for finalizers and
 * collects again. It then adds the measured drop in managed memory to FreedBytes. Passes and
 * FreedBytes are static counters that LogStats reports.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Taltedex.Optimization.Memory
{
    /// <summary>
    /// What the previous scene left behind stays in memory after a load. Once
    /// each scene load has ended, this module frees it: unused assets first,
    /// then a full collection of managed memory.
    /// </summary>
    internal sealed class MemoryFixPlugin : TaltedexModule
    {
        internal static long Passes;
        internal static long FreedBytes;

        public override string Name { get { return "MemoryFix"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("MemoryFix", "Enabled", true,
                "After each scene load, frees what the previous scene left behind (unused assets, then a full " +
                "managed memory collection).");
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            Log.Init(log);
            // Only the field's presence is checked here, because the watcher reads sc.isLoading
            // directly every frame.
            if (AccessTools.Field(typeof(SuperController), "isLoading") == null)
            {
                log.LogError("[MemoryFix] native target not found (SuperController.isLoading changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }
            host.AddComponent<MemoryFixWatcher>();
            log.LogInfo("[MemoryFix] active.");
        }

        internal static void Pass()
        {
            // GetTotalMemory(false) reads the heap size without forcing a collection, so before
            // still includes the garbage that this pass is about to reclaim.
            long before = GC.GetTotalMemory(false);
            Resources.UnloadUnusedAssets();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection reclaims objects whose finalizers ran during
            // WaitForPendingFinalizers.
            GC.Collect();
            long after = GC.GetTotalMemory(false);
            Passes++;
            // Only a drop is added, so a heap that grew during the pass never lowers the total.
            // For example, 300 MB before and 250 MB after adds 50 MB, while 250 MB before and 260
            // MB after adds nothing.
            if (before > after) FreedBytes += before - after;
            Log.Info(string.Format("[MemoryFix] pass after scene load: {0:0.0} MB -> {1:0.0} MB managed.",
                before / 1048576.0, after / 1048576.0));
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format("[MemoryFix] {0} pass(es) after scene loads, {1:0.0} MB managed memory freed.",
                Passes, FreedBytes / 1048576.0));
        }
    }

    /// <summary>Runs a pass each time SuperController.isLoading falls back to false.</summary>
    internal sealed class MemoryFixWatcher : MonoBehaviour
    {
        /// <summary>
        /// The flag from the previous frame. It starts false, so no pass runs at startup, but a
        /// load already running when the watcher is added still gets a pass when it ends.
        /// </summary>
        private bool _wasLoading;

        private void Update()
        {
            SuperController sc = SuperController.singleton;
            // A missing singleton counts as not loading. If the singleton vanishes during a load,
            // that change also triggers a pass.
            bool loading = sc != null && sc.isLoading;
            if (_wasLoading && !loading)
            {
                // A failed pass is only logged. _wasLoading is still updated below, so the pass is
                // not retried on the next frame.
                try { MemoryFixPlugin.Pass(); }
                catch (Exception ex) { Log.Warn("[MemoryFix] pass failed (" + ex.Message + ")."); }
            }
            _wasLoading = loading;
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
