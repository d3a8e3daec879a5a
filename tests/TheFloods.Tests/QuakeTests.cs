/*
 * Runs a quake from a console command and checks its effects: camera tilt, characters and loose
 * bodies sliding towards quake.Downhill, felled trees, rumble audio, and the stop and disabled
 * paths. A last test jumps the clock to the scheduled natural quake.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class QuakeTests
    {
        [Fact]
        public void AQuakeTiltsTheCameraSlidesWhatStandsOnSteepGroundFellsTreesAndRumbles()
        {
            using (ModWorld mod = new ModWorld())
            {
                // The argument sets a 60-second quake, and after six seconds the tilt must exceed
                // 2°.
                Assert.StartsWith("The Floods: earthquake started for 60 s - the land will lean down towards the ", mod.Type("floods quake 60"));
                mod.World.Wait(6f);
                EarthquakeSystem quake = EarthquakeSystem.Current;
                Assert.Contains("The ground lurches beneath your feet - EARTHQUAKE!", mod.Messages);
                Assert.True(quake.TiltDegrees > 2f);
                // The camera's own LateUpdate sets this rotation; the tilt is applied after it.
                Assert.Equal(quake.TiltDegrees, Quaternion.Angle(mod.World.Camera.transform.rotation, Quaternion.Euler(15f, 0f, 0f)), 1);

                // A 36° ramp facing downhill: walkable on level ground, too steep in the tilted frame.
                Vector3 downhill = quake.Downhill;
                // The ramp is on static_solid and is rotated 36° about the horizontal axis across
                // the downhill direction. The greyling starts half a metre above the slope, along
                // its normal.
                GameObject ramp = new GameObject("ramp");
                ramp.layer = LayerMask.NameToLayer("static_solid");
                ramp.transform.SetPositionAndRotation(new Vector3(0f, 40f, -30f), Quaternion.AngleAxis(36f, Vector3.Cross(Vector3.up, downhill)));
                ramp.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
                GameObject greyling = new GameObject("Greyling");
                Vector3 start = ramp.transform.position + ramp.transform.up * 0.5f;
                greyling.transform.position = start;
                greyling.AddComponent<Character>();

                // A loose stone 3 m beside the player, with a net view and a rigid body. After
                // sixty frames its velocity must have a downhill component.
                GameObject stone = new GameObject("Stone");
                stone.transform.position = mod.World.LocalPlayer.transform.position + new Vector3(3f, 0.5f, 0f);
                stone.AddComponent<SphereCollider>();
                stone.AddComponent<ZNetView>();
                Rigidbody body = stone.AddComponent<Rigidbody>();

                // The push is a rate of at most 6 m/s per second, so half a second of sliding gains under 3 m/s.
                mod.World.Frames(10);
                Assert.True(greyling.GetComponent<Rigidbody>().velocity.magnitude < 3f);
                // Sixty frames in all must carry the greyling more than half a metre downhill.
                mod.World.Frames(50);
                Assert.True(Vector3.Dot(greyling.transform.position - start, downhill) > 0.5f);
                Assert.True(Vector3.Dot(body.velocity, downhill) > 0f);

                // Twenty more seconds must fell at least one tree, which then compares equal to
                // null as a destroyed Unity object. The chosen sound must be logged, and a Rumble
                // source must play the earthquake clip above zero volume.
                mod.World.Wait(20f);
                Assert.Contains(mod.World.Trees, t => t == null);
                Assert.Contains("[quake] game sounds that could suit an earthquake: sfx_thunder", mod.Log);
                Assert.Contains("[quake] using the earthquake sound file for the rumble and jolts.", mod.Log);
                Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.gameObject.name.StartsWith("Rumble") && s.clip != null && s.clip.name == "earthquake" && s.volume > 0f);

                Assert.StartsWith("The Floods: quake=active", mod.Type("floods quake status"));
                // Stop fades the quake out. Thirty seconds later the last message marks its end
                // and the tilt is back to 0.
                Assert.Equal("The Floods: the earthquake is dying down.", mod.Type("floods quake stop"));
                mod.World.Wait(30f);
                Assert.Equal("The earth falls still.", mod.Messages.Last());
                Assert.Equal(0f, quake.TiltDegrees);
            }
        }

        [Fact]
        public void QuakeCommandsCheckTheirInputAndTheSetting()
        {
            using (ModWorld mod = new ModWorld("[Earthquakes]\nEnableEarthquakes = false\n"))
            {
                // Argument parsing comes before the setting check, so a bad argument gets the
                // usage line even when earthquakes are disabled.
                Assert.Equal("Usage: floods quake [seconds] | floods quake stop | floods quake status", mod.Type("floods quake abc"));
                Assert.Equal("The Floods: earthquakes are disabled (EnableEarthquakes in [Earthquakes]).", mod.Type("floods quake 60"));
                Assert.EndsWith("(earthquakes are disabled in the config).", mod.Type("floods quake status"));
            }
        }

        [Fact]
        public void NaturalQuakesComeOnTheirSchedule()
        {
            using (ModWorld mod = new ModWorld())
            {
                // A fresh world schedules its first quake in the future. Jumping one second past
                // that time and waiting five seconds makes the quake active.
                Assert.True(mod.State.NextQuakeWorldSeconds > mod.World.Net.m_netTime);
                mod.World.Net.m_netTime = mod.State.NextQuakeWorldSeconds + 1d;
                mod.World.Wait(5f);
                Assert.True(EarthquakeSystem.IsQuakeActive(mod.State, mod.World.Net.m_netTime));
                Assert.Contains("The ground lurches beneath your feet - EARTHQUAKE!", mod.Messages);
            }
        }
    }
}
