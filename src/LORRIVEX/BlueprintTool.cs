/*
 * Lets the player place and remove build plans. A primary press on bare terrain within reach opens
 * the part picker and plans the picked part at the hit cell. A secondary press removes the plan
 * along the view ray, and the alternate key steps the quarter-turn rotation. Other presses fall
 * through to the hand.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class BlueprintTool : Tool
    {
        [SerializeField] private BuildPartUI buildPartUI;
        [Tooltip("The share of a part's volume, in percent, that other plans may overlap before its plan is refused.")]
        [SerializeField] private float overlapVolumePercent = 10f;

        private BuildPart.Rotation _rotation;

        public override ToolEnum toolEnum => ToolEnum.BLUEPRINT;

        private void OnEnable()
        {
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.DEFAULT);
        }

        private void OnDisable()
        {
            buildPartUI.Close();
        }

        public override void UseToolPrimary(bool started)
        {
            HandService hand = PlayerController.hand;
            // Hits on a box or a block are left to the hand, so plans only start from bare
            // terrain.
            if (!started || !hand.TryGetLastWorldHit(hand.ReachDistance, out World.HitInfo hit) || hit.boxId.HasValue || hit.blockId.HasValue)
            {
                hand.UseHandPrimary(started);
                return;
            }

            int x = Mathf.FloorToInt(hit.point.x);
            int z = Mathf.FloorToInt(hit.point.z);
            // y is the terrain's raw height at the cell, the unit that GetPlacementMatrix
            // multiplies by its height step.
            var cell = new Vector3Int(x, World.heightfield.GetRawHeight(x, z), z);
            // The lambda reads _rotation when the part is picked, not at this press, while the
            // cell is fixed now.
            buildPartUI.PickBuildPartFor(part => World.buildPlanManager.CreateBuildPlan(
                World.buildPartManager.IndexOf(part), cell, _rotation, overlapVolumePercent));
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

        public override void OnAltToolKey()
        {
            // Deg270 wraps back to Deg0.
            _rotation = (BuildPart.Rotation)(((int)_rotation + 1) % 4);
            World.tutorialManager?.Complete(TutorialEnum.BLUEPRINT_ROTATE);
        }
    }
}
