/*
 * Refuses a call to SuperController.Load(string) while that controller's isLoading flag is set.
 * Enable first checks that both the method and the field exist, then installs LoadPrefix as a
 * Harmony prefix. A Harmony prefix that returns false makes Harmony skip the original Load. Each
 * refusal adds to the static Refused counter, which LogStats reports. Enable also initialises the
 * shared Log helper so that the static prefix can write its warning.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Taltedex.Optimization.LoadGate
{
    /// <summary>
    /// One scene load at a time: SuperController.Load called while a load is
    /// still running would start a second load over the first one. It is
    /// refused instead, with a log line.
    /// </summary>
    internal sealed class LoadGatePlugin : TaltedexModule
    {
        public const string Guid = "vambooster.loadgate";

        /// <summary>
        /// Static because the static prefix increments it. LogStats only reads it.
        /// </summary>
        internal static long Refused;

        private Harmony _harmony;

        public override string Name { get { return "LoadGate"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("LoadGate", "Enabled", true,
                "One scene load at a time: a scene load asked for while another is still running is refused " +
                "instead of starting over the first one.");
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            Log.Init(log);

            // The lookup asks for the exact Load(string) signature, so an overload with other
            // parameters is not matched.
            MethodInfo load = AccessTools.Method(typeof(SuperController), "Load", new[] { typeof(string) });
            // isLoading is checked here because the prefix reads it directly. Without the field,
            // the gate could not tell that a load is running.
            if (load == null || AccessTools.Field(typeof(SuperController), "isLoading") == null)
            {
                log.LogError("[LoadGate] native target not found (SuperController changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            try
            {
                // Harmony binds prefix parameters by name: __instance receives the
                // SuperController, and saveName has to match the name of the original parameter.
                _harmony.Patch(load, prefix: new HarmonyMethod(AccessTools.Method(typeof(LoadGatePlugin), "LoadPrefix")));
            }
            catch (Exception ex)
            {
                log.LogError("[LoadGate] patch failed (" + ex.Message + ") — DISABLED.");
                // Removes whatever this Harmony id had applied. Any error from the removal is
                // swallowed so that the module still ends up disabled.
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }
            log.LogInfo("[LoadGate] active.");
        }

        public static bool LoadPrefix(SuperController __instance, string saveName)
        {
            // With no instance, or no load running, returning true lets the original Load run
            // unchanged.
            if (__instance == null || !__instance.isLoading) return true;
            Refused++;
            Log.Warn("[LoadGate] load of " + saveName + " refused: a scene load is already running.");
            // Skips the original Load, so the load already in progress carries on. The caller sees
            // nothing but this log line.
            return false;
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format("[LoadGate] {0} scene load(s) refused while another was running.", Refused));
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
