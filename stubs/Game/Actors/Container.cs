// Stand-in for the game's Container: a chest (or a ship's hold) with an inventory grid, filled once from its default loot, opened for the player, saved in its ZDO and removed when emptied if it should be.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    /// <summary>
    /// Nothing here reads this flag, so Interact and TakeAll never test guard stone access, whereas
    /// the game's Container refuses a player who lacks it.
    /// </summary>
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public string m_lastSaved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (!string.IsNullOrEmpty(zdo.GetString("items", "")))
        {
            Load();
        }
        else if (!zdo.GetBool("addedDefaultItems", false))
        {
            // Default loot is rolled on whichever peer wakes a ZDO that lacks the flag, while the
            // game's Container rolls it only on the ZDO's owner.
            AddDefaultItems();
            zdo.Set("addedDefaultItems", true);
        }
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            CheckForChanges();
        }
    }

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse)
        {
            return;
        }
        m_inUse = inUse;
        if (inUse)
        {
            m_openEffects.Create(transform.position, transform.rotation);
        }
        else
        {
            m_closeEffects.Create(transform.position, transform.rotation);
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading)
        {
            return;
        }
        Save();
    }

    public void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastSaved = pkg.GetBase64();
        m_nview.GetZDO().Set("items", m_lastSaved);
    }

    public void Load()
    {
        string data = m_nview.GetZDO().GetString("items", "");
        m_lastSaved = data;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    /// <summary>Keeps the inventory in step with the ZDO and removes an emptied container that is set to go once it is empty and closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        string data = m_nview.GetZDO().GetString("items", "");
        if (data != m_lastSaved)
        {
            Load();
        }
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0)
        {
            m_nview.Destroy();
        }
    }

    public string GetHoverText()
    {
        string text = m_name;
        text += m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    /// <summary>Opens the container in the inventory screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer || InventoryGui.instance == null)
        {
            return false;
        }
        if (IsInUse() && (InventoryGui.instance.m_currentContainer != this))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        // The inventory screen opens at once here, whereas the game's Container first asks the
        // ZDO's owner by RPC and opens only when the owner grants it.
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Moves everything that fits into the character's inventory.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (character == null)
        {
            return false;
        }
        character.GetInventory().MoveAll(m_inventory);
        return m_inventory.NrOfItems() == 0;
    }
}
