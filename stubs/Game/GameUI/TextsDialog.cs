// Stand-in for the game's TextsDialog (the compendium): a list of topics rebuilt on every open, and the chosen topic's text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public static TextsDialog instance;

    public GameObject m_root;
    public RectTransform m_listRoot;
    public TMP_Text m_topic;
    public TMP_Text m_textArea;
    public List<TextInfo> m_texts = new List<TextInfo>();

    private void Awake()
    {
        instance = this;
        RectTransform root = GameGui.Panel(transform, "Texts", new Vector2(900f, 600f), Vector2.zero);
        m_root = root.gameObject;
        m_listRoot = GameGui.Panel(root, "TopicList", new Vector2(280f, 580f), new Vector2(-300f, 0f));
        m_topic = GameGui.Label(root, "Topic", "", new Vector2(580f, 40f), new Vector2(145f, 260f), 22f);
        m_textArea = GameGui.Label(root, "Text", "", new Vector2(580f, 500f), new Vector2(145f, -30f), 14f);
        m_root.SetActive(false);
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
        return instance != null && instance.m_root.activeSelf;
    }

    /// <summary>Opens the compendium: the topics are made again and the first is shown.</summary>
    public void Setup(Player player)
    {
        m_root.SetActive(true);
        FillTextList();
        ShowText(m_texts.Count > 0 ? m_texts[0] : null);
    }

    public void Hide()
    {
        m_root.SetActive(false);
    }

    private void FillTextList()
    {
        UpdateTextsList();
        GameGui.Clear(m_listRoot);
        for (int i = 0; i < m_texts.Count; i++)
        {
            TextInfo info = m_texts[i];
            GameGui.Button(m_listRoot, "Topic" + i, info.m_topic, new Vector2(260f, 30f), new Vector2(0f, 270f - 34f * i), () => ShowText(info));
        }
    }

    /// <summary>The topics: the local player's active effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        StringBuilder effects = new StringBuilder();
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                effects.Append(Localization.instance.Localize(effect.m_name)).Append('\n');
            }
        }
        string text = effects.Length > 0 ? effects.ToString() : Localization.instance.Localize("$inventory_noeffects");
        // Only the active-effects topic is made here, unlike the game's compendium, which also
        // lists texts the player has learned.
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_activeeffects"), text));
    }

    public void ShowText(TextInfo info)
    {
        m_topic.text = info != null ? info.m_topic : "";
        m_textArea.text = info != null ? info.m_text : "";
    }
}
