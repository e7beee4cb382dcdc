// Stand-in for the game's TextInput: the dialog that asks the player for a line of text (signs, names).
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;

    private void Awake()
    {
        instance = this;
        RectTransform panel = GameGui.Panel(transform, "TextInput", new Vector2(400f, 120f), Vector2.zero);
        m_topic = GameGui.Label(panel, "Topic", "", new Vector2(380f, 30f), new Vector2(0f, 30f));
        m_panel = panel.gameObject;
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_panel.activeSelf;
    }

    public void Hide()
    {
        m_panel.SetActive(false);
    }
}
