// Stand-in for the game's IDestructible interface: anything a hit can be dealt to (creatures, destructible objects, building pieces).
public interface IDestructible
{
    void Damage(HitData hit);
}
