// Stand-in for the game's UITooltip: a topic and text shown from a tooltip prefab (children "Topic" and "Text") while the pointer is over the element.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    private static GameObject m_tooltip;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        HideTooltip();
        if (m_tooltipPrefab == null || GameGui.m_root == null)
        {
            return;
        }
        m_tooltip = Instantiate(m_tooltipPrefab, GameGui.m_root.transform);
        SetText("Topic", Localization.instance.Localize(m_topic));
        SetText("Text", Localization.instance.Localize(m_text));
        m_tooltip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        HideTooltip();
    }

    private void OnDisable()
    {
        HideTooltip();
    }

    private static void SetText(string name, string text)
    {
        foreach (TMP_Text label in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
        {
            if (label.name == name)
            {
                label.text = text;
            }
        }
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null)
        {
            Destroy(m_tooltip);
            m_tooltip = null;
        }
    }

    /// <summary>The game's tooltip prefab: a box holding a "Topic" and a "Text" label, kept under Engine.PrefabRoot.</summary>
    public static GameObject CreatePrefab()
    {
        GameObject prefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
        RectTransform box = GameGui.Panel(prefab.transform, "Bkg", new Vector2(300f, 160f), Vector2.zero);
        GameGui.Label(box, "Topic", "", new Vector2(280f, 30f), new Vector2(0f, 60f), 18f);
        GameGui.Label(box, "Text", "", new Vector2(280f, 110f), new Vector2(0f, -15f), 14f);
        return prefab;
    }
}
