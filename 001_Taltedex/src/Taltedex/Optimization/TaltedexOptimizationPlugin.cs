/*
 * A BepInEx plugin that binds and activates a fixed list of optimization modules in array order
 * during Awake, then writes a session summary once at shutdown. Each module binds its
 * configuration first; the master switch and the module's own Enabled flag then decide whether
 * Enable runs. A failure in one module is logged without stopping the others. Only modules that
 * enabled without self-disabling join the started list, which both the startup count and the
 * summary cover.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Taltedex.Optimization.BootFix;
using Taltedex.Optimization.FileIndex;
using Taltedex.Optimization.ImageLoader;
using Taltedex.Optimization.LazyItems;
using Taltedex.Optimization.LazyPackages;
using Taltedex.Optimization.LoadGate;
using Taltedex.Optimization.Memory;
using Taltedex.Optimization.MorphStore;
using Taltedex.Optimization.RestoreFix;
using Taltedex.Optimization.SceneBrowser;
using UnityEngine;

namespace Taltedex.Optimization
{
    /// <summary>
    /// The plugin lists the Taltedex modules, activates them in order, and
    /// reports.
    /// </summary>
    [BepInPlugin(Guid, "Taltedex Optimization", Version)]
    public sealed class TaltedexOptimizationPlugin : BaseUnityPlugin
    {
        public const string Guid = "taltedex.optimization";
        public const string Version = "0.5.4";

        /// <summary>The modules, in activation order.</summary>
        private readonly TaltedexModule[] _modules =
        {
            new MorphStorePlugin(),
            new LazyItemsPlugin(),
            new RestoreFixPlugin(),
            new LazyPackagesPlugin(),
            new BootFixPlugin(),
            new ImageLoaderPlugin(),
            new LoadGatePlugin(),
            new SceneBrowserPlugin(),
            new FileIndexPlugin(),
            new MemoryFixPlugin(),
        };

        /// <summary>
        /// Holds the modules whose Enable returned without throwing and without setting
        /// SelfDisabled; read by the startup count and by WriteStats.
        /// </summary>
        private readonly List<TaltedexModule> _started = new List<TaltedexModule>();

        private void Awake()
        {
            // Bound once and read for each module; when false, every module still binds its
            // entries, but none is enabled.
            var master = Config.Bind("General", "Enabled", true,
                "Master switch of all optimization modules. false = the DLL loads but " +
                "patches nothing, VaM runs natively. Per-module switches are the " +
                "sections below. Restart VaM to apply.");

            foreach (var module in _modules)
            {
                try
                {
                    module.BindConfig(Config);          // BINDING runs whatever the switch
                }
                catch (Exception e)
                {
                    // A module whose config fails to bind is skipped entirely, since its Enabled
                    // flag may never have been set.
                    Logger.LogError("[" + module.Name + "] cannot read config — module skipped: " + e);
                    continue;
                }

                if (!master.Value || !module.Enabled)
                {
                    Logger.LogInfo("[" + module.Name + "] disabled by configuration.");
                    continue;
                }

                try
                {
                    module.Enable(Logger, gameObject);
                    if (module.SelfDisabled)
                        Logger.LogWarning("[" + module.Name + "] self-disabled (target missing) — not counted.");
                    else
                        _started.Add(module);
                }
                catch (Exception e)
                {
                    Logger.LogError("[" + module.Name + "] activation failed — module skipped, the others continue: " + e);
                }
            }

            Logger.LogInfo(string.Format(
                "Taltedex Optimization {0}: {1}/{2} modules started{3}.",
                "0.5.4 (git 6dc34776, 2026-08-03)", _started.Count, _modules.Length,
                master.Value ? string.Empty : " (master switch OFF: General.Enabled = false)"));
        }

        private bool _statsWritten;

        private void WriteStats()
        {
            // OnApplicationQuit and OnDestroy both call this, so the flag keeps the summary to a
            // single write.
            if (_statsWritten) return;
            _statsWritten = true;

            // Everything goes through BepInEx, captured into a sink that keeps a
            // copy for a session summary file.
            var lines = new List<string>();
            lines.Add("=== Taltedex Optimization 0.5.4 (git 6dc34776, 2026-08-03) — session summary ===");
            lines.Add(_started.Count + "/" + _modules.Length + " modules started.");
            lines.Add(string.Empty);

            var sink = new ManualLogSource("Taltedex-stats");
            sink.LogEvent += (sender, e) =>
            {
                // Each event from the sink is appended to the summary and logged again through the
                // plugin logger at its original level.
                string text = e.Data == null ? string.Empty : e.Data.ToString();
                lines.Add(text);
                Logger.Log(e.Level, text);
            };
            foreach (var module in _started)
            {
                // A LogStats that throws adds a failure line to the summary and the log instead of
                // ending the loop.
                try { module.LogStats(sink); }
                catch (Exception e) { var line = "[" + module.Name + "] summary failed: " + e; lines.Add(line); Logger.LogWarning(line); }
            }

            // A copy on disk.
            try
            {
                // The folder sits in the parent directory of Unity's data folder; last-session.txt
                // is overwritten at every session end.
                string dir = System.IO.Path.Combine(
                    System.IO.Directory.GetParent(UnityEngine.Application.dataPath).FullName,
                    "taltedex-cache");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "last-session.txt"), lines.ToArray());
            }
            catch (Exception e) { Logger.LogWarning("summary not written to disk (" + e.Message + ")"); }
        }

        private void OnApplicationQuit() { WriteStats(); }
        /// <summary>Also at the end of the plugin's life.</summary>
        private void OnDestroy() { WriteStats(); }
    }
}
