/*
 * Drives Wolf Mama, creature naming, the face and voice, command ownership and the fake creature
 * manager in a running scene. Most tests advance frames with Host.Run and then assert on game
 * state. Private fields such as _flags, _timer, _scanTimer and the GPU query buffers are read or
 * set by name through Host.Get and Host.Set, so renaming them breaks these tests. StartWithWolf
 * runs four frames, gets her handle and checks it uses the wolf template. Where the GPU would
 * answer, tests write buffers or move instances themselves.
 */
using System.Linq;
using LORRIVEX;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MouseButton = StandIn.MouseButton;

namespace Tests
{
    public class WolfNamesFaceTests : SceneTest
    {
        private LORRIVEXManager Lorrivex => scene.lorrivex;
        private WolfMama Wolf => scene.wolfMama;

        /// <summary>
        /// Four frames give Wolf Mama time to get a handle, which is then checked to use the wolf
        /// template.
        /// </summary>
        private Handle StartWithWolf()
        {
            Host.Run(4);
            Assert.True(Wolf.TryGetHandle(out Handle wolf));
            Assert.Same(scene.wolfTemplate, Lorrivex.GetTemplateFromHandle(wolf));
            return wolf;
        }

        /// <summary>
        /// Resolves the handle to its slot index and reads that slot's flags from the manager's
        /// private _flags array. A nonzero Movement bit means the instance may move.
        /// </summary>
        private bool CanMove(Handle handle) => (Host.Get<InstanceFlags[]>(Lorrivex, "_flags")[Lorrivex.ResolveHandle(handle)] & InstanceFlags.Movement) != 0;

        [Fact]
        public void WolfMamasMovementFlagFollowsHerMovementAlpha()
        {
            Handle wolf = StartWithWolf();
            Assert.Equal(1f, Wolf.MovementAlpha);
            Assert.True(CanMove(wolf));

            // An idle animation eases her to a stop; the flag goes once she is below half.
            Host.Set(Wolf.GetComponent<WolfMamaIdleBehaviors>(), "_timer", 0f);
            Host.Run(4);
            // Four frames in, she is easing down but still above half, so she keeps the movement
            // flag.
            Assert.InRange(Wolf.MovementAlpha, 0.51f, 0.99f);
            Assert.True(CanMove(wolf));
            Host.Run(30);
            // Thirty more frames bring her alpha to 0, and the flag is cleared.
            Assert.Equal(0f, Wolf.MovementAlpha);
            Assert.False(CanMove(wolf));

            Wolf.GetComponent<WolfMamaIdleBehaviors>().CancelIdleAnimation();
            Host.Run(30);
            // Cancelling the idle animation eases her back up to 1 within thirty frames, and the
            // flag returns.
            Assert.Equal(1f, Wolf.MovementAlpha);
            Assert.True(CanMove(wolf));
        }

        [Fact]
        public void AScareWithNoCombatGroupDoesNotBlockLaterScans()
        {
            StartWithWolf();
            WolfMamaProtectBehavior protect = scene.wolfProtect;
            Wolf.PlayAnimation("standing_scare", BodyState.STANDING);
            int frames = 0;
            // Counts the frames until the roar's audio group object appears. The lookup happens
            // before the increment, so frames equals the number of Run calls, or 61 if no roar
            // ever appears.
            while (GameObject.Find("AudioGroup Roar") == null && frames++ < 60)
            {
                Host.Run(1);
            }

            // Her scare animation's event roared and asked for the scare scan, which finds no attacker group.
            Assert.InRange(frames, 30, 40);
            Assert.True(Host.Get<bool>(protect, "_scareScanRequested"));
            Host.Run(1);
            // One frame processes the requested scan and clears the request.
            Assert.False(Host.Get<bool>(protect, "_scareScanRequested"));
            float timer = Host.Get<float>(protect, "_scanTimer");
            Host.Run(40);
            // The scan timer still moves forty frames later, so the scan that found no group did
            // not stop later scans.
            Assert.NotEqual(timer, Host.Get<float>(protect, "_scanTimer"));
        }

