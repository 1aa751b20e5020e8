/*
 * Turns bulk morph loading into on-demand loading: it reads settings, loads the morph store, and
 * patches DAZMorphBank so its two refresh methods are skipped and its three GetMorph lookups fall
 * back to LazyBank.Resolve when they return null. If the store fails to load, or any of those five
 * core patches fails, it unpatches, leaves Store null and sets SelfDisabled; with Store null,
 * LazyBank.Resolve finds no bucket and returns null. The panel and parameter rebinds are optional
 * extras, each on its own Harmony instance, so either can be undone on failure without touching
 * the core patches. LogStats reports the counters that LazyBank accumulates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

namespace Taltedex.Optimization.MorphStore
{
    internal sealed class MorphStorePlugin : TaltedexModule
    {
        public const string Guid = "vambooster.morphstore";

        public override string Name { get { return "MorphStore"; } }

        /// <summary>
        /// Static so that code outside this instance can read it; BindConfig overwrites the default
        /// from the MorphStore.Panel section.
        /// </summary>
        internal static int MaxResults = 100;
        internal static bool DefaultToActiveOnOpen = true;
        /// <summary>
        /// Shared with LazyBank, which asks it for a bucket per bank folder; null means the store
        /// is unusable and every lookup falls through to a miss.
        /// </summary>
        internal static MorphStoreReader Store;
        /// <summary>
        /// Set true only after every panel patch succeeded, unlike _bindPanel, which only records
        /// what the configuration asked for.
        /// </summary>
        internal static bool BindPanel;

        private Harmony _harmony;
        private Harmony _panelHarmony;
        private Harmony _paramHarmony;
        /// <summary>
        /// Any entry here disables the whole module after the core patches, while panel failures go
        /// to _panelFailures and only drop the panel rebind.
        /// </summary>
        private readonly List<string> _failures = new List<string>();
        private readonly List<string> _panelFailures = new List<string>();
        /// <summary>
        /// Counts successful patches across all three Harmony instances; the "active" log line
        /// prints it before the panel and param patches add to it.
        /// </summary>
        private int _patched;
        private string _storePath;
        private bool _bindPanel;
        private bool _bindParams;
        private ManualLogSource _log;

        public override void BindConfig(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(
                "MorphStore", "Enabled", true,
                "On-demand materialization of morphs from the pre-built cold store (taltedex-cache\\morphstore.bin, produced by store-builder). Disabling returns the morphs to VaM.");
            ConfigEntry<string> path = config.Bind(
                "MorphStore", "StorePath", "",
                "Store path. Empty = <VaM>\\taltedex-cache\\morphstore.bin.");
            ConfigEntry<bool> bindPanel = config.Bind(
                "MorphStore", "BindPanel", true,
                "Rebind the morphs panel (GenerateDAZMorphsControlUI) to the store: list/filter/paginate the ~49,800 morphs without mass-materializing them (materialization per visible row). Disabling returns the panel to native (it will only show the live morphs).");
            ConfigEntry<bool> bindParams = config.Bind(
                "MorphStore", "BindParams", true,
                "Rebind the geometry storable's float param API to the store: on a miss of GetFloatJSONParam(\"morph: X\"), materialize and register the morph on demand. Fixes morphs animated by a plugin (Timeline...) but absent from the scene's static values — otherwise not found (« Atom does not have a param 'geometry/morph: X' »).");
            ConfigEntry<int> maxResults = config.Bind(
                "MorphStore.Panel", "MaxResults", 100,
                "Size of the SLIDING WINDOW: max morphs laid out in the panel at once (the lever that bounds everything: pages, allocations, materializations). The catalog stays fully navigable via the < / > buttons that slide the window page by page. 0 = unlimited (not recommended: lays out the whole catalog).");
            ConfigEntry<bool> defaultActive = config.Bind(
                "MorphStore.Panel", "DefaultToActiveOnOpen", true,
                "On each panel opening, automatically check the native filter « Only Show Active » (active morphs are already live: instant opening, 0 materialization). Set to false to reopen on the last filter state.");
            // Copied into statics here, so a changed config value takes effect only when
            // BindConfig runs again.
            MaxResults = maxResults.Value;
            DefaultToActiveOnOpen = defaultActive.Value;

            _storePath = path.Value;
            _bindPanel = bindPanel.Value;
            _bindParams = bindParams.Value;
            Enabled = enabled.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            _log = log;
            Log.Init(log);
            // Recorded before any patch is installed, so every Resolve reached through the patched
            // getters is compared against this thread.
            LazyBank.CaptureMainThread();

            string storePath = string.IsNullOrEmpty(_storePath)
                ? MorphStoreReader.DefaultPath
                : _storePath;

            Store = new MorphStoreReader();
            // Nothing is patched yet at this point, so returning on failure leaves the banks on
            // their native loading path.
            if (!Store.Load(storePath))
            {
                _log.LogError(
                    "[MorphStore] store not found or empty (" + storePath
                    + ") — DISABLED (we do not empty the banks without being able to repopulate them). Run store-builder first.");
                Store = null;
                SelfDisabled = true;
                return;
            }

            _log.LogInfo(string.Format(
                "[MorphStore] store loaded — {0} morphs. Signature {1}.",
                Store.TotalRows, Store.Signature));

            // Core patches only; UnpatchSelf on this instance removes these without affecting the
            // panel or param instances.
            _harmony = new Harmony(Guid);

            Type bankType = typeof(DAZMorphBank);

            // Skip: the original loads the ~49,000 morphs at Awake.
            // We ignore them: they will only be materialized on demand.
            PatchSkip(bankType, "RefreshPackageMorphs");
            // Both refresh methods return bool and take no arguments, so the skip prefix can set
            // their result to false and stop the original body from running.
            PatchSkip(bankType, "RefreshRuntimeMorphs");

            // On-demand materialization of missing morphs.
            PatchGetter(bankType, "GetMorph", "GetMorphPostfix");
            // Postfixes rather than prefixes: the original lookup runs first, and the store is
            // consulted only when it returns null.
            PatchGetter(bankType, "GetMorphByUid", "GetMorphByUidPostfix");
            PatchGetter(bankType, "GetMorphByDisplayName", "GetMorphByDisplayNamePostfix");

            foreach (string f in _failures)
            {
                _log.LogError("  FAILED: " + f);
            }

            // All-or-nothing: with some patches missing, the refresh skip and the getter fallback
            // could be out of step, so every core patch is removed and the refresh methods load
            // natively again.
            if (_failures.Count > 0)
            {
                _log.LogError("[MorphStore] incomplete patch — DISABLED to avoid corrupting the banks.");
                _harmony.UnpatchSelf();
                Store = null;
                // The core no longer skips the store's scan — the mass-materialization reappears.
                SelfDisabled = true;
                return;
            }

            _log.LogInfo(string.Format(
                "[MorphStore] active. {0} patches, 0 failures.", _patched));

            // Panel rebind
            if (_bindPanel)
            {
                // The try keeps any exception from the panel rebind away from the core patches,
                // which are already live at this point.
                try
                {
                    if (!PanelBind.Ready)
                    {
                        _log.LogWarning("[MorphStore] panel rebind UNAVAILABLE (reflective target missing) — the panel stays native (will only show live morphs).");
                    }
                    else
                    {
                        PatchPanel();
                    }
                }
                catch (Exception e)
                {
                    _log.LogError("[MorphStore] panel rebind abandoned (" + e.Message + ") — core intact.");
                    // Unpatch errors are swallowed because the panel is being abandoned anyway;
                    // BindPanel is forced back to false so nothing treats the panel as bound.
                    if (_panelHarmony != null) { try { _panelHarmony.UnpatchSelf(); } catch { } _panelHarmony = null; }
                    BindPanel = false;
                }
            }

            // Rebind of the geometry storable's parameter API (morphs animated
            // by a plugin — Timeline — but absent from the scene's static
            // values become resolvable, see GeometryParamBind).
            if (_bindParams)
            {
                // Same isolation as the panel rebind: an exception here only drops the param
                // rebind.
                try
                {
                    if (!GeometryParamBind.Ready)
                    {
                        _log.LogWarning("[MorphStore] param API rebind UNAVAILABLE (reflective target missing) — morphs animated outside the scene's static values will stay unresolvable.");
                    }
                    else
                    {
                        PatchParams();
                    }
                }
                catch (Exception e)
                {
                    _log.LogError("[MorphStore] param API rebind abandoned (" + e.Message + ") — core intact.");
                    if (_paramHarmony != null) { try { _paramHarmony.UnpatchSelf(); } catch { } _paramHarmony = null; }
                }
            }
        }

        private void PatchParams()
        {
            _paramHarmony = new Harmony("vambooster.morphstore.geombind");
            // The explicit string[] signature picks the single-string overload; a null result
            // means that overload is absent and the rebind is skipped with a warning.
            MethodInfo target = AccessTools.Method(
                typeof(JSONStorable), "GetFloatJSONParam", new[] { typeof(string) });
            if (target == null)
            {
                _log.LogWarning("[MorphStore] JSONStorable.GetFloatJSONParam not found — param API rebind abandoned.");
                return;
            }
            HarmonyMethod post = new HarmonyMethod(AccessTools.Method(
                typeof(GeometryParamBind), "GetFloatJSONParamPostfix"));
            _paramHarmony.Patch(target, postfix: post);
            _patched++;
            _log.LogInfo("[MorphStore] geometry param API rebind active (on-demand materialization on GetFloatJSONParam).");
        }

        private void PatchPanel()
        {
            _panelHarmony = new Harmony("vambooster.morphstore.panel");
            Type t = typeof(GenerateDAZMorphsControlUI);
            // PatchOn records failures in _panelFailures, so a missing panel method never reaches
            // the core failure list.
            PatchOn(_panelHarmony, t, "OnEnable", Type.EmptyTypes, null, "OnEnablePostfix");
            PatchOn(_panelHarmony, t, "ResyncMorphs", Type.EmptyTypes, null, "ResyncMorphsPostfix");
            PatchOn(_panelHarmony, t, "SetCategoryFromString", new[] { typeof(string) }, "SetCategoryFromStringPrefix", null);
            PatchOn(_panelHarmony, t, "InstantiateControl", new[] { typeof(Transform), typeof(int) }, "InstantiateControlPrefix", null);
            PatchOn(_panelHarmony, t, "ZeroShown", Type.EmptyTypes, "ZeroShownPrefix", null);
            PatchOn(_panelHarmony, t, "DefaultShown", Type.EmptyTypes, "DefaultShownPrefix", null);

            foreach (string f in _panelFailures)
            {
                _log.LogError("  FAILED panel: " + f);
            }

            // A partial panel patch is fully undone and BindPanel stays false, so the panel is
            // either entirely native or entirely bound.
            if (_panelFailures.Count > 0)
            {
                _log.LogWarning("[MorphStore] panel rebind incomplete — panel DISABLED (core intact).");
                _panelHarmony.UnpatchSelf();
                _panelHarmony = null;
                return;
            }

            BindPanel = true;
            _log.LogInfo("[MorphStore] panel rebind active (list/filter/pagination from the store).");
        }

        /// <summary>Patch par type non générique (on cible GenerateDAZMorphsControlUI, pas de SuperController).</summary>
        private void PatchOn(Harmony harmony, Type target, string method, Type[] args, string prefix, string postfix)
        {
            string label = target.Name + "." + method;
            try
            {
                // Passing the argument types selects one exact overload; when nothing matches,
                // AccessTools returns null and the method is logged as not found instead of
                // throwing.
                MethodInfo m = AccessTools.Method(target, method, args);
                if (m == null)
                {
                    _panelFailures.Add(label + " : methode introuvable");
                    return;
                }
                // A null prefix or postfix name yields a null HarmonyMethod, which Patch treats as
                // "no patch of that kind".
                HarmonyMethod hp = prefix == null ? null : new HarmonyMethod(
                    AccessTools.Method(typeof(PanelBind), prefix));
                HarmonyMethod ho = postfix == null ? null : new HarmonyMethod(
                    AccessTools.Method(typeof(PanelBind), postfix));
                harmony.Patch(m, prefix: hp, postfix: ho);
                _patched++;
            }
            catch (Exception e)
            {
                _panelFailures.Add(label + " : " + e.Message);
            }
        }

        private void PatchSkip(Type target, string method)
        {
            // Type.EmptyTypes matches only the parameterless overload of each refresh method.
            Patch(target, method, Type.EmptyTypes,
                new HarmonyMethod(AccessTools.Method(typeof(SkipPatches), "SkipAndReturnFalse")),
                null);
        }

        private void PatchGetter(Type target, string method, string postfixName)
        {
            HarmonyMethod post = new HarmonyMethod(
                AccessTools.Method(typeof(GetterPatches), postfixName));
            // Store resolution BEFORE the missing-morph traces.
            post.before = new[] { "vambooster.probe" };
            // All three getters are matched by their single string parameter, which the postfixes
            // receive by name.
            Patch(target, method, new[] { typeof(string) }, null, post);
        }

        private void Patch(Type target, string method, Type[] args, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            string label = target.Name + "." + method;
            try
            {
                MethodInfo m = AccessTools.Method(target, method, args);
                if (m == null)
                {
                    _failures.Add(label + " : methode introuvable");
                    return;
                }
                _harmony.Patch(m, prefix: prefix, postfix: postfix);
                _patched++;
            }
            catch (Exception e)
            {
                _failures.Add(label + " : " + e.Message);
            }
        }

        /// <summary>
        /// The five failure counters are summed only for the warning line; a run with no failures
        /// prints just the two info lines.
        /// </summary>
        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format(
                "[MorphStore] {0} morphs materialized, {1} misses, {2} formula cycles, {3} params bound on demand.",
                LazyBank.Materialized, LazyBank.Misses, LazyBank.Cycles, GeometryParamBind.Bound));
            log.LogInfo(string.Format(
                "[MorphStore] {0} lookups served by an already-live morph (duplicates avoided), {1} materializations refused off the main thread, {2} uid misses belonging to another bank (normal).",
                LazyBank.Reused, LazyBank.OffThreadRefusals, LazyBank.MissesOtherBank));
            long fails = LazyBank.FailNoFile + LazyBank.FailNoDeltas + LazyBank.FailNoJson
                       + LazyBank.FailRejected + LazyBank.FailException;
            if (fails > 0)
            {
                log.LogWarning(string.Format(
                    "  materialization FAILURES: {0} (file {1}, deltas {2}, json {3}, rejected {4}, exception {5})",
                    fails, LazyBank.FailNoFile, LazyBank.FailNoDeltas, LazyBank.FailNoJson,
                    LazyBank.FailRejected, LazyBank.FailException));
            }
        }
    }

    /// <summary>Actual override (return false): the original loading is skipped.</summary>
    internal static class SkipPatches
    {
        /// <summary>
        /// __result is the bool return of the refresh method; setting it to false and returning
        /// false from the prefix makes callers see false while the original body never runs.
        /// </summary>
        public static bool SkipAndReturnFalse(ref bool __result)
        {
            __result = false;
            return false; // We do NOT execute the original loading.
        }
    }

    /// <summary>
    /// Postfix ONLY (no prefix): the DAZMorphBank.GetMorph* methods are called at high
    /// frequency; the store lookup must run only on a confirmed miss.
    /// </summary>
    internal static class GetterPatches
    {
        /// <summary>
        /// On a hit the cost is one null check; on a miss the name goes to Resolve, which itself
        /// returns null when the store has no entry, so callers still see the usual null.
        /// </summary>
        public static void GetMorphPostfix(DAZMorphBank __instance, string morphName, ref DAZMorph __result)
        {
            if (__result != null)
            {
                return;
            }
            __result = LazyBank.Resolve(__instance, morphName, LazyBank.Key.Name);
        }

        public static void GetMorphByUidPostfix(DAZMorphBank __instance, string uid, ref DAZMorph __result)
        {
            if (__result != null)
            {
                return;
            }
            __result = LazyBank.Resolve(__instance, uid, LazyBank.Key.Uid);
        }

        public static void GetMorphByDisplayNamePostfix(DAZMorphBank __instance, string morphDisplayName, ref DAZMorph __result)
        {
            if (__result != null)
            {
                return;
            }
            __result = LazyBank.Resolve(__instance, morphDisplayName, LazyBank.Key.DisplayName);
        }
    }

    /// <summary>
    /// Static wrapper so LazyBank can log without holding a logger; messages sent before Init are
    /// dropped rather than throwing.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
    }
}
