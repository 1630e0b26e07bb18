/*
 * Checks the bed station that children are sent to by a command, arrive at, sleep in and leave.
 * The helpers place the player in front of the bed and right-click to command. They stand in for
 * walking by setting an arriving child's matrix beside the bed and stepping a frame. Tests then
 * read station slots, the player faction's sleeping count, collision flags, animation state and
 * the follow request. Some values come from private fields read through Host.Get by name, so
 * renaming those fields breaks the helpers.
 */
using System.Linq;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    public class StationTests : SceneTest
    {
        private LORRIVEXManager Lorrivex => scene.lorrivex;
        private LORRIVEXStation Bed => scene.bedStation.Station;
        /// <summary>
        /// Read from the command mode's private _follow field; the tests use it to see which
        /// children are still in the follow request.
        /// </summary>
        private FollowController Follow => Host.Get<FollowController>(scene.commandMode, "_follow");
        private int Sleeping => scene.stationManager.GetSleepingInstanceCount(Faction.PLAYER);

        /// <summary>
        /// Children sent to the bed are recognised by the DELIVERING screen icon, and an arrival
        /// clears it, so this holds only those still on their way.
        /// </summary>
        private Handle[] OnBedCommand() => Children().Where(c => World.lorrivexUtilities.GetScreenIcon(c) == ScreenIcon.DELIVERING).ToArray();

        /// <summary>
        /// Collision is a bit in the manager's private _flags array, indexed by the child's
        /// physical index rather than its stable handle; a sleeping child has it cleared.
        /// </summary>
        private bool Collides(Handle child) => (Host.Get<InstanceFlags[]>(Lorrivex, "_flags")[Lorrivex.ResolveHandle(child)] & InstanceFlags.Collision) != 0;

        /// <summary>The player steps in front of the bed, on the side <paramref name="side"/> of it, facing it.</summary>
        private void FaceBed(float side)
        {
            Vector3 head = Host.Get<Vector3>(scene.playerController, "headOffset");
            // The head offset is subtracted so the head, not the feet, ends 2.5 units from the bed
            // along z on the given side; the look direction (0, 0, -side) points back at the bed,
            // so side -1 stands at -z looking along +z.
            scene.playerController.TeleportTo(Bed.Position + new Vector3(0f, 0f, 2.5f * side) - head, new Vector3(0f, 0f, -side));
            Host.Run(2);
        }

        /// <summary>The player faces the bed and clicks with command lock (the secondary button); the ghost follows.</summary>
        private void CommandAtBed()
        {
            FaceBed(-1f);
            // The secondary button issues the command, and three frames are stepped after the
            // release before the tests look for sent children.
            Host.PressMouse(MouseButton.Right);
            Host.Run(1);
            Host.ReleaseMouse(MouseButton.Right);
            Host.Run(3);
        }

        /// <summary>Where the GPU would have walked <paramref name="child"/>: beside the bed; it arrives on the next frame.</summary>
        private void WalkToBed(Handle child)
        {
            // The target lies at (0.5, -0.5, -1) from the bed's position; the next frame, stepped
            // with 0.1, sees the child there and counts it as arrived.
            Lorrivex.SetInstanceMatrix(child, Matrix4x4.TRS(Bed.Position + new Vector3(0.5f, -0.5f, -1f), Quaternion.identity, Vector3.one));
            Host.Run(1, 0.1f);
        }

        [Fact]
        public void CommandingAtTheBedSendsAsManyIdleChildrenAsItHasSlotsAndLeavesTheRestFollowing()
        {
            Host.Run(4);
            CommandAtBed();
            Handle[] sent = OnBedCommand();
            // Only as many children as the bed has slots are sent; the rest stay available to the
            // command ownership service.
            Assert.Equal(Bed.SlotCount, sent.Length);
            Assert.Equal(Children().Length - Bed.SlotCount, World.commandOwnershipService.AvailableWorkerCount);

            foreach (Handle child in sent)
            {
                WalkToBed(child);
            }

            Host.Run(1);
            Assert.Equal(Bed.SlotCount, Bed.AssignedCount);
            Assert.True(Follow.IsFollowing);
            // Each child is in the follow request exactly when it was not sent, so following goes
            // on for the unsent ones.
            Assert.All(Children(), child => Assert.Equal(!sent.Contains(child), Follow.FollowFlowFieldRequest.Contains(child)));
        }

        [Fact]
        public void AnArrivalFillsTheSlotRaisesTheSleepingCountAndJumpsIntoTheSlotEvenAfterAnInterruptedJump()
        {
            Host.Run(4);
            CommandAtBed();
            Handle[] sent = OnBedCommand();
            WalkToBed(sent[0]);
            // The first arrival takes slot 0.
            Assert.True(Bed.TryGetSlotIndex(sent[0], out int slot) && slot == 0);
            Assert.Equal(1, Sleeping);
            // The not-sleeping count shown on screen drops by one for the sleeper.
            Assert.Equal(Children().Length - 1, scene.stateDisplayUI.GetAgentsNotSleepingCount());
            Assert.False(Collides(sent[0]));
            Assert.Equal(ScreenIcon.NONE, World.lorrivexUtilities.GetScreenIcon(sent[0]));
            LORRIVEXAnimationManager.InstanceAnimation animation = scene.animationManager.GetInstanceAnimation(sent[0]);
            // A sleeper switches to motion set 1, idle, starting with SLEEP_START; removal later
            // restores motion set 0.
            Assert.Equal((1, true, AnimationEnum.SLEEP_START), (animation.motionSet, animation.motionSetIsIdle, animation.animation));

            // Pulled out in mid-jump, the slot keeps its pose for whoever takes it next, and the freed slot is
            // taken again: the three others fill slots 0 to 2 and the first comes back to slot 3.
            Host.Run(3, 0.1f);
            // After three 0.1 steps the jump into the slot is still under way, so the child's
            // world slot is more than 0.1 from slot 0's resting position.
            Assert.True((Bed.GetWorldSlot(sent[0]).position - SlotPosition(0)).magnitude > 0.1f);
            // Removal from every station restores collision and motion set 0 and lowers the
            // sleeping count at once, without stepping a frame.
            LORRIVEXStation.RemoveInstancesFromAllStations(new[] { sent[0] });
            Assert.Equal(0, Sleeping);
            Assert.True(Collides(sent[0]));
            Assert.Equal(0, scene.animationManager.GetInstanceAnimation(sent[0]).motionSet);

            foreach (Handle child in sent.Skip(1))
            {
                WalkToBed(child);
            }

            Host.Run(10, 0.1f);
            // Slot i holds sent[(i + 1) % 4], so slot 0 gets sent[1] and slot 3 gets sent[0],
            // whose matrix was left beside the bed; every occupant ends within 1e-4 of its slot
            // position, including slot 0, whose earlier jump was cut short.
            Assert.Equal(4, Sleeping);
            for (int i = 0; i < Bed.SlotCount; i++)
            {
                Handle child = Bed.GetAssignedHandle(i);
                Assert.Equal(sent[(i + 1) % 4], child);
                Assert.True((SlotPosition(i) - Bed.GetWorldSlot(child).position).magnitude < 1e-4f);
            }
        }

        /// <summary>
        /// A slot's resting world position is the bed's position plus its template slot offset
        /// rotated by the bed's rotation.
        /// </summary>
        private Vector3 SlotPosition(int slot) => Bed.Position + Bed.Rotation * scene.bedStationTemplate.slots[slot].position;

        [Fact]
        public void ASleepEmptiesTheStationsAndTheCount()
        {
            Host.Run(4);
            CommandAtBed();
            Handle[] sent = OnBedCommand();
            foreach (Handle child in sent)
            {
                WalkToBed(child);
            }

            Assert.Equal(4, Sleeping);
            // From the other side the player uses the bed with the primary hand action, and the
            // yes button is clicked twice, one 0.1 step apart.
            FaceBed(1f);
            scene.handService.UseHandPrimary(true);
            Host.Click(scene.promptYesButton);
            Host.Step(0.1f);
            Host.Click(scene.promptYesButton);
            // 230 steps of 0.1 carry the sleep through to day 2; afterwards every assignment is
            // gone and each sleeper is back to collision, motion set 0 and the follow request.
            Host.Run(230, 0.1f);
            Assert.Equal(2, scene.dayManager.Day);

            Assert.Equal(0, Bed.AssignedCount);
            Assert.Equal(0, Sleeping);
            Assert.All(sent, child => Assert.True(Collides(child) && scene.animationManager.GetInstanceAnimation(child).motionSet == 0));
            Assert.All(sent, child => Assert.True(Follow.FollowFlowFieldRequest.Contains(child)));
        }

        [Fact]
        public void AChildThatIsAlreadyAssignedIsNotClaimedTwice()
        {
            Host.Run(4);
            Handle[] children = Children();
            // With slots 0 and 1 already filled directly, a command sends only two children, the
            // next two in stable order, children[2] and children[3].
            Bed.AddInstance(children[0], 0);
            Bed.AddInstance(children[1], 1);
            CommandAtBed();
            Handle[] sent = OnBedCommand();
            Assert.Equal(children.Skip(2).Take(2), sent);
            // A second command claims no child twice and sends none new, so the sent set is
            // unchanged.
            CommandAtBed();
            Assert.Equal(sent, OnBedCommand());

            // A sent child that another station took before it arrived leaves the free slot to the next.
            var seat = new LORRIVEXStation(new Vector3(-20f, 10f, -20f), Quaternion.identity, scene.bedStationTemplate);
            // sent[0] is assigned to another station before it reaches the bed, so on arrival it
            // takes no bed slot, and sent[1] takes slot 2, the first free one.
            seat.AddInstance(sent[0], 0);
            WalkToBed(sent[0]);
            WalkToBed(sent[1]);
            Assert.False(Bed.TryGetSlotIndex(sent[0], out _));
            Assert.True(Bed.TryGetSlotIndex(sent[1], out int slot) && slot == 2);
        }

        [Fact]
        public void StationAssignmentsAreSavedAndLoadedAndASaveNamingARemovedStationIsRefused()
        {
            Host.Run(4);
            Handle[] children = Children();
            // Slots are given out of order, 2 and then 0, so the load check shows each child
            // returns to its own slot.
            Bed.AddInstance(children[0], 2);
            Bed.AddInstance(children[1], 0);
            Assert.True(SaveOrLoad(save: true));
            // Stopping all stations empties the bed before loading, so the checks after the load
            // see only what the save restored.
            scene.commandMode.StopAllLORRIVEXStations();
            Assert.Equal(0, Sleeping);

            Assert.True(SaveOrLoad(save: false));
            Assert.Equal(children[0], Bed.GetAssignedHandle(2));
            Assert.Equal(children[1], Bed.GetAssignedHandle(0));
            Assert.Equal(2, Sleeping);
            Assert.False(Collides(children[0]));

            // Removing the bed removes its station and its box; a save that names it can no longer be loaded.
            LORRIVEXStation bed = Bed;
            // Destroying the bed object disposes its station after one frame and removes it from
            // the box manager; a load naming it then fails and changes nothing, with sleeping at 0
            // and children[0] still colliding.
            Object.Destroy(scene.bedStation);
            Host.Run(1);
            Assert.True(bed.IsDisposed);
            Assert.Equal(0, Sleeping);
            var stations = new System.Collections.Generic.List<LORRIVEXStation>();
            World.box3DManager.GetStations(stations);
            Assert.Empty(stations);
            Assert.False(SaveOrLoad(save: false));
            Assert.Equal(0, Sleeping);
            Assert.True(Collides(children[0]));
        }

        [Fact]
        public void UsingTheBedWhileChildrenWalkToItAsksToSleepAndNeverTakesTheGhost()
        {
            Host.Run(4);
            CommandAtBed();
            Assert.NotEmpty(OnBedCommand());
            // Pressing the primary button at the bed while children walk to it opens the sleep
            // prompt instead of picking up the ghost, so the hand carries nothing.
            Host.PressMouse(MouseButton.Left);
            Host.Run(1);
            Assert.False(scene.handService.IsHandCarrying);
            Assert.True(scene.promptUI.IsShowing);
            Assert.Equal("Still early in the day, sleep?", scene.promptText.text);

            // Once its LogicObject is destroyed, the bed gives the hand's world hit no
            // interactivity data.
            Object.Destroy(scene.bed.GetComponent<LogicObject>());
            Host.Run(2);
            Assert.Null(scene.handService.LastWorldHit.interactivityData);
        }

        [Fact]
        public void AChildInTheHandLeavesItsBedSlotAndNoCommandSendsIt()
        {
            Host.Run(4);
            CommandAtBed();
            Handle[] sent = OnBedCommand();
            WalkToBed(sent[0]);
            Assert.Equal(1, Sleeping);

            Vector3 eye = Bed.GetWorldSlot(sent[0]).position + Vector3.up * 2f;
            // The player's head is placed 2 units above the sleeper's slot, looking straight down
            // at it.
            scene.playerController.TeleportTo(eye - Host.Get<Vector3>(scene.playerController, "headOffset"), Vector3.down);
            Host.Run(2);
            scene.handService.UseHandPrimary(true);
            // A press and release of the primary hand action puts the sleeper in hand slot 0,
            // which frees its bed slot and clears the sleeping count.
            scene.handService.UseHandPrimary(false);
            Assert.True(scene.handService.TryGetWorldCarryAssignment(0, out HandService.WorldCarryAssignment held) && held.handle == sent[0]);
            Assert.Equal(0, Sleeping);
            Assert.False(Bed.TryGetSlotIndex(sent[0], out _));
            // After the pick-up no child shows the delivering icon.
            Assert.Empty(OnBedCommand());

            CommandAtBed();
            // A new command fills every slot again but never sends the held child.
            Assert.Equal(Bed.SlotCount, OnBedCommand().Length);
            Assert.DoesNotContain(sent[0], OnBedCommand());
        }
    }
}
