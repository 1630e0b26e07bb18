/*
 * Lets children pick up and drop off items. It adds the pickup and dropoff behaviours beside the
 * command manager, marks logs as carried in pairs and buckets singly, and adds a water bucket
 * prefab and a well that uses both bucket prefabs. It also places a fallen log that command mode
 * may pick up. It reads the prefabs, prefab list, placed props and command mode made by BuildItems
 * and BuildCommandMode, so it runs after them.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;
using CommandShape = LORRIVEX.LORRIVEXPickupBehavior.CommandShape;

namespace Example
{
    public partial class SceneBuilder
    {
        public LORRIVEXPickupBehavior pickupBehavior;
        public LORRIVEXDropoffBehavior dropoffBehavior;
        public WaterWellLogicManager well;
        public GameObject waterBucketPrefab;
        public EnvironmentMesh fallenLogMesh;

        public static readonly Vector2Int FallenLogCell = new Vector2Int(-9, -3);

        private void BuildPickupWork()
        {
            pickupBehavior = commandManager.gameObject.AddComponent<LORRIVEXPickupBehavior>();
            dropoffBehavior = commandManager.gameObject.AddComponent<LORRIVEXDropoffBehavior>();

            Host.Set(logPrefab.GetComponent<RigidTransform>(), "commandShape", CommandShape.Pair);
            RigidTransform bucket = bucketPrefab.GetComponent<RigidTransform>();
            Host.Set(bucket, "commandShape", CommandShape.Single);
            // The water bucket copies the empty bucket's size, prefab parent and both carry poses;
            // only its material differs.
            waterBucketPrefab = ItemPrefab("Water bucket", bucketPrefab.transform.parent, new Vector3(0.4f, 0.4f, 0.4f), 0.6f);
            RigidTransform water = waterBucketPrefab.GetComponent<RigidTransform>();
            Host.Set(water, "commandShape", CommandShape.Single);
            Host.Set(water, "handCarryInfo", bucket.HandCarryInfo);
            Host.Set(water, "holsterCarryInfo", bucket.HolsterCarryInfo);
            Host.Set(water, "selfMaterial", ConstructionMaterial.WATER_BUCKET);
            // Appended to the list BuildItems gave the rigid-item manager, so that list now holds
            // this prefab too.
            Host.Get<List<GameObject>>(rigidTransformManager, "prefabs").Add(waterBucketPrefab);

            var wellObject = new GameObject("Well");
            wellObject.transform.position = new Vector3(-4.5f, 14.5f, -12.5f);
            well = wellObject.AddComponent<WaterWellLogicManager>();
            // The well object also carries a LogicObject with a 1.5 × 2 × 1.5 box.
            Host.Set(wellObject.AddComponent<LogicObject>(), "boxSize", new Vector3(1.5f, 2f, 1.5f));
            Host.Set(well, "emptyBucketPrefab", bucketPrefab);
            Host.Set(well, "waterBucketPrefab", waterBucketPrefab);

            fallenLogMesh = ScriptableObject.CreateInstance<EnvironmentMesh>();
            fallenLogMesh.name = "Fallen log";
            fallenLogMesh.collisionType = 1;
            // Picking the fallen log up yields a log item.
            fallenLogMesh.pickupRigidPrefab = logPrefab.GetComponent<RigidTransform>();
            // The placed props are copied, extended with the fallen log at FallenLogCell and
            // written back, so the trees stay in place.
            var props = new List<PropChunkManager.PlacedProp>(Host.Get<PropChunkManager.PlacedProp[]>(propChunkManager, "placedProps"))
            {
                new PropChunkManager.PlacedProp { prop = fallenLogMesh, worldX = FallenLogCell.x, worldZ = FallenLogCell.y }
            };
            Host.Set(propChunkManager, "placedProps", props.ToArray());
            Host.Set(commandMode, "pickupProps", new[] { fallenLogMesh });
        }
    }
}
