/*
 * Drives player input through the scene host's keys, mouse and scroll. The tests cover tool
 * selection, the headpat modal tool, knock-out and recovery, the pause book, cursor locking, the
 * crosshair, the icon toggle, and quick save and load. The save tests take a text snapshot of the
 * game with GameState before and after. Quick runs frames until the world serializer reports the
 * load finished and returns the collected log lines, which the asserts match. WithPlayerYaw writes
 * a value into the player section of a saved file so that a load fails part-way and must roll
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MouseButton = StandIn.MouseButton;
using ReasonToShowCursor = LORRIVEX.PlayerController.ReasonToShowCursor;

namespace Tests
{
    public class PlayerActionTests : SceneTest
    {
        /// <summary>A tool that records what reaches it: the game's tools hand most input on to the hand.</summary>
        private sealed class RecordingTool : Tool
        {
            /// <summary>
            /// The calls received, in order, checked as a list against the input sent.
            /// </summary>
            public readonly List<string> calls = new List<string>();
            public override ToolEnum toolEnum => ToolEnum.AXE;
            public override void UseToolPrimary(bool started) => calls.Add("primary " + started);
            public override void UseToolSecondary(bool started) => calls.Add("secondary " + started);
            public override void OnAltToolKey() => calls.Add("alt");
        }

        private PlayerController Player => scene.playerController;
        private LORRIVEXManager Lorrivex => scene.lorrivex;

        /// <summary>
        /// Movement input, read from the global shader vector; it stays zero while input is held
        /// back.
        /// </summary>
        private static Vector2 MovementDirection() => Shader.GetGlobalVector(Constants.possessedMovementDirectionXZID);

        /// <summary>Enters headpat mode with the third tool, and checks that it is the modal tool.</summary>
        private void StartHeadpatMode()
        {
            // Key 3 selects the headpat tool and a left click starts its mode.
            Tap(Key.Digit3);
            Click(MouseButton.Left);
            Assert.Same(scene.headpatTool, Player.ModalTool);
        }

        [Fact]
        public void TheWheelAndDigitKeysSelectAToolThatPrimarySecondaryAndToolAltReach()
        {
            var recorder = Player.gameObject.AddComponent<RecordingTool>();
            // Appended to the private tools list, so the recorder comes after the built-in tools.
            Host.Get<List<Tool>>(Player, "tools").Add(recorder);
            var scrolled = new List<(Tool, Tool)>();
            Player.onToolScrolled += (previous, current) => scrolled.Add((previous, current));
            var headpatModes = new List<bool>();
            scene.headpatTool.onHeadpatModeChanged += active => headpatModes.Add(active);
            StartGame();
            // Only the current tool is enabled.
            Assert.Same(scene.axeTool, Player.CurrentTool);
            Assert.False(recorder.enabled);

            Host.Scroll(1f);
            Host.Run(2);
            Assert.Same(scene.shovelTool, Player.CurrentTool);
            Assert.True(scene.shovelTool.enabled);
            Assert.False(scene.axeTool.enabled);
            // Scroll +1 moves from axe to shovel and -1 moves back to axe; a further -1 wraps past
            // the first tool to the appended recorder. Each change is reported as (previous,
            // current).
            Host.Scroll(-1f);
            Host.Run(2);
            Host.Scroll(-1f);
            Host.Run(2);
            Assert.Same(recorder, Player.CurrentTool);
            Assert.Equal(new (Tool, Tool)[] { (scene.axeTool, scene.shovelTool), (scene.shovelTool, scene.axeTool), (scene.axeTool, recorder) }, scrolled);

            // The recorder stays current after key 9. Primary and secondary each report started
            // true and then false, and R reaches the alt key.
            Tap(Key.Digit9);
            Assert.Same(recorder, Player.CurrentTool);
            Click(MouseButton.Left);
            Click(MouseButton.Right);
            Tap(Key.R);
            Assert.Equal(new[] { "primary True", "primary False", "secondary True", "secondary False", "alt" }, recorder.calls);

            // The headpat tool takes over Primary as the modal tool, even while its naming cursor is shown.
            StartHeadpatMode();
            Assert.True(PlayerController.showCursor.Has(ReasonToShowCursor.HEADPAT));
            // A click in headpat mode leaves it and drops its cursor reason; key 6 also leaves it,
            // which gives two on/off pairs.
            Click(MouseButton.Left);
            Assert.Null(Player.ModalTool);
            Assert.False(PlayerController.showCursor.Has(ReasonToShowCursor.HEADPAT));
            StartHeadpatMode();
            Tap(Key.Digit6);
            Assert.Null(Player.ModalTool);
            Assert.Equal(new[] { true, false, true, false }, headpatModes);

            // Without a command service that allows it, Secondary is the tool's and no command-lock event is raised.
            int commandLockEvents = 0;
            // Both handlers count into one variable, so any command-lock event fails the test.
            Player.onCommandLockClick += () => commandLockEvents++;
            Player.onLongPressSecondary += pressed => commandLockEvents++;
            recorder.calls.Clear();
            // Even a 30-frame hold only sends secondary down and up to the tool.
            Host.PressMouse(MouseButton.Right);
            Host.Run(30);
            Host.ReleaseMouse(MouseButton.Right);
            Host.Run(1);
            Assert.Equal(new[] { "secondary True", "secondary False" }, recorder.calls);
            Assert.Equal(0, commandLockEvents);
        }

        [Fact]
        public void AKnockOutIsDizzyThenPassesOutAtWolfMamaWhileTimePassesAndTheMovieGivesControlsBack()
        {
            StartGame();
            StartHeadpatMode();
            // Damage of 2 does not knock the player out but a further 3 does, and the knock-out
            // ends headpat mode.
            Player.OnDamage(2);
            Assert.False(Player.IsKnockedOut);
            Player.OnDamage(3);
            Assert.True(Player.IsKnockedOut);
            Assert.Null(Player.ModalTool);

            // W is held but movement stays zero; after one second the dizzy strength is above zero
            // and the dizzy time global reads between 0.9 and 1.
            Host.Press(Key.W);
            Host.Run(10, 0.1f);
            Assert.Equal(Vector2.zero, MovementDirection());
            Assert.True(Shader.GetGlobalFloat(Constants.dizzyStrengthID) > 0f);
            Assert.InRange(Shader.GetGlobalFloat(Constants.dizzyTimeID), 0.9f, 1f);
            float hourBefore = scene.dayManager.CurrentTimeOfDay;

            // After 2.1 s more, the body has been moved to the wolf mama, eight hours have passed,
            // and a 3D movie plays while the player is still knocked out.
            Host.Run(21, 0.1f);
            Vector3 wolf = scene.wolfMama.transform.position;
            // Both the translation column of the instance matrix and the cached position are at
            // the wolf.
            Assert.Equal(wolf, (Vector3)Lorrivex.GetInstanceMatrixImmediate(Player.PossessedHandle).Value.GetColumn(3));
            Assert.Equal(wolf, Player.CachedInstancePosition);
            Assert.InRange(scene.dayManager.CurrentTimeOfDay - hourBefore, 8f, 8.1f);
            Assert.Equal(1, scene.movie3DManager.transform.childCount);
            Assert.True(Player.IsKnockedOut);

            // Once the movie ends, control returns, but the W held from before does not count: it
            // must be released and pressed again to move forward.
            Host.Run(45, 0.1f);
            Assert.Equal(0, scene.movie3DManager.transform.childCount);
            Assert.False(Player.IsKnockedOut);
            Assert.Equal(0f, Shader.GetGlobalFloat(Constants.dizzyStrengthID));
            Host.Release(Key.W);
            Host.Run(1);
            Host.Press(Key.W);
            Host.Run(1);
            Assert.Equal(new Vector2(0f, 1f), MovementDirection());

            // Health is whole again: the next full hit knocks the player out again.
            Player.OnDamage(5);
            Assert.True(Player.IsKnockedOut);
            Host.Run(80, 0.1f);
            Assert.False(Player.IsKnockedOut);
        }

        [Fact]
        public void PauseOpensTheBookUnderTheCameraAndHoldsInputUntilTheBookHasClosed()
        {
            int opened = 0;
            Player.onPauseMenuOpened += () => opened++;
            StartGame();
            StartHeadpatMode();
            Host.Press(Key.W);
            Host.Run(1);

            // Escape opens the book as a child of the main camera, frees the cursor, ends headpat
            // mode and zeroes movement, even for keys pressed while the book is open.
            Tap(Key.Escape);
            PauseMenuBook book = scene.mainCamera.GetComponentInChildren<PauseMenuBook>();
            Assert.NotNull(book);
            Assert.Same(book, PauseMenuBook.ActiveInstance);
            Assert.Equal(1, opened);
            Assert.Null(Player.ModalTool);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Equal(Vector2.zero, MovementDirection());
            Host.Press(Key.D);
            Host.Run(1);
            Assert.Equal(Vector2.zero, MovementDirection());

            // Pause while it closes opens the same book again; the next close destroys it.
            Tap(Key.Escape);
            // Closing locks the cursor at once, before the book is gone.
            Assert.True(book.IsClosing);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Tap(Key.Escape);
            Assert.False(book.IsClosing);
            Assert.Equal(2, opened);
            Tap(Key.Escape);
            // After the final close, two seconds destroy the book. W and D held during the pause
            // then apply together, giving the diagonal (√0.5, √0.5).
            Host.Run(20, 0.1f);
            Assert.True(book == null);
            Assert.Null(PauseMenuBook.ActiveInstance);
            Assert.Equal(Mathf.Sqrt(0.5f), MovementDirection().x, 3);
            Assert.Equal(Mathf.Sqrt(0.5f), MovementDirection().y, 3);
        }

        [Fact]
        public void ABookThatClosesWhileANewerBookIsOpenLeavesTheCursorShown()
        {
            StartGame();
            // Both books are made directly from the prefab, not through the pause key.
            PauseMenuBook old = UnityEngine.Object.Instantiate(scene.pauseMenuBookPrefab);
            old.Open();
            old.Close();
            PauseMenuBook newer = UnityEngine.Object.Instantiate(scene.pauseMenuBookPrefab);
            newer.Open();

            // The old book is destroyed after its close delay; the newer book is still open and keeps the cursor.
            Host.Run(10, 0.1f);
            Assert.True(old == null);
            Assert.Same(newer, PauseMenuBook.ActiveInstance);
            Assert.True(PlayerController.showCursor.Has(ReasonToShowCursor.PAUSE_MENU));
        }

        [Fact]
        public void ToggleIconsFlipsTheScreenIconsVisibility()
        {
            StartGame();
            // Each Tab flips the static visibility, so two taps restore it.
            bool visible = LORRIVEXScreenIconsRenderFeature.IsVisible;
            Tap(Key.Tab);
            Assert.Equal(!visible, LORRIVEXScreenIconsRenderFeature.IsVisible);
            Tap(Key.Tab);
            Assert.Equal(visible, LORRIVEXScreenIconsRenderFeature.IsVisible);
        }

        [Fact]
        public void TheCursorFollowsTheShowCursorReasonsEscapeAndAClick()
        {
            StartGame();
            // With no book prefab, Escape frees the cursor without opening a book.
            Host.Set(Player, "pauseMenuBookPrefab", null);
            Click(MouseButton.Left);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            try
            {
                // showCursor is static, so the reason is removed in finally to keep it out of
                // other tests; while it is set, a click does not lock the cursor.
                PlayerController.showCursor.Add(ReasonToShowCursor.BUILD_PART_UI);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Click(MouseButton.Left);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
            }
            finally
            {
                PlayerController.showCursor.Remove(ReasonToShowCursor.BUILD_PART_UI);
            }

            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // Escape unlocks the cursor and the next click locks it again.
            Tap(Key.Escape);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Click(MouseButton.Left);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void TheCrosshairShowsEachStylesSpriteSizeAndRotation()
        {
            StartGame();
            Crosshair crosshair = World.crosshair;
            var sprites = Host.Get<Crosshair.SpriteEntry[]>(crosshair, "crosshairSprites");
            RectTransform rect = scene.crosshairImage.rectTransform;

            // The sprite is the entry indexed by the style's value, shown at 32x32 with a centered
            // pivot; a rotation of -30 reads back as 330 because Euler angles are reported in 0 to
            // 360.
            crosshair.SetCrosshair(CrosshairStyle.AXE, -30f);
            Assert.Same(sprites[(int)CrosshairStyle.AXE].sprite, scene.crosshairImage.sprite);
            Assert.Equal(new Vector2(32f, 32f), rect.sizeDelta);
            Assert.Equal(new Vector2(0.5f, 0.5f), rect.pivot);
            Assert.Equal(330f, rect.localRotation.eulerAngles.z, 3);

            // A style set without a rotation resets it to 0.
            crosshair.SetCrosshair(CrosshairStyle.GRASS_AVAILABLE);
            Assert.Same(sprites[(int)CrosshairStyle.GRASS_AVAILABLE].sprite, scene.crosshairImage.sprite);
            Assert.Equal(0f, rect.localRotation.eulerAngles.z, 3);

            // Style 99 has no entry, so there is no sprite and the size is zero.
            crosshair.SetCrosshair((CrosshairStyle)99);
            Assert.Null(scene.crosshairImage.sprite);
            Assert.Equal(Vector2.zero, rect.sizeDelta);
        }

        /// <summary>The day, the instances and their poses, the possessed body, the view and the names, as text.</summary>
        private string GameState(LORRIVEXNames names)
        {
            var state = new StringBuilder();
            state.Append($"day {scene.dayManager.Day} {scene.dayManager.CurrentTimeOfDay:F1}h; possessed #{Player.PossessedHandle.stableIndex}; ");
            state.Append($"camera {scene.mainCamera.transform.eulerAngles}; ");
            // Only stable indices 0 to 63 are checked; each valid handle adds its resolved index,
            // template name, position column and name.
            for (ushort i = 0; i < 64; i++)
            {
                var handle = new Handle { stableIndex = i };
                if (Lorrivex.IsHandleValid(handle))
                {
                    names.TryGetName(handle, out string name);
                    state.Append($"#{i}@{Lorrivex.ResolveHandle(handle)} {Lorrivex.GetTemplateFromHandle(handle).name} {Lorrivex.GetInstanceMatrixImmediate(handle).Value.GetColumn(3)} {name}; ");
                }
            }

            return state.ToString();
        }

        private Handle CreateChild(Vector3 position)
        {
            // One frame lets the new instance register before its handle is used.
            Handle handle = Lorrivex.CreateInstance(Matrix4x4.Translate(position), 1, null);
            Host.Run(1);
            return handle;
        }

        /// <summary>Taps F5 or F9, runs until the load is done and one frame more for the view, and returns the log.</summary>
        private List<string> Quick(Key key)
        {
            return CollectLog(() =>
            {
                Tap(key);
                // Runs up to ten frames while loading is in progress, then one more so the view
                // catches up.
                for (int i = 0; i < 10 && scene.worldSerializer.isLoadingInProgress; i++)
                {
                    Host.Run(1);
                }

                Host.Run(1);
            });
        }

        [Fact]
        public void QuickSaveAndQuickLoadRestoreTheWholeGame()
        {
            LORRIVEXNames names = scene.names;
            StartGame();
            Handle body = Player.PossessedHandle;
            Handle first = new Handle { stableIndex = 1 };
            Handle second = new Handle { stableIndex = 2 };
            // Index 3 is freed before the save, and after the load the next created child gets it
            // back, so the save keeps which slots are free.
            Handle freed = new Handle { stableIndex = 3 };
            names.SetName(second, "Pip");
            Lorrivex.DeleteInstance(freed);
            // Moving, naming, deleting and passing three hours before the snapshot, and changing
            // each of these after the save, makes every part of GameState differ.
            Player.TeleportTo(new Vector3(4.5f, 13f, 2.5f));
            scene.dayManager.PassTime(3f);
            Host.Run(2);
            string saved = GameState(names);

            Assert.Contains("[PlayerController] Quick save completed: test", Quick(Key.F5));
            // After the save: possess another body, delete the named child, reuse a slot under a
            // new name, add a child and pass five hours.
            Player.Possess(first);
            Lorrivex.DeleteInstance(second);
            Handle reused = CreateChild(new Vector3(9.5f, 14f, 9.5f));
            names.SetName(reused, "Newcomer");
            CreateChild(new Vector3(-9.5f, 11f, 9.5f));
            scene.dayManager.PassTime(5f);
            Host.Run(2);
            Assert.NotEqual(saved, GameState(names));

            Assert.Contains("[PlayerController] Quick load completed: test", Quick(Key.F9));
            Assert.Equal(body, Player.PossessedHandle);
            Assert.Equal(saved, GameState(names));
            // The camera is restored from the saved pose, above the teleport point.
            Assert.Equal(new Vector3(4.5f, 14.7f, 2.5f), scene.mainCamera.transform.position);
            // The shader's possessed index is set to the restored body's resolved index.
            Assert.Equal(Lorrivex.ResolveHandle(body), Shader.GetGlobalInt(Constants.possessedIndexID));
            Assert.Equal(freed, CreateChild(Vector3.zero));
        }

        [Fact]
        public void AQuickSaveWritesNoDeadHandleOfTheBodyOrOfANamedCreature()
        {
            LORRIVEXNames names = scene.names;
            StartGame();
            // The named child and then the possessed body are deleted before saving. The load must
            // leave nothing possessed and must give no name to the next child created.
            Handle named = new Handle { stableIndex = 2 };
            names.SetName(named, "Pip");
            Lorrivex.DeleteInstance(named);
            Lorrivex.DeleteInstance(Player.PossessedHandle);
            Assert.False(Player.IsPossessing);

            Quick(Key.F5);
            Assert.Contains("[PlayerController] Quick load completed: test", Quick(Key.F9));
            Assert.False(Player.IsPossessing);
            Assert.False(names.TryGetName(CreateChild(Vector3.zero), out _));
        }

        [Fact]
        public void ALoadOfADamagedSaveLeavesTheRunningGameAsItWas()
        {
            LORRIVEXNames names = scene.names;
            StartGame();
            names.SetName(new Handle { stableIndex = 2 }, "Pip");
            Quick(Key.F5);
            // Quick save writes the slot 'test' as test.world in the persistent data path.
            string path = Path.Combine(Application.persistentDataPath, "test.world");
            byte[] file = File.ReadAllBytes(path);

            Player.Possess(new Handle { stableIndex = 1 });
            Lorrivex.DeleteInstance(new Handle { stableIndex = 2 });
            CreateChild(new Vector3(9.5f, 14f, 9.5f));
            scene.dayManager.PassTime(5f);
            Host.Run(2);
            string running = GameState(names);

            // A cut file is refused before anything is touched.
            File.WriteAllBytes(path, file[..^1]);
            // With the last byte dropped, the load reports a truncated player.state section, and
            // the running game stays unchanged.
            Assert.Contains("[WorldSerializer] Reading slot 'test' failed: The world section 'player.state' is truncated.", Quick(Key.F9));
            Assert.Equal(running, GameState(names));

            // A whole file whose player section fails after the day, the instances and the names were loaded: the game goes back.
            File.WriteAllBytes(path, WithPlayerYaw(file, float.NaN));
            List<string> log = Quick(Key.F9);
            Assert.Contains("[WorldSerializer] Loading section 'player.state' failed: Player section contains an invalid camera pose.", log);
            Assert.Contains("[PlayerController] Quick load failed: test", log);
            // The rollback restores the day, instances, names and possessed handle 1 that the game
            // had before the load.
            Assert.Equal(running, GameState(names));
            Assert.Equal(new Handle { stableIndex = 1 }, Player.PossessedHandle);
        }

        /// <summary>The save file with the player's saved yaw replaced.</summary>
        private static byte[] WithPlayerYaw(byte[] file, float yaw)
        {
            // The change goes into the copy while the reader walks the unchanged original.
            byte[] damaged = (byte[])file.Clone();
            using var reader = new BinaryReader(new MemoryStream(file));
            // Skips a fixed 7-byte header, then reads the section count.
            reader.ReadBytes(3 + 4);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Each section is a length-prefixed id string, an Int32 payload length and the
                // payload, which is skipped to reach the next section.
                string id = reader.ReadString();
                int length = reader.ReadInt32();
                if (id == "player.state")
                {
                    // Once the length is read, the stream stands at the payload start, so the four
                    // bytes of the yaw are written 5 bytes into the player section of the copy.
                    BitConverter.GetBytes(yaw).CopyTo(damaged, reader.BaseStream.Position + 3 + 2);
                }

                reader.ReadBytes(length);
            }

            return damaged;
        }
    }
}
