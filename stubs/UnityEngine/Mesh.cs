// Stand-in for Unity: Bounds, Mesh, Renderer, SkinnedMeshRenderer and MaterialPropertyBlock. Meshes keep their
// blend shapes on the CPU; renderers keep their materials and blend-shape weights and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        [SerializeField] private Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center => m_Center;
        public Vector3 extents => m_Extents;
        public Vector3 size => m_Extents * 2f;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }

        public bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        private sealed class BlendShape
        {
            public string name;
            public readonly List<(float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)> frames
                = new List<(float, Vector3[], Vector3[], Vector3[])>();
        }

        /// <summary>
        /// Nothing in this stub ever assigns this field, so vertexCount stays 0 and
        /// AddBlendShapeFrame accepts only empty delta arrays; Unity's Mesh takes vertices through
        /// its vertices property and SetVertices.
        /// </summary>
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private readonly List<BlendShape> blendShapes = new List<BlendShape>();

        public Mesh() { name = ""; }

        public int vertexCount => vertexArray.Length;
        public Bounds bounds { get; set; }

        public int blendShapeCount => blendShapes.Count;
        public int GetBlendShapeIndex(string blendShapeName) => blendShapes.FindIndex(s => s.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => blendShapes[shapeIndex].frames.Count;

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexArray.Length)
                throw new ArgumentException("AddBlendShapeFrame needs one delta per vertex.", nameof(deltaVertices));
            int index = GetBlendShapeIndex(shapeName);
            BlendShape shape = index >= 0 ? blendShapes[index] : new BlendShape { name = shapeName };
            if (index < 0) blendShapes.Add(shape);
            shape.frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = blendShapes[shapeIndex].frames[frameIndex];
            CopyDeltas(frame.vertices, deltaVertices);
            CopyDeltas(frame.normals, deltaNormals);
            CopyDeltas(frame.tangents, deltaTangents);
        }

        private void CopyDeltas(Vector3[] source, Vector3[] destination)
        {
            if (destination == null) return;
            if (destination.Length < vertexArray.Length) throw new ArgumentException("The delta array is shorter than the vertex count.");
            if (source != null) Array.Copy(source, destination, vertexArray.Length);
            else Array.Clear(destination, 0, vertexArray.Length);
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        private bool materialsInstanced;

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); materialsInstanced = false; } }

        // The renderer's own copies of its materials, made on first use, as Unity does.
        public Material[] materials { get { InstanceMaterials(); return sharedMaterials; } }

        private void InstanceMaterials()
        {
            if (materialsInstanced) return;
            materialsInstanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private float[] m_BlendShapeWeights = Array.Empty<float>();

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        public float GetBlendShapeWeight(int index)
            => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = m_Mesh != null ? m_Mesh.blendShapeCount : 0;
            if (index < 0 || index >= count) return;
            if (m_BlendShapeWeights.Length < count) Array.Resize(ref m_BlendShapeWeights, count);
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Values are only stored; nothing in this stub reads them back or passes them to a
        /// renderer, whereas Unity's block offers getters and applies the values when a renderer
        /// draws with it.
        /// </summary>
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public void Clear() => properties.Clear();
        public void SetFloat(int id, float v) => properties[id] = v;
        public void SetInt(int id, int v) => properties[id] = v;
        public void SetBuffer(int id, ComputeBuffer v) => properties[id] = v;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
