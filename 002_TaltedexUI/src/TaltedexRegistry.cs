/*
 * Builds the Configuration view's model from BepInEx's list of loaded plugins. It makes one
 * PluginRow per plugin, sorted with the optimization, UI and log plugins first, and builds option
 * groups from those three plugins' config files. Each boolean entry is wrapped in a Switch that
 * remembers the value it had when the Switch was created, so a restart-bound change is reported as
 * pending until it is set back. Switches are cached by config path, section and key, so a rebuild
 * keeps that first value. EnsureBuilt rebuilds on every call until the optimization group has
 * rows, and ReadRuntimeState reads the optimization plugin's instance by reflection to tag module
 * rows as started or self-disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Taltedex.UI
{
    // Discovery and configuration plumbing for the Configuration view.
    internal static class TaltedexRegistry
    {
        internal const string OptimizationGuid = "taltedex.optimization";
        internal const string UiGuid = "taltedex.ui";
        internal const string LogGuid = "taltedex.log";

        private const string GeneralSection = "General";
        private const string EnabledKey = "Enabled";

        internal sealed class Switch
        {
            private readonly ConfigEntry<bool> _entry;
            private readonly bool _bootValue;

            internal Switch(ConfigEntry<bool> entry, bool requiresRestart)
            {
                _entry = entry;
                // The value is captured once, at construction, and is false when no entry exists.
                _bootValue = entry != null && entry.Value;
                RequiresRestart = requiresRestart;
            }

            internal bool Available { get { return _entry != null; } }

            // A switch that requires a restart is flagged "applies at next
            // startup" until the value is back where it started.
            internal bool RequiresRestart { get; private set; }

            /// <summary>
            /// An unavailable switch reads as off.
            /// </summary>
            internal bool Value { get { return _entry != null && _entry.Value; } }

            internal bool Pending
            {
                // Only restart-bound switches can be pending. For example, a boot value of true
                // set to false is pending, and setting it back to true clears it.
                get { return _entry != null && RequiresRestart && _entry.Value != _bootValue; }
            }

            // Flipping back to the startup state clears the pending flag.
            internal void Set(bool value)
            {
                // Nothing is written when the value is already the one requested.
                if (_entry != null && _entry.Value != value)
                {
                    _entry.Value = value;
                }
            }
        }

        internal sealed class PluginRow
        {
            public string Guid;
            public string Name;
            public string Version;
            public string FileName;
            public bool IsTaltedex;
            public Switch Toggle;
        }

        internal sealed class OptionRow
        {
            public string Label;
            public string Summary;
            public Switch Toggle;
            public string Runtime = string.Empty;
        }

        internal sealed class OptionGroup
        {
            public string Heading;
            public string Guid;
            public readonly List<OptionRow> Rows = new List<OptionRow>();
        }

        private static readonly List<PluginRow> PluginsList = new List<PluginRow>();
        private static readonly List<OptionGroup> GroupsList = new List<OptionGroup>();
        private static string _optimizationConfigPath = string.Empty;
        /// <summary>
        /// Stays false while the registry is incomplete or a build threw, so EnsureBuilt tries
        /// again on its next call.
        /// </summary>
        private static bool _built;

        // Switches keyed "<path>|<section>|<key>", so a rebuild reuses the
        // switch (and its boot value) created for the same entry.
        private static readonly Dictionary<string, Switch> SwitchCache =
            new Dictionary<string, Switch>(StringComparer.Ordinal);

        internal static List<PluginRow> Plugins { get { return PluginsList; } }
        internal static List<OptionGroup> Groups { get { return GroupsList; } }
        internal static string OptimizationConfigPath { get { return _optimizationConfigPath; } }

        // False until the optimization group has been found with at least one
        // module row; until then EnsureBuilt keeps rebuilding.
        internal static bool Complete
        {
            get
            {
                for (int i = 0; i < GroupsList.Count; i++)
                {
                    if (GroupsList[i].Guid == OptimizationGuid && GroupsList[i].Rows.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal static bool VersionMismatch()
        {
            string seen = null;
            for (int i = 0; i < PluginsList.Count; i++)
            {
                PluginRow row = PluginsList[i];
                // Only Taltedex rows with a version string take part. For example, "1.2.0" and
                // "1.3.0" side by side return true, and a single Taltedex plugin never does.
                if (!row.IsTaltedex || string.IsNullOrEmpty(row.Version))
                {
                    continue;
                }
                if (seen == null)
                {
                    seen = row.Version;
                }
                else if (seen != row.Version)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Option groups never contain General/Enabled entries, and plugin rows bind only
        /// General/Enabled, so no switch is counted twice.
        /// </summary>
        internal static int PendingCount()
        {
            int pending = 0;
            for (int g = 0; g < GroupsList.Count; g++)
            {
                List<OptionRow> rows = GroupsList[g].Rows;
                for (int r = 0; r < rows.Count; r++)
                {
                    if (rows[r].Toggle != null && rows[r].Toggle.Pending)
                    {
                        pending++;
                    }
                }
            }
            for (int p = 0; p < PluginsList.Count; p++)
            {
                if (PluginsList[p].Toggle != null && PluginsList[p].Toggle.Pending)
                {
                    pending++;
                }
            }
            return pending;
        }

        // Never throws: a broken discovery must not stop the menu opening.
        internal static void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }
            try
            {
                Build();
                // A build that succeeds but finds no optimization rows leaves _built false, so the
                // next menu opening rebuilds.
                _built = Complete;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("Control panel: plugin registry unavailable (" + ex.Message + ")");
                }
            }
        }

        private static void Build()
        {
            // Both lists are emptied first, so a rebuild replaces rows instead of appending to
            // them.
            PluginsList.Clear();
            GroupsList.Clear();

            ConfigFile optimizationConfig = null;
            ConfigFile uiConfig = null;
            ConfigFile logConfig = null;
            object optimizationInstance = null;

            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
            {
                PluginInfo info = pair.Value;
                if (info == null || info.Metadata == null)
                {
                    continue;
                }
                string guid = info.Metadata.GUID ?? string.Empty;
                // The Taltedex prefix test ignores case, but the comparisons against the three
                // known GUIDs below are exact.
                bool isTaltedex = guid.StartsWith("taltedex.", StringComparison.OrdinalIgnoreCase);
                // A plugin without an instance has no config, so it gets no toggle and cannot
                // supply an option group.
                ConfigFile config = info.Instance != null ? info.Instance.Config : null;

                if (guid == OptimizationGuid)
                {
                    optimizationConfig = config;
                    optimizationInstance = info.Instance;
                    _optimizationConfigPath = config != null ? config.ConfigFilePath : string.Empty;
                }
                else if (guid == UiGuid)
                {
                    uiConfig = config;
                }
                else if (guid == LogGuid)
                {
                    logConfig = config;
                }

                PluginsList.Add(new PluginRow
                {
                    Guid = guid,
                    Name = info.Metadata.Name ?? guid,
                    Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "?",
                    FileName = FileNameOf(info.Location),
                    IsTaltedex = isTaltedex,
                    // Taltedex' own plugins other than the UI are switchable here,
                    // everything else is shown only.
                    Toggle = (isTaltedex && guid != UiGuid)
                        ? BindSwitch(config, GeneralSection, EnabledKey, true)
                        : null
                });
            }

            PluginsList.Sort(ComparePluginRows);

            // Groups are added in a fixed order, optimization then interface then probe options,
            // and each appears only when its plugin was found with a config.
            if (optimizationConfig != null)
            {
                GroupsList.Add(BuildModuleGroup(optimizationConfig));
                // The module group was just appended, so it is the last entry.
                int moduleIndex = GroupsList.Count - 1;
                ReadRuntimeState(optimizationInstance, GroupsList[moduleIndex]);
            }
            if (uiConfig != null)
            {
                GroupsList.Add(BuildOptionGroup("INTERFACE OPTIONS", UiGuid, uiConfig));
            }
            if (logConfig != null)
            {
                GroupsList.Add(BuildOptionGroup("PROBE OPTIONS", LogGuid, logConfig));
            }
        }

        // One row per module section holding an Enabled boolean; General and
        // dotted sections are skipped.
        private static OptionGroup BuildModuleGroup(ConfigFile config)
        {
            OptionGroup group = new OptionGroup { Heading = "OPTIMIZATION MODULES", Guid = OptimizationGuid };
            List<string> seen = new List<string>();
            foreach (ConfigDefinition definition in config.Keys)
            {
                // Only keys named Enabled count. Their section names become the module labels, and
                // the first match per section wins.
                if (definition == null || definition.Key != EnabledKey)
                {
                    continue;
                }
                string section = definition.Section ?? string.Empty;
                if (section.Length == 0 || section == GeneralSection || section.IndexOf('.') >= 0)
                {
                    continue;
                }
                if (seen.Contains(section))
                {
                    continue;
                }
                seen.Add(section);
                // A section whose Enabled entry is not a boolean is marked seen but gets no row.
                ConfigEntry<bool> entry = BoolEntry(config, definition);
                if (entry == null)
                {
                    continue;
                }
                group.Rows.Add(new OptionRow
                {
                    Label = section,
                    Summary = FirstSentence(entry.Description != null ? entry.Description.Description : null),
                    Toggle = CachedSwitch(config.ConfigFilePath, section, EnabledKey, entry, true)
                });
            }
            group.Rows.Sort(CompareRows);
            return group;
        }

        private static OptionGroup BuildOptionGroup(string heading, string guid, ConfigFile config)
        {
            OptionGroup group = new OptionGroup { Heading = heading, Guid = guid };
            foreach (ConfigDefinition definition in config.Keys)
            {
                if (definition == null)
                {
                    continue;
                }
                string section = definition.Section ?? string.Empty;
                string key = definition.Key ?? string.Empty;
                // The plugin's own General/Enabled is left out here because its plugin row already
                // carries that switch.
                if (section == GeneralSection && key == EnabledKey)
                {
                    continue;
                }
                // Only boolean entries become rows; every other type of entry is skipped.
                ConfigEntry<bool> entry = BoolEntry(config, definition);
                if (entry == null)
                {
                    continue;
                }
                group.Rows.Add(new OptionRow
                {
                    Label = section == GeneralSection ? key : (section + "/" + key),
                    Summary = FirstSentence(entry.Description != null ? entry.Description.Description : null),
                    Toggle = CachedSwitch(config.ConfigFilePath, section, key, entry, RequiresRestart(guid, section, key))
                });
            }
            group.Rows.Sort(CompareRows);
            return group;
        }

        // Every probe switch takes effect at the next boot; of the UI's own
        // options only the listed ones do.
        private static readonly string[] UiRestartKeys = new string[]
        {
            "PluginPanel/Enabled"
        };

        /// <summary>
        /// Probe options always return true. UI options return true only when "Section/Key" is
        /// listed in UiRestartKeys, compared exactly. Any other GUID returns true.
        /// </summary>
        private static bool RequiresRestart(string guid, string section, string key)
        {
            if (guid == LogGuid)
            {
                return true;
            }
            if (guid == UiGuid)
            {
                string path = section + "/" + key;
                for (int i = 0; i < UiRestartKeys.Length; i++)
                {
                    if (string.Equals(UiRestartKeys[i], path, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        private static int CompareRows(OptionRow a, OptionRow b)
        {
            // Rows are sorted by label, ignoring case.
            return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        }

        // Marks modules that are loaded but not running although enabled.
        // Read-only reflection over the orchestrator's module list and started set.
        private static void ReadRuntimeState(object orchestrator, OptionGroup group)
        {
            if (orchestrator == null || group == null)
            {
                return;
            }
            try
            {
                Type orchestratorType = orchestrator.GetType();
                List<string> started = new List<string>();
                // Reads the instance's non-public _started and _modules fields. A missing field
                // leaves its list empty instead of failing.
                CollectModuleNames(orchestratorType.GetField("_started", BindingFlags.Instance | BindingFlags.NonPublic), orchestrator, started);
                List<string> loaded = new List<string>();
                CollectModuleNames(orchestratorType.GetField("_modules", BindingFlags.Instance | BindingFlags.NonPublic), orchestrator, loaded);
                if (loaded.Count == 0)
                {
                    // Without any loaded names nothing can be matched, so every Runtime stays
                    // empty.
                    return;
                }
                for (int i = 0; i < group.Rows.Count; i++)
                {
                    OptionRow row = group.Rows[i];
                    string registered = MatchName(loaded, row.Label);
                    if (registered == null)
                    {
                        continue;
                    }
                    // A started module shows "started". An enabled module that is loaded but not
                    // started shows "self-disabled". A disabled or unmatched module keeps an empty
                    // Runtime.
                    if (started.Contains(registered))
                    {
                        row.Runtime = "started";
                    }
                    else if (row.Toggle != null && row.Toggle.Value)
                    {
                        row.Runtime = "self-disabled";
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("Control panel: runtime module state unavailable (" + ex.Message + ")");
                }
            }
        }

        private static void CollectModuleNames(FieldInfo field, object owner, List<string> into)
        {
            if (field == null)
            {
                return;
            }
            IEnumerable enumerable = field.GetValue(owner) as IEnumerable;
            if (enumerable == null)
            {
                return;
            }
            foreach (object item in enumerable)
            {
                if (item == null)
                {
                    continue;
                }
                // Each item's Name is read by reflection, public or not. Items without a non-empty
                // string name are skipped.
                PropertyInfo name = item.GetType().GetProperty("Name",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                string value = name != null ? name.GetValue(item, null) as string : null;
                if (!string.IsNullOrEmpty(value))
                {
                    into.Add(value);
                }
            }
        }

        // A registered module name can differ slightly from its config section.
        private static string MatchName(List<string> names, string section)
        {
            // An exact match that ignores case is tried first, then a prefix match in either
            // direction, and the first name in list order wins. For example, section "Physics"
            // matches "PhysicsModule" when no name equals "Physics".
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], section, StringComparison.OrdinalIgnoreCase))
                {
                    return names[i];
                }
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (names[i].StartsWith(section, StringComparison.OrdinalIgnoreCase)
                    || section.StartsWith(names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return names[i];
                }
            }
            return null;
        }

        private static Switch BindSwitch(ConfigFile config, string section, string key, bool requiresRestart)
        {
            ConfigEntry<bool> entry = BoolEntry(config, new ConfigDefinition(section, key));
            return entry != null ? CachedSwitch(config.ConfigFilePath, section, key, entry, requiresRestart) : null;
        }

        private static ConfigEntry<bool> BoolEntry(ConfigFile config, ConfigDefinition definition)
        {
            if (config == null || definition == null || !config.ContainsKey(definition))
            {
                return null;
            }
            // Returns null when the entry is missing or is not a boolean.
            return config[definition] as ConfigEntry<bool>;
        }

        private static Switch CachedSwitch(string configPath, string section, string key, ConfigEntry<bool> entry, bool requiresRestart)
        {
            // The first call for a key wins. A later call with a different entry or restart flag
            // gets the cached switch unchanged, and its boot value is kept.
            string cacheKey = configPath + "|" + section + "|" + key;
            Switch cached;
            if (SwitchCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }
            cached = new Switch(entry, requiresRestart);
            SwitchCache[cacheKey] = cached;
            return cached;
        }

        private static int ComparePluginRows(PluginRow a, PluginRow b)
        {
            // Rank comes first, then the name ignoring case. The ranks are optimization 0, UI 1,
            // log 2, other Taltedex plugins 3, all others 4, and null rows sort last at 9.
            int rank = PluginRank(a).CompareTo(PluginRank(b));
            if (rank != 0)
            {
                return rank;
            }
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static int PluginRank(PluginRow row)
        {
            if (row == null)
            {
                return 9;
            }
            if (row.Guid == OptimizationGuid)
            {
                return 0;
            }
            if (row.Guid == UiGuid)
            {
                return 1;
            }
            if (row.Guid == LogGuid)
            {
                return 2;
            }
            return row.IsTaltedex ? 3 : 4;
        }

        private static string FirstSentence(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return string.Empty;
            }
            // Line breaks become spaces and the text is cut after the first period that is
            // followed by a space.
            string text = description.Replace('\n', ' ').Replace('\r', ' ').Trim();
            int stop = text.IndexOf(". ", StringComparison.Ordinal);
            if (stop > 0)
            {
                text = text.Substring(0, stop + 1);
            }
            const int max = 110;
            // The cap is 110 characters. Longer text keeps its first 107 characters, trimmed at
            // the end, plus "...".
            if (text.Length > max)
            {
                text = text.Substring(0, max - 3).TrimEnd() + "...";
            }
            return text;
        }

        private static string FileNameOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // Both slash kinds are treated as separators, so Windows and Unix-style paths both
            // give the bare file name.
            int cut = path.LastIndexOfAny(new[] { '/', '\\' });
            return cut >= 0 ? path.Substring(cut + 1) : path;
        }
    }
}
