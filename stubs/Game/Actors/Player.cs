// Stand-in for the game's Player: the local player's character, with its id and name, stamina and eitr, food, armour, carry weight, biome, teleporting, known recipes and custom data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_baseEitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_healthRegen = 1f;
    public float m_teleportDelay = 1f;

    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public bool m_noPlacementCost;
    public bool m_godMode;

    public float m_stamina;
    public float m_maxStamina;
    public float m_eitr;
    public float m_maxEitr;
    public float m_staminaRegenTimer;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.None;
    public float m_biomeTimer;
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public bool m_distantTeleport;
    public float m_respawnDelay = 3f;
    public float m_deathTimer;

    protected override void OnAwake()
    {
        base.OnAwake();
        s_players.Add(this);
        m_faction = Faction.Players;
        UpdateFood(true);
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnCharacterDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override bool IsPlayer() => true;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
        {
            if (player.GetPlayerID() == playerID)
            {
                return player;
            }
        }
        return null;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                players.Add(player);
            }
        }
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < bestDistance && !player.IsDead())
            {
                bestDistance = distance;
                best = player;
            }
        }
        return best;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        m_nview?.GetZDO()?.Set("playerID", playerID);
        m_nview?.GetZDO()?.Set("playerName", name);
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    /// <summary>Runs after each spawn, the first and every respawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_dead = false;
        m_teleporting = false;
        m_deathTimer = 0f;
        UpdateFood(true);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        m_maxAirAltitude = transform.position.y;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool onlyOnce = false)
    {
        // Messages for any player but the local one are dropped here, and onlyOnce is ignored. The
        // game instead sends them on over the network and shows a once-only message a single time.
        if (this != m_localPlayer || MessageHud.instance == null)
        {
            return;
        }
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void UpdateCharacter(float dt)
    {
        base.UpdateCharacter(dt);
        m_seman.Update(dt);
        UpdateFood(false);
        UpdateStats(dt);
        UpdateTeleport(dt);
        UpdateBiome(dt);
    }

    /// <summary>Health and stamina regenerate; stamina only a moment after it was last used.</summary>
    private void UpdateStats(float dt)
    {
        float regen = 1f;
        m_seman.ModifyHealthRegen(ref regen);
        if (GetHealth() < GetMaxHealth())
        {
            Heal(m_healthRegen * regen * dt, false);
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float staminaMultiplier = 1f;
            m_seman.ModifyStaminaRegen(ref staminaMultiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMultiplier * dt);
        }
        if (m_eitr < m_maxEitr)
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + dt);
        }
    }

    /// <summary>Max health, stamina and eitr come from the food totals.</summary>
    private void UpdateFood(bool force)
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        if (force || !Mathf.Approximately(hp, GetMaxHealth()))
        {
            SetMaxHealth(hp);
        }
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public override void SetupMaxHealth()
    {
        GetTotalFoodValue(out float hp, out float _, out float _);
        SetMaxHealth(hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // Only the base values are used here. In the game, each eaten food adds its health,
        // stamina and eitr on top.
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = m_baseEitr;
    }

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public float GetEitr() => m_eitr;

    public float GetMaxEitr() => m_maxEitr;

    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina > amount;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override bool HaveEitr(float amount = 0f) => m_godMode || m_eitr > amount;

    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f || m_godMode)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsOverweight() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        return base.GetBodyArmor();
    }

    /// <summary>The worn armour's damage modifiers, on top of the player's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        if (m_chestItem != null) mods.Apply(m_chestItem.m_shared.m_damageModifiers);
        if (m_legItem != null) mods.Apply(m_legItem.m_shared.m_damageModifiers);
        if (m_helmetItem != null) mods.Apply(m_helmetItem.m_shared.m_damageModifiers);
        if (m_shoulderItem != null) mods.Apply(m_shoulderItem.m_shared.m_damageModifiers);
    }

    /// <summary>Keeps track of the biome the player stands in and names a new one on entering it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(float dt)
    {
        m_biomeTimer += dt;
        if (m_biomeTimer < 1f)
        {
            return;
        }
        m_biomeTimer = 0f;
        if (WorldGenerator.instance == null || InInterior())
        {
            return;
        }
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(transform.position);
        if (biome == m_currentBiome)
        {
            return;
        }
        m_currentBiome = biome;
        Message(MessageHud.MessageType.TopLeft, "$biome_" + biome.ToString().ToLowerInvariant());
    }

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    /// <summary>Starts a teleport: the player arrives after a short delay and is teleporting until then.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportDelay)
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_maxAirAltitude = m_teleportTargetPos.y;
        m_nview?.GetZDO()?.SetPosition(m_teleportTargetPos);
        m_teleporting = false;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>A dead player waits, then gets up again at the spawn point (the custom one if set, else home).</summary>
    private void Update()
    {
        // The stub respawns the player itself after m_respawnDelay seconds. In the game, the
        // respawn is requested of Game when the player dies.
        if (!m_dead || this != m_localPlayer)
        {
            return;
        }
        m_deathTimer += Time.deltaTime;
        if (m_deathTimer < m_respawnDelay)
        {
            return;
        }
        m_deathTimer = 0f;
        Vector3 point = transform.position;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null)
        {
            point = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
        }
        transform.position = point;
        m_nview?.GetZDO()?.SetPosition(point);
        OnSpawned(false);
    }

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);

    public bool NoCostCheat() => m_noPlacementCost;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe != null && recipe.m_item != null)
        {
            m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    /// <summary>Death: the items go into a tombstone where the player fell, and the player waits to respawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // Unlike the game, this stub neither lowers skills nor clears eaten food on death.
        m_dead = true;
        UnequipAllItems();
        CreateTombStone();
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || ZNetScene.instance == null)
        {
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
        if (prefab == null)
        {
            return;
        }
        GameObject tomb = Object.Instantiate(prefab, transform.position, transform.rotation);
        tomb.GetComponent<ZNetView>()?.GetZDO()?.Set("ownerName", m_playerName);
        Container container = tomb.GetComponent<Container>();
        if (container != null)
        {
            container.GetInventory().MoveAll(m_inventory);
        }
    }
}
