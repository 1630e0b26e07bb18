// Stand-in for Unity: Shader globals and Material properties are stored so they can be read back; the GPU draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        static Shader() { StandIn.Host.OnReset += globals.Clear; }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name) => new Shader { name = name };

        public static void SetGlobalFloat(int id, float value) => globals[id] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int id, int value) => globals[id] = value;
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalInteger(int id, int value) => globals[id] = value;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => globals[id] = value;
        public static void SetGlobalFloatArray(int id, float[] values) => globals[id] = (float[])values.Clone();
        public static void SetGlobalVectorArray(int id, Vector4[] values) => globals[id] = (Vector4[])values.Clone();
        public static void SetGlobalTexture(int id, Texture value) => globals[id] = value;
        public static void SetGlobalBuffer(int id, ComputeBuffer value) => globals[id] = value;
        public static void SetGlobalBuffer(int id, GraphicsBuffer value) => globals[id] = value;

        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out object v) && v is float f ? f : v is int i ? i : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static int GetGlobalInt(int id) => globals.TryGetValue(id, out object v) && v is int i ? i : v is float f ? (int)f : 0;
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int id) => globals.TryGetValue(id, out object v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        public static Texture GetGlobalTexture(int id) => globals.TryGetValue(id, out object v) ? v as Texture : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>The main texture: _BaseMap, the property URP's shaders mark as main.</summary>
        public Texture mainTexture { get => GetTexture(Shader.PropertyToID("_BaseMap")); set => SetTexture("_BaseMap", value); }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            foreach (string k in source.keywords) keywords.Add(k);
            name = source.name;
        }

        public void SetFloat(int id, float v) => properties[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetInt(int id, int v) => properties[id] = v;
        public void SetInt(string n, int v) => SetInt(Shader.PropertyToID(n), v);
        public void SetInteger(int id, int v) => properties[id] = v;
        public void SetColor(int id, Color v) => properties[id] = v;
        public void SetColor(string n, Color v) => SetColor(Shader.PropertyToID(n), v);
        public void SetVector(int id, Vector4 v) => properties[id] = v;
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public void SetMatrix(int id, Matrix4x4 v) => properties[id] = v;
        public void SetTexture(int id, Texture v) => properties[id] = v;
        public void SetTexture(string n, Texture v) => SetTexture(Shader.PropertyToID(n), v);
        public void SetBuffer(int id, ComputeBuffer v) => properties[id] = v;
        public void SetBuffer(int id, GraphicsBuffer v) => properties[id] = v;
        public void SetFloatArray(int id, float[] v) => properties[id] = (float[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => properties[id] = (Vector4[])v.Clone();

        public bool HasProperty(int id) => properties.ContainsKey(id);
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public float GetFloat(int id) => properties.TryGetValue(id, out object v) && v is float f ? f : v is int i ? i : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public int GetInt(int id) => properties.TryGetValue(id, out object v) && v is int i ? i : v is float f ? (int)f : 0;
        public Color GetColor(int id) => properties.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => properties.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => properties.TryGetValue(id, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Directional;
    }
}
