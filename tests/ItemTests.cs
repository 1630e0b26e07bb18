/*
 * Exercises the hand service against items in the scene: hitting, grabbing, carrying, holstering
 * into two world-carry slots, and throwing, plus hovering and carrying a creature. It also covers
 * sign canvases, items surviving save and load, prop lookup and removal by cell, and forwarding
 * primary use to an object's logic manager. Most tests first run a few frames so the game is
 * started, then place things in front of the camera so the hand's ray hits them. Hand input is
 * driven directly through UseHandPrimary and UseHandSecondary, or through simulated mouse presses.
 */
using System.Collections.Generic;
using Box3d;
using Box3d.Hybrid;
using Example;
using LORRIVEX;
using StandIn;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using MouseButton = StandIn.MouseButton;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace Tests
{
    public class ItemTests : SceneTest
    {
        /// <summary>A kind of interactive object that remembers which of its objects was used.</summary>
        public class UsedObjects : LogicManagerBase
        {
            public LogicData used;

            public override void OnPrimary(LogicData data) => used = data;
        }

        private HandService Hand => scene.handService;
        private Transform View => scene.mainCamera.transform;

        /// <summary>Starts the game and spawns an item two units in front of the camera, above the ground.</summary>
        private RigidTransform StartAndSpawnInView(GameObject prefab)
        {
            // Three frames start the game; two more after spawning let the hand record the item as
            // its last world hit.
            Host.Run(3);
            RigidTransform rigid = scene.rigidTransformManager.Spawn(prefab, View.position + View.forward * 2f, Quaternion.identity);
            Host.Run(2);
            return rigid;
        }

        /// <summary>
        /// Passes when the two points are less than 0.001 apart.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

        private HandService.WorldCarryAssignment Slot(int slot)
        {
            // Fails the test if the slot has no assignment, so callers can read it directly.
            Assert.True(Hand.TryGetWorldCarryAssignment(slot, out HandService.WorldCarryAssignment assignment));
            return assignment;
        }

        [Fact]
        public void AnItemAboveTheGroundIsHitGrabbedCarriedHolsteredAndThrown()
        {
            RigidTransform bucket = StartAndSpawnInView(scene.bucketPrefab);
            Vector3 spot = bucket.position;
            Assert.Equal(bucket.id, Hand.LastWorldHit.rigidId);

            // No solver: it stays where it was spawned, over the ground box readied under it, which world rays never report.
            Assert.True(World.Raycast(spot, Vector3.down, 100f, out World.HitInfo terrain, CPUCollisionMask.DEFAULT));
            Assert.Null(terrain.boxId);
            // The filter matches category 1 against every mask bit. A cast of 100 units straight
            // down must find the physics ground within one unit of the terrain hit.
            var anyShape = new QueryFilter { CategoryBits = 1UL, MaskBits = ulong.MaxValue };
            RayResult ground = Object.FindFirstObjectByType<Box3dWorld>().World.CastRayClosest(spot, new float3(0f, -100f, 0f), anyShape);
            Assert.True(ground.Hit);
            Assert.InRange(ground.Point.y, terrain.point.y - 1f, terrain.point.y + 1f);

            // The tools pass Primary and Secondary to the hand when they have no target of their own.
            Hand.UseHandPrimary(true);
            // Pressing grabs and grab-locks the bucket; releasing ends the lock but keeps
            // carrying. After a frame the bucket sits at camera-local (0.3, -0.3, 0.6), and the
            // world hit is cleared.
            Assert.True(bucket.IsCarried && Hand.IsHandCarrying && Hand.IsGrabLocked);
            Hand.UseHandPrimary(false);
            Assert.False(Hand.IsGrabLocked);
            Host.Run(1);
            AssertNear(View.TransformPoint(new Vector3(0.3f, -0.3f, 0.6f)), bucket.position);
            Assert.Null(Hand.LastWorldHit.rigidId);

            // Secondary holsters the bucket: slot 0 empties, and slot 1 holds it at a camera-local
            // x scaled by the aspect ratio.
            Hand.UseHandSecondary(true);
            Host.Run(1);
            Assert.Equal(HandService.WorldCarryKind.None, Slot(0).kind);
            Assert.Same(bucket, Slot(1).rigid);
            AssertNear(View.TransformPoint(new Vector3(-0.25f * scene.mainCamera.aspect, -0.6f, 0.3f)), bucket.position);

            RigidTransform log = scene.rigidTransformManager.Spawn(scene.logPrefab, spot, Quaternion.identity);
            Host.Run(1);
            // Carrying the log prevents sprinting. With both slots filled, secondary leaves the
            // log in hand and the bucket holstered.
            Hand.UseHandPrimary(true);
            Hand.UseHandPrimary(false);
            Assert.True(scene.playerController.preventSprinting.value);
            Hand.UseHandSecondary(true);
            Assert.Same(log, Slot(0).rigid);
            Assert.Same(bucket, Slot(1).rigid);

            // Primary throws the log at ten times the camera's forward vector, releases it and
            // lifts the sprint prevention.
            Hand.UseHandPrimary(true);
            Assert.False(log.IsCarried || Hand.IsHandCarrying || Hand.IsGrabLocked);
            AssertNear(View.forward * 10f, log.LinearVelocity);
            Assert.False(scene.playerController.preventSprinting.value);

            Hand.UseHandPrimary(false);
            // With an empty hand, secondary draws the bucket back from slot 1 into slot 0.
            Hand.UseHandSecondary(true);
            Assert.Same(bucket, Slot(0).rigid);
            Assert.Equal(HandService.WorldCarryKind.None, Slot(1).kind);
        }

        [Fact]
        public void WhileGrabLockedPrimaryGoesToTheHand()
        {
            RigidTransform log = StartAndSpawnInView(scene.logPrefab);
            Hand.GrabRigidImmediately(log);
            Assert.True(Hand.IsGrabLocked);

            // No tool is selected: only the grab lock takes the press and the release to the hand. The press does not throw.
            Host.PressMouse(MouseButton.Left);
            Host.Run(1);
            // The press keeps the lock and the log; the release ends the lock with the log still
            // in slot 0.
            Assert.True(Hand.IsGrabLocked);
            Host.ReleaseMouse(MouseButton.Left);
            Host.Run(1);
            Assert.False(Hand.IsGrabLocked);
            Assert.Same(log, Slot(0).rigid);
        }

        [Fact]
        public void ACreatureUnderTheViewIsHoveredAndOneWithinReachIsCarried()
        {
            Host.Run(3);
            int changes = 0;
            // Spawning a child in view raises exactly one hover change after a frame.
            Hand.onDistantHoverChanged += () => changes++;
            Handle child = scene.lorrivex.CreateInstance(Matrix4x4.Translate(View.position + View.forward * 2f), scene.lorrivex.GetTemplateIndex(scene.childTemplate), null);
            Host.Run(1);
            Assert.Equal(1, changes);
            Assert.True(Hand.TryGetDistantHoverHandle(out Handle hovered, out _, out World.LORRIVEXInstanceRaycastCandidate candidate, null));
            Assert.Equal((child, Faction.PLAYER), (hovered, candidate.Faction));
            // A predicate of Faction > PASSIVE finds no hover, and excluding the child leaves no
            // next candidate.
            Assert.False(Hand.TryGetDistantHoverHandle(out _, out _, out _, c => c.Faction > Faction.PASSIVE));
            Assert.False(Hand.TryGetNextDistantHoverHandle(new HashSet<Handle> { child }, out _, out _, null));

            // A press and release carries the creature in slot 0. After a frame its translation is
            // at camera-local (0, -0.3, 0.8), and pressing again leaves the hand empty.
            Hand.UseHandPrimary(true);
            Hand.UseHandPrimary(false);
            Assert.Equal((HandService.WorldCarryKind.LORRIVEXInstance, child), (Slot(0).kind, Slot(0).handle));
            Host.Run(1);
            AssertNear(View.TransformPoint(new Vector3(0f, -0.3f, 0.8f)), scene.lorrivex.GetInstanceMatrixImmediate(child).Value.GetColumn(3));
            Hand.UseHandPrimary(true);
            Assert.False(Hand.IsHandCarrying);
        }

        [Fact]
        public void ASignShowsItsCanvasWhileHoveredAndStaysFrozenAfterACarry()
        {
            RigidTransform sign = StartAndSpawnInView(scene.signPrefab);
            Canvas canvas = sign.GetComponentInChildren<Canvas>();
            // The sign starts frozen with its canvas shown. Carrying hides the canvas, and
            // pressing again leaves it frozen with zero velocity.
            Assert.True(sign.IsFrozen && canvas.enabled);

            Hand.UseHandPrimary(true);
            Hand.UseHandPrimary(false);
            Host.Run(1);
            Assert.False(canvas.enabled);
            Hand.UseHandPrimary(true);
            Host.Run(1);
            Assert.True(sign.IsFrozen);
            Assert.Equal(Vector3.zero, sign.LinearVelocity);
        }

        [Fact]
        public void ItemsSurviveASaveAndLoad()
        {
            RigidTransform bucket = StartAndSpawnInView(scene.bucketPrefab);
            RigidTransformManager items = scene.rigidTransformManager;
            RigidTransform log = items.Spawn(scene.logPrefab, new Vector3(3f, 14f, -2f), Quaternion.Euler(0f, 30f, 0f));
            // The bucket is grabbed, released and holstered into slot 1 before saving.
            Hand.GrabRigidImmediately(bucket);
            Hand.UseHandPrimary(false);
            Hand.UseHandSecondary(true);
            Host.Run(1);

            bool? saved = null;
            scene.worldSerializer.Save("items", ok => saved = ok);
            Host.Run(2);
            Assert.True(saved);

            // The bucket is drawn and thrown, the log moved and an extra log spawned. Loading must
            // undo all of these. The load is polled for at most 20 frames until its callback sets
            // a result.
            Hand.UseHandSecondary(true);
            Hand.UseHandPrimary(true);
            log.SetPosition(new Vector3(9f, 20f, 9f));
            items.Spawn(scene.logPrefab, Vector3.one * 12f, Quaternion.identity);
            bool? loaded = null;
            scene.worldSerializer.Load("items", ok => loaded = ok);
            for (int i = 0; i < 20 && loaded == null; i++)
            {
                Host.Run(1);
            }

            Assert.True(loaded);
            // Exactly two managed items come back, so the other one is at index 1 - index. The
            // holstered item has prefab index 1 and is carried; the log has prefab index 0, is
            // back at its saved position and is not carried.
            Assert.Equal(2, items.Count);
            Assert.Equal(HandService.WorldCarryKind.None, Slot(0).kind);
            RigidTransform holstered = Slot(1).rigid;
            Assert.True(items.TryGetManagedIndex(holstered, out int index));
            Assert.True(items.TryGetManagedRigid(index, out _, out int prefabIndex) && prefabIndex == 1 && holstered.IsCarried);
            Assert.True(items.TryGetManagedRigid(1 - index, out RigidTransform restoredLog, out prefabIndex) && prefabIndex == 0);
            AssertNear(new Vector3(3f, 14f, -2f), restoredLog.transform.position);
            Assert.False(restoredLog.IsCarried);
        }

        [Fact]
        public void APropIsFoundByCellUnderBothKeysAndRemoved()
        {
            Host.Run(3);
            PropChunkManager props = scene.propChunkManager;
            Vector2Int cell = SceneBuilder.TreeCells[1];
            // One packed cell for the tree at y 0 and one for the origin.
            var cells = new List<uint> { Cell.Pack(new Vector3Int(cell.x, 0, cell.y)), Cell.Pack(Vector3Int.zero) };
            PropChunkManager.PropCollisionInstance[] found = null, otherKinds = null;
            props.GetPropCollisionInstances(cells, new[] { scene.treeMesh }, result => found = result);
            props.GetPropCollisionInstances(cells, new EnvironmentMesh[0], result => otherKinds = result);
            // Results arrive through the callback only after a frame runs. A query with no mesh
            // kinds yields an empty array.
            Assert.Null(found);
            Host.Run(1);
            Assert.Empty(otherKinds);
            PropChunkManager.PropCollisionInstance tree = Assert.Single(found);
            // The tree is reported at its cell coordinates with collision height 4, rooted at the
            // quad centre: x + 0.5 and z + 0.5 at the heightfield height.
            Assert.Equal((cell.x, cell.y, 4f), (tree.worldX, tree.worldZ, tree.collisionHeight));
            AssertNear(new Vector3(cell.x + 0.5f, scene.heightfield.GetWorldHeightAtQuadCenter(cell.x, cell.y), cell.y + 0.5f), tree.rootPos);

            // The hand hovers the trunk two units ahead, 1.5 units up.
            View.SetPositionAndRotation(tree.rootPos + new Vector3(-2f, 1.5f, 0f), Quaternion.LookRotation(Vector3.right));
            Assert.True(Hand.TryGetHoveredProp(4f, new[] { scene.treeMesh }, 0.5f, out PropChunkManager.PropCollisionInstance hovered, out float fraction, out float heightFraction));
            Assert.Equal((tree.worldX, tree.worldZ), (hovered.worldX, hovered.worldZ));
            Assert.Equal(0.5f, fraction, 3);
            // The height fraction is the hover height over the collision height: 1.5 / 4 = 0.375.
            Assert.Equal(1.5f / 4f, heightFraction, 3);

            // The axe removes with wrapped unsigned coordinates.
            props.RemoveProp(new uint2((uint)cell.x, (uint)cell.y));
            // After removal the tree is no longer hovered, and a fresh query returns nothing.
            Assert.False(Hand.TryGetHoveredProp(4f, new[] { scene.treeMesh }, 0.5f, out _, out _, out _));
            props.GetPropCollisionInstances(cells, new[] { scene.treeMesh }, result => found = result);
            Host.Run(1);
            Assert.Empty(found);
        }

        [Fact]
        public void UsingAnObjectWithLogicDataReachesItsOnPrimary()
        {
            Host.Run(3);
            UsedObjects doors = new GameObject("Doors").AddComponent<UsedObjects>();
            var door = new LogicData { manager = doors };
            // A static box two units ahead carries the door's LogicData. After a frame, the hand's
            // world hit reports that same object.
            World.box3DManager.CreateStaticBox(View.position + View.forward * 2f, Quaternion.identity, Vector3.one, CPUCollisionType.DEFAULT, door);
            Host.Run(1);
            Assert.Same(door, Hand.LastWorldHit.interactivityData);

            // Primary hands the data to the manager's OnPrimary and neither carries nor grab-locks
            // anything.
            Hand.UseHandPrimary(true);
            Assert.Same(door, doors.used);
            Assert.False(Hand.IsHandCarrying || Hand.IsGrabLocked);
        }
    }
}
