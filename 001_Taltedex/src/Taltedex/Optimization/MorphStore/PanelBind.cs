using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Taltedex.Optimization.MorphStore
{
    /// <summary>
    /// Browse/filter/loading through the store without loading morphs.
    /// Binds the stock GenerateDAZMorphsControlUI pane (category list, search, fav/active
    /// filters, secondary filters, counters, browse-window pager) to the morphstore.bin headers,
    /// so "All" is cheap header rows instead of the whole corpus and a morph's value only
    /// arrives on first use through demand-load.
    ///
    /// Every override is a try/catch-guarded prefix that runs the rewrite and returns
    /// false; any failure logs a warning and falls through to the unmodified pane code.
    /// Per-panel state lives on a static side-table.
    ///
    /// Source = morphstore.bin headers of the pane's three banks (dedup by uid) UNION
    /// the live bank morphs.
    /// </summary>
    internal static class PanelBind
    {
        internal static bool Ready
        {
            // Ready = the fields/methods this file's rebind uses (category refresh + active
            // filter).
            get
            {
                // NumPerTabF is not part of this gate; Window treats a field that isn't found as
                // zero elements per tab and falls back to an unpaged, truncated list.
                return ShowTypeF != null && SecondaryShowTypeF != null && AllocateControl != null
                    && GenerateStart != null && GenerateFinish != null && DelayedRefresh != null
                    && ControlPrefab != null && TabPrefab != null && TabButtonPrefab != null;
            }
        }

        // ---- entry ------------------------------------------------------------------

        private static AccessTools.FieldRef<GenerateDAZMorphsControlUI, List<DAZMorph>> FieldList(string name)
        {
            return AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, List<DAZMorph>>(name);
        }

        // AccessTools.FieldRef, so the prefixes below read/write the landmark
        // fields without a reflection call per use.
        private static readonly System.Type Ui =
            typeof(GenerateDAZMorphsControlUI);
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, List<DAZMorph>>
            FilteredMorphs = FieldList("filteredMorphs");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, string[]>
            MorphCategories = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, string[]>("morphCategories");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, string>
            CurrentCategory = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, string>("currentCategory");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, string>
            LowerFilter = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, string>("_lowerCaseFilter");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, bool>
            OnlyFavorites = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, bool>("_onlyShowFavorites");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, bool>
            OnlyActive = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, bool>("_onlyShowActive");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, bool>
            OnlyLatest = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, bool>("_onlyShowLatest");
        private static readonly AccessTools.FieldRef<GenerateDAZMorphsControlUI, bool>
            ForceRefresh = AccessTools.FieldRefAccess<GenerateDAZMorphsControlUI, bool>("_forceCategoryRefresh");
        private static readonly FieldInfo ShowTypeF =
            AccessTools.Field(Ui, "_showType");
        private static readonly FieldInfo SecondaryShowTypeF =
            AccessTools.Field(Ui, "_secondaryShowType");
        // private: invoked via MethodInfo, cached once.
        private static readonly MethodInfo AllocateControl =
            AccessTools.Method(typeof(GenerateTabbedUI), "AllocateControl");
        private static readonly MethodInfo GenerateStart =
            AccessTools.Method(typeof(GenerateTabbedUI), "GenerateStart");
        private static readonly MethodInfo GenerateFinish =
            AccessTools.Method(typeof(GenerateTabbedUI), "GenerateFinish");
        private static readonly MethodInfo DelayedRefresh =
            AccessTools.Method(Ui, "DelayedCategoryRefresh");
        private static readonly FieldInfo ControlPrefab =
            AccessTools.Field(Ui, "controlUIPrefab");
        private static readonly FieldInfo TabPrefab =
            AccessTools.Field(Ui, "tabUIPrefab");
        private static readonly FieldInfo TabButtonPrefab =
            AccessTools.Field(Ui, "tabButtonUIPrefab");
        private static readonly FieldInfo NumPerTabF =
            AccessTools.Field(typeof(GenerateTabbedUI), "numElementsPerTab");
        private static int GetEnum(FieldInfo f, GenerateDAZMorphsControlUI ui)
        {
            // A field that isn't found reads as 0, which both filters in BuildEntries treat as no
            // restriction: showType 0 drops nothing and secondary 0 passes everything.
            return f == null ? 0 : (int)f.GetValue(ui);
        }

        // ---- per-panel state (static side-table) -------------

        private sealed class Bound
        {
            public string[] Categories;                 // corpus categories + "All"
            public List<Entry> FilteredEntries;         // window buffer, slot-aligned with filteredMorphs
            public HashSet<string> FavSet;              // display names of favorites (lazy, once per panel)
            public int FirstPage;                       // browse window = FirstPage .. FirstPage+WindowPages-1
            public int WindowPages;
            public int TotalPages;
            public string FilterSig;
            public int PendingOpenTab;                  // last pager click: tab to activate after rebind
        }

        // A filtered entry: exactly one of the two is set. Slot-aligned with filteredMorphs.
        private struct Entry
        {
            public DAZMorph Live;
            public MorphStoreReader.Row Row;
            public DAZMorphBank Bank;
        }

        // One searched bank: its own morphstore.bin bucket (null = live morphs only) + the bank for
        // the live-member pass.
        private struct Src
        {
            public DAZMorphBank Bank;
            public MorphStoreReader.Bucket Bucket;
        }

        /// <summary>
        /// One Bound per pane instance, created on first use by Get.
        /// </summary>
        private static readonly Dictionary<GenerateDAZMorphsControlUI, Bound> State =
            new Dictionary<GenerateDAZMorphsControlUI, Bound>();

        // Live morphs that already carry their demand-load activation (shared across panels).
        private static readonly HashSet<DAZMorph> Wrapped = new HashSet<DAZMorph>();

        // ---- OnEnable: per-open filter defaults -----------------------------------------------

        public static void OnEnablePostfix(GenerateDAZMorphsControlUI __instance)
        {
            // Postfix: returning early leaves the pane's own OnEnable result as it is.
            if (!MorphStorePlugin.BindPanel || !Ready) return;
            try
            {
                if (MorphStorePlugin.DefaultToActiveOnOpen)
                {
                    OnlyActive(__instance) = true;
                    var tog = __instance.onlyShowActiveToggle;
                    if (tog != null && !tog.isOn) tog.isOn = true;
                }
                // Category defaults to "All"; a category already set survives reopening the pane.
                if (CurrentCategory(__instance) == null)
                    CurrentCategory(__instance) = "All";
                // Makes the next category pass rebuild even when the category did not change.
                ForceRefresh(__instance) = true;
            }
            catch (Exception ex)
            {
                Log.Warn("PanelBind.OnEnable failed (ignored): " + ex.Message);
            }
        }

        // ---- categories: from the headers, not the loaded state --------------------------

        public static void ResyncMorphsPostfix(GenerateDAZMorphsControlUI __instance)
        {
            if (!MorphStorePlugin.BindPanel || !Ready) return;
            try
            {
                var b = Get(__instance);
                if (!Visible(__instance))
                {
                    b.Categories = null; // hidden: rebuild on entry
                    return;
                }
                RefreshCategories(__instance, b);
            }
            catch (Exception ex)
            {
                Log.Warn("PanelBind.ResyncMorphs failed (ignored): " + ex.Message);
            }
        }

        private static void RefreshCategories(GenerateDAZMorphsControlUI ui, Bound b)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var src in Sources(ui))
            {
                if (src.Bucket != null)
                    foreach (var r in src.Bucket.Rows)
                        if (!string.IsNullOrEmpty(r.Region)) set.Add(r.Region);
                var live = src.Bank.morphs;
                if (live != null)
                    foreach (var m in live)
                        if (m != null && m.visible && !string.IsNullOrEmpty(m.resolvedRegionName))
                            set.Add(m.resolvedRegionName);
            }
            var list = new List<string>(set);
            list.Sort();
            // Index 0 is always "All", followed by the sorted regions. Example: regions
            // {"Head","Arms"} give ["All","Arms","Head"].
            var cats = new string[list.Count + 1];
            cats[0] = "All";
            for (int i = 0; i < list.Count; i++) cats[i + 1] = list[i];

            b.Categories = cats;
            b.FavSet = null; // re-read favorites on the next "Favorites only" build
            MorphCategories(ui) = cats;
            var pop = ui.categoryPopup;
            if (pop != null)
            {
                // The count is set before the values, so every setPopupValue index is in range.
                pop.numPopupValues = cats.Length;
                for (int i = 0; i < cats.Length; i++) pop.setPopupValue(i, cats[i]);
            }
        }

        // ---- the rebind: window build + landmark reads -------------------------------------

        public static bool SetCategoryFromStringPrefix(GenerateDAZMorphsControlUI __instance, string val)
        {
            // Returning true lets the native SetCategoryFromString run instead.
            if (!MorphStorePlugin.BindPanel || !Ready) return true; // native fallback
            try
            {
                var b = Get(__instance);
                if (!Visible(__instance))
                {
                    // Hidden pane: no prefabs, no layout - just store the category.
                    CurrentCategory(__instance) = val;
                    // Both filteredMorphs and the entry buffer end up empty, so their slot
                    // alignment still holds.
                    var f = FilteredMorphs(__instance);
                    if (f != null) f.Clear(); else FilteredMorphs(__instance) = new List<DAZMorph>();
                    b.FilteredEntries = new List<Entry>();
                    return false;
                }

                // Categories are null on the first bind or after a ResyncMorphs while hidden; they
                // are rebuilt here before the window is built.
                if (b.Categories == null) RefreshCategories(__instance, b);

                // Cleared before the rebuild so this pass consumes the refresh requested in
                // OnEnable.
                ForceRefresh(__instance) = false;
                CurrentCategory(__instance) = val;

                // GenerateStart and GenerateFinish bracket the layout; Finish runs on both
                // branches below.
                GenerateStart.Invoke(__instance, null);
                // Without the prefabs a slot body would NRE, so skip building the window
                // and its layout entirely.
                if (PrefabsReady(__instance))
                {
                    var built = BuildEntries(__instance, b, val);
                    b.FilteredEntries = built;
                    var ms = new List<DAZMorph>(built.Count);
                    // Header rows have no live morph yet, so their slots start null;
                    // InstantiateControlPrefix fills each one on demand.
                    for (int i = 0; i < built.Count; i++) ms.Add(built[i].Live);
                    FilteredMorphs(__instance) = ms;
                    // One AllocateControl per entry keeps the control slots index-aligned with
                    // filteredMorphs and FilteredEntries.
                    for (int i = 0; i < built.Count; i++) AllocateControl.Invoke(__instance, null);
                    // The window is logged 1-based: FirstPage 0 and WindowPages 25 of 62 pages
                    // logs "1..25/62". Math.Max keeps the end readable when paging is off and
                    // WindowPages is 0.
                    Log.Info(string.Format(
                        "panel[{0}] cat='{1}' active={2} filter='{3}' -> {4} laid out, window {5}..{6}/{7} pages",
                        Ui.Name, val, OnlyActive(__instance), LowerFilter(__instance),
                        built.Count, b.FirstPage + 1, b.FirstPage + Math.Max(1, b.WindowPages), b.TotalPages));
                }
                else
                {
                    FilteredMorphs(__instance) = new List<DAZMorph>();
                    b.FilteredEntries = new List<Entry>();
                }
                GenerateFinish.Invoke(__instance, null);
                RefreshPager(__instance, b);
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("PanelBind.SetCategoryFromString rebind failed, back to native: " + ex.Message);
                return true;
            }
        }

        private static bool PrefabsReady(GenerateDAZMorphsControlUI ui)
        {
            return ControlPrefab.GetValue(ui) != null
                && TabPrefab.GetValue(ui) != null
                && TabButtonPrefab.GetValue(ui) != null;
        }

        private static List<Entry> BuildEntries(GenerateDAZMorphsControlUI ui, Bound b, string category)
        {
            bool allCategories = category == "All";
            bool onlyActive = OnlyActive(ui);
            bool onlyFav = OnlyFavorites(ui);
            bool onlyLatest = OnlyLatest(ui);
            string lc = LowerFilter(ui);
            int showType = GetEnum(ShowTypeF, ui);
            int secondary = GetEnum(SecondaryShowTypeF, ui);
            // The favorites set is only read when the favorites filter is on.
            var favSet = onlyFav ? EnsureFavSet(ui, b) : null;
            var srcs = Sources(ui);

            var all = new List<Entry>();
            var liveUids = new HashSet<string>(StringComparer.Ordinal);

            if (!onlyActive) // active-only = live morphs only: the headers carry 'visible', not 'active'
            {
                foreach (var src in srcs)
                {
                    if (src.Bucket == null) continue;
                    foreach (var r in src.Bucket.Rows)
                    {
                        if (!allCategories && r.Region != category) continue;
                        // liveUids holds header uids as well as live ones: a uid seen in an
                        // earlier bank's rows skips later rows. Rows with a null uid are never
                        // deduplicated.
                        if (r.Uid != null && liveUids.Contains(r.Uid)) continue; // first representation wins
                        if (!PassSecondaryRow(r, secondary)) continue;
                        // Header favorites match by display name, so a row with no display name
                        // never passes.
                        if (onlyFav && (favSet == null || r.DisplayName == null || !favSet.Contains(r.DisplayName))) continue;
                        if (onlyLatest && !r.IsLatest) continue;
                        if (lc != null && lc.Length > 0 && !RowMatchesFilter(r, lc)) continue;
                        if (showType == 1 && r.IsPoseControl) continue;
                        if (showType == 2 && !r.IsPoseControl) continue;
                        // The bank travels with the row so the live morph can be resolved from it
                        // when the slot is instantiated.
                        all.Add(new Entry { Row = r, Bank = src.Bank });
                        // An empty uid is never recorded, so rows with empty uids never shadow
                        // each other.
                        if (!string.IsNullOrEmpty(r.Uid)) liveUids.Add(r.Uid);
                    }
                }
            }

            foreach (var src in srcs)
            {
                var live = src.Bank.morphs;
                if (live == null) continue;
                foreach (var m in live)
                {
                    if (m == null || !m.visible) continue;
                    // In active-only mode no header rows were added, so the active check replaces
                    // the uid check. Otherwise a live morph whose uid is already listed from a
                    // header row is skipped; that header entry resolves to the live morph when its
                    // slot is instantiated.
                    if (onlyActive ? !m.active : (m.uid != null && liveUids.Contains(m.uid))) continue;
                    string region = m.resolvedRegionName;
                    if (!allCategories && region != category) continue;
                    if (!PassSecondaryLive(m, secondary)) continue;
                    if (onlyFav && !m.favorite) continue;
                    // Unlike header rows, an active live morph passes the latest-only filter even
                    // when it is not the latest version.
                    if (onlyLatest && !m.isLatestVersion && !m.active) continue;
                    if (lc != null && lc.Length > 0 && (m.lowerCaseResolvedDisplayName == null || !m.lowerCaseResolvedDisplayName.Contains(lc))) continue;
                    if (showType == 1 && m.isPoseControl) continue;
                    if (showType == 2 && !m.isPoseControl) continue;
                    all.Add(new Entry { Live = m, Bank = src.Bank });
                    // Uids are recorded only outside active-only mode; there, live morphs sharing
                    // a uid across banks are all listed.
                    if (!onlyActive && m.uid != null) liveUids.Add(m.uid);
                }
            }

            // One ordering over the whole filtered list: region then display name;
            // a deterministic total order keeps the pager window stable across refreshes.
            all.Sort(CompareEntry);

            // Window reset happens on filter change, not per generic refresh: a reset on every
            // SetCategoryFromString would snap the window back to page 1.
            string sig = FilterSig(category, lc, onlyActive, onlyFav, onlyLatest, showType, secondary);
            // A new signature also drops any tab request left by a pager click.
            if (b.FilterSig != sig)
            {
                b.FirstPage = 0;
                b.PendingOpenTab = 0;
                b.FilterSig = sig;
            }
            return Window(ui, b, all);
        }

        private static string FilterSig(string category, string lc, bool onlyActive, bool onlyFav,
            bool onlyLatest, int showType, int secondary)
        {
            // The \x0001 separator keeps adjacent fields from running together: category "ab" with
            // filter "c" and category "a" with filter "bc" give different signatures.
            return category + "\x0001" + lc + "\x0001" + (onlyActive ? "1" : "0") + "\x0001"
                + (onlyFav ? "1" : "0") + "\x0001" + (onlyLatest ? "1" : "0") + "\x0001"
                + showType + "\x0001" + secondary;
        }

        // Window math: the visible window is max(1, MaxResults / numElementsPerTab) tabs,
        // numElementsPerTab entries each.
        private static List<Entry> Window(GenerateDAZMorphsControlUI ui, Bound b, List<Entry> all)
        {
            int n = all.Count;
            int maxResults = MorphStorePlugin.MaxResults;
            // A field that isn't found, or any non-positive value, leads to the unpaged branch
            // below.
            int numPer = NumPerTabF != null ? (int)NumPerTabF.GetValue(ui) : 0;
            if (numPer <= 0 || maxResults <= 0)
            {
                b.WindowPages = 0;
                // Without paging WindowPages is 0, which RefreshPager treats as no pager.
                b.TotalPages = numPer > 0 ? (n + numPer - 1) / numPer : 0;
                // Unpaged lists are only cut to the first MaxResults entries.
                return maxResults > 0 && n > maxResults ? all.GetRange(0, maxResults) : all;
            }

            // Example: MaxResults 500 and 20 per tab give a 25-tab window; 1234 entries give 62
            // pages, FirstPage is clamped to 0..37 and the window holds entries from FirstPage*20
            // up to 500 further.
            int window = Mathf.Max(1, maxResults / numPer);
            int totalPages = (n + numPer - 1) / numPer;
            // The upper bound keeps the last window full instead of showing only the tail pages.
            int firstPage = Mathf.Clamp(b.FirstPage, 0, Mathf.Max(0, totalPages - window));
            b.WindowPages = window;
            b.TotalPages = totalPages;
            b.FirstPage = firstPage;

            int start = firstPage * numPer;
            int end = Mathf.Min(n, start + window * numPer);
            // An empty list ends here with start 0, end 0 and an empty range.
            if (start >= n) { start = 0; end = Mathf.Min(n, window * numPer); b.FirstPage = 0; } // window past a shrunken list
            return all.GetRange(start, end - start);
        }

        // ---- lazy instantiation: live morph when possible, header placeholder otherwise ----

        public static bool InstantiateControlPrefix(GenerateDAZMorphsControlUI __instance, int index)
        {
            if (!MorphStorePlugin.BindPanel || !Ready) return true;
            try
            {
                var b = Get(__instance);
                // No entry buffer means this pane was never rebound, so the native instantiation
                // runs.
                if (b.FilteredEntries == null) return true;
                if (index < 0 || index >= b.FilteredEntries.Count) return true;
                var ms = FilteredMorphs(__instance);
                if (ms == null || index >= ms.Count) return true;
                // A filled slot, from a live entry or an earlier resolve, is left to the native
                // code.
                if (ms[index] != null) return true;

                var e = b.FilteredEntries[index];
                DAZMorph live = e.Live;
                if (live == null && e.Row != null && e.Bank != null)
                    // Resolve the real live morph for a header row; replacing the
                    // filtered entry keeps the list/count/window invariants intact.
                    live = LazyBank.ResolveForDisplay(e.Bank, e.Row.Uid);
                // A row that cannot be resolved still gets a control, so the slot count keeps
                // matching the entries.
                if (live == null) live = MakePlaceholder(e);
                // The prefix always returns true: it only fills the slot, and the native code
                // builds the control from it.
                ms[index] = live;
                WrapForActivation(live);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("PanelBind.InstantiateControl failed (native fallback): " + ex.Message);
                return true;
            }
        }

        // Demand-loaded morphs are activated through their JSON value: on the first non-zero
        // set, the morph is activated for use.
        private static void WrapForActivation(DAZMorph m)
        {
            if (m == null || m.jsonFloat == null) return;
            if (!m.isDemandLoaded || m.isDemandActivated) return;
            // Wrapped keeps each morph linked once, so the callback is never chained twice.
            if (!Wrapped.Add(m)) return; // this morph already carries the link
            var jf = m.jsonFloat;
            var orig = jf.setCallbackFunction;
            var captured = m;
            jf.setCallbackFunction = v =>
            {
                // The original callback runs first; activation follows only for a non-zero value
                // on a morph that is still demand-loaded and not yet activated.
                if (orig != null) orig(v);
                if (v != 0f && captured.isDemandLoaded && !captured.isDemandActivated)
                    LazyBank.ActivateForUse(captured);
            };
        }

        private static DAZMorph MakePlaceholder(Entry e)
        {
            var m = new DAZMorph();
            m.morphBank = e.Bank;
            m.displayName = e.Row != null ? e.Row.DisplayName : "(morph indisponible)";
            m.region = e.Row != null ? e.Row.Region : "NoRegion";
            m.isTransient = true; // not in bank.morphs
            m.isRuntime = true;
            m.visible = true;
            try { m.Init(); } catch { /* a half-built control; the window still lays out */ }
            return m;
        }

        // ---- zero / default: the displayed morphs -----------------------------

        public static bool ZeroShownPrefix(GenerateDAZMorphsControlUI __instance)
        {
            return ApplyToShown(__instance, toDefault: false);
        }

        public static bool DefaultShownPrefix(GenerateDAZMorphsControlUI __instance)
        {
            return ApplyToShown(__instance, toDefault: true);
        }

        // Zero-Shown/Default-Shown act on the displayed list (the current window), then
        // run the delayed category refresh.
        private static bool ApplyToShown(GenerateDAZMorphsControlUI ui, bool toDefault)
        {
            if (!MorphStorePlugin.BindPanel || !Ready) return true;
            try
            {
                var b = Get(ui);
                // No entry buffer means this pane was never rebound, so the native Zero/Default
                // runs.
                if (b.FilteredEntries == null) return true;
                var ms = FilteredMorphs(ui);
                if (ms != null)
                    foreach (var m in ms)
                        if (m != null) m.morphValue = toDefault ? m.startValue : 0f;
                if (DelayedRefresh != null)
                {
                    var routine = DelayedRefresh.Invoke(ui, null) as IEnumerator;
                    // The refresh runs as a coroutine, so the list rebuild happens after this call
                    // returns.
                    if (routine != null) ui.StartCoroutine(routine);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("PanelBind.ApplyToShown failed (native fallback): " + ex.Message);
                return true;
            }
        }

        // ---- browse-window pager: extra Tab buttons for prev / next page --------------------

        private static void RefreshPager(GenerateDAZMorphsControlUI ui, Bound b)
        {
            if (!MorphStorePlugin.BindPanel || !Ready) return;
            try
            {
                if (b.WindowPages <= 0) return;
                var parent = ui.tabButtonParent;
                if (parent == null) return;

                RelabelTabs(parent, b.FirstPage);   // tabs show page n of the whole collection
                BuildPagerButtons(ui, b, parent);

                // OnPrev/OnNext moved the window and ask for a tab change after the rebind.
                if (b.PendingOpenTab != 0)
                {
                    int goTo = b.PendingOpenTab;
                    b.PendingOpenTab = 0;
                    // Only tabs past the first are opened explicitly; a request for tab 1 is just
                    // cleared.
                    if (goTo > 1) ui.GotoTab(goTo);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Pager (morphs) failed (ignored): " + ex.Message);
            }
        }

        internal static void RelabelTabs(Transform parent, int firstPage)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                int slot;
                if (!int.TryParse(child.name, out slot)) continue; // pager sentinel / non-tab child
                var texts = child.GetComponentsInChildren<Text>(true);
                if (texts == null || texts.Length == 0) continue;
                // Labels count from the window start: with FirstPage 3 the tab named "1" reads
                // "4".
                texts[0].text = (firstPage + slot).ToString();
            }
        }

        private static void BuildPagerButtons(GenerateDAZMorphsControlUI ui, Bound b, Transform parent)
        {
            BuildPagerButtons(parent, ui.tabButtonUIPrefab, b.FirstPage, b.WindowPages, b.TotalPages,
                () => OnPrev(ui, b), () => OnNext(ui, b));
        }

        // The < and > buttons around a window of tabs (the clothing/hair panel's pager too).
        internal static void BuildPagerButtons(Transform parent, Transform prefab, int firstPage, int windowPages,
                                               int totalPages, UnityAction onPrev, UnityAction onNext)
        {
            DestroySentinels(parent);
            // The old buttons are already removed, so a list that fits one window shows no pager.
            if (totalPages <= windowPages) return; // everything fits one window
            if (prefab == null) return;

            bool hasPrev = firstPage > 0;
            // Example: FirstPage 37, window 25 and 62 pages enable prev and disable next.
            bool hasNext = firstPage + windowPages < totalPages;

            var prev = MakePagerButton(parent, prefab, "pager-prev", "<", hasPrev);
            // Prev goes first and next last, so the numbered tabs sit between them.
            prev.SetAsFirstSibling();
            WirePager(prev, onPrev);

            var next = MakePagerButton(parent, prefab, "pager-next", ">", hasNext);
            next.SetAsLastSibling();
            WirePager(next, onNext);
        }

        private static Transform MakePagerButton(Transform parent, Transform prefab, string name,
                                                 string label, bool interactable)
        {
            var btn = UnityEngine.Object.Instantiate(prefab);
            btn.name = name;
            btn.SetParent(parent, false);
            var texts = btn.GetComponentsInChildren<Text>(true);
            if (texts != null && texts.Length > 0)
            {
                texts[0].text = label;
                // The label is greyed here; the toggle below is also made non-interactable.
                if (!interactable) texts[0].color = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            }
            var t = btn.GetComponentInChildren<Toggle>(true);
            if (t != null)
            {
                t.group = null;      // never joins the page group: native activations can't deselect us
                t.isOn = false;
                t.interactable = interactable;
            }
            return btn;
        }

        // Only the value-change to "on" is wired.
        private static void WirePager(Transform t, UnityAction action)
        {
            var toggle = t.GetComponentInChildren<Toggle>(true);
            if (toggle == null) return;
            toggle.onValueChanged.RemoveAllListeners();
            // The toggle fires on both on and off; only the switch to on runs the action.
            toggle.onValueChanged.AddListener(on => { if (on) action(); });
        }

        // The pager is rebuilt on every rebind; drop the previous buttons first.
        private static void DestroySentinels(Transform parent)
        {
            // Destroy is deferred to the end of the frame, so the old buttons are still children
            // while the new ones are added; their non-numeric names keep RelabelTabs off them.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                if (child.name == "pager-prev" || child.name == "pager-next")
                    UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private static void OnPrev(GenerateDAZMorphsControlUI ui, Bound b)
        {
            if (b.FirstPage <= 0) return;
            b.FirstPage--;
            b.PendingOpenTab = 1; // open on the window's first tab
            // Re-enters the rebind. The filter signature is unchanged, so the moved FirstPage
            // survives, and RefreshPager applies PendingOpenTab.
            ui.SetCategoryFromString(CurrentCategory(ui));
        }

        private static void OnNext(GenerateDAZMorphsControlUI ui, Bound b)
        {
            if (b.FirstPage + b.WindowPages >= b.TotalPages) return;
            b.FirstPage++;
            // With a 25-tab window this asks for tab 25, the page just brought into view.
            b.PendingOpenTab = b.WindowPages; // open on the window's last tab
            ui.SetCategoryFromString(CurrentCategory(ui));
        }

        // ---- shared helpers -----------------------------------------------------------------

        private static Bound Get(GenerateDAZMorphsControlUI ui)
        {
            Bound b;
            if (!State.TryGetValue(ui, out b)) { b = new Bound(); State[ui] = b; }
            return b;
        }

        // Sources of one pane = its three banks (morphBank1..3). A bank with an
        // autoImportFolder and a loaded store gets that folder's Bucket; banks without
        // one contribute their live morphs only.
        private static List<Src> Sources(GenerateDAZMorphsControlUI ui)
        {
            var list = new List<Src>(3);
            AddSource(list, ui.morphBank1);
            AddSource(list, ui.morphBank2);
            AddSource(list, ui.morphBank3);
            return list;
        }

        private static void AddSource(List<Src> list, DAZMorphBank bank)
        {
            if (bank == null) return;
            MorphStoreReader.Bucket bucket = null;
            var folder = bank.autoImportFolder;
            // Without a folder or a loaded store, the bank contributes only its live morphs.
            if (!string.IsNullOrEmpty(folder) && MorphStorePlugin.Store != null)
                bucket = MorphStorePlugin.Store.ForFolder(folder);
            list.Add(new Src { Bank = bank, Bucket = bucket });
        }

        // Browse-time visibility gate: hidden panes skip the header work
        // (null categories => rebuilt on the first rebind after re-entry).
        private static bool Visible(GenerateDAZMorphsControlUI ui)
        {
            // activeInHierarchy is false when any parent is inactive, not only the pane itself.
            return ui != null && ui.gameObject != null && ui.gameObject.activeInHierarchy;
        }

        private static bool PassSecondaryRow(MorphStoreReader.Row row, int secondary)
        {
            // Same secondary filter values as PassSecondaryLive, answered from the header row.
            switch (secondary)
            {
                case 0: return true;
                // Header rows count as runtime, non-transient morphs, so filter 1 (non-runtime)
                // never passes them and filter 2 always does.
                case 1: return false;
                case 2: return true;
                case 3: return row.InPackage;
                case 4: return !row.InPackage;
                case 5: return false; // header rows are not transient
                case 6: return row.HasFormula;
                default: return true;
            }
        }

        private static bool PassSecondaryLive(DAZMorph m, int secondary)
        {
            switch (secondary)
            {
                case 0: return true;
                case 1: return !m.isRuntime;
                case 2: return m.isRuntime && !m.isTransient;
                case 3: return m.isRuntime && !m.isTransient && m.isInPackage;
                case 4: return m.isRuntime && !m.isTransient && !m.isInPackage;
                case 5: return m.isTransient;
                case 6: return m.hasMorphValueFormulas || m.hasMCMFormulas;
                default: return true;
            }
        }

        private static bool RowMatchesFilter(MorphStoreReader.Row row, string lc)
        {
            var d = row.LowerDisplay;
            // The lowered name is cached on the row and shared by every pane reading it; ToLower
            // uses the current culture.
            if (d == null) { d = row.DisplayName != null ? row.DisplayName.ToLower() : string.Empty; row.LowerDisplay = d; }
            return d.Contains(lc);
        }

        // Combined sort key: region, then displayName.
        private static int CompareEntry(Entry a, Entry b)
        {
            // Culture-sensitive comparison of "region:displayName", e.g. "Head:Smile" before
            // "Head:Wink". Live and header entries share one key format, so they interleave in one
            // order.
            return string.Compare(SortKey(a), SortKey(b));
        }

        private static string SortKey(Entry e)
        {
            return e.Live != null ? e.Live.resolvedRegionName + ":" + e.Live.resolvedDisplayName
                                  : e.Row.Region + ":" + e.Row.DisplayName;
        }

        private static HashSet<string> EnsureFavSet(GenerateDAZMorphsControlUI ui, Bound b)
        {
            if (b.FavSet != null) return b.FavSet;
            // Favorites are <displayName>.fav under each searched bank's autoImportFolder/
            // "favorites": enumerate all instead of one File.Exists per row.
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The base folder is the parent of the Unity data folder; autoImportFolder is
                // resolved below it with '/' turned into the platform separator.
                string root = Directory.GetParent(Application.dataPath).FullName;
                foreach (var src in Sources(ui))
                {
                    var folder = src.Bank.autoImportFolder;
                    if (string.IsNullOrEmpty(folder)) continue;
                    var favDir = Path.Combine(Path.Combine(root,
                        folder.Replace('/', Path.DirectorySeparatorChar)), "favorites");
                    if (!Directory.Exists(favDir)) continue;
                    foreach (var path in Directory.GetFiles(favDir, "*.fav"))
                        set.Add(Path.GetFileNameWithoutExtension(path));
                }
            }
            catch (Exception ex) { Log.Warn("PanelBind: favorites enumeration failed (" + ex.Message + ")"); }
            // After a failed enumeration the partial set is cached too, until the next category
            // refresh clears FavSet.
            b.FavSet = set;
            return set;
        }
    }
}
