/*
 * Patches FileBrowser.UpdateFileListCache and FileBrowser.SyncDisplayed with prefixes taken by
 * name from FileBrowserBind. FileBrowserBind also supplies the Ready check and the counters that
 * LogStats prints. Enable patches nothing unless Ready is true. It then attempts both patches, and
 * if either one fails it removes every patch under this Harmony id. The browser is therefore
 * either fully patched or left as it was.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Taltedex.Optimization.SceneBrowser
{
    /// <summary>
    /// The file browser rebuilds its list cache on a thread and then re-syncs
    /// every button. This module runs the cache update on the calling thread
    /// (FileBrowserBind.UpdateFileListPrefix), shows only the current page
    /// (FileBrowserBind.SyncDisplayedPrefix), and adds the creator filter zone.
    /// </summary>
    internal sealed class SceneBrowserPlugin : TaltedexModule
    {
        /// <summary>
        /// The Harmony id. UnpatchSelf removes only patches applied under this id.
        /// </summary>
        public const string Guid = "vambooster.scenebrowser";

        private Harmony _harmony;
        private readonly List<string> _failures = new List<string>();

        public override string Name { get { return "SceneBrowser"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("SceneBrowser", "Enabled", true,
                "Rebuilds the file browser's list on the calling thread instead of a thread VaM waits for, creates " +
                "buttons for the current page only, and adds a creator filter zone beside the grid.");
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            // Checked before any Harmony instance exists, so when this check fails there is
            // nothing to undo.
            if (!FileBrowserBind.Ready)
            {
                log.LogError("[SceneBrowser] native member not found (FileBrowser changed?) — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            // The method that starts the thread running UpdateFileListCacheThreadSafe:
            // the prefix calls UpdateFileListCacheThreadSafe itself.
            Patch("UpdateFileListCache", "UpdateFileListPrefix");
            // Attempted even when the first patch failed, so the log names every target that could
            // not be patched.
            Patch("SyncDisplayed", "SyncDisplayedPrefix");

            if (_failures.Count > 0)
            {
                foreach (var f in _failures) log.LogError("[SceneBrowser]   FAILED: " + f);
                log.LogError("[SceneBrowser] incomplete patch — DISABLED (native browser intact).");
                // Removes the patch that did succeed, so the browser never runs with only one of
                // the two prefixes.
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
                SelfDisabled = true;
                return;
            }

            log.LogInfo("[SceneBrowser] active.");
        }

        private void Patch(string method, string prefixName)
        {
            try
            {
                // Type.EmptyTypes restricts the lookup to the parameterless overload. A null
                // result is recorded as a failure instead of being passed to Harmony.
                var target = AccessTools.Method(typeof(uFileBrowser.FileBrowser), method, Type.EmptyTypes);
                if (target == null)
                {
                    _failures.Add("FileBrowser." + method + ": method not found");
                    return;
                }
                // The prefix is looked up on FileBrowserBind by the name given in Enable.
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(FileBrowserBind), prefixName)));
            }
            catch (Exception ex)
            {
                // The method name is kept with the exception text so that Enable can report all
                // failures together.
                _failures.Add("FileBrowser." + method + ": " + ex.Message);
            }
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format(
                "[SceneBrowser] {0} list rebuild(s), {1} file button(s) created.",
                FileBrowserBind.Rebuilds, FileBrowserBind.ButtonsCreated));
        }
    }
}
