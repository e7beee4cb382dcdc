// Stand-in for the game's ZDOVars: the hashed ZDO keys the game itself uses.
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_spawnPoint = "SpawnPoint".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}
