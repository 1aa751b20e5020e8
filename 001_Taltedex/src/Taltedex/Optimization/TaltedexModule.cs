using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Taltedex.Optimization
{
    // =======================================================================
    // The shape of a Taltedex module.
    //
    // A module wraps ONE mechanism, activates it, and reports. The plugin
    // decides what to activate and in what order: a module knows nothing
    // about the other modules.
    // =======================================================================
    internal abstract class TaltedexModule
    {
        /// <summary>
        /// Used as the prefix of every log line about the module.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>Binds the module's configuration entries. Runs BEFORE Enable,
        /// whatever the switch.</summary>
        public abstract void BindConfig(ConfigFile config);
        /// <summary>
        /// The plugin reads this right after BindConfig, so BindConfig must set it from the
        /// module's switch.
        /// </summary>
        public bool Enabled { get; protected set; }

        /// <summary>The module activated, but the mechanism it wraps is absent:
        /// it is INERT (SelfDisabled), and the plugin does not count it as
        /// started.</summary>
        public bool SelfDisabled { get; protected set; }

        /// <summary>
        /// Throwing here only skips this module. If the wrapped mechanism is absent, set
        /// SelfDisabled instead so the module is not counted.
        /// </summary>
        public abstract void Enable(ManualLogSource log, GameObject host);

        /// <summary>A line for the end-of-session summary.</summary>
        public virtual void LogStats(ManualLogSource log) { }
    }
}
