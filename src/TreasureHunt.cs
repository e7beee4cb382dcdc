/*
 * Names the five hunt kinds and three hunt states.
 */
namespace TreasureMaps;

internal enum HuntKind
{
    Chest,
    Guardian,
    Fishing,
    Shipwreck,
    Bounty
}

internal enum HuntState
{
    Pending,
    Spawned,
    Killed
}
