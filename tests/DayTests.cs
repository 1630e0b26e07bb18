/*
 * Checks the day manager and the sky manager together. The clock passes through the day, and the
 * global sky tint follows four sky frames, blended across midnight. The night transition, passing
 * time, the instant overnight sleep, and save and load of the day section are also covered. Time
 * advances in 0.25 s frames, and the sky's own displayed time is read from its private timeOfDay
 * field, because it can lag the clock.
 */
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DayTests : SceneTest
    {
        private const float DayLength = 600f;

        /// <summary>
        /// Four frames of 0.25 s per simulated second.
        /// </summary>
        private static void RunSeconds(int seconds) => Host.Run(seconds * 4, 0.25f);

        /// <summary>
        /// Compares only r, g and b, to three decimals; alpha is ignored.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        /// <summary>
        /// Models four frames at hours 0, 6, 12 and 18. For example, hour 9 gives i = 1 and halfway
        /// between frames 1 and 2. From 18 on, the blend runs from frame 3 back to frame 0, so hour
        /// 21 is halfway between them.
        /// </summary>
        private Color ExpectedSkyTint(float hour)
        {
            SkySettings.SkyFrame[] f = scene.skySettings.frames;
            if (hour >= 18f)
            {
                return Color.Lerp(f[3].skyTint, f[0].skyTint, (hour - 18f) / 6f);
            }

            int i = Mathf.FloorToInt(hour / 6f);
            return Color.Lerp(f[i].skyTint, f[i + 1].skyTint, (hour - i * 6f) / 6f);
        }

        [Fact]
        public void ClockMovesThroughTheDayAndTheSkyFollowsTheFramesAcrossMidnight()
        {
            RunSeconds(300);
            Assert.Equal(12f, scene.dayManager.CurrentTimeOfDay, 2);
            AssertColor(scene.skySettings.frames[2].skyTint, Shader.GetGlobalColor(Constants.skyTintID));

            RunSeconds(400);
            Assert.Equal(18f, scene.dayManager.CurrentTimeOfDay, 2);
            AssertColor(scene.skySettings.frames[3].skyTint, Shader.GetGlobalColor(Constants.skyTintID));
            Assert.Equal(1, scene.dayManager.Day);

            // Asks for night; while moving there, the sky's shown time must lie between 18.5 and
            // 23.9, and the tint must match the blend at that shown time.
            scene.dayManager.SetDaytimeTarget(false);
            RunSeconds(200);
            float shown = Host.Get<float>(scene.skyManager, "timeOfDay");
            Assert.InRange(shown, 18.5f, 23.9f);
            AssertColor(ExpectedSkyTint(shown), Shader.GetGlobalColor(Constants.skyTintID));

            // After crossing midnight the day count is 2, the clock is near 1 h, the shown time
            // lies in the early-morning span and the global wind speed is 1.
            RunSeconds(150);
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(1f, scene.dayManager.CurrentTimeOfDay, 1);
            shown = Host.Get<float>(scene.skyManager, "timeOfDay");
            Assert.InRange(shown, 0.5f, 5.9f);
            AssertColor(ExpectedSkyTint(shown), Shader.GetGlobalColor(Constants.skyTintID));
            Assert.Equal(1f, Shader.GetGlobalFloat(Constants.globalWindSpeed1ID));

            RunSeconds(300);
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(6f, scene.dayManager.CurrentTimeOfDay, 2);
        }

        [Fact]
        public void PassingHoursAcrossMidnightBeginsTheNewDayThereOnce()
        {
            scene.dayManager.SetDaytimeTarget(false);
            RunSeconds(100);
            // Passing 5 hours from night crosses midnight once, giving day 2 at about 1 h. Passing
            // 8 more hours stays on day 2 and ends at 6 h, not 9. The clock then keeps running
            // into the day.
            scene.dayManager.PassTime(5f);
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(1f, scene.dayManager.CurrentTimeOfDay, 1);

            scene.dayManager.PassTime(8f);
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(6f, scene.dayManager.CurrentTimeOfDay, 3);
            RunSeconds(100);
            Assert.InRange(scene.dayManager.CurrentTimeOfDay, 6.5f, 18f);
        }

        [Fact]
        public void LerpingTheSkyFromEveningToMorningRunsForwardPastMidnight()
        {
            // The day manager is disabled, so only the sky moves. A lerp from 22 h to 2 h must
            // pass through midnight (above 23 h or below 1 h) rather than run back through the
            // day, and it settles on 2 h.
            scene.dayManager.enabled = false;
            scene.skyManager.SetTimeOfDay(22f);
            scene.skyManager.LerpToTime(2f, 4f);
            RunSeconds(2);
            float shown = Host.Get<float>(scene.skyManager, "timeOfDay");
            Assert.True(shown > 23f || shown < 1f, $"sky at {shown}h");
            RunSeconds(3);
            Assert.Equal(2f, Host.Get<float>(scene.skyManager, "timeOfDay"), 3);
        }

        private class OvernightProbe : MonoBehaviour, IRunOvernight
        {
            public int runs;
            public void RunOvernight() => runs++;
        }

        [Fact]
        public void SleepingThroughTheNightStartsANewDayAndRunsTheOvernightPassOnce()
        {
            // One frame runs before the probes exist. Both probes must then see exactly one
            // overnight call from the instant sleep, which also starts day 2 at 6 h.
            Host.Step(0.25f);
            var first = new GameObject("probe").AddComponent<OvernightProbe>();
            var second = new GameObject("probe").AddComponent<OvernightProbe>();
            scene.dayManager.SetDaytimeTarget(false);
            RunSeconds(10);

            scene.dayManager.SetDaytimeTarget(false, instant: true);

            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(1, first.runs);
            Assert.Equal(1, second.runs);
            Assert.Equal(6f, scene.dayManager.CurrentTimeOfDay, 3);
        }

        [Fact]
        public void DayStateIsSavedAndLoadedBack()
        {
            // Saves partway through day 2, sleeps into day 3, and loads. Day 2 and the saved time
            // come back, and the loading flag is cleared.
            RunSeconds(150);
            scene.dayManager.BeginNewDay();
            RunSeconds(150);
            float savedTime = scene.dayManager.CurrentTimeOfDay;
            Assert.True(SaveOrLoad(save: true));

            scene.dayManager.SetDaytimeTarget(false, instant: true);
            RunSeconds(100);
            Assert.Equal(3, scene.dayManager.Day);

            Assert.True(SaveOrLoad(save: false));
            Assert.Equal(2, scene.dayManager.Day);
            Assert.Equal(savedTime, scene.dayManager.CurrentTimeOfDay, 1);
            Assert.False(scene.worldSerializer.isLoadingInProgress);
        }

        [Fact]
        public void ADaySectionSavedWithAnotherDayLengthIsRejected()
        {
            RunSeconds(100);
            // Saves while targetLength is doubled, then restores it. Loading that section is
            // refused, and the clock keeps its current value.
            Host.Set(scene.dayManager, "targetLength", DayLength * 2f);
            Assert.True(SaveOrLoad(save: true));
            Host.Set(scene.dayManager, "targetLength", DayLength);
            RunSeconds(100);
            float before = scene.dayManager.CurrentTimeOfDay;

            Assert.False(SaveOrLoad(save: false));
            Assert.Equal(before, scene.dayManager.CurrentTimeOfDay, 3);
        }
    }
}
