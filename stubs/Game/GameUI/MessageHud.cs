// Stand-in for the game's MessageHud: messages in the top left corner and in the centre of the screen, fading after a while; each also goes to the console output.
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public float m_messageShowTime = 4f;

    private float m_topLeftTimer;
    private float m_centerTimer;

    private void Awake()
    {
        instance = this;
        m_messageText = GameGui.Label(transform, "TopLeftMessage", "", new Vector2(500f, 30f), new Vector2(-Screen.width / 2f + 260f, Screen.height / 2f - 40f));
        m_messageCenterText = GameGui.Label(transform, "CenterMessage", "", new Vector2(800f, 60f), new Vector2(0f, 200f), 24f);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// The icon argument is ignored in this stub, unlike the game's MessageHud, which shows it
    /// beside top-left messages.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1)
        {
            text += " x" + amount;
        }
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            m_centerTimer = 0f;
        }
        else
        {
            m_messageText.text = text;
            m_topLeftTimer = 0f;
        }
        Console.Emit("[" + type + "] " + text);
    }

    private void Update()
    {
        m_topLeftTimer += Time.deltaTime;
        m_centerTimer += Time.deltaTime;
        if (m_topLeftTimer > m_messageShowTime)
        {
            m_messageText.text = "";
        }
        if (m_centerTimer > m_messageShowTime)
        {
            m_messageCenterText.text = "";
        }
    }
}
