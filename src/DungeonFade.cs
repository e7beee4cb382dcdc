/*
 * Keeps the HUD loading screen up while a dungeon transition runs. Begin opens a window of up to
 * 20 s in which the patched Hud.UpdateBlackScreen hands control to Show, which fades the screen to
 * black; End closes it. WhenDark runs an action on the plugin's coroutine once the screen is
 * black, or after at most 3 s, so building and teleporting happen behind the black screen.
 */
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    internal static class DungeonFade
    {
        /// <summary>
        /// An alpha of 0.99 or more counts as black.
        /// </summary>
        private const float FullyDark = 0.99f;
        private const float FadeSeconds = 1f;
        private const float FadeTailSeconds = 2f;
        /// <summary>
        /// Caps the window in case End is never called.
        /// </summary>
        private const float Timeout = 20f;
        private static readonly AccessTools.FieldRef<Hud, CanvasGroup> LoadingScreen =
            AccessTools.FieldRefAccess<Hud, CanvasGroup>("m_loadingScreen");
        private static readonly AccessTools.FieldRef<Hud, GameObject> LoadingProgress =
            AccessTools.FieldRefAccess<Hud, GameObject>("m_loadingProgress");
        private static readonly AccessTools.FieldRef<Hud, GameObject> SleepingProgress =
            AccessTools.FieldRefAccess<Hud, GameObject>("m_sleepingProgress");
        private static readonly AccessTools.FieldRef<Hud, GameObject> TeleportingProgress =
            AccessTools.FieldRefAccess<Hud, GameObject>("m_teleportingProgress");
        private static float until;
        internal static bool Active
        {
            get { return Time.time < until; }
        }

        internal static void Begin()
        {
            until = Time.time + Timeout;
        }

        internal static void End()
        {
            until = 0f;
        }

        private static bool IsDark
        {
            get
            {
                CanvasGroup group = Hud.instance != null ? LoadingScreen(Hud.instance) : null;
                // With no loading screen to check, it counts as dark, so the wait cannot stall.
                return group == null || (group.gameObject.activeInHierarchy && group.alpha >= FullyDark);
            }
        }

        internal static void WhenDark(System.Action action)
        {
            // With no plugin instance to run the coroutine, the action runs at once.
            if (TreasureMapsPlugin.Instance == null)
            {
                action();
                return;
            }
            TreasureMapsPlugin.Instance.StartCoroutine(Wait(action));
        }

        private static IEnumerator Wait(System.Action action)
        {
            // Wait for the screen to go dark, then let it be drawn before the work starts.
            float giveUp = Time.time + FadeSeconds + FadeTailSeconds;
            while (Active && !IsDark && Time.time < giveUp) yield return null;
            yield return new WaitForEndOfFrame();
            yield return null;
            // A failing action ends the fade so the screen does not stay black, and the error is
            // logged.
            try
            {
                action();
            }
            catch (System.Exception exception)
            {
                End();
                TreasureMapsPlugin.Log.LogWarning("Dungeon transition failed: " + exception);
            }
        }

        /// <summary>
        /// Returns true when it has taken over the black screen this frame; alpha climbs by dt per
        /// second, so it goes from 0 to 1 in about 1 s.
        /// </summary>
        internal static bool Show(Hud hud, Player player, float dt)
        {
            // Dead or teleporting players leave the screen to the game's own handling.
            if (!Active || hud == null || player == null || player.IsDead() || player.IsTeleporting()) return false;
            CanvasGroup group = LoadingScreen(hud);
            if (group == null) return false;
            group.gameObject.SetActive(true);
            group.alpha = Mathf.MoveTowards(group.alpha, 1f, dt / FadeSeconds);
            SetActive(LoadingProgress(hud), false);
            SetActive(SleepingProgress(hud), false);
            SetActive(TeleportingProgress(hud), true);
            return true;
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Toggles only on a change, to avoid redundant SetActive calls.
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class DungeonFadePatch
    {
        private static bool Prefix(Hud __instance, Player player, float dt)
        {
            // A Harmony prefix returning false skips the original UpdateBlackScreen for that
            // frame.
            return !DungeonFade.Show(__instance, player, dt);
        }
    }
}
