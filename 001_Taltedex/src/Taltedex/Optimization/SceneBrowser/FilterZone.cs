using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Taltedex.Optimization.SceneBrowser
{
    // ======================================================================
    // FilterZone — a column beside the browser's grid listing the creators of
    // the current listing's files (a package's creator, "Local" for loose
    // files) as toggles with their counts. While at least one is on, only
    // the files of those creators pass.
    // ======================================================================
    internal static class FilterZone
    {
        private const string LocalCreator = "Local";
        private const float ZoneWidth = 220f;
        private const float RowHeight = 32f;
        private static readonly Color OnColor = new Color(0.3f, 0.5f, 0.8f, 0.9f);
        private static readonly Color OffColor = new Color(0.2f, 0.2f, 0.2f, 0.8f);

        /// <summary>
        /// Only one zone exists at a time, bound to _fb. Attaching to another browser removes the
        /// old zone.
        /// </summary>
        private static uFileBrowser.FileBrowser _fb;
        private static GameObject _zone;
        private static int _columns;
        /// <summary>
        /// Starts true so the first sync builds the toggles.
        /// </summary>
        private static bool _needsRebuild = true;
        private static readonly HashSet<string> Selected = new HashSet<string>();

        /// <summary>The listing changed: the next grid sync rebuilds the toggles.</summary>
        internal static void MarkNeedsRebuild()
        {
            _needsRebuild = true;
        }

        /// <summary>True while the zone stands beside this browser's grid (set up on first use).</summary>
        internal static bool ActiveFor(uFileBrowser.FileBrowser fb)
        {
            if (fb == null || fb.fileContent == null) return false;
            // A different browser, or a zone that was destroyed or never created, triggers Attach
            // again.
            if (_fb != fb || _zone == null) Attach(fb);
            return _zone != null;
        }

        /// <summary>The grid keeps the column count it had before the zone took its side.</summary>
        internal static void EnforceColumns(uFileBrowser.FileBrowser fb)
        {
            // _columns is 0 until Attach, and only the attached browser is held to it.
            if (fb == _fb && _columns > 0 && fb.columnCount != _columns)
                fb.columnCount = _columns;
        }

        /// <summary>Rebuilds the toggles from the sorted entries after a new listing, counting those the browser shows.</summary>
        internal static void OnGridSynced(uFileBrowser.FileBrowser fb, IList sorted, bool showHidden, bool onlyFav, bool onlyTpl)
        {
            // Toggles are built once per listing. Later syncs of the same listing keep the toggles
            // and their states.
            if (!_needsRebuild || fb != _fb || _zone == null) return;
            _needsRebuild = false;

            // Case-insensitive keys, so creators differing only in case share one toggle. Rows
            // come out sorted alphabetically.
            var counts = new SortedDictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (uFileBrowser.FileBrowser.FileAndDirInfo fd in sorted)
            {
                // Entries with no FileEntry are not counted.
                if (fd.FileEntry == null || !FileBrowserBind.Passes(fd, showHidden, onlyFav, onlyTpl, null, false)) continue;
                string creator = CreatorOf(fd.FileEntry);
                int n;
                counts.TryGetValue(creator, out n);
                counts[creator] = n + 1;
            }
            Selected.RemoveWhere(c => !counts.ContainsKey(c));   // no hidden filter without its toggle

            var zt = _zone.transform;
            for (int i = zt.childCount - 1; i >= 0; i--)
                Object.Destroy(zt.GetChild(i).gameObject);
            int row = 0;
            foreach (var kv in counts)
                MakeToggle(zt, kv.Key, kv.Key + " (" + kv.Value + ")", row++);
        }

        /// <summary>With a creator selected, only that creator's files pass.</summary>
        internal static bool PassesCustom(MVR.FileManagement.FileEntry fe)
        {
            return Selected.Count == 0 || Selected.Contains(CreatorOf(fe));
        }

        private static string CreatorOf(MVR.FileManagement.FileEntry fe)
        {
            var vfe = fe as MVR.FileManagement.VarFileEntry;
            // Loose files and package entries without a package fall under "Local".
            return vfe != null && vfe.Package != null ? vfe.Package.Creator : LocalCreator;
        }

        // The zone takes the left side of the files view; the view moves right by its width,
        // and the view of the browser it leaves moves back.
        private static void Attach(uFileBrowser.FileBrowser fb)
        {
            // Gives the previous browser's view back the width the zone took from it.
            if (_zone != null)
            {
                Object.Destroy(_zone);
                var left = FilesView(_fb);
                var back = left.offsetMin;
                back.x -= ZoneWidth;
                left.offsetMin = back;
            }
            _fb = fb;
            _zone = null;
            _columns = fb.columnCount;
            _needsRebuild = true;
            Selected.Clear();

            var view = FilesView(fb);
            // With no parent, _zone stays null and ActiveFor returns false. The next call tries
            // Attach again.
            if (view.parent == null) return;

            _zone = new GameObject("taltedex-filter-zone");
            _zone.transform.SetParent(view.parent, false);
            var rt = _zone.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ZoneWidth, 0f);
            rt.anchoredPosition = view.anchoredPosition;
            var offset = view.offsetMin;
            offset.x += ZoneWidth;
            view.offsetMin = offset;
        }

        private static RectTransform FilesView(uFileBrowser.FileBrowser fb)
        {
            return fb.filesScrollRect != null
                ? (RectTransform)fb.filesScrollRect.transform
                : fb.fileContent;
        }

        private static void MakeToggle(Transform parent, string creator, string label, int row)
        {
            var go = new GameObject("creator-" + creator);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(0f, RowHeight);
            rt.anchoredPosition = new Vector2(0f, -row * RowHeight);
            var bg = go.AddComponent<Image>();
            bg.color = Selected.Contains(creator) ? OnColor : OffColor;

            var textGo = new GameObject("label");
            textGo.transform.SetParent(go.transform, false);
            var text = textGo.AddComponent<Text>();
            text.font = _fb.showingCountText != null ? _fb.showingCountText.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 20;
            text.alignment = TextAnchor.MiddleLeft;
            text.text = label;

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = bg;
            toggle.isOn = Selected.Contains(creator);
            // Captured so the listener refreshes the browser this toggle was built for, even after
            // _fb moves on.
            var fb = _fb;
            toggle.onValueChanged.AddListener(on =>
            {
                // The selection outlives rebuilds. OnGridSynced drops only creators that are
                // missing from the new listing.
                if (on) Selected.Add(creator);
                else Selected.Remove(creator);
                bg.color = on ? OnColor : OffColor;
                FileBrowserBind.RefreshAfterFilterChange(fb);
            });
        }
    }
}
