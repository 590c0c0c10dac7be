// Stand-in for the Unity engine's rendering, physics, animation and input types that the mod
// touches: meshes with bounds, renderers, colliders, an animator with parameters, textures,
// sprites, fonts and key codes. Nothing is drawn; the data is kept.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Apply does nothing in this stub, while Unity copies the pixels to the GPU there.
    /// </summary>
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public class Rigidbody : Component { }

    public class AnimatorControllerParameter
    {
        public string name;
        public int nameHash => Animator.StringToHash(name);
    }

    public class Animator : Behaviour
    {
        // The controller's parameters; the prefab that owns the animator lists them.
        public List<string> m_parameterNames = new List<string>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

        public AnimatorControllerParameter[] parameters =>
            m_parameterNames.Select(n => new AnimatorControllerParameter { name = n }).ToArray();

        public static int StringToHash(string name) => name.GetStableHashCode();

        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool value) && value;
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Object
    {
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// Out-of-range coordinates are dropped here and always clamped by GetPixel, while Unity
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is ignored here; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
