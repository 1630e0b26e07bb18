/*
 * On a press, looks for a build plan along the camera's view within reach and tries to construct
 * it from the rigid items lying inside the plan's box; otherwise it acts as the bare hand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class MalletTool : Tool
    {
        public override ToolEnum toolEnum => ToolEnum.MALLET;

        private void OnEnable()
        {
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.MALLET);
        }

        public override void UseToolPrimary(bool started)
        {
            HandService hand = PlayerController.hand;
            Transform view = hand.Camera.transform;
            // A release, or a press with no plan in reach, falls through to the hand's primary
            // action.
            if (!started || !World.buildPlanManager.GetBuildPlan(view.position, view.forward, hand.ReachDistance, out BuildPlanManager.BuildPlan plan))
            {
                hand.UseHandPrimary(started);
                return;
            }

            World.box3DManager.TryGetBoxTransform(plan.boxId, out Vector3 center, out Quaternion rotation);
            Vector3 half = World.buildPartManager.BuildPartTemplates[plan.templateIndex].GetCombinedMeshBounds().extents;
            var items = new List<RigidTransform>();
            for (int i = 0; i < World.rigidTransformManager.Count; i++)
            {
                if (!World.rigidTransformManager.TryGetManagedRigid(i, out RigidTransform rigid))
                {
                    continue;
                }

                // Moves each rigid's position into the box's local frame, so the inside test
                // becomes an axis-aligned check against the template's mesh half-extents; e.g.
                // half-extents (1, 0.5, 1) accept a local point at (0.8, -0.4, 0.2).
                Vector3 local = Quaternion.Inverse(rotation) * (rigid.position - center);
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                {
                    items.Add(rigid);
                }
            }

            World.buildPlanManager.TryConstructBuildPlan(plan, items, center);
        }
    }
}
