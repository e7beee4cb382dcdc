// Stand-in for the game's EnemyHud: a name, health bar and level stars over each creature near the player; a boss gets the boss bar at the top.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
        public GuiBar m_healthFast;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public bool m_isBoss;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public RectTransform m_hudRoot;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_hudRoot = GameGui.Stretch(new GameObject("huds", typeof(RectTransform)), transform);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != player && TestShow(character, player))
                {
                    ShowHud(character);
                }
            }
        }
        UpdateHuds(player, Time.deltaTime);
    }

    /// <summary>Bosses are always shown; other creatures within the show distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, Player player)
    {
        return c.IsBoss() || Vector3.Distance(player.transform.position, c.transform.position) < m_maxShowDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c)
    {
        if (m_huds.TryGetValue(c, out HudData known))
        {
            known.m_hoverTimer = 0f;
            return;
        }
        HudData hud = new HudData { m_character = c, m_isBoss = c.IsBoss() };
        RectTransform gui = GameGui.Panel(m_hudRoot, hud.m_isBoss ? "BossHud" : "EnemyHud", new Vector2(hud.m_isBoss ? 600f : 120f, 40f), Vector2.zero);
        hud.m_gui = gui.gameObject;
        hud.m_name = GameGui.Label(gui, "Name", "", new Vector2(gui.sizeDelta.x, 20f), new Vector2(0f, 12f), 14f);
        hud.m_healthFast = GuiBar.Create(gui, "Health", new Vector2(gui.sizeDelta.x, 8f), Vector2.zero);
        hud.m_level2 = StarRow(gui, "level_2", 1);
        hud.m_level3 = StarRow(gui, "level_3", 2);
        m_huds.Add(c, hud);
    }

    private static RectTransform StarRow(RectTransform gui, string name, int stars)
    {
        RectTransform row = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        row.SetParent(gui, false);
        row.sizeDelta = new Vector2(40f, 12f);
        row.anchoredPosition = new Vector2(0f, -14f);
        for (int i = 0; i < stars; i++)
        {
            RectTransform star = GameGui.Panel(row, "star", new Vector2(12f, 12f), new Vector2(14f * i - 7f * (stars - 1), 0f));
            star.GetComponent<UnityEngine.UI.Image>().color = Color.yellow;
        }
        row.gameObject.SetActive(false);
        return row;
    }

    /// <summary>Drops the bars of dead, removed or far creatures; updates name, health and the star row of the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new List<Character>();
        int bosses = 0;
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData hud = pair.Value;
            Character c = hud.m_character;
            hud.m_hoverTimer += dt;
            if (c == null || c.IsDead() || player == null
                || (!c.IsBoss() && (hud.m_hoverTimer > m_hoverShowDuration || !TestShow(c, player))))
            {
                gone.Add(pair.Key);
                continue;
            }
            RectTransform gui = (RectTransform)hud.m_gui.transform;
            if (c.IsBoss())
            {
                gui.anchoredPosition = new Vector2(0f, Screen.height / 2f - 60f - 50f * bosses++);
            }
            else
            {
                // The hud is placed by the creature's ground-plane offset from the player, 20
                // units per metre from the centre of the hud root: a creature 3 m along x and 2 m
                // along z sits at (60, 40). The game instead puts the bar where the camera shows
                // the creature on screen.
                Vector3 offset = c.transform.position - player.transform.position;
                gui.anchoredPosition = new Vector2(offset.x * 20f, offset.z * 20f);
            }
            hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
            hud.m_healthFast.SetValue(c.GetHealthPercentage());
            int level = c.GetLevel();
            hud.m_level2.gameObject.SetActive(level == 2);
            hud.m_level3.gameObject.SetActive(level == 3);
        }
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}
