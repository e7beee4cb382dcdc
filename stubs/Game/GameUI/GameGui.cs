// Stand-in for the game's GUI scene: one overlay canvas holding the hud, map, store, inventory, compendium, enemy bars, messages, menu and console.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameGui
{
    /// <summary>The "GUI" canvas object every game screen lives under.</summary>
    public static GameObject m_root;

    /// <summary>Builds the game's screens once; the boot calls it before the player spawns. Again after Engine.Reset.</summary>
    public static void Create()
    {
        if (m_root != null)
        {
            return;
        }
        m_root = new GameObject("GUI", typeof(RectTransform));
        Canvas canvas = m_root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform rect = (RectTransform)m_root.transform;
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        AddScreen<Hud>("Hud");
        AddScreen<Minimap>("Minimap");
        AddScreen<EnemyHud>("EnemyHud");
        AddScreen<StoreGui>("Store");
        AddScreen<InventoryGui>("Inventory");
        AddScreen<TextsDialog>("TextsDialog");
        AddScreen<MessageHud>("MessageHud");
        AddScreen<Menu>("Menu");
        AddScreen<Console>("Console");
    }

    private static T AddScreen<T>(string name) where T : Component
    {
        return Stretch(new GameObject(name, typeof(RectTransform)), m_root.transform).gameObject.AddComponent<T>();
    }

    /// <summary>A full-size child of the parent.</summary>
    public static RectTransform Stretch(GameObject child, Transform parent)
    {
        RectTransform rect = (RectTransform)child.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    /// <summary>A centred panel of the given size with a background image.</summary>
    public static RectTransform Panel(Transform parent, string name, Vector2 size, Vector2 position)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)panel.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        panel.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
        return rect;
    }

    public static TMP_Text Label(Transform parent, string name, string text, Vector2 size, Vector2 position, float fontSize = 16f)
    {
        GameObject label = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)label.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        TextMeshProUGUI tmp = label.AddComponent<TextMeshProUGUI>();
        tmp.fontSize = fontSize;
        tmp.text = text;
        tmp.raycastTarget = false;
        return tmp;
    }

    public static Button Button(Transform parent, string name, string text, Vector2 size, Vector2 position, UnityEngine.Events.UnityAction onClick)
    {
        RectTransform rect = Panel(parent, name, size, position);
        Button button = rect.gameObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        Label(rect, "Text", text, size, Vector2.zero);
        return button;
    }

    /// <summary>Destroys every child of the parent (list rows before they are made again).</summary>
    public static void Clear(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            child.SetParent(null, false);
            Object.Destroy(child.gameObject);
        }
    }
}
