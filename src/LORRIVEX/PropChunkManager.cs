using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The props on the terrain, such as trees: where they stand, their collision, and removing them.
    /// </summary>
    public class PropChunkManager : MonoBehaviour
    {
        private const int MatrixStride = 64;

        /// <summary>One prop standing in a cell.</summary>
        public struct PropCollisionInstance
        {
            public EnvironmentMesh prop;
            public Vector3 rootPos;
            public float collisionHeight;
            /// <summary>The cell of <see cref="rootPos"/>: its floored x and z.</summary>
            public int worldX;
            public int worldZ;
        }

        /// <summary>A prop placed in the scene, in the cell <see cref="worldX"/>, <see cref="worldZ"/>.</summary>
        [Serializable]
        public struct PlacedProp
        {
            public EnvironmentMesh prop;
            public int worldX;
            public int worldZ;
        }

        [SerializeField] private PlacedProp[] placedProps = Array.Empty<PlacedProp>();
        [Tooltip("Collision per EnvironmentMesh.collisionType: entry 0 is type 1.")]
        [SerializeField] private PropCollisionDefinition[] collisionDefinitions = Array.Empty<PropCollisionDefinition>();

        /// <summary>The props by cell key (<see cref="Cell.Pack"/> with y = 0).</summary>
        private readonly Dictionary<uint, PlacedProp> _props = new Dictionary<uint, PlacedProp>();
        private readonly List<(int frame, List<uint> cells, EnvironmentMesh[] meshes, Action<PropCollisionInstance[]> onReady)> _queries =
            new List<(int, List<uint>, EnvironmentMesh[], Action<PropCollisionInstance[]>)>();
        /// <summary>The props' root matrices on the GPU, which the prop draw reads; rewritten when props were removed.</summary>
        private ComputeBuffer _propMatrices;
        private bool _hasPendingChanges = true;

        private void Awake()
        {
            foreach (PlacedProp placed in placedProps)
            {
                _props[Key(placed.worldX, placed.worldZ)] = placed;
            }
        }

        private void Update()
        {
            // Queries made on an earlier frame are answered now, as the GPU readback would answer them.
            int ready = 0;
            while (ready < _queries.Count && _queries[ready].frame < Time.frameCount)
            {
                ready++;
            }

            var due = _queries.GetRange(0, ready);
            _queries.RemoveRange(0, ready);
            foreach (var query in due)
            {
                var found = new List<PropCollisionInstance>();
                foreach (uint packed in query.cells)
                {
                    if (_props.TryGetValue(packed & 0xFFFFFFu, out PlacedProp placed)
                        && query.meshes != null
                        && Array.IndexOf(query.meshes, placed.prop) >= 0)
                    {
                        found.Add(ToInstance(placed));
                    }
                }

                query.onReady?.Invoke(found.ToArray());
            }
        }

        private void LateUpdate()
        {
            FlushPendingChanges();
        }

        private void OnDestroy()
        {
            _propMatrices?.Release();
        }

        /// <summary>
        /// Finds the props of the kinds in <paramref name="meshes"/> standing in <paramref name="packedCells"/>
        /// (<see cref="Cell.Pack"/>); <paramref name="onReady"/> gets them once they are read back.
        /// </summary>
        public void GetPropCollisionInstances(List<uint> packedCells, EnvironmentMesh[] meshes, Action<PropCollisionInstance[]> onReady)
        {
            _queries.Add((Time.frameCount, new List<uint>(packedCells), meshes, onReady));
        }

        /// <summary>The prop standing in the cell, at once.</summary>
        public bool TryGetProp(int worldX, int worldZ, out PropCollisionInstance prop)
        {
            bool found = _props.TryGetValue(Key(worldX, worldZ), out PlacedProp placed);
            prop = found ? ToInstance(placed) : default;
            return found;
        }

        /// <summary>Removes the prop of a cell given as unsigned x and z, where negative coordinates have wrapped.</summary>
        public void RemoveProp(uint2 cell)
        {
            _hasPendingChanges |= _props.Remove(Key(unchecked((int)cell.x), unchecked((int)cell.y)));
        }

        /// <summary>Writes the props left after removals to the GPU-side matrices buffer, when any were removed since.</summary>
        public void FlushPendingChanges()
        {
            if (!_hasPendingChanges)
            {
                return;
            }

            _hasPendingChanges = false;
            var matrices = new List<Matrix4x4>();
            foreach (PlacedProp placed in _props.Values)
            {
                matrices.Add(Matrix4x4.Translate(ToInstance(placed).rootPos));
            }

            _propMatrices?.Release();
            _propMatrices = new ComputeBuffer(Mathf.Max(1, matrices.Count), MatrixStride);
            _propMatrices.SetData(matrices);
            Shader.SetGlobalBuffer(Constants.matricesID, _propMatrices);
            Shader.SetGlobalInt(Constants.instanceCountID, matrices.Count);
        }

        private static uint Key(int worldX, int worldZ)
        {
            return Cell.Pack(new Vector3Int(worldX, 0, worldZ));
        }

        /// <summary>The prop on the ground of its cell: its root at the quad's centre, raised by its collision's base offset.</summary>
        private PropCollisionInstance ToInstance(PlacedProp placed)
        {
            int type = placed.prop != null ? placed.prop.collisionType : 0;
            PropCollisionDefinition collision = type > 0 && type <= collisionDefinitions.Length ? collisionDefinitions[type - 1] : default;
            float ground = World.heightfield != null ? World.heightfield.GetWorldHeightAtQuadCenter(placed.worldX, placed.worldZ) : 0f;
            return new PropCollisionInstance
            {
                prop = placed.prop,
                rootPos = new Vector3(placed.worldX + 0.5f, ground + collision.baseOffset, placed.worldZ + 0.5f),
                collisionHeight = collision.height,
                worldX = placed.worldX,
                worldZ = placed.worldZ
            };
        }
    }
}
