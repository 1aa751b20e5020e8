/*
 * Rebinds the native clothing and hair selector panel to a catalog of live items plus index
 * entries that have not been created yet, through Harmony prefixes and postfixes on members
 * resolved by reflection. ResyncItems and ResyncTags build the per-panel slot list and draw the
 * tag list from it. ResyncUIInternal filters and sorts that list, cuts a window of pages out of
 * it, and lays out the tiles, using inert placeholder components for entries not yet created.
 * InstantiateControl relabels placeholder tiles, and SetDynamicItemToggle swaps a checked
 * placeholder for the real item. GenerateFinish draws a pager whose buttons move the window and
 * re-run ResyncUIInternal. Per-panel state sits in a static dictionary keyed by panel, and
 * placeholders sit in one static table keyed by uid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;

using UnityEngine;
using UnityEngine.UI;

using Taltedex.Optimization.MorphStore;



namespace Taltedex.Optimization.LazyItems {
    /// <summary>
    /// Le panneau natif vêtements/cheveux (GenerateDAZDynamicSelectorUI) rebranché sur
    /// l'index, comme MorphStore/PanelBind.cs rebranche le panneau des morphs sur le store :
    /// il liste le catalogue entier (objets vivants + entrées pas encore créées), applique
    /// les filtres natifs, n'en dispose qu'une fenêtre coulissante de MaxResults tuiles et
    /// ne crée un objet que lorsqu'on coche sa tuile.
    ///
    /// Chaque préfixe est gardé par try/catch : en cas d'échec, avertissement et code natif.
    /// L'état de chaque panneau vit dans une table statique.
    /// </summary>
    internal static class CatalogBind {

        /// <summary>
        /// The ResyncTags, ResyncItems and ResyncUIInternal prefixes test this first and leave the
        /// native code running when any of the nine reflected members failed to resolve.
        /// </summary>
        internal static bool Ready {
            get {
                return FilteredItemsF != null && TagsF != null && ActiveTagsF != null && SyncTagsUI != null
                    && ResyncUI != null && AllocateControl != null && GenerateStart != null
                    && GenerateFinish != null && NumPerTabF != null;
            }
        }

        private static readonly Type Ui = typeof(GenerateDAZDynamicSelectorUI);
        /// <summary>
        /// These are private members of the native panel, read and called by reflection; a null
        /// here keeps Ready false.
        /// </summary>
        private static readonly FieldInfo FilteredItemsF = AccessTools.Field(Ui, "filteredItems");
        private static readonly FieldInfo TagsF = AccessTools.Field(Ui, "tags");
        private static readonly FieldInfo ActiveTagsF = AccessTools.Field(Ui, "activeTags");
        private static readonly MethodInfo SyncTagsUI = AccessTools.Method(Ui, "SyncTagsUI");
        private static readonly MethodInfo ResyncUI = AccessTools.Method(Ui, "ResyncUIInternal");
        /// <summary>
        /// These are the tab-layout steps of the GenerateTabbedUI base. ResyncUIInternalPrefix
        /// calls them in the order start, one allocation per tile, finish.
        /// </summary>
        private static readonly MethodInfo AllocateControl = AccessTools.Method(typeof(GenerateTabbedUI), "AllocateControl");
        private static readonly MethodInfo GenerateStart = AccessTools.Method(typeof(GenerateTabbedUI), "GenerateStart");
        private static readonly MethodInfo GenerateFinish = AccessTools.Method(typeof(GenerateTabbedUI), "GenerateFinish");
        /// <summary>
        /// This is the tile count of one tab, which Window uses as its page size.
        /// </summary>
        private static readonly FieldInfo NumPerTabF = AccessTools.Field(typeof(GenerateTabbedUI), "numElementsPerTab");

        // =================================================================
        // ÉTAT PAR PANNEAU
        // =================================================================

        private sealed class Bound {
            /// <summary>
            /// BuildAll fills this on the first resync, and each ResyncItems replaces it; null
            /// means it has not been built yet.
            /// </summary>
            public List<Slot> All;          // ResyncItems : objets vivants + entrées pas encore créées
            /// <summary>
            /// Shown[i] is the slot behind tile i, which lets InstantiateControlPostfix map a tile
            /// index back to its index entry.
            /// </summary>
            public List<Slot> Shown;        // la fenêtre, alignée sur filteredItems
            public int FirstPage;           // fenêtre = FirstPage .. FirstPage+WindowPages-1
            public int WindowPages;
            public int TotalPages;
            /// <summary>
            /// This is the tab to open after the next layout, where 0 means none; Slide sets it and
            /// GenerateFinishPostfix consumes it.
            /// </summary>
            public int PendingOpenTab;
            /// <summary>
            /// Holds the show type and active tags of the last layout; when they change, the window
            /// goes back to the first page.
            /// </summary>
            public string FilterSig;
        }

        // Une tuile : l'objet vivant, ou l'entrée d'index pas encore créée.
        private sealed class Slot {
            public DAZDynamicItem Live;
            public ItemIndex.Entry Entry;
            /// <summary>
            /// A slot carries Live, Entry or both; Name and Tags read the live item first and fall
            /// back to the index entry.
            /// </summary>
            public string Name { get { return Live != null ? (Live.displayName ?? Live.uid) : (Entry.DisplayName ?? Entry.Uid); } }
            public string[] Tags { get { return Live != null ? Live.tags : Entry.Tags; } }
        }

        /// <summary>
        /// Holds one Bound per panel instance, created on first use by Get.
        /// </summary>
        private static readonly Dictionary<GenerateDAZDynamicSelectorUI, Bound> State =
            new Dictionary<GenerateDAZDynamicSelectorUI, Bound>();

        // Tuiles des entrées pas encore créées : un objet inerte qui ne porte que l'uid.
        private static readonly Dictionary<string, DAZDynamicItem> PlaceholderByUid = new Dictionary<string, DAZDynamicItem>();

        // =================================================================
        // TAGS ET OBJETS
        // =================================================================

        public static bool ResyncTagsPrefix(GenerateDAZDynamicSelectorUI __instance) {
            // Returning true runs the native method; returning false skips it because this prefix
            // has already done its work.
            if (!LazyItemsPlugin.BindUI || !Ready) return true;
            try {
                Bound b = Get(__instance);
                // Tags come from the whole catalog, including entries not yet created, so tags of
                // unloaded items can still be used as filters.
                if (b.All == null) b.All = BuildAll(__instance);
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (Slot s in b.All)
                    if (s.Tags != null) foreach (string t in s.Tags) set.Add(t);
                var tags = new List<string>(set);
                // The ordinal set drops duplicates, and the ordinal sort gives a fixed order; for
                // example, tags b, A, b become A, b.
                tags.Sort(StringComparer.Ordinal);
                TagsF.SetValue(__instance, tags);
                // The native SyncTagsUI is then called to apply the tags field that was just set.
                SyncTagsUI.Invoke(__instance, null);
                return false;
            } catch (Exception ex) {
                Log.Warn("CatalogBind.ResyncTags failed, back to native: " + ex.Message);
                return true;
            }
        }

        public static bool ResyncItemsPrefix(GenerateDAZDynamicSelectorUI __instance) {
            if (!LazyItemsPlugin.BindUI || !Ready) return true;
            try {
                // This replaces the native item scan with BuildAll; nothing is laid out here,
                // because that happens in ResyncUIInternalPrefix.
                Get(__instance).All = BuildAll(__instance);
                return false;
            } catch (Exception ex) {
                Log.Warn("CatalogBind.ResyncItems failed, back to native: " + ex.Message);
                return true;
            }
        }

        // Objets vivants du genre du personnage, puis les entrées de l'index qu'aucun d'eux ne représente.
        private static List<Slot> BuildAll(GenerateDAZDynamicSelectorUI ui) {
            DAZCharacterSelector sel = ui.characterSelector;
            bool hair = ui.isHair;
            // Male only when a selected character is male; no selected character counts as female.
            DAZDynamicItem.Gender g = sel.selectedCharacter != null && sel.selectedCharacter.isMale
                ? DAZDynamicItem.Gender.MALE : DAZDynamicItem.Gender.FEMALE;
            // Under DedupCatalog, a live item's internalUid is also marked as seen, which hides
            // index entries that share its logical key.
            bool dedup = LazyItemsPlugin.DedupCatalog;

            var all = new List<Slot>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Hair items are cast to the common DAZDynamicItem base so both kinds go through one
            // loop.
            DAZDynamicItem[] live = hair ? (DAZDynamicItem[])sel.hairItems : sel.clothingItems;
            if (live != null) {
                foreach (DAZDynamicItem item in live) {
                    if (item == null || item.gender != g) continue;
                    all.Add(new Slot { Live = item });
                    if (item.uid != null) seen.Add(item.uid);
                    if (dedup && !string.IsNullOrEmpty(item.internalUid)) seen.Add(item.internalUid);
                }
            }
            foreach (LazyItems.Catalog cat in LazyItems.Catalogs) {
                // Only catalogs of the panel's kind and gender contribute; ItemIndex.For rebuilds
                // a folder's index after a package refresh.
                if (cat.IsHair != hair || cat.Gender != g) continue;
                foreach (ItemIndex.Entry e in ItemIndex.For(cat.SearchPath).Entries) {
                    // An entry already shown as a live item is skipped; for example, a live item
                    // whose internalUid is X hides an entry whose InternalUid is X when dedup is
                    // on.
                    if (seen.Contains(e.Uid) || (dedup && seen.Contains(e.LogicalKey))) continue;
                    all.Add(new Slot { Entry = e });
                }
            }
            return all;
        }

        // =================================================================
        // FILTRES ET FENÊTRE
        // =================================================================

        public static bool ResyncUIInternalPrefix(GenerateDAZDynamicSelectorUI __instance) {
            if (!LazyItemsPlugin.BindUI || !Ready) return true;
            try {
                GenerateDAZDynamicSelectorUI ui = __instance;
                Bound b = Get(ui);
                if (b.All == null) b.All = BuildAll(ui);
                bool hair = ui.isHair;
                // In Active mode only slots whose item exists and is active pass, so entries not
                // yet created never appear there.
                bool onlyActive = ui.showType == GenerateDAZDynamicSelectorUI.ShowType.Active;
                var activeTags = (HashSet<string>)ActiveTagsF.GetValue(ui);

                var list = new List<Slot>();
                foreach (Slot s in b.All) {
                    // Une entrée créée depuis (scène, tuile cochée) se montre sous son objet vivant.
                    DAZDynamicItem live = s.Live ?? LazyItems.FindExisting(ui.characterSelector, s.Entry.Uid, hair);
                    var slot = new Slot { Live = live, Entry = s.Entry };
                    if (onlyActive && (live == null || !live.active)) continue;
                    // Every active tag is required, and an item with null tags fails as soon as
                    // any tag is active.
                    if (activeTags != null && activeTags.Count > 0 && !HasAll(slot.Tags, activeTags)) continue;
                    list.Add(slot);
                }
                list.Sort(Compare);

                // The show type and the joined active tags are separated by \x0001; a change in
                // either resets the window to page 1 and drops any pending tab.
                string sig = ui.showType + "\x0001" + (activeTags != null ? string.Join(",", new List<string>(activeTags).ToArray()) : "");
                if (b.FilterSig != sig) {
                    b.FirstPage = 0;
                    b.PendingOpenTab = 0;
                    b.FilterSig = sig;
                }
                b.Shown = Window(ui, b, list);

                // This is the native tab build fed with only the window's items; placeholders
                // stand in for entries not yet created, so the native code only sees
                // DAZDynamicItem objects.
                GenerateStart.Invoke(ui, null);
                var items = new List<DAZDynamicItem>(b.Shown.Count);
                foreach (Slot s in b.Shown) items.Add(s.Live ?? Placeholder(s.Entry, hair));
                FilteredItemsF.SetValue(ui, items);
                for (int i = 0; i < items.Count; i++) AllocateControl.Invoke(ui, null);
                GenerateFinish.Invoke(ui, null);
                // Pages are logged 1-based; Math.Max keeps the upper bound at page 1 or more when
                // WindowPages is 0.
                Log.Info(string.Format("panel[{0}] show={1} -> {2} laid out of {3}, window {4}..{5}/{6} pages",
                    hair ? "hair" : "clothing", ui.showType, items.Count, list.Count,
                    b.FirstPage + 1, b.FirstPage + Math.Max(1, b.WindowPages), b.TotalPages));
                return false;
            } catch (Exception ex) {
                Log.Warn("CatalogBind.ResyncUIInternal rebind failed, back to native: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Counts the tags found in wanted and passes once the count reaches wanted.Count; for
        /// example, tags {a,b,c} against wanted {a,c} gives 2 &gt;= 2.
        /// </summary>
        private static bool HasAll(string[] tags, HashSet<string> wanted) {
            if (tags == null) return false;
            int n = 0;
            foreach (string t in tags) if (wanted.Contains(t)) n++;
            return n >= wanted.Count;
        }

        // Ordre total (nom affiché, puis uid) : la fenêtre reste stable d'un rafraîchissement à l'autre.
        private static int Compare(Slot a, Slot b) {
            // Names compare case-insensitively; equal names fall back to an ordinal uid comparison
            // so items with the same name keep a fixed order.
            int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            return string.CompareOrdinal(a.Live != null ? a.Live.uid : a.Entry.Uid, b.Live != null ? b.Live.uid : b.Entry.Uid);
        }

        // La fenêtre : au plus MaxResults tuiles, en pages de min(numElementsPerTab, MaxResults) tuiles.
        private static List<Slot> Window(GenerateDAZDynamicSelectorUI ui, Bound b, List<Slot> all) {
            int n = all.Count;
            int maxResults = LazyItemsPlugin.MaxResults;
            int numPer = (int)NumPerTabF.GetValue(ui);
            // With no page size or no MaxResults there is no pager, because WindowPages 0 stops
            // GenerateFinishPostfix; the list is cut to MaxResults only when MaxResults is
            // positive.
            if (numPer <= 0 || maxResults <= 0) {
                b.WindowPages = 0;
                b.TotalPages = numPer > 0 ? (n + numPer - 1) / numPer : 0;
                return maxResults > 0 && n > maxResults ? all.GetRange(0, maxResults) : all;
            }
            // Worked example with numElementsPerTab 20, MaxResults 50 and 130 slots: per = 20,
            // window = 2, totalPages = 7, and FirstPage is clamped to 0..5. FirstPage 5 gives
            // slots 100 to 129, since end = min(130, 140). So 40 tiles show, not 50.
            int per = Math.Min(numPer, maxResults);
            // When MaxResults is smaller than a tab, per equals MaxResults and the window is a
            // single page.
            int window = Math.Max(1, maxResults / per);
            int totalPages = (n + per - 1) / per;
            b.WindowPages = window;
            b.TotalPages = totalPages;
            // Clamping keeps a stored FirstPage valid after the list shrinks; an empty list gives
            // FirstPage 0 and GetRange(0, 0).
            b.FirstPage = Mathf.Clamp(b.FirstPage, 0, Mathf.Max(0, totalPages - window));
            int start = b.FirstPage * per;
            int end = Math.Min(n, start + window * per);
            return all.GetRange(start, end - start);
        }

        // =================================================================
        // TUILES
        // =================================================================

        private static DAZDynamicItem Placeholder(ItemIndex.Entry e, bool hair) {
            DAZDynamicItem p;
            // Reuses this uid's placeholder; Unity's null test also rejects a destroyed one, which
            // is then rebuilt.
            if (PlaceholderByUid.TryGetValue(e.Uid, out p) && p != null) return p;
            var go = new GameObject("LazyItems placeholder");
            go.SetActive(false);
            // The inactive GameObject gets the component matching the panel kind, and only its uid
            // is set.
            p = hair ? (DAZDynamicItem)go.AddComponent<DAZHairGroup>() : go.AddComponent<DAZClothingItem>();
            p.uid = e.Uid;
            // This registration by uid is how SetDynamicItemTogglePrefix recognises a placeholder
            // when it is checked.
            PlaceholderByUid[e.Uid] = p;
            return p;
        }

        /// <summary>Une tuile d'entrée pas encore créée : son nom affiché et son créateur, lus dans l'index.</summary>
        public static void InstantiateControlPostfix(GenerateDAZDynamicSelectorUI __instance, Transform __0, int index) {
            // __0 is the tile's Transform and index is its position, which is matched against
            // Shown.
            if (!LazyItemsPlugin.BindUI || __0 == null) return;
            try {
                Bound b;
                if (!State.TryGetValue(__instance, out b) || b.Shown == null) return;
                // Tiles of live items keep their native labels; only placeholder tiles are
                // relabelled.
                if (index < 0 || index >= b.Shown.Count || b.Shown[index].Live != null) return;
                ItemIndex.Entry e = b.Shown[index].Entry;
                Text[] texts = __0.GetComponentsInChildren<Text>(true);
                // The first Text under the tile, inactive ones included, gets the display name,
                // and the second gets the creator.
                if (texts.Length > 0) texts[0].text = e.DisplayName;
                if (texts.Length > 1) texts[1].text = e.CreatorName;
            } catch (Exception ex) {
                Log.Warn("CatalogBind.InstantiateControl failed (ignored): " + ex.Message);
            }
        }

        /// <summary>Cocher la tuile d'une entrée pas encore créée la crée, puis le code natif coche l'objet réel.</summary>
        public static bool SetDynamicItemTogglePrefix(GenerateDAZDynamicSelectorUI __instance, ref DAZDynamicItem __0, bool __1) {
            // __0 is passed by ref so the native toggle can receive the real item in place of the
            // placeholder; __1 is the new checked state.
            if (!LazyItemsPlugin.BindUI || __0 == null) return true;
            try {
                DAZDynamicItem p;
                // The identity test rules out a live item that merely shares the placeholder's
                // uid.
                if (!PlaceholderByUid.TryGetValue(__0.uid, out p) || p != __0) return true;
                if (!__1) return false;     // décocher un objet jamais créé : rien à retirer
                // Checking asks LazyItems.Resolve for the real item; when it returns null, the
                // native toggle is skipped.
                DAZDynamicItem real = LazyItems.Resolve(__instance.characterSelector, __0.uid, __instance.isHair);
                if (real == null) return false;
                __0 = real;
                return true;
            } catch (Exception ex) {
                Log.Warn("CatalogBind.SetDynamicItemToggle failed, back to native: " + ex.Message);
                return true;
            }
        }

        // =================================================================
        // PAGER : < / > autour des onglets, comme celui de PanelBind
        // =================================================================

        public static void GenerateFinishPostfix(GenerateTabbedUI __instance) {
            GenerateDAZDynamicSelectorUI ui = __instance as GenerateDAZDynamicSelectorUI;
            // This runs after every GenerateTabbedUI layout; only selector panels with bound state
            // get a pager.
            if (ui == null || !LazyItemsPlugin.BindUI) return;
            try {
                Bound b;
                if (!State.TryGetValue(ui, out b) || b.Shown == null || b.WindowPages <= 0) return;
                Transform parent = ui.tabButtonParent;
                if (parent == null) return;
                // Both helpers are shared with PanelBind; the buttons call Slide with -1 and +1 on
                // this panel's Bound.
                PanelBind.RelabelTabs(parent, b.FirstPage);
                PanelBind.BuildPagerButtons(parent, ui.tabButtonUIPrefab, b.FirstPage, b.WindowPages, b.TotalPages,
                    () => Slide(ui, b, -1), () => Slide(ui, b, +1));
                if (b.PendingOpenTab != 0) {
                    int goTo = b.PendingOpenTab;
                    b.PendingOpenTab = 0;
                    // A pending tab is consumed once; tab 1 is never sent to GotoTab.
                    if (goTo > 1) ui.GotoTab(goTo);
                }
            } catch (Exception ex) {
                Log.Warn("Pager (items) failed (ignored): " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the window one page and lays the panel out again, doing nothing at either end. For
        /// example, with TotalPages 7 and WindowPages 2, FirstPage 5 cannot move forward because 5
        /// + 2 &gt;= 7.
        /// </summary>
        private static void Slide(GenerateDAZDynamicSelectorUI ui, Bound b, int step) {
            if (step < 0 ? b.FirstPage <= 0 : b.FirstPage + b.WindowPages >= b.TotalPages) return;
            b.FirstPage += step;
            // Opens the first tab after moving back and the last tab after moving forward, so the
            // page shown is next to the edge just crossed.
            b.PendingOpenTab = step < 0 ? 1 : b.WindowPages;
            // The reflective call goes through the patched method, so ResyncUIInternalPrefix
            // rebuilds the window.
            ResyncUI.Invoke(ui, null);
        }

        /// <summary>
        /// Creates the panel's Bound on first use; All stays null until a resync builds it.
        /// </summary>
        private static Bound Get(GenerateDAZDynamicSelectorUI ui) {
            Bound b;
            if (!State.TryGetValue(ui, out b)) { b = new Bound(); State[ui] = b; }
            return b;
        }
    }
}
