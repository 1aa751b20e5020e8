/*
 * Replaces the plugin list in each plugin manager's UI with a PluginPanelView, using Harmony
 * postfixes on MVRPluginManager. BindConfig must run before Install, since Enabled stays false
 * until its config entry exists. Install then patches InitUI to attach the view, and four other
 * manager methods only to mark it dirty. Each manager is tracked in Panels by instance id as a
 * Bound, which holds the view, the optional probe and the hidden native objects that Restore shows
 * again. Repainting happens in PanelHost.LateUpdate, so the patched calls only set a flag; two
 * diagnostic settings log the UI tree or show a probe instead of the view.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Taltedex.UI
{
    // The native Plugins panel (atom inspector, Scene Plugins, Session Plugins) replaced by a
    // library view. MVRPluginManager.InitUI is the single hook-up point. The native scroll view and add
    // button are hidden, not destroyed, and come back on uninstall.
    internal static class PluginPanel
    {
        /// <summary>
        /// Harmony id for every patch here; UnpatchSelf in Uninstall removes the patches made under
        /// this id.
        /// </summary>
        private const string HarmonyId = "taltedex.ui.pluginpanel";

        private static Harmony _harmony;
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _showParamCount;
        private static ConfigEntry<bool> _dumpHierarchy;
        private static ConfigEntry<bool> _probeVisual;

        /// <summary>
        /// Must run before Install: until then Enabled is false, and the two diagnostic settings
        /// are treated as off.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            _enabled       = config.Bind("PluginPanel", "Enabled", true,
                "Replaces the native Plugins panel (atoms, Scene Plugins, Session Plugins) with "
             + "the Taltedex icon UI with favorites. false = original VaM panel, untouched.");
            _showParamCount= config.Bind("PluginPanel", "ShowParamCount", true,
                "Shows on each script the number of params and actions it exposes "
             + "(GetAllParamAndActionNames).");
            _dumpHierarchy = config.Bind("PluginPanel", "DumpHierarchy", false,
                "Writes the panel's UI tree to the log on its first opening (names, components, "
             + "sizes, font sizes). Used to recalibrate if VaM changes its UI. Verbose.");
            _probeVisual   = config.Bind("PluginPanel", "ProbeVisual", false,
                "Shows a calibration target instead of the panel: container dimensions and "
             + "font/icon samples. Only useful for redrawing the UI.");
        }

        /// <summary>
        /// False until BindConfig has run.
        /// </summary>
        internal static bool Enabled { get { return _enabled != null && _enabled.Value; } }
        /// <summary>
        /// Unlike Enabled, an unbound entry counts as true.
        /// </summary>
        internal static bool ShowParamCount { get { return _showParamCount == null || _showParamCount.Value; } }

        internal static void Install(ManualLogSource log)
        {
            _log = log;
            // When disabled nothing is patched, so the native panel is untouched and Uninstall
            // finds nothing to undo.
            if (!Enabled) return;

            MethodInfo initUi = AccessTools.Method(typeof(MVRPluginManager), "InitUI");
            // Both the native method and PluginPanelView.Ready are required; if either is missing
            // the feature is turned off before any patch.
            if (initUi == null || !PluginPanelView.Ready)
            {
                _log.LogError("[PluginPanel] native target not found (MVRPluginManager changed?) — DISABLED.");
                return;
            }
            try
            {
                _harmony = new Harmony(HarmonyId);
                // InitUI is the required patch; if it throws, the catch rolls everything back
                // through Uninstall.
                _harmony.Patch(initUi, postfix: new HarmonyMethod(typeof(PluginPanel), "InitUiPostfix"));
                // These patches are optional one by one: PatchDirty catches its own errors, so
                // they never cause a rollback.
                PatchDirty("CreatePluginWithId");
                PatchDirty("RemovePlugin");
                PatchDirty("CreateScriptController");
                PatchDirty("DestroyScriptController");
                _log.LogInfo("[PluginPanel] active.");
            }
            catch (Exception ex)
            {
                _log.LogError("[PluginPanel] installation failed — DISABLED: " + ex);
                Uninstall();
            }
        }

        // Marks the view dirty after the native plugin list changes. Best-effort: a method that moved is
        // only logged, never fatal.
        private static void PatchDirty(string method)
        {
            try
            {
                MethodInfo mi = AccessTools.Method(typeof(MVRPluginManager), method);
                if (mi == null)
                {
                    _log.LogWarning("[PluginPanel] " + method + " not found — the view will be less responsive.");
                    return;
                }
                _harmony.Patch(mi, postfix: new HarmonyMethod(typeof(PluginPanel), "DirtyPostfix"));
            }
            catch (Exception ex)
            {
                _log.LogWarning("[PluginPanel] cannot patch " + method + ": " + ex.Message);
            }
        }

        internal static void Uninstall()
        {
            try
            {
                // Views are destroyed and native objects shown again before the patches are
                // removed.
                foreach (var pair in Panels) Restore(pair.Value);
                Panels.Clear();
                if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            }
            catch (Exception ex) { if (_log != null) _log.LogWarning("[PluginPanel] partial uninstall: " + ex.Message); }
        }

        public static void InitUiPostfix(MVRPluginManager __instance)
        {
            // Enabled is checked on every call, so turning it off stops new attachments but leaves
            // views that already exist.
            if (!Enabled || __instance == null) return;
            // Errors stay here, so the native InitUI result stands and the native panel stays
            // visible.
            try { Attach(__instance); }
            catch (Exception ex)
            {
                if (_log != null) _log.LogWarning("[PluginPanel] hook-up failed (native panel kept): " + ex.Message);
            }
        }

        // The add/remove calls are frequent, hence the cheap mark-only path; the actual repaint runs
        // from LateUpdate.
        public static void DirtyPostfix(MVRPluginManager __instance)
        {
            if (__instance == null) return;
            Bound b;
            // Managers that were never attached have no entry and are ignored.
            if (Panels.TryGetValue(__instance.GetInstanceID(), out b) && b.View != null)
                b.View.MarkDirty();
        }

        private static void Attach(MVRPluginManager manager)
        {
            // Returns quietly when the manager has no UI transform or the expected components; the
            // native panel stays as it is.
            if (manager.UITransform == null) return;
            MVRPluginManagerUI ui = manager.UITransform.GetComponentInChildren<MVRPluginManagerUI>(true);
            if (ui == null || ui.pluginListPanel == null) return;

            int id = manager.GetInstanceID();
            Bound b;
            // A second InitUI on the same manager reuses its Bound, so each manager gets at most
            // one view.
            if (!Panels.TryGetValue(id, out b))
            {
                b = new Bound { Manager = manager };
                Panels[id] = b;
            }
            // These references are looked up again on every call.
            b.Ui = ui;
            b.NativeScroll = FindScrollView(ui.pluginListPanel);
            b.NativeAdd = ui.addPluginButton != null ? ui.addPluginButton.gameObject : null;

            // Sprites are needed by the probe as much as by the library.
            IconBank.Load();

            // Dumped limits the dump to once per manager, even when InitUI runs again.
            if (_dumpHierarchy != null && _dumpHierarchy.Value && !b.Dumped)
            {
                b.Dumped = true;
                DumpHierarchy(manager, ui);
            }

            RectTransform panel = ui.transform as RectTransform;
            RectTransform scroll = b.NativeScroll != null ? b.NativeScroll.transform as RectTransform : null;
            // Checked after the dump, so such a UI is still logged but gets no view and no probe.
            if (panel == null) return;

            // Probe mode comes first: native objects are hidden, the probe is shown and no view is
            // built.
            if (_probeVisual != null && _probeVisual.Value)
            {
                HideNative(b);
                BuildProbe(b, ui, panel, scroll);
                return;
            }

            // The first attach builds the view with the borrowed font and gives its root a
            // PanelHost for frame updates; later attaches only mark it dirty.
            if (b.View == null)
            {
                b.View = new PluginPanelView(manager, ui, panel, scroll, BorrowFont(ui));
                b.View.Root.AddComponent<PanelHost>().View = b.View;
            }
            else
            {
                b.View.MarkDirty();
            }
            // Runs after the view exists, so if the constructor throws the native panel stays
            // visible.
            HideNative(b);
        }

        private static void HideNative(Bound b)
        {
            // SetActive(false) keeps the objects alive for Restore.
            if (b.NativeScroll != null) b.NativeScroll.SetActive(false);
            if (b.NativeAdd != null) b.NativeAdd.SetActive(false);
        }

        private static void Restore(Bound b)
        {
            if (b == null) return;
            // Destroying the root GameObject also removes its PanelHost and children.
            if (b.View != null && b.View.Root != null) UnityEngine.Object.Destroy(b.View.Root);
            b.View = null;
            if (b.Probe != null) { UnityEngine.Object.Destroy(b.Probe); b.Probe = null; }
            if (b.NativeScroll != null) b.NativeScroll.SetActive(true);
            if (b.NativeAdd != null)    b.NativeAdd.SetActive(true);
        }

        // The nearest ScrollRect at or above the container (up to 4 levels), for the hide/restore path.
        private static GameObject FindScrollView(UnityEngine.Transform content)
        {
            UnityEngine.Transform t = content;
            // Checks content itself and up to three ancestors, four transforms in all, and returns
            // the object that carries the ScrollRect.
            for (int i = 0; t != null && i < 4; i++, t = t.parent)
                if (t.GetComponent<ScrollRect>() != null) return t.gameObject;
            return null;
        }

        // The first font used by the native panel, the builtin one otherwise.
        private static Font BorrowFont(MVRPluginManagerUI ui)
        {
            // Includes inactive children.
            Text[] texts = ui.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] != null && texts[i].font != null) return texts[i].font;
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // -- VISUAL PROBE -------------------------------------------------------

        private static void BuildProbe(Bound b, MVRPluginManagerUI ui, RectTransform panel, RectTransform scroll)
        {
            // One probe per manager; later attaches keep the existing one.
            if (b.Probe != null) return;
            Font font = BorrowFont(ui);

            GameObject root = new GameObject("taltedex-pluginpanel-probe");
            root.transform.SetParent(panel, false);
            RectTransform rt = root.AddComponent<RectTransform>();
            PluginPanelUi.PlaceOverScroll(rt, panel, scroll);
            // Drawn right above the scroll view.
            if (scroll != null) root.transform.SetSiblingIndex(scroll.GetSiblingIndex() + 1);
            Image bg = root.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.06f, 0.08f, 0.96f);
            // Stored before the probe is filled, so Restore still removes it if a later step
            // throws.
            b.Probe = root;

            Text info = ReferenceText(ui);
            var sb = new StringBuilder();
            sb.AppendLine("TALTEDEX — Plugins panel calibration target");
            sb.AppendLine();
            sb.AppendLine("owner   : " + DescribeOwner(b.Manager));
            sb.AppendLine("panel   : " + Describe(panel));
            if (scroll != null) sb.AppendLine("scroll  : " + Describe(scroll));
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            if (canvas != null)
                sb.AppendLine("canvas  : " + canvas.name + "  mode=" + canvas.renderMode + "  lossyScale=" + canvas.transform.lossyScale.x.ToString("0.#####"));
            sb.AppendLine("font    : " + (font != null ? font.name : "<none>") + "   native reference = " + (info != null ? info.name + " fontSize=" + info.fontSize : "<not found>"));
            // Occupies the top band of the panel, anchor y 0.76 to 1.
            Text head = MakeText(root.transform, "info", font, 26, TextAnchor.UpperLeft, new Vector2(0f, 0.76f), new Vector2(1f, 1f), sb.ToString());
            head.color = new Color(0.62f, 0.86f, 1f, 1f);

            int[] sizes = { 20, 24, 28, 32, 38, 44 };
            for (int i = 0; i < sizes.Length; i++)
            {
                // Rows go down from y 0.74 in steps of 0.052 of the panel height, each 0.05 tall:
                // size 20 spans 0.69 to 0.74 and size 44 spans 0.43 to 0.48.
                float y = 0.74f - i * 0.052f;
                Text t = MakeText(root.transform, "sample-" + sizes[i], font, sizes[i], TextAnchor.MiddleLeft,
                    new Vector2(0.02f, y - 0.05f), new Vector2(0.66f, y),
                    sizes[i] + "  AcidBubbles.Timeline  164");
                t.color = new Color(0.9f, 0.96f, 0.97f, 1f);
            }

            // Each icon at two sizes: 44 px on the top row, 64 px on the bottom row.
            string[] icons = { "folder", "refresh", "trash", "flask", "star", "chevron-down" };
            for (int i = 0; i < icons.Length; i++)
            {
                // Top row steps 64 px for 44 px icons and bottom row steps 84 px for 64 px icons,
                // leaving a 20 px gap in both.
                MakeIcon(root.transform, icons[i], 30f + i * 64f, 700f, 44f);
                MakeIcon(root.transform, icons[i], 30f + i * 84f, 780f, 64f);
            }
            Text legend = MakeText(root.transform, "legend", font, 22, TextAnchor.UpperLeft,
                new Vector2(0.02f, 0.06f), new Vector2(0.98f, 0.12f),
                "icons: top row 44 px, bottom row 64 px — a RED icon means not found");
            legend.color = new Color(0.55f, 0.63f, 0.66f, 1f);
        }

        /// <summary>
        /// Places an icon by pixel offsets from the parent's top-left corner: anchors and pivot sit
        /// at (0,1), so y is negated to go down. With no sprite the Image has no texture and gets
        /// the red tint named in the legend.
        /// </summary>
        private static void MakeIcon(Transform parent, string icon, float x, float y, float size)
        {
            Sprite sprite = IconBank.Get(icon);
            GameObject go = new GameObject("icon-" + icon + "-" + size);
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = sprite != null ? new Color(0.85f, 0.92f, 0.96f, 1f) : new Color(0.9f, 0.25f, 0.25f, 1f);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Prefers the add button's label as the native size reference, otherwise the first Text in
        /// the panel.
        /// </summary>
        private static Text ReferenceText(MVRPluginManagerUI ui)
        {
            if (ui.addPluginButton != null)
            {
                Text t = ui.addPluginButton.GetComponentInChildren<Text>(true);
                if (t != null) return t;
            }
            return ui.GetComponentInChildren<Text>(true);
        }

        private static Text MakeText(Transform parent, string name, Font font, int size, TextAnchor anchor,
            Vector2 anchorMin, Vector2 anchorMax, string content)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Text t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = anchor;
            // Text overflows rather than wraps; the offsets below inset it 16 px on the left and
            // right of its anchored band.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.text = content;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = new Vector2(16f, 0f); rt.offsetMax = new Vector2(-16f, 0f);
            return t;
        }

        // -- HIERARCHY DUMP -----------------------------------------------------

        private static void DumpHierarchy(MVRPluginManager manager, MVRPluginManagerUI ui)
        {
            // Errors are logged rather than thrown, since Attach calls this before building
            // anything and would otherwise stop.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("[PluginPanel] Plugins panel hierarchy");
                sb.AppendLine("  owner          : " + DescribeOwner(manager));
                sb.AppendLine("  pluginListPanel: " + Path(ui.pluginListPanel));
                sb.AppendLine("  addPluginButton: " + (ui.addPluginButton != null ? Path(ui.addPluginButton.transform) : "<null>"));
                sb.AppendLine("  scriptUIParent : " + (ui.scriptUIParent != null ? Path(ui.scriptUIParent) : "<null>"));
                sb.AppendLine();
                // Depth 0 to 5 inclusive: the panel plus five levels below it.
                Walk(ui.transform, 0, 5, sb);
                _log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { _log.LogWarning("[PluginPanel] dump failed: " + ex.Message); }
        }

        /// <summary>
        /// One line per transform: two spaces of indent per level, then + or - by activeSelf, the
        /// name, the rect summary, the component types and any Text font size.
        /// </summary>
        private static void Walk(UnityEngine.Transform t, int depth, int maxDepth, StringBuilder sb)
        {
            if (t == null || depth > maxDepth) return;
            sb.Append(' ', depth * 2);
            sb.Append(t.gameObject.activeSelf ? "+ " : "- ");
            sb.Append(t.name);
            RectTransform rt = t as RectTransform;
            if (rt != null) sb.Append("  ").Append(Describe(rt));

            string comps = Components(t);
            if (comps.Length > 0) sb.Append("  [").Append(comps).Append(']');

            Text txt = t.GetComponent<Text>();
            if (txt != null) sb.Append("  font=").Append(txt.fontSize);

            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, maxDepth, sb);
        }

        /// <summary>
        /// RectTransform is left out because Describe already reports it; null components are
        /// skipped.
        /// </summary>
        private static string Components(UnityEngine.Transform t)
        {
            Component[] all = t.GetComponents<Component>();
            var sb = new StringBuilder();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                if (all[i] is RectTransform) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(all[i].GetType().Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rounded summary of rect size, anchors, sizeDelta and anchoredPosition, e.g.
        /// "rect=400x600 anch=(0,0)-(1,1) size=0x0 pos=0,0".
        /// </summary>
        private static string Describe(RectTransform rt)
        {
            Rect r = rt.rect;
            return "rect=" + r.width.ToString("0.#") + "x" + r.height.ToString("0.#")
                + " anch=(" + rt.anchorMin.x.ToString("0.##") + "," + rt.anchorMin.y.ToString("0.##")
                + ")-(" + rt.anchorMax.x.ToString("0.##") + "," + rt.anchorMax.y.ToString("0.##")
                + ") size=" + rt.sizeDelta.x.ToString("0.#") + "x" + rt.sizeDelta.y.ToString("0.#")
                + " pos=" + rt.anchoredPosition.x.ToString("0.#") + "," + rt.anchoredPosition.y.ToString("0.#");
        }

        /// <summary>
        /// Prepends at most twelve ancestor names, each followed by '/', so deeper objects show a
        /// shortened path.
        /// </summary>
        private static string Path(UnityEngine.Transform t)
        {
            if (t == null) return "<null>";
            var sb = new StringBuilder(t.name);
            UnityEngine.Transform p = t.parent;
            for (int i = 0; p != null && i < 12; i++, p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// A manager on an atom is described by the atom's uid and type, any other by its own
        /// object name.
        /// </summary>
        private static string DescribeOwner(MVRPluginManager manager)
        {
            if (manager.containingAtom != null)
                return "atom " + manager.containingAtom.uid + " (type " + manager.containingAtom.type + ")";
            return "hors atom (Session/Scene Plugins) — " + manager.name;
        }

        /// <summary>
        /// Keyed by the manager's GetInstanceID; entries stay until Uninstall clears them.
        /// </summary>
        private static readonly Dictionary<int, Bound> Panels = new Dictionary<int, Bound>();

        /// <summary>
        /// Per-manager state shared by Attach, DirtyPostfix and Restore.
        /// </summary>
        private sealed class Bound
        {
            public MVRPluginManager Manager;
            public MVRPluginManagerUI Ui;
            public PluginPanelView View;
            public GameObject Probe;
            public GameObject NativeScroll;
            public GameObject NativeAdd;
            /// <summary>
            /// Set once the hierarchy has been dumped for this manager.
            /// </summary>
            public bool Dumped;
        }

        // Drives the view from the frame loop: marks it dirty when enabled, refreshes it in LateUpdate.
        private sealed class PanelHost : MonoBehaviour
        {
            internal PluginPanelView View;

            /// <summary>
            /// A panel that comes back into view is marked dirty, so it repaints on its next
            /// LateUpdate.
            /// </summary>
            private void OnEnable() { if (View != null) View.MarkDirty(); }
            /// <summary>
            /// Picks up the marks set by DirtyPostfix, Attach and OnEnable.
            /// </summary>
            private void LateUpdate() { if (View != null) View.RefreshIfDirty(); }
        }
    }
}
