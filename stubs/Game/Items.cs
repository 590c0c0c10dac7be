// Stand-in for the game's things: prefabs by name (ZNetScene, ObjectDB), items and their data,
// inventories, containers, pieces, and the stock content the game makes once at start
// (placeholder meshes, no art).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Runs as each world's scene wakes, so that mods can add their prefabs.</summary>
    public static event Action<ZNetScene> Awoken;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(StockContent.Prefabs.Values);
        Awoken?.Invoke(this);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>Runs as each world's item list wakes, so that mods can add their items.</summary>
    public static event Action<ObjectDB> Awoken;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(StockContent.Prefabs.Values.Where(p => p.GetComponent<ItemDrop>()));
        Awoken?.Invoke(this);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public enum ItemType { None, Material, Consumable }

        /// <summary>The same item again, sharing its shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool shortForm = false)
        {
            string text = Localization.instance.Localize(item.m_shared.m_description);
            if (item.m_shared.m_food > 0f) text += $"\nHealth: {item.m_shared.m_food:0}";
            return text + $"\nWeight: {item.m_shared.m_weight * item.m_stack:0.0}";
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_value;
            public float m_food;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

/// <summary>A width x height grid of item stacks.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) return;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> StacksFor(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
                               && i.m_stack < i.m_shared.m_maxStackSize);

    private int EmptySlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = StacksFor(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
                   + EmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same item first, then takes the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in StacksFor(item).ToList())
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData full = item.Clone();
            full.m_stack = item.m_shared.m_maxStackSize;
            item.m_stack -= full.m_stack;
            Place(full);
        }
        if (item.m_stack > 0) Place(item);
        return true;
    }

    private void Place(ItemDrop.ItemData item)
    {
        item.m_gridPos = FreeSlot();
        m_inventory.Add(item);
    }

    /// <summary>New items of this item prefab.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(0, 0);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name) + (m_inventory.GetAllItems().Count == 0 ? " ( empty )" : "")
        + "\n[<color=yellow><b>E</b></color>] Open";

    /// <summary>Opens the box in the inventory screen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Always opens and ignores the character, hold and alt. The game's container first checks
        // things such as privacy and ward access.
        InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>An item used on the box: plain containers take nothing this way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_inventory.GetAllItems().Count == 0;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    /// <summary>Built by this player: kept in the piece's ZDO.</summary>
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}

public class WearNTear : MonoBehaviour
{
    // The intact model.
    public GameObject m_new;
}

public class RandomFlyingBird : MonoBehaviour
{
    public bool m_singleModel;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
}

/// <summary>$tokens to English.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

/// <summary>The game's own prefabs, made once at start and kept under an inactive holder.</summary>
public static class StockContent
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    private static GameObject s_holder;

    public static void Create()
    {
        if (s_holder) return;
        s_holder = new GameObject("StockPrefabs");
        s_holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_holder);

        Item("LeatherScraps", "leatherscraps", "Leather scraps", 50, 0f);
        Item("Feathers", "feathers", "Feathers", 50, 0f);
        Item("Wood", "wood", "Wood", 50, 0f);
        Item("FineWood", "finewood", "Fine wood", 50, 0f);
        Item("RawMeat", "boar_meat", "Raw meat", 20, 0f);
        Item("CookedMeat", "boar_meat_cooked", "Cooked meat", 20, 30f);
        Item("Raspberry", "raspberries", "Raspberries", 50, 7f);
        Item("Bronze", "bronze", "Bronze", 30, 0f);
        Item("BronzeNails", "bronzenails", "Bronze nails", 100, 0f);

        GameObject chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Container), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        Localization.instance.AddWord("piece_chest_wood", "Chest");
        chest.GetComponent<Container>().m_name = "$piece_chest_wood";
        chest.GetComponent<Piece>().m_name = "$piece_chest_wood";
        chest.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Prefabs["Wood"].GetComponent<ItemDrop>(), m_amount = 10 } };
        chest.GetComponent<WearNTear>().m_new = Model(chest, "New", new Vector3(0f, 0.45f, 0f), new Vector3(1.5f, 0.9f, 0.8f), false);

        GameObject pole = Prefab("wood_pole2", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        pole.GetComponent<WearNTear>().m_new = Model(pole, "New", new Vector3(0f, 1f, 0f), new Vector3(0.25f, 2f, 0.25f), false);

        GameObject crow = Prefab("Crow", typeof(ZNetView), typeof(RandomFlyingBird), typeof(Animator), typeof(BoxCollider), typeof(Rigidbody));
        crow.GetComponent<Animator>().m_parameterNames.AddRange(new[] { "flying", "flapping" });
        var bird = crow.GetComponent<RandomFlyingBird>();
        bird.m_flyingModel = Model(crow, "flying", new Vector3(0f, 0.1f, 0f), new Vector3(0.8f, 0.2f, 0.5f), true);
        bird.m_landedModel = Model(crow, "landed", new Vector3(0f, 0.2f, 0f), new Vector3(0.25f, 0.4f, 0.4f), true);
        bird.m_landedModel.SetActive(false);

        Model(Prefab("rock4_copper", typeof(ZNetView)), "model", new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 3f), false);
        Model(Prefab("RaspberryBush", typeof(ZNetView)), "model", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f), false);
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_holder.transform, false);
        foreach (Type type in components) prefab.AddComponent(type);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static void Item(string name, string token, string english, int maxStack, float food)
    {
        GameObject prefab = Prefab(name, typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + token;
        shared.m_description = "$item_" + token + "_description";
        shared.m_maxStackSize = maxStack;
        shared.m_food = food;
        // A blank placeholder icon.
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
        shared.m_itemType = food > 0f ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
        Localization.instance.AddWord("item_" + token, english);
        Localization.instance.AddWord("item_" + token + "_description", english + ".");
    }

    // A placeholder box mesh on a child of the prefab.
    private static GameObject Model(GameObject prefab, string name, Vector3 center, Vector3 size, bool skinned)
    {
        var model = new GameObject(name);
        model.transform.SetParent(prefab.transform, false);
        var mesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        if (skinned) model.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        else
        {
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
        }
        return model;
    }
}
