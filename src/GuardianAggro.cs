/*
 * Tracks spawned hunt creatures with their biome and gives each a GuardianAggro component. About
 * once a second, on the owning client only, that component makes the creature hunt any player
 * within GuardianAggroRange. It stops hunting once no player is within two and a half times that
 * range.
 */
using UnityEngine;

namespace TreasureMaps;

internal static class Guardians
{
    /// <summary>
    /// Keyed by the Character object. A destroyed creature compares equal to null under Unity's
    /// rules but stays a key until Prune removes it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Character, Heightmap.Biome> live = [];
    private static readonly System.Collections.Generic.List<Character> stale = [];

    internal static void Register(Character character, Heightmap.Biome biome)
    {
        if (character == null)
        {
            return;
        }

        // Pruning runs only when a registration finds more than 64 entries, so destroyed entries
        // can linger until then.
        if (live.Count > 64)
        {
            Prune();
        }

        live[character] = biome;
        if (character.GetComponent<GuardianAggro>() == null)
        {
            character.gameObject.AddComponent<GuardianAggro>();
        }
    }

    internal static void Unregister(Character character) => live.Remove(character);

    internal static bool IsGuardian(Character character) => (object)character != null && live.ContainsKey(character);

    internal static bool TryGetBiome(Character character, out Heightmap.Biome biome)
    {
        biome = Heightmap.Biome.None;
        return (object)character != null && live.TryGetValue(character, out biome);
    }

    private static void Prune()
    {
        stale.Clear();
        foreach (Character character in live.Keys)
        {
            if (character == null)
            {
                stale.Add(character);
            }
        }

        foreach (Character character in stale)
        {
            live.Remove(character);
        }
    }
}

internal class GuardianAggro : MonoBehaviour
{
    private BaseAI ai;
    private ZNetView view;
    private float nextCheck;

    private void Awake()
    {
        ai = GetComponent<BaseAI>();
        view = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (Time.time < nextCheck)
        {
            return;
        }

        nextCheck = Time.time + 1f;
        if (ai == null || view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        float range = TreasureMapsPlugin.GuardianAggroRange.Value;
        if (range <= 0f)
        {
            return;
        }

        Vector3 position = transform.position;
        if (Player.IsPlayerInRange(position, range))
        {
            ai.SetHuntPlayer(true);
            return;
        }

        // Between range and 2.5 × range the hunt state is left unchanged. With range 20 a creature
        // starts hunting inside 20 m and stops only when nobody is within 50 m.
        if (!Player.IsPlayerInRange(position, range * 2.5f))
        {
            ai.SetHuntPlayer(false);
        }
    }
}
