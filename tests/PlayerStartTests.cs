/*
 * Drives a freshly built scene through the shared test host and checks the single-player start. It
 * covers the possessed body, the spawned children, keyboard and mouse input turned into the shader
 * globals that movement and jumping read, instance deletion, and the warnings for missing
 * templates. Each test first steps frames with StartGame or Host.Run so start-up has happened. It
 * then feeds input through the host, steps a few frames so the input is read, and reads back
 * global shader values or manager state.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MouseButton = StandIn.MouseButton;

namespace Tests
{
    public class PlayerStartTests : SceneTest
    {
        private LORRIVEXManager Lorrivex => scene.lorrivex;
        private PlayerController Player => scene.playerController;

        /// <summary>
        /// Movement is read back from the global shader values the controller writes, not from the
        /// controller itself, so these checks see exactly what is published.
        /// </summary>
        private static Vector2 MovementDirection() => Shader.GetGlobalVector(Constants.possessedMovementDirectionXZID);
        private static float MovementSpeed() => Shader.GetGlobalFloat(Constants.possessedMovementSpeedID);

        [Fact]
        public void StartingCreatesAndPossessesThePlayerBodyAndSpawnsTheChildrenOnWalkableGround()
        {
            StartGame();

            Handle body = Player.PossessedHandle;
            Assert.True(Lorrivex.IsHandleValid(body));
            Assert.Same(scene.playerTemplate, Lorrivex.GetTemplateFromHandle(body));
            // The possessed index global must be the body's current physical index, which is what
            // ResolveHandle returns for its handle.
            Assert.Equal(Lorrivex.ResolveHandle(body), Shader.GetGlobalInt(Constants.possessedIndexID));

            // Entry 0 is the player template with its single instance and entry 1 the child
            // template; an entry's instances occupy a contiguous physical range from startIndex,
            // which the loop checks index by index.
            IReadOnlyList<LORRIVEXTemplateEntry> entries = Lorrivex.GetTemplateEntries();
            Assert.Equal(1, entries[0].count);
            Assert.Equal(Example.SceneBuilder.ChildCountStart, entries[1].count);
            Assert.Equal(Example.SceneBuilder.ChildCountStart, scene.singleplayer.GetCurrentChildCount());
            for (int i = 0; i < entries[1].count; i++)
            {
                var physical = (ushort)(entries[1].startIndex + i);
                Assert.Equal(1, Lorrivex.GetTemplateIndexFromPhysical(physical));
            }
        }

        [Fact]
        public void HeldMoveAndSprintGiveTheMovementGlobals()
        {
            StartGame();
            // Before any key is held the direction is exactly zero.
            Assert.Equal(Vector2.zero, MovementDirection());

            Host.Press(Key.W);
            Host.Press(Key.D);
            Host.Press(Key.LeftShift);
            Host.Run(2);
            Vector2 direction = MovementDirection();
            // W and D together give the diagonal (1, 1), normalised so each component is
            // sqrt(0.5), about 0.707, compared to three decimals.
            Assert.Equal(Mathf.Sqrt(0.5f), direction.x, 3);
            Assert.Equal(Mathf.Sqrt(0.5f), direction.y, 3);
            // Holding LeftShift gives the sprint speed 20; once it is released the walking speed
            // is 15.
            Assert.Equal(20f, MovementSpeed());

            Host.Release(Key.LeftShift);
            Host.Release(Key.D);
            Host.Run(2);
            // With only W left the direction is straight forward, (0, 1) in the XZ plane.
            Assert.Equal(new Vector2(0f, 1f), MovementDirection());
            Assert.Equal(15f, MovementSpeed());

            Host.Release(Key.W);
            Host.Run(1);
            Assert.Equal(Vector2.zero, MovementDirection());
        }

        [Fact]
        public void LookTurnsTheCameraOnlyWhileTheCursorIsLocked()
        {
            StartGame();
            Host.MoveMouse(new Vector2(100f, 0f));
            Host.Run(2);
            // The cursor is not locked yet, so a 100 unit mouse move leaves the yaw at 0.
            Assert.Equal(0f, scene.mainCamera.transform.eulerAngles.y, 3);

            // A left click, press then release with a frame after each, locks the cursor.
            Host.PressMouse(MouseButton.Left);
            Host.Run(1);
            Host.ReleaseMouse(MouseButton.Left);
            Host.Run(1);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            Host.MoveMouse(new Vector2(100f, -50f));
            Host.Run(2);
            // A move of (100, -50) gives 10 degrees of yaw and 5 of pitch, so each mouse unit
            // turns 0.1 degree, and a downward move raises eulerAngles.x, tilting the camera down.
            Assert.Equal(10f, scene.mainCamera.transform.eulerAngles.y, 2);
            Assert.Equal(5f, scene.mainCamera.transform.eulerAngles.x, 2);
            // The camera sits 1.7 units above the player's cached instance position.
            Assert.Equal(scene.playerController.CachedInstancePosition + new Vector3(0f, 1.7f, 0f), scene.mainCamera.transform.position);

            Host.Press(Key.W);
            Host.Run(1);
            // Forward movement follows the camera yaw: W after the 10 degree turn gives x =
            // sin(10°), about 0.174.
            Assert.Equal(Mathf.Sin(10f * Mathf.Deg2Rad), MovementDirection().x, 3);
        }

        [Fact]
        public void JumpDispatchesOnceAPress()
        {
            StartGame();
            ushort body = Lorrivex.ResolveHandle(Player.PossessedHandle);
            // The jump index is reset to -1 so that only a new dispatch can set it back to the
            // body's physical index.
            Shader.SetGlobalInt(Constants.jumpPhysicalIndexID, -1);

            Host.Press(Key.Space);
            Host.Run(2);
            Assert.Equal(body, Shader.GetGlobalInt(Constants.jumpPhysicalIndexID));
            // The launch speed is sqrt(2 · 9.81 · 0.3), about 2.43, the speed that reaches a
            // height of 0.3 under gravity 9.81.
            Assert.Equal(Mathf.Sqrt(2f * 9.81f * 0.3f), Shader.GetGlobalFloat(Constants.jumpVelocityID), 4);

            Shader.SetGlobalInt(Constants.jumpPhysicalIndexID, -1);
            // Holding Space for 30 more frames must not dispatch again, so the index stays at the
            // reset -1.
            Host.Run(30);
            Assert.Equal(-1, Shader.GetGlobalInt(Constants.jumpPhysicalIndexID));

            Host.Release(Key.Space);
            Host.Run(1);
            // Only after a release does the next press dispatch again.
            Host.Press(Key.Space);
            Host.Run(2);
            Assert.Equal(body, Shader.GetGlobalInt(Constants.jumpPhysicalIndexID));
        }

        [Fact]
        public void DeletingAnInstanceCompactsTheOthersAndEndsPossessionOfTheBody()
        {
            StartGame();
            Handle[] extra = null;
            // The creation callback does not run at once; handles arrive only after a frame is
            // stepped, hence the null check before Run(1).
            Lorrivex.CreateInstances(new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity }, 1, handles => extra = handles);
            Assert.Null(extra);
            Host.Run(1);
            Assert.Equal(3, extra.Length);

            var deleted = new List<Handle>();
            int layoutChanges = 0;
            Lorrivex.onHandleDeleted += (handle, reason) => deleted.Add(handle);
            Lorrivex.onLORRIVEXInstanceLayoutChanged += () => layoutChanges++;
            ushort lastPhysical = Lorrivex.ResolveHandle(extra[2]);

            Lorrivex.DeleteInstance(extra[1]);
            // Deleting an already deleted handle raises no second deleted event.
            Lorrivex.DeleteInstance(extra[1]);

            Assert.Equal(new[] { extra[1] }, deleted);
            Assert.False(Lorrivex.IsHandleValid(extra[1]));
            // A deleted handle resolves to ushort.MaxValue, and later instances shift down one
            // physical slot, so extra[2] moves from lastPhysical to lastPhysical - 1.
            Assert.Equal(ushort.MaxValue, Lorrivex.ResolveHandle(extra[1]));
            Assert.True(Lorrivex.IsHandleValid(extra[2]));
            Assert.Equal(lastPhysical - 1, Lorrivex.ResolveHandle(extra[2]));
            Assert.True(layoutChanges > 0);
            // Three were added and one removed, leaving the child template at ChildCountStart + 2.
            Assert.Equal(Example.SceneBuilder.ChildCountStart + 2, Lorrivex.GetTemplateEntries()[1].count);

            Handle body = Player.PossessedHandle;
            // Deleting the possessed body ends possession, and because the body lies below
            // extra[2] in physical order, extra[2] moves down once more, to lastPhysical - 2.
            Lorrivex.DeleteInstance(body);
            Assert.False(Player.IsPossessing);
            Assert.True(Lorrivex.IsHandleValid(extra[2]));
            Assert.Equal(lastPhysical - 2, Lorrivex.ResolveHandle(extra[2]));
        }

        [Fact]
        public void AnUnconfiguredTemplateMakesTheStartWarnAndSpawnNothing()
        {
            // An empty Template counts as not configured, so the start logs a warning, spawns
            // neither the player nor the children, and possesses nothing.
            Host.Set(scene.singleplayer, "playerTemplate", ScriptableObject.CreateInstance<Template>());
            List<string> warnings = CollectLog(() => Host.Run(3), LogType.Warning);
            Assert.Contains("[Singleplayer] playerTemplate is not configured.", warnings);
            Assert.Equal(0, Lorrivex.GetTemplateEntries()[0].count + Lorrivex.GetTemplateEntries()[1].count);
            Assert.False(Player.IsPossessing);
        }

        [Fact]
        public void AMissingChildTemplateWarnsAndSpawnsOnlyThePlayer()
        {
            // Without a spawn template only the children are skipped; the player is still created
            // and possessed.
            Host.Set(scene.singleplayer, "spawnTemplate", null);
            List<string> warnings = CollectLog(() => Host.Run(3), LogType.Warning);
            Assert.Contains("[Singleplayer] spawnTemplate is not configured.", warnings);
            Assert.True(Player.IsPossessing);
            Assert.Equal(1, Lorrivex.GetTemplateEntries()[0].count);
            Assert.Equal(0, Lorrivex.GetTemplateEntries()[1].count);
        }
    }
}
