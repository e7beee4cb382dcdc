// Stand-in for the game's Character: a living thing with health, level, faction, damage taken (resistances, armour, blocking, stagger) and death.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy,
    }

    public const float InteriorHeight = 3000f;

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 0.5f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public Animator m_animator;
    public int m_level = 1;
    public float m_currentHealth = -1f;
    public float m_maxHealth;
    public float m_staggerDamage;
    public float m_staggerTimer;
    public float m_maxAirAltitude = -10000f;
    public bool m_dead;
    public HitData m_lastHit;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_level = Mathf.Max(m_level, zdo.GetInt("level", 1));
            m_tamed = zdo.GetBool("tamed", m_tamed);
        }
        SetupMaxHealth();
        float saved = zdo != null ? zdo.GetFloat("health", -1f) : -1f;
        m_currentHealth = saved > 0f ? Mathf.Min(saved, m_maxHealth) : m_maxHealth;
        m_maxAirAltitude = transform.position.y;
        OnAwake();
    }

    /// <summary>What a kind of character sets up on waking, after the common part.</summary>
    protected virtual void OnAwake()
    {
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
        OnCharacterDestroy();
    }

    protected virtual void OnCharacterDestroy()
    {
    }

    private void FixedUpdate()
    {
        if (m_dead)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        UpdateCharacter(dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        // Built-up stagger wears off over time.
        if (m_staggerDamage > 0f)
        {
            m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt);
        }
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
    }

    /// <summary>Each fixed step of a living character: attacks, regeneration and the like in the kinds that have them.</summary>
    protected virtual void UpdateCharacter(float dt)
    {
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        m_nview?.GetZDO()?.Set("tamed", tamed);
    }

    public bool IsDead() => m_dead;

    public bool InInterior() => transform.position.y > InteriorHeight;

    /// <summary>Standing on something: the ground, rock, a building or a ship, within a short step under the feet.</summary>
    public bool IsOnGround()
    {
        // Ground contact comes from a raycast here, whereas the game's version reports the ground
        // contact gathered from the character's physics collisions.
        int mask = LayerMask.GetMask("static_solid", "Default_small", "piece", "terrain", "vehicle");
        return Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, 1.2f, mask);
    }

    public bool IsFlying() => m_flying;

    public float GetRadius() => m_radius;

    public float GetHeight() => m_height;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height / 2f);

    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;

    public ZDOID GetZDOID()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public Faction GetFaction() => m_faction;

    public int GetLevel() => m_level;

    /// <summary>Sets the star level: health grows with it and the level looks are set up.</summary>
    public void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }
        m_level = level;
        m_nview?.GetZDO()?.Set("level", level);
        float fraction = GetHealthPercentage();
        SetupMaxHealth();
        SetHealth(m_maxHealth * fraction);
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null)
        {
            effects.SetupLevelVisualization(level);
        }
    }

    /// <summary>
    /// Health doubles per level here, so level 3 gets four times m_health. In the game, health
    /// grows linearly with level (three times at level 3) and is also scaled by the game's
    /// difficulty health scale.
    /// </summary>
    public virtual void SetupMaxHealth()
    {
        // Each star above the first doubles the base health.
        SetMaxHealth(m_health * Mathf.Pow(2f, m_level - 1));
    }

    public float GetHealth() => m_currentHealth;

    public float GetMaxHealth() => m_maxHealth;

    public float GetHealthPercentage() => m_maxHealth > 0f ? Mathf.Clamp01(m_currentHealth / m_maxHealth) : 0f;

    public virtual void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_nview?.GetZDO()?.Set("max_health", health);
        if (m_currentHealth > m_maxHealth)
        {
            SetHealth(m_maxHealth);
        }
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        m_nview?.GetZDO()?.Set("health", m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead)
        {
            m_dead = true;
            OnDeath();
        }
    }

    /// <summary>
    /// showText is ignored here, whereas in the game it shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead)
        {
            return;
        }
        m_currentHealth = Mathf.Min(m_currentHealth + hp, m_maxHealth);
        m_nview?.GetZDO()?.Set("health", m_currentHealth);
    }

    public virtual string GetHoverText()
    {
        return Localization.instance.Localize(GetHoverName());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool onlyOnce = false)
    {
    }

    public virtual bool InAttack() => false;

    public virtual bool IsBlocking() => false;

    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveEitr(float amount = 0f) => true;

    public virtual void UseEitr(float eitr)
    {
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    /// <summary>Stops an attack and leaves the character unable to act for a moment.</summary>
    public virtual void Stagger(Vector3 forceDirection)
    {
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        OnStagger();
    }

    protected virtual void OnStagger()
    {
    }

    public float GetStaggerThreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f)
        {
            return;
        }
        m_seman.ModifyStagger(damage, ref damage);
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetStaggerThreshold())
        {
            Stagger(forceDirection);
        }
    }

    /// <summary>Where a hit lands: handed to the owner of the character, who applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // Calls RPC_Damage directly in this process, so a hit on a character this peer does not
        // own is dropped by RPC_Damage's owner check. The game instead sends the hit over the
        // network to the owner.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>Applies a hit: blocking, resistances (with armour modifiers for players), armour, stagger, then health, and death at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_dead || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker))
        {
            return;
        }
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods);
        if (IsPlayer())
        {
            hit.ApplyArmor(GetBodyArmor());
        }
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (m_baseAI != null && attacker != null)
        {
            m_baseAI.OnDamaged(damage, attacker);
        }
        m_onDamaged?.Invoke(damage, attacker);
        ApplyDamage(hit, damage);
    }

    public void ApplyDamage(HitData hit, float damage)
    {
        if (damage <= 0f || m_dead)
        {
            return;
        }
        SetHealth(m_currentHealth - damage);
    }

    /// <summary>The character's own resistances; a player's worn armour adds its modifiers on top.</summary>
    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    public virtual float GetBodyArmor() => 0f;

    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    /// <summary>Death: effects, drops, a boss's global key, then the object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public float GetRunSpeed()
    {
        float speed = m_runSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, transform.forward);
        return speed;
    }

    public float GetWalkSpeed()
    {
        float speed = m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, transform.forward);
        return speed;
    }
}
