/*
 * Holds the props placed in the scene, keyed by packed cell, and answers collision queries about
 * them. GetPropCollisionInstances queries are deferred through a LaterFrameQueue and answered in a
 * later frame's Update. Removals set a dirty flag, and LateUpdate then rebuilds a ComputeBuffer of
 * translation matrices for all props and binds it as a global shader buffer with the instance
 * count. Each position comes from the cell center, the heightfield height there and the collision
 * definition chosen by the prop's type.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class PropChunkManager : MonoBehaviour
    {
        /// <summary>
        /// Bytes in one Matrix4x4: sixteen 4-byte floats.
        /// </summary>
        private const int MatrixStride = 64;

        public struct PropCollisionInstance
        {
            public EnvironmentMesh prop;
            public Vector3 rootPos;
            public float collisionHeight;
            public int worldX;
            public int worldZ;
        }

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

        private readonly Dictionary<uint, PlacedProp> _props = new Dictionary<uint, PlacedProp>();
        private readonly LaterFrameQueue _queries = new LaterFrameQueue();
        private ComputeBuffer _propMatrices;
        /// <summary>
        /// True at start, so the first LateUpdate uploads the initial props.
        /// </summary>
        private bool _hasPendingChanges = true;

        private void Awake()
        {
            foreach (PlacedProp placed in placedProps)
            {
                // A later entry for the same cell replaces an earlier one.
                _props[Key(placed.worldX, placed.worldZ)] = placed;
            }
        }

        private void Update()
        {
            _queries.RunDue();
        }

        private void LateUpdate()
        {
            FlushPendingChanges();
        }

        private void OnDestroy()
        {
            _propMatrices?.Release();
        }

        public void GetPropCollisionInstances(List<uint> packedCells, EnvironmentMesh[] meshes, Action<PropCollisionInstance[]> onReady)
        {
            // Copied now, so the caller can reuse its list before the deferred query runs.
            var cells = new List<uint>(packedCells);
            _queries.Add(() =>
            {
                var found = new List<PropCollisionInstance>();
                foreach (uint packed in cells)
                {
                    // Only the low 24 bits of each packed cell are matched against the keys. A
                    // prop counts only if its mesh is in the given array, so a null array finds
                    // nothing.
                    if (_props.TryGetValue(packed & 0xFFFFFFu, out PlacedProp placed)
                        && meshes != null
                        && Array.IndexOf(meshes, placed.prop) >= 0)
                    {
                        found.Add(ToInstance(placed));
                    }
                }

                // Called with an empty array when nothing matches.
                onReady?.Invoke(found.ToArray());
            });
        }

        public bool TryGetProp(int worldX, int worldZ, out PropCollisionInstance prop)
        {
            bool found = _props.TryGetValue(Key(worldX, worldZ), out PlacedProp placed);
            prop = found ? ToInstance(placed) : default;
            return found;
        }

        /// <summary>Removes the prop of a cell given as unsigned x and z, where negative coordinates have wrapped.</summary>
        public void RemoveProp(uint2 cell)
        {
            // The cast reinterprets the bits, so 0xFFFFFFFF becomes -1; the flag is set only when
            // a prop was actually removed.
            _hasPendingChanges |= _props.Remove(Key(unchecked((int)cell.x), unchecked((int)cell.y)));
        }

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
            // Holds at least one element, because a ComputeBuffer needs a count above zero; the
            // reported instance count can still be 0.
            _propMatrices = new ComputeBuffer(Mathf.Max(1, matrices.Count), MatrixStride);
            _propMatrices.SetData(matrices);
            Shader.SetGlobalBuffer(Constants.matricesID, _propMatrices);
            Shader.SetGlobalInt(Constants.instanceCountID, matrices.Count);
        }

        private static uint Key(int worldX, int worldZ)
        {
            return Cell.Pack(new Vector3Int(worldX, 0, worldZ));
        }

        private PropCollisionInstance ToInstance(PlacedProp placed)
        {
            int type = placed.prop != null ? placed.prop.collisionType : 0;
            // Type 0 means no collision definition. Type n uses entry n-1, and any type outside
            // the array uses the default.
            PropCollisionDefinition collision = type > 0 && type <= collisionDefinitions.Length ? collisionDefinitions[type - 1] : default;
            float ground = World.heightfield != null ? World.heightfield.GetWorldHeightAtQuadCenter(placed.worldX, placed.worldZ) : 0f;
            // The root sits at the cell center, raised by the ground height there plus the
            // definition's base offset; e.g. cell (3, -2) gives x 3.5 and z -1.5.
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
