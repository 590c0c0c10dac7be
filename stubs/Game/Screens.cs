// Stand-in for the game's map and inventory screens: the Minimap keeps explored land and pins, the
// InventoryGui shows an opened container in its container window.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps pins, explored cells and the opened container only as data and draws nothing, unlike the
/// game's Minimap and InventoryGui, which render them on screen.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Boss }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public Sprite m_icon;
    }

    // Explored land, one cell per PixelSize metres across the whole world.
    private const float PixelSize = 16f;
    private const int TextureSize = 1280;
    private readonly bool[] m_explored = new bool[TextureSize * TextureSize];
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    private void Awake() => instance = this;

    // Pins are drawn again when they changed.
    private void Update() => m_pinUpdateRequired = false;

    public IReadOnlyList<PinData> Pins => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    private void Explore(Vector3 p, float radius)
    {
        int cells = Mathf.CeilToInt(radius / PixelSize);
        int cx = Cell(p.x), cy = Cell(p.z);
        for (int y = cy - cells; y <= cy + cells; y++)
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (x < 0 || y < 0 || x >= TextureSize || y >= TextureSize) continue;
                float dx = (x - cx) * PixelSize, dy = (y - cy) * PixelSize;
                if (dx * dx + dy * dy <= radius * radius) m_explored[y * TextureSize + x] = true;
            }
    }

    public bool IsExplored(Vector3 p)
    {
        int x = Cell(p.x), y = Cell(p.z);
        return x >= 0 && y >= 0 && x < TextureSize && y < TextureSize && m_explored[y * TextureSize + x];
    }

    private static int Cell(float metres) => Mathf.FloorToInt(metres / PixelSize) + TextureSize / 2;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    // The container window, where an opened container's grid is shown.
    public RectTransform m_container;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        var window = new GameObject("Container", typeof(RectTransform));
        window.transform.SetParent(transform, false);
        m_container = (RectTransform)window.transform;
        window.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public Container GetCurrentContainer() => m_currentContainer;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
        m_container.gameObject.SetActive(container);
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
        m_container.gameObject.SetActive(false);
    }
}
