/*
 * Drives the command-mode pickup flow. The player spawns items, looks at them and right-clicks,
 * and the tests check which children are sent to carry, deliver or follow by reading their screen
 * icons and the pickup scheduler's counts. GPU movement is not simulated: Place writes agent
 * matrices directly at the target, and that is what makes workers arrive and act. Six children
 * follow the player at the start. Each test checks how many of them a job takes and how many are
 * freed after delivery, failure, a second command, a world clear or a load.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Example;
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;
using MouseButton = StandIn.MouseButton;

namespace Tests
{
    public class PickupTests : SceneTest
    {
        private LORRIVEXManager Lorrivex => scene.lorrivex;
        /// <summary>
        /// Command mode's private scheduler and follow controller, read through the host on each
        /// use.
        /// </summary>
        private PickupWorkerScheduler Pickups => Host.Get<PickupWorkerScheduler>(scene.commandMode, "_pickups");
        private FollowController Follow => Host.Get<FollowController>(scene.commandMode, "_follow");

        /// <summary>
        /// Children whose screen icon matches; the tests treat the icon as the child's current
        /// task.
        /// </summary>
        private Handle[] WithIcon(ScreenIcon icon) => Children().Where(c => World.lorrivexUtilities.GetScreenIcon(c) == icon).ToArray();

        /// <summary>
        /// A point at the ground height of the quad that contains (x, z).
        /// </summary>
        private Vector3 Ground(float x, float z) => new Vector3(x, scene.heightfield.GetWorldHeightAtQuadCenter(Mathf.FloorToInt(x), Mathf.FloorToInt(z)), z);

        /// <summary>The player steps back from <paramref name="target"/> and looks at it from above.</summary>
        private void LookAt(Vector3 target)
        {
            // The eye sits 1.5 up and 2.5 back from the target and looks along target - eye;
            // subtracting the head offset puts the camera, not the body, at the eye.
            Vector3 eye = target + new Vector3(0f, 1.5f, -2.5f);
            scene.playerController.TeleportTo(eye - Host.Get<Vector3>(scene.playerController, "headOffset"), target - eye);
            Host.Run(2);
        }

        /// <summary>A short secondary click, which command lock turns into a command at what the player looks at.</summary>
        private void CommandClick()
        {
            // A press and release four frames apart keeps the click short, unlike the 60-frame
            // hold that makes a drag later in this file.
            Host.PressMouse(MouseButton.Right);
            Host.Run(1);
            Host.ReleaseMouse(MouseButton.Right);
            Host.Run(3);
        }

        /// <summary>Where the GPU would have walked <paramref name="agents"/>: at <paramref name="spot"/>.</summary>
        private void Place(Handle[] agents, Vector3 spot)
        {
            foreach (Handle agent in agents)
            {
                // Only the position is set; the two frames afterwards let the pickup code see the
                // arrival.
                Lorrivex.SetInstanceMatrix(agent, Matrix4x4.TRS(spot, Quaternion.identity, Vector3.one));
            }

            Host.Run(2);
        }

        /// <summary>
        /// Spawned 0.2 above the point so the item starts above the ground.
        /// </summary>
        private RigidTransform Spawn(GameObject prefab, Vector3 spot) => scene.rigidTransformManager.Spawn(prefab, spot + Vector3.up * 0.2f, Quaternion.identity);

        private RigidTransform SpawnAndCommand(GameObject prefab, Vector3 spot)
        {
            RigidTransform rigid = Spawn(prefab, spot);
            LookAt(rigid.position);
            CommandClick();
            return rigid;
        }

        /// <summary>Commands a log, and places the two children sent to it at it, who lift it.</summary>
        private (RigidTransform log, Handle[] carriers) CarryLog(Vector3 spot)
        {
            RigidTransform log = SpawnAndCommand(scene.logPrefab, spot);
            Handle[] carriers = WithIcon(ScreenIcon.NAVIGATING);
            // A log takes two children.
            Assert.Equal(2, carriers.Length);
            Place(carriers, spot);
            return (log, carriers);
        }

        [Fact]
        public void ALogNeedingTwoIsPickedUpByTwoThenFollowedByThem()
        {
            Host.Run(4);
            Vector3 spot = Ground(10.5f, -4.5f);
            RigidTransform log = SpawnAndCommand(scene.logPrefab, spot);
            Assert.Equal(2, WithIcon(ScreenIcon.NAVIGATING).Length);
            // Two of the six went to the log, which leaves four on the follow flow field.
            Assert.Equal(4, Follow.FollowFlowFieldRequest.AgentCount);

            // Commanding it again cancels the pickup: both go back to following.
            CommandClick();
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);
            Assert.False(Pickups.HasActivePickup());

            // A third command sends two children again, and placing them at the log makes them
            // lift it.
            CommandClick();
            Handle[] carriers = WithIcon(ScreenIcon.NAVIGATING);
            Place(carriers, spot);
            Assert.True(log.IsCarried);
            Assert.Equal(carriers, WithIcon(ScreenIcon.CARRYING));

            // They carry it on their own flow field, which leads to the player, and it rides above them.
            var carry = (FloodPathRequest)Host.Get<IDictionary>(Follow, "_carrySessions").Values.Cast<object>().Single();
            Assert.True(carriers.All(carry.Contains));
            scene.playerController.TeleportTo(Ground(14.5f, 2.5f));
            Host.Run(2);
            // Within two frames, teleporting the player moves the carry destination to the
            // player's ground point.
            Assert.Equal(Ground(14.5f, 2.5f), carry.Destination);
            Place(carriers, Ground(13.5f, 1.5f));
            // The log rides at the carriers' position raised by its carry offset.
            Assert.Equal(Ground(13.5f, 1.5f) + Vector3.up * log.CarryOffset, log.position);
        }

        [Fact]
        public void ADropoffBringsTheLogToTheSpotAndFreesTheWorkers()
        {
            Host.Run(4);
            int delivered = 0;
            // Counts completed dropoffs through the scheduler's event.
            Pickups.onManualDropoffCompleted += () => delivered++;
            (RigidTransform log, Handle[] carriers) = CarryLog(Ground(10.5f, -4.5f));

            Vector3 spot = Ground(4.5f, -9.5f);
            LookAt(spot);
            CommandClick();
            Assert.Equal(carriers, WithIcon(ScreenIcon.DELIVERING));
            // The HUD marker sits within 0.01 of the dropoff point.
            Assert.True((spot - Pickups.ActiveDropoffHudPosition.Value).magnitude < 0.01f);
            // Arrival at the spot sets the log down there and frees both carriers, so all six
            // follow and are available again.
            Place(carriers, spot);
            Assert.Equal(1, delivered);
            Assert.False(log.IsCarried);
            Assert.Equal(spot + Vector3.up * log.CarryOffset, log.position);
            Assert.False(Pickups.HasActivePickup());
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);
            Assert.Equal(6, Follow.FollowFlowFieldRequest.AgentCount);
            Assert.Equal(6, Pickups.AvailableWorkerCount);
        }

        private RigidTransform[] Managed(GameObject prefab)
        {
            var items = scene.rigidTransformManager;
            var found = new List<RigidTransform>();
            // Walks managed indices from 0 until the first index that returns no rigid, and keeps
            // the rigids whose prefab is the given one.
            for (int i = 0; items.TryGetManagedRigid(i, out RigidTransform rigid, out int prefabIndex); i++)
            {
                if (items.TryGetPrefab(prefabIndex, out GameObject instancePrefab) && instancePrefab == prefab)
                {
                    found.Add(rigid);
                }
            }

            return found.ToArray();
        }

        [Fact]
        public void AWellFillsACarriedEmptyBucketWhichIsDumpedAtASpot()
        {
            Host.Run(4);
            Vector3 spot = Ground(-1.5f, -8.5f);
            RigidTransform bucket = SpawnAndCommand(scene.bucketPrefab, spot);
            Handle[] carrier = WithIcon(ScreenIcon.NAVIGATING);
            Place(carrier, spot);
            Assert.True(bucket.IsCarried);

            // Commanding at the well while the empty bucket is carried sets a water collection
            // target at the well.
            LookAt(scene.well.transform.position);
            Assert.Same(scene.well, scene.handService.LastWorldHit.interactivityData?.manager);
            CommandClick();
            Assert.Equal(scene.well.transform.position, Pickups.ActiveWaterCollectionTargetPosition);
            // Arrival 1.5 units in front of the well along its local -z swaps the empty bucket for
            // a water bucket. The old one is destroyed, so Unity's == reports it null, and the new
            // one is already carried.
            Place(carrier, scene.well.transform.TransformPoint(new Vector3(0f, 0f, -1.5f)));
            Assert.True(bucket == null);
            // Single requires exactly one managed water bucket.
            RigidTransform water = Managed(scene.waterBucketPrefab).Single();
            Assert.True(water.IsCarried);
            Assert.Equal(carrier, WithIcon(ScreenIcon.CARRYING));
            Assert.Null(Pickups.ActiveWaterCollectionTargetPosition);

            // Dumping at this point turns the water bucket back into an empty bucket that is not
            // carried, and puts water into cell (-2, -5), the floor of (-1.5, -4.5).
            Vector3 dump = Ground(-1.5f, -4.5f);
            LookAt(dump);
            CommandClick();
            Place(carrier, dump);
            Assert.True(water == null);
            RigidTransform empty = Managed(scene.bucketPrefab).Single();
            Assert.False(empty.IsCarried);
            Assert.True(scene.waterManager.GetWaterAtCell(new Vector2Int(-2, -5)) > 0f);
            // The intersection equals the carrier set only if every carrier is following again.
            Assert.Equal(carrier, WithIcon(ScreenIcon.FOLLOWING).Intersect(carrier));
        }

        [Fact]
        public void APropPickupThatFailsFreesItsWorkersAndADroppedJobTellsItsOwner()
        {
            Host.Run(4);
            // A tree has no pickup prefab: the pickup fails when its workers are ready, and they follow again.
            Vector2Int tree = SceneBuilder.TreeCells[0];
            Assert.True(scene.propChunkManager.TryGetProp(tree.x, tree.y, out PropChunkManager.PropCollisionInstance treeProp));
            // Picking up the tree prop with the log as its item reserves two workers at once,
            // leaving four.
            Assert.True(Pickups.TryTogglePrimaryPickup(treeProp, scene.logPrefab.GetComponent<RigidTransform>()));
            Assert.Equal(4, Pickups.AvailableWorkerCount);
            // Three frames later the pickup has failed, both workers are back, and no pickup,
            // claim or target is left.
            Host.Run(3);
            Assert.Equal(6, Pickups.AvailableWorkerCount);
            Assert.False(Pickups.HasActivePickup() || Pickups.HasPendingClaims());
            Assert.Equal(0, Pickups.ActivePickupTargetCount);
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);

            // The fallen log turns into a log when the children sent to it lift it.
            Vector2Int cell = SceneBuilder.FallenLogCell;
            Vector3 root = Ground(cell.x + 0.5f, cell.y + 0.5f);
            // Looks one unit above the fallen log's cell so the command targets the prop.
            LookAt(root + Vector3.up);
            CommandClick();
            Handle[] carriers = WithIcon(ScreenIcon.NAVIGATING);
            Assert.Equal(2, carriers.Length);
            Place(carriers, root);
            // Lifting removes the prop from its cell and leaves one managed log, already carried.
            Assert.False(scene.propChunkManager.TryGetProp(cell.x, cell.y, out _));
            RigidTransform log = Managed(scene.logPrefab).Single();
            Assert.True(log.IsCarried);

            // A job dropped with the world load tells its owner.
            var cancelled = new List<(RigidTransform, bool)>();
            var job = new PickupJobHandle { OnCancelled = (rigid, carrying) => cancelled.Add((rigid, carrying)) };
            // The job is attached to the worker carrying the log. Clearing for a world load
            // cancels it with the log and carrying = true, and the log is then no longer carried.
            Assert.True(Pickups.TryAttachJobToActiveWorker(log, job));
            scene.commandMode.ClearForWorldLoad();
            Assert.Equal(new[] { (log, true) }, cancelled);
            Assert.False(log.IsCarried);
        }

        [Fact]
        public void ASecondCommandOnAnItemAlreadyTakenIsRefused()
        {
            Host.Run(4);
            RigidTransform log = Spawn(scene.logPrefab, Ground(10.5f, -4.5f));
            Host.Run(1);
            // The first toggle claims the log; a second toggle on the claimed log returns false.
            Assert.True(Pickups.TryTogglePrimaryPickup(log));
            Assert.False(Pickups.TryTogglePrimaryPickup(log));
            Host.Run(2);
            Assert.Equal(2, WithIcon(ScreenIcon.NAVIGATING).Length);
            // A direct command that sends the following children to the same log does not become
            // active.
            Assert.False(scene.pickupBehavior.IsCommandActive(scene.pickupBehavior.CommandPickup(WithIcon(ScreenIcon.FOLLOWING), log, ScreenIcon.CARRYING)));

            // An item in the player's hand is taken too.
            RigidTransform bucket = Spawn(scene.bucketPrefab, Ground(12.5f, -4.5f));
            Host.Run(1);
            // Both paths refuse a bucket held in the player's hand, and four available workers
            // show that only the log's two are taken.
            scene.handService.GrabRigidImmediately(bucket);
            Assert.False(Pickups.TryTogglePrimaryPickup(bucket));
            Assert.False(scene.pickupBehavior.IsCommandActive(scene.pickupBehavior.CommandPickup(WithIcon(ScreenIcon.FOLLOWING), bucket, ScreenIcon.CARRYING)));
            Assert.Equal(4, Pickups.AvailableWorkerCount);
        }

        [Fact]
        public void ADragSelectsSeveralItemsThatADropoffThenSendsChildrenFor()
        {
            Host.Run(4);
            RigidTransform log = Spawn(scene.logPrefab, Ground(10.5f, -4.5f));
            RigidTransform bucket = Spawn(scene.bucketPrefab, Ground(12.5f, -4.5f));
            LookAt(log.position);
            // Holding right for 60 frames while turning from the log to the bucket is a drag, and
            // it selects both items, log first.
            Host.PressMouse(MouseButton.Right);
            Host.Run(60);
            LookAt(bucket.position);
            Host.ReleaseMouse(MouseButton.Right);
            Host.Run(2);
            Assert.Equal(new[] { log, bucket }, Pickups.SelectedRigids);

            LookAt(Ground(4.5f, -9.5f));
            // A dropoff with both items selected sends three children: two for the log and the
            // remaining one for the bucket.
            CommandClick();
            Assert.Equal(3, WithIcon(ScreenIcon.NAVIGATING).Length);
        }

        [Fact]
        public void APickupStartedBeforeALoadDoesNotSurviveIt()
        {
            Host.Run(4);
            // The save comes before the pickup, so the load restores a world in which the pickup
            // never began, and its workers follow and are available again.
            Assert.True(SaveOrLoad(save: true));
            RigidTransform log = SpawnAndCommand(scene.logPrefab, Ground(10.5f, -4.5f));
            Assert.Equal(2, WithIcon(ScreenIcon.NAVIGATING).Length);

            Assert.True(SaveOrLoad(save: false));
            Host.Run(3);
            Assert.False(Pickups.HasActivePickup() || Pickups.HasPendingClaims());
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);
            Assert.Equal(6, Pickups.AvailableWorkerCount);
        }
    }
}
