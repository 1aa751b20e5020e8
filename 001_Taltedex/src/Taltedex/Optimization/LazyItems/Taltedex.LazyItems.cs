/*
 * Creates clothing and hair items only when they are first looked up, instead of all at load. The
 * plugin turns SyncCustomItems into a no-op and adds postfixes to GetClothingItem and GetHairItem
 * that call LazyItems.Resolve when the native lookup returns null. Resolve searches the ItemIndex
 * of each catalog of the requested kind, then returns the item already present or builds one
 * through Materialize. Materialize clones the prefab, copies the index metadata and calls
 * Init*Items. SetActive prefixes swap a requested id for the uid of the item the getter returns.
 * If any required patch fails, the module removes its own patches and disables itself.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ICSharpCode.SharpZipLib.Zip;

using UnityEngine;
using UnityEngine.UI;

using MVR.FileManagement;



namespace Taltedex.Optimization.LazyItems {
    /// <summary>
    /// Instantiation à la demande des objets vêtements/cheveux.
    ///
    /// Ce module s'appuie sur ItemIndex, qui fournit les métadonnées des objets du
    /// catalogue sans en instancier un seul.
    ///
    /// Le sélecteur de personnage range ses objets dans deux dictionnaires :
    /// _hairItemById et _clothingItemById. FindExisting n'y fait que regarder ;
    /// Resolve crée l'objet manquant à partir de l'index.
    /// </summary>
    internal static class LazyItems {

        /// <summary>
        /// Counted in Resolve and read by LogStats; they keep counting after their log messages
        /// stop.
        /// </summary>
        internal static long Materialized;
        internal static long Misses;
        internal static long Failures;
        internal static long Unfindable;

        /// <summary>
        /// Each kind of log message is written at most this many times. The post-increment compares
        /// first, so counts 0 through 9 log and the eleventh event is silent.
        /// </summary>
        private const int MaxReported = 10;
        private static int _reportedOk;
        private static int _reportedMiss;
        private static int _reportedFail;
        private static int _reportedUnfindable;

        /// <summary>Vrai pendant une résolution en cours sur ce thread.</summary>
        [ThreadStatic]
        private static bool _busy;

        // =================================================================
        // SONDEUR
        // =================================================================

        /// <summary>Cherche l'objet sans jamais le créer.</summary>
        public static DAZDynamicItem FindExisting(DAZCharacterSelector sel, string uid, bool hair) {
            // Looks only at the selector's private uid dictionaries, read through the field
            // references below. It matches exact dictionary keys and returns null on any
            // exception.
            if (sel == null || string.IsNullOrEmpty(uid)) return null;
            try {
                if (hair) {
                    Dictionary<string, DAZHairGroup> hairById = HairById(sel);
                    DAZHairGroup h;
                    return (hairById != null && hairById.TryGetValue(uid, out h)) ? h : null;
                }
                Dictionary<string, DAZClothingItem> clothingById = ClothingById(sel);
                DAZClothingItem c;
                return (clothingById != null && clothingById.TryGetValue(uid, out c)) ? c : null;
            } catch (Exception) { return null; }
        }

        // =================================================================
        // RÉSOLUTION
        // =================================================================

        /// <summary>
        /// Renvoie l'objet de ce nom, en le créant s'il est du catalogue mais pas encore présent.
        /// Renvoie null si le nom est absent de l'index, ou si une résolution est déjà en cours.
        /// </summary>
        public static DAZDynamicItem Resolve(DAZCharacterSelector sel, string key, bool hair) {
            if (sel == null || string.IsNullOrEmpty(key)) return null;
            // Resolve calls GetHairItem or GetClothingItem itself below, and those are patched to
            // call Resolve. This per-thread flag makes such a nested call return null instead of
            // recursing.
            if (_busy) return null;             // matérialisation déjà en cours (cf. _busy)
            _busy = true;
            try {
                // Catalogs are tried in array order, female before male for each kind. For
                // example, a clothing key indexed under both the female and male folders resolves
                // to the female entry.
                foreach (Catalog cat in Catalogs) {
                    if (cat.IsHair != hair) continue;

                    ItemIndex.Entry e = ItemIndex.For(cat.SearchPath).Find(key);
                    if (e == null) continue;

                    // Déjà créé : on le renvoie plutôt que d'en fabriquer une copie de plus.
                    DAZDynamicItem existing = FindExisting(sel, e.Uid, hair);
                    // An item already registered under the entry's uid is returned, so repeated
                    // lookups by a different key do not build copies.
                    if (existing != null) return existing;

                    DAZDynamicItem made = Materialize(sel, cat, e);
                    if (made != null) {
                        Materialized++;
                        if (_reportedOk++ < MaxReported)
                            Log.Info("item materialized on demand: " + e.Uid);

                        // Vérifie que l'objet fabriqué répond sous la clé demandée.
                        if (key == e.Uid || key == e.InternalUid || key == e.BackupId) {
                            // Inside this call the postfix's Resolve hits _busy and returns null,
                            // so only the selector's own lookup decides whether the item is found.
                            bool found = hair ? (sel.GetHairItem(key) != null)
                                              : (sel.GetClothingItem(key) != null);
                            if (!found) {
                                Unfindable++;
                                if (_reportedUnfindable++ < MaxReported)
                                    Log.Warn("item built but NOT FOUND under the requested key: " + key
                                        + "  (uid=" + e.Uid + ", internalUid=" + e.InternalUid
                                        + ", backupId=" + e.BackupId + ")");
                            }
                        }
                    } else {
                        Failures++;
                        if (_reportedFail++ < MaxReported)
                            Log.Warn("item materialization FAILED: " + e.Uid);
                    }
                    // Returns after the first catalog that has an entry, even when building
                    // failed; later catalogs are not tried.
                    return made;
                }
                // Reached only when no catalog of the requested kind had an entry for the key.
                Misses++;
                if (_reportedMiss++ < MaxReported)
                    Log.Warn("item without index entry: " + key + (hair ? "  (hair)" : "  (clothing)"));
                return null;
            } finally { _busy = false; }
        }

        // =================================================================
        // CRÉATION
        // =================================================================

        /// <summary>
        /// Duplique le prefab, le range dans le conteneur de son genre, règle
        /// uid/backupId/internalUid et les autres métadonnées de l'index, puis
        /// appelle Init*Items() pour l'enregistrer.
        /// </summary>
        private static DAZDynamicItem Materialize(DAZCharacterSelector sel, Catalog cat, ItemIndex.Entry e) {
            try {
                Transform prefab = cat.IsHair ? sel.dynamicHairItemPrefab : sel.dynamicClothingItemPrefab;
                Transform container = Container(sel, cat);
                // Without a prefab or a container nothing is created and Resolve counts a failure.
                if (prefab == null || container == null) return null;

                // Strips the "(Clone)" suffix that Unity appends to instantiated objects.
                Transform t = UnityEngine.Object.Instantiate(prefab);
                t.name = t.name.Replace("(Clone)", string.Empty);
                // The clone is left inactive; nothing in this method activates it.
                t.gameObject.SetActive(false);
                // Assigning parent keeps the world pose, so the local position, rotation and scale
                // are reset afterwards to place the clone at the container's origin.
                t.parent = container;
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;

                DAZDynamicItem item = t.GetComponent<DAZDynamicItem>();
                if (item == null) {
                    // A prefab without a DAZDynamicItem component yields no item; the clone is
                    // destroyed so it does not stay under the container.
                    UnityEngine.Object.Destroy(t.gameObject);
                    return null;
                }

                item.containingAtom = sel.containingAtom;
                item.UIbucket = sel.customUIBucket;
                item.gender = cat.Gender;
                item.uid = e.Uid;
                item.backupId = e.BackupId;
                item.internalUid = e.InternalUid;
                item.displayName = e.DisplayName;
                item.creatorName = e.CreatorName;
                item.packageUid = e.PackageUid;
                item.packageLicense = e.PackageLicense;
                item.isLatestVersion = e.IsLatestVersion;
                // An index version of -1 means none and gives an empty string; version 3 gives
                // "v3".
                item.version = e.Version != -1 ? "v" + e.Version.ToString() : string.Empty;
                // When the index has no tags or no real-item flag, the values already on the
                // prefab are kept.
                if (e.Tags != null) item.tags = e.Tags;
                if (e.HasIsRealItem) item.isRealItem = e.IsRealItem;

                // La peau doit correspondre au genre de l'objet : sinon on prend
                // celle du personnage de substitution de ce genre.
                DAZCharacter c = SelectedCharacter(sel);
                // With no selected character the prefab's skin is left unchanged. A male item on a
                // female character takes the male placeholder's skin, and the reverse takes the
                // female one. Every other case uses the character's own skin.
                if (c != null) {
                    if (item.gender == DAZDynamicItem.Gender.MALE && !c.isMale) {
                        if (sel.malePlaceholderCharacter != null)
                            item.skin = sel.malePlaceholderCharacter.skin;
                    } else if (item.gender == DAZDynamicItem.Gender.FEMALE && c.isMale) {
                        if (sel.femalePlaceholderCharacter != null)
                            item.skin = sel.femalePlaceholderCharacter.skin;
                    } else {
                        item.skin = c.skin;
                    }
                }

                item.isDynamicRuntimeLoaded = true;
                item.dynamicRuntimeLoadPath = e.Uid;

                // Called only after uid and the other ids are set on the item.
                if (cat.IsHair) sel.InitHairItems(); else sel.InitClothingItems();
                return item;
            } catch (Exception ex) {
                // Any exception yields null, which Resolve counts as a failure; a clone made
                // before the exception is not destroyed here.
                Log.Warn("exception during materialization of " + e.Uid + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// Picks the container by kind and gender; any gender other than FEMALE goes to the male
        /// container.
        /// </summary>
        private static Transform Container(DAZCharacterSelector sel, Catalog cat) {
            if (cat.IsHair)
                return cat.Gender == DAZDynamicItem.Gender.FEMALE ? sel.femaleHairContainer : sel.maleHairContainer;
            return cat.Gender == DAZDynamicItem.Gender.FEMALE ? sel.femaleClothingContainer : sel.maleClothingContainer;
        }

        // =================================================================
        // CHAMPS
        // =================================================================

        private static readonly AccessTools.FieldRef<DAZCharacterSelector, DAZCharacter> SelectedCharacter =
            AccessTools.FieldRefAccess<DAZCharacterSelector, DAZCharacter>("_selectedCharacter");
        /// <summary>
        /// Field references to the selector's private fields, bound once by name and reused by
        /// FindExisting and Materialize.
        /// </summary>
        private static readonly AccessTools.FieldRef<DAZCharacterSelector, Dictionary<string, DAZClothingItem>> ClothingById =
            AccessTools.FieldRefAccess<DAZCharacterSelector, Dictionary<string, DAZClothingItem>>("_clothingItemById");
        private static readonly AccessTools.FieldRef<DAZCharacterSelector, Dictionary<string, DAZHairGroup>> HairById =
            AccessTools.FieldRefAccess<DAZCharacterSelector, Dictionary<string, DAZHairGroup>>("_hairItemById");

        /// <summary>
        /// One folder of the catalog: the ItemIndex search path, plus the gender and kind given to
        /// items built from it.
        /// </summary>
        internal sealed class Catalog {
            public string SearchPath;
            public DAZDynamicItem.Gender Gender;
            public bool IsHair;
        }

        internal static readonly Catalog[] Catalogs = {
            new Catalog { SearchPath = "Custom/Clothing/Female/", Gender = DAZDynamicItem.Gender.FEMALE, IsHair = false },
            new Catalog { SearchPath = "Custom/Clothing/Male/",   Gender = DAZDynamicItem.Gender.MALE,   IsHair = false },
            new Catalog { SearchPath = "Custom/Hair/Female/",     Gender = DAZDynamicItem.Gender.FEMALE, IsHair = true  },
            new Catalog { SearchPath = "Custom/Hair/Male/",       Gender = DAZDynamicItem.Gender.MALE,   IsHair = true  },
        };
    }



    /// <summary>
    /// Module wrapper that reads configuration, applies the Harmony patches, and withdraws all of
    /// them if a required one fails.
    /// </summary>
    internal sealed class LazyItemsPlugin : TaltedexModule {
        // PLUGIN
        // =================================================================

        public const string Guid = "vambooster.lazyitems";
        public override string Name { get { return "LazyItems"; } }

        /// <summary>Rebranche le panneau natif sur l'index. Clé de configuration :
        /// LazyItems / BindNativeUI. Si false : le panneau ne montre que les pièces déjà portées.</summary>
        public static bool BindUI;

        /// <summary>Une seule tuile par objet logique dans le panneau, même quand l'objet est
        /// livré dans plusieurs paquets. Clé de configuration : LazyItems/DedupCatalog.</summary>
        public static bool DedupCatalog;

        /// <summary>Nombre de tuiles de la FENÊTRE COULISSANTE du panneau (0 = illimité) :
        /// levier qui borne tout le reste (pages, boutons, allocs, matérialisations).</summary>
        public static int MaxResults = 100;

        /// <summary>À chaque ouverture du panneau : filtre ShowType=Active (pièces portées seules,
        /// ouverture instantanée). Clé de configuration : LazyItems.Panel/DefaultToActiveOnOpen.</summary>
        public static bool DefaultToActiveOnOpen = true;

        /// <summary>
        /// Patches are tracked by this Harmony instance's id, so UnpatchSelf removes only this
        /// module's patches.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Label and reason for each required patch that could not be applied; any entry makes
        /// Enable withdraw everything.
        /// </summary>
        private readonly List<string> _failures = new List<string>();
        private int _patched;
        private ManualLogSource _log;

        /// <summary>
        /// Copies each config value into the static fields that the patch classes read.
        /// </summary>
        public override void BindConfig(ConfigFile config) {
            ConfigEntry<bool> enabled = config.Bind("LazyItems", "Enabled", true,
                "Enables on-demand materialization of clothing/hair items.");
            ConfigEntry<bool> bindNativeUI = config.Bind("LazyItems", "BindNativeUI", true,
                "Rebinds VaM's native panel to the index: it shows the full catalog without instantiating " +
                "the 15,786 objects. This is what avoids having to \"hydrate\" — and thus re-paying 14 to 20 s" +
                " on each following scene. Disabling it makes the panel incomplete (it will only show " +
                "the worn pieces).");
            ConfigEntry<bool> dedupCatalog = config.Bind("LazyItems", "DedupCatalog", true,
                "A single tile per logical item in the clothing/hair panel, even when the same item is bundled " +
                "in several packages (winner = highest version). A scene referencing a duplicate copy gets the winner — " +
                "same mechanic as the native internalId fallback. Disable to get the native duplicates back.");
            ConfigEntry<int> maxResults = config.Bind("LazyItems.Panel", "MaxResults", 100,
                "Size of the SLIDING WINDOW: max items laid out in the panel at once (the lever that bounds " +
                "everything: pages, tab buttons, allocations, materializations). The catalog stays fully " +
                "navigable via the < / > buttons that slide the window page by page. " +
                "0 = unlimited (not recommended: lays out the whole catalog).");
            ConfigEntry<bool> defaultToActiveOnOpen = config.Bind("LazyItems.Panel", "DefaultToActiveOnOpen", true,
                "On each panel opening, set the native filter ShowType=Active (only shows the worn pieces). " +
                "Instant opening; uncheck to browse/add.");
            MaxResults = maxResults.Value;
            DefaultToActiveOnOpen = defaultToActiveOnOpen.Value;
            BindUI = bindNativeUI.Value;
            DedupCatalog = dedupCatalog.Value;
            Enabled = enabled.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host) {
            _log = log;
            Log.Init(log);

            if (BindUI) {
                try {
                    // When the rebinding helper is not ready, BindUI is cleared before patching,
                    // so the UI patches further down are skipped rather than counted as failures.
                    if (!CatalogBind.Ready) {
                        _log.LogError("[LazyItems] UI rebinding UNAVAILABLE (member not found) — disabled.");
                        BindUI = false;
                    }
                } catch (Exception ex) {
                    _log.LogError("[LazyItems] UI rebinding UNAVAILABLE (" + ex.Message + ") — disabled.");
                    BindUI = false;
                }
            }

            _harmony = new Harmony(Guid);

            Type selector = typeof(DAZCharacterSelector);

            // SyncCustomItems() est coupé : c'est l'appel qui instancie tous les
            // objets du catalogue au chargement.
            Patch(selector, "SyncCustomItems",
                new[] { typeof(DAZDynamicItem.Gender), typeof(DAZDynamicItem[]), typeof(string), typeof(Transform), typeof(Transform) },
                new HarmonyMethod(AccessTools.Method(typeof(SkipPatches), "SkipSyncCustomItems")),
                null);

            // Each getter postfix only fills a null result, so a native hit is left unchanged.
            PatchGetter(selector, "GetClothingItem", "GetClothingItemPostfix");
            PatchGetter(selector, "GetHairItem", "GetHairItemPostfix");

            PatchSetActive(selector, "SetActiveClothingItem", "SetActiveClothingItemPrefix");
            PatchSetActive(selector, "SetActiveHairItem", "SetActiveHairItemPrefix");

            // Panneau natif : rebranché sur l'index au lieu des objets instanciés.
            if (BindUI) {
                Type gen = typeof(GenerateDAZDynamicSelectorUI);
                // These UI patches go through Patch, so a missing method here disables the whole
                // module.
                Patch(gen, "ResyncTags", Type.EmptyTypes,
                    new HarmonyMethod(AccessTools.Method(typeof(CatalogBind), "ResyncTagsPrefix")), null);
                Patch(gen, "ResyncItems", Type.EmptyTypes,
                    new HarmonyMethod(AccessTools.Method(typeof(CatalogBind), "ResyncItemsPrefix")), null);
                Patch(gen, "ResyncUIInternal", Type.EmptyTypes,
                    new HarmonyMethod(AccessTools.Method(typeof(CatalogBind), "ResyncUIInternalPrefix")), null);
                Patch(gen, "InstantiateControl", new[] { typeof(Transform), typeof(int) },
                    null, new HarmonyMethod(AccessTools.Method(typeof(CatalogBind), "InstantiateControlPostfix")));
                Patch(gen, "SetDynamicItemToggle", new[] { typeof(DAZDynamicItem), typeof(bool) },
                    new HarmonyMethod(AccessTools.Method(typeof(CatalogBind), "SetDynamicItemTogglePrefix")), null);

                // Pager : facultatif, son absence laisse le panneau natif intact.
                try {
                    // The pager and the Awake hook are optional: they bypass Patch, so their
                    // absence only logs a warning.
                    MethodInfo finish = AccessTools.Method(typeof(GenerateTabbedUI), "GenerateFinish");
                    if (finish != null) {
                        _harmony.Patch(finish, postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(CatalogBind), "GenerateFinishPostfix")));
                        _patched++;
                    } else {
                        _log.LogWarning("[LazyItems] GenerateFinish not found — pager disabled (nominal panel intact).");
                    }
                } catch (Exception ex) {
                    _log.LogWarning("[LazyItems] pager disabled (" + ex.Message + ") — nominal panel intact.");
                }

                // Réveil du panneau : enregistre chaque panneau auprès du watcher,
                // qui n'a alors plus besoin de scruter périodiquement.
                try {
                    MethodInfo uiAwake = AccessTools.Method(typeof(GenerateDAZDynamicSelectorUI), "Awake", Type.EmptyTypes);
                    if (uiAwake != null) {
                        _harmony.Patch(uiAwake, postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(CatalogPanelHook), "AwakePostfix")));
                        _patched++;
                        // With a hook on Awake, each panel is registered as it wakes and the
                        // watcher skips its periodic scan.
                        CatalogWatcher.RegistryMode = true;
                    } else {
                        _log.LogWarning("[LazyItems] GenerateDAZDynamicSelectorUI.Awake not found — catalog watcher falls back to periodic scan.");
                    }
                } catch (Exception ex) {
                    _log.LogWarning("[LazyItems] event-driven catalog registry unavailable (" + ex.Message + ") — periodic scan fallback.");
                }
            }

            foreach (string f in _failures) _log.LogError("  FAILED: " + f);
            // Any recorded failure removes every patch applied so far, including the
            // SyncCustomItems skip, and returns before the watcher is installed.
            if (_failures.Count > 0) {
                _log.LogError("[LazyItems] incomplete patch — DISABLED to avoid emptying the catalogs.");
                _harmony.UnpatchSelf();
                SelfDisabled = true;
                return;
            }
            if (BindUI) CatalogWatcher.Install();
            _log.LogInfo(string.Format("[LazyItems] active. {0} patches, 0 failures. Index: {1}",
                _patched, ItemIndex.CacheDir));

        }

        /// <summary>
        /// Postfix sur un getter, placé avant celui de vambooster.probe.
        /// </summary>
        private void PatchGetter(Type target, string method, string postfixName) {
            // Ordered before the other owner's postfix, so that postfix sees the item resolved
            // here.
            HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(GetterPatches), postfixName));
            postfix.before = new string[] { "vambooster.probe" };
            Patch(target, method, new[] { typeof(string) }, null, postfix);
        }

        private void PatchSetActive(Type target, string method, string prefixName) {
            HarmonyMethod prefix = new HarmonyMethod(AccessTools.Method(typeof(SetActivePatches), prefixName));
            prefix.before = new string[] { "vambooster.probe", "vambooster.restorefix" };
            Patch(target, method, new[] { typeof(string), typeof(bool), typeof(bool) }, prefix, null);
        }

        /// <summary>
        /// Failures are recorded instead of thrown, so Enable can try every patch first and then
        /// decide on rollback.
        /// </summary>
        private void Patch(Type target, string method, Type[] args, HarmonyMethod prefix, HarmonyMethod postfix) {
            string label = target.Name + "." + method;
            try {
                MethodInfo m = AccessTools.Method(target, method, args);
                if (m == null) { _failures.Add(label + " : methode introuvable"); return; }
                _harmony.Patch(m, prefix: prefix, postfix: postfix);
                _patched++;
            } catch (Exception ex) {
                _failures.Add(label + " : " + ex.Message);
            }
        }

        public override void LogStats(ManualLogSource log) {
            log.LogInfo(string.Format(
                "[LazyItems] {0} items materialized, {1} without index entry, " +
                "{2} failures, {3} not found under their key.",
                LazyItems.Materialized, LazyItems.Misses,
                LazyItems.Failures, LazyItems.Unfindable));
        }
    }



    /// <summary>
    /// Supprime l'appel qui crée tout le catalogue au chargement.
    /// </summary>
    internal static class SkipPatches {
        /// <summary>
        /// A Harmony prefix returning false skips the original method, so the native creation pass
        /// never runs.
        /// </summary>
        public static bool SkipSyncCustomItems() { return false; }
    }



    internal static class GetterPatches {
        public static void GetClothingItemPostfix(DAZCharacterSelector __instance, string itemId, ref DAZClothingItem __result) {
            if (__result != null) return;
            // The as-cast turns a result of the wrong item type into null.
            __result = LazyItems.Resolve(__instance, itemId, hair: false) as DAZClothingItem;
        }

        public static void GetHairItemPostfix(DAZCharacterSelector __instance, string itemId, ref DAZHairGroup __result) {
            if (__result != null) return;
            __result = LazyItems.Resolve(__instance, itemId, hair: true) as DAZHairGroup;
        }
    }



    /// <summary>
    /// SetActive*Item() cherche l'objet par son uid. Quand la clé demandée n'est pas
    /// elle-même un uid présent, on la remplace par l'uid de l'objet que le getter
    /// a trouvé (ou créé), pour activer cet objet-là plutôt que d'en créer une copie.
    /// </summary>
    internal static class SetActivePatches {
        /// <summary>
        /// GetClothingItem is patched, so this call may build the item. If the requested id is
        /// already a dictionary key, it is kept; otherwise it is replaced. For example, a request
        /// for id X that resolves to an item with uid Y has itemId rewritten to Y.
        /// </summary>
        public static void SetActiveClothingItemPrefix(DAZCharacterSelector __instance, ref string itemId) {
            if (__instance == null || string.IsNullOrEmpty(itemId)) return;
            DAZClothingItem catalogued = __instance.GetClothingItem(itemId);
            if (catalogued == null || string.IsNullOrEmpty(catalogued.uid)) return;
            if (LazyItems.FindExisting(__instance, itemId, hair: false) != null) return;
            itemId = catalogued.uid;
        }

        /// <summary>
        /// Same rewrite as for clothing, applied to hair through GetHairItem and the hair
        /// dictionary.
        /// </summary>
        public static void SetActiveHairItemPrefix(DAZCharacterSelector __instance, ref string itemId) {
            if (__instance == null || string.IsNullOrEmpty(itemId)) return;
            DAZHairGroup catalogued = __instance.GetHairItem(itemId);
            if (catalogued == null || string.IsNullOrEmpty(catalogued.uid)) return;
            if (LazyItems.FindExisting(__instance, itemId, hair: true) != null) return;
            itemId = catalogued.uid;
        }
    }



    /// <summary>
    /// Writes nothing until Init has supplied a log source.
    /// </summary>
    internal static class Log {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
    }
}