        [Fact]
        public void MoveUnassignedAgentsToSendsOnlyTheChildrenWithoutACommand()
        {
            Handle wolf = StartWithWolf();
            CommandOwnershipService ownership = World.commandOwnershipService;
            // int.MaxValue as the limit returns every available worker, which here is all the
            // scene's children.
            Handle[] children = ownership.FindAvailableWorkers(int.MaxValue);
            Assert.Equal(Example.SceneBuilder.ChildCountStart, children.Length);
            // The follow sessions are stopped first, before the ownership checks below.
            Host.Get<FollowController>(scene.commandMode, "_follow").StopAvailableFollowSessions();
            // Only the first child gets a Station command, so it alone should stay out of the
            // move.
            Assert.True(ownership.TryAcquire(CommandOwnershipKind.Station, new[] { children[0] }, true, out _));
            Host.Run(1);

            Vector3 at = Wolf.transform.position;
            scene.commandMode.MoveUnassignedAgentsTo(wolf, at, 3f);
            Host.Run(1);
            Handle[] sent = children.Skip(1).ToArray();
            // Each child sent to her looks at the wolf's handle while moving, and the stationed
            // child does not.
            Assert.All(sent, child => Assert.Equal(wolf, scene.sightBehavior.GetLookTarget(child)));
            Assert.NotEqual(wolf, scene.sightBehavior.GetLookTarget(children[0]));
            // The move acquires all the remaining children, so no worker is left available.
            Assert.Equal(0, ownership.AvailableWorkerCount);

            // Where the GPU walks them: once all are at her, they are free again and follow the player.
            foreach (Handle child in sent)
            {
                // Puts each child one metre to the +x side of her, within the move's target area.
                Lorrivex.SetInstanceMatrix(child, Matrix4x4.Translate(at + Vector3.right));
            }

            Host.Run(2);
            // Once arrived, they look at the player's possessed handle again and are all available
            // once more.
            Assert.All(sent, child => Assert.Equal(scene.playerController.PossessedHandle, scene.sightBehavior.GetLookTarget(child)));
            Assert.Equal(sent.Length, ownership.AvailableWorkerCount);
        }

        [Fact]
        public void ANameGivenWithTheHeadpatToolIsShownWhenHoveredSavedLoadedAndDropsWithItsCreature()
        {
            Host.Run(3);
            Transform view = scene.mainCamera.transform;
            // Spawns a child two metres in front of the camera, where a centred click reaches it.
            Handle child = Lorrivex.CreateInstance(Matrix4x4.Translate(view.position + view.forward * 2f), Lorrivex.GetTemplateIndex(scene.childTemplate), null);
            Host.Run(1);
            // Collects the text of every label under the names container, inactive ones included,
            // that is not empty.
            string[] Labels() => scene.namesContainer.GetComponentsInChildren<TMP_Text>(true).Select(label => label.text).Where(text => text != "").ToArray();

            // Grab it, then the headpat tool's Primary opens the name field for the creature in the hand.
            Click(MouseButton.Left);
            Assert.True(scene.handService.TryGetWorldCarryAssignment(0, out HandService.WorldCarryAssignment held) && held.handle == child);
            Assert.False(scene.namingFieldContainer.activeSelf);
            // Digit3 selects the headpat tool, whose left click opens the naming field for the
            // carried creature.
            Tap(Key.Digit3);
            Click(MouseButton.Left);
            Assert.True(scene.namingFieldContainer.activeSelf);
            Host.Focus(scene.namingField);
            Host.TypeText(scene.namingField, " Pip ");
            Host.Submit(scene.namingField);
            Host.Run(1);
            Assert.True(scene.names.TryGetName(child, out string name));
            // The typed " Pip " is stored trimmed as "Pip".
            Assert.Equal("Pip", name);
            // No label shows while the creature is in the hand.
            Assert.Empty(Labels());

            // Out of the hand it is hovered again, and its label shows.
            Click(MouseButton.Left);
            Assert.False(scene.namingFieldContainer.activeSelf);
            Tap(Key.Digit1);
            // With the axe selected, a click drops the carried creature, which is then hovered and
            // shows its label.
            Click(MouseButton.Left);
            Assert.False(scene.handService.IsHandCarrying);
            Assert.Equal(new[] { "Pip" }, Labels());

            // done stays null until the callback runs, which tells a callback that never ran apart
            // from one that reported failure.
            bool? done = null;
            scene.worldSerializer.Save("names", ok => done = ok);
            Host.Run(3);
            Assert.True(done);
            // Renaming after the save shows that the load restores the saved name.
            scene.names.SetName(child, "Other");
            done = null;
            scene.worldSerializer.Load("names", ok => done = ok);
            Host.Run(3);
            Assert.True(done);
            Assert.True(scene.names.TryGetName(child, out name));
            Assert.Equal("Pip", name);

            Lorrivex.DeleteInstance(child);
            // Deleting the instance drops its name at once, and its label disappears after the
            // next frame.
            Assert.False(scene.names.TryGetName(child, out _));
            Host.Run(1);
            Assert.Empty(Labels());
        }

