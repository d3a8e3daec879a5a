/*
 * Starts the mod on an empty config and checks that each entry held by a FloodConfig field was
 * written with its default value. It then starts again on edited text and reads the edits back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace TheFloods.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesEverySettingAndReadsEditsBack()
        {
            string configPath;
            using (ModWorld mod = new ModWorld())
            {
                configPath = mod.ConfigPath;
                string text = File.ReadAllText(configPath);
                FloodConfig config = mod.Field<FloodConfig>("_config");
                // Reflection finds each non-public instance field of a ConfigEntryBase type, so a
                // new setting is covered without changing the test. Each must appear under its
                // section as "Key = default" on a line of its own, once carriage returns are
                // removed.
                foreach (FieldInfo field in typeof(FloodConfig).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
                {
                    ConfigEntryBase entry = (ConfigEntryBase)field.GetValue(config);
                    Assert.Contains("[" + entry.Definition.Section + "]", text);
                    Assert.Contains("\n" + entry.Definition.Key + " = " + Format(entry.DefaultValue) + "\n", text.Replace("\r", ""));
                }
            }

            // Both Replace calls need the exact default lines from the first run, and
            // ModWorld(edited) writes this text into a fresh folder. The 9 reads back as 5, so the
            // amplitude is held to a top of 5.
            string edited = File.ReadAllText(configPath).Replace("TideAmplitudeMeters = 1", "TideAmplitudeMeters = 9").Replace("SkyDarkening = 0.72", "SkyDarkening = 0.3");
            File.WriteAllText(configPath, edited);
            using (ModWorld mod = new ModWorld(edited))
            {
                FloodConfig config = mod.Field<FloodConfig>("_config");
                Assert.Equal(5f, config.TideAmplitudeMeters.Value);
                Assert.Equal(0.3f, config.SkyDarkening.Value);
            }
        }

        /// <summary>
        /// Bools are written in lower case and numbers in the invariant culture, so 0.72 matches
        /// whatever the machine's locale.
        /// </summary>
        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
