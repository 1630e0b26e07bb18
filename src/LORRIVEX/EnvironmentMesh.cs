/*
 * A ScriptableObject asset that holds the settings for one instanced environment mesh: two
 * distance LODs, culling thresholds, placement randomness, heightfield scatter and scale ranges,
 * and prop-only collision, chop and pickup data. Editing the asset in the inspector triggers
 * OnValidate, which forces the LOD array to exactly two entries and clamps the collision type. It
 * then asks every HeightfieldMeshes in the scene, inactive ones included, to regenerate for this
 * definition.
 */
using UnityEngine;
using System;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "EnvironmentMesh", menuName = "LORRIVEX/Environment Mesh")]
    public class EnvironmentMesh : ScriptableObject
    {
        [Header("Shared Rendering")]
        public InstanceLOD[] lods = new InstanceLOD[]
        {
            new InstanceLOD { maxDistance = 30f },
            new InstanceLOD { maxDistance = 80f }
        };
        [Tooltip("Camera frustum offset used by the near-cull expansion. Applied per mesh.")]
        public float frustumCullOffset;

        [Header("Shared Culling")]
        [Tooltip("Minimum camera distance before frustum culling is allowed. Uses XZ squared distance only.")]
        public float minFrustumCullDistance = 1f;
        [Tooltip("Minimum camera distance before depth occlusion is allowed. Uses XZ squared distance only.")]
        public float minOcclusionDistance = 5f;
        public float occlusionHeightOffset = 0.25f;

        [Header("Shared Placement")]
        [Range(0f, 1f)] public float randomness = 1f;

        [Header("HeightfieldMeshes Only")]
        [Tooltip("These orientation and scale settings are used only by HeightfieldMeshes. PropChunkManager props remain upright and unit-scaled.")]
        [Range(0f, 1f)] public float orientToGround;
        [Range(0f, 1f)] public float density = 0.5f;
        [Range(1, 64)] public int gridSize = 16;
        [Tooltip("Per-axis scale minimum used only by HeightfieldMeshes.")]
        public Vector3 scaleMin = Vector3.one;
        [Tooltip("Per-axis scale maximum used only by HeightfieldMeshes.")]
        public Vector3 scaleMax = Vector3.one;
        [Tooltip("When true, HeightfieldMeshes drives this mesh from the large chunk listener instead of the small one.")]
        public bool useDistantChunks;

        [Header("PropChunkManager Only")]
        [Tooltip("Explicit prop collision profile. Zero disables explicit collision.")]
        [Range(0, 3)] public int collisionType;
        [Tooltip("Items spawned when an explicit prop is chopped.")]
        public RigidItemSpawn[] onChopped = Array.Empty<RigidItemSpawn>();
        [Tooltip("Rigid prefab spawned when workers pick up this explicit prop.")]
        public RigidTransform pickupRigidPrefab;

        void OnValidate()
        {
            // Resizes the array to two entries and keeps the leading ones: a three-entry array
            // loses its third entry, a one-entry array gains an empty second slot, and a null
            // array becomes two empty slots.
            if (lods == null || lods.Length != 2)
            {
                var next = new InstanceLOD[2];
                if (lods != null)
                    Array.Copy(lods, next, Mathf.Min(lods.Length, next.Length));
                lods = next;
            }
            // The clamp repeats the Range limit for values that were set from code or loaded from
            // serialized data.
            collisionType = Mathf.Clamp(collisionType, 0, 3);

            // Inactive objects are included so that disabled systems rebuild too; if the scene has
            // no HeightfieldMeshes, the loop does nothing.
            var meshSystems = UnityEngine.Object.FindObjectsByType<HeightfieldMeshes>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < meshSystems.Length; i++)
                meshSystems[i].RegenerateForDef(this);
        }
    }
}
