/*
 * Drives a game session from typed commands. Start loads the plugin once per process and puts a
 * new player on the ground at the origin. Do splits each line into words and passes them to Run,
 * which picks a helper by the first word and then steps the engine one frame so the command's
 * effects are in place before the next line. Missing or badly formed arguments raise parse, index
 * or argument exceptions, and Do turns those into the printed command list. All helpers act on the
 * current Player, and join replaces that Player for every later command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using RavenScout;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part: the game stand-in started, the plugin loaded through the chainloader, a world
/// entered; then the player's hands, one typed command at a time.
/// </summary>
public class Host
{
    /// <summary>
    /// Only the usage text printed for an unknown command or bad arguments; Run's switch, not this
    /// list, decides what is accepted.
    /// </summary>
    private static readonly string[] s_commands =
    {
        "give ITEM [N]", "build", "look", "key KEYCODE", "type TEXT", "use ITEM", "open", "close", "panel",
        "click LABEL", "box", "take N", "bag", "goto X Z", "face DEGREES", "wait SECONDS", "see", "map", "remove",
        "location PREFAB X Z", "object PREFAB X Z", "join NAME", "nomap", "worldnomap", "quit",
    };

    private static bool s_loaded;

    public Player Player { get; private set; }
    public bool Quit { get; private set; }

    /// <summary>Loads the plugin (once per process) and enters a fresh world.</summary>
    public static Host Start()
    {
        // Chainloader.Load adds a fresh component for each plugin type on every call, so without
        // this guard a second Host in the same process would load the plugin twice.
        if (!s_loaded)
        {
            s_loaded = true;
            Chainloader.Load(typeof(Plugin).Assembly);
            PrefabManager.FireVanillaPrefabsAvailable();
        }
        var host = new Host { Player = GameWorld.Enter("Player") };
        // Ground sets the height, so the player stands on the terrain at (0, 0) rather than at y =
        // 0.
        host.Player.transform.position = Ground(0f, 0f);
        return host;
    }

    /// <summary>Runs one typed command; false once the game has quit.</summary>
    public bool Do(string line)
    {
        // RemoveEmptyEntries means repeated spaces give no empty words: "  give  Wood 5 " becomes
        // ["give", "Wood", "5"].
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line does nothing, not even a frame step, and keeps the session going.
        if (words.Length == 0) return true;
        try { return Run(words); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Print("Commands: " + string.Join(", ", s_commands));
            return true;
        }
    }

    private bool Run(string[] words)
    {
        // The words after the command, joined by single spaces, so names with spaces such as "use
        // Cooked meat" arrive whole; runs of spaces inside them collapse to one.
        string rest = string.Join(" ", words.Skip(1));
        switch (words[0].ToLowerInvariant())
        {
            case "give": Give(words[1], words.Length > 2 ? int.Parse(words[2]) : 1); break;
            case "build": Build(); break;
            // Shows "Nothing there" both when nothing is hovered and when the hovered object and
            // its parents have no Container.
            case "look": Print(Hovered<Container>()?.GetHoverText() ?? "Nothing there"); break;
            case "key": Key(Enum.Parse<KeyCode>(words[1], true)); break;
            case "type": TextInput.instance.Enter(rest); break;
            case "use": Use(rest); break;
            case "open": Hovered<Container>()?.Interact(Player, false, false); break;
            case "close": InventoryGui.instance.Hide(); break;
            case "panel": Panel(); break;
            case "click": Click(rest); break;
            case "box": List(Box()?.GetInventory(), false); break;
            case "take": Take(int.Parse(words[1])); break;
            case "bag": List(Player.GetInventory(), true); break;
            case "goto": Player.transform.position = Ground(Number(words[1]), Number(words[2])); break;
            case "face": Player.transform.rotation = Quaternion.Euler(0f, Number(words[1]), 0f); break;
            // Returns before the frame step below, because Wait has already stepped every frame it
            // needs.
            case "wait": Wait(Number(words[1])); return true;
            case "see": See(); break;
            case "map": Map(); break;
            case "remove": Remove(); break;
            case "location": ZoneSystem.instance.RegisterLocation(words[1], Ground(Number(words[2]), Number(words[3]))); break;
            case "object": Object.Instantiate(ZNetScene.instance.GetPrefab(words[1]), Ground(Number(words[2]), Number(words[3])), Quaternion.identity); break;
            case "join": Player = GameWorld.Join(rest); break;
            case "nomap": Game.m_noMap = true; break;
            case "worldnomap": ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoMap); break;
            // False ends the caller's loop, and Quit stays true for anyone who checks afterwards.
            case "quit": Engine.Quit(); Quit = true; return false;
            // An unknown command also skips the frame step.
            default: Print("Commands: " + string.Join(", ", s_commands)); return true;
        }
        // Every command that reaches here advances exactly one frame.
        Engine.Step(GameWorld.FrameSeconds);
        return true;
    }

    private static void Print(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// With the invariant culture, "1.5" parses the same on every system locale; "1,5" throws
    /// FormatException, which Do reports as the command list.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

    /// <summary>
    /// Removes rich-text tags, so "[&lt;color=yellow&gt;&lt;b&gt;E&lt;/b&gt;&lt;/color&gt;] Open"
    /// becomes "[E] Open"; null gives an empty string.
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

    private T Hovered<T>()
    {
        GameObject hovering = Player.GetHoverObject();
        // GetComponentInParent also searches the parents, so hovering a child collider still finds
        // the piece or container above it. A missing or destroyed object tests false and gives
        // default, which is null here.
        return hovering ? hovering.GetComponentInParent<T>() : default;
    }

    /// <summary>
    /// Null whenever the inventory screen is hidden, which box and take report as nothing open.
    /// </summary>
    private static Container Box() => InventoryGui.IsVisible() ? InventoryGui.instance.GetCurrentContainer() : null;

    private static string NameOf(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    private void Give(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        // Three outcomes: no item prefab by that exact name, no room in the bag for the whole
        // amount, or success. The success message shows the localized item name.
        if (!prefab) Print($"No item called {prefabName}");
        else if (!Player.GetInventory().AddItem(prefab, amount)) Print("Your bag is full");
        else Print($"Got {amount} {NameOf(prefab.GetComponent<ItemDrop>().m_itemData)}");
    }

    // A roost 3 m ahead, paid from the bag, and looked at.
    private void Build()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(Plugin.RoostPrefabName);
        Inventory bag = Player.GetInventory();
        Piece.Requirement[] needs = prefab.GetComponent<Piece>().m_resources;
        // Lists each requirement whose count in the bag, matched by shared name, is below its
        // amount. The full required amount is shown, not the shortfall: needing 10 Wood with 4 in
        // the bag lists "10 Wood".
        List<string> missing = needs.Where(r => bag.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
            .Select(r => $"{r.m_amount} {NameOf(r.m_resItem.m_itemData)}").ToList();
        if (missing.Count > 0)
        {
            Player.Message(MessageHud.MessageType.Center, "Missing: " + string.Join(", ", missing));
            return;
        }
        // The cost is taken only after every requirement has passed, so a failed build takes
        // nothing.
        foreach (Piece.Requirement r in needs) bag.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        // The point 3 m along the player's facing, then dropped to terrain height; the roost is
        // given the player's rotation.
        Vector3 ahead = Player.transform.position + Player.transform.forward * 3f;
        GameObject roost = Object.Instantiate(prefab, Ground(ahead.x, ahead.z), Player.transform.rotation);
        roost.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        // Making the new roost the hovered object lets the next look, open or remove act on it
        // without aiming.
        Player.SetHoverObject(roost);
        Print($"Built {Localization.instance.Localize(prefab.GetComponent<Piece>().m_name)} at {roost.transform.position}");
    }

    private void Key(KeyCode key)
    {
        // Remembered before the press so that only a text box opened by this key prints its topic,
        // not one that was already showing.
        bool typing = TextInput.IsVisible();
        ZInput.Press(key);
        // This step lets the press take effect before visibility is checked; Run then steps one
        // more frame.
        Engine.Step(GameWorld.FrameSeconds);
        if (!typing && TextInput.IsVisible()) Print($"[Text box] {TextInput.instance.m_topic}");
    }

    /// <summary>
    /// Matches either the drop prefab name ("RawMeat") or the localized name ("Raw meat"), ignoring
    /// case; the first match in bag order wins. An item with no drop prefab is compared only by its
    /// name.
    /// </summary>
    private ItemDrop.ItemData Find(Inventory inventory, string name) => inventory.GetAllItems().FirstOrDefault(i =>
        string.Equals(i.m_dropPrefab ? i.m_dropPrefab.name : "", name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(NameOf(i), name, StringComparison.OrdinalIgnoreCase));

    private void Use(string name)
    {
        ItemDrop.ItemData item = Find(Player.GetInventory(), name);
        if (item == null) Print($"You have no {name}");
        else Player.UseItem(null, item, false);
    }

    /// <summary>
    /// Pairs each Text under the container panel with a Button on its direct parent, or null if
    /// there is none; the sequence is empty while the screen is hidden.
    /// </summary>
    private static IEnumerable<(Text text, Button button)> Widgets()
    {
        if (!InventoryGui.IsVisible()) return Enumerable.Empty<(Text, Button)>();
        return InventoryGui.instance.m_container.GetComponentsInChildren<Text>()
            .Select(t => (t, t.transform.parent ? t.transform.parent.GetComponent<Button>() : null));
    }

    private static void Panel()
    {
        foreach ((Text text, Button button) in Widgets())
        {
            // Button labels are shown in brackets so they can be told apart from plain text; empty
            // plain texts are skipped.
            if (button) Print($"[{Plain(text.text)}]{(button.interactable ? "" : " (can't click)")}");
            else if (text.text.Length > 0) Print(Plain(text.text));
        }
    }

    private static void Click(string label)
    {
        // Labels are compared after tags and any leading '>' and spaces are removed, ignoring
        // case, so a label shown as "> Take" matches "click take". The first match wins.
        Button button = Widgets().Where(w => w.button && string.Equals(Plain(w.text.text).TrimStart('>', ' '), label, StringComparison.OrdinalIgnoreCase))
            .Select(w => w.button).FirstOrDefault();
        if (!button) Print($"No {label} button here");
        else if (!button.Click()) Print($"{label} can't be clicked now");
    }

    private void List(Inventory inventory, bool tooltips)
    {
        // Null only comes from box when no container is open.
        if (inventory == null) { Print("No box is open"); return; }
        int n = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Numbered from 1; take uses these same numbers.
            Print($"{++n}. {NameOf(item)} x{item.m_stack}");
            // Bag items also get their tooltip with tags removed and each line indented three
            // spaces under the item.
            if (tooltips) Print("   " + Plain(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f)).Trim().Replace("\n", "\n   "));
        }
        if (n == 0) Print("Empty");
    }

    private void Take(int number)
    {
        Inventory box = Box()?.GetInventory();
        // Turns the 1-based number printed by box into an index. 0, negative numbers, numbers past
        // the end, or no open box all give null.
        ItemDrop.ItemData item = box?.GetAllItems().ElementAtOrDefault(number - 1);
        if (item == null) Print("Nothing there to take");
        else if (!Player.GetInventory().CanAddItem(item)) Print("Your bag is full");
        else
        {
            // The same ItemData object moves over, and the bag's AddItem may merge it into stacks
            // already there.
            box.RemoveItem(item);
            Player.GetInventory().AddItem(item);
            Print($"Took {NameOf(item)}");
        }
    }

    private static void Wait(float seconds)
    {
        // Steps whole frames until the total reaches the requested time, so the time is rounded up
        // to a whole frame. Zero or negative seconds steps nothing, and Run adds no extra frame
        // after wait.
        for (float waited = 0f; waited < seconds; waited += GameWorld.FrameSeconds) Engine.Step(GameWorld.FrameSeconds);
    }

    // Each shown mesh within 100 m: the object's path and where it is.
    private void See()
    {
        Vector3 me = Player.transform.position;
        // Destroyed and inactive objects are skipped.
        foreach (GameObject go in Engine.Objects.Where(g => g && g.activeInHierarchy))
        {
            // A mesh counts either as a MeshFilter with a MeshRenderer or as a
            // SkinnedMeshRenderer.
            bool mesh = (go.GetComponent<MeshFilter>() != null && go.GetComponent<MeshRenderer>() != null) || go.GetComponent<SkinnedMeshRenderer>() != null;
            if (!mesh || Vector3.Distance(go.transform.position, me) > 100f) continue;
            string path = go.name;
            // Puts each parent's name in front, building a path such as "Crow/flying".
            for (Transform t = go.transform.parent; t != null; t = t.parent) path = t.gameObject.name + "/" + path;
            Print($"{path} at {go.transform.position}");
        }
    }

    // Pins, the raven's marker, and 100 m cells of explored land around you (north up).
    private void Map()
    {
        Minimap map = Minimap.instance;
        foreach (Minimap.PinData pin in map.Pins)
            Print(pin.m_save ? $"Pin {pin.m_name} ({pin.m_type}) at {pin.m_pos.x:0}, {pin.m_pos.z:0}" : $"Raven marker at {pin.m_pos.x:0}, {pin.m_pos.z:0}");
        Vector3 me = Player.transform.position;
        var picture = new StringBuilder();
        // A 25 by 25 grid of 100 m cells centred on the player, reaching 1200 m each way. Rows run
        // from +12 down to -12, so larger z, north, is at the top.
        for (int row = 12; row >= -12; row--)
        {
            for (int col = -12; col <= 12; col++)
            {
                var cell = new Vector3(me.x + col * 100f, 0f, me.z + row * 100f);
                // A pin marks a cell when it is within 50 m of the cell's centre on both axes, so
                // it lies inside that cell's square.
                bool pinned = map.Pins.Any(p => Mathf.Abs(p.m_pos.x - cell.x) < 50f && Mathf.Abs(p.m_pos.z - cell.z) < 50f);
                // Priority order: the player's own cell '@', then a pin '*', then explored land
                // '#', otherwise '.'.
                picture.Append(row == 0 && col == 0 ? '@' : pinned ? '*' : map.IsExplored(cell) ? '#' : '.');
            }
            picture.Append('\n');
        }
        Print(picture.ToString().TrimEnd());
    }

    private void Remove()
    {
        Piece piece = Hovered<Piece>();
        if (!piece) { Print("Nothing there to remove"); return; }
        Container container = piece.GetComponent<Container>();
        // Only pieces that are containers can refuse; pieces without a Container are always
        // removed.
        if (container && !container.CanBeRemoved())
        {
            Player.Message(MessageHud.MessageType.Center, "You can't remove this right now");
            return;
        }
        ZDO zdo = piece.GetComponent<ZNetView>()?.GetZDO();
        // The networked record is destroyed along with the object when there is one; pieces
        // without a ZNetView skip this step.
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        Object.Destroy(piece.gameObject);
        Print("Removed");
    }
}
