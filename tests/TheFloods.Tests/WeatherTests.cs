/*
 * Tests how flood and wildfire events drive the forced weather. A great flood at peak forces a
 * thunderstorm and a weak omen forces nothing. Stop or fireout clears whatever the mod forced,
 * while a force set elsewhere is left in place. Config text passed to ModWorld turns the
 * thunderstorm off or picks the wildfire environment.
 */
using Xunit;

namespace TheFloods.Tests
{
    public class WeatherTests
    {
        [Fact]
        public void GreatFloodPeakForcesTheThunderstormAndStopBringsBackTheWeather()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods event greatflood peak");
                Assert.Equal("ThunderStorm", mod.World.Weather.GetCurrentEnvironment().m_name);
                Assert.True(mod.World.Weather.IsWet());

                mod.Type("floods stop");
                Assert.Equal("Clear", mod.World.Weather.GetCurrentEnvironment().m_name);
                Assert.False(mod.World.Weather.IsWet());
            }
        }

        [Fact]
        public void AWeakOmenForcesNothingAndAForceSetElsewhereStays()
        {
            using (ModWorld mod = new ModWorld())
            {
                mod.Type("floods event stormtide omen");
                mod.World.Frames(5);
                // Even after five frames the forced environment is still an empty string, so the
                // omen has not forced any weather.
                Assert.Equal(string.Empty, mod.World.Weather.m_forceEnv);

                // This force is set after the omen and not by the mod, so stopping the flood must
                // leave it alone.
                mod.World.Weather.SetForceEnvironment("Rain");
                mod.Type("floods stop");
                Assert.Equal("Rain", mod.World.Weather.GetCurrentEnvironment().m_name);
            }
        }

        [Fact]
        public void NoThunderstormIsForcedWhenTheSettingIsOff()
        {
            using (ModWorld mod = new ModWorld("[Storm Visuals]\nEnableNativeThunderstorm = false\n"))
            {
                mod.Type("floods event greatflood peak");
                // With the setting off, a great flood peak leaves the default clear weather in
                // place.
                Assert.Equal("Clear", mod.World.Weather.GetCurrentEnvironment().m_name);
            }
        }

        [Fact]
        public void WildfireForcesItsConfiguredWeatherUntilThePutOut()
        {
            using (ModWorld mod = new ModWorld("[Wildfire]\nWildfireForcedEnvironment = Misty\n"))
            {
                mod.Type("floods event wildfire peak");
                // The wildfire forces the environment named in its config, not the thunderstorm.
                Assert.Equal("Misty", mod.World.Weather.GetCurrentEnvironment().m_name);

                mod.Type("floods fireout");
                // Putting the fire out releases the forced weather and returns to Clear.
                Assert.Equal("Clear", mod.World.Weather.GetCurrentEnvironment().m_name);
            }
        }
    }
}
