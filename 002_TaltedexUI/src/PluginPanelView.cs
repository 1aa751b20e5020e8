/*
 * Builds a uGUI scroll list over VaM's Plugins panel and refills it from the manager's private
 * plugin map. The constructor creates a root, a masked viewport and a content object, whose
 * vertical layout and size fitter make it grow with its rows. Rebuild destroys every row and
 * re-creates the toolbar, the favorite rows, one row per plugin and that plugin's script rows.
 * Click handlers change FavoriteStore or the collapsed set and then call MarkDirty, so changes
 * appear on the next refresh rather than inside the click. Row, Label, Icon and IconButton are the
 * helpers that every row is built from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Taltedex.UI
{
    // The icon view laid over the native Plugins panel: the add button and the favorites at the top, then
    // a row per plugin of the manager with its scripts. Rebuilt from the manager when marked dirty, at most
    // once a frame (PluginPanel's host calls RefreshIfDirty from LateUpdate).
    internal sealed class PluginPanelView
    {
        // VaM keeps its plugins in a non-public map; the view reads it, nothing else.
        private static readonly FieldInfo PluginsField = AccessTools.Field(typeof(MVRPluginManager), "pluginUIDToPlugin");

        /// <summary>
        /// The preferred height set on each row's LayoutElement.
        /// </summary>
        private const float RowHeight = 56f;
        private static readonly Color Background = new Color(0.05f, 0.06f, 0.08f, 0.96f);
        private static readonly Color TextColor = new Color(0.9f, 0.96f, 0.97f, 1f);
        private static readonly Color DimColor = new Color(0.55f, 0.63f, 0.66f, 1f);
        private static readonly Color IconColor = new Color(0.85f, 0.92f, 0.96f, 1f);
        private static readonly Color StarColor = new Color(1f, 0.8f, 0.25f, 1f);

        private readonly MVRPluginManager _manager;
        private readonly Font _font;
        private readonly Transform _content;
        /// <summary>
        /// Uids of plugins whose script rows are hidden. It starts empty, so every plugin shows its
        /// scripts until toggled.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>();
        /// <summary>
        /// Starts true so that the first RefreshIfDirty builds the list.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Reports whether the reflected field was found. Rebuild reads the field without checking
        /// it again.
        /// </summary>
        internal static bool Ready { get { return PluginsField != null; } }

        internal GameObject Root { get; private set; }

        internal PluginPanelView(MVRPluginManager manager, MVRPluginManagerUI ui, RectTransform panel, RectTransform scroll, Font font)
        {
            _manager = manager;
            _font = font;

            Root = new GameObject("taltedex-pluginpanel");
            // worldPositionStays false keeps the local layout values instead of preserving a world
            // position.
            Root.transform.SetParent(panel, false);
            RectTransform rt = Root.AddComponent<RectTransform>();
            PluginPanelUi.PlaceOverScroll(rt, panel, scroll);
            // Drawn right above the (hidden) scroll view, under the script UIs.
            if (scroll != null) Root.transform.SetSiblingIndex(scroll.GetSiblingIndex() + 1);
            Root.AddComponent<Image>().color = Background;

            GameObject viewport = Child(Root.transform, "viewport");
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one;
            vrt.offsetMin = Vector2.zero; vrt.offsetMax = Vector2.zero;
            // A Mask needs a graphic to clip against, and showMaskGraphic false keeps the white
            // image itself invisible.
            viewport.AddComponent<Image>().color = Color.white;
            viewport.AddComponent<Mask>().showMaskGraphic = false;

            GameObject content = Child(viewport.transform, "content");
            RectTransform crt = content.GetComponent<RectTransform>();
            // Anchored to the top edge across the full width with a top pivot, so the content
            // grows downward. The ContentSizeFitter sets its height from the rows.
            crt.anchorMin = new Vector2(0f, 1f); crt.anchorMax = Vector2.one;
            crt.pivot = new Vector2(0.5f, 1f);
            crt.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlWidth = true; layout.childControlHeight = true;
            // Rows fill the width but keep their own preferred height.
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _content = content.transform;

            // ScrollRect is added once viewport and content exist, so both references can be
            // assigned at once.
            ScrollRect sr = Root.AddComponent<ScrollRect>();
            sr.viewport = vrt;
            sr.content = crt;
            sr.horizontal = false;
            sr.vertical = true;
        }

        internal void MarkDirty() { _dirty = true; }

        internal void RefreshIfDirty()
        {
            if (!_dirty || Root == null) return;
            // Cleared before rebuilding, so a rebuild that throws is not retried every frame. It
            // runs again only when something marks the view dirty.
            _dirty = false;
            try { Rebuild(); }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[PluginPanel] refresh failed: " + ex.Message);
            }
        }

        private void Rebuild()
        {
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject old = _content.GetChild(i).gameObject;
                // Destroy takes effect only at the end of the frame, so the old row is hidden
                // first to keep it out of the layout next to the new rows.
                old.SetActive(false);
                UnityEngine.Object.Destroy(old);
            }

            Transform bar = Row("toolbar");
            IconButton(bar, "folder", "Add file...", IconColor, AddFromFile);
            Label(bar, "Plugins", 26, TextColor, true);

            List<Favorite> favorites = FavoriteStore.All;
            if (favorites.Count > 0) Label(Row("favorites"), "Favorites", 22, DimColor, true);
            // Favorites appear in the order that FavoriteStore.All returns them.
            for (int i = 0; i < favorites.Count; i++) AddFavoriteRow(favorites[i]);

            var plugins = PluginsField.GetValue(_manager) as Dictionary<string, MVRPlugin>;
            // When the map is missing or of another type, only the toolbar and favorites are
            // drawn.
            if (plugins == null) return;
            foreach (MVRPlugin plugin in plugins.Values)
                if (plugin != null) AddPluginRows(plugin);
        }

        // A favorite that still resolves adds its file as a new plugin; one that doesn't is shown as missing.
        private void AddFavoriteRow(Favorite fav)
        {
            // A favorite inside a package shows its label followed by the file name. Any other
            // favorite shows only its label.
            string text = fav.InPackage ? fav.Label + " / " + Path.GetFileName(fav.Path) : fav.Label;
            string path = FavoriteStore.Resolve(fav);
            Transform row = Row("favorite");
            // An unresolved favorite gets a dim row with no Button, so it cannot be clicked.
            if (path == null)
            {
                Icon(row, "star", DimColor);
                Label(row, text + " (missing)", 22, DimColor, true);
                return;
            }
            row.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            // The handler captures the path resolved during this rebuild.
            row.gameObject.AddComponent<Button>().onClick.AddListener(() => AddPlugin(path));
            Icon(row, "star", StarColor);
            Label(row, text, 22, TextColor, true);
        }

        private void AddPluginRows(MVRPlugin plugin)
        {
            string url = plugin.pluginURLJSON != null ? plugin.pluginURLJSON.val : null;
            bool open = !_collapsed.Contains(plugin.uid);
            Transform row = Row("plugin " + plugin.uid);
            IconButton(row, "chevron-down", open ? "hide" : "scripts", IconColor, () =>
            {
                // Toggles the plugin: Remove returns false when the uid was absent, and in that
                // case it is added.
                if (!_collapsed.Remove(plugin.uid)) _collapsed.Add(plugin.uid);
                MarkDirty();
            });
            Label(row, string.IsNullOrEmpty(url) ? "(no file)" : url, 24, TextColor, true);
            Favorite fav = FavoriteStore.FromUrl(url);
            // No star button is shown when FromUrl gives null.
            if (fav != null)
            {
                bool starred = FavoriteStore.Contains(fav);
                IconButton(row, "star", starred ? "unstar" : "star", starred ? StarColor : IconColor, () =>
                {
                    // Membership is checked again at click time rather than taken from starred, so
                    // the click acts on the store's current state.
                    if (FavoriteStore.Contains(fav)) FavoriteStore.Remove(fav);
                    else FavoriteStore.Add(fav);
                    MarkDirty();
                });
            }
            IconButton(row, "refresh", "reload", IconColor, () => plugin.Reload());
            IconButton(row, "trash", "remove", IconColor, () => _manager.RemovePlugin(plugin));

            // A collapsed plugin, or one without a controller list, shows only its header row.
            if (!open || plugin.scriptControllers == null) return;
            for (int i = 0; i < plugin.scriptControllers.Count; i++)
            {
                // Null controllers and controllers without a script are skipped.
                MVRScript script = plugin.scriptControllers[i] != null ? plugin.scriptControllers[i].script : null;
                if (script == null) continue;
                Transform srow = Row("script " + script.storeId);
                Label(srow, "      " + ScriptName(script), 22, TextColor, true);
                if (PluginPanel.ShowParamCount)
                    Label(srow, script.GetAllParamAndActionNames().Count.ToString(), 22, DimColor, false);
                IconButton(srow, "flask", "open UI", IconColor, () => OpenScriptUI(script));
            }
        }

        // As the native add button: a new plugin slot, then VaM's own file choice for its url.
        private void AddFromFile()
        {
            MVRPlugin plugin = _manager.CreatePlugin();
            // If the plugin or its url storable is null, nothing further happens after
            // CreatePlugin.
            if (plugin != null && plugin.pluginURLJSON != null) plugin.pluginURLJSON.FileBrowse();
        }

        private void AddPlugin(string path)
        {
            MVRPlugin plugin = _manager.CreatePlugin();
            if (plugin != null && plugin.pluginURLJSON != null) plugin.pluginURLJSON.val = path;
        }

        // The script's own UI, as the native "Open Custom UI" shows it over the panel.
        private static void OpenScriptUI(MVRScript script)
        {
            if (script.UITransform == null) return;
            script.UITransform.gameObject.SetActive(true);
            // Moving the UI to the last sibling draws it above its siblings, including this view.
            script.UITransform.SetAsLastSibling();
        }

        // A script's store id is "<plugin uid>_<class name>".
        private static string ScriptName(MVRScript script)
        {
            string id = script.storeId ?? string.Empty;
            int cut = id.IndexOf('_');
            // Cuts at the first underscore: "P_MyScript" gives "MyScript", "a_b_c" gives "b_c",
            // and an id without an underscore is returned whole.
            return cut >= 0 ? id.Substring(cut + 1) : id;
        }

        // -- BUILDING BLOCKS ----------------------------------------------------

        private static GameObject Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // A new GameObject has a plain Transform, and adding a RectTransform replaces it so
            // uGUI layout applies.
            go.AddComponent<RectTransform>();
            return go;
        }

        private Transform Row(string name)
        {
            GameObject go = Child(_content, name);
            HorizontalLayoutGroup h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 8f;
            h.childControlWidth = true; h.childControlHeight = true;
            // Children keep their preferred widths and stretch to the full row height.
            h.childForceExpandWidth = false; h.childForceExpandHeight = true;
            go.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            return go.transform;
        }

        private Text Label(Transform parent, string content, int size, Color color, bool stretch)
        {
            GameObject go = Child(parent, "label");
            Text t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.color = color;
            t.alignment = stretch ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            // The label ignores raycasts, so clicks reach the row or the button underneath.
            t.raycastTarget = false;
            t.text = content;
            LayoutElement le = go.AddComponent<LayoutElement>();
            // Stretching labels take the leftover width, while fixed labels get a preferred width
            // of 72.
            if (stretch) le.flexibleWidth = 1f;
            else le.preferredWidth = 72f;
            return t;
        }

        private static Image Icon(Transform parent, string icon, Color tint)
        {
            GameObject go = Child(parent, "icon-" + icon);
            Image image = go.AddComponent<Image>();
            image.sprite = IconBank.Get(icon);
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = tint;
            go.AddComponent<LayoutElement>().preferredWidth = 40f;
            return image;
        }

        // An icon with its caption under it; the whole cell is the button.
        private void IconButton(Transform parent, string icon, string caption, Color tint, UnityAction onClick)
        {
            GameObject go = Child(parent, "button-" + icon);
            Image hit = go.AddComponent<Image>();
            // The nearly transparent image is the Button's hit area across the whole cell.
            hit.color = new Color(1f, 1f, 1f, 0.04f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = hit;
            button.onClick.AddListener(onClick);
            go.AddComponent<LayoutElement>().preferredWidth = 84f;

            Image image = Icon(go.transform, icon, tint);
            RectTransform irt = image.rectTransform;
            // The icon is pinned to the top centre at 34 by 34, two units below the top edge.
            irt.anchorMin = new Vector2(0.5f, 1f); irt.anchorMax = new Vector2(0.5f, 1f);
            irt.pivot = new Vector2(0.5f, 1f);
            irt.sizeDelta = new Vector2(34f, 34f);
            irt.anchoredPosition = new Vector2(0f, -2f);

            Text t = Label(go.transform, caption, 14, DimColor, true);
            t.alignment = TextAnchor.LowerCenter;
            RectTransform trt = t.rectTransform;
            // The caption is an 18-unit strip along the bottom edge. The cell has no layout group,
            // so the Label's own LayoutElement has no effect here.
            trt.anchorMin = Vector2.zero; trt.anchorMax = new Vector2(1f, 0f);
            trt.pivot = new Vector2(0.5f, 0f);
            trt.sizeDelta = new Vector2(0f, 18f);
        }
    }
}
