// Stand-in for the Jotunn mod library: its GUID, network compatibility attribute, piece and item
// configs, custom pieces and items (named copies of stock prefabs), and the prefab, piece, item
// and GUI managers.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>
    /// Imitates Jotunn's registration flow. Custom pieces and items are named clones of stock
    /// prefabs, kept under one inactive holder so that they never wake. The managers add them to
    /// the current ZNetScene and ObjectDB at once, and again each time a new one of those wakes, so
    /// content added before a world loads still reaches it.
    /// </summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Tags a setting for the configuration manager.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public string CraftingStation { get; set; } = "";
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Name, description and requirements (resolved to the items) go to the Piece.</summary>
        internal void Apply(Piece piece)
        {
            piece.m_name = Name;
            piece.m_description = Description;
            piece.m_resources = Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).Where(r => r.m_resItem).ToArray();
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }

        internal void Apply(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon) shared.m_icons = new[] { Icon };
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            pieceConfig.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
    }

    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired once the game's stock prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>The host fires the event once the stock content is made.</summary>
        public static void FireVanillaPrefabsAvailable()
        {
            StockContent.Create();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) =>
            m_prefabs.TryGetValue(name, out GameObject custom) ? custom : StockContent.Prefabs.TryGetValue(name, out GameObject stock) ? stock : null;

        /// <summary>A copy of the prefab under this new name, kept inactive so that it never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!m_container)
            {
                m_container = new GameObject("JotunnPrefabs");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            GameObject copy = UnityEngine.Object.Instantiate(source, m_container.transform);
            copy.name = name;
            m_prefabs[name] = copy;
            return copy;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        private PieceManager() => ZNetScene.Awoken += scene => m_pieces.ForEach(p => Register(scene, p.PiecePrefab));

        /// <summary>Registered in this world's scene and in every world's after it.</summary>
        public void AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
            if (ZNetScene.instance) Register(ZNetScene.instance, customPiece.PiecePrefab);
        }

        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        private ItemManager()
        {
            ObjectDB.Awoken += db => m_items.ForEach(i => Register(db, i.ItemPrefab));
            ZNetScene.Awoken += scene => m_items.ForEach(i => PieceManager.Register(scene, i.ItemPrefab));
        }

        /// <summary>Registered in this world's ObjectDB and scene, and in every world's after it.</summary>
        public void AddItem(CustomItem customItem)
        {
            m_items.Add(customItem);
            if (ObjectDB.instance) Register(ObjectDB.instance, customItem.ItemPrefab);
            if (ZNetScene.instance) PieceManager.Register(ZNetScene.instance, customItem.ItemPrefab);
        }

        private static void Register(ObjectDB db, GameObject prefab)
        {
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
        }
    }

    /// <summary>Builds UI objects: wood panels, texts and buttons.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        /// <summary>
        /// The panel here is a bare RectTransform: no wood image is added and the draggable flag is
        /// ignored, while Jotunn's panel has the game's wood background and can be dragged when the
        /// flag is set.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true) =>
            Rect("Woodpanel", parent, anchorMin, anchorMax, position, width, height);

        /// <summary>
        /// The outline, outline colour and content-size-fitter arguments are ignored here, while
        /// Jotunn adds an Outline and a ContentSizeFitter component when they are asked for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Rect("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Rect("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        private static GameObject Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
