/*
 * Holds the shared UI colours and anchor points as static fields that other UI code reads. Colours
 * and anchors are stored as static readonly fields because Unity's Color and Vector2 structs
 * cannot be C# constants.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
    /// <summary>
    /// Palette and type tokens shared by every Treasure Maps UI surface (map board, tracker HUD).
    /// </summary>
    internal static class Palette
    {
        /// <summary>
        /// Alpha values on Unity's 0–1 scale: 0.12 gives a faint fill and 0.5 a half-opaque line.
        /// </summary>
        internal const float StatusFillAlpha = 0.12f;
        internal const float StatusLineAlpha = 0.5f;

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so every colour built this way is
        /// fully opaque.
        /// </summary>
        internal static readonly Color Raised = new Color(0.16f, 0.16f, 0.18f);
        internal static readonly Color GlassLine = new Color(1f, 1f, 1f, 0.12f);
        internal static readonly Color Dim = new Color(0.7f, 0.7f, 0.73f);
        internal static readonly Color Mute = new Color(0.55f, 0.55f, 0.58f);
        internal static readonly Color Accent = new Color(0.13f, 0.84f, 0.49f);
        /// <summary>
        /// Uses the same RGB as Accent but at 0.14 alpha, so it reads as a faint tint of it.
        /// </summary>
        internal static readonly Color AccentSoft = new Color(0.13f, 0.84f, 0.49f, 0.14f);
        internal static readonly Color DarkInk = new Color(0.02f, 0.08f, 0.05f);
        internal static readonly Color IconBackdrop = new Color(0f, 0f, 0f, 0.25f);
        internal static readonly Color TabGold = new Color(1f, 0.718f, 0.36f);
        internal static readonly Color Gold = new Color(1f, 0.78f, 0.39f);
        internal static readonly Color TrackerCard = new Color(0.055f, 0.055f, 0.063f, 0.55f);
        internal static readonly Color Bullet = new Color(1f, 1f, 1f, 0.6f);

        // White for the in-world hint marker.
        internal static readonly Color TrackerLine = new Color(1f, 1f, 1f, 0.82f);
    }

    /// <summary>
    /// Normalised rect positions, where (0,0) is bottom-left and (1,1) is top-right.
    /// </summary>
    internal static class Anchor
    {
        internal static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
        internal static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        internal static readonly Vector2 TopCentre = new Vector2(0.5f, 1f);
        internal static readonly Vector2 MiddleLeft = new Vector2(0f, 0.5f);
        internal static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
    }
}
