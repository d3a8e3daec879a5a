/*
 * Holds the scheduling and event state that is kept between sessions, and converts it to and from
 * one line of pipe-separated text. Serialize emits 38 fields in a fixed order, using the invariant
 * culture and round-trip formats so numbers read back unchanged under any locale. TryDeserialize
 * accepts that layout and six shorter ones. It fills what a short layout lacks from defaults or
 * from related values, and marks the result with version 6. New fields have to go at the end, with
 * a new accepted length, or older strings would be read into the wrong fields.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TheFloods
{
    /// <summary>
    /// Instances either start fresh, with version 7, a PeakMeters of 3.5 and the -99999 day values,
    /// or are built by TryDeserialize from stored text.
    /// </summary>
    [Serializable]
    internal sealed class FloodState
    {
        /// <summary>
        /// A state read back from an older, shorter layout has this set to 6; the current layout
        /// keeps the version it was written with.
        /// </summary>
        internal int FormatVersion = 7;
        internal FloodPhase Phase;
        internal FloodEventType EventType;
        internal double PhaseStartedWorldSeconds;
        internal double PhaseEndsWorldSeconds;
        internal float PeakMeters = 3.5f;
        internal float DrawdownMeters;
        internal long EventNumber;
        internal long EventSeed;
        internal bool ManualEvent;
        /// <summary>
        /// Day fields start at -99999 rather than 0, and a layout that lacks one leaves it at that
        /// value; for example, LastStrongWindsDay stays -99999 for strings under 34 fields.
        /// </summary>
        internal long LastCompletedDay = -99999;
        internal long LastRollDay = -99999;
        internal long LastStormTideDay = -99999;
        internal long LastFlashSurgeDay = -99999;
        internal long LastGreatFloodDay = -99999;
        internal long LastDroughtDay = -99999;
        internal long LastStrongWindsDay = -99999;
        internal bool IsSevereDrought;
        internal bool SchedulerInitialized;
        internal double NextOrdinaryEventWorldSeconds;
        internal double NextGreatFloodWorldSeconds;
        internal double GreatFloodForceWorldSeconds;
        internal double GlobalRecoveryEndsWorldSeconds;
        internal long SchedulerCycle;
        /// <summary>
        /// Clamped into 0 to 1 when loaded by Mathf.Clamp01, so a stored 1.4 reads back as 1.
        /// </summary>
        internal float DrynessIndex;
        /// <summary>
        /// The origin is held as three floats and written as fields 24, 25 and 26.
        /// </summary>
        internal float WildfireOriginX;
        internal float WildfireOriginY;
        internal float WildfireOriginZ;
        internal double NextStrikeWorldSeconds;
        internal double LastDrynessUpdateWorldSeconds;
        internal double NextWildfireWorldSeconds;
        internal double WildfireForceWorldSeconds;
        internal double NextStrongWindsWorldSeconds;
        internal double StrongWindsRecoveryEndsWorldSeconds;
        internal double QuakeStartWorldSeconds;
        internal double QuakeEndWorldSeconds;
        internal long QuakeSeed;
        internal double NextQuakeWorldSeconds;

        /// <summary>
        /// Joins all 38 values with '|', and no value can contain a pipe because each is a number
        /// or '0'/'1'. Enums are written as their int values. The "R" format makes each double and
        /// float parse back to the identical value, and the invariant culture keeps '.' as the
        /// decimal mark. The value at position k here must be read from parts[k] in the 38-field
        /// branch of TryDeserialize.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|", new[]
            {
                FormatVersion.ToString(CultureInfo.InvariantCulture),
                ((int)Phase).ToString(CultureInfo.InvariantCulture),
                PhaseStartedWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                PhaseEndsWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                PeakMeters.ToString("R", CultureInfo.InvariantCulture),
                DrawdownMeters.ToString("R", CultureInfo.InvariantCulture),
                EventNumber.ToString(CultureInfo.InvariantCulture),
                EventSeed.ToString(CultureInfo.InvariantCulture),
                LastCompletedDay.ToString(CultureInfo.InvariantCulture),
                LastRollDay.ToString(CultureInfo.InvariantCulture),
                ManualEvent ? "1" : "0",
                ((int)EventType).ToString(CultureInfo.InvariantCulture),
                LastStormTideDay.ToString(CultureInfo.InvariantCulture),
                LastFlashSurgeDay.ToString(CultureInfo.InvariantCulture),
                LastGreatFloodDay.ToString(CultureInfo.InvariantCulture),
                LastDroughtDay.ToString(CultureInfo.InvariantCulture),
                IsSevereDrought ? "1" : "0",
                SchedulerInitialized ? "1" : "0",
                NextOrdinaryEventWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                NextGreatFloodWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                GreatFloodForceWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                GlobalRecoveryEndsWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                SchedulerCycle.ToString(CultureInfo.InvariantCulture),
                DrynessIndex.ToString("R", CultureInfo.InvariantCulture),
                WildfireOriginX.ToString("R", CultureInfo.InvariantCulture),
                WildfireOriginY.ToString("R", CultureInfo.InvariantCulture),
                WildfireOriginZ.ToString("R", CultureInfo.InvariantCulture),
                NextStrikeWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                LastDrynessUpdateWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                NextWildfireWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                WildfireForceWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                NextStrongWindsWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                StrongWindsRecoveryEndsWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                LastStrongWindsDay.ToString(CultureInfo.InvariantCulture),
                QuakeStartWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                QuakeEndWorldSeconds.ToString("R", CultureInfo.InvariantCulture),
                QuakeSeed.ToString(CultureInfo.InvariantCulture),
                NextQuakeWorldSeconds.ToString("R", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Returns false with state null for null or blank input, a wrong field count, or any field
        /// that fails to parse; otherwise it returns true with a built state. The count picks the
        /// layout: 10, 14 and 16 each arrange indexes 5 onward differently, while 23, 31, 34 and 38
        /// are one layout extended in steps.
        /// </summary>
        internal static bool TryDeserialize(string data, out FloodState state)
        {
            state = null;
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }

            var parts = data.Split('|');
            // Any other count, such as 37 from a cut-off line, is rejected before anything is
            // parsed.
            if (parts.Length != 10 && parts.Length != 14 && parts.Length != 16 &&
                parts.Length != 23 && parts.Length != 31 && parts.Length != 34 && parts.Length != 38)
            {
                return false;
            }

            // The int, long, float and double parsers throw on text they cannot read, and the
            // catch below turns any such throw into a false result.
            try
            {
                // Indexes 0 to 4 sit in the same place in every accepted layout, so they are read
                // before branching; the parsed FormatVersion survives only for 38 fields.
                state = new FloodState
                {
                    FormatVersion = int.Parse(parts[0], CultureInfo.InvariantCulture),
                    Phase = (FloodPhase)int.Parse(parts[1], CultureInfo.InvariantCulture),
                    PhaseStartedWorldSeconds = double.Parse(parts[2], CultureInfo.InvariantCulture),
                    PhaseEndsWorldSeconds = double.Parse(parts[3], CultureInfo.InvariantCulture),
                    PeakMeters = float.Parse(parts[4], CultureInfo.InvariantCulture)
                };

                // These four lengths share indexes 5 to 22, and each larger one adds a block on
                // top: 31 adds 23 to 30, 34 adds 31 to 33 and 38 adds 34 to 37. A 34-field string,
                // for example, fills everything up to LastStrongWindsDay, leaves the quake fields
                // at 0 and gets version 6.
                if (parts.Length == 23 || parts.Length == 31 || parts.Length == 34 || parts.Length == 38)
                {
                    state.DrawdownMeters = float.Parse(parts[5], CultureInfo.InvariantCulture);
                    state.EventNumber = long.Parse(parts[6], CultureInfo.InvariantCulture);
                    state.EventSeed = long.Parse(parts[7], CultureInfo.InvariantCulture);
                    state.LastCompletedDay = long.Parse(parts[8], CultureInfo.InvariantCulture);
                    state.LastRollDay = long.Parse(parts[9], CultureInfo.InvariantCulture);
                    state.ManualEvent = parts[10] == "1";
                    state.EventType = (FloodEventType)int.Parse(parts[11], CultureInfo.InvariantCulture);
                    state.LastStormTideDay = long.Parse(parts[12], CultureInfo.InvariantCulture);
                    state.LastFlashSurgeDay = long.Parse(parts[13], CultureInfo.InvariantCulture);
                    state.LastGreatFloodDay = long.Parse(parts[14], CultureInfo.InvariantCulture);
                    state.LastDroughtDay = long.Parse(parts[15], CultureInfo.InvariantCulture);
                    state.IsSevereDrought = parts[16] == "1";
                    state.SchedulerInitialized = parts[17] == "1";
                    state.NextOrdinaryEventWorldSeconds = double.Parse(parts[18], CultureInfo.InvariantCulture);
                    state.NextGreatFloodWorldSeconds = double.Parse(parts[19], CultureInfo.InvariantCulture);
                    state.GreatFloodForceWorldSeconds = double.Parse(parts[20], CultureInfo.InvariantCulture);
                    state.GlobalRecoveryEndsWorldSeconds = double.Parse(parts[21], CultureInfo.InvariantCulture);
                    state.SchedulerCycle = long.Parse(parts[22], CultureInfo.InvariantCulture);
                    if (parts.Length == 31 || parts.Length == 34 || parts.Length == 38)
                    {
                        state.DrynessIndex = Mathf.Clamp01(float.Parse(parts[23], CultureInfo.InvariantCulture));
                        state.WildfireOriginX = float.Parse(parts[24], CultureInfo.InvariantCulture);
                        state.WildfireOriginY = float.Parse(parts[25], CultureInfo.InvariantCulture);
                        state.WildfireOriginZ = float.Parse(parts[26], CultureInfo.InvariantCulture);
                        state.NextStrikeWorldSeconds = double.Parse(parts[27], CultureInfo.InvariantCulture);
                        state.LastDrynessUpdateWorldSeconds = double.Parse(parts[28], CultureInfo.InvariantCulture);
                        state.NextWildfireWorldSeconds = double.Parse(parts[29], CultureInfo.InvariantCulture);
                        state.WildfireForceWorldSeconds = double.Parse(parts[30], CultureInfo.InvariantCulture);
                    }
                    // The >= tests are enough because only 23, 31, 34 and 38 reach this branch.
                    if (parts.Length >= 34)
                    {
                        state.NextStrongWindsWorldSeconds = double.Parse(parts[31], CultureInfo.InvariantCulture);
                        state.StrongWindsRecoveryEndsWorldSeconds = double.Parse(parts[32], CultureInfo.InvariantCulture);
                        state.LastStrongWindsDay = long.Parse(parts[33], CultureInfo.InvariantCulture);
                    }
                    if (parts.Length >= 38)
                    {
                        state.QuakeStartWorldSeconds = double.Parse(parts[34], CultureInfo.InvariantCulture);
                        state.QuakeEndWorldSeconds = double.Parse(parts[35], CultureInfo.InvariantCulture);
                        state.QuakeSeed = long.Parse(parts[36], CultureInfo.InvariantCulture);
                        state.NextQuakeWorldSeconds = double.Parse(parts[37], CultureInfo.InvariantCulture);
                    }
                    // The current 38-field layout keeps the version it was written with.
                    state.FormatVersion = parts.Length == 38 ? state.FormatVersion : 6;
                }
                else if (parts.Length == 16)
                {
                    // Indexes 5 to 15 match the current layout, but the string ends after
                    // LastDroughtDay, so every field from SchedulerInitialized onward keeps its
                    // default.
                    state.DrawdownMeters = float.Parse(parts[5], CultureInfo.InvariantCulture);
                    state.EventNumber = long.Parse(parts[6], CultureInfo.InvariantCulture);
                    state.EventSeed = long.Parse(parts[7], CultureInfo.InvariantCulture);
                    state.LastCompletedDay = long.Parse(parts[8], CultureInfo.InvariantCulture);
                    state.LastRollDay = long.Parse(parts[9], CultureInfo.InvariantCulture);
                    state.ManualEvent = parts[10] == "1";
                    state.EventType = (FloodEventType)int.Parse(parts[11], CultureInfo.InvariantCulture);
                    state.LastStormTideDay = long.Parse(parts[12], CultureInfo.InvariantCulture);
                    state.LastFlashSurgeDay = long.Parse(parts[13], CultureInfo.InvariantCulture);
                    state.LastGreatFloodDay = long.Parse(parts[14], CultureInfo.InvariantCulture);
                    state.LastDroughtDay = long.Parse(parts[15], CultureInfo.InvariantCulture);
                    state.FormatVersion = 6;
                }
                else if (parts.Length == 14)
                {
                    // This layout has no drawdown field, so each value sits one index lower than
                    // in the current layout: EventNumber is at 5 rather than 6.
                    state.EventNumber = long.Parse(parts[5], CultureInfo.InvariantCulture);
                    state.EventSeed = long.Parse(parts[6], CultureInfo.InvariantCulture);
                    state.LastCompletedDay = long.Parse(parts[7], CultureInfo.InvariantCulture);
                    state.LastRollDay = long.Parse(parts[8], CultureInfo.InvariantCulture);
                    state.ManualEvent = parts[9] == "1";
                    state.EventType = (FloodEventType)int.Parse(parts[10], CultureInfo.InvariantCulture);
                    state.LastStormTideDay = long.Parse(parts[11], CultureInfo.InvariantCulture);
                    state.LastFlashSurgeDay = long.Parse(parts[12], CultureInfo.InvariantCulture);
                    state.LastGreatFloodDay = long.Parse(parts[13], CultureInfo.InvariantCulture);
                    // No drought day was stored, so it takes LastCompletedDay; the 10-field branch
                    // does the same for every per-event day.
                    state.LastDroughtDay = state.LastCompletedDay;
                    state.DrawdownMeters = 0f;
                    state.FormatVersion = 6;
                }
                else
                {
                    // The 10-field layout stores nothing after ManualEvent at index 9.
                    state.EventNumber = long.Parse(parts[5], CultureInfo.InvariantCulture);
                    state.EventSeed = long.Parse(parts[6], CultureInfo.InvariantCulture);
                    state.LastCompletedDay = long.Parse(parts[7], CultureInfo.InvariantCulture);
                    state.LastRollDay = long.Parse(parts[8], CultureInfo.InvariantCulture);
                    state.ManualEvent = parts[9] == "1";
                    // No event type was stored, so it comes from the phase: a Dormant state gets
                    // StormTide, and any other phase gets GreatFlood.
                    state.EventType = state.Phase == FloodPhase.Dormant ? FloodEventType.StormTide : FloodEventType.GreatFlood;
                    state.LastStormTideDay = state.LastCompletedDay;
                    state.LastFlashSurgeDay = state.LastCompletedDay;
                    state.LastGreatFloodDay = state.LastCompletedDay;
                    state.LastDroughtDay = state.LastCompletedDay;
                    state.DrawdownMeters = 0f;
                    state.FormatVersion = 6;
                }
                return true;
            }
            catch
            {
                // Reset so that a state partly filled before the throw is not handed back.
                state = null;
                return false;
            }
        }
    }
}
