using System;
using System.Collections;
using System.IO;
using System.Text;
using LORRIVEX;
using UnityEngine;

/// <summary>
/// Manages the lifecycle of a day and smoothly transitions time of day via <see cref="SkyManager"/>.
/// Supports both forward daytime (e.g., sleep ends at 6 AM) and forward nighttime
/// (e.g., sleep ends at 6 PM) cycling.
/// </summary>
[DisallowMultipleComponent]
public class DayManager : MonoBehaviour, IWorldSerializationParticipant
{
    private const string WorldSerializationSectionId = "day.state";

    [SerializeField] private float targetLength = 600f; // Real-time duration of a complete day–night cycle in seconds (e.g. 600f = 10 minutes)
    [SerializeField] private SkyManager skyManager;
    [SerializeField] private AnimationCurve smoothCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    private int day = 1;
    private float startTimeOfDay = 6f;
    private float endTimeOfDay = 18f;
    [SerializeField] private float timer = 0f;
    private bool isMoving = true;
    private float currentTimeOfDay = 6f;
    private bool newDayBegunAtMidnight; // the moving night already began its new day

    /// <summary>
    /// Gets the current simulated hour in the range of <c>0</c>–<c>24</c>.
    /// </summary>
    public float CurrentTimeOfDay => currentTimeOfDay;

    /// <summary>
    /// Gets the current gameplay day.
    /// </summary>
    public int Day => day;

    /// <summary>
    /// Registers full day-state serialization.
    /// </summary>
    public void RegisterWorldSerialization(WorldSerializer serializer)
    {
        // A null serializer registers nothing.
        if (serializer == null)
        {
            return;
        }

        serializer.Register(
            WorldSerializationSectionId,
            this,
            WorldSerializationOrder.Day,
            SaveWorldSerialization,
            LoadWorldSerialization);
    }

    private void Update()
    {
        if (!isMoving) return;

        float previousTimeOfDay = currentTimeOfDay;
        timer += Time.deltaTime;
        // Clamping makes the phase finish exactly at endTimeOfDay and stops later updates.
        if (timer >= targetLength)
        {
            timer = targetLength;
            isMoving = false;
        }

        ApplyCurrentTimeOfDay();

        // If the time wraps back during a phase that spans midnight, a new day begins and the night runs on
        if (startTimeOfDay > endTimeOfDay && previousTimeOfDay > currentTimeOfDay)
        {
            // For example, 23.95 on one frame and 0.02 on the next during the 18-to-6 night.
            BeginNewDayAtMidnight();
        }
    }

    private IEnumerator SaveWorldSerialization(MemoryStream stream)
    {
        if (stream == null || !stream.CanWrite)
        {
            throw new ArgumentException("A writable stream is required.", nameof(stream));
        }

        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        // The write order below must match the read order in LoadWorldSerialization.
        Tools.WriteSerializationMagic(writer, 'D', 'A', 'Y');
        writer.Write(targetLength);
        writer.Write(timer);
        writer.Write(startTimeOfDay);
        writer.Write(endTimeOfDay);
        writer.Write(isMoving);
        writer.Write(day);
        yield break;
    }

    private IEnumerator LoadWorldSerialization(MemoryStream stream)
    {
        if (stream == null || !stream.CanRead)
        {
            throw new ArgumentException("A readable stream is required.", nameof(stream));
        }

        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
        Tools.ReadSerializationMagic(reader, stream, 'D', 'A', 'Y', "day section");

        float savedTargetLength = reader.ReadSingle();
        float savedTimer = reader.ReadSingle();
        float savedStartTimeOfDay = reader.ReadSingle();
        float savedEndTimeOfDay = reader.ReadSingle();
        bool savedIsMoving = reader.ReadBoolean();
        int savedDay = reader.ReadInt32();

        // The saved cycle length must equal the configured one, so a save made with a different
        // targetLength is rejected rather than rescaled. Day 0 is accepted.
        if (!Tools.IsFinite(savedTargetLength)
            || savedTargetLength <= 0f
            || !Mathf.Approximately(savedTargetLength, targetLength)
            || !Tools.IsFinite(savedTimer)
            || savedTimer < 0f
            || savedTimer > savedTargetLength
            || !IsValidTimeOfDay(savedStartTimeOfDay)
            || !IsValidTimeOfDay(savedEndTimeOfDay)
            || savedDay < 0)
        {
            throw new InvalidDataException("Day configuration or transition state is invalid.");
        }

        // The section must be consumed exactly.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("Day section contains trailing data.");
        }

