/*
 * Checks that idle children are sent on their own to bring logs to a wall plan and build it, and
 * that removing the plan sends them back to following. Children are told apart by the screen icon
 * each shows. Nothing walks them here, so Place stands in for their arrival by setting their
 * instance matrices and running two frames. The constructor lowers the wall's first requirement to
 * two logs, so two delivered logs complete the plan in these tests.
 */
using System.Linq;
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AutoBuildTests : SceneTest
    {
        /// <summary>
        /// Grid cell that PlaceWall passes to CreateBuildPlan, with template 0, no rotation and a
        /// 10 percent overlap limit.
        /// </summary>
        private static readonly Vector3Int WallCell = new Vector3Int(2, 56, -4);

        private PickupWorkerScheduler Pickups => Host.Get<PickupWorkerScheduler>(scene.commandMode, "_pickups");

        public AutoBuildTests()
        {
            Host.Run(4);
            scene.wallPart.constructionRequirements[0].amount = 2;
            scene.playerController.TeleportTo(Ground(3.5f, -8.5f));
            Host.Run(1);
        }

        private Handle[] WithIcon(ScreenIcon icon) => Children().Where(c => World.lorrivexUtilities.GetScreenIcon(c) == icon).ToArray();

        /// <summary>
        /// The height comes from the quad holding the point: Ground(3.5f, -8.5f) reads quad (3,
        /// -9), since FloorToInt rounds -8.5 down.
        /// </summary>
        private Vector3 Ground(float x, float z) => new Vector3(x, scene.heightfield.GetWorldHeightAtQuadCenter(Mathf.FloorToInt(x), Mathf.FloorToInt(z)), z);

        private RigidTransform Log(float x, float z) => scene.rigidTransformManager.Spawn(scene.logPrefab, Ground(x, z) + Vector3.up * 0.2f, Quaternion.identity);

        /// <summary>Where the GPU would have walked <paramref name="agents"/>: at <paramref name="spot"/>.</summary>
        private void Place(Handle[] agents, Vector3 spot)
        {
            foreach (Handle agent in agents)
            {
                scene.lorrivex.SetInstanceMatrix(agent, Matrix4x4.TRS(spot, Quaternion.identity, Vector3.one));
            }

            Host.Run(2);
        }

        private BuildPlanManager.BuildPlan PlaceWall()
        {
            BuildPlanManager.BuildPlan plan = null;
            // The handler stays subscribed for the rest of the test, so a second plan would
            // overwrite plan; each test here places only one.
            scene.buildPlanManager.onBuildPlanCreated += created => plan = created;
            Assert.True(scene.buildPlanManager.CreateBuildPlan(0, WallCell, BuildPart.Rotation.Deg0, 10f));
            Host.Run(2);
            return plan;
        }

        [Fact]
        public void IdleChildrenCarryThePlansLogsIntoItTakingOnACarriedOneAndTheLastLogInBuildsIt()
        {
            RigidTransform carried = Log(10.5f, -4.5f);
            Host.Run(1);
            // Picking up the log sends the navigating children to it, and Place then counts as
            // their arrival.
            Assert.True(Pickups.TryTogglePrimaryPickup(carried));
            Host.Run(2);
            Handle[] carriers = WithIcon(ScreenIcon.NAVIGATING);
            Place(carriers, carried.position);
            Assert.True(carried.IsCarried);

            // With one log near it the plan waits; a second log lets it be handed out.
            BuildPlanManager.BuildPlan plan = PlaceWall();
            Assert.Equal(carriers, WithIcon(ScreenIcon.CARRYING));
            RigidTransform loose = Log(6.5f, -6.5f);
            Host.Run(2);
            Assert.Equal(carriers, WithIcon(ScreenIcon.CONSTRUCTING));
            Handle[] fetchers = WithIcon(ScreenIcon.NAVIGATING);
            Assert.Equal(2, fetchers.Length);
            // Two children go for the loose log and two are left available, six in all, as the
            // final FOLLOWING count shows.
            Assert.Equal(2, Pickups.AvailableWorkerCount);
            Place(fetchers, loose.position);
            Assert.Equal(4, WithIcon(ScreenIcon.CONSTRUCTING).Length);

            // Delivering only the carried log leaves the plan active; it completes once the
            // fetchers arrive with the second.
            Place(carriers, Ground(3.5f, -3.5f));
            Assert.True(scene.buildPlanManager.IsBuildPlanActive(plan));
            Place(fetchers, Ground(3.5f, -3.5f));
            Assert.True(carried == null && loose == null);
            Assert.False(scene.buildPlanManager.IsBuildPlanActive(plan));
            Assert.Single(scene.buildPartManager.transform.Cast<Transform>());
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);
        }

        [Fact]
        public void RemovingAPlanDropsWhatItsWorkersCarryAndTheyFollowAgain()
        {
            RigidTransform log = Log(6.5f, -6.5f);
            Log(8.5f, -6.5f);
            BuildPlanManager.BuildPlan plan = PlaceWall();
            Handle[] fetchers = WithIcon(ScreenIcon.NAVIGATING);
            // Here both logs lie loose, so four children are sent, and only the log at (6.5, -6.5)
            // is reached before the plan is removed.
            Assert.Equal(4, fetchers.Length);
            Place(fetchers, log.position);
            Assert.True(log.IsCarried);

            scene.buildPlanManager.RemoveBuildPlan(plan);
            Host.Run(2);
            Assert.False(log.IsCarried || Pickups.HasActivePickup());
            Assert.Equal(6, WithIcon(ScreenIcon.FOLLOWING).Length);
        }
    }
}
