// Stand-in for the game's Hud: the in-game overlay root and the black loading screen (death, teleport, loading).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress;
    public GameObject m_sleepingProgress;
    public GameObject m_teleportingProgress;
    public float m_fadeSpeed = 2f;

    private void Awake()
    {
        instance = this;
        // The hud root holds nothing in this stub, unlike the game's Hud, which carries the
        // health, stamina and other displays under it.
        m_rootObject = GameGui.Stretch(new GameObject("hudroot", typeof(RectTransform)), transform).gameObject;
        RectTransform loading = GameGui.Stretch(new GameObject("LoadingBlack", typeof(RectTransform)), transform);
        loading.gameObject.AddComponent<UnityEngine.UI.Image>().color = Color.black;
        m_loadingScreen = loading.gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        m_loadingProgress = GameGui.Label(loading, "Loading", "Loading", new Vector2(300f, 40f), Vector2.zero).gameObject;
        m_sleepingProgress = GameGui.Label(loading, "Sleeping", "Sleeping", new Vector2(300f, 40f), Vector2.zero).gameObject;
        m_teleportingProgress = GameGui.Label(loading, "Teleporting", "Teleporting", new Vector2(300f, 40f), Vector2.zero).gameObject;
        m_sleepingProgress.SetActive(false);
        m_teleportingProgress.SetActive(false);
        loading.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_rootObject.SetActive(player != null && !player.IsDead());
        UpdateBlackScreen(player, Time.deltaTime);
    }

    /// <summary>Dark while there is no player, it is dead or it is teleporting; fades out otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        bool teleporting = player != null && player.IsTeleporting();
        if (player == null || player.IsDead() || teleporting)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingProgress.SetActive(player == null);
            m_sleepingProgress.SetActive(false);
            m_teleportingProgress.SetActive(teleporting);
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 1f, dt * m_fadeSpeed);
            return;
        }
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt * m_fadeSpeed);
        if (m_loadingScreen.alpha <= 0f)
        {
            m_loadingScreen.gameObject.SetActive(false);
        }
    }
}
