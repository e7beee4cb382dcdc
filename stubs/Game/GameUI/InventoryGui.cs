// Stand-in for the game's InventoryGui: the inventory screen with the player's items and, beside them, an opened container.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public GameObject m_container;
    public TMP_Text m_playerItems;
    public TMP_Text m_containerName;
    public TMP_Text m_containerItems;
    public Player m_player;
    public Container m_currentContainer;
    public float m_autoCloseDistance = 4f;

    private void Awake()
    {
        instance = this;
        RectTransform root = GameGui.Stretch(new GameObject("root", typeof(RectTransform)), transform);
        m_inventoryRoot = root.gameObject;
        RectTransform player = GameGui.Panel(root, "Player", new Vector2(500f, 300f), new Vector2(0f, -200f));
        // Items show as lines of text in this stub, unlike the game, which lays them out in grids
        // of slots that can be dragged.
        m_playerItems = GameGui.Label(player, "Items", "", new Vector2(480f, 280f), Vector2.zero, 14f);
        RectTransform container = GameGui.Panel(root, "Container", new Vector2(500f, 300f), new Vector2(0f, 150f));
        m_container = container.gameObject;
        m_containerName = GameGui.Label(container, "container_name", "", new Vector2(480f, 30f), new Vector2(0f, 130f), 18f);
        m_containerItems = GameGui.Label(container, "Items", "", new Vector2(480f, 240f), new Vector2(0f, -20f), 14f);
        m_container.SetActive(false);
        m_inventoryRoot.SetActive(false);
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
        return instance != null && instance.m_inventoryRoot.activeSelf;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_player = Player.m_localPlayer;
        if (m_player == null)
        {
            return;
        }
        m_inventoryRoot.SetActive(true);
        if (m_currentContainer != null && m_currentContainer != container)
        {
            CloseContainer();
        }
        if (container != null)
        {
            m_currentContainer = container;
            container.SetInUse(true);
            m_container.SetActive(true);
            m_containerName.text = Localization.instance.Localize(container.GetInventory().GetName());
        }
        UpdateItems();
    }

    public void Hide()
    {
        CloseContainer();
        m_inventoryRoot.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_container.SetActive(false);
    }

    /// <summary>Closes when the player is gone or dead; closes the container when it is gone or out of reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_inventoryRoot.activeSelf)
        {
            return;
        }
        if (m_player == null || m_player.IsDead())
        {
            Hide();
            return;
        }
        if (m_currentContainer != null || m_container.activeSelf)
        {
            if (m_currentContainer == null
                || Vector3.Distance(m_currentContainer.transform.position, m_player.transform.position) > m_autoCloseDistance)
            {
                CloseContainer();
            }
        }
        UpdateItems();
    }

    private void UpdateItems()
    {
        m_playerItems.text = Describe(m_player.GetInventory());
        if (m_currentContainer != null)
        {
            m_containerItems.text = Describe(m_currentContainer.GetInventory());
        }
    }

    private static string Describe(Inventory inventory)
    {
        List<string> lines = new List<string>();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            lines.Add(item.m_stack > 1 ? name + " x" + item.m_stack : name);
        }
        return string.Join("\n", lines);
    }
}
