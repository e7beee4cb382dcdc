// Stand-in for the game's own console commands: the stand-in's way of playing (moving, waiting, items, looking around, using things, fighting, fishing, the map and the screens).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class BuiltinCommands
{
    private delegate void Command(Terminal terminal, Player player, string[] args);

    private class Entry
    {
        public string Help;
        public bool NeedsPlayer;
        public Command Run;

        public Entry(string help, bool needsPlayer, Command run)
        {
            Help = help;
            NeedsPlayer = needsPlayer;
            Run = run;
        }
    }

    private static readonly Dictionary<string, Entry> Commands = new Dictionary<string, Entry>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "help", new Entry("lists the commands", false, Help) },
        { "devcommands", new Entry("turns cheat commands on or off", false, DevCommands) },
        { "pos", new Entry("the player's position", true, Pos) },
        { "goto", new Entry("goto <x> <z> [y]: moves the player there, on the ground or at height y", true, Goto) },
        { "wait", new Entry("wait <seconds>: lets the game run", false, Wait) },
        { "skipdays", new Entry("skipdays <n>: moves the world time on by n days", false, SkipDays) },
        { "spawnitem", new Entry("spawnitem <item> [amount] [quality]: puts items in the inventory", true, SpawnItem) },
        { "inv", new Entry("the inventory, with each item's tooltip", true, Inv) },
        { "use", new Entry("use <item>: uses an item from the inventory", true, Use) },
        { "nearby", new Entry("nearby [radius]: numbered list of what is around the player", true, Nearby) },
        { "interact", new Entry("interact <n|name>: walks up to a thing and uses it (trader, chest, table, door, teleport)", true, Interact) },
        { "take", new Entry("take [item|all]: takes items from the open container", true, Take) },
        { "hit", new Entry("hit <n|name> [damage]: hits a creature or object (without damage, a creature is struck with the weapon in hand)", true, Hit) },
        { "kill", new Entry("kill <n|name>: kills a creature", true, Kill) },
        { "fish", new Entry("fish <x> <z> [bait]: casts a fishing float there", true, Fish) },
        { "reel", new Entry("reels the fishing float in until it is landed", true, Reel) },
        { "map", new Entry("the map's pins", false, Map) },
        { "removepin", new Entry("removepin <x> <z>: right-click on the map there", false, RemovePin) },
        { "close", new Entry("Escape: closes what is open", false, Close) },
        { "ui", new Entry("ui [name]: what is on screen, or where the named thing is on it", false, Ui) },
        { "click", new Entry("click <label>: clicks a button on screen", false, Click) },
        { "hover", new Entry("hover <label>: points at something on screen", false, Hover) },
        { "texts", new Entry("texts [topic]: the compendium's topics, or one topic's text", true, Texts) },
        { "inventory", new Entry("opens the inventory screen", true, OpenInventory) },
        { "die", new Entry("the player dies", true, Die) },
        { "relog", new Entry("logs out and back in", false, Relog) },
    };

    /// <summary>The things the last `nearby` listed, in its numbering (from 1).</summary>
    public static List<GameObject> m_nearby = new List<GameObject>();

    /// <summary>
    /// Nothing here checks Terminal.m_cheat, so every command, goto too, runs with dev commands
    /// off; in the game, goto is a cheat command that needs them.
    /// </summary>
    public static bool TryRun(Terminal terminal, string name, string[] args)
    {
        if (!Commands.TryGetValue(name, out Entry entry))
        {
            return false;
        }
        Player player = Player.m_localPlayer;
        if (entry.NeedsPlayer && player == null)
        {
            terminal.AddString("No local player.");
            return true;
        }
        entry.Run(terminal, player, args);
        return true;
    }

    private static void Help(Terminal terminal, Player player, string[] args)
    {
        terminal.AddString("Game commands:");
        foreach (KeyValuePair<string, Entry> pair in Commands)
        {
            terminal.AddString("  " + pair.Key + " - " + pair.Value.Help);
        }
        terminal.AddString("Mod commands:");
        foreach (Jotunn.Entities.ConsoleCommand command in Jotunn.Managers.CommandManager.Instance.CustomCommands)
        {
            terminal.AddString("  " + command.Name + " - " + command.Help);
        }
    }

    private static void DevCommands(Terminal terminal, Player player, string[] args)
    {
        Terminal.m_cheat = !Terminal.m_cheat;
        terminal.AddString("Dev commands: " + (Terminal.m_cheat ? "on (cheats are enabled)" : "off"));
    }

    private static void Pos(Terminal terminal, Player player, string[] args)
    {
        Vector3 p = player.transform.position;
        terminal.AddString("Player position: " + F(p.x) + ", " + F(p.y) + ", " + F(p.z) + "  biome " + WorldGenerator.instance.GetBiome(p));
    }

    private static void Goto(Terminal terminal, Player player, string[] args)
    {
        if (args.Length < 2 || !TryFloat(args[0], out float x) || !TryFloat(args[1], out float z))
        {
            terminal.AddString("goto <x> <z> [y]");
            return;
        }
        Vector3 target = new Vector3(x, 0f, z);
        target.y = args.Length > 2 && TryFloat(args[2], out float y) ? y : ZoneSystem.instance.GetGroundHeight(target);
        player.transform.position = target;
        Engine.Run(1f);
        Pos(terminal, player, args);
    }

    private static void Wait(Terminal terminal, Player player, string[] args)
    {
        if (args.Length < 1 || !TryFloat(args[0], out float seconds))
        {
            terminal.AddString("wait <seconds>");
            return;
        }
        Engine.Run(seconds);
        terminal.AddString("Time is now " + F(Time.time) + " s.");
    }

    private static void SkipDays(Terminal terminal, Player player, string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int days))
        {
            terminal.AddString("skipdays <n>");
            return;
        }
        ZNet.instance.SkipDays(days);
        Engine.Step();
        terminal.AddString("Day " + EnvMan.instance.GetDay() + ".");
    }

    private static void SpawnItem(Terminal terminal, Player player, string[] args)
    {
        int amount = 1;
        int quality = 1;
        if (args.Length < 1 || (args.Length > 1 && !int.TryParse(args[1], out amount)) || (args.Length > 2 && !int.TryParse(args[2], out quality)))
        {
            terminal.AddString("spawnitem <item> [amount] [quality]");
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
        if (prefab == null)
        {
            terminal.AddString("No item named " + args[0] + ".");
            return;
        }
        ItemDrop.ItemData item = player.GetInventory().AddItem(prefab.name, amount, quality, 0, 0L, "");
        terminal.AddString(item != null ? "Added " + amount + " " + prefab.name + "." : "No room for " + prefab.name + ".");
    }

    private static void Inv(Terminal terminal, Player player, string[] args)
    {
        List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
        terminal.AddString("Inventory (" + items.Count + " items):");
        foreach (ItemDrop.ItemData item in items)
        {
            terminal.AddString("- " + ItemName(item) + (item.m_quality > 1 ? " (quality " + item.m_quality + ")" : "") + (item.m_equipped ? " (equipped)" : ""));
            string tooltip = Localization.instance.Localize(item.GetTooltip());
            foreach (string line in tooltip.Split('\n'))
            {
                if (line.Trim().Length > 0)
                {
                    terminal.AddString("    " + line.Trim());
                }
            }
        }
        // As the inventory screen shows them: the weight carried against the most that can be carried, and the armor.
        terminal.AddString("Weight " + F(player.GetInventory().GetTotalWeight()) + "/" + F(player.GetMaxCarryWeight()) + ", armor " + F(player.GetBodyArmor()) + ".");
    }

    private static void Use(Terminal terminal, Player player, string[] args)
    {
        ItemDrop.ItemData item = FindItem(player.GetInventory(), string.Join(" ", args));
        if (item == null)
        {
            terminal.AddString("No such item in the inventory.");
            return;
        }
        player.UseItem(player.GetInventory(), item, true);
        terminal.AddString("Use " + ItemName(item) + ".");
    }

    private static void Nearby(Terminal terminal, Player player, string[] args)
    {
        float radius = 20f;
        if (args.Length > 0 && !TryFloat(args[0], out radius))
        {
            terminal.AddString("nearby [radius]");
            return;
        }
        m_nearby = Around(player, radius);
        terminal.AddString(m_nearby.Count + " things within " + F(radius) + " m:");
        for (int i = 0; i < m_nearby.Count; i++)
        {
            terminal.AddString((i + 1) + ". " + Describe(m_nearby[i], player));
        }
    }

    private static void Interact(Terminal terminal, Player player, string[] args)
    {
        GameObject target = Target(terminal, player, args);
        if (target == null)
        {
            return;
        }
        Interactable interactable = target.GetComponentInParent<Interactable>();
        if (interactable == null)
        {
            terminal.AddString(Name(target) + " cannot be used.");
            return;
        }
        Approach(player, target);
        bool done = interactable.Interact(player, false, false);
        terminal.AddString("Interact with " + Name(target) + ": " + (done ? "done" : "nothing happened") + ".");
    }

    /// <summary>The player walks up to the thing: it stands Reach metres from it, on the side it came from.</summary>
    private static void Approach(Player player, GameObject target)
    {
        const float Reach = 1.5f;
        Vector3 there = target.transform.position;
        Vector3 away = player.transform.position - there;
        away.y = 0f;
        player.transform.position = there + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back) * Reach;
    }

    private static void Take(Terminal terminal, Player player, string[] args)
    {
        Container container = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
        if (container == null)
        {
            terminal.AddString("No container is open.");
            return;
        }
        string wanted = args.Length == 0 ? "all" : string.Join(" ", args);
        Inventory from = container.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            if (wanted != "all" && !Matches(item, wanted))
            {
                continue;
            }
            string name = ItemName(item);
            if (player.GetInventory().AddItem(item))
            {
                from.RemoveItem(item);
                terminal.AddString("Took " + name + ".");
            }
            else
            {
                terminal.AddString("No room for " + name + ".");
            }
        }
    }

    private static void Hit(Terminal terminal, Player player, string[] args)
    {
        float damage = 10f;
        bool stated = args.Length > 1 && TryFloat(args[args.Length - 1], out damage);
        if (stated)
        {
            args = args.Take(args.Length - 1).ToArray();
        }
        else
        {
            damage = 10f;
        }
        GameObject target = Target(terminal, player, args);
        Character creature = target != null ? target.GetComponent<Character>() : null;
        bool armed = (player.m_rightItem != null && player.m_rightItem.IsWeapon()) || (player.m_leftItem != null && player.m_leftItem.IsWeapon());
        if (!stated && armed && creature != null)
        {
            // No damage given and a weapon in hand: the player walks up and swings it.
            Approach(player, target);
            if (!player.StartAttack(creature, false))
            {
                terminal.AddString("The attack did not start.");
                return;
            }
            for (int i = 0; i < 200 && player.InAttack(); i++)
            {
                Engine.Step();
            }
            terminal.AddString(creature == null || creature.IsDead() ? Name(target) + " is gone." : "Hit " + Describe(target, player));
            return;
        }
        if (target != null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = damage;
            Strike(terminal, player, target, hit);
        }
    }

    private static void Kill(Terminal terminal, Player player, string[] args)
    {
        GameObject target = Target(terminal, player, args);
        if (target != null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = 1E+10f;
            Strike(terminal, player, target, hit);
        }
    }

    private static void Strike(Terminal terminal, Player player, GameObject target, HitData hit)
    {
        hit.m_point = target.transform.position;
        hit.m_dir = (target.transform.position - player.transform.position).normalized;
        hit.SetAttacker(player);
        IDestructible destructible = target.GetComponentInParent<IDestructible>();
        if (destructible == null)
        {
            terminal.AddString(Name(target) + " cannot be hit.");
            return;
        }
        string name = Name(target);
        destructible.Damage(hit);
        Engine.Step();
        Character character = target != null ? target.GetComponent<Character>() : null;
        terminal.AddString(target == null || (character != null && character.IsDead()) ? name + " is gone." : "Hit " + Describe(target, player));
    }

    private static void Fish(Terminal terminal, Player player, string[] args)
    {
        if (args.Length < 2 || !TryFloat(args[0], out float x) || !TryFloat(args[1], out float z))
        {
            terminal.AddString("fish <x> <z> [bait]");
            return;
        }
        string bait = args.Length > 2 ? args[2] : "";
        Vector3 spot = new Vector3(x, 0f, z);
        spot.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(spot), ZoneSystem.instance.m_waterLevel);
        FishingFloat fishingFloat = FishingFloat.Cast(player, spot, bait);
        terminal.AddString(fishingFloat != null ? "The float is out at " + F(x) + ", " + F(z) + "." : "Could not cast there.");
    }

    private static void Reel(Terminal terminal, Player player, string[] args)
    {
        FishingFloat fishingFloat = FishingFloat.FindFloat(player);
        if (fishingFloat == null)
        {
            terminal.AddString("No float is out.");
            return;
        }
        const float GiveUpSeconds = 30f;
        fishingFloat.ReelIn();
        float until = Time.time + GiveUpSeconds;
        while (fishingFloat != null && Time.time < until)
        {
            Engine.Step();
        }
        // A float that went with a long line was lost on the way (out of the water or the line broke).
        terminal.AddString(fishingFloat != null ? "Still reeling."
            : fishingFloat.m_lineLength <= fishingFloat.m_landedLineLength ? "The float is in." : "The float is lost.");
    }

    private static void Map(Terminal terminal, Player player, string[] args)
    {
        Minimap map = Minimap.instance;
        if (map == null)
        {
            terminal.AddString("No map.");
            return;
        }
        terminal.AddString("Map: " + map.m_mode + ", " + map.m_pins.Count + " pins, " + map.m_explored.Count + " cells explored.");
        for (int i = 0; i < map.m_pins.Count; i++)
        {
            Minimap.PinData pin = map.m_pins[i];
            terminal.AddString((i + 1) + ". " + pin.m_name + " (" + pin.m_type + ") at " + F(pin.m_pos.x) + ", " + F(pin.m_pos.z) + (pin.m_save ? "" : " [not saved]"));
        }
    }

    private static void RemovePin(Terminal terminal, Player player, string[] args)
    {
        if (Minimap.instance == null || args.Length < 2 || !TryFloat(args[0], out float x) || !TryFloat(args[1], out float z))
        {
            terminal.AddString("removepin <x> <z>");
            return;
        }
        bool removed = Minimap.instance.OnMapRightClick(new Vector3(x, 0f, z));
        terminal.AddString(removed ? "Pin removed." : "No pin there.");
    }

    /// <summary>Escape: a mod's panel that holds the input gets the key; otherwise the topmost game screen closes, and with none the menu opens.</summary>
    private static void Close(Terminal terminal, Player player, string[] args)
    {
        if (Jotunn.Managers.GUIManager.InputBlocked)
        {
            ZInput.PressKey(KeyCode.Escape);
            Engine.Step();
            terminal.AddString("Escape pressed.");
        }
        else if (TextsDialog.IsVisible())
        {
            TextsDialog.instance.Hide();
            terminal.AddString("Compendium closed.");
        }
        else if (StoreGui.IsVisible())
        {
            StoreGui.instance.Hide();
            terminal.AddString("Store closed.");
        }
        else if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
            terminal.AddString("Inventory closed.");
        }
        else if (Minimap.instance != null && Minimap.instance.IsOpen())
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            terminal.AddString("Map closed.");
        }
        else if (Menu.IsVisible())
        {
            Menu.instance.Hide();
            terminal.AddString("Menu closed.");
        }
        else if (Menu.instance != null)
        {
            Menu.instance.Show();
            terminal.AddString("Menu opened.");
        }
    }

    private static void Ui(Terminal terminal, Player player, string[] args)
    {
        terminal.AddString(args.Length > 0 ? UnityEngine.UI.UiProbe.Where(string.Join(" ", args)) : UnityEngine.UI.UiProbe.Describe());
    }

    private static void Click(Terminal terminal, Player player, string[] args)
    {
        string label = string.Join(" ", args);
        terminal.AddString(UnityEngine.UI.UiProbe.Click(label) ? "Clicked " + label + "." : UnityEngine.UI.UiProbe.LastError);
    }

    private static void Hover(Terminal terminal, Player player, string[] args)
    {
        terminal.AddString(UnityEngine.UI.UiProbe.Hover(string.Join(" ", args)));
    }

    private static void Texts(Terminal terminal, Player player, string[] args)
    {
        TextsDialog dialog = TextsDialog.instance;
        dialog.Setup(player);
        if (args.Length == 0)
        {
            terminal.AddString("Compendium topics:");
            for (int i = 0; i < dialog.m_texts.Count; i++)
            {
                terminal.AddString((i + 1) + ". " + dialog.m_texts[i].m_topic);
            }
            return;
        }
        string wanted = string.Join(" ", args);
        TextsDialog.TextInfo info = int.TryParse(wanted, out int n) && n >= 1 && n <= dialog.m_texts.Count
            ? dialog.m_texts[n - 1]
            : dialog.m_texts.FirstOrDefault(t => t.m_topic.IndexOf(wanted, System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (info == null)
        {
            terminal.AddString("No topic " + wanted + ".");
            return;
        }
        dialog.ShowText(info);
        terminal.AddString(info.m_topic);
        terminal.AddString(info.m_text);
    }

    private static void OpenInventory(Terminal terminal, Player player, string[] args)
    {
        InventoryGui.instance.Show(null);
        terminal.AddString("Inventory open.");
    }

    private static void Die(Terminal terminal, Player player, string[] args)
    {
        HitData hit = new HitData();
        hit.m_damage.m_damage = 1E+10f;
        hit.m_point = player.transform.position;
        player.Damage(hit);
        Engine.Step();
        terminal.AddString(player.IsDead() ? "You died." : "Still alive.");
    }

    private static void Relog(Terminal terminal, Player player, string[] args)
    {
        Boot.Relog();
        terminal.AddString("Logged back in.");
    }

    /// <summary>Everything listed by `nearby`: each active object within the radius that is a creature, a usable or hoverable thing, a piece or an item on the ground, nearest first.</summary>
    private static List<GameObject> Around(Player player, float radius)
    {
        Vector3 here = player.transform.position;
        return Engine.AllObjects
            .Where(go => go != null && go != player.gameObject && go.activeInHierarchy && Kind(go) != null
                && Vector3.Distance(go.transform.position, here) <= radius)
            .OrderBy(go => Vector3.Distance(go.transform.position, here))
            .ToList();
    }

    private static string Kind(GameObject go)
    {
        if (go.GetComponent<Character>() != null) return "creature";
        if (go.GetComponent<Trader>() != null) return "trader";
        if (go.GetComponent<Container>() != null) return "container";
        if (go.GetComponent<Teleport>() != null) return "teleport";
        if (go.GetComponent<Ship>() != null) return "ship";
        if (go.GetComponent<ItemDrop>() != null) return "item";
        if (go.GetComponent<Piece>() != null) return "piece";
        if (go.GetComponent<Interactable>() != null) return "usable";
        return go.GetComponent<Hoverable>() != null ? "thing" : null;
    }

    private static string Describe(GameObject go, Player player)
    {
        string text = "[" + Kind(go) + "] " + Name(go) + " (" + F(Vector3.Distance(go.transform.position, player.transform.position)) + " m)";
        Character character = go.GetComponent<Character>();
        if (character != null)
        {
            text += " health " + F(character.GetHealth()) + "/" + F(character.GetMaxHealth()) + ", stars " + (character.GetLevel() - 1);
            if (EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(character, out EnemyHud.HudData hud))
            {
                text += " (" + ShownStars(hud) + " shown)";
            }
            text += character.IsDead() ? ", dead" : "";
            // How big it looks: its body with the level looks' own scale.
            LevelEffects looks = go.GetComponentInChildren<LevelEffects>();
            float size = (looks != null ? looks.transform : go.transform).lossyScale.x;
            text += Mathf.Abs(size - 1f) > 0.001f ? ", size " + size.ToString("0.##", CultureInfo.InvariantCulture) : "";
        }
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null)
        {
            text += " health " + F(wear.GetHealth()) + "/" + F(wear.m_health);
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData.m_stack > 1)
        {
            text += " x" + drop.m_itemData.m_stack;
        }
        Container container = go.GetComponent<Container>();
        if (container != null)
        {
            text += ", " + container.GetInventory().GetAllItems().Count + " items";
        }
        return text;
    }

    /// <summary>Stars the enemy bar draws: the active star images in its level rows (the mod's extra stars too).</summary>
    private static int ShownStars(EnemyHud.HudData hud)
    {
        return hud.m_level2.GetComponentsInChildren<UnityEngine.UI.Image>().Count(image => image.gameObject.activeInHierarchy)
            + hud.m_level3.GetComponentsInChildren<UnityEngine.UI.Image>().Count(image => image.gameObject.activeInHierarchy);
    }

    private static string Name(GameObject go)
    {
        Hoverable hoverable = go.GetComponent<Hoverable>();
        string name = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverName()) : "";
        return string.IsNullOrEmpty(name) ? go.name.Replace("(Clone)", "") : name;
    }

    /// <summary>The thing a command names: a number from the last `nearby`, or the nearest thing within 50 m whose name holds the words.</summary>
    private static GameObject Target(Terminal terminal, Player player, string[] args)
    {
        string wanted = string.Join(" ", args);
        if (int.TryParse(wanted, out int n))
        {
            if (n >= 1 && n <= m_nearby.Count && m_nearby[n - 1] != null)
            {
                return m_nearby[n - 1];
            }
            terminal.AddString("No thing " + n + " in the last nearby list.");
            return null;
        }
        GameObject found = wanted.Length == 0 ? null : Around(player, 50f).FirstOrDefault(go =>
            Name(go).IndexOf(wanted, System.StringComparison.OrdinalIgnoreCase) >= 0
            || go.name.IndexOf(wanted, System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (found == null)
        {
            terminal.AddString("Nothing called " + wanted + " nearby.");
        }
        return found;
    }

    private static ItemDrop.ItemData FindItem(Inventory inventory, string wanted)
    {
        return wanted.Length == 0 ? null : inventory.GetAllItems().FirstOrDefault(item => Matches(item, wanted));
    }

    private static bool Matches(ItemDrop.ItemData item, string wanted)
    {
        return (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, wanted, System.StringComparison.OrdinalIgnoreCase))
            || string.Equals(Localization.instance.Localize(item.m_shared.m_name), wanted, System.StringComparison.OrdinalIgnoreCase);
    }

    private static string ItemName(ItemDrop.ItemData item)
    {
        string name = Localization.instance.Localize(item.m_shared.m_name);
        return item.m_stack > 1 ? name + " x" + item.m_stack : name;
    }

    private static bool TryFloat(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static string F(float value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
