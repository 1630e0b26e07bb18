/*
 * Swaps an empty bucket for a water bucket at a well, and back again when the bucket is dumped,
 * pouring water onto the ground cell. Instance checks go through World.rigidTransformManager and
 * compare a rigid's registered prefab with the two bucket prefabs. Each swap runs the caller's
 * replaceCarried callback with the old and new rigid, so the carrier can update what it holds.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A well's <see cref="LogicData"/> names the well's own manager, so any well answers for every well.
    /// </summary>
    public class WaterWellLogicManager : LogicManagerBase
    {
        [SerializeField] private GameObject emptyBucketPrefab;
        [SerializeField] private GameObject waterBucketPrefab;
        [Tooltip("How many children can draw water at once.")]
        [SerializeField] private int handCount = 2;
        [Tooltip("Where the children stand to draw water, in the well's space.")]
        [SerializeField] private Vector3 routeOffset = new Vector3(0f, 0f, -1.5f);
        [Tooltip("The water a dumped bucket pours on its cell, 0..1.")]
        [SerializeField] private float dumpedWater = 0.25f;

        public bool TryGetWaterCollectionTarget(LogicData well, out Vector3 wellPosition, out int availableHandCount)
        {
            // Fails with zeroed outputs when the data is null or its manager is not a well
            // manager. The position and handCount come from that well's manager, not from this
            // one.
            WaterWellLogicManager manager = well?.manager as WaterWellLogicManager;
            wellPosition = manager != null ? manager.transform.position : Vector3.zero;
            availableHandCount = manager != null ? manager.handCount : 0;
            return manager != null;
        }

        public bool TryGetWaterCollectionRouteTarget(LogicData well, out Vector3 routePosition)
        {
            WaterWellLogicManager manager = well?.manager as WaterWellLogicManager;
            routePosition = manager != null ? manager.transform.TransformPoint(manager.routeOffset) : Vector3.zero;
            return manager != null;
        }

        public bool IsEmptyBucket(RigidTransform rigid)
        {
            return IsInstanceOf(rigid, emptyBucketPrefab);
        }

        public bool TryFillBucket(LogicData well, RigidTransform bucket, Func<RigidTransform, RigidTransform, bool> replaceCarried)
        {
            // The checks short-circuit in order: a valid well, then an empty bucket, then the
            // swap. Nothing is replaced unless both checks pass.
            return TryGetWaterCollectionTarget(well, out _, out _) && IsEmptyBucket(bucket)
                && World.rigidTransformManager.TryReplace(bucket, waterBucketPrefab, replacement => replaceCarried(bucket, replacement), out _);
        }

        public bool TryDumpBucket(RigidTransform bucket, Vector3 position, Func<RigidTransform, RigidTransform, bool> replaceCarried)
        {
            if (!IsInstanceOf(bucket, waterBucketPrefab)
                || !World.rigidTransformManager.TryReplace(bucket, emptyBucketPrefab, replacement => replaceCarried(bucket, replacement), out _))
            {
                return false;
            }

            // Water is spawned only after the swap succeeds, at the cell under the floored
            // position; for example, (3.7, y, -0.2) gives cell (3, -1). The result of
            // SpawnWaterAtCell is not used, so a dump outside the water window, or with no water
            // manager, still returns true.
            World.waterManager?.SpawnWaterAtCell(new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z)), dumpedWater);
            return true;
        }

        private static bool IsInstanceOf(RigidTransform rigid, GameObject prefab)
        {
            RigidTransformManager items = World.rigidTransformManager;
            // Matches only on the prefab the manager recorded for the instance. A null input, or a
            // rigid the manager does not track, counts as no match.
            return rigid != null && prefab != null && items != null
                && items.TryGetManagedIndex(rigid, out int index)
                && items.TryGetManagedRigid(index, out _, out int prefabIndex)
                && items.TryGetPrefab(prefabIndex, out GameObject instancePrefab)
                && instancePrefab == prefab;
        }
    }
}
