/*
 * Moves the world clock forward in jumps to check the scheduler's order: an ordinary event, its
 * phases back to Dormant, then the great flood. It also checks how dryness follows the weather.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace TheFloods.Tests
{
    public class NaturalCycleTests
    {
        /// <summary>Moves the world clock on, as a night's sleep does, and runs a frame.</summary>
        private static void SkipTo(ModWorld mod, double worldSeconds)
        {
            // Max keeps the clock from going backwards. The +1 lands just past the target, and the
            // single frame lets the mod react to the new time.
            mod.World.Net.m_netTime = Math.Max(mod.World.Net.m_netTime, worldSeconds + 1d);
            mod.World.Frames(1);
        }

        [Fact]
        public void OrdinaryEventsAndThenTheGreatFloodArriveWhenTheirTimeComes()
        {
            // Strong winds are off, so the first scheduled event must be one of the three ordinary
            // types.
            using (ModWorld mod = new ModWorld("[Strong Winds]\nEvent chance = 0\n"))
            {
                Assert.Matches("^scheduler quiet=0m nextOrdinary=[1-9][0-9]*m nextGreatTarget=[1-9][0-9]*m", mod.Type("floods schedule"));

                SkipTo(mod, mod.State.NextOrdinaryEventWorldSeconds);
                FloodEventType ordinary = mod.State.EventType;
                Assert.Contains(ordinary, new[] { FloodEventType.StormTide, FloodEventType.Drought, FloodEventType.FlashSurge });
                Assert.Equal(FloodPhase.Omen, mod.State.Phase);
                Assert.False(mod.State.ManualEvent);

                // Each jump to the end of the current phase advances one phase, until the event is
                // Dormant again.
                while (mod.State.Phase != FloodPhase.Dormant)
                {
                    SkipTo(mod, mod.State.PhaseEndsWorldSeconds);
                }
                Assert.Contains("The waters begin to settle.", mod.Messages);

                // The great flood starts only at the later of its target time and the end of
                // global recovery.
                SkipTo(mod, Math.Max(mod.State.NextGreatFloodWorldSeconds, mod.State.GlobalRecoveryEndsWorldSeconds));
                Assert.Equal(FloodEventType.GreatFlood, mod.State.EventType);
                Assert.Equal(FloodPhase.Omen, mod.State.Phase);
            }
        }

        [Fact]
        public void DrynessRisesInDryWeatherAndFallsInRain()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods dryness 0.5");
                // Starting from 0.5, 900 s of clear weather must raise dryness. 300 s of rain must
                // then cut it by more than 0.2.
                mod.World.Wait(900f);
                float dry = Dryness(mod.Type("floods status"));
                Assert.True(dry > 0.5f, "dry weather: " + dry);

                mod.World.Weather.m_naturalEnvironment = "Rain";
                mod.World.Wait(300f);
                Assert.True(Dryness(mod.Type("floods status")) < dry - 0.2f);
            }
        }

        /// <summary>
        /// Reads the dryness= value from the status reply in the invariant culture.
        /// </summary>
        private static float Dryness(string status) => float.Parse(Regex.Match(status, "dryness=([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
    }
}
