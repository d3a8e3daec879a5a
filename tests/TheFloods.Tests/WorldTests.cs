/*
 * Tests the mod's world lifecycle. State is saved per world to a text file under the config
 * folder, and a new plugin on the same root reads it back. An unreadable file gives a fresh
 * dormant state with a warning. Unloading the plugin mid-flood puts water and weather back.
 */
using System.IO;
using TheFloods.Example;
using Xunit;

namespace TheFloods.Tests
{
    public class WorldTests
    {
        [Fact]
        public void StateIsSavedPerWorldAndLoadedByTheNextPlugin()
        {
            string root;
            using (ModWorld mod = new ModWorld())
            {
                // The root folder is kept so a second world can be built on the same files after
                // this one is disposed.
                root = mod.Root;
                Assert.Contains("The Floods: routed RPC handlers registered.", mod.Log);
                Assert.Contains("The Floods: world controller ready.", mod.Log);
                mod.Type("floods event stormtide");
                // The saved file separates fields with '|'. The Omen phase shows as its integer
                // value between separators, since an event started without a phase word begins at
                // Omen.
                Assert.Contains("|" + (int)FloodPhase.Omen + "|", File.ReadAllText(Path.Combine(root, "config", "modder.thefloods", "Example.floods-state.txt")));
            }
            using (ModWorld mod = new ModWorld(root: root))
            {
                Assert.StartsWith("event=Storm Tide phase=Omen", mod.Type("floods status"));
            }
        }

        [Fact]
        public void ACorruptStateFileGivesAFreshStateAndAWarning()
        {
            string root;
            using (ModWorld mod = new ModWorld())
            {
                root = mod.Root;
            }
            // The third field cannot be parsed as a number, which makes the loader reject the
            // whole file.
            File.WriteAllText(Path.Combine(root, "config", "modder.thefloods", "Example.floods-state.txt"), "7|2|not a number");
            using (ModWorld mod = new ModWorld(root: root))
            {
                Assert.Contains("The Floods: state file could not be read, beginning a fresh inactive state.", mod.Log);
                Assert.StartsWith("event=None phase=Dormant", mod.Type("floods status"));
            }
        }

        [Fact]
        public void UnloadingDuringAFloodPutsTheWaterAndWeatherBack()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods event greatflood peak");
                // A great flood at peak lifts the water more than 7 m above sea level.
                Assert.True(mod.World.WaterTiles[0].m_waterSurface.transform.position.y > HostWorld.SeaLevel + 7f);
                Assert.Equal("ThunderStorm", mod.World.Weather.m_forceEnv);

                mod.World.UnloadPlugin();
                // After unloading and two frames, every tile must be exactly at sea level, with no
                // tolerance, and the forced environment must be cleared.
                mod.World.Frames(2);
                foreach (WaterVolume tile in mod.World.WaterTiles)
                {
                    Assert.Equal(HostWorld.SeaLevel, tile.m_waterSurface.transform.position.y);
                }
                Assert.Equal(string.Empty, mod.World.Weather.m_forceEnv);
            }
        }
    }
}
