/*
 * Checks the axe, shovel and headpat tools through simulated player input. Each test selects a
 * tool and aims with AimWith, presses or clicks mouse buttons and advances frames with Host.Run.
 * It then reads back terrain heights, props, spawned rigid bodies, grass cull values, the grid
 * material and the crosshair sprite. The helpers share the scene's heightfield and the build-plan
 * material on the grid helper. Cull advances one frame itself, because its value only arrives
 * through a callback.
 */
using Example;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MouseButton = StandIn.MouseButton;

namespace Tests
{
    public class ToolTests : SceneTest
    {
        private Heightfield Terrain => scene.heightfield;
        /// <summary>
        /// Reads the grid helper's material from a private field by name, so renaming that field
        /// breaks these tests. The shovel's target corner and corner colour are read from it.
        /// </summary>
        private Material Grid => Host.Get<Material>(scene.gridHelper, "buildPlanHeightfieldMaterial");

        /// <summary>Starts the game: the terrain and the grass are in once the first frames have run.</summary>
        public ToolTests()
        {
            Host.Run(3);
        }

        /// <summary>
        /// Selects a tool with its digit key and moves the player so that the camera is at <paramref name="view"/> looking
        /// at <paramref name="target"/>, with the cursor in the middle of the screen.
        /// </summary>
        private void AimWith(Key tool, Vector3 view, Vector3 target)
        {
            // The digit key is held down for one frame before release so the tool switch
            // registers.
            Host.Press(tool);
            // The cursor is centred so the aim goes through the middle of the screen.
            Host.SetMousePosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Host.Run(1);
            Host.Release(tool);
            // TeleportTo places the body, so the head offset is subtracted to put the camera
            // exactly at view; the second argument is the look direction from view to target.
            Vector3 head = Host.Get<Vector3>(scene.playerController, "headOffset");
            Assert.True(scene.playerController.TeleportTo(view - head, target - view));
            Host.Run(3);
        }

        /// <summary>The point at <paramref name="x"/>, <paramref name="z"/> at the height of its cell's lowest corner.</summary>
        private Vector3 Ground(float x, float z) => new Vector3(x, Terrain.GetScaledHeight(Mathf.FloorToInt(x), Mathf.FloorToInt(z)), z);

        /// <summary>The cull value of a cell, read back on the next frame.</summary>
        private float Cull(int x, int z)
        {
            // NaN stands for both "no answer yet" and a failed read, so a failed read also makes
            // the caller's equality check fail.
            float cull = float.NaN;
            Terrain.GetEffectsTexturePixel(x, z, (success, value, _) => cull = success ? value : float.NaN);
            // Asserting NaN here proves the callback did not run synchronously; the value only
            // arrives after the next frame.
            Assert.True(float.IsNaN(cull));
            Host.Run(1);
            return cull;
        }

        [Fact]
        public void ThreeChopsFellATreeRemoveThePropAndSpawnItsItems()
        {
            Vector2Int cell = SceneBuilder.TreeCells[0];
            Assert.True(scene.propChunkManager.TryGetProp(cell.x, cell.y, out PropChunkManager.PropCollisionInstance tree));
            // The camera sits 1.5 m on the trunk's -x side at a height of 1.5 m, so the ray to the
            // trunk is level.
            AimWith(Key.Digit1, tree.rootPos + new Vector3(-1.5f, 1.5f, 0f), tree.rootPos + Vector3.up * 1.5f);
            Assert.Same(scene.axeTool, scene.playerController.CurrentTool);

            // Three chops of 0.2 s with two wind-ups of 0.4 s between them.
            Host.PressMouse(MouseButton.Left);
            // After 82 frames the third chop has not landed yet: the tree is still there and
            // nothing has spawned.
            Host.Run(82);
            Assert.True(scene.propChunkManager.TryGetProp(cell.x, cell.y, out _));
            Assert.Equal(0, scene.rigidTransformManager.Count);
            Host.Run(10);

            // Ten more frames finish the third chop, which removes the prop, spawns two rigid
            // items, turns the crosshair to 330 degrees and sets the tree cell's cull to 1.
            Assert.False(scene.propChunkManager.TryGetProp(cell.x, cell.y, out _));
            Assert.Equal(2, scene.rigidTransformManager.Count);
            Assert.Equal(330f, scene.crosshairImage.rectTransform.localRotation.eulerAngles.z, 3);
            Assert.Equal(1f, Cull(cell.x, cell.y));
            Host.ReleaseMouse(MouseButton.Left);
            Host.Run(1);
            // After release the hand holds nothing, so the felled items are not carried.
            Assert.False(scene.handService.IsHandCarrying);
        }

