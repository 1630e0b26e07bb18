/*
 * Makes the carriable items and the trees: log, plank, bucket and sign prefabs with their carry
 * poses and materials, the manager that spawns them, and a tree prop at each of TreeCells that
 * drops two logs when chopped. A log chopped again yields two planks through its axe spawn groups.
 * Later builders append to the prefab list and placed props made here, so this runs before them.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;

namespace Example
{
    public partial class SceneBuilder
    {
        public RigidTransformManager rigidTransformManager;
        public GameObject logPrefab;
        public GameObject plankPrefab;
        public GameObject bucketPrefab;
        public GameObject signPrefab;
        public PropChunkManager propChunkManager;
        public EnvironmentMesh treeMesh;

        /// <summary>
        /// Tree positions in world cells; the example program chops the first two by index.
        /// </summary>
        public static readonly Vector2Int[] TreeCells = { new Vector2Int(6, 4), new Vector2Int(-5, -7), new Vector2Int(-12, 9) };

        private void BuildItems()
        {
            // Prefabs live under an inactive root, as assets that are not in the scene; their clones are active.
            var prefabs = new GameObject("Item prefabs");
            prefabs.SetActive(false);

            // Logs are 0.3 × 0.3 × 1.6 and block running while held; in the hand they sit at local
            // (0.3, -0.5, 0), turned 80° about y.
            logPrefab = ItemPrefab("Log", prefabs.transform, new Vector3(0.3f, 0.3f, 1.6f), 1.2f);
            RigidTransform log = logPrefab.GetComponent<RigidTransform>();
            Host.Set(log, "preventPlayerRunningWhileHolding", true);
            Host.Set(log, "handCarryInfo", CarryPose("Log in hand", new Vector3(0.3f, -0.5f, 0f), new Vector3(0f, 80f, 0f), false));

            plankPrefab = ItemPrefab("Plank", prefabs.transform, new Vector3(0.3f, 0.1f, 1.6f), 1.2f);
            Host.Set(plankPrefab.GetComponent<RigidTransform>(), "selfMaterial", ConstructionMaterial.PLANK);
            // Each log chopped with the axe yields two planks, the second 0.2 above the first; the
            // plank prefab must exist before this line.
            log.axeSpawnGroups = new[] { new RigidItemSpawn { prefab = plankPrefab }, new RigidItemSpawn { prefab = plankPrefab, posOffset = new Vector3(0f, 0.2f, 0f) } };

            bucketPrefab = ItemPrefab("Bucket", prefabs.transform, new Vector3(0.4f, 0.4f, 0.4f), 0.6f);
            RigidTransform bucket = bucketPrefab.GetComponent<RigidTransform>();
            // The bucket has both a hand pose and a holstered pose; only the holstered one scales
            // its local x by the aspect ratio.
            Host.Set(bucket, "handCarryInfo", CarryPose("Bucket in hand", new Vector3(0.3f, -0.3f, 0f), Vector3.zero, false));
            Host.Set(bucket, "holsterCarryInfo", CarryPose("Bucket holstered", new Vector3(-0.25f, -0.6f, 0.3f), new Vector3(0f, 0f, 20f), true));
            Host.Set(bucket, "selfMaterial", ConstructionMaterial.EMPTY_BUCKET);

            signPrefab = ItemPrefab("Sign", prefabs.transform, new Vector3(0.8f, 0.6f, 0.1f), 0.8f);
            // The sign's canvas is a child 0.5 above the board, and RigidWorldCanvas is linked to
            // both that canvas and the sign's RigidTransform.
            var signCanvas = new GameObject("Sign canvas");
            signCanvas.transform.SetParent(signPrefab.transform, false);
            signCanvas.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            RigidWorldCanvas sign = signPrefab.AddComponent<RigidWorldCanvas>();
            Host.Set(sign, "worldCanvas", signCanvas.AddComponent<Canvas>());
            Host.Set(sign, "rigidTransform", signPrefab.GetComponent<RigidTransform>());
            Host.Set(signPrefab.GetComponent<RigidTransform>(), "selfMaterial", ConstructionMaterial.NONE);

            rigidTransformManager = new GameObject("Rigid items").AddComponent<RigidTransformManager>();
            // A mutable List, so BuildPickupWork and BuildTools can later append the water bucket
            // and meadow grass prefabs to it.
            Host.Set(rigidTransformManager, "prefabs", new List<GameObject> { logPrefab, bucketPrefab, signPrefab, plankPrefab });

            treeMesh = ScriptableObject.CreateInstance<EnvironmentMesh>();
            treeMesh.name = "Tree";
            // Two logs fall from each chopped tree, at 0.5 and 1 above the root, the second turned
            // 90° about y.
            treeMesh.collisionType = 1;
            treeMesh.onChopped = new[]
            {
                new RigidItemSpawn { prefab = logPrefab, posOffset = new Vector3(0f, 0.5f, 0f) },
                new RigidItemSpawn { prefab = logPrefab, posOffset = new Vector3(0f, 1f, 0f), eulerOffset = new Vector3(0f, 90f, 0f) },
            };

            propChunkManager = new GameObject("Props").AddComponent<PropChunkManager>();
            // One collision definition: radius 0.3, height 4.
            Host.Set(propChunkManager, "collisionDefinitions", new[] { new PropCollisionDefinition { radius = 0.3f, height = 4f } });
            // One placed tree per TreeCells entry, e.g. (6, 4) becomes worldX 6, worldZ 4.
            var trees = new PropChunkManager.PlacedProp[TreeCells.Length];
            for (int i = 0; i < trees.Length; i++)
            {
                trees[i] = new PropChunkManager.PlacedProp { prop = treeMesh, worldX = TreeCells[i].x, worldZ = TreeCells[i].y };
            }

            Host.Set(propChunkManager, "placedProps", trees);

            // handService comes from BuildPlayer, which runs before this.
            Host.Set(handService, "throwSpeed", 10f);
        }

        /// <summary>
        /// A bare item: an empty object under the given parent with a RigidTransform holding
        /// collision size and carry offset; callers add the rest.
        /// </summary>
        private static GameObject ItemPrefab(string name, Transform parent, Vector3 size, float carryOffset)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(parent, false);
            RigidTransform rigid = prefab.AddComponent<RigidTransform>();
            Host.Set(rigid, "collisionSize", size);
            Host.Set(rigid, "carryOffset", carryOffset);
            return prefab;
        }

        /// <summary>
        /// A carry pose asset; scaleByAspect sets whether its local x is scaled by the aspect
        /// ratio.
        /// </summary>
        private static CarryInfo CarryPose(string name, Vector3 localPosition, Vector3 localEulerAngles, bool scaleByAspect)
        {
            var info = ScriptableObject.CreateInstance<CarryInfo>();
            info.name = name;
            info.localPosition = localPosition;
            info.localEulerAngles = localEulerAngles;
            info.scaleLocalXByAspectRatio = scaleByAspect;
            return info;
        }
    }
}
