using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps;

/// <summary>
/// Soft-dependency bridge to Jatify's UI container (<c>jatify.ui</c>).
/// Every entry point degrades to a no-op when Jatify isn't installed.
/// </summary>
internal static class JatifyCompat
{
    internal const string Guid = "jatify.ui";

    private const int SortingOrder = 30400;

    private static bool? loaded;
    private static Transform jatifyRoot;

    /// <summary>
    /// The container panels should be reparented into, or null when Jatify
    /// isn't installed / isn't in the hierarchy.
    /// </summary>
    internal static Transform Host()
    {
        if (!Loaded) return null;
        // Unity's null check is also true for a destroyed object, so the lookup reruns if the
        // container is rebuilt.
        if (jatifyRoot == null)
        {
            GameObject ui = GameObject.Find("JatifyUI");
            jatifyRoot = ui != null ? ui.transform : null;
        }
        return jatifyRoot;
    }

    /// <summary>
    /// Reparent a panel into the Jatify UI container. The scale is corrected by
    /// the ratio of the original root canvas's scale factor to the container's.
    /// </summary>
    internal static void MoveToJatify(Transform panel, Transform original)
    {
        Transform host = Host();
        if (host == null || panel == null) return;

        Canvas from = original != null ? original.GetComponentInParent<Canvas>() : null;
        Canvas to = host.GetComponent<Canvas>();
        if (from != null) from = from.rootCanvas;
        // Example: root canvas factor 2 and container factor 1 give scale 2. Missing canvases or a
        // zero container factor give 1.
        float s = from != null && to != null && to.scaleFactor > 0f ? from.scaleFactor / to.scaleFactor : 1f;

        // False keeps local values instead of world ones; the scale is then set explicitly.
        panel.SetParent(host, false);
        panel.localScale = Vector3.one * s;
    }

    internal static bool Loaded
    {
        get
        {
            // Cached on first read, so the plugin list is checked only once.
            if (loaded == null) loaded = Chainloader.PluginInfos.ContainsKey(Guid);
            return loaded.Value;
        }
    }

    /// <summary>
    /// Jatify's store window, but only while it is active in the hierarchy.
    /// </summary>
    internal static RectTransform StoreWindow()
    {
        if (!Loaded) return null;
        if (jatifyRoot == null)
        {
            GameObject ui = GameObject.Find("JatifyUI");
            jatifyRoot = ui != null ? ui.transform : null;
        }
        Transform win = jatifyRoot != null ? jatifyRoot.Find("jatify-store/Window") : null;
        return win != null && win.gameObject.activeInHierarchy ? win as RectTransform : null;
    }

    /// <summary>
    /// Give a target its own overriding canvas sorting, with its own
    /// GraphicRaycaster.
    ///
    /// Above: how many tiers above <see cref="SortingOrder"/> the target should
    /// draw.
    /// </summary>
    internal static void DrawOnTop(GameObject target, int above = 0)
    {
        // Inactive targets are skipped; call again once the target is active.
        if (!Loaded || target == null || !target.activeInHierarchy) return;
        Canvas c = target.GetComponent<Canvas>();
        if (c == null) c = target.AddComponent<Canvas>();
        c.overrideSorting = true;
        // Example: above 2 gives sorting order 30402.
        c.sortingOrder = SortingOrder + above;
        // An overriding canvas needs its own raycaster to receive pointer events.
        if (target.GetComponent<GraphicRaycaster>() == null) target.AddComponent<GraphicRaycaster>();
    }
}
