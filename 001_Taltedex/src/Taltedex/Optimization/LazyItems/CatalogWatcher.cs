using System;
using System.Collections.Generic;

using UnityEngine;



namespace Taltedex.Optimization.LazyItems {
    /// <summary>
    /// Surveille les panneaux vêtements/cheveux : à chaque ouverture d'un panneau, applique
    /// LazyItemsPlugin.DefaultToActiveOnOpen (le filtre natif ShowType = Active).
    ///
    /// RegistryMode : les panneaux s'enregistrent à leur Awake (CatalogPanelHook) ;
    /// sinon le watcher les cherche lui-même de temps en temps.
    /// </summary>
    internal sealed class CatalogWatcher : MonoBehaviour {

        public static bool RegistryMode;

        private const float ScanInterval = 2f;

        private static CatalogWatcher _instance;
        // Panneau -> ouvert lors du dernier passage.
        private static readonly Dictionary<GenerateDAZDynamicSelectorUI, bool> Panels =
            new Dictionary<GenerateDAZDynamicSelectorUI, bool>();

        private float _nextScan;

        public static void Install() {
            if (_instance != null) return;
            _instance = new GameObject("Taltedex.LazyItems.CatalogWatcher").AddComponent<CatalogWatcher>();
            Log.Info("catalog watcher installed (" + (RegistryMode ? "panels register at Awake" : "periodic scan") + ")");
        }

        public static void Register(GenerateDAZDynamicSelectorUI ui) {
            if (ui != null && !Panels.ContainsKey(ui)) Panels[ui] = false;
        }

        private void Update() {
            if (!RegistryMode && Time.unscaledTime >= _nextScan) {
                _nextScan = Time.unscaledTime + ScanInterval;
                foreach (GenerateDAZDynamicSelectorUI ui in FindObjectsOfType<GenerateDAZDynamicSelectorUI>()) Register(ui);
            }
            foreach (GenerateDAZDynamicSelectorUI ui in new List<GenerateDAZDynamicSelectorUI>(Panels.Keys)) {
                if (ui == null) { Panels.Remove(ui); continue; }
                bool open = ui.gameObject.activeInHierarchy;
                if (open && !Panels[ui]) Opened(ui);
                Panels[ui] = open;
            }
        }

        private static void Opened(GenerateDAZDynamicSelectorUI ui) {
            try {
                if (LazyItemsPlugin.DefaultToActiveOnOpen && ui.showType != GenerateDAZDynamicSelectorUI.ShowType.Active)
                    ui.showType = GenerateDAZDynamicSelectorUI.ShowType.Active;
            } catch (Exception ex) {
                Log.Warn("CatalogWatcher: panel opening failed (ignored): " + ex.Message);
            }
        }
    }



    /// <summary>Postfix de GenerateDAZDynamicSelectorUI.Awake : enregistre le panneau auprès du watcher.</summary>
    internal static class CatalogPanelHook {
        public static void AwakePostfix(GenerateDAZDynamicSelectorUI __instance) {
            CatalogWatcher.Register(__instance);
        }
    }
}
