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
            // The scroll view is a child of the panel (the probe and the view are drawn as its siblings).
            rt.anchorMin = scroll.anchorMin; rt.anchorMax = scroll.anchorMax;
            rt.pivot = scroll.pivot;
            rt.offsetMin = scroll.offsetMin; rt.offsetMax = scroll.offsetMax;
        }
    }
}
