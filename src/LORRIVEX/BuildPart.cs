using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class BuildPart : ScriptableObject
    {
        /// <summary>World units per grid step up: the terrain's raw height step.</summary>
        private const float HeightStep = 0.25f;

        public enum Rotation
        {
            Deg0,
            Deg90,
            Deg180,
            Deg270,
        }

        public string displayName;
        public Texture2D thumbnailAsset;
        public bool hideFromBlueprintTool;

        public GameObject prefab;

        /// <summary>When set, a finished plan spawns this rigid instead of a static part.</summary>
        public RigidTransform rigidTransformPrefab;

        public ConstructionRequirement[] constructionRequirements;

        /// <summary>Box colliders of the part, as matrices in the part's space (translation, rotation, full size).</summary>
        public List<Matrix4x4> collisionShapes = new List<Matrix4x4>();

        /// <summary>Terrain cells under the part, in its grid space, that are levelled to its height when it is built.</summary>
        public int2[] clearTerrainCells;

        [SerializeField] private MeshMaterialPair[] meshes;

        public bool HasMesh
        {
            get
            {
                if (meshes == null)
                    return false;

                foreach (MeshMaterialPair pair in meshes)
                {
                    if (pair != null && pair.mesh != null)
                        return true;
                }

                return false;
            }
        }

        public int MeshMaterialCount => meshes != null ? meshes.Length : 0;

        public Mesh GetMesh(int materialIndex)
        {
            return meshes[materialIndex]?.mesh;
        }

        public Material GetMaterial(int materialIndex)
        {
            return meshes[materialIndex]?.material;
        }

        /// <summary>gridPosition is in cells in x and z and in raw terrain height steps in y.</summary>
        public Matrix4x4 GetPlacementMatrix(Vector3Int gridPosition, Rotation rotation)
        {
            return Matrix4x4.TRS(new Vector3(gridPosition.x, gridPosition.y * HeightStep, gridPosition.z),
                Quaternion.Euler(0f, 90f * (int)rotation, 0f), Vector3.one);
        }

        public Bounds GetCombinedMeshBounds()
        {
            Bounds? combined = null;
            foreach (MeshMaterialPair pair in meshes ?? Array.Empty<MeshMaterialPair>())
            {
                if (pair?.mesh == null)
                    continue;

                Bounds bounds = combined ?? pair.mesh.bounds;
                bounds.Encapsulate(pair.mesh.bounds);
                combined = bounds;
            }

            return combined ?? default;
        }
    }
}
