// Stand-in for the game's Door: a door or gate that opens and closes when used (its state is kept in its ZDO).
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    /// <summary>The part that blocks the way while the door is shut.</summary>
    public GameObject m_doorObject;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateState();
    }

    public bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;

    public string GetHoverText() => GetHoverName() + (IsOpen() ? " (close)" : " (open)");

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOpen() ? 0 : 1);
        UpdateState();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void UpdateState()
    {
        if (m_doorObject == null)
        {
            return;
        }
        foreach (Collider collider in m_doorObject.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = !IsOpen();
        }
    }
}
