// Stand-in for the game's GuiBar: a bar whose width shows a 0..1 value.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    public float m_value = 1f;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_bar != null)
        {
            m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
        }
    }

    public static GuiBar Create(Transform parent, string name, Vector2 size, Vector2 position)
    {
        RectTransform back = GameGui.Panel(parent, name, size, position);
        GuiBar bar = back.gameObject.AddComponent<GuiBar>();
        bar.m_width = size.x;
        bar.m_bar = GameGui.Panel(back, "bar", size, Vector2.zero);
        bar.m_bar.GetComponent<UnityEngine.UI.Image>().color = Color.red;
        return bar;
    }
}
