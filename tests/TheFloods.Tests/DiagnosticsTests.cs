/*
 * Checks two diagnostic outputs that go to the BepInEx log file, read back through ModWorld.Log:
 * the one-shot water probe and the periodic performance lines.
 */
using System.Linq;
using TheFloods.Example;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void ProbeWritesTheWaterLinesToTheLog()
        {
            // Tides are off, so the only water offset is the forced 2.5 m: the native 30.00 m plus
            // 2.50 m gives the 32.50 m visible and queried surface.
            using (ModWorld mod = new ModWorld("[Tides]\nEnableTides = false\n"))
            {
                mod.Type("floods set 2.5");
                // The probe reports the surface at the player's x and z, here -96 and 0, which
                // falls on the tile named in the expected line.
                mod.World.LocalPlayer.transform.position = new Vector3(-96f, 31f, 0f);
                Assert.Equal("The Floods: water/environment probe written to BepInEx LogOutput.log.", mod.Type("floods probe"));
                string log = mod.Log;
                Assert.Contains("[TheFloods] WATER PROBE BEGIN", log);
                Assert.Contains("[TheFloods] WATER PROBE WaterVolume methods: Single GetWaterSurface(Vector3, Single)", log);
                Assert.Contains("[TheFloods] WATER PROBE baseline: 3 water tiles, native surface 30.00–30.00 m applied=+2.50 m", log);
                Assert.Contains("[TheFloods] WATER PROBE surface at -96.00,0.00: tile 'WaterTile 0' native=30.00m visible=32.50m query=32.50m", log);
                Assert.Contains("[TheFloods] WATER PROBE END", log);
            }
        }

        [Fact]
        public void PerformanceLinesAppearOnlyWhileAnEventRuns()
        {
            using (ModWorld mod = new ModWorld("[Wildfire VFX]\nPerformanceLogging = true\n"))
            {
                // Ten idle seconds with no event must write no perf line. Then 140 frames of 0.05
                // s, seven seconds of a storm tide, must write exactly two.
                mod.World.Wait(10f);
                Assert.DoesNotContain("[perf] fps=", mod.Log);

                mod.Type("floods event stormtide peak");
                mod.World.Frames(140, 0.05f);
                Assert.Equal(2, mod.Log.Split('\n').Count(l => l.Contains("[perf] fps=")));
            }
        }
    }
}
