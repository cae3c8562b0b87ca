// Stand-in for the game (HUD, messages, inventory window, text dialog), written for this project's tests; it is not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;
    private GameObject m_teleportingProgress;
    private CanvasGroup m_loadingScreen;

    // The loading screen (black "Bkg") holds the teleport swirl: three coloured layers and a grey one.
    private void Awake()
    {
        m_instance = this;
        GameObject black = StandInWorld.UiObject("LoadingBlack", transform, new Vector2(1920f, 1080f), typeof(CanvasGroup));
        m_loadingScreen = black.GetComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        StandInWorld.UiObject("Bkg", black.transform, new Vector2(1920f, 1080f), typeof(Image)).GetComponent<Image>().color = Color.black;
        m_teleportingProgress = StandInWorld.UiObject("TeleportingProgress", black.transform, new Vector2(400f, 400f));
        Transform swirl = StandInWorld.UiObject("Swirl", m_teleportingProgress.transform, new Vector2(400f, 400f)).transform;
        Layer(swirl, "Swirl_outer", 400f, new Color(0.25f, 0.45f, 1f));
        Layer(swirl, "Swirl_middle", 300f, new Color(0.55f, 0.3f, 1f));
        Layer(swirl, "Swirl_inner", 200f, new Color(0.2f, 0.85f, 1f));
        Layer(swirl, "Swirl_glow", 120f, new Color(0.6f, 0.6f, 0.6f));
        m_teleportingProgress.SetActive(false);
        black.SetActive(false);
    }

    private static void Layer(Transform parent, string name, float size, Color colour)
    {
        Image image = StandInWorld.UiObject(name, parent, new Vector2(size, size), typeof(Image)).GetComponent<Image>();
        image.sprite = StandInWorld.Disc(name, colour, 32);
        image.color = Color.white;
    }

    // The loading screen and its swirl show while the local player teleports.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool teleporting = player != null && player.IsTeleporting();
        m_loadingScreen.gameObject.SetActive(teleporting);
        m_loadingScreen.alpha = teleporting ? 1f : 0f;
        m_teleportingProgress.SetActive(teleporting);
    }
}

// Messages are localized and written to standard output as "[message] <text>".
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;
    public string m_lastCenterMessage = ""; // stand-in: the last centre message, for tests

    private void Awake() => m_instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixedSize = false)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        System.Console.Out.WriteLine("[message] " + text);
        if (type == MessageType.Center) m_lastCenterMessage = text;
    }
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;
    private bool m_visible;
    private Container m_currentContainer;

    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

// The game's text dialog: RequestText opens it for a receiver; OnEnter gives the typed text
// (cut to the limit, 0 = none) to the receiver.
public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    public static TextInput instance => m_instance;
    public GameObject m_panel;
    public InputField m_inputField;
    public string m_topic = "";
    public int m_charLimit; // stand-in: the limit of the last request, for tests
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        m_instance = this;
        m_panel = StandInWorld.UiObject("panel", transform, new Vector2(500f, 120f));
        m_inputField = StandInWorld.UiObject("InputField", m_panel.transform, new Vector2(460f, 40f), typeof(InputField)).GetComponent<InputField>();
        m_panel.SetActive(false);
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = Localization.instance.Localize(topic);
        m_charLimit = charLimit;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sender.GetText();
        m_panel.SetActive(true);
    }

    public void OnEnter()
    {
        string text = m_inputField.text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_queuedSign?.SetText(text);
        Hide();
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        m_queuedSign = null;
    }
}
