/*
 * Starts events by console command and checks the results in three places: the director's state,
 * the HUD messages and the sky overlay drawn through GUI.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class EventTests
    {
        [Fact]
        public void StormTidePeakAnnouncesAndDarkensTheSky()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods event stormtide peak");
                Assert.Contains("The storm tide has swallowed the low coast.", mod.Messages);
                // Storm tides peak at 0.72 strength; the overlay is 0.72 × SkyDarkening 0.72 × 0.48 opaque.
                Assert.Contains(GUI.Drawn, d => d.Color.r == 0.026f && Mathf.Abs(d.Color.a - 0.72f * 0.72f * 0.48f) < 0.001f);
            }
        }

        [Fact]
        public void FastForwardWalksEveryPhaseWithAMessage()
        {
            using (ModWorld mod = new ModWorld())
            {
                // Fastforward with no event only answers. Once a flash surge starts, each call
                // moves it one phase on. The event began before Rising, since the first call lands
                // there.
                Assert.Equal("The Floods: no active event to advance.", mod.Type("floods fastforward"));
                mod.Type("floods event flashsurge");
                Assert.Equal("The Floods: advanced to Rising.", mod.Type("floods fastforward"));
                Assert.Equal("The Floods: advanced to Peak.", mod.Type("floods fastforward"));
                Assert.Equal("The Floods: advanced to Receding.", mod.Type("floods fastforward"));
                Assert.Equal("The Floods: advanced to Dormant.", mod.Type("floods fastforward"));
                // There are five messages: one at the start and one for each of the four advances.
                // So index 3 is Receding and index 4 is the return to Dormant.
                string[] messages = mod.Messages.ToArray();
                Assert.Equal("The sea pulls back. An unnatural swell gathers.", messages[0]);
                Assert.Equal("The flash surge is losing its strength.", messages[3]);
                Assert.Equal("The Floods have been silenced.", messages[4]);
                Assert.Equal(5, messages.Length);
            }
        }

        [Fact]
        public void StartAndSetBeginCustomEvents()
        {
            using (ModWorld mod = new ModWorld())
            {
                Assert.Equal("The Floods: custom event started in Rising.", mod.Type("floods start rise"));
                Assert.Equal(FloodEventType.Custom, mod.State.EventType);
                Assert.Equal(FloodPhase.Rising, mod.State.Phase);

                // A set during a custom event in Rising jumps it straight to Peak and stores the
                // value as PeakMeters, negative values included.
                Assert.Equal("The Floods: forced custom water offset set to -1.00m.", mod.Type("floods set -1"));
                Assert.Equal(FloodPhase.Peak, mod.State.Phase);
                Assert.Equal(-1f, mod.State.PeakMeters);
            }
        }
    }
}
