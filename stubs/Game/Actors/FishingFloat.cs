// Stand-in for the game's FishingFloat: the float on a cast line; it rests on the water, carries the bait, and is reeled in (landed when the line is short) or lost (when the line breaks or the owner goes).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();

    public float m_maxLineLength = 60f;
    public float m_pullLineSpeed = 8f;
    public float m_landedLineLength = 0.5f;
    public EffectList m_nibbleEffect = new EffectList();
    public EffectList m_pickupEffect = new EffectList();
    public EffectList m_lineBreakEffect = new EffectList();

    public ZNetView m_nview;
    public float m_lineLength;
    public bool m_reeling;
    public Character m_owner;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>Casts a float from the owner to the spot (on the water surface), carrying the named bait.</summary>
    public static FishingFloat Cast(Character owner, Vector3 target, string bait)
    {
        if (owner == null || ZNetScene.instance == null)
        {
            return null;
        }
        FishingFloat old = FindFloat(owner);
        if (old != null)
        {
            old.m_nview.Destroy();
        }
        GameObject prefab = ZNetScene.instance.GetPrefab("fishingfloat");
        if (prefab == null)
        {
            return null;
        }
        if (ZoneSystem.instance != null && target.y < ZoneSystem.instance.m_waterLevel)
        {
            target.y = ZoneSystem.instance.m_waterLevel;
        }
        FishingFloat fishingFloat = Object.Instantiate(prefab, target, Quaternion.identity).GetComponent<FishingFloat>();
        fishingFloat.Setup(owner, bait);
        return fishingFloat;
    }

    public void Setup(Character owner, string bait)
    {
        m_owner = owner;
        m_lineLength = Vector3.Distance(owner.transform.position, transform.position);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("owner", owner.GetZDOID());
            m_nview.GetZDO().Set("bait", bait ?? "");
            m_nview.GetZDO().Set("lineLength", m_lineLength);
        }
    }

    public static FishingFloat FindFloat(Character owner)
    {
        foreach (FishingFloat fishingFloat in s_allInstances)
        {
            if (fishingFloat != null && fishingFloat.m_owner == owner)
            {
                return fishingFloat;
            }
        }
        return null;
    }

    public Character GetOwner() => m_owner;

    public string GetBait() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("bait", "") : "";

    public float GetLineLength() => m_lineLength;

    public bool IsInWater()
    {
        return ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.m_waterLevel + 0.5f;
    }

    /// <summary>Starts pulling the line in; each step after shortens it until the float is landed.</summary>
    public void ReelIn()
    {
        m_reeling = true;
    }

    public void StopReeling()
    {
        m_reeling = false;
    }

    /// <summary>Rests on the water, follows the reel toward the owner, and goes when landed, when the line breaks or when the owner is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (m_owner == null || m_owner.IsDead())
        {
            m_nview.Destroy();
            return;
        }
        float dt = Time.fixedDeltaTime;
        Vector3 position = transform.position;
        if (ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(position);
            position.y = Mathf.Max(ZoneSystem.instance.m_waterLevel, ground);
        }
        if (m_reeling)
        {
            Vector3 to = m_owner.transform.position - position;
            to.y = 0f;
            float step = Mathf.Min(m_pullLineSpeed * dt, to.magnitude);
            if (to.sqrMagnitude > 0f)
            {
                position += to.normalized * step;
            }
        }
        transform.position = position;
        Vector3 flat = m_owner.transform.position - position;
        flat.y = 0f;
        m_lineLength = flat.magnitude;
        m_nview.GetZDO().Set("lineLength", m_lineLength);
        if (m_lineLength > m_maxLineLength)
        {
            m_lineBreakEffect.Create(position, Quaternion.identity);
            m_owner.Message(MessageHud.MessageType.Center, "$msg_linebroke");
            m_nview.Destroy();
            return;
        }
        if (m_reeling && m_lineLength <= m_landedLineLength)
        {
            m_pickupEffect.Create(position, Quaternion.identity);
            m_nview.Destroy();
            return;
        }
        if (!IsInWater())
        {
            // A float on dry ground (cast onto land or pulled out of the water) is gone.
            m_nview.Destroy();
        }
    }
}
