/*
 * Drives the night cycle through the scene host and checks the results. The player uses the bed
 * and answers the sleep prompt, and the tests check the fade, the sleep movie, the day counter,
 * the overnight pass and how many children there are afterwards. Other tests force nights
 * instantly to check that day three brings rain with its sky override and roof data, that flash
 * floods pick the highest dry cell, and that the HUD counts hungry and sleeping children. Sleep is
 * arranged by seating children in a station built at the bed. Time moves only through Host.Run and
 * Host.Step in fixed frames, so every assertion depends on the frame counts chosen.
 */
using System.Linq;
using Example;
using LORRIVEX;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NightTests : SceneTest
    {
        /// <summary>
        /// Fixed step for Host.Run and Host.Step; for example Host.Run(200, Frame) simulates 20
        /// seconds.
        /// </summary>
        private const float Frame = 0.1f;

        /// <summary>
        /// Counts calls to RunOvernight, so a test that creates one can check how many times the
        /// overnight pass ran after a sleep.
        /// </summary>
        private class OvernightProbe : MonoBehaviour, IRunOvernight
        {
            public int runs;
            public void RunOvernight() => runs++;
        }

        /// <summary>A bed station with a slot per child, beside the bed.</summary>
        private LORRIVEXStation SleepStation(int slots)
        {
            // A fresh template per call, with one slot per child laid out 0.5 apart along x, so
            // slot i sits at (i * 0.5, 0, 0). Children added to the station count as asleep in the
            // HUD and the sleep prompt, as the tests assert.
            var template = ScriptableObject.CreateInstance<LORRIVEXStationTemplate>();
            for (int i = 0; i < slots; i++)
            {
                template.slots.Add(new LORRIVEXStationTemplate.Slot { position = new Vector3(i * 0.5f, 0f, 0f) });
            }

            return new LORRIVEXStation(scene.bed.transform.position, Quaternion.identity, template);
        }

        /// <summary>
        /// True while the sleep prompt keeps the cursor shown; the tests use it to check that the
        /// prompt releases the cursor when it closes.
        /// </summary>
        private bool PromptCursorShown => PlayerController.showCursor.Has(PlayerController.ReasonToShowCursor.PROMPT_UI);

        /// <summary>The player steps in front of the bed, uses it with the hand and answers the question with a click.</summary>
        private void UseBedAndAnswer(bool yes)
        {
            // The target is 2.5 units in front of the bed minus the head offset, so the camera
            // itself lands there facing the bed. Two frames let the hand raycast update before the
            // assertion that the hand is aimed at the bed.
            Vector3 head = Host.Get<Vector3>(scene.playerController, "headOffset");
            scene.playerController.TeleportTo(scene.bed.transform.position - new Vector3(0f, 0f, 2.5f) - head, Vector3.forward);
            Host.Run(2, Frame);
            Assert.Same(scene.bed, scene.handService.LastWorldHit.interactivityData?.manager);
            scene.handService.UseHandPrimary(true);
            // The hand use opens the prompt and the click answers it; one more step lets the
            // answer take effect.
            Host.Click(yes ? scene.promptYesButton : scene.promptNoButton);
            Host.Step(Frame);
        }

        private string EntryCount(string entryField)
        {
            // Reads the count text of one HUD entry through its private field name.
            var entry = Host.Get<LORRIVEXStateDisplayEntry>(scene.stateDisplayUI, entryField);
            return Host.Get<TMP_Text>(entry, "countText").text;
        }

        [Fact]
        public void ASleepWithEveryChildAsleepAdvancesOneDayRunsTheOvernightPassOnceAndGrowsTheChildren()
        {
            // Ten frames let the scene finish starting before the children are counted.
            Host.Run(10, Frame);
            Handle[] children = Children();
            // Each starting child is then given the slot index equal to its position in the array.
            Assert.Equal(SceneBuilder.ChildCountStart, children.Length);
            LORRIVEXStation station = SleepStation(children.Length);
            for (int i = 0; i < children.Length; i++)
            {
                station.AddInstance(children[i], i);
            }

            // Created before the sleep so it is in place when the overnight pass runs.
            var probe = new GameObject("probe").AddComponent<OvernightProbe>();
            Host.Step(Frame);
            // With every child seated nobody counts as awake, so the bed's question is the only
            // one asked.
            Assert.Equal(0, scene.stateDisplayUI.GetAgentsNotSleepingCount());

            UseBedAndAnswer(yes: true);
            Assert.False(scene.promptUI.IsShowing);
            Assert.False(PromptCursorShown);
            // After three seconds the screen is fully faded and the sleep movie plays while the
            // day has not yet advanced; twenty seconds later the movie is gone.
            Host.Run(30, Frame);
            Assert.Equal(1f, scene.fadeUI.GetComponent<CanvasGroup>().alpha);
            Assert.NotNull(scene.movie2DManager.transform.Find("Happy child movie(Clone)"));
            Assert.Equal(1, scene.dayManager.Day);
            Host.Run(200, Frame);
            Assert.Equal(0, scene.movie2DManager.transform.childCount);

            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(1, probe.runs);
            Assert.InRange(scene.dayManager.CurrentTimeOfDay, 6f, 6.5f);
            // Growth adds 30% of the starting count, rounded up: with six children that is 6 +
            // ceil(1.8) = 8.
            Assert.Equal(SceneBuilder.ChildCountStart + Mathf.CeilToInt(SceneBuilder.ChildCountStart * 0.3f), scene.singleplayer.GetCurrentChildCount());
            Assert.Equal(0f, scene.fadeUI.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void ASleepWithChildrenAwakeAsksTwiceAndConfirmsByItselfWhenTheLastFallsAsleep()
        {
            Host.Run(10, Frame);
            Handle[] children = Children();
            LORRIVEXStation station = SleepStation(children.Length);
            // Only one child sleeps, so the answer to the bed question is followed by a second
            // question giving the number still awake.
            station.AddInstance(children[0], 0);

            UseBedAndAnswer(yes: true);
            Assert.True(scene.promptUI.IsShowing);
            Assert.True(PromptCursorShown);
            // One of six children is seated, which leaves five awake.
            Assert.Equal("5 are not sleeping yet, continue?", scene.promptText.text);

            // Declining closes the prompt and hides its cursor, and five seconds later the screen
            // is still unfaded.
            Host.Click(scene.promptNoButton);
            Host.Run(50, Frame);
            Assert.False(scene.promptUI.IsShowing);
            Assert.False(PromptCursorShown);
            Assert.Equal(0f, scene.fadeUI.GetComponent<CanvasGroup>().alpha);

            // With the prompt open again, seating children 1 to 4 updates the question at once to
            // one awake child.
            UseBedAndAnswer(yes: true);
            for (int i = 1; i < children.Length - 1; i++)
            {
                station.AddInstance(children[i], i);
            }

            Assert.Equal("1 are not sleeping yet, continue?", scene.promptText.text);
            Assert.True(scene.promptUI.IsShowing);

            // Seating the last child closes the prompt without a click, and the sleep goes ahead;
            // 23 seconds later the day has advanced.
            station.AddInstance(children[children.Length - 1], children.Length - 1);
            Assert.False(scene.promptUI.IsShowing);
            Host.Run(230, Frame);
            Assert.Equal(2, scene.dayManager.Day);
        }

        [Fact]
        public void ASleepWhoseMoviesOutlastMidnightStillAddsOneDayAndRunsTheOvernightPassOnce()
        {
            Host.Run(10, Frame);
            var probe = new GameObject("probe").AddComponent<OvernightProbe>();
            // Each sleep movie is stretched to 400 seconds so the sleep runs past midnight; 2700
            // frames of 0.3 s simulate 810 seconds.
            Host.Set(scene.movie2DManager, "movieDuration", 400f);

            UseBedAndAnswer(yes: true);
            // No child is seated, so the bed question is followed by the awake-children question,
            // which this click confirms.
            Host.Click(scene.promptYesButton);
            Host.Run(2700, 0.3f);

            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(1, probe.runs);
            Assert.InRange(scene.dayManager.CurrentTimeOfDay, 6f, 6.5f);
        }

        [Fact]
        public void ASleepWithoutTheSingleplayerGameEndsWithoutAnError()
        {
            Host.Run(10, Frame);
            // Clears the static World.singleplayer through its property setter by reflection, so
            // the sleep must finish without it; the collected exception log has to stay empty.
            typeof(World).GetProperty(nameof(World.singleplayer)).SetValue(null, null);

            UseBedAndAnswer(yes: true);
            Host.Click(scene.promptYesButton);
            Assert.Empty(CollectLog(() => Host.Run(230, Frame), LogType.Exception));
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(0f, scene.fadeUI.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void DayThreeBringsRainWithTheSkyOverrideAndDayTwoDoesNot()
        {
            Host.Run(10, Frame);
            // Each instant switch to night passes a whole night: the first brings day two without
            // rain, and the second brings day three with rain.
            scene.dayManager.SetDaytimeTarget(false, instant: true);
            Host.Run(20, Frame);
            Assert.False(scene.weatherManager.IsRaining);
            Assert.Null(Host.Get<SkyFrameOverride>(scene.skyManager, "activeSkyFrameOverride"));

            scene.dayManager.SetDaytimeTarget(false, instant: true);
            Host.Run(20, Frame);
            Assert.Equal(3, scene.dayManager.Day);
            Assert.True(scene.weatherManager.IsRaining);
            Assert.Same(scene.rainSkyOverride, Host.Get<SkyFrameOverride>(scene.skyManager, "activeSkyFrameOverride"));
            // The sky takes the override's cloud density, cloud tri culling is switched off, and
            // the rain ambience loops at volume 0.8.
            Assert.Equal(scene.rainSkyOverride.cloudDensity, SkyManager.currentCloudDensity, 3);
            Assert.Equal(0f, scene.cloudMaterial.GetFloat(Constants.enableCloudTriCullID));
            AudioSource ambience = Host.Get<AudioSource>(scene.weatherManager, "weatherAmbienceLoop");
            Assert.True(ambience.isPlaying);
            Assert.Equal(0.8f, ambience.volume, 3);

            // The roof data of the camera's chunk (negative chunk coordinates here) is the terrain under each cell.
            Vector3 camera = scene.mainCamera.transform.position;
            // Chunks are 8 cells wide and FloorToInt rounds toward negative infinity, so a camera
            // at x = -3.2 lies in chunk -1, not 0.
            int chunkX = Mathf.FloorToInt(camera.x / 8f), chunkZ = Mathf.FloorToInt(camera.z / 8f);
            Assert.True(chunkX < 0 && chunkZ < 0);
            // The chunk index buffer holds the packed key of each visible chunk, and the position
            // of the camera chunk's key is its slot in the roof buffer.
            uint[] keys = new uint[scene.weatherManager.VisibleChunkCount];
            Host.Get<ComputeBuffer>(scene.weatherManager, "chunkIndexBuffer").GetData(keys);
            int slot = System.Array.IndexOf(keys, NavManager.PackHorizontalChunk(chunkX, chunkZ));
            uint[] roofWords = new uint[16];
            // Each chunk takes 16 words of roof data, one byte per cell for 64 cells, so the words
            // for a slot start at slot * 16.
            Host.Get<ComputeBuffer>(scene.weatherManager, "roofHeightBuffer").GetData(roofWords, 0, slot * 16, 16);
            // A step of 9 samples the diagonal cells 0, 9, 18, …, 63; for example cell 9 is column
            // 1 of row 1 and is read from word 2 at bit 8.
            for (int cell = 0; cell < 64; cell += 9)
            {
                float ground = scene.heightfield.GetWorldHeightAtQuadCenter(chunkX * 8 + cell % 8, chunkZ * 8 + cell / 8);
                // Each byte must equal the ground height at that cell's quad center, rounded up.
                Assert.Equal(Mathf.CeilToInt(ground), (int)(roofWords[cell / 4] >> (cell % 4 * 8)) & 0xFF);
            }
        }

        [Fact]
        public void AFlashFloodSpawnsWaterAtTheHighestDryCellAndNotWhereWaterAlreadyStands()
        {
            // A window of 8 and a fixed 10 s flood interval make the floods predictable: each
            // 105-frame run of 10.5 s covers exactly one flood.
            Host.Set(scene.waterManager, "windowSize", 8);
            Host.Set(scene.weatherManager, "flashFloodMinInterval", 10f);
            Host.Set(scene.weatherManager, "flashFloodMaxInterval", 10f);
            Host.Set(scene.weatherManager, "flashFloodHeightSamples", 400);
            Host.Set(scene.weatherManager, "flashFloodWaterSize", (ushort)16384);
            Host.Run(10, Frame);
            Assert.True(scene.waterManager.TryGetWaterWindowBounds(out int minX, out int minZ, out int maxX, out int maxZ));
            // A raised 2x2 block three cells into the window, with the peak cell at 208 above its
            // three neighbours at 200, so a single cell is the highest.
            var peak = new Vector2Int(minX + 3, minZ + 3);
            scene.heightfield.SetRawHeight(peak.x, peak.y, 208);
            scene.heightfield.SetRawHeight(peak.x + 1, peak.y, 200);
            scene.heightfield.SetRawHeight(peak.x, peak.y + 1, 200);
            scene.heightfield.SetRawHeight(peak.x + 1, peak.y + 1, 200);

            scene.weatherManager.StartFlashFloods();
            for (int flood = 1; flood <= 2; flood++)
            {
                Host.Run(105, Frame);
                // The flood size is a ushort, and the cell reports it scaled by 65535, so 16384
                // reads back as about 0.25.
                Assert.Equal(16384f / 65535f, scene.waterManager.GetWaterAtCell(peak), 4);
                Assert.True(scene.navManager.IsWalkableNavPrevent(new Vector3Int(peak.x, 50, peak.y)));
                // After the second flood the peak still holds exactly one flood's water and every
                // other cell in the window is dry, so the second flood added no water where water
                // already stood.
                for (int x = minX; x < maxX; x++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        Assert.True(new Vector2Int(x, z) == peak || scene.waterManager.GetWaterAtCell(new Vector2Int(x, z)) == 0f);
                    }
                }
            }
        }

        [Fact]
        public void TheHudCountsTheChildrenTheHungryAndTheSleepers()
        {
            Host.Run(10, Frame);
            Handle[] children = Children();
            scene.dayManager.SetDaytimeTarget(false, instant: true);
            // Two extra children created at the origin, outside the station, so they start awake.
            int childTemplate = scene.lorrivex.GetTemplateIndex(scene.childTemplate);
            scene.lorrivex.CreateInstances(new[] { Matrix4x4.identity, Matrix4x4.identity }, childTemplate, null);
            LORRIVEXStation station = SleepStation(children.Length + 2);
            station.AddInstance(children[0], 0);
            station.AddInstance(children[1], 1);
            // Two of the original children sleep; the hungry count covers only the original
            // children, while the total includes the two new ones.
            Host.Run(3, Frame);

            Assert.Equal(children.Length, scene.stateDisplayUI.GetHungryCount());
            Assert.Equal(children.Length, scene.stateDisplayUI.GetAgentsNotSleepingCount());
            Assert.Equal($"{children.Length + 2} Children", Host.Get<TMP_Text>(scene.stateDisplayUI, "totalCountText").text);
            Assert.Equal(children.Length.ToString(), EntryCount("_hungerEntry"));
            Assert.Equal(children.Length.ToString(), EntryCount("_sleepingEntry"));
            var hungerEntry = Host.Get<LORRIVEXStateDisplayEntry>(scene.stateDisplayUI, "_hungerEntry");
            // The hunger entry's thumbnail shows the sprite named after the morning hunger type.
            Assert.Equal(nameof(HungerType.MORNING), Host.Get<UnityEngine.UI.Image>(hungerEntry, "thumbnailImage").sprite.name);

            // Deleting child 5 and seating children 2 to 4 leaves five asleep out of seven, so the
            // two newcomers are awake and the hungry count drops by one.
            scene.lorrivex.DeleteInstance(children[5]);
            for (int i = 2; i < children.Length - 1; i++)
            {
                station.AddInstance(children[i], i);
            }

            Host.Run(3, Frame);
            Assert.Equal(children.Length - 1, scene.stateDisplayUI.GetHungryCount());
            Assert.Equal(2, scene.stateDisplayUI.GetAgentsNotSleepingCount());
            AudioSource sound2D = Host.Get<AudioSource>(World.soundManager, "_source2D");
            // The victory clip is not playing while anyone is still awake.
            Assert.NotSame(scene.sleepingVictoryAudioGroup.clips[0], sound2D?.clip);

            // The newcomers are the children that have no slot in the station.
            var newcomers = Children().Where(h => station.TryGetSlotIndex(h, out _) == false).ToArray();
            station.AddInstance(newcomers[0], children.Length);
            station.AddInstance(newcomers[1], children.Length + 1);
            // Seating the last two brings the awake count to zero, which plays the sleeping
            // victory clip on the 2D source.
            Assert.Equal("0", EntryCount("_sleepingEntry"));
            AudioSource played = Host.Get<AudioSource>(World.soundManager, "_source2D");
            Assert.Same(scene.sleepingVictoryAudioGroup.clips[0], played.clip);
            Assert.True(played.isPlaying);
        }
    }
}
