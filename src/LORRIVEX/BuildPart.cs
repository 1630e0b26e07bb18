using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A buildable part (an entry of <see cref="BuildPartManager.BuildPartTemplates"/>): what it looks like, where it stands
    /// on the grid, what blocks it and what it costs.
    /// </summary>
    public class BuildPart : ScriptableObject
    {
        private const string IssueTitle = "Build plans: the blueprint menu, placing and removing plans, constructing them";

        /// <summary>The part's turn about the vertical axis, in quarter turns.</summary>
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

        /// <summary>When set, a finished plan spawns this rigid instead of a static part.</summary>
        public RigidTransform rigidTransformPrefab;

        public ConstructionRequirement[] constructionRequirements;

        /// <summary>Box colliders of the part, as matrices in the part's space (translation, rotation, full size).</summary>
        public List<Matrix4x4> collisionShapes = new List<Matrix4x4>();

        /// <summary>Terrain cells under the part, in its grid space, that are levelled to its height when it is built.</summary>
        public int2[] clearTerrainCells;

        [SerializeField] private MeshMaterialPair[] meshes;

        /// <summary>True when the part has at least one mesh to draw.</summary>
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

        /// <summary>The number of mesh/material pairs.</summary>
        public int MeshMaterialCount => meshes != null ? meshes.Length : 0;

        /// <summary>The mesh drawn with material <paramref name="materialIndex"/>, or null.</summary>
        public Mesh GetMesh(int materialIndex)
        {
            return meshes[materialIndex]?.mesh;
        }

        /// <summary>The part's world matrix at <paramref name="gridPosition"/> turned by <paramref name="rotation"/>.</summary>
        public Matrix4x4 GetPlacementMatrix(Vector3Int gridPosition, Rotation rotation)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>The bounds of all the part's meshes together, in the part's space.</summary>
        public Bounds GetCombinedMeshBounds()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
