/*
 * Drives the build flow of a scene through simulated input and asserts what follows: the blueprint
 * menu and its tutorial gate, overlap refusal between plans, the mallet turning a plan and its
 * logs into a part, removal with Secondary, rotation with R, the shovel against a built block, and
 * a save reloaded into a fresh scene. Every plan the manager announces after the constructor's
 * three frames lands in _created in creation order, and Previews counts the static renderer's
 * private mesh table. Input sent through Host is queued and takes effect at the start of the next
 * frame, so each press or UI click is followed by Host.Run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LORRIVEX;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using MouseButton = StandIn.MouseButton;
using ReasonToShowCursor = LORRIVEX.PlayerController.ReasonToShowCursor;

namespace Tests
{
    public class BuildTests : SceneTest
    {
        /// <summary>The wall's grid corner: cells 2..4 along x at z -4, on ground that steps up a raw height at x 4.</summary>
        private static readonly Vector3Int WallCell = new Vector3Int(2, 56, -4);

        /// <summary>
        /// Filled by the Add handler hooked in the constructor and indexed in creation order, so
        /// _created[0] is the first accepted plan.
        /// </summary>
        private readonly List<BuildPlanManager.BuildPlan> _created = new List<BuildPlanManager.BuildPlan>();

        private BuildPlanManager Plans => scene.buildPlanManager;
        /// <summary>
        /// Reads the static renderer's private _meshes dictionary. The tests expect one entry for
        /// an active plan's preview, and zero once that plan is built or removed.
        /// </summary>
        private int Previews => Host.Get<IDictionary>(scene.staticRenderer, "_meshes").Count;

        public BuildTests()
        {
            Host.Run(3);
            Plans.onBuildPlanCreated += _created.Add;
        }

        /// <summary>Selects a tool with its digit key and moves the player so that the camera is at <paramref name="view"/> looking at <paramref name="target"/>.</summary>
        private void AimWith(Key tool, Vector3 view, Vector3 target)
        {
            Host.Press(tool);
            Host.Run(1);
            Host.Release(tool);
            // TeleportTo takes the body's position, so subtracting the private headOffset puts the
            // camera at view, facing along target - view.
            Assert.True(scene.playerController.TeleportTo(view - Host.Get<Vector3>(scene.playerController, "headOffset"), target - view));
            // The Release queued above takes effect at the start of the first of these frames.
            Host.Run(3);
        }

        /// <summary>The blueprint aims at the ground of the wall's first cell.</summary>
        private void AimBlueprintAtWallCell() => AimWith(Key.Digit4, new Vector3(2.5f, 15.5f, -5.5f), new Vector3(2.5f, 14f, -3.5f));

        /// <summary>Aims <paramref name="tool"/> at the middle of the wall's box.</summary>
        private void AimAtWall(Key tool) => AimWith(tool, new Vector3(3.5f, 15.5f, -5.5f), new Vector3(3.5f, 15f, -3.5f));

        /// <summary>Opens the blueprint menu with Primary and picks its entry <paramref name="index"/>.</summary>
        private void PickFromMenu(int index)
        {
            Click(MouseButton.Left);
            // Host.Click is queued for the UI phase of the next frame, hence the Run(1); entry 0
            // is the wall and entry 1 the bed.
            Host.Click(scene.buildPartUI.GetComponentsInChildren<Button>()[index]);
            Host.Run(1);
        }

        private static int Box(BuildPlanManager.BuildPlan plan) => Host.Get<int>(plan, "boxId");

        /// <summary>
        /// Always uses template 0, the wall; the bed, which brings a station, is template 1 and
        /// goes through CreateBuildPlan directly.
        /// </summary>
        private bool Plan(Vector3Int cell, BuildPart.Rotation rotation, float overlapPercent) => Plans.CreateBuildPlan(0, cell, rotation, overlapPercent);

        private RigidTransform Log(float x, float z) => scene.rigidTransformManager.Spawn(scene.logPrefab, new Vector3(x, 14.3f, z), Quaternion.identity);

        /// <summary>The raw heights of the corners of the wall's cells.</summary>
        private int[] WallHeights() => Enumerable.Range(2, 4).SelectMany(x => new[] { -4, -3 }.Select(z => (int)scene.heightfield.GetRawHeight(x, z))).ToArray();

        [Fact]
        public void TheMenuListsThePartsUnderItsTutorialGateAndThePickedPlanGetsItsBoxPreviewAndHoverRequirements()
        {
            Host.Set(scene.tutorialManager, "steps", new List<TutorialEnum> { TutorialEnum.BLUEPRINT_MENU });
            AimBlueprintAtWallCell();
            Click(MouseButton.Left);
            Assert.True(BuildPartUI.IsOpen && PlayerController.showCursor.Has(ReasonToShowCursor.BUILD_PART_UI));
            Button[] buttons = scene.buildPartUI.GetComponentsInChildren<Button>();
            // Each label is the button's texts joined by a space: the part's name, then its
            // number, 3 for the wall and 4 for the bed.
            Assert.Equal(new[] { "Wall 3", "Bed 4" }, buttons.Select(b => string.Join(" ", b.GetComponentsInChildren<TMP_Text>().Select(t => t.text))));

            // While the menu's tutorial runs only parts made of planks can be picked; picking one ends it.
            Assert.Equal(new[] { false, true }, buttons.Select(b => b.interactable));
            Host.Click(buttons[1]);
            Host.Run(2);
            Assert.False(BuildPartUI.IsOpen || PlayerController.showCursor.Has(ReasonToShowCursor.BUILD_PART_UI));
            Assert.Null(scene.tutorialManager.ActiveTutorial);

            BuildPlanManager.BuildPlan bed = Assert.Single(_created);
            Assert.Equal((1, WallCell), (bed.templateIndex, bed.gridPosition));
            Assert.True(World.box3DManager.TryGetBoxTransform(Box(bed), out Vector3 center, out _));
            Assert.Equal(new Vector3(3f, 14.3f, -3f), center);
            Assert.Equal(1, Previews);
            Assert.Equal(new[] { "4" }, scene.buildPartIcons.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        }

        [Fact]
        public void APlanOverlappingAnotherPlansBlockIsRefused()
        {
            AimBlueprintAtWallCell();
            PickFromMenu(0);
            // The second pick aims at the same cell and is refused as an overlap, so _created and
            // the preview count stay at one.
            PickFromMenu(0);
            Assert.Single(_created);
            Assert.Equal(1, Previews);

            // Shifted by a cell it overlaps; end to end or side by side it does not; a crossing wall overlaps a sixth of its volume.
            Assert.False(Plan(WallCell + new Vector3Int(1, 0, 0), BuildPart.Rotation.Deg0, 10f));
            Assert.True(Plan(WallCell + new Vector3Int(3, 0, 0), BuildPart.Rotation.Deg0, 10f));
            Assert.True(Plan(WallCell + new Vector3Int(0, 0, 1), BuildPart.Rotation.Deg0, 10f));
            Assert.False(Plan(WallCell + new Vector3Int(1, 0, 2), BuildPart.Rotation.Deg90, 10f));
            // The crossing wall shares a sixth of its volume, about 16.7 percent: above the 10
            // percent limit and below 20.
            Assert.True(Plan(WallCell + new Vector3Int(1, 0, 2), BuildPart.Rotation.Deg90, 20f));
            Assert.Equal(4, _created.Count);
        }

        [Fact]
        public void TheMalletConstructsAPlanFromTheLogsInItConsumingThemBuildingThePartAndFlatteningItsCells()
        {
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg0, 10f));
            // One log on each of the wall's three cells, all in the z -4 row.
            RigidTransform[] logs = { Log(2.5f, -3.5f), Log(3.5f, -3.5f), Log(4.5f, -3.5f) };
            // The corners run x 2..5, each with z -4 then -3: x 2 and 3 sit at raw height 56, x 4
            // and 5 at 57.
            Assert.Equal(new[] { 56, 56, 56, 56, 57, 57, 57, 57 }, WallHeights());
            AimAtWall(Key.Digit5);
            Click(MouseButton.Left);

            Assert.All(logs, log => Assert.True(log == null));
            Assert.False(Plans.IsBuildPlanActive(_created[0]));
            Assert.Equal(0, Previews);
            Transform wall = Assert.Single(scene.buildPartManager.transform.Cast<Transform>());
            Assert.Equal(new Vector3(2f, 14f, -4f), wall.position);
            // Flattening lowers the corners at x 4 and 5 from 57 to 56.
            Assert.All(WallHeights(), height => Assert.Equal(56, height));

            // A station part brings its station.
            var stations = new List<LORRIVEXStation>();
            Assert.True(Plans.CreateBuildPlan(1, new Vector3Int(-6, 50, -4), BuildPart.Rotation.Deg0, 10f));
            // _created[1] is this bed plan. Completing it directly needs no logs, and one frame
            // later its station is listed.
            Assert.True(Plans.CompleteBuildPlan(_created[1]));
            Host.Run(1);
            World.box3DManager.GetStations(stations);
            Assert.Contains(stations, station => station.Position == new Vector3(-5f, 13.1f, -3f));
        }

        [Fact]
        public void TooFewLogsInThePlanConstructNothing()
        {
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg0, 10f));
            // The third log, at z -2.5, lies outside the wall's z -4 row, which leaves two of the
            // three logs the menu lists for the wall.
            RigidTransform[] logs = { Log(2.5f, -3.5f), Log(4.5f, -3.5f), Log(3.5f, -2.5f) };
            AimAtWall(Key.Digit5);
            Click(MouseButton.Left);

            Assert.All(logs, log => Assert.True(log != null));
            Assert.True(Plans.IsBuildPlanActive(_created[0]));
            Assert.Empty(scene.buildPartManager.transform.Cast<Transform>());
            // The corner (4, -4) keeps its height of 57, so no flattening took place.
            Assert.Equal(57, scene.heightfield.GetRawHeight(4, -4));
        }

        [Fact]
        public void TheBlueprintsSecondaryRemovesTheAimedPlanFreeingItsBoxAndPreview()
        {
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg0, 10f));
            int box = Box(_created[0]);
            AimAtWall(Key.Digit4);
            Click(MouseButton.Right);

            Assert.False(World.box3DManager.HasShape(box));
            Assert.Equal(0, Previews);
            // Planning again on the same cell succeeds, so the removed plan's block no longer
            // counts as an overlap.
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg0, 10f));
        }

        [Fact]
        public void RTurnsTheNextPlanAQuarterTurnAndEndsTheRotateTutorial()
        {
            Host.Set(scene.tutorialManager, "steps", new List<TutorialEnum> { TutorialEnum.BLUEPRINT_ROTATE });
            AimBlueprintAtWallCell();
            Host.Press(Key.R);
            Host.Run(1);
            Host.Release(Key.R);
            Host.Run(1);
            Assert.Null(scene.tutorialManager.ActiveTutorial);

            PickFromMenu(0);
            Assert.Equal(BuildPart.Rotation.Deg90, Assert.Single(_created).rotation);
        }

        [Fact]
        public void ABuiltWallIsABlockInTheWorldThatTheShovelDoesNotDigAt()
        {
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg0, 10f));
            // Completion needs no logs here and, as the final assert shows, leaves the wall's
            // corners flattened at 56.
            Assert.True(Plans.CompleteBuildPlan(_created[0]));
            // The centre of the default 1920 by 1080 screen, (960, 540).
            Host.SetMousePosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            AimWith(Key.Digit2, new Vector3(3.5f, 15.2f, -4.6f), new Vector3(3.5f, 14f, -3.2f));
            // The hand's last world hit, asked for with 2f, must carry a block id, so the aim
            // lands on the built wall and not on the ground.
            Assert.True(scene.handService.TryGetLastWorldHit(2f, out World.HitInfo hit) && hit.blockId.HasValue);

            Click(MouseButton.Left);
            Host.Run(2);
            // No corner changed, so the shovel dug nothing at the block.
            Assert.All(WallHeights(), height => Assert.Equal(56, height));
        }

        [Fact]
        public void ABuiltBedPartAndAPlanComeBackWhenAFreshSceneLoadsTheSave()
        {
            Assert.True(Plans.CreateBuildPlan(1, new Vector3Int(-6, 50, -4), BuildPart.Rotation.Deg0, 10f));
            Assert.True(Plans.CompleteBuildPlan(_created[0]));
            Assert.True(Plan(WallCell, BuildPart.Rotation.Deg90, 10f));
            Host.Run(1);
            Assert.True(SaveOrLoad(save: true));

            // Host.Reset drops queued input and restores host state such as the screen size before
            // the fresh scene is built and given three frames.
            Host.Reset();
            Example.SceneBuilder fresh = Example.SceneBuilder.Build();
            Host.Run(3);
            // This stays null until the load callback runs; Assert.True fails on null as well as
            // on false.
            bool? loaded = null;
            fresh.worldSerializer.Load("slot", ok => loaded = ok);
            Host.Run(5);
            Assert.True(loaded);
            var stations = new List<LORRIVEXStation>();
            World.box3DManager.GetStations(stations);
            Assert.Contains(stations, station => station.Position == new Vector3(-5f, 13.1f, -3f));
            // Only the wall plan is still active; the completed bed comes back as its station.
            BuildPlanManager.BuildPlan wall = Assert.Single(fresh.buildPlanManager.ActiveBuildPlans);
            Assert.Equal((0, WallCell, BuildPart.Rotation.Deg90), (wall.templateIndex, wall.gridPosition, wall.rotation));
        }
    }
}
