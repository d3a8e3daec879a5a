/*
 * Exercises wildfires end to end: starting, spreading, harming and putting out fires, manual
 * ignition, spontaneous ignition by weather and dryness, and the choice of fire art source.
 * FireNodes reads the director's private node list by reflection. Renaming _wildfires, _nodes or a
 * node's Position field breaks every test here that counts or places fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TheFloods.Example;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class FireTests
    {
        private static List<Vector3> FireNodes(ModWorld mod)
        {
            // Each call returns a fresh list of positions copied from the live nodes, so counts
            // taken at different times can be compared.
            object fires = AccessTools.Field(typeof(FloodDirector), "_wildfires").GetValue(mod.Director);
            IList nodes = (IList)AccessTools.Field(typeof(WildfireSystem), "_nodes").GetValue(fires);
            return nodes.Cast<object>().Select(n => (Vector3)AccessTools.Field(n.GetType(), "Position").GetValue(n)).ToList();
        }

        [Fact]
        public void AWildfireBurnsOnDryLandSpreadsHurtsAndGoesOut()
        {
            using (ModWorld mod = new ModWorld())
            {
                // Dryness is set to 1 before the event starts, so the fire has dry ground from its
                // first node.
                mod.Type("floods dryness 1");
                Assert.StartsWith("The Floods: Wildfire started in Rising. 1 fires from you:", mod.Type("floods event wildfire rise"));
                int started = FireNodes(mod).Count;
                Assert.True(started > 0);

                // After ten seconds the fire must have spread. Every node must sit at the ground
                // height to two decimals, no lower than 0.3 m below sea level, and outside any
                // known water.
                mod.World.Wait(10f);
                List<Vector3> nodes = FireNodes(mod);
                Assert.True(nodes.Count > started);
                FloodWaterAdapter water = mod.Field<FloodWaterAdapter>("_waterAdapter");
                foreach (Vector3 node in nodes)
                {
                    Assert.Equal(HostWorld.GroundHeight(node.x, node.z), node.y, 2);
                    Assert.True(node.y >= HostWorld.SeaLevel - 0.3f);
                    Assert.False(water.IsPointUnderKnownWater(node));
                }

                // Standing on a node for three seconds must bring the player to 80 health or less
                // and turn on the camera's heat shimmer.
                mod.World.LocalPlayer.transform.position = nodes[0];
                mod.World.Wait(3f);
                Assert.True(mod.World.LocalPlayer.m_health <= 80f);
                HeatDistortImageEffect shimmer = GameCamera.instance.m_heatDistortImageEffect;
                Assert.True(shimmer.enabled);

                // Rebuilding the fire's art leaves it spreading.
                int before = FireNodes(mod).Count;
                mod.Type("floods wildfirevfx reload");
                mod.World.Wait(5f);
                Assert.True(FireNodes(mod).Count > before);

                // Fireout clears every node. Within three seconds the shimmer turns off and the
                // event drops back to Dormant.
                Assert.Equal("The Floods: wildfire nodes extinguished.", mod.Type("floods fireout"));
                Assert.Empty(FireNodes(mod));
                mod.World.Wait(3f);
                Assert.False(shimmer.enabled);
                Assert.Equal(FloodPhase.Dormant, mod.State.Phase);
            }
        }

        [Fact]
        public void IgniteLightsAFireAtThePointGiven()
        {
            using (ModWorld mod = new ModWorld())
            {
                // Ignite takes x, then z. The node gets the ground height at that point as its y,
                // here at x 0, z 30.
                Assert.EndsWith("It will NOT spread: no wildfire event is in its spreading phase (use 'floods event wildfire rise').", mod.Type("floods ignite 0 30"));
                Assert.Contains(FireNodes(mod), n => Mathf.Abs(n.x) < 0.01f && Mathf.Abs(n.z - 30f) < 0.01f && Mathf.Abs(n.y - HostWorld.GroundHeight(0f, 30f)) < 0.01f);
            }
        }

        [Fact]
        public void ADryWorldCatchesFireByItselfButNotInRain()
        {
            // The first ordinary event is pushed 20 to 30 hours away and strong winds are
            // disabled. That leaves only the spontaneous wildfire, whose window is 0.1 to 0.2
            // hours.
            string config = "[Water Cycle Scheduler]\nFirstOrdinaryEventMinimumHours = 20\nFirstOrdinaryEventMaximumHours = 30\n"
                + "[Wildfire]\nSpontaneousWindowMinimumHours = 0.1\nSpontaneousWindowMaximumHours = 0.2\n[Strong Winds]\nEvent chance = 0\n";
            using (ModWorld mod = new ModWorld(config))
            {
                mod.Type("floods dryness 1");
                // Jumping the clock one second past the forced ignition time must start nothing in
                // rain. The same jump in clear weather starts a wildfire that counts as natural,
                // not manual.
                mod.World.Weather.m_naturalEnvironment = "Rain";
                mod.World.Net.m_netTime = mod.State.WildfireForceWorldSeconds + 1d;
                mod.World.Frames(1);
                Assert.Equal(FloodEventType.None, mod.State.EventType);

                mod.World.Weather.m_naturalEnvironment = "Clear";
                mod.World.Net.m_netTime = mod.State.WildfireForceWorldSeconds + 1d;
                mod.World.Frames(1);
                Assert.Equal(FloodEventType.Wildfire, mod.State.EventType);
                Assert.False(mod.State.ManualEvent);
                Assert.NotEmpty(FireNodes(mod));
            }
        }

        [Fact]
        public void FireArtSourceSwitchesAndFallsBack()
        {
            using (ModWorld mod = new ModWorld())
            {
                // With no fire assets present, the Auto setting runs in Procedural mode.
                Assert.StartsWith("Wildfire VFX: mode=Procedural configured=Auto enabled=True.", mod.Type("floods wildfirevfx status"));

                string folder = Path.Combine(Paths.PluginPath, "TheBrokenCycle", "Assets", "Fire");
                Directory.CreateDirectory(folder);
                // Only files with a valid PNG header count as textures. The 4×8 flame and the 2×2
                // smoke are listed, while the three-byte spark file is left out.
                File.WriteAllBytes(Path.Combine(folder, "flame_01.png"), Png(4, 8));
                File.WriteAllBytes(Path.Combine(folder, "smoke_01.png"), Png(2, 2));
                File.WriteAllBytes(Path.Combine(folder, "spark_01.png"), new byte[] { 1, 2, 3 });
                Assert.Equal("Wildfire VFX: mode=Textures configured=Textures enabled=True. Enhanced VFX Mode: texture folder '" + folder + "'. Textures found: flame_01, smoke_01.", mod.Type("floods wildfirevfx textures"));

                Assert.StartsWith("Wildfire VFX: mode=Procedural configured=Procedural enabled=True. Forced procedural mode", mod.Type("floods wildfirevfx procedural"));
                // Asking for an AssetBundle that doesn't exist keeps Procedural as the running
                // mode. The reply lists the paths searched, including the bundle file under the
                // plugin folder.
                string bundle = mod.Type("floods wildfirevfx assetbundle");
                Assert.StartsWith("Wildfire VFX: mode=Procedural configured=AssetBundle enabled=True. No fire AssetBundle found (looked in: ", bundle);
                Assert.Contains(Path.Combine(Paths.PluginPath, "TheBrokenCycle", "Assets", "thebrokencycle_firevfx.bundle"), bundle);

                // With the flame file deleted and the config set straight to Textures, reload
                // rescans the folder and finds only smoke.
                File.Delete(Path.Combine(folder, "flame_01.png"));
                mod.Field<FloodConfig>("_config").WildfireVfxMode.Value = WildfireVfxSourceMode.Textures;
                Assert.EndsWith("Textures found: smoke_01.", mod.Type("floods wildfirevfx reload"));
            }
        }

        /// <summary>The signature and header chunk of a PNG of the given size.</summary>
        private static byte[] Png(int width, int height)
        {
            // The 33 bytes are an 8-byte signature, a 4-byte length, a 4-byte chunk type, 13 bytes
            // of header data and a 4-byte CRC. png[19] and png[23] are the low bytes of the
            // big-endian width and height, so sizes above 255 would wrap.
            byte[] png = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            png[19] = (byte)width;
            png[23] = (byte)height;
            return png;
        }
    }
}
