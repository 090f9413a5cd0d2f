// Stand-in for Valheim, the game: only the members the plugin and its host call.
// World.Load builds the HUD as a loaded world has it; the typing states are fields the host can switch.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public float m_minZoom = 0.01f;
    public MapMode m_mode = MapMode.Small;
    public static bool m_inTextInput;

    private float m_smallZoom = 0.01f;
    private float m_largeZoom = 0.1f;

    public float SmallZoom
    {
        get => m_smallZoom;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_smallZoom = Mathf.Clamp(value, m_minZoom, 1f);
    }

    public float LargeZoom
    {
        get => m_largeZoom;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, 1f);
    }

    public static bool InTextInput() => m_inTextInput;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        // the game's own map keys: Comma zooms in, Period zooms out
        float factor = Input.GetKeyDown(KeyCode.Comma) ? 0.5f : Input.GetKeyDown(KeyCode.Period) ? 2f : 1f;
        if (factor != 1f && m_mode == MapMode.Small)
        {
            SmallZoom = SmallZoom * factor;
        }
        else if (factor != 1f && m_mode == MapMode.Large)
        {
            LargeZoom = LargeZoom * factor;
        }
        UpdateMap();
    }

    /// <summary>Draws the map at its zoom; here there is nothing to draw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap()
    {
    }
}

public class Hud
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

public class Player
{
    public static Player m_localPlayer;
    /// <summary>The last message shown, for the host to read.</summary>
    public string m_lastMessage;

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        System.Console.WriteLine("[" + type + "] " + msg);
    }
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;

    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

/// <summary>Loads a world as the game does before the player plays: not a game API.</summary>
public static class World
{
    /// <summary>
    /// Replaces the last world with a new one: the small minimap (240 x 240, centre pivot, near the top right corner)
    /// in a canvas of scale 1, the status effect list in the HUD's canvas of scale 0.5, the local player, no typing.
    /// </summary>
    public static void Load()
    {
        if (Minimap.instance != null)
        {
            Object.Destroy(Minimap.instance);
        }
        RectTransform mapCanvas = (RectTransform)new GameObject(typeof(RectTransform)).transform;
        RectTransform hudCanvas = (RectTransform)new GameObject(typeof(RectTransform)).transform;
        hudCanvas.localScale = new Vector3(0.5f, 0.5f, 1f);

        GameObject smallRoot = new GameObject(typeof(RectTransform));
        RectTransform root = (RectTransform)smallRoot.transform;
        root.parent = mapCanvas;
        root.anchoredPosition = new Vector2(-130f, -130f);
        root.rect.size = new Vector2(240f, 240f);

        RectTransform statusList = (RectTransform)new GameObject(typeof(RectTransform)).transform;
        statusList.parent = hudCanvas;
        statusList.anchoredPosition = new Vector2(-280f, -20f);

        new GameObject().AddComponent<Minimap>().m_smallRoot = smallRoot;
        Hud.instance = new Hud { m_statusEffectListRoot = statusList };
        Player.m_localPlayer = new Player();
        Chat.instance = new Chat();
        Console.m_visible = TextInput.m_visible = Menu.m_visible = Minimap.m_inTextInput = false;
    }
}
