using UnityEngine;

namespace Taltedex.UI
{
    // Layout shared by the plugins panel view and its calibration probe.
    internal static class PluginPanelUi
    {
        // Sets rt (a child of the panel) over the native scroll view's area, or over the whole panel when
        // there is none.
        internal static void PlaceOverScroll(RectTransform rt, RectTransform panel, RectTransform scroll)
        {
            if (scroll == null)
            {
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                return;
            }
            if (scroll.parent == panel)
            {
                rt.anchorMin = scroll.anchorMin; rt.anchorMax = scroll.anchorMax;
                rt.pivot = scroll.pivot;
                rt.offsetMin = scroll.offsetMin; rt.offsetMax = scroll.offsetMax;
                return;
            }
            // Deeper in the panel: the scroll view's corners brought into the panel's space, measured from
            // its bottom-left corner.
            var corners = new Vector3[4];
            scroll.GetWorldCorners(corners);
            Vector3 min = panel.InverseTransformPoint(corners[0]);
            Vector3 max = panel.InverseTransformPoint(corners[2]);
            Rect r = panel.rect;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(min.x - r.xMin, min.y - r.yMin);
            rt.offsetMax = new Vector2(max.x - r.xMin, max.y - r.yMin);
        }
    }
}
