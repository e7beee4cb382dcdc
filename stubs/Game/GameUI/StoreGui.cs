// Stand-in for the game's StoreGui: a trader's store window listing what the trader sells, with its coin prefab and buy/sell effects.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    /// <summary>The row prefab of the item list; carries the game's UITooltip.</summary>
    public GameObject m_listElement;
    public TMPro.TMP_Text m_title;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public ItemDrop m_coinPrefab;
    public Trader m_trader;
    public float m_hideDistance = 5f;

    private void Awake()
    {
        instance = this;
        RectTransform root = GameGui.Panel(transform, "Store", new Vector2(400f, 500f), Vector2.zero);
        m_rootPanel = root.gameObject;
        m_title = GameGui.Label(root, "topic", "", new Vector2(380f, 40f), new Vector2(0f, 220f), 22f);
        m_listRoot = GameGui.Panel(root, "ItemList", new Vector2(380f, 420f), new Vector2(0f, -30f));
        m_listElement = GameGui.Panel(Engine.PrefabRoot.transform, "ElementPrefab", new Vector2(370f, 30f), Vector2.zero).gameObject;
        GameGui.Label(m_listElement.transform, "name", "", new Vector2(280f, 30f), new Vector2(-40f, 0f));
        GameGui.Label(m_listElement.transform, "price", "", new Vector2(80f, 30f), new Vector2(140f, 0f));
        m_listElement.AddComponent<UITooltip>().m_tooltipPrefab = UITooltip.CreatePrefab();
        m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        if (m_coinPrefab == null && ObjectDB.instance != null)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            m_coinPrefab = coins != null ? coins.GetComponent<ItemDrop>() : null;
        }
        m_trader = trader;
        m_rootPanel.SetActive(true);
        m_title.text = Localization.instance.Localize(trader.m_name);
        // The list only shows names and prices; this stub has no buy or sell action, unlike the
        // game's store.
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    /// <summary>Closes the store when the player is gone, dead or has walked away from the trader.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_rootPanel.activeSelf)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || m_trader == null
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_rootPanel.activeSelf;
    }

    private void FillList()
    {
        GameGui.Clear(m_listRoot);
        System.Collections.Generic.List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.name = item.m_prefab.name;
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, 190f - 32f * i);
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            row.transform.Find("name").GetComponent<TMPro.TMP_Text>().text = item.m_stack > 1 ? name + " x" + item.m_stack : name;
            row.transform.Find("price").GetComponent<TMPro.TMP_Text>().text = item.m_price.ToString();
            row.GetComponent<UITooltip>().Set(item.m_prefab.m_itemData.m_shared.m_name, item.m_prefab.m_itemData.m_shared.m_description);
        }
    }
}
