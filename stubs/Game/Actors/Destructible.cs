// Stand-in for the game's Destructible: an object with health that breaks when hit enough (rocks, trees, pots), maybe leaving something behind.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    public ZNetView m_nview;
    public bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    /// <summary>Applies the hit after its resistances; at zero health the object breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The hit lowers health on the calling peer right away, whereas the game's Destructible
        // sends it by RPC to the ZDO's owner, which alone applies it.
        if (m_destroyed || hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        hit.ApplyResistance(m_damages);
        float health = GetHealth() - hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("health", health);
        }
        else
        {
            m_health = health;
        }
        if (health <= 0f)
        {
            Destroy();
        }
    }

    public void Destroy()
    {
        m_destroyed = true;
        Vector3 position = transform.position;
        m_destroyedEffect.Create(position, transform.rotation);
        if (m_spawnWhenDestroyed != null)
        {
            Object.Instantiate(m_spawnWhenDestroyed, position, transform.rotation);
        }
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
        {
            Object.Instantiate(drop, position + Random.insideUnitSphere * 0.5f + Vector3.up * 0.5f, Quaternion.identity);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}