        [Fact]
        public void AVoiceLinesPhonemesSetTheMouthOverTimeAndTheFaceBlinksAndLooksAtACreature()
        {
            Host.Run(2);
            SkinnedMeshRenderer face = scene.face;
            // Returns the one mouth shape at full weight. Single throws if none or more than one
            // is at 100.
            string Mouth() => new[] { "mouth_closed", "mouth_a", "mouth_o" }.Single(shape => face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex(shape)) == 100f);
            Assert.Equal("mouth_closed", Mouth());

            // Eight phonemes a second over a quarter-second clip: "a", then "o", then the default mouth.
            scene.characterVoice.PlayLine(scene.voiceLine);
            Host.Run(1);
            // After one frame the first phoneme "a" shows as mouth_a.
            Assert.Equal(("a", "mouth_a"), (scene.characterVoice.CurrentPhoneme, Mouth()));
            Host.Run(7);
            // Seven frames later the line has moved on to "o".
            Assert.Equal(("o", "mouth_o"), (scene.characterVoice.CurrentPhoneme, Mouth()));
            Host.Run(10);
            Assert.Null(scene.characterVoice.ActiveLine);
            // Ten more frames end the line, and the mouth returns to closed.
            Assert.Equal("mouth_closed", Mouth());

            // Within seven seconds it blinks, and meanwhile its head turns to a creature's cached position.
            Transform head = scene.faceAnimations.transform.Find("Head");
            // The creature is spawned 3 m along +x and 5 m along +z from the head, at the same
            // height.
            Vector3 creature = head.position + new Vector3(3f, 0f, 5f);
            Handle target = Lorrivex.CreateInstance(Matrix4x4.Translate(creature), Lorrivex.GetTemplateIndex(scene.childTemplate), null);
            scene.faceAnimations.SetTemporaryLORRIVEXTarget(target, 10f);
            int eyes = face.sharedMesh.GetBlendShapeIndex("eyes_closed");
            bool blinked = false;
            // The eyes_closed weight is sampled every frame for 420 frames, and blinked records
            // whether it ever reached 100.
            for (int i = 0; i < 420; i++)
            {
                Host.Run(1);
                blinked |= face.GetBlendShapeWeight(eyes) == 100f;
            }

            Assert.True(blinked);
            // By the end the head faces the creature to within one degree.
            Assert.True(Vector3.Angle(head.forward, creature - head.position) < 1f);
        }

        [Fact]
        public void AFakeCreatureIsTrackedWhileRegisteredAndAnImmediatePoseMovesIt()
        {
            Handle wolf = StartWithWolf();
            FakeLORRIVEXManager fake = World.fakeLORRIVEXManager;
            Handle made = fake.CreateFakeLORRIVEX(new Vector3(2f, 14f, 2f), Quaternion.Euler(0f, 90f, 0f));
            Assert.True(fake.TryGetPosition(made, out Vector3 position));
            // A 90-degree turn about Y points forward along +x, so the angle to Vector3.right is
            // 0.
            Assert.Equal((new Vector3(2f, 14f, 2f), 0f), (position, Vector3.Angle(Vector3.right, fake.GetForward(made))));

            // Another component's registration and release leave the fake creature the manager made tracked.
            Assert.True(fake.RegisterHandle(made));
            fake.UnregisterHandle(made);
            Assert.True(fake.TryGetPosition(made, out _));

            // A creature registered twice is tracked until it is unregistered twice; only a tracked one takes a pose.
            Handle child = World.commandOwnershipService.FindAvailableWorkers(1)[0];
            Vector3 pose = new Vector3(-3f, 12f, 4f);
            // The child is not registered yet, so the pose is refused.
            Assert.False(fake.SetImmediatePose(child, pose, Vector3.back, Vector3.up));
            Assert.True(fake.RegisterHandle(child) && fake.RegisterHandle(child));
            // Registration alone gives no position yet, since none has been tracked for the child.
            Assert.False(fake.TryGetPosition(child, out _));
            Assert.True(fake.SetImmediatePose(child, pose, Vector3.back * 2f, Vector3.up));
            Host.Run(5);
            // The forward passed in as Vector3.back * 2 is stored normalized, as Vector3.back.
            Assert.Equal((pose, Vector3.back), (fake.GetPosition(child), fake.GetForward(child)));
            fake.UnregisterHandle(child);
            // The first unregister only lowers the count, so the child stays tracked; the second
            // removes it.
            Assert.True(fake.TryGetPosition(child, out _));
            fake.UnregisterHandle(child);
            Assert.False(fake.TryGetPosition(child, out _));

            // Wolf Mama's body stands where her instance is tracked; a deleted fake creature is gone.
            Assert.True(fake.SetImmediatePose(wolf, pose, Vector3.forward, Vector3.up));
            Host.Run(1);
            // A pose set on the wolf's handle moves her GameObject to the same point.
            Assert.Equal(pose, Wolf.transform.position);
            fake.DeleteFakeLORRIVEX(made);
            Assert.False(Lorrivex.IsHandleValid(made) || fake.TryGetPosition(made, out _));
        }