        // Fields are assigned only after every read and check succeeds, so a rejected section
        // leaves the current state untouched.
        timer = savedTimer;
        startTimeOfDay = savedStartTimeOfDay;
        endTimeOfDay = savedEndTimeOfDay;
        isMoving = savedIsMoving;
        day = savedDay;
        ApplyCurrentTimeOfDay();
        yield break;
    }

    private void ApplyCurrentTimeOfDay()
    {
        // Gameplay time advances linearly with t, while the sky follows smoothCurve. Once stopped,
        // the sky sits exactly at endTimeOfDay. For example, t = 0.5 in the 6-to-18 day gives 12.
        float t = Mathf.Clamp01(timer / targetLength);
        currentTimeOfDay = EvaluateCyclicTime(startTimeOfDay, endTimeOfDay, t);

        float displayTime = isMoving
            ? EvaluateCyclicTime(startTimeOfDay, endTimeOfDay, smoothCurve.Evaluate(t))
            : endTimeOfDay;
        skyManager?.SetTimeOfDay(displayTime);
    }

    private static bool IsValidTimeOfDay(float value)
    {
        // 24 is excluded because EvaluateCyclicTime always returns hours in [0, 24).
        return Tools.IsFinite(value) && value >= 0f && value < 24f;
    }

    /// <summary>
    /// Sets the simulation to target a daytime (6:00) or nighttime (18:00) phase.
    /// By default, this initiates a transition; use <paramref name="instant"/> to snap immediately.
    /// </summary>
    /// <param name="day">If <c>true</c>, initiates a day transition to 6:00; if <c>false</c>, initiates a night transition to 18:00.</param>
    /// <param name="instant">If <c>true</c>, instantly completes the transition.</param>
    public void SetDaytimeTarget(bool day, bool instant = false)
    {
        if (skyManager == null)
        {
            Debug.LogWarning("DayManager: No SkyManager assigned.", this);
            return;
        }

        // A night whose new day already began at midnight ends by starting that day, not by another new day.
        bool newDayAlreadyBegun = newDayBegunAtMidnight;
        // Cleared on every call, so the flag lasts only until the next phase change.
        newDayBegunAtMidnight = false;
        // Only an instantly finished night consumes the flag. The day transition then starts
        // without another day increment.
        if (!day && instant && newDayAlreadyBegun)
        {
            SetDaytimeTarget(day: true);
            return;
        }

        if (day)
        {
            startTimeOfDay = 6f;
            endTimeOfDay = 18f;
        }
        else
        {
            startTimeOfDay = 18f;
            endTimeOfDay = 6f;
        }

        timer = 0f;
        isMoving = true;

        currentTimeOfDay = startTimeOfDay;

        if (instant)
        {
            timer = targetLength;
            isMoving = false;
            // Finishing a night instantly counts a new day and starts the daytime transition from
            // 6:00, so the clock never stays stopped at 6:00.
            if (!day)
            {
                BeginNewDay();
            }
        }

        ApplyCurrentTimeOfDay();
    }

    /// <summary>
    /// Advances the simulated day–night cycle by a positive number of hours.
    /// </summary>
    public void PassTime(float hours)
    {
        if (!Tools.IsFinite(hours) || hours <= 0f)
        {
            return;
        }

        // Phase length in hours: 12 for both 6-to-18 and 18-to-6 (-12 wraps to 12). It is zero
        // when start equals end, which leaves nothing to advance.
        float phaseHours = Mathf.Repeat(endTimeOfDay - startTimeOfDay, 24f);
        if (phaseHours <= 0f)
        {
            return;
        }

        float previousPhaseHours = phaseHours * Mathf.Clamp01(timer / targetLength);
        // Hours past the end of the phase are dropped, and the clock stops at the phase end.
        float nextPhaseHours = Mathf.Min(phaseHours, previousPhaseHours + hours);
        // Hours from the phase start to midnight, for example 6 for a night starting at 18.
        float midnightPhaseHours = 24f - startTimeOfDay;
        // Strict < before and >= after make each crossing count once, including landing exactly on
        // the boundary.
        bool crossedMidnight = startTimeOfDay > endTimeOfDay
                               && previousPhaseHours < midnightPhaseHours
                               && nextPhaseHours >= midnightPhaseHours;
        bool endedNight = startTimeOfDay > endTimeOfDay
                          && previousPhaseHours < phaseHours
                          && nextPhaseHours >= phaseHours;

        // For example, 3 hours elapsed in a 12-hour phase with targetLength 600 sets timer to 150.
        timer = nextPhaseHours / phaseHours * targetLength;
        isMoving = nextPhaseHours < phaseHours;
        ApplyCurrentTimeOfDay();

        // Midnight is handled before the night's end. The flag set here lets the instant night end
        // start the day without a second increment, so skipping a whole night in one call raises
        // day once.
        if (crossedMidnight)
        {
            BeginNewDayAtMidnight();
        }

        // A day phase that reaches 18 simply stops; only a night rolls into the next day here.
        if (endedNight)
        {
            SetDaytimeTarget(day: false, instant: true);
        }
    }

    // The night runs on to 6:00; the day it began is started when that night ends.
    private void BeginNewDayAtMidnight()
    {
        day += 1;
        OvernightRunner.Run();
        newDayBegunAtMidnight = true;
    }

    public void BeginNewDay()
    {
        day += 1;
        SetDaytimeTarget(day: true, instant: false);

        OvernightRunner.Run();
    }

    /// <summary>
    /// Calculates a smoothly wrapping value between a starting time and an ending time within a 0-24 hour loop,
    /// handling midnight crossings seamlessly.
    /// </summary>
    /// <param name="start">Starting hour (e.g., 6.0).</param>
    /// <param name="end">Ending hour (e.g., 18.0).</param>
    /// <param name="t">Normalized progress from 0 to 1.</param>
    /// <returns>The interpolated cyclic hour.</returns>
    private static float EvaluateCyclicTime(float start, float end, float t)
    {
        float range = end - start;
        // For example, 18 to 6 gives -12, wrapped to 12. At t = 0.5 that is 24, which Repeat maps
        // to 0.
        if (range < 0f)
            range += 24f; // Wraps past midnight properly
        return Mathf.Repeat(start + range * t, 24f);
    }
}
