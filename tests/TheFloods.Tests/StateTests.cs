/*
 * Checks FloodState's pipe-separated text form. Older layouts still load, a state survives a save
 * and load, and malformed text is refused.
 */
using Xunit;

namespace TheFloods.Tests
{
    public class StateTests
    {
        [Fact]
        public void OlderSaveLayoutsStillLoadAndBrokenOnesAreRefused()
        {
            // The ten-field original layout has no event type: a quiet state was a storm tide world.
            Assert.True(FloodState.TryDeserialize("1|0|0|0|3.5|4|99|-99999|-99999|0", out FloodState quiet));
            Assert.Equal(FloodEventType.StormTide, quiet.EventType);
            Assert.Equal(FloodPhase.Dormant, quiet.Phase);
            // The same ten-field layout, with a different second field and a last field of 1,
            // loads as a manual great flood.
            Assert.True(FloodState.TryDeserialize("1|3|10|20|6|4|99|-99999|-99999|1", out FloodState flooding));
            Assert.Equal(FloodEventType.GreatFlood, flooding.EventType);
            Assert.True(flooding.ManualEvent);

            FloodState saved = new FloodState { Phase = FloodPhase.Receding, EventType = FloodEventType.Drought, PeakMeters = -4.25f, DrynessIndex = 0.5f, QuakeSeed = 42L };
            // A round trip keeps every field that was set and reports format version 7.
            Assert.True(FloodState.TryDeserialize(saved.Serialize(), out FloodState loaded));
            Assert.Equal((FloodPhase.Receding, FloodEventType.Drought, -4.25f, 0.5f, 42L), (loaded.Phase, loaded.EventType, loaded.PeakMeters, loaded.DrynessIndex, loaded.QuakeSeed));
            Assert.Equal(7, loaded.FormatVersion);

            // Text with nine fields or with a non-numeric field is refused, and the out value is
            // null on failure.
            Assert.False(FloodState.TryDeserialize("1|0|0|0|3.5|4|99|-99999|-99999", out _));
            Assert.False(FloodState.TryDeserialize("1|x|0|0|3.5|4|99|-99999|-99999|0", out FloodState broken));
            Assert.Null(broken);
        }
    }
}
