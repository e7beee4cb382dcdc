// Stand-in for the game's Menu: the pause menu that Escape opens when nothing else is open.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        RectTransform root = GameGui.Panel(transform, "Menu", new Vector2(300f, 200f), Vector2.zero);
        GameGui.Label(root, "Title", "Menu", new Vector2(280f, 40f), new Vector2(0f, 60f), 22f);
        // Only Continue here; the game's menu also has settings, logout and quit.
        GameGui.Button(root, "Continue", "Continue", new Vector2(200f, 40f), Vector2.zero, Hide);
        m_root = root.gameObject;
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

    public void Show()
    {
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_root.SetActive(false);
    }
}
