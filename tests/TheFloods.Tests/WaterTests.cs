/*
 * Tests how a flood height reaches the water tiles. Both the rendered surface and the surface
 * query follow a set height, and a drought lowers them. Tides move them with world time, and each
 * patch setting can be turned off on its own. Each test drives the mod through typed console
 * commands, then steps frames or waits so the change reaches the tiles.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using TheFloods.Example;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class WaterTests
    {
        /// <summary>
        /// Tides are disabled so surface heights equal sea level plus the set value, with nothing
        /// added by time.
        /// </summary>
        private const string NoTides = "[Tides]\nEnableTides = false\n";

        /// <summary>
        /// Checks two things on every tile, to three decimals: the visible surface transform and
        /// what GetWaterSurface reports at the tile's own position.
        /// </summary>
        private static void AssertTiles(ModWorld mod, float expected)
        {
            foreach (WaterVolume tile in mod.World.WaterTiles)
            {
                Assert.Equal(expected, tile.m_waterSurface.transform.position.y, 3);
                Assert.Equal(expected, tile.GetWaterSurface(tile.transform.position), 3);
            }
        }

        [Fact]
        public void SetLiftsSurfaceAndQueryAndStopRestoresThem()
        {
            using (ModWorld mod = new ModWorld(NoTides))
            {
                mod.Type("floods set 2.5");
                // Two frames give the mod time to push the new height onto the tiles.
                mod.World.Frames(2);
                AssertTiles(mod, HostWorld.SeaLevel + 2.5f);

                // The tile's own update puts its surface back at the sea level; the patch lifts it again.
                WaterVolume tile = mod.World.WaterTiles[0];
                typeof(WaterVolume).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tile, null);
                Assert.Equal(HostWorld.SeaLevel + 2.5f, tile.m_waterSurface.transform.position.y, 3);

                // No frames are stepped after stop, so sea level is expected back as soon as the
                // command returns.
                mod.Type("floods stop");
                AssertTiles(mod, HostWorld.SeaLevel);
            }
        }

        [Fact]
        public void DroughtPeakLowersTilesByTheRolledDrawdown()
        {
            using (ModWorld mod = new ModWorld(NoTides))
            {
                string answer = mod.Type("floods event drought peak");
                // The command reply prints the drawdown with a minus sign, and the regex keeps
                // only the digits after it. Invariant culture makes the dot parse as the decimal
                // separator in any locale. For example, a reply of "Rolled drawdown: -1.8" gives
                // 1.8, and PeakMeters is expected near -1.8.
                float drawdown = float.Parse(Regex.Match(answer, @"Rolled drawdown: -([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                mod.World.Frames(1);
                // Only one decimal is compared, which tolerates rounding in the printed value.
                Assert.Equal(-drawdown, mod.State.PeakMeters, 1);
                // The tiles are checked against the exact stored peak rather than the rounded
                // printed value.
                AssertTiles(mod, HostWorld.SeaLevel + mod.State.PeakMeters);
            }
        }

        [Fact]
        public void TidesFollowTheWorldClockUnlessLiveWaterIsOff()
        {
            using (ModWorld mod = new ModWorld())
            {
                // The tide is sampled three times, 200 s of world time apart.
                for (int i = 0; i < 3; i++)
                {
                    mod.World.Wait(200f);
                    double now = mod.World.Net.m_netTime;
                    // The expected tide has an amplitude of 1 m and two full cycles per day. For
                    // example, at a net time of one eighth of DaySeconds, the angle is (1/8)·2π·2
                    // = π/2, so the sine is 1 and the surface is 1 m above sea level.
                    float tide = (float)Math.Sin(now / HostWorld.DaySeconds * 2d * Math.PI * 2d);
                    Assert.Equal(HostWorld.SeaLevel + tide, mod.World.WaterTiles[1].m_waterSurface.transform.position.y, 2);
                }
            }
            // Tides are left at their default here. Even so, with the live water level off, the
            // tiles stay at sea level after 400 s.
            using (ModWorld mod = new ModWorld("[Flood Height]\nEnableLiveWaterLevel = false\n"))
            {
                mod.World.Wait(400f);
                AssertTiles(mod, HostWorld.SeaLevel);
            }
        }

        [Fact]
        public void SurfaceLiftAndQueryPatchEachFollowTheirOwnSetting()
        {
            // With the renderer lift off, the surface transform stays at sea level while queries
            // still report the flooded height.
            using (ModWorld mod = new ModWorld(NoTides + "[Flood Height]\nEnableOceanRendererLift = false\n"))
            {
                mod.Type("floods set 2.5");
                WaterVolume tile = mod.World.WaterTiles[0];
                Assert.Equal(HostWorld.SeaLevel, tile.m_waterSurface.transform.position.y, 3);
                Assert.Equal(HostWorld.SeaLevel + 2.5f, tile.GetWaterSurface(tile.transform.position), 3);
            }
            // This is the converse case: the surface is lifted, but the query reports plain sea
            // level.
            using (ModWorld mod = new ModWorld(NoTides + "[Flood Height]\nEnableWaterSurfaceQueryPatch = false\n"))
            {
                mod.Type("floods set 2.5");
                WaterVolume tile = mod.World.WaterTiles[0];
                Assert.Equal(HostWorld.SeaLevel + 2.5f, tile.m_waterSurface.transform.position.y, 3);
                Assert.Equal(HostWorld.SeaLevel, tile.GetWaterSurface(tile.transform.position), 3);
            }
        }

        [Fact]
        public void PointIsUnderKnownWaterOnlyInsideATileAndBelowTheAppliedHeight()
        {
            using (ModWorld mod = new ModWorld(NoTides))
            {
                mod.Type("floods set 2.5");
                FloodWaterAdapter water = mod.Field<FloodWaterAdapter>("_waterAdapter");
                Vector3 inTile = mod.World.WaterTiles[1].transform.position;
                // The heights 32.4 and 32.6 sit 0.1 m on either side of 32.5, so this pair pins
                // the under-water threshold between them at the tile's position.
                Assert.True(water.IsPointUnderKnownWater(new Vector3(inTile.x, 32.4f, inTile.z)));
                Assert.False(water.IsPointUnderKnownWater(new Vector3(inTile.x, 32.6f, inTile.z)));
                // Here a point at x = 50, height 0, is expected to lie outside tile coverage, so
                // it reports false regardless of depth.
                Assert.False(water.IsPointUnderKnownWater(new Vector3(50f, 0f, 0f)));
            }
        }
    }
}