        [Fact]
        public void AReenabledFakeManagerIsTheActiveOneAgainAndRefusesASecond()
        {
            FakeLORRIVEXManager fake = World.fakeLORRIVEXManager;
            fake.enabled = false;
            // Disabling and re-enabling makes this manager the active instance again.
            fake.enabled = true;
            FakeLORRIVEXManager second = null;
            // Adding a second manager logs exactly one error, leaves the first one active and
            // disables the new one.
            var errors = CollectLog(() => second = new GameObject("Second").AddComponent<FakeLORRIVEXManager>(), LogType.Error);
            Assert.Same(fake, FakeLORRIVEXManager.ActiveInstance);
            Assert.False(second.enabled);
            Assert.Single(errors);
        }

        [Fact]
        public void AFakeCreaturesVelocityIsItsMoveOverTheTimeBetweenTheTwoQueriesThatSawIt()
        {
            StartWithWolf();
            FakeLORRIVEXManager fake = World.fakeLORRIVEXManager;
            Vector3 start = new Vector3(2f, 14f, 2f);
            Handle made = fake.CreateFakeLORRIVEX(start);
            // Giving the manager a shader and kernel 0 lets its position queries run.
            Host.Set(fake, "positionQueryShader", new ComputeShader());
            Host.Set(fake, "_positionQueryKernel", 0);
            Host.Run(1);

            // Where the GPU's query answers: each tracked creature is at the given point.
            void Answer(Vector3 at)
            {
                ComputeBuffer results = Host.Get<ComputeBuffer>(fake, "_positionResultsBuffer");
                // Fills the result buffer with (position, forward) pairs, one pair per entry of
                // the buffer.
                results.SetData(Enumerable.Range(0, results.count).SelectMany(_ => new[] { at, Vector3.forward }).ToArray());
            }

            Answer(start);
            Host.Run(1);
            Assert.True(fake.SetImmediatePose(made, start, Vector3.forward, Vector3.up));
            Answer(start + Vector3.right);
            // The two steps make the position query run twice, 0.1 s apart.
            Host.Step(0.1f);
            Host.Step(0.02f);

            // One metre between queries 0.1 s apart is 10 m/s; the first sample takes half of it.
            object tracked = Host.Get<System.Collections.IDictionary>(fake, "_trackedByStableIndex")[made.stableIndex];
            // Reads the x component of the creature's private raw velocity, looked up by its
            // stable index.
            Assert.Equal(5f, Host.Get<Vector3>(tracked, "rawVelocity").x, 3);
        }

        [Fact]
        public void MovingCreaturesAwayFromAPointSendsOnlyTheResidentOnesToTheKernel()
        {
            StartWithWolf();
            var shader = new ComputeShader();
            Host.Set(World.lorrivexUtilities, "moveAwayShader", shader);
            Handle[] children = World.commandOwnershipService.FindAvailableWorkers(2);
            // Deleting the second child leaves only the first one resident.
            Lorrivex.DeleteInstance(children[1]);
            World.lorrivexUtilities.SetInstancesMoveAwayFromPointImmediate(children, Vector3.zero);

            uint[] indices = new uint[1];
            Host.Get<ComputeBuffer>(World.lorrivexUtilities, "_moveAwayIndices").GetData(indices);
            // Only the resident child's slot index is written to the index buffer.
            Assert.Equal(Lorrivex.ResolveHandle(children[0]), indices[0]);
            // The kernel's instance count is 1, not the two handles passed in.
            Assert.Equal(1, Host.Get<System.Collections.IDictionary>(shader, "values")[Constants.instanceCountID]);
        }
    }
}
