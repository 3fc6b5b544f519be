// Stands in for the Unity engine: Shader, Material and MaterialPropertyBlock keep shader properties,
// keywords, tags and render queue in memory; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly List<(string name, ShaderPropertyType type)> props = new List<(string, ShaderPropertyType)>();
        internal int queue = (int)RenderQueue.Geometry;
        internal int passes = 1;
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> GlobalVectors = new Dictionary<int, Vector4>();
        static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();

        const ShaderPropertyType C = ShaderPropertyType.Color, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range,
            T = ShaderPropertyType.Texture, V = ShaderPropertyType.Vector;
        static readonly (string, ShaderPropertyType)[] UrpSurface =
            { ("_Surface", F), ("_Blend", F), ("_SrcBlend", F), ("_DstBlend", F), ("_ZWrite", F), ("_Cull", F), ("_AlphaClip", F), ("_Cutoff", R), ("_QueueOffset", F) };
        static readonly (string, ShaderPropertyType)[] UrpBase = { ("_BaseMap", T), ("_BaseColor", C), ("_MainTex", T), ("_Color", C) };
        // The shaders this stand-in knows: URP's own and the built-in sprite and skybox shaders.
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> Known = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Universal Render Pipeline/Lit"] = UrpBase.Concat(UrpSurface).Concat(new[] { ("_Smoothness", R), ("_Metallic", R), ("_BumpMap", T), ("_OcclusionMap", T), ("_EmissionColor", C), ("_EmissionMap", T), ("_SpecColor", C) }).ToArray(),
            ["Universal Render Pipeline/Simple Lit"] = UrpBase.Concat(UrpSurface).Concat(new[] { ("_Smoothness", R), ("_SpecColor", C), ("_BumpMap", T), ("_EmissionColor", C), ("_EmissionMap", T) }).ToArray(),
            ["Universal Render Pipeline/Unlit"] = UrpBase.Concat(UrpSurface).ToArray(),
            ["Universal Render Pipeline/Particles/Unlit"] = UrpBase.Concat(UrpSurface).Concat(new[] { ("_EmissionColor", C), ("_SoftParticlesNearFadeDistance", F), ("_SoftParticlesFarFadeDistance", F) }).ToArray(),
            ["Universal Render Pipeline/Particles/Simple Lit"] = UrpBase.Concat(UrpSurface).Concat(new[] { ("_Smoothness", R), ("_SpecColor", C), ("_EmissionColor", C) }).ToArray(),
            ["Universal Render Pipeline/Particles/Lit"] = UrpBase.Concat(UrpSurface).Concat(new[] { ("_Smoothness", R), ("_Metallic", R), ("_EmissionColor", C) }).ToArray(),
            ["Sprites/Default"] = new[] { ("_MainTex", T), ("_Color", C) },
            ["Skybox/Procedural"] = new[] { ("_SkyTint", C), ("_GroundColor", C), ("_Exposure", R), ("_SunSize", R), ("_AtmosphereThickness", R) },
        };

        Shader() { }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (Loaded.TryGetValue(name, out var s) && s != null) return s;
            // Only names in the table above are found, while Unity finds any shader included in
            // the build.
            if (!Known.TryGetValue(name, out var list)) return null;
            s = new Shader { name = name };
            s.props.AddRange(list);
            // The pass count comes from the name alone (3 for URP names containing Unlit, 7 for
            // other URP names, 2 otherwise), not from shader code as in Unity.
            s.passes = name.StartsWith("Universal Render Pipeline/") ? (name.Contains("Unlit") ? 3 : 7) : 2;
            return Loaded[name] = s;
        }

        public int renderQueue => queue;
        public int passCount => passes;
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        internal bool Declares(string n) => props.Any(p => p.name == n);

        public static int PropertyToID(string name)
        {
            // IDs count up from 1 in the order names are first asked for, so their values differ
            // from Unity's.
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int id, float v) => GlobalFloats[id] = v;
        public static void SetGlobalFloat(string n, float v) => SetGlobalFloat(PropertyToID(n), v);
        public static float GetGlobalFloat(int id) => GlobalFloats.TryGetValue(id, out var v) ? v : 0f;
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static void SetGlobalVector(int id, Vector4 v) => GlobalVectors[id] = v;
        public static void SetGlobalVector(string n, Vector4 v) => SetGlobalVector(PropertyToID(n), v);
        public static Vector4 GetGlobalVector(string n) => GlobalVectors.TryGetValue(PropertyToID(n), out var v) ? v : default;
        public static void SetGlobalColor(string n, Color c) => SetGlobalVector(n, c);
        public static Color GetGlobalColor(string n) => GetGlobalVector(n);
    }

    public class Material : Object
    {
        Shader _shader;
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        readonly List<string> _keywords = new List<string>();
        int _queue = -1;

        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => _shader != null ? _shader.passCount : 0;
        public int renderQueue
        {
            get => _queue >= 0 ? _queue : (_shader != null ? _shader.renderQueue : (int)RenderQueue.Geometry);
            set => _queue = value;
        }

        string ColorName => _shader != null && _shader.Declares("_BaseColor") ? "_BaseColor" : "_Color";
        string TextureName => _shader != null && _shader.Declares("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }
        public Texture mainTexture { get => GetTexture(TextureName); set => SetTexture(TextureName, value); }

        /// <summary>
        /// Unity checks only the shader's declared properties, but here any value set on the
        /// material also counts.
        /// </summary>
        public bool HasProperty(string n) => (_shader != null && _shader.Declares(n)) || floats.ContainsKey(n) || ints.ContainsKey(n) || vectors.ContainsKey(n) || textures.ContainsKey(n);

        public void SetColor(string n, Color c) => vectors[n] = c;
        /// <summary>
        /// An unset property gives white for _BaseColor, _Color and _Tint and clear for anything
        /// else, rather than the shader's declared default as in Unity.
        /// </summary>
        public Color GetColor(string n) => vectors.TryGetValue(n, out var v) ? (Color)v : (n == "_BaseColor" || n == "_Color" || n == "_Tint" ? Color.white : Color.clear);
        public void SetVector(string n, Vector4 v) => vectors[n] = v;
        public Vector4 GetVector(string n) => vectors.TryGetValue(n, out var v) ? v : default;
        public void SetFloat(string n, float v) => floats[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out var v) ? v : (ints.TryGetValue(n, out var i) ? i : 0f);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int v) => ints[n] = v;
        public int GetInteger(string n) => ints.TryGetValue(n, out var v) ? v : (int)(floats.TryGetValue(n, out var f) ? f : 0f);
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;

        public void EnableKeyword(string k) { if (!_keywords.Contains(k)) _keywords.Add(k); }
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); if (value != null) foreach (var k in value) EnableKeyword(k); }
        }

        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) _tags.Remove(tag); else _tags[tag] = value;
        }
        /// <summary>
        /// Without an override, RenderType is inferred from renderQueue (Transparent from 3000 up),
        /// where Unity reads the shader's tag, and searchFallbacks is ignored here.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
            _tags.TryGetValue(tag, out var v) ? v : (tag == "RenderType" ? (renderQueue >= (int)RenderQueue.Transparent ? "Transparent" : "Opaque") : defaultValue);

        public void CopyPropertiesFromMaterial(Material m)
        {
            floats.Clear(); ints.Clear(); vectors.Clear(); textures.Clear(); _tags.Clear(); _keywords.Clear();
            foreach (var p in m.floats) floats[p.Key] = p.Value;
            foreach (var p in m.ints) ints[p.Key] = p.Value;
            foreach (var p in m.vectors) vectors[p.Key] = p.Value;
            foreach (var p in m.textures) textures[p.Key] = p.Value;
            foreach (var p in m._tags) _tags[p.Key] = p.Value;
            _keywords.AddRange(m._keywords);
            _queue = m._queue;
            enableInstancing = m.enableInstancing;
            doubleSidedGI = m.doubleSidedGI;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();

        public bool isEmpty => _floats.Count == 0 && _vectors.Count == 0;
        public void Clear() { _floats.Clear(); _vectors.Clear(); }
        public void SetFloat(string n, float v) => _floats[n] = v;
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetColor(string n, Color c) => _vectors[n] = c;
        public Color GetColor(string n) => _vectors.TryGetValue(n, out var v) ? (Color)v : default;
        public void SetVector(string n, Vector4 v) => _vectors[n] = v;
        public Vector4 GetVector(string n) => _vectors.TryGetValue(n, out var v) ? v : default;

        internal void CopyTo(MaterialPropertyBlock o)
        {
            o.Clear();
            foreach (var p in _floats) o._floats[p.Key] = p.Value;
            foreach (var p in _vectors) o._vectors[p.Key] = p.Value;
        }
    }
}
