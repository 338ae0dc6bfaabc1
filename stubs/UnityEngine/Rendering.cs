// Stand-in for the Unity engine's rendering: lights, renderers, materials and shaders hold what they
// are given; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// This stub ignores the block, whereas Unity keeps it so that its values override the
        /// shared material's when the renderer draws.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void Clear() { _colors.Clear(); }
        public void SetColor(string name, Color value) { _colors[name] = value; }
    }

    public class Shader : Object
    {
        // The shaders this project's build holds, each with its colour properties.
        private static readonly Dictionary<string, string[]> Builtin = new Dictionary<string, string[]>
        {
            { "Unlit/Color", new[] { "_Color" } }, { "Sprites/Default", new[] { "_Color" } }
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] properties;

        public static Shader Find(string name)
        {
            if (!Loaded.TryGetValue(name, out Shader s) && Builtin.TryGetValue(name, out string[] props))
                Loaded[name] = s = new Shader { name = name, properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; set; }
        public bool HasProperty(string name) { return System.Array.IndexOf(shader.properties, name) >= 0; }
        public void SetColor(string name, Color value) { _colors[name] = value; }
    }
}
