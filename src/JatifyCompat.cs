/*
 * Detects Jatify UI through BepInEx's plugin table, caches the answer, and resolves Jatify types
 * from the assembly of the loaded plugin instance. It also finds Jatify's root object named
 * JatifyUI and caches that transform until it is destroyed. Through that root, windows can be
 * reparented under Jatify, Jatify's storage window can be found, and a target can be lifted above
 * other canvases with its own sorting order.
 */
using System;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;

namespace TreasureMaps
{
    // Everything that turns on Jatify UI being installed lives here, so no
    // other file touches the framework's types directly and the game runs
    // unchanged without it.
    internal static class JatifyCompat
    {
        internal const string Guid = "jatify.ui";

        /// <summary>
        /// Base order for DrawOnTop; the above argument is added to it so several targets can be
        /// stacked.
        /// </summary>
        const int SortingOrder = 30400;

        const string FeedHostType = "Jatify.UI.ModFeeds";

        static bool? loaded, hosted;
        static Transform jatifyRoot;

        // Jatify's root, or null when Jatify is absent or its root is not built yet.
        internal static Transform Host()
        {
            if (!Loaded) return null;
            // A destroyed root compares equal to null in Unity, so the search runs again once the
            // cached root is gone; GameObject.Find only returns active objects.
            if (jatifyRoot == null)
            {
                GameObject found = GameObject.Find("JatifyUI");
                jatifyRoot = found != null ? found.transform : null;
            }
            return jatifyRoot;
        }

        // Moves an existing window under Jatify's root, scaling it by the
        // ratio of the original root canvas's scale factor to Jatify's.
        internal static void MoveToJatify(Transform panel, Transform original)
        {
            Transform root = Host();
            if (root == null || panel == null) return;
            Canvas from = original != null ? original.GetComponentInParent<Canvas>() : null;
            Canvas to = root.GetComponent<Canvas>();
            if (from != null) from = from.rootCanvas;
            // With the original root canvas at scale factor 2 and Jatify's at 1, the panel is
            // scaled by 2 and keeps its on-screen size; a missing canvas or a non-positive Jatify
            // factor falls back to 1.
            float referenceFactor = from != null && to != null && to.scaleFactor > 0f ? from.scaleFactor / to.scaleFactor : 1f;
            // worldPositionStays false keeps the panel's local layout values instead of
            // recomputing them to hold its old world position.
            panel.SetParent(root, false);
            panel.localScale = UnityEngine.Vector3.one * referenceFactor;
        }

        internal static bool Loaded
        {
            get
            {
                // Decided on the first read; a plugin registered after that is not seen.
                if (!loaded.HasValue) loaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
                return loaded.Value;
            }
        }

        // One Jatify type, resolved from its loaded assembly by name.
        internal static Type JatifyType(string name)
        {
            // The plugin's instance is needed to reach its assembly, so before the instance exists
            // every lookup returns null.
            if (!Loaded || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return null;
            // throwOnError false makes an unknown type name return null instead of throwing.
            return info.Instance.GetType().Assembly.GetType(name, false);
        }

        internal static bool Hosted
        {
            get
            {
                // True when Jatify's assembly contains the feed host type; like Loaded, this is
                // decided once.
                if (!hosted.HasValue) hosted = JatifyType(FeedHostType) != null;
                return hosted.Value;
            }
        }

        // Jatify's storage window while it is on screen, otherwise null.
        internal static RectTransform StoreWindow()
        {
            if (!Loaded) return null;
            if (jatifyRoot == null)
            {
                GameObject found = GameObject.Find("JatifyUI");
                jatifyRoot = found != null ? found.transform : null;
            }
            // The path is relative to the root, and the window is returned only while it is active
            // in the hierarchy.
            Transform window = jatifyRoot != null ? jatifyRoot.Find("jatify-store/Window") : null;
            return window != null && window.gameObject.activeInHierarchy ? window as RectTransform : null;
        }

        // Gives an active target its own sorting canvas so it draws on top,
        // with a raycaster so it still takes clicks.
        internal static void DrawOnTop(GameObject target, int above = 0)
        {
            if (!Loaded || target == null || !target.activeInHierarchy) return;
            Canvas canvas = target.GetComponent<Canvas>();
            if (canvas == null) canvas = target.AddComponent<Canvas>();
            // overrideSorting lets this nested canvas use its own order instead of its parent
            // canvas's.
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder + above;
            // Without a raycaster on the new canvas, clicks on the lifted target would not be
            // detected.
            if (target.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null) target.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        }
    }
}
