// Stand-in for Unity's rendering, physics and canvas types. Nothing is drawn: materials, lights,
// colliders and textures only hold what they are given, and the canvas is the screen itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Shader : Object
    {
        internal readonly string[] m_properties = { "_Color", "_MainTex", "_EmissionColor" };
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, which returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Shader m_shader;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { m_shader = shader; m_colors["_Color"] = Color.white; }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// This stub answers from the same three property names for every shader, while Unity
        /// answers from the shader's own properties.
        /// </summary>
        public bool HasProperty(string property) => m_shader.m_properties.Contains(property);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void SetColor(string property, Color value) => m_colors[property] = value;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class LODGroup : Component { }
    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public static class LayerMask
    {
        // The project's layers, Unity's built-in ones first and then the game's.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
    }

    public class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        public int width { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>
        /// This stub ignores format and mipChain and keeps no height, whereas Unity builds the
        /// texture in that format, with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        /// <summary>Nothing to upload: the pixels are read straight from memory.</summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// This stub ignores rect and pivot, while Unity cuts the sprite from that rect of the
        /// texture and places its pivot there.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Font : Object
    {
        private readonly string m_characters;

        /// <summary>A font that can draw the given characters.</summary>
        public Font(string name, string characters) { this.name = name; m_characters = characters; }

        public bool HasCharacter(char c) => m_characters.IndexOf(c) >= 0;
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Canvas space is screen space here, whatever the camera.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
