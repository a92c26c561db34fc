/*
 * Stand-in for the engine's Material and Shader. Shader.Find knows the two render pipeline shaders
 * the game uses, "HDRP/Lit" and "HDRP/Unlit", with their property names; a material answers
 * HasProperty from its shader and stores textures, colours, floats and keywords. Copying a
 * material copies all of them.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[]
            {
                "_BaseColor", "_BaseColorMap", "_MaskMap", "_NormalMap", "_Metallic", "_Smoothness",
                "_MetallicRemapMin", "_MetallicRemapMax", "_SmoothnessRemapMin", "_SmoothnessRemapMax",
                "_AORemapMin", "_AORemapMax", "_EmissiveColor", "_EmissiveColorMap"
            },
            ["HDRP/Unlit"] = new[]
            {
                "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveExposureWeight"
            }
        };

        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        internal readonly HashSet<string> properties;

        private Shader(string name, string[] props)
        {
            this.name = name;
            properties = new HashSet<string>(props);
        }

        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out string[] props)) return null;
            // Shaders are assets: one object per name for the life of the process.
            if (!loaded.TryGetValue(name, out Shader s) || s.destroyed) loaded[name] = s = new Shader(name, props);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string prop) => shader != null && shader.properties.Contains(prop);

        public Texture GetTexture(string prop) => textures.TryGetValue(prop, out Texture t) && t != null ? t : null;
        public void SetTexture(string prop, Texture t) => textures[prop] = t;

        public Color GetColor(string prop) => colors.TryGetValue(prop, out Color c) ? c : default;
        public void SetColor(string prop, Color c) => colors[prop] = c;

        public float GetFloat(string prop) => floats.TryGetValue(prop, out float f) ? f : 0f;
        public void SetFloat(string prop, float f) => floats[prop] = f;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>
    /// Per-draw overrides; nothing is drawn here, so it only exists for Graphics.DrawMesh's
    /// signature.
    /// </summary>
    public sealed class MaterialPropertyBlock { }
}
