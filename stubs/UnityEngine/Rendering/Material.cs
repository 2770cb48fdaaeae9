// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: no GPU; property values are kept in dictionaries so reads give back what was written.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Name-keyed shader properties: one store shared by Material, MaterialPropertyBlock and Shader globals.</summary>
    internal sealed class ShaderPropertyStore
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector4[]> _vectorArrays = new Dictionary<int, Vector4[]>();

        public void Clear()
        {
            _floats.Clear();
            _vectors.Clear();
            _textures.Clear();
            _vectorArrays.Clear();
        }

        public void CopyFrom(ShaderPropertyStore other)
        {
            Clear();
            foreach (var kv in other._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in other._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in other._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in other._vectorArrays) _vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;

        public void SetVector(int id, Vector4 value) => _vectors[id] = value;
        public Vector4 GetVector(int id) => _vectors.TryGetValue(id, out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f);

        public void SetColor(int id, Color c) => _vectors[id] = new Vector4(c.r, c.g, c.b, c.a);

        public void SetTexture(int id, Texture t) => _textures[id] = t;
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out Texture t) ? t : null;

        public void SetVectorArray(int id, Vector4[] values) => _vectorArrays[id] = values == null ? new Vector4[0] : (Vector4[])values.Clone();
    }

    /// <summary>A shader is only a name here. Find always answers (one instance per name), every property is accepted, and globals are stored.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        internal static readonly ShaderPropertyStore Globals = new ShaderPropertyStore();

        private Shader(string shaderName) { name = shaderName; }

        /// <summary>Every shader "compiles" in the stand-in.</summary>
        public bool isSupported => true;

        /// <summary>Returns a Shader of that name; the same instance for the same name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_found.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader(name);
                s_found[name] = s;
            }
            return s;
        }

        /// <summary>Stable per-name ids for the whole run, as Unity's are per session.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => Globals.SetFloat(nameID, value);
        public static void SetGlobalFloat(string name, float value) => Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.SetVector(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.SetVector(PropertyToID(name), value);
        public static Vector4 GetGlobalVector(string name) => Globals.GetVector(PropertyToID(name));
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.SetTexture(nameID, value);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.SetVectorArray(nameID, values);
    }

    /// <summary>
    /// A material: shader, render queue, keywords and property values. HasProperty is true for every name
    /// (the stand-in's shaders declare everything), so the game's guarded writes happen and read back.
    /// </summary>
    public class Material : Object
    {
        internal ShaderPropertyStore Properties = new ShaderPropertyStore();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>Copy of another material: same shader, queue, keywords and property values.</summary>
        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            shader = source.shader;
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
            Properties.CopyFrom(source.Properties);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
        }

        public Shader shader { get; set; }

        /// <summary>-1 until set, as "from shader"; reads then give the shader default 2000 (Geometry).</summary>
        public int renderQueue
        {
            get => _renderQueue < 0 ? 2000 : _renderQueue;
            set => _renderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public bool HasProperty(int nameID) => true;
        public bool HasProperty(string name) => true;

        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(string name) => Properties.GetFloat(Shader.PropertyToID(name));

        /// <summary>Unity keeps SetInt values as floats; so does the stand-in.</summary>
        public void SetInt(string name, int value) => Properties.SetFloat(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public void SetColor(string name, Color value) => Properties.SetColor(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => Properties.SetTexture(nameID, value);
        public void SetTexture(string name, Texture value) => Properties.SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Properties.GetTexture(nameID);

        public void EnableKeyword(string keyword) { if (keyword != null) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keyword != null && _keywords.Contains(keyword);

        /// <summary>Overrides a shader tag such as RenderType (kept as a value).</summary>
        public void SetOverrideTag(string tag, string val)
        {
            if (tag == null) return;
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }
    }

    /// <summary>Per-renderer property overrides, kept so GetPropertyBlock/GetFloat read back what was set.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderPropertyStore Properties = new ShaderPropertyStore();

        public void Clear() => Properties.Clear();

        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
    }
}
