/*
 * Drives command mode through the scene: children following the player, attack targets splitting
 * and handing back workers, the ownership ledger, pickup selection outlines and go-to commands.
 * The private follow, attack and pickup controllers are read by field name through Host.Get, so
 * renaming those fields breaks the tests. Each test starts the game and then advances frames with
 * Host.Run so queued changes take effect. Assertions read state on several sides: look targets
 * from the sight behaviour, the follow flow-field request, screen icons and the GPU combat groups.
 */
using System.Collections.Generic;
using System.Linq;
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CommandTests : SceneTest
    {
        private LORRIVEXManager Lorrivex => scene.lorrivex;
        /// <summary>
        /// Both properties look up the private field on every access, so each read sees the
        /// controller currently held by command mode.
        /// </summary>
        private FollowController Follow => Host.Get<FollowController>(scene.commandMode, "_follow");
        private AttackCommandController Attack => Host.Get<AttackCommandController>(scene.commandMode, "_attack");

        /// <summary>
        /// One entry per child, in the order Children() returns them; an entry is null when the
        /// child has no look target.
        /// </summary>
        private Handle?[] LookTargets() => Children().Select(child => scene.sightBehavior.GetLookTarget(child)).ToArray();

        [Fact]
        public void IdleChildrenFollowThePlayer()
        {
            StartGame();
            Handle player = scene.playerController.PossessedHandle;
            FloodPathRequest path = Follow.FollowFlowFieldRequest;
            Assert.True(Follow.IsFollowing);
            foreach (Handle child in Children())
            {
                // Every child must be looking at the player, be an agent of the follow request and
                // show the FOLLOWING icon.
                Assert.Equal(player, scene.sightBehavior.GetLookTarget(child));
                Assert.True(path.Contains(child));
                Assert.Equal(ScreenIcon.FOLLOWING, World.lorrivexUtilities.GetScreenIcon(child));
            }

            // Moves the player and spawns a new child from the child template. After one frame the
            // follow request targets the new spot, and the newborn joins it and looks at the
            // player, bringing the agent count to 7.
            var destination = new Vector3(20.5f, 14f, -3.5f);
            Lorrivex.SetInstanceMatrix(player, Matrix4x4.TRS(destination, Quaternion.identity, Vector3.one));
            Handle born = Lorrivex.CreateInstance(Matrix4x4.identity, Lorrivex.GetTemplateIndex(scene.childTemplate), null);
            Host.Run(1);
            Assert.Equal(destination, path.Destination);
            Assert.Equal(player, scene.sightBehavior.GetLookTarget(born));
            Assert.Equal(7, path.AgentCount);
        }

        /// <summary>What the hand gives when the player long-presses on <paramref name="target"/>, then lets go.</summary>
        private void SelectAttackTarget(Handle target)
        {
            // Column 3 of the instance matrix is its translation, which gives the target's
            // position; .Value assumes the target still has a matrix.
            Attack.BeginContinuousSelection(target, (Vector3)Lorrivex.GetInstanceMatrixImmediate(target).Value.GetColumn(3));
            Attack.StopContinuousSelection();
            Host.Run(1);
        }

        /// <summary>
        /// Compares each lifted Handle? with the target, so children with no look target never
        /// count.
        /// </summary>
        private int LookingAt(Handle target) => LookTargets().Count(look => look == target);

        [Fact]
        public void TwoTargetsSplitSixWorkersThreeAndThree()
        {
            StartGame();
            Handle[] hostiles = scene.hostileCreatures.handles;
            // The first target takes all six workers; selecting a second target then splits them
            // three and three.
            SelectAttackTarget(hostiles[0]);
            Assert.Equal(6, LookingAt(hostiles[0]));

            SelectAttackTarget(hostiles[1]);
            Assert.Equal(3, LookingAt(hostiles[0]));
            Assert.Equal(3, LookingAt(hostiles[1]));

            // The GPU fights with one group per target: its attackers' physical indices and their faction.
            var physicalIndices = new List<uint>();
            var groupSizes = new List<int>();
            // The visitor returns true and calls back once per active group with its index buffer,
            // count and faction. GetData copies the first count entries of each buffer.
            Assert.True(scene.smartCombat.VisitActiveCombatGroups((buffer, count, faction) =>
            {
                Assert.Equal(Faction.PLAYER, faction);
                var indices = new uint[count];
                buffer.GetData(indices, 0, 0, count);
                physicalIndices.AddRange(indices);
                groupSizes.Add(count);
            }));
            Assert.Equal(new[] { 3, 3 }, groupSizes);
            // The sorted physical indices of all children must equal the sorted indices gathered
            // from the groups, so each child sits in exactly one group and none appears twice.
            Assert.Equal(Children().Select(child => (uint)Lorrivex.ResolveHandle(child)).OrderBy(i => i), physicalIndices.OrderBy(i => i));
            Assert.All(Children(), child => Assert.Equal(ScreenIcon.ATTACKING, World.lorrivexUtilities.GetScreenIcon(child)));
            // Attacking children are taken out of the follow request.
            Assert.Equal(0, Follow.FollowFlowFieldRequest.AgentCount);
        }

        [Fact]
        public void ATargetsDeathHandsItsWorkersToTheOtherTargetAndTheLastsToFollowing()
        {
            StartGame();
            Handle[] hostiles = scene.hostileCreatures.handles;
            SelectAttackTarget(hostiles[0]);
            SelectAttackTarget(hostiles[1]);

            // Deleting target 0 gives its three workers to target 1, which leaves one active
            // target holding all six combat sources.
            Lorrivex.DeleteInstance(hostiles[0]);
            Host.Run(1);
            Assert.Equal(6, LookingAt(hostiles[1]));
            Assert.Equal(1, Attack.ActiveTargetCount);
            Assert.Equal(6, scene.smartCombat.ActiveSourceCount);

            // Once the last target is gone, every worker returns to following the player.
            Lorrivex.DeleteInstance(hostiles[1]);
            Host.Run(1);
            Assert.Equal(6, LookingAt(scene.playerController.PossessedHandle));
            Assert.Equal(6, Follow.FollowFlowFieldRequest.AgentCount);
        }

        [Fact]
        public void TogglingATargetOffReleasesItsWorkers()
        {
            StartGame();
            Handle target = scene.hostileCreatures.handles[2];
            SelectAttackTarget(target);
            Assert.Equal(6, LookingAt(target));

            // Selecting the same target again toggles it off: the controller goes idle, combat
            // sources drop to zero and position tracking for the target stops.
            SelectAttackTarget(target);
            Assert.False(Attack.IsBusy);
            Assert.Equal(0, scene.smartCombat.ActiveSourceCount);
            Assert.Equal(6, LookingAt(scene.playerController.PossessedHandle));
            Assert.Equal(6, Follow.FollowFlowFieldRequest.AgentCount);
            Assert.False(IsPositionTracked(target));

            // A station or pickup command cancels the attack and stops tracking its targets.
            SelectAttackTarget(target);
            Assert.True(IsPositionTracked(target));
            // Tracking stops at once on cancel. Look targets only change back after the next frame
            // runs.
            Attack.CancelForExclusiveCommand();
            Assert.False(IsPositionTracked(target));
            Host.Run(1);
            Assert.Equal(6, LookingAt(scene.playerController.PossessedHandle));
        }

        [Fact]
        public void AFollowSessionStoppedByADeathLetsGoOfAHeldChild()
        {
            StartGame();
            Handle[] children = Children();
            // Child 0 is locked by the ownership service, and child 1 is deleted, which ends the
            // follow session. The held child is then dropped from the request and its icon
            // cleared, leaving 4 agents.
            World.commandOwnershipService.SetLocked(children[0], true);
            Lorrivex.DeleteInstance(children[1]);
            Host.Run(1);
            Assert.False(Follow.FollowFlowFieldRequest.Contains(children[0]));
            Assert.Equal(ScreenIcon.NONE, World.lorrivexUtilities.GetScreenIcon(children[0]));
            Assert.Equal(4, Follow.FollowFlowFieldRequest.AgentCount);
        }

        [Fact]
        public void AGroupThatWaitsForAgentsIsReadyWhenTheyAreAdded()
        {
            StartGame();
            // Following is stopped first, so the children are free to join the new group.
            Follow.StopFollowing(false);
            int ready = 0;
            // With deferReadyUntilAgents set, the ready callback does not fire at creation. It
            // fires exactly once, when AddAgents returns a non-empty result.
            CommandAgentGroup group = CommandAgentGroup.Create(CommandOwnershipKind.Station, null,
                scene.playerController.PossessedHandle, _ => ready++, null, true, deferReadyUntilAgents: true);
            Assert.Equal(0, ready);
            Assert.NotEmpty(group.AddAgents(Children()));
            Assert.Equal(1, ready);
        }

        /// <summary>
        /// Reads the fake manager's private map as a non-generic IDictionary, so the test doesn't
        /// need its key or value types, and checks for the handle's stable index.
        /// </summary>
        private bool IsPositionTracked(Handle handle) =>
            Host.Get<System.Collections.IDictionary>(World.fakeLORRIVEXManager, "_trackedByStableIndex").Contains(handle.stableIndex);

        [Fact]
        public void TheLedgerRefusesASecondOwnerAndFreesAHandleItsOwnerReleases()
        {
            StartGame();
            CommandOwnershipService ownership = World.commandOwnershipService;
            Follow.StopFollowing(false);
            Handle[] children = Children();
            Handle[] first = { children[0], children[1] };

            // The station takes children 0 and 1. An attack asking for children 1 and 2 is refused
            // as a whole, and child 2 stays free, as the count of 4 shows.
            Assert.True(ownership.TryAcquire(CommandOwnershipKind.Station, first, true, out CommandOwnershipToken station));
            Assert.False(ownership.TryAcquire(CommandOwnershipKind.Attack, new[] { children[1], children[2] }, true, out _));
            // The && short-circuits: if the empty acquire fails, TryAdd is never called. Either
            // way, child 0 cannot be added to a second owner.
            Assert.False(ownership.TryAcquireEmpty(CommandOwnershipKind.Attack, true, out CommandOwnershipToken attack)
                         && ownership.TryAdd(attack, new[] { children[0] }));
            Assert.Equal(4, ownership.AvailableWorkerCount);
            Assert.DoesNotContain(children[0], ownership.FindAvailableWorkers(6));

            // Releasing returns true the first time and false for a repeated release of the same
            // token; the freed pair can then be taken by a different kind.
            Assert.True(ownership.ReleaseCommandOwnership(station));
            Assert.False(ownership.ReleaseCommandOwnership(station));
            Assert.Equal(6, ownership.AvailableWorkerCount);
            Assert.True(ownership.TryAcquire(CommandOwnershipKind.Attack, first, true, out CommandOwnershipToken again));

            CommandOwnershipToken deleted = null;
            // Deleting an owned handle raises the event with the token that owns it. That token
            // then holds only child 0's stable index.
            ownership.onOwnedHandlesDeleted += token => deleted = token;
            Lorrivex.DeleteInstance(children[1]);
            Assert.Same(again, deleted);
            Assert.Equal(new ushort[] { children[0].stableIndex }, again.StableIndices);
        }

        [Fact]
        public void ASelectedItemIsOutlinedInTheSelectionColourUntilItIsDeselected()
        {
            StartGame();
            // The RigidTransform sits on the root object and the SkinnedMeshRenderer on a child
            // object; the outline is looked up on that child renderer.
            var item = new GameObject("Log");
            RigidTransform rigid = item.AddComponent<RigidTransform>();
            var mesh = new GameObject("LogMesh");
            mesh.transform.SetParent(item.transform);
            Renderer renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            var pickups = Host.Get<PickupWorkerScheduler>(scene.commandMode, "_pickups");

            // Toggling once outlines the renderer in command mode's selectionColor; toggling again
            // removes the outline.
            pickups.ToggleSelectedRigid(rigid);
            Assert.True(scene.outlineManager.TryGetOutline(renderer, out Color color, out _));
            Assert.Equal(Host.Get<Color>(scene.commandMode, "selectionColor"), color);

            pickups.ToggleSelectedRigid(rigid);
            Assert.False(scene.outlineManager.TryGetOutline(renderer, out _, out _));
        }

        [Fact]
        public void AGoToReportsEachArrivalOnceThenCompletesAndTheFirstResultWins()
        {
            // Set before StartGame so that following takes the only flow-field slot. Stopping it
            // frees the slot for the go-to.
            Host.Set(scene.navManager, "flowFieldSlotCount", 1);
            StartGame();
            Assert.False(scene.navManager.HasAvailableFlowFieldSlot);
            Follow.StopFollowing(false);
            Assert.True(scene.navManager.HasAvailableFlowFieldSlot);
            var probe = new GameObject("GoToProbe").AddComponent<GoToProbe>();
            Handle[] agents = Children().Take(2).ToArray();
            var destination = new Vector3(-20.5f, 10f, -20.5f);
            var results = new List<string>();

            LORRIVEXGoToAndAct.Command command = probe.Go(agents, destination);
            command.onComplete += () => results.Add("complete");
            command.onFail += reason => results.Add(reason.ToString());
            Assert.False(scene.navManager.HasAvailableFlowFieldSlot);
            // While the first command holds the only slot, a second go-to with the same agents
            // comes back inactive.
            Assert.False(probe.IsCommandActive(probe.Go(agents, destination)));
            Assert.Equal(ScreenIcon.DELIVERING, World.lorrivexUtilities.GetScreenIcon(agents[0]));

            // Agent 0 is placed offset by (1, 0, -1) from the destination and still counts as
            // arrived. After two frames only it is recorded, and no result has fired.
            Lorrivex.SetInstanceMatrix(agents[0], Matrix4x4.TRS(destination + new Vector3(1f, 0f, -1f), Quaternion.identity, Vector3.one));
            Host.Run(2);
            Assert.Equal(new[] { agents[0] }, probe.arrivals);
            Assert.Empty(results);

            // With both agents arrived, the probe's override queues a complete and then a fail.
            // Only "complete" reaches the results, so the first queued result wins. The command
            // ends, the slot is freed and the icon is cleared.
            Lorrivex.SetInstanceMatrix(agents[1], Matrix4x4.TRS(destination, Quaternion.identity, Vector3.one));
            Host.Run(2);
            Assert.Equal(agents, probe.arrivals);
            Assert.Equal(new[] { "complete" }, results);
            Assert.False(probe.IsCommandActive(command));
            Assert.True(scene.navManager.HasAvailableFlowFieldSlot);
            Assert.Equal(ScreenIcon.NONE, World.lorrivexUtilities.GetScreenIcon(agents[0]));

            // A command whose only agent is deleted fails with Interrupted, appended after the
            // earlier "complete".
            LORRIVEXGoToAndAct.Command orphan = probe.Go(new[] { agents[0] }, destination);
            orphan.onFail += reason => results.Add(reason.ToString());
            Lorrivex.DeleteInstance(agents[0]);
            Host.Run(1);
            Assert.Equal(new[] { "complete", "Interrupted" }, results);
        }

        /// <summary>A go-to behaviour that records arrivals and, on the arrival of all, queues a complete and then a fail.</summary>
        private sealed class GoToProbe : LORRIVEXGoToAndAct
        {
            /// <summary>
            /// Filled in arrival order by the override below.
            /// </summary>
            public readonly List<Handle> arrivals = new List<Handle>();

            /// <summary>
            /// Starts a go-to whose agents show the DELIVERING icon.
            /// </summary>
            public Command Go(Handle[] agents, Vector3 destination) => BeginGoTo(agents, 1, destination, 1, ScreenIcon.DELIVERING);

            protected override void OnAgentReachedDestination(Command command, Handle agentHandle) => arrivals.Add(agentHandle);

            protected override void OnAllAgentsReachedDestination(Command command, FloodPathRequest request)
            {
                base.OnAllAgentsReachedDestination(command, request);
                // Queued after the base completion, so the test can check that a later result is
                // ignored.
                QueueFail(command, FailReason.Interrupted);
            }
        }
    }
}
