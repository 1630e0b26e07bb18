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

        /// <summary>
        /// Find never returns null here: any name, even one no shader has, gives a new Shader
        /// carrying that name. Unity returns null when no shader by that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static void SetGlobalFloat(int id, float value) => globals[id] = value;
        public static void SetGlobalInt(int id, int value) => globals[id] = value;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static void SetGlobalBuffer(int id, ComputeBuffer value) => globals[id] = value;

        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out object v) && v is float f ? f : v is int i ? i : 0f;
        public static int GetGlobalInt(int id) => globals.TryGetValue(id, out object v) && v is int i ? i : v is float f ? (int)f : 0;
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        // The main texture: _BaseMap, the property URP's shaders mark as main.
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
        public void SetColor(int id, Color v) => properties[id] = v;
        public void SetVector(int id, Vector4 v) => properties[id] = v;
        public void SetTexture(int id, Texture v) => properties[id] = v;
        public void SetTexture(string n, Texture v) => SetTexture(Shader.PropertyToID(n), v);

        public float GetFloat(int id) => properties.TryGetValue(id, out object v) && v is float f ? f : v is int i ? i : 0f;
        public Color GetColor(int id) => properties.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Vector4 GetVector(int id) => properties.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(int id) => properties.TryGetValue(id, out object v) ? v as Texture : null;
    }

    public enum LightType { Directional, Point }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightType type { get; set; } = LightType.Directional;
    }
}