        [Fact]
        public void ADigLowersTheCornerAndClearsItsGrassAndOnlyAPressThenReleaseRaisesIt()
        {
            // Ground(2.3, 2.3) lies in cell (2, 2), so the targeted corner is (2, height of (2,
            // 2), 2), as the grid material's vector shows.
            Vector3 target = Ground(2.3f, 2.3f);
            AimWith(Key.Digit2, target + new Vector3(0f, 1.5f, -0.8f), target);
            Assert.Same(scene.shovelTool, scene.playerController.CurrentTool);
            byte start = Terrain.GetRawHeight(2, 2);
            Assert.Equal(new Vector4(2f, Terrain.GetScaledHeight(2, 2), 2f, 1f), Grid.GetVector(Constants.targetCornerPosID));
            Assert.Equal(0f, Cull(1, 1));

            Click(MouseButton.Left);
            Host.Run(2);
            // A dig lowers only the targeted corner by one raw step, so neighbour (3, 2) keeps its
            // height.
            Assert.Equal(start - 1, Terrain.GetRawHeight(2, 2));
            Assert.Equal(start, Terrain.GetRawHeight(3, 2));
            // Cell (1, 1) touches corner (2, 2) and has its grass cleared, while cell (3, 3) does
            // not touch it and keeps its cull at 0.
            Assert.Equal(1f, Cull(1, 1));
            Assert.Equal(0f, Cull(3, 3));

            Click(MouseButton.Right);
            Host.Run(2);
            // A right click raises the corner back by the same one step.
            Assert.Equal(start, Terrain.GetRawHeight(2, 2));

            // A release whose press never reached the shovel (here the pause menu's) raises nothing.
            Host.Press(Key.Escape);
            Host.Run(3);
            Assert.Equal(start, Terrain.GetRawHeight(2, 2));
        }

        [Fact]
        public void DiggingAtATreesCornerIsRefused()
        {
            Vector2Int cell = SceneBuilder.TreeCells[0];
            // The aim is on the tree cell's far corner (cell + 1, cell + 1), which shares a corner
            // with the tree.
            Vector3 target = Ground(cell.x + 1.2f, cell.y + 1.2f);
            AimWith(Key.Digit2, target + new Vector3(0.8f, 1.5f, 0f), target);
            byte start = Terrain.GetRawHeight(cell.x + 1, cell.y + 1);
            // The grid shows the corner in translucent red when a dig there would be refused.
            Assert.Equal(new Color(1f, 0f, 0f, 0.7f), Grid.GetColor(Constants.cornerColorID));

            Click(MouseButton.Left);
            Host.Run(2);
            Assert.Equal(start, Terrain.GetRawHeight(cell.x + 1, cell.y + 1));
            // The refused dig leaves both the corner's height and the grass at that corner
            // unchanged.
            Assert.Equal(0f, Cull(cell.x + 1, cell.y + 1));
        }

        [Fact]
        public void AGrassRipCompletesIntoACarriedItemAndClearsTheCell()
        {
            // Ground(-3.5, 2.5) is in cell (-4, 2), because FloorToInt rounds -3.5 down to -4.
            Vector3 target = Ground(-3.5f, 2.5f);
            AimWith(Key.Digit1, target + new Vector3(0f, 1.5f, -1f), target);
            Assert.True(scene.grassHarvest.HasGrassAvailable);
            Assert.Equal("GRASS_AVAILABLE", scene.crosshairImage.sprite.texture.name);

            // A release before the hold time is up cancels the rip.
            Host.PressMouse(MouseButton.Left);
            Host.Run(10);
            Assert.True(scene.grassHarvest.IsRipActive);
            Host.ReleaseMouse(MouseButton.Left);
            Host.Run(3);
            // The early release ends the rip without putting anything in the hand, and the grass
            // stays available.
            Assert.False(scene.grassHarvest.IsRipActive || scene.handService.IsHandCarrying);
            Assert.True(scene.grassHarvest.HasGrassAvailable);

            Host.PressMouse(MouseButton.Left);
            // Thirty frames of holding are enough to finish the rip.
            Host.Run(30);

            Assert.True(scene.handService.TryGetWorldCarryAssignment(0, out HandService.WorldCarryAssignment held));
            Assert.StartsWith("Meadow grass", held.rigid.name);
            // Just after the rip completes the grab is locked, so the item stays in the hand while
            // the button is still held.
            Assert.True(scene.handService.IsGrabLocked);
            Host.ReleaseMouse(MouseButton.Left);
            Host.Run(1);
            // The harvested cell (-4, 2) now has its grass culled.
            Assert.Equal(1f, Cull(-4, 2));
        }

        [Fact]
        public void TheCrosshairShowsTheSelectedToolAndTheShovelsOverTheGrassItWouldDig()
        {
            string Shown() => scene.crosshairImage.sprite.texture.name;
            Vector3 view = Ground(-3.5f, 1.5f) + Vector3.up * 1.5f;
            // The target is one metre up and one metre ahead of view, so the ray points at the sky
            // and hovers over nothing.
            Vector3 sky = view + new Vector3(0f, 1f, 1f);
            AimWith(Key.Digit1, view, sky);
            Assert.Equal("AXE", Shown());
            AimWith(Key.Digit2, view, sky);
            Assert.Equal("SHOVEL", Shown());
            AimWith(Key.Digit3, view, sky);
            Assert.Equal("HEADPAT", Shown());

            // Over grass the axe shows "GRASS_AVAILABLE", but the shovel keeps its own sprite even
            // though grass is available.
            AimWith(Key.Digit2, view, Ground(-3.5f, 2.5f));
            Assert.True(scene.grassHarvest.HasGrassAvailable);
            Assert.Equal("SHOVEL", Shown());
        }
    }
}
