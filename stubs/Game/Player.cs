// Stand-in for the game's player and input screens: Humanoid and Player (bag, name, custom data,
// what it looks at, messages), the message hud's types, the text input box, menu, console and chat
// visibility, and the keys pressed this frame (ZInput).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected GameObject m_hovering;

    public Inventory GetInventory() => m_inventory;

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>The object the player looks at.</summary>
    public void SetHoverObject(GameObject hovering) => m_hovering = hovering;

    public virtual void Message(MessageHud.MessageType type, string msg) { }

    /// <summary>Uses an item from the bag (or the given inventory) on the container looked at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item)) return;
        Container container = m_hovering ? m_hovering.GetComponentInParent<Container>() : null;
        if (container && container.UseItem(this, item)) return;
        Message(MessageHud.MessageType.Center, "Nothing happens with " + item.m_shared.m_name);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Every message shown to this player, in order.</summary>
    public readonly List<string> m_messages = new List<string>();
    private string m_playerName = "Player";
    private long m_playerID;

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SetPlayerName(string name)
    {
        m_playerName = name;
        m_playerID = name.GetStableHashCode();
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        msg = Localization.instance.Localize(msg);
        m_messages.Add(msg);
        System.Console.WriteLine($"[{type}] {msg}");
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The text box: asked for by RequestText; the typed answer goes to the receiver.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;
    private bool m_visible;
    private int m_charLimit;

    public string m_topic = "";

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>The player typed this and pressed enter.</summary>
    public void Enter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        m_queuedSign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

/// <summary>Keys pressed this frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_pressed = new Dictionary<KeyCode, int>();

    /// <summary>The key goes down in the next frame.</summary>
    public static void Press(KeyCode key) => s_pressed[key] = Time.frameCount + 1;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
}
