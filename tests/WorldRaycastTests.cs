/*
 * Checks World.Raycast and World.RaycastAll against the heightfield and a static box. A terrain
 * hit has no box id, rigid id or collision type. A BUILD_PLAN box is hit only when the mask
 * includes BUILD_PLAN. RaycastAll returns every hit along the ray, nearest first.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldRaycastTests : SceneTest
    {
        [Fact]
        public void RaysHitBareTerrainWithoutIdsAndBoxesWithTheirIdsAsTheMaskAllows()
        {
            Host.Run(3);
            float ground = scene.heightfield.GetWorldHeightAtQuadCenter(5, 5);

            Assert.True(World.Raycast(new Vector3(5.5f, 40f, 5.5f), Vector3.down, 100f, out World.HitInfo terrain, CPUCollisionMask.DEFAULT));
            Assert.Equal(ground, terrain.point.y, 3);
            // Cast from y = 40, the distance to the ground is 40 minus the ground height.
            Assert.Equal(40f - ground, terrain.distance, 3);
            Assert.Null(terrain.boxId);
            Assert.Null(terrain.rigidId);
            Assert.Null(terrain.cpuCollisionType);
            // A 10 m ray from y = 40 ends above the ground, so nothing is hit.
            Assert.False(World.Raycast(new Vector3(5.5f, 40f, 5.5f), Vector3.down, 10f, out _, CPUCollisionMask.DEFAULT));

            int box = World.box3DManager.CreateStaticBox(new Vector3(5.5f, 30f, 5.5f), Quaternion.identity, Vector3.one * 2f, CPUCollisionType.BUILD_PLAN);
            Assert.True(World.Raycast(new Vector3(5.5f, 40f, 5.5f), Vector3.down, 100f, out World.HitInfo plan, CPUCollisionMask.DEFAULT | CPUCollisionMask.BUILD_PLAN));
            Assert.Equal(box, plan.boxId);
            Assert.Equal(CPUCollisionType.BUILD_PLAN, plan.cpuCollisionType);
            // The box is centred at y = 30 with size 2, so its top is at 31 and the hit is at 40 -
            // 31 = 9.
            Assert.Equal(9f, plan.distance, 3);

            Assert.True(World.Raycast(new Vector3(5.5f, 40f, 5.5f), Vector3.down, 100f, out World.HitInfo past, CPUCollisionMask.DEFAULT));
            // With only the DEFAULT mask, the ray passes through the build-plan box to the
            // terrain.
            Assert.Null(past.boxId);

            Assert.True(World.RaycastAll(new Vector3(5.5f, 40f, 5.5f), Vector3.down, 100f, out IReadOnlyList<World.HitInfo> all));
            Assert.Equal(2, all.Count);
            // RaycastAll lists the box first and the terrain second, nearest first, and ignores
            // the mask.
            Assert.Equal(box, all[0].boxId);
            Assert.Null(all[1].boxId);
        }
    }
}
