// Stand-in for the game's Fireplace: a fire that burns its fuel down (a camp fire may burn for ever).
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    /// <summary>
    /// Burns fuel by frame time on the owner only. The game's fireplace works out burnt fuel from
    /// world time since a stored timestamp.
    /// </summary>
    private void Update()
    {
        if (m_infiniteFuel || m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        float fuel = GetFuel();
        if (fuel > 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public string GetHoverText() => GetHoverName() + (IsBurning() ? " (burning)" : " (out)");

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
}
