using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The blueprint: Primary on the ground opens the blueprint menu and marks the picked part's plan at the aimed cell;
    /// Secondary removes the aimed plan. Elsewhere the press is the hand's.
    /// </summary>
    public class BlueprintTool : Tool
    {
        [SerializeField] private BuildPartUI buildPartUI;
        [Tooltip("The share of a part's volume, in percent, that other plans may overlap before its plan is refused.")]
        [SerializeField] private float overlapVolumePercent = 10f;

        public override ToolEnum toolEnum => ToolEnum.BLUEPRINT;

        private void OnEnable()
        {
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.DEFAULT);
        }

        public override void UseToolPrimary(bool started)
        {
            HandService hand = PlayerController.hand;
            if (!started || !hand.TryGetLastWorldHit(hand.ReachDistance, out World.HitInfo hit) || hit.boxId.HasValue || hit.blockId.HasValue)
            {
                hand.UseHandPrimary(started);
                return;
            }

            int x = Mathf.FloorToInt(hit.point.x);
            int z = Mathf.FloorToInt(hit.point.z);
            var cell = new Vector3Int(x, World.heightfield.GetRawHeight(x, z), z);
            buildPartUI.PickBuildPartFor(part => World.buildPlanManager.CreateBuildPlan(
                World.buildPartManager.IndexOf(part), cell, BuildPart.Rotation.Deg0, overlapVolumePercent));
        }

        public override void UseToolSecondary(bool started)
        {
            HandService hand = PlayerController.hand;
            Transform view = hand.Camera.transform;
            if (started && World.buildPlanManager.GetBuildPlan(view.position, view.forward, hand.ReachDistance, out BuildPlanManager.BuildPlan plan))
            {
                World.buildPlanManager.RemoveBuildPlan(plan);
                return;
            }

            hand.UseHandSecondary(started);
        }
    }
}
