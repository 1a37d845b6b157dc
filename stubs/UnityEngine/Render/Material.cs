// Stand-in for UnityEngine's Material and Shader: a material keeps its properties, keywords and queue in
// plain fields; Shader.Find always answers with a named shader object. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>Properties the game probes with HasProperty, by the shader names it asks for.</summary>
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor" },
            ["Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
        };

        internal string[] properties = new string[0];

        /// <summary>
        /// An unknown name still gives a Shader here, with no declared properties; in Unity,
        /// Shader.Find returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader s))
            {
                s = new Shader { name = name, properties = known.TryGetValue(name, out string[] p) ? p : new string[0] };
                found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        static Material defaultMaterial;

        /// <summary>Unity's built-in "Default-Material" that primitives are made with.</summary>
        internal static Material Default => defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>True for a property the shader declares or one that has been set.</summary>
        public bool HasProperty(string name)
            => props.ContainsKey(name) || (shader != null && System.Array.IndexOf(shader.properties, name) >= 0);

        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetTextureOffset(string name, Vector2 value) => props[name + "_ST.offset"] = value;
        public void SetTextureScale(string name, Vector2 value) => props[name + "_ST.scale"] = value;
        public Vector2 GetTextureOffset(string name) => props.TryGetValue(name + "_ST.offset", out object v) ? (Vector2)v : Vector2.zero;
        public Vector2 GetTextureScale(string name) => props.TryGetValue(name + "_ST.scale", out object v) ? (Vector2)v : Vector2.one;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}
