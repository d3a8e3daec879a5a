/*
 * Fires lightning through console commands and checks the results: damage, the bolt's line and
 * light objects, the screen flash, and the natural strikes a storm sends as routed RPCs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class LightningTests
    {
        [Fact]
        public void StrikeMeHurtsTheLocalPlayerWithABoltAndAFlash()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods event stormtide peak");
                Player player = mod.World.LocalPlayer;
                player.m_health = 300f;
                // Test strikes use at least 0.9 storm strength: 40 + (140 - 40) × 0.9 = 130 damage,
                // × 1.5 because the storm's forced thunderstorm has made the player wet.
                Assert.Equal("The Floods: direct lightning strike requested at your position for 195 lightning damage.", mod.Type("floods strikeme"));
                // 300 − 195 leaves 105 health.
                Assert.Equal(105f, player.m_health, 3);
                Assert.Equal("Lightning tears through you!", mod.Messages.Last());
                Assert.Contains(GUI.Drawn, d => d.Image == Texture2D.whiteTexture && d.Color.r == 0.92f);
                Assert.NotEmpty(Resources.FindObjectsOfTypeAll<LineRenderer>());
                Assert.Contains(Resources.FindObjectsOfTypeAll<Light>(), l => l.gameObject.name == "TheFloods_LightningBolt");

                // Thirty frames are enough for the bolt's line renderers to be removed before the
                // near miss is checked.
                mod.World.Frames(30);
                Assert.Empty(Resources.FindObjectsOfTypeAll<LineRenderer>());
                // Once that flash is over, a near miss (0.16 at most) flashes at its own strength.
                mod.Type("floods strike");
                Assert.Contains(GUI.Drawn, d => d.Image == Texture2D.whiteTexture && d.Color.a <= 0.16f);

                // With NonLethalLightning on, the same 195-damage strike from 100 health leaves
                // the player at 1 instead of killing them.
                mod.Field<FloodConfig>("_config").NonLethalLightning.Value = true;
                player.m_health = 100f;
                mod.Type("floods strikeme");
                Assert.Equal(1f, player.m_health, 3);
            }
        }

        [Fact]
        public void StrikeIsANearMissWithoutDamage()
        {
            using (ModWorld mod = new ModWorld())
            {
                // A near miss outside any event leaves the starting 100 health untouched but still
                // draws a bolt.
                Assert.StartsWith("The Floods: near-miss lightning strike requested at", mod.Type("floods strike"));
                Assert.Equal(100f, mod.World.LocalPlayer.m_health);
                Assert.NotEmpty(Resources.FindObjectsOfTypeAll<LineRenderer>());
            }
        }

        [Fact]
        public void AStormSendsStrikesByItselfToEveryPeer()
        {
            using (ModWorld mod = new ModWorld())
            {
                int strikes = 0;
                // The handler only counts RPC calls. No strike may come during the Omen phase, but
                // at least one must come within a minute of Peak.
                ZRoutedRpc.instance.Register<string>(FloodDirector.RpcStrike, (sender, payload) => strikes++);
                mod.Type("floods event greatflood omen");
                mod.World.Wait(60f);
                Assert.Equal(0, strikes);

                mod.Type("floods event greatflood peak");
                mod.World.Wait(60f);
                Assert.True(strikes >= 1);
            }
        }
    }
}
