/*
 * Replaces two uFileBrowser.FileBrowser methods with Harmony prefixes that read and write the
 * browser's private state through cached reflection handles. Both prefixes return false, so the
 * original bodies never run. The list-cache prefix compares the browser's current settings with
 * the values recorded at the last cache build. On any difference it destroys the old buttons, runs
 * the browser's own thread-safe cache update on the calling thread, and then sorts. The display
 * prefix walks the sorted entries, filters them with Passes and the FilterZone gate, pages them,
 * creates buttons only when needed and lays them out in a grid. The prefixes do not null-check the
 * handles; Ready reports whether every required lookup resolved.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Taltedex.Optimization.SceneBrowser
{
    // ======================================================================
    // FileBrowserBind — reflective access to uFileBrowser internals, and the
    // prefixes that replace the browser's file list cache update and its
    // displayed-button sync.
    // ======================================================================
    internal static class FileBrowserBind
    {
        /// <summary>
        /// Every lookup below targets this type; AccessTools returns null for a member it cannot
        /// find, which is what Ready tests.
        /// </summary>
        private static readonly System.Type T = typeof(uFileBrowser.FileBrowser);

        private static readonly MethodInfo M_ClearSearch =
            AccessTools.Method(T, "ClearSearch");
        private static readonly MethodInfo M_UpdateCacheThreadSafe =
            AccessTools.Method(T, "UpdateFileListCacheThreadSafe");
        private static readonly MethodInfo M_SyncSort =
            AccessTools.Method(T, "SyncSort");
        private static readonly MethodInfo M_HideButton =
            AccessTools.Method(T, "HideButton", new[] { typeof(uFileBrowser.FileButton) });
        private static readonly MethodInfo M_SyncImg =
            AccessTools.Method(T, "SyncFileButtonImage", new[] { typeof(uFileBrowser.FileButton) });
        /// <summary>
        /// Resolved by its exact nine-parameter signature, two strings then seven bools;
        /// CreateButtonFor builds its argument arrays in this order.
        /// </summary>
        private static readonly MethodInfo M_CreateButton =
            AccessTools.Method(T, "CreateFileButton", new[]
            {
                typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool),
                typeof(bool), typeof(bool), typeof(bool), typeof(bool),
            });
        /// <summary>
        /// Left out of Ready: ScrollToTop checks it for null itself and falls back to setting the
        /// scroll position directly.
        /// </summary>
        private static readonly MethodInfo M_DelaySetScroll =
            AccessTools.Method(T, "DelaySetScroll", new[] { typeof(float) });

        // Instance fields (cache change detection, sorted list, paging state).
        private static readonly FieldInfo F_cacheDirty = AccessTools.Field(T, "cacheDirty");
        private static readonly FieldInfo F_currentPath = AccessTools.Field(T, "currentPath");
        private static readonly FieldInfo F_useFlatten = AccessTools.Field(T, "useFlatten");
        private static readonly FieldInfo F_inclRegDirs = AccessTools.Field(T, "includeRegularDirsInFlatten");
        private static readonly FieldInfo F_pkgFilter = AccessTools.Field(T, "currentPackageFilter");
        private static readonly FieldInfo F_lastDir = AccessTools.Field(T, "lastCacheDir");
        private static readonly FieldInfo F_lastFlatten = AccessTools.Field(T, "lastCacheUseFlatten");
        private static readonly FieldInfo F_lastFormat = AccessTools.Field(T, "lastCacheFileFormat");
        private static readonly FieldInfo F_lastRemovePrefix = AccessTools.Field(T, "lastCacheFileRemovePrefix");
        private static readonly FieldInfo F_lastTime = AccessTools.Field(T, "lastCacheTime");
        private static readonly FieldInfo F_lastPkgFilter = AccessTools.Field(T, "lastCachePackageFilter");
        private static readonly FieldInfo F_lastInclReg = AccessTools.Field(T, "lastCacheIncludeRegularDirsInFlatten");
        private static readonly FieldInfo F_lastShowDirs = AccessTools.Field(T, "lastCacheShowDirs");
        private static readonly FieldInfo F_lastOnlyTpl = AccessTools.Field(T, "lastCacheForceOnlyShowTemplates");
        /// <summary>
        /// Lists of FileAndDirInfo entries whose button GameObjects the list-cache prefix destroys
        /// before each rebuild.
        /// </summary>
        private static readonly FieldInfo F_cachedFiles = AccessTools.Field(T, "cachedFiles");
        private static readonly FieldInfo F_cachedDirs = AccessTools.Field(T, "cachedDirs");
        private static readonly FieldInfo F_threadExc = AccessTools.Field(T, "threadHadException");
        private static readonly FieldInfo F_threadExcMsg = AccessTools.Field(T, "threadException");
        private static readonly FieldInfo F_sorted = AccessTools.Field(T, "sortedFilesAndDirs");
        /// <summary>
        /// HashSet of the buttons currently shown; it is emptied on every rebuild and filled again
        /// by the display prefix.
        /// </summary>
        private static readonly FieldInfo F_displayed = AccessTools.Field(T, "displayedFileButtons");
        private static readonly FieldInfo F_showHidden = AccessTools.Field(T, "_showHidden");
        private static readonly FieldInfo F_onlyFav = AccessTools.Field(T, "_onlyFavorites");
        private static readonly FieldInfo F_onlyTpl = AccessTools.Field(T, "_onlyTemplates");
        private static readonly FieldInfo F_searchLower = AccessTools.Field(T, "searchLower");
        /// <summary>
        /// The page is 1-based; together with _limitXMultiple as the page size, it sets the index
        /// window in SyncDisplayedPrefix.
        /// </summary>
        private static readonly FieldInfo F_page = AccessTools.Field(T, "_page");
        private static readonly FieldInfo F_limitX = AccessTools.Field(T, "_limitXMultiple");
        private static readonly FieldInfo F_totalPages = AccessTools.Field(T, "_totalPages");

        /// <summary>
        /// Session counters: ButtonsCreated counts the non-null buttons returned by
        /// CreateFileButton, and Rebuilds counts cache rebuilds in UpdateFileListPrefix.
        /// </summary>
        internal static int ButtonsCreated;
        internal static int Rebuilds;

        /// <summary>
        /// True only when all six required methods and all 27 fields resolved; DelaySetScroll is
        /// the one lookup not required.
        /// </summary>
        internal static bool Ready =>
            M_ClearSearch != null && M_UpdateCacheThreadSafe != null && M_SyncSort != null &&
            M_HideButton != null && M_SyncImg != null && M_CreateButton != null &&
            F_cacheDirty != null && F_currentPath != null && F_useFlatten != null &&
            F_inclRegDirs != null && F_pkgFilter != null && F_lastDir != null &&
            F_lastFlatten != null && F_lastFormat != null && F_lastRemovePrefix != null &&
            F_lastTime != null && F_lastPkgFilter != null && F_lastInclReg != null &&
            F_lastShowDirs != null && F_lastOnlyTpl != null && F_cachedFiles != null &&
            F_cachedDirs != null && F_threadExc != null && F_threadExcMsg != null &&
            F_sorted != null && F_displayed != null && F_showHidden != null &&
            F_onlyFav != null && F_onlyTpl != null && F_searchLower != null &&
            F_page != null && F_limitX != null && F_totalPages != null;

        /// <summary>UpdateFileListCache prefix — replaces the vanilla body, without its Thread.</summary>
        internal static bool UpdateFileListPrefix(uFileBrowser.FileBrowser __instance)
        {
            var fb = __instance;
            // A dirty flag that is already set skips every comparison and goes straight to the
            // rebuild.
            bool dirty = (bool)F_cacheDirty.GetValue(fb);
            if (!dirty)
            {
                string curPath = (string)F_currentPath.GetValue(fb);
                string lastDir = (string)F_lastDir.GetValue(fb);
                bool curFlatten = (bool)F_useFlatten.GetValue(fb);
                bool lastFlatten = (bool)F_lastFlatten.GetValue(fb);
                string curFormat = fb.fileFormat;
                string lastFormat = (string)F_lastFormat.GetValue(fb);
                string curRemove = fb.fileRemovePrefix;
                string lastRemove = (string)F_lastRemovePrefix.GetValue(fb);
                System.DateTime lastTime = (System.DateTime)F_lastTime.GetValue(fb);
                string lastPkg = (string)F_lastPkgFilter.GetValue(fb);
                string curPkg = (string)F_pkgFilter.GetValue(fb);
                bool inclReg = (bool)F_inclRegDirs.GetValue(fb);
                bool lastInclReg = (bool)F_lastInclReg.GetValue(fb);
                bool showDirs = fb.showDirs;
                bool lastShowDirs = (bool)F_lastShowDirs.GetValue(fb);
                bool onlyTpl = fb.forceOnlyShowTemplates;
                bool lastOnlyTpl = (bool)F_lastOnlyTpl.GetValue(fb);

                // The first mismatch wins and the rest are not evaluated. A package refresh newer
                // than lastCacheTime forces a rebuild. The directory-change check and the setting
                // it pairs with depend on the flatten mode: flattened views compare the
                // include-regular-dirs flag, plain views compare showDirs.
                if (curPath != lastDir) dirty = true;
                else if (curFlatten != lastFlatten) dirty = true;
                else if (curFormat != lastFormat) dirty = true;
                else if (curRemove != lastRemove) dirty = true;
                else if (MVR.FileManagement.FileManager.lastPackageRefreshTime > lastTime) dirty = true;
                else if (lastPkg != curPkg) dirty = true;
                else if (curFlatten && MVR.FileManagement.FileManager.CheckIfDirectoryChanged(curPath, lastTime, true)) dirty = true;
                else if (curFlatten && inclReg != lastInclReg) dirty = true;
                else if (!curFlatten && MVR.FileManagement.FileManager.CheckIfDirectoryChanged(curPath, lastTime, false)) dirty = true;
                else if (!curFlatten && showDirs != lastShowDirs) dirty = true;
                else if (onlyTpl != lastOnlyTpl) dirty = true;
                // The decision is written back to the browser's field; when nothing changed, this
                // stores false again.
                F_cacheDirty.SetValue(fb, dirty);
            }

            if (dirty)
            {
                // Same work as UpdateFileListCacheThreadSafe, on the calling thread.
                M_ClearSearch.Invoke(fb, null);

                // Destroys the buttons of the current entries before the cache update runs;
                // Unity's Object.Destroy takes effect at the end of the frame.
                var oldFiles = (System.Collections.IList)F_cachedFiles.GetValue(fb);
                if (oldFiles != null)
                {
                    foreach (uFileBrowser.FileBrowser.FileAndDirInfo fd in oldFiles)
                        if (fd.button != null)
                            Object.Destroy(fd.button.gameObject);
                }
                var oldDirs = (System.Collections.IList)F_cachedDirs.GetValue(fb);
                if (oldDirs != null)
                {
                    foreach (uFileBrowser.FileBrowser.FileAndDirInfo fd in oldDirs)
                        if (fd.button != null)
                            Object.Destroy(fd.button.gameObject);
                }

                var displayed = (System.Collections.Generic.HashSet<uFileBrowser.FileButton>)F_displayed.GetValue(fb);
                // Emptied because it may still hold buttons that were just destroyed.
                displayed.Clear();

                // Reset before the update so that a flag left over from an earlier run cannot put
                // a stale message in the status field.
                F_threadExc.SetValue(fb, false);

                // Runs synchronously here, so the cache is complete by the time this prefix
                // returns.
                M_UpdateCacheThreadSafe.Invoke(fb, null);

                if ((bool)F_threadExc.GetValue(fb) && fb.statusField != null)
                    fb.statusField.text = (string)F_threadExcMsg.GetValue(fb);

                // After every rebuild, the directory option is shown or hidden to match showDirs.
                if (fb.dirOption != null)
                    fb.dirOption.gameObject.SetActive(fb.showDirs);

                fb.ClearImageQueue();

                // The filter zone rebuilds against the new file entries.
                FilterZone.MarkNeedsRebuild();
                // Counted only when a rebuild actually happened.
                Rebuilds++;
            }

            // Runs on every call, whether or not a rebuild happened.
            M_SyncSort.Invoke(fb, null);
            // Harmony skips the original method when a bool prefix returns false.
            return false;   // skip original
        }

        /// <summary>SyncDisplayed prefix — shows the current page of the sorted entries.</summary>
        internal static bool SyncDisplayedPrefix(uFileBrowser.FileBrowser __instance)
        {
            var fb = __instance;
            var sorted = (System.Collections.IList)F_sorted.GetValue(fb);
            // With no sorted list yet, nothing is shown, and the original method is still skipped.
            if (sorted == null) return false;

            bool showHidden = (bool)F_showHidden.GetValue(fb);
            bool onlyFav = (bool)F_onlyFav.GetValue(fb);
            bool onlyTpl = (bool)F_onlyTpl.GetValue(fb);
            // When the filter zone applies to this browser, it first adjusts the columns and
            // receives the full sorted list and the flags, before paging starts.
            bool customActive = FilterZone.ActiveFor(fb);
            if (customActive)
            {
                FilterZone.EnforceColumns(fb);
                FilterZone.OnGridSynced(fb, sorted, showHidden, onlyFav, onlyTpl);
            }

            // When managed is true, buttons keep their parent and are placed by hand on a grid;
            // otherwise every shown button is detached and parented again on each sync.
            bool managed = fb.manageContentTransform;
            Vector2 cellPitch = fb.cellSize + fb.cellSpacing;

            var displayed = (System.Collections.Generic.HashSet<uFileBrowser.FileButton>)F_displayed.GetValue(fb);
            if (!managed)
            {
                // Unmanaged mode starts from an empty set: each shown button is deactivated and
                // detached, and the ones still passing are added back below.
                foreach (var btn in displayed)
                {
                    btn.gameObject.SetActive(false);
                    btn.transform.SetParent(null, false);
                }
                displayed.Clear();
            }

            int limitX = (int)F_limitX.GetValue(fb);
            int page = (int)F_page.GetValue(fb);
            // Inclusive 1-based window over the passing entries; page 2 with limitX 20 gives
            // entries 21 to 40.
            int startIndex = (page - 1) * limitX + 1;
            int endIndex = page * limitX;
            string searchLower = (string)F_searchLower.GetValue(fb);

            int displayedCount = 0, row = 0, col = 0;
            Vector2 pos = default(Vector2);
            // displayedCount counts only entries that pass the filter, so paging and the count
            // text refer to filtered entries, not to the whole sorted list.
            foreach (uFileBrowser.FileBrowser.FileAndDirInfo fd in sorted)
            {
                if (!Passes(fd, showHidden, onlyFav, onlyTpl, searchLower, customActive))
                { if (fd.button != null) M_HideButton.Invoke(fb, new object[] { fd.button }); continue; }

                displayedCount++;
                // Passing entries outside the page window are still counted, but their buttons are
                // hidden.
                if (displayedCount < startIndex || displayedCount > endIndex)
                { if (fd.button != null) M_HideButton.Invoke(fb, new object[] { fd.button }); continue; }

                var btn = fd.button;
                // A button is created only when its entry first lands on a visible page, then
                // stored on the entry for reuse. A failed creation leaves the entry counted but
                // not shown.
                if (btn == null)
                {
                    btn = CreateButtonFor(fb, fd);
                    fd.button = btn;
                    if (btn == null) continue;
                    btn.transform.SetParent(fb.fileContent, false);
                }

                if (managed)
                {
                    btn.gameObject.SetActive(true);
                    var rt = btn.rectTransform;
                    if (rt != null)
                    {
                        // The grid fills left to right, then down: with columnCount 3, the fourth
                        // button goes to col 0, row 1, at (0, -pitch.y).
                        pos.x = col * cellPitch.x;
                        pos.y = -row * cellPitch.y;
                        rt.anchoredPosition = pos;
                        col++;
                        if (col == fb.columnCount) { col = 0; row++; }
                    }
                }
                else
                {
                    btn.gameObject.SetActive(true);
                    btn.transform.SetParent(fb.fileContent, false);
                }
                displayed.Add(btn);
                // Every button that ends up displayed gets its image synced through the browser's
                // own method.
                M_SyncImg.Invoke(fb, new object[] { btn });
            }

            if (managed)
            {
                // row counts completed rows, so one is added for the row being filled. With 3
                // columns and 7 buttons, row ends at 2 and the height is 3 pitches.
                float height = (row + 1) * cellPitch.y;
                Vector2 sd = fb.fileContent.sizeDelta;
                sd.y = height;
                fb.fileContent.sizeDelta = sd;
            }

            if (fb.showingCountText != null)
            {
                // The upper bound is capped by the count: page 3 with limitX 20 and 45 passing
                // entries reads "41-45 of 45".
                int last = endIndex > displayedCount ? displayedCount : endIndex;
                fb.showingCountText.text = startIndex + "-" + last + " of " + displayedCount;
            }
            // Ceiling of displayedCount over limitX: 45 entries at 20 per page give 44/20+1 = 3
            // pages, and zero entries at 20 per page give 1.
            F_totalPages.SetValue(fb, ((displayedCount - 1) / limitX) + 1);
            return false;   // skip original
        }

        /// <summary>Goes back to page 1, re-syncs the displayed buttons and scrolls to the top.</summary>
        internal static void RefreshAfterFilterChange(uFileBrowser.FileBrowser fb)
        {
            if (fb == null) return;
            // A failed page write is ignored, and the sync still runs.
            try { F_page.SetValue(fb, 1); } catch { }
            // Called directly, not through Harmony, so its bool result is unused here.
            SyncDisplayedPrefix(fb);
            ScrollToTop(fb);
        }

        /// <summary>
        /// Resets the scroll position via the game's own DelaySetScroll coroutine;
        /// if that is missing or throws, the fallback writes the normalized
        /// position directly.
        /// </summary>
        private static void ScrollToTop(uFileBrowser.FileBrowser fb)
        {
            try
            {
                if (M_DelaySetScroll != null)
                {
                    // Invoking it only builds the enumerator; nothing runs until StartCoroutine
                    // starts it, and the return skips the fallback.
                    var routine = (System.Collections.IEnumerator)M_DelaySetScroll.Invoke(fb, new object[] { 1f });
                    if (routine != null) { fb.StartCoroutine(routine); return; }
                }
            }
            catch (System.Exception) { }
            try
            {
                // In Unity, a vertical normalized position of 1 is the top of the scroll view.
                if (fb.filesScrollRect != null)
                    fb.filesScrollRect.verticalNormalizedPosition = 1f;
            }
            catch (System.Exception) { }
        }

        /// <summary>The filter predicate for one entry.</summary>
        internal static bool Passes(
            uFileBrowser.FileBrowser.FileAndDirInfo fd,
            bool showHidden, bool onlyFav, bool onlyTpl, string searchLower, bool customActive)
        {
            // File entries are checked for hidden, favorite, template, search text and finally the
            // filter zone; directory entries only for hidden and search text. An entry that is
            // neither returns false.
            var fe = fd.FileEntry;
            if (fe != null)
            {
                if (!showHidden && fe.IsHidden()) return false;
                if (onlyFav && !fd.isFavorite) return false;
                if (onlyTpl && !fd.isTemplate) return false;
                // A substring match against the lower-cased uid, so searchLower only matches as
                // intended if it is lower case as well.
                if (!string.IsNullOrEmpty(searchLower) &&
                    !fe.UidLowerInvariant.Contains(searchLower))
                {
                    // A package entry also matches on its package's uid.
                    var vfe = fe as MVR.FileManagement.VarFileEntry;
                    if (vfe == null) return false;
                    if (!vfe.Package.UidLowerInvariant.Contains(searchLower)) return false;
                }
                // Filter zone gate, after the other checks.
                if (customActive && !FilterZone.PassesCustom(fe)) return false;
                return true;
            }
            // Directories skip the favorite, template and filter zone checks.
            var de = fd.DirectoryEntry;
            if (de != null)
            {
                if (!showHidden && de.IsHidden()) return false;
                if (!string.IsNullOrEmpty(searchLower) &&
                    !de.UidLowerInvariant.Contains(searchLower))
                {
                    // A package directory entry also matches on its package's uid.
                    var vde = de as MVR.FileManagement.VarDirectoryEntry;
                    if (vde == null) return false;
                    if (!vde.Package.UidLowerInvariant.Contains(searchLower)) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a file button through the browser's own CreateFileButton.
        /// </summary>
        private static uFileBrowser.FileButton CreateButtonFor(uFileBrowser.FileBrowser fb, uFileBrowser.FileBrowser.FileAndDirInfo fd)
        {
            object[] args;
            // Directories pass true as the third argument and false for the last three flags;
            // files pass their own favorite and template flags.
            if (fd.isDirectory)
                args = new object[] { fd.Name, fd.FullName, true, fd.isWriteable, fd.isHidden, fd.isHiddenModifiable,
                                      false, false, false };
            else
                args = new object[] { fd.Name, fd.FullName, false, fd.isWriteable, fd.isHidden, fd.isHiddenModifiable,
                                      fd.isFavorite, fd.isTemplate, fd.isTemplateModifiable };
            var btn = (uFileBrowser.FileButton)M_CreateButton.Invoke(fb, args);
            // Only successful creations are counted.
            if (btn != null) ButtonsCreated++;
            return btn;
        }
    }
}
