/*
 * Tick acts only on the frame the key goes down while the dump is enabled. It gathers every canvas
 * Unity reports, skips those nested in another canvas, and hands each root to Walk. Walk appends
 * one line per transform and recurses depth-first into the children in order, indenting two spaces
 * per level. The whole tree goes out as one log entry.
 */
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Taltedex.UI
{
    // Debug aid: on its key, writes the UI tree of the scene's canvases to the log, one GameObject a line,
    // indented by depth, with its active flag, its components and, for a Text, its text.
    internal static class UiTreeDump
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyboardShortcut> _key;

        internal static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind("UiTreeDump", "Enabled", false,
                "Writes the UI tree of every canvas to the log when Key is pressed (objects, active flags, "
             + "components, texts). Used to find VaM's panels. Verbose.");
            _key     = config.Bind("UiTreeDump", "Key", new KeyboardShortcut(KeyCode.F9),
                "Key that writes the UI tree when Enabled. Default F9.");
        }

        internal static void Tick()
        {
            if (_enabled == null || !_enabled.Value || Plugin.Log == null) return;
            if (Plugin.IsTextInputFocused() || !_key.Value.IsDown()) return;

            var sb = new StringBuilder();
            sb.AppendLine("[UiTreeDump] UI tree");
            // FindObjectsOfType leaves out inactive objects, so canvases on inactive objects are
            // not found, though inactive children of a found canvas are still walked.
            Canvas[] canvases = Object.FindObjectsOfType<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                // A nested canvas is written with its root's tree.
                Transform parent = canvases[i].transform.parent;
                // The search starts at the parent because GetComponentInParent on the canvas
                // itself would find that same canvas.
                if (parent != null && parent.GetComponentInParent<Canvas>() != null) continue;
                Walk(canvases[i].transform, 1, sb);
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2);
            sb.Append(t.gameObject.activeSelf ? "+ " : "- ");
            sb.Append(t.name);
            Component[] all = t.GetComponents<Component>();
            // sep opens the bracket before the first component and then acts as a separator, so
            // the bracket closes only if a component was written, e.g. "  [CanvasRenderer Image]".
            string sep = "  [";
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i] is Transform) continue;
                sb.Append(sep).Append(all[i].GetType().Name);
                sep = " ";
            }
            if (sep == " ") sb.Append(']');
            Text txt = t.GetComponent<Text>();
            if (txt != null) sb.Append("  \"").Append((txt.text ?? string.Empty).Replace("\n", "\\n")).Append('"');
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, sb);
        }
    }
}
