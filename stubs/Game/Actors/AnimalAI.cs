// Stand-in for the game's AnimalAI: the mind of a passive animal, which only fights back once hurt.
public class AnimalAI : BaseAI
{
    public override void UpdateAI(float dt)
    {
        if (!m_alerted)
        {
            return;
        }
        base.UpdateAI(dt);
    }
}
