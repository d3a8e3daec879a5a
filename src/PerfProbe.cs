/*
 * Times named sections of the mod's frame and logs one summary line every three seconds while the
 * event is active, covering frame rate, worst frame, gen-0 collections and the fire's counters.
 * Each frame the caller calls Start, then Lap after each section, then EndFrame; Lap charges the
 * time since the previous Start or Lap to a slot. Section totals and the fire's perf counters are
 * window sums, divided by the frame count at report time and then zeroed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TheFloods
{
    // Measures where The Floods' own per-frame time goes, and how busy the fire is, and
    // writes one line to the log each few seconds while the event is live.
    internal sealed class PerfProbe
    {
        /// <summary>
        /// Labels for the six Lap slots in order. Lap's index must be 0–5, since it indexes this
        /// array and _ticks alike.
        /// </summary>
        private static readonly string[] Names = { "water", "weather", "lightning", "fire", "winds", "audio" };

        private readonly long[] _ticks = new long[6];
        private long _lapStart;
        private int _frames;
        private float _worstFrame;
        /// <summary>
        /// Negative means no window is open; the next active EndFrame opens one.
        /// </summary>
        private float _windowStart = -1f;
        private int _gcAtStart;

        // Started once per frame before the first section; Lap() then attributes the
        // time since the previous Lap().
        internal void Start() { _lapStart = Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Adds the Stopwatch ticks since the last Start or Lap to the slot, then restarts from
        /// now, so consecutive laps never double count.
        /// </summary>
        internal void Lap(int index)
        {
            long now = Stopwatch.GetTimestamp();
            _ticks[index] += now - _lapStart;
            _lapStart = now;
        }

        // Ends the frame and, at the end of each 3 s window, emits one line.
        internal void EndFrame(bool active, WildfireSystem fire, ManualLogSource logger)
        {
            // An inactive frame drops everything, so the next active frame begins a fresh window.
            if (!active)
            {
                Reset();
                return;
            }

            // The opening frame only marks the start; times lapped during it are zeroed by Reset
            // and never reported.
            if (_windowStart < 0f)
            {
                Reset();
                _windowStart = Time.unscaledTime;
                _gcAtStart = GC.CollectionCount(0);
                return;
            }

            _frames++;
            _worstFrame = Mathf.Max(_worstFrame, Time.unscaledDeltaTime);

            float elapsed = Time.unscaledTime - _windowStart;
            if (elapsed < 3f || _frames == 0)
            {
                return;
            }

            // Converts Stopwatch ticks to ms. Each section average is ticks × msPerTick / frames,
            // and 180 frames over 3 s prints fps=60.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            StringBuilder line = new StringBuilder("[perf] fps=");
            line.Append((_frames / elapsed).ToString("0", CultureInfo.InvariantCulture));
            line.Append(" worstFrame=").Append((_worstFrame * 1000f).ToString("0", CultureInfo.InvariantCulture));
            line.Append("ms | mod ms/frame:");

            double total = 0;
            for (int i = 0; i < _ticks.Length; i++)
            {
                double ms = _ticks[i] * msPerTick / _frames;
                total += ms;
                line.Append(' ').Append(Names[i]).Append('=').Append(ms.ToString("0.00", CultureInfo.InvariantCulture));
            }
            line.Append(" total=").Append(total.ToString("0.00", CultureInfo.InvariantCulture));

            if (fire != null)
            {
                line.Append(" | fire points=").Append(fire.ActiveNodeCount)
                    .Append(" drawn=").Append(fire.DrawnNodeCount)
                    .Append(" built=").Append(fire.PerfBuilds);
                if (fire.PerfBuilds > 0)
                {
                    line.Append(" (")
                        .Append((fire.PerfBuildTicks * msPerTick / fire.PerfBuilds).ToString("0.00", CultureInfo.InvariantCulture))
                        .Append("ms each)");
                }
                line.Append(" recycled=").Append(fire.PerfTransfers);
                // The fire's per-point loop and its periodic work are reported separately.
                line.Append(" | fire ms/frame: points=").Append((fire.PerfLoopTicks * msPerTick / _frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" spread=").Append((fire.PerfSpreadTicks * msPerTick / _frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" other=").Append((fire.PerfOtherTicks * msPerTick / _frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" | scorch=").Append((fire.PerfScorchTicks * msPerTick / _frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" (").Append(fire.PerfScorchDraws).Append(" redraws)")
                    .Append(" atmos=").Append((fire.PerfAtmosTicks * msPerTick / _frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" smokeParticles=").Append(fire.SmokeParticleCount)
                    .Append(" | treefalls=").Append(fire.PerfTreefalls);
                if (fire.PerfTreefalls > 0)
                {
                    // The slowest single treefall, reported even when the window average
                    // hides it.
                    line.Append(" (slowest ").Append((fire.PerfTreefallMaxTicks * msPerTick).ToString("0.0", CultureInfo.InvariantCulture)).Append("ms)");
                }
                // Zeroing here makes the fire's counters start the next window from zero, so each
                // report covers only its own window.
                fire.PerfBuilds = 0;
                fire.PerfBuildTicks = 0;
                fire.PerfTransfers = 0;
                fire.PerfLoopTicks = 0;
                fire.PerfSpreadTicks = 0;
                fire.PerfOtherTicks = 0;
                fire.PerfTreefalls = 0;
                fire.PerfTreefallMaxTicks = 0;
                fire.PerfScorchTicks = 0;
                fire.PerfAtmosTicks = 0;
                fire.PerfScorchDraws = 0;
            }

            // Gen-0 collections during the window.
            line.Append(" | gc0=+").Append(GC.CollectionCount(0) - _gcAtStart);

            logger.LogInfo(line.ToString());
            // Reset sets _windowStart to −1, so it is reassigned at once to keep a window open
            // without skipping a frame.
            Reset();
            _windowStart = Time.unscaledTime;
            _gcAtStart = GC.CollectionCount(0);
        }

        private void Reset()
        {
            for (int i = 0; i < _ticks.Length; i++)
            {
                _ticks[i] = 0;
            }
            _frames = 0;
            _worstFrame = 0f;
            _windowStart = -1f;
        }
    }
}
