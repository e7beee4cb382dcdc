// Stand-in for the game's BaseAI: a creature's mind; it picks a target (the nearest enemy it notices, or one set for it), walks to it and attacks in reach.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_hearRange = 10f;
    public float m_alertRange = 20f;
    public bool m_huntPlayer;
    public float m_attackRange = 2f;

    public Character m_character;
    public ZNetView m_nview;
    public Character m_targetCreature;
    public bool m_patrol;
    public Vector3 m_patrolPoint;
    public bool m_alerted;
    public float m_updateTargetTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_huntPlayer = m_nview.GetZDO().GetBool("huntplayer", m_huntPlayer);
            m_patrol = m_nview.GetZDO().GetBool("patrol", false);
            m_patrolPoint = m_nview.GetZDO().GetVec3("patrolPoint", transform.position);
        }
    }

    public Character GetCharacter() => m_character;

    /// <summary>Makes the creature stay by where it stands now: with no target it walks back there.</summary>
    public void SetPatrolPoint()
    {
        SetPatrolPoint(transform.position);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        m_nview?.GetZDO()?.Set("patrol", true);
        m_nview?.GetZDO()?.Set("patrolPoint", point);
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        m_nview?.GetZDO()?.Set("patrol", false);
    }

    public bool HuntPlayer() => m_huntPlayer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        m_nview?.GetZDO()?.Set("huntplayer", hunt);
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        // Only the field is set here, whereas the game's version also stores the alert in the ZDO
        // and plays the alert animation and effects.
        m_alerted = alert;
    }

    public Character GetTargetCreature() => m_targetCreature;

    public void SetTargetInfo(ZDOID targetID)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character.GetZDOID() == targetID)
            {
                m_targetCreature = character;
                return;
            }
        }
    }

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && IsEnemy(attacker))
        {
            SetAlerted(true);
            m_targetCreature = attacker;
        }
    }

    public bool IsEnemy(Character other)
    {
        return IsEnemy(m_character, other);
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer())
        {
            return false;
        }
        if (a.m_faction == b.m_faction)
        {
            return false;
        }
        if (a.m_faction == Character.Faction.AnimalsVeg || b.m_faction == Character.Faction.AnimalsVeg)
        {
            return false;
        }
        // Dverger are never enemies here, whereas in the game they turn hostile once aggravated.
        if (a.m_faction == Character.Faction.Dverger || b.m_faction == Character.Faction.Dverger)
        {
            return false;
        }
        return true;
    }

    /// <summary>The nearest enemy the creature notices: within its view range, or anywhere near when it hunts players.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float range = m_huntPlayer ? m_viewRange * 3f : (m_alerted ? m_alertRange : m_viewRange);
        float bestDistance = range;
        // Picks the nearest enemy by distance alone, with no line-of-sight or hearing check, so
        // m_hearRange is never read. The game's AI only takes targets it can see or hear.
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>One step of thinking: keep or find a target, move toward it and hit it in reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateAI(float dt)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature == null || m_targetCreature.IsDead() || m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character found = FindEnemy();
            // A target gone past what the creature can sense (far beyond its view unless it hunts players) is lost.
            bool lost = m_targetCreature != null && Vector3.Distance(m_targetCreature.transform.position, transform.position) > (m_huntPlayer ? m_viewRange * 3f : m_viewRange);
            if (found != null || m_targetCreature == null || m_targetCreature.IsDead() || lost)
            {
                m_targetCreature = found;
            }
        }
        if (m_targetCreature == null)
        {
            if (m_patrol)
            {
                MoveTowards(m_patrolPoint, 2f, m_character.GetWalkSpeed(), dt);
            }
            return;
        }
        SetAlerted(true);
        float reach = m_attackRange + m_targetCreature.GetRadius();
        if (MoveTowards(m_targetCreature.transform.position, reach, m_character.GetRunSpeed(), dt))
        {
            return;
        }
        if (!m_character.IsStaggering())
        {
            DoAttack(m_targetCreature);
        }
    }

    /// <summary>Walks toward the point until within the distance; true while still walking.</summary>
    public bool MoveTowards(Vector3 point, float distance, float speed, float dt)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        float left = to.magnitude;
        if (left <= distance)
        {
            return false;
        }
        float step = Mathf.Min(left - distance * 0.8f, speed * dt);
        // Moves the transform directly, with no pathfinding, collision or physics. The game's AI
        // steers the character through its movement and pathfinding instead.
        transform.position += to.normalized * step;
        transform.rotation = Quaternion.LookRotation(to.normalized);
        return true;
    }

    protected virtual void DoAttack(Character target)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null)
        {
            humanoid.StartAttack(target, false);
        }
    }
}
