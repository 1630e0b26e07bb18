/*
 * Keeps the set of planned but unbuilt part placements. A plan is created from a template index,
 * grid position and rotation. It is rejected if its collision shapes overlap existing plans too
 * much; otherwise its preview meshes go to the StaticRenderer and a kinematic box carrying the
 * plan is registered with the box manager, so rays and sphere queries can find it. Building a plan
 * gathers matching material objects from candidates, spawns either the template's rigid transform
 * or a static build part, and flattens terrain under the cells the template marks. It then removes
 * the plan and destroys the consumed materials. ActiveBuildPlanVersion increases whenever the
 * active list changes, and a plan counts as active only while its box still exists.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class BuildPlanManager : MonoBehaviour
    {
        /// <summary>
        /// One placement. renderIds are the StaticRenderer handles of its preview meshes,
        /// collisionBlocks are its world-space collision boxes used for overlap tests, and boxId is
        /// its handle in the box manager, where -1 means none or already removed.
        /// </summary>
        [Serializable]
        public class BuildPlan
        {
            public int templateIndex;
            public Vector3Int gridPosition;
            public BuildPart.Rotation rotation;
            internal List<int> renderIds = new List<int>();
            internal List<Block> collisionBlocks = new List<Block>();
            internal int boxId = -1;
        }

        [SerializeField]
        private StaticRenderer staticRenderer;

        [SerializeField]
        private AudioGroup constructionAudioGroup;

        private readonly List<BuildPlan> activeBuildPlans = new List<BuildPlan>();
        /// <summary>
        /// Flattened collisionBlocks of every active plan, queried by OverlapsActiveBuildPlans and
        /// rebuilt from the remaining plans whenever one is removed.
        /// </summary>
        private readonly List<Block> activeCollisionBlocks = new List<Block>();
        
        public event Action<BuildPlan> onBuildPlanCreated;
        public event Action<BuildPlan> onBuildPlanRemoved;
        public event Action<BuildPlan> onBuildPlanConstructed;
        /// <summary>
        /// Incremented each time a plan is added or removed, so readers can compare it with a saved
        /// value to detect changes.
        /// </summary>
        public int ActiveBuildPlanVersion { get; private set; }
        public IReadOnlyList<BuildPlan> ActiveBuildPlans => activeBuildPlans;

        private void Awake()
        {
            if (staticRenderer == null)
            {
                Debug.LogError("[BuildPlanManager] StaticRenderer reference is missing.");
            }
        }

        public bool CreateBuildPlan(
            int templateIndex,
            Vector3Int gridPosition,
            BuildPart.Rotation rotation,
            float overlapVolumePercent)
        {
            // Public wrapper that discards the created plan.
            return CreateBuildPlanInternal(
                templateIndex,
                gridPosition,
                rotation,
                overlapVolumePercent,
                out _);
        }

        private bool CreateBuildPlanInternal(
            int templateIndex,
            Vector3Int gridPosition,
            BuildPart.Rotation rotation,
            float overlapVolumePercent,
            out BuildPlan buildPlan)
        {
            buildPlan = null;
            if (World.buildPartManager == null)
            {
                return false;
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager.BuildPartTemplates;
            if (templates == null ||
                templateIndex < 0 ||
                templateIndex >= templates.Count ||
                templates[templateIndex] == null)
            {
                return false;
            }

            BuildPart template = templates[templateIndex];
            bool spawnsRigidTransform = template.rigidTransformPrefab != null;
            // A template needs either a rigid transform to spawn or a mesh to draw, and a mesh can
            // only be drawn when a StaticRenderer is assigned.
            if ((!spawnsRigidTransform && !template.HasMesh) ||
                (template.HasMesh && staticRenderer == null))
            {
                return false;
            }

            Matrix4x4 placement = template.GetPlacementMatrix(gridPosition, rotation);
            // The overlap test runs before anything is allocated, so a rejected placement leaves
            // no meshes or box behind.
            if (OverlapsActiveBuildPlans(
                template,
                placement,
                overlapVolumePercent))
            {
                return false;
            }

            Quaternion placementRotation = placement.rotation;
            List<int> renderIds = new List<int>();
            // Templates that spawn a rigid transform get a mesh preview only when the renderer
            // supports such previews; otherwise they may end up with no render ids at all.
            bool drawsPreview = template.HasMesh &&
                staticRenderer != null &&
                (!spawnsRigidTransform ||
                 staticRenderer.SupportsRigidTransformPreviews);
            for (int materialIndex = 0;
                drawsPreview && materialIndex < template.MeshMaterialCount;
                materialIndex++)
            {
                if (template.GetMesh(materialIndex) == null)
                {
                    continue;
                }

                int renderId = staticRenderer.AddMesh(
                    templateIndex,
                    materialIndex,
                    placement);
                // A negative id means the add failed; meshes already added for this plan are
                // removed, so the renderer keeps nothing from a plan that never registers.
                if (renderId < 0)
                {
                    for (int cleanupIndex = 0; cleanupIndex < renderIds.Count; cleanupIndex++)
                    {
                        staticRenderer.RemoveMesh(renderIds[cleanupIndex]);
                    }

                    return false;
                }

                renderIds.Add(renderId);
            }

            // A template without a rigid transform must have drawn at least one mesh; if every
            // submesh was null, the plan is refused.
            if (!spawnsRigidTransform && renderIds.Count == 0)
            {
                return false;
            }

            BuildPlan plan = new BuildPlan
            {
                templateIndex = templateIndex,
                gridPosition = gridPosition,
                rotation = rotation,
                renderIds = renderIds
            };

            if (template.collisionShapes != null)
            {
                for (int collisionIndex = 0; collisionIndex < template.collisionShapes.Count; collisionIndex++)
                {
                    // Each collision shape is a local box matrix, and composing it with the
                    // placement puts it in world space.
                    Matrix4x4 collision = placement * template.collisionShapes[collisionIndex];
                    plan.collisionBlocks.Add(CreateCollisionBlock(collision));
                }
            }

            Bounds collisionBounds = template.GetCombinedMeshBounds();
            Vector3 center = placement.MultiplyPoint3x4(collisionBounds.center);
            // The box is sized from the template's combined mesh bounds and carries the plan
            // itself, which is what raycasts and sphere queries later hand back.
            plan.boxId = World.box3DManager != null
                ? World.box3DManager.CreateKinematicBox(
                    center,
                    placementRotation,
                    collisionBounds.size,
                    CPUCollisionType.BUILD_PLAN,
                    plan)
                : -1;
            // Without a box the plan could never be found or counted active, so its meshes are
            // released and creation fails; its collision blocks are not yet registered at this
            // point.
            if (plan.boxId < 0)
            {
                for (int index = 0; index < plan.renderIds.Count; index++)
                {
                    staticRenderer.RemoveMesh(plan.renderIds[index]);
                }

                return false;
            }

            // Registration happens only after every resource succeeded: first the list, then the
            // overlap blocks, then the version, then the event.
            buildPlan = plan;
            activeBuildPlans.Add(plan);
            activeCollisionBlocks.AddRange(plan.collisionBlocks);
            ActiveBuildPlanVersion++;
            onBuildPlanCreated?.Invoke(plan);
            return true;
        }

        /// <summary>
        /// The matrix scales a unit cube, so the half extents are half its scale: a shape scaled
        /// (2, 1, 4) becomes a block with half extents (1, 0.5, 2).
        /// </summary>
        internal static Block CreateCollisionBlock(Matrix4x4 collision)
        {
            return new Block
            {
                center = collision.GetPosition(),
                rotation = collision.rotation,
                halfExtents = collision.lossyScale * 0.5f
            };
        }

        public bool OverlapsActiveBuildPlans(
            BuildPart candidate,
            Matrix4x4 candidateMatrix,
            float overlapVolumePercent)
        {
            // A candidate without collision shapes never counts as overlapping.
            if (candidate == null || candidate.collisionShapes == null || candidate.collisionShapes.Count == 0)
            {
                return false;
            }

            if (activeCollisionBlocks.Count == 0)
            {
                return false;
            }

            for (int collisionIndex = 0; collisionIndex < candidate.collisionShapes.Count; collisionIndex++)
            {
                Matrix4x4 collision = candidateMatrix * candidate.collisionShapes[collisionIndex];
                // The full scale, not half extents, is passed on with the threshold; the first
                // shape for which BoxEncapsulatesAny returns true rejects the candidate.
                if (BlockManager.BoxEncapsulatesAny(
                    collision.GetPosition(),
                    collision.rotation,
                    collision.lossyScale,
                    overlapVolumePercent,
                    activeCollisionBlocks))
                {
                    return true;
                }
            }

            return false;
        }

        public bool GetBuildPlan(
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            out BuildPlan buildPlan)
        {
            buildPlan = null;
            // A near-zero direction cannot be normalized, and a non-positive range finds nothing.
            if (direction.sqrMagnitude < 1e-6f || maxDistance <= 0 || World.box3DManager == null)
            {
                return false;
            }

            Vector3 directionNormalized = direction.normalized;
            Box3DManager.Hit hit;
            if (!World.box3DManager.TryRaycastEntity(
                    origin,
                    directionNormalized * maxDistance,
                    CPUCollisionMask.BUILD_PLAN,
                    out buildPlan,
                    out hit))
            {
                return false;
            }

            // The ray was cast as a vector of length maxDistance, so the hit fraction is scaled by
            // it: fraction 0.25 with maxDistance 8 gives 2 units.
            float hitDistance = hit.fraction * maxDistance;
            // A second ray against world geometry and stations hides plans that sit behind a
            // surface; the 0.0001 margin keeps a surface touching the plan box at the hit point
            // from hiding it.
            if (World.Raycast(
                    origin,
                    directionNormalized,
                    hitDistance,
                    out World.HitInfo blockingHit,
                    CPUCollisionMask.DEFAULT |
                    CPUCollisionMask.LORRIVEX_STATION) &&
                blockingHit.distance < hitDistance - 0.0001f)
            {
                buildPlan = null;
                return false;
            }

            return true;
        }

        public void GetBuildPlansInSphere(
            Vector3 center,
            float radius,
            List<BuildPlan> results)
        {
            // The caller owns the list; it is cleared first, so it is empty whenever no query
            // runs.
            results.Clear();
            if (radius <= 0 || World.box3DManager == null)
            {
                return;
            }

            World.box3DManager.SphereOverlapEntities(
                center,
                radius,
                CPUCollisionMask.BUILD_PLAN,
                results);
        }

        public bool IsBuildPlanActive(BuildPlan buildPlan)
        {
            // Activity is read from the box manager, so a removed plan with boxId -1, or one whose
            // box is gone, counts as inactive.
            return buildPlan != null &&
                buildPlan.boxId >= 0 &&
                World.box3DManager != null &&
                World.box3DManager.HasShape(buildPlan.boxId);
        }

        public bool TryGetConstructionMaterials(
            BuildPlan buildPlan,
            IReadOnlyList<RigidTransform> candidates,
            List<RigidTransform> materials)
        {
            // Cleared up front, so on every failed return the list holds no partial selection.
            materials.Clear();
            if (!IsBuildPlanActive(buildPlan) ||
                candidates == null ||
                World.buildPartManager == null)
            {
                return false;
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager.BuildPartTemplates;
            if (buildPlan.templateIndex < 0 ||
                buildPlan.templateIndex >= templates.Count ||
                templates[buildPlan.templateIndex] == null)
            {
                return false;
            }

            ConstructionRequirement[] requirements =
                templates[buildPlan.templateIndex].constructionRequirements;
            // A template without requirements needs nothing, so it succeeds with an empty list.
            if (requirements == null)
            {
                return true;
            }

            for (int requirementIndex = 0; requirementIndex < requirements.Length; requirementIndex++)
            {
                ConstructionRequirement requirement = requirements[requirementIndex];
                if (requirement == null)
                {
                    continue;
                }

                // Greedy match: each unit takes the first candidate of the required material that
                // is not already chosen. Example: two PLANK units with candidates [plank A, stone,
                // plank B] pick plank A, then plank B. A negative amount counts as zero.
                for (int amount = 0;
                     amount < Mathf.Max(0, requirement.amount);
                     amount++)
                {
                    RigidTransform material =
                        FindMaterial(candidates, materials, requirement.req);
                    if (material == null)
                    {
                        // One missing unit fails the whole set, so nothing partial is returned.
                        materials.Clear();
                        return false;
                    }

                    materials.Add(material);
                }
            }

            return true;
        }

        public bool TryConstructBuildPlan(
            BuildPlan buildPlan,
            IReadOnlyList<RigidTransform> materials,
            Vector3 soundPosition)
        {
            List<RigidTransform> resolvedMaterials = new List<RigidTransform>();
            // Materials are resolved before completion and destroyed only after it succeeds, so a
            // failed build consumes nothing.
            if (!TryGetConstructionMaterials(
                    buildPlan,
                    materials,
                    resolvedMaterials) ||
                !CompleteBuildPlan(buildPlan))
            {
                return false;
            }

            for (int materialIndex = 0;
                 materialIndex < resolvedMaterials.Count;
                 materialIndex++)
            {
                if (resolvedMaterials[materialIndex] != null)
                {
                    Destroy(resolvedMaterials[materialIndex].gameObject);
                }
            }

            PlayConstructionSound(soundPosition);
            return true;
        }

        public void PlayConstructionSound(Vector3 soundPosition)
        {
            World.soundManager?.PlayAudioGroup(soundPosition, constructionAudioGroup);
        }

        private static RigidTransform FindMaterial(
            IReadOnlyList<RigidTransform> candidates,
            List<RigidTransform> selected,
            ConstructionMaterial material)
        {
            for (int index = 0; index < candidates.Count; index++)
            {
                RigidTransform candidate = candidates[index];
                // The selected list doubles as an exclusion set, so one object never fills two
                // units.
                if (candidate != null &&
                    candidate.SelfMaterial == material &&
                    !selected.Contains(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        public bool CompleteBuildPlan(BuildPlan buildPlan)
        {
            if (!IsBuildPlanActive(buildPlan) || World.buildPartManager == null)
            {
                return false;
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager.BuildPartTemplates;
            if (buildPlan.templateIndex < 0 ||
                buildPlan.templateIndex >= templates.Count ||
                templates[buildPlan.templateIndex] == null)
            {
                return false;
            }

            BuildPart template = templates[buildPlan.templateIndex];
            // Templates with a rigid transform spawn it at the placement pose; others become a
            // static part through the build part manager.
            if (template.rigidTransformPrefab != null)
            {
                if (World.rigidTransformManager == null)
                {
                    return false;
                }

                Matrix4x4 placement = template.GetPlacementMatrix(
                    buildPlan.gridPosition,
                    buildPlan.rotation);
                if (World.rigidTransformManager.Spawn(
                        template.rigidTransformPrefab.gameObject,
                        placement.GetPosition(),
                        placement.rotation) == null)
                {
                    return false;
                }
            }
            else
            {
                World.buildPartManager.CreateBuildPart(
                    buildPlan.templateIndex,
                    buildPlan.gridPosition,
                    buildPlan.rotation);
            }
            // Terrain is edited while the plan is still registered, and only then is the plan
            // removed, so handlers of onBuildPlanConstructed see it already inactive with boxId
            // -1.
            ApplyTerrainEffects(buildPlan);
            RemoveBuildPlan(buildPlan);
            onBuildPlanConstructed?.Invoke(buildPlan);
            return true;
        }

        private static void ApplyTerrainEffects(BuildPlan buildPlan)
        {
            if (World.heightfield == null || World.buildPartManager == null)
            {
                return;
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager.BuildPartTemplates;
            if (buildPlan.templateIndex < 0 ||
                buildPlan.templateIndex >= templates.Count ||
                templates[buildPlan.templateIndex] == null)
            {
                return;
            }

            BuildPart template = templates[buildPlan.templateIndex];
            if (template.clearTerrainCells == null || template.clearTerrainCells.Length == 0)
            {
                return;
            }

            Matrix4x4 placement = template.GetPlacementMatrix(
                buildPlan.gridPosition,
                buildPlan.rotation);
            // The target is the placement origin's world height converted to the heightfield's raw
            // scale.
            byte targetRawHeight = Heightfield.WorldHeightToRawHeight(
                placement.GetPosition().y);

            for (int clearCellIndex = 0;
                 clearCellIndex < template.clearTerrainCells.Length;
                 clearCellIndex++)
            {
                int2 localCell = template.clearTerrainCells[clearCellIndex];
                // Transforming all four corners of the local cell handles rotation: whichever
                // corner ends up lowest in X and Z gives the cell's origin after rounding. The
                // rounded world X and Z are used directly as heightfield coordinates.
                Vector3 localCorner0 = placement.MultiplyPoint3x4(new Vector3(
                    localCell.x,
                    0f,
                    localCell.y));
                Vector3 localCorner1 = placement.MultiplyPoint3x4(new Vector3(
                    localCell.x + 1,
                    0f,
                    localCell.y));
                Vector3 localCorner2 = placement.MultiplyPoint3x4(new Vector3(
                    localCell.x,
                    0f,
                    localCell.y + 1));
                Vector3 localCorner3 = placement.MultiplyPoint3x4(new Vector3(
                    localCell.x + 1,
                    0f,
                    localCell.y + 1));

                int originX = Mathf.RoundToInt(Mathf.Min(
                    Mathf.Min(localCorner0.x, localCorner1.x),
                    Mathf.Min(localCorner2.x, localCorner3.x)));
                int originY = Mathf.RoundToInt(Mathf.Min(
                    Mathf.Min(localCorner0.z, localCorner2.z),
                    Mathf.Min(localCorner1.z, localCorner3.z)));

                // Visits the four heightfield vertices at the corners of the cell.
                for (int localOffsetX = 0; localOffsetX <= 1; localOffsetX++)
                {
                    for (int localOffsetY = 0; localOffsetY <= 1; localOffsetY++)
                    {
                        int x = originX + localOffsetX;
                        int y = originY + localOffsetY;
                        byte currentRawHeight = World.heightfield.GetRawHeight(x, y);
                        // Only heights within one raw step of the target are snapped, so slight
                        // bumps flatten while steeper terrain stays. With target 10, heights 9 and
                        // 11 become 10, but 8 and 12 are kept. The byte operands widen to int, so
                        // the bounds don't wrap at 0 or 255.
                        if (currentRawHeight <= targetRawHeight + 1 &&
                            currentRawHeight >= targetRawHeight - 1 &&
                            currentRawHeight != targetRawHeight)
                        {
                            World.heightfield.SetRawHeight(x, y, targetRawHeight);
                        }
                    }
                }

                // The cell's effects texture pixel at its origin is marked as well.
                World.heightfield.SetEffectsTexturePixel(
                    originX,
                    originY,
                    1f,
                    1f);
            }
        }

        public void RemoveBuildPlan(BuildPlan buildPlan)
        {
            // The flat block list cannot drop one plan's blocks on their own, so it is rebuilt
            // from the plans that remain.
            if (activeBuildPlans.Remove(buildPlan))
            {
                RebuildActiveCollisionBlocks();
                ActiveBuildPlanVersion++;
            }

            // Resources are released only for a plan still holding a box, so a second call for the
            // same plan does nothing.
            if (!IsBuildPlanActive(buildPlan))
            {
                return;
            }

            if (staticRenderer != null)
            {
                for (int index = 0; index < buildPlan.renderIds.Count; index++)
                {
                    staticRenderer.RemoveMesh(buildPlan.renderIds[index]);
                }
            }

            World.box3DManager.RemoveBox(buildPlan.boxId);
            // Resetting the id marks the plan inactive before onBuildPlanRemoved fires.
            buildPlan.boxId = -1;
            onBuildPlanRemoved?.Invoke(buildPlan);
        }

        private void OnDestroy()
        {
            activeBuildPlans.Clear();
            activeCollisionBlocks.Clear();
        }

        private void RebuildActiveCollisionBlocks()
        {
            activeCollisionBlocks.Clear();
            for (int index = 0; index < activeBuildPlans.Count; index++)
            {
                BuildPlan activeBuildPlan = activeBuildPlans[index];
                // Only plans whose box still exists contribute blocks.
                if (IsBuildPlanActive(activeBuildPlan))
                {
                    activeCollisionBlocks.AddRange(activeBuildPlan.collisionBlocks);
                }
            }
        }
    }
}
