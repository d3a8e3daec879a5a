/*
 * Holds the tunable settings for one kind of flood event, each bound to a BepInEx config entry
 * under that event's own section so it can be edited in the config file. The constructor's default
 * arguments apply only when the file has no value for a key yet. The two height accessors turn a
 * possibly swapped minimum/maximum pair into an ordered range.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TheFloods
{
    internal sealed class FloodEventProfile
    {
        internal readonly FloodEventType Type;
        internal readonly string DisplayName;
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<float> HeightMeters;
        internal readonly ConfigEntry<float> MinimumHeightMeters;
        internal readonly ConfigEntry<float> MaximumHeightMeters;
        internal readonly ConfigEntry<float> OmenDays;
        internal readonly ConfigEntry<float> RisingDays;
        internal readonly ConfigEntry<float> PeakDays;
        internal readonly ConfigEntry<float> RecedingDays;
        internal readonly ConfigEntry<int> CooldownDays;
        internal readonly ConfigEntry<float> DailyChance;

        internal FloodEventProfile(ConfigFile config, FloodEventType type, string section, string displayName,
            float defaultHeight, float defaultMinimumHeight, float defaultMaximumHeight,
            float defaultOmenDays, float defaultRisingDays, float defaultPeakDays, float defaultRecedingDays,
            int defaultCooldownDays, float defaultDailyChance)
        {
            // Type and DisplayName are plain values, not config-backed, so they can't be changed
            // from the config file.
            Type = type; DisplayName = displayName;
            // All keys share one section per profile, which keeps each event's settings apart from
            // the others in the file.
            Enabled = config.Bind(section, "Enabled", true, "Allow this event to occur naturally.");
            HeightMeters = config.Bind(section, "HeightMeters", defaultHeight, "Legacy nominal height retained for older configs. Named events use MinimumHeightMeters and MaximumHeightMeters.");
            // The configured minimum and maximum are read through GetMinimumHeight and
            // GetMaximumHeight below rather than directly, so a reversed pair still yields a
            // usable range.
            MinimumHeightMeters = config.Bind(section, "MinimumHeightMeters", defaultMinimumHeight, "Lowest possible sea-level surge when this event begins. The exact height is rolled once and saved with the event.");
            MaximumHeightMeters = config.Bind(section, "MaximumHeightMeters", defaultMaximumHeight, "Highest possible sea-level surge when this event begins. The exact height is rolled once and saved with the event.");
            OmenDays = config.Bind(section, "OmenDays", defaultOmenDays, "How long the distant warning phase lasts in Valheim days.");
            RisingDays = config.Bind(section, "RisingDays", defaultRisingDays, "How long the water takes to reach its height in Valheim days.");
            PeakDays = config.Bind(section, "PeakDays", defaultPeakDays, "How long the event remains at full strength in Valheim days.");
            RecedingDays = config.Bind(section, "RecedingDays", defaultRecedingDays, "How long the water takes to return in Valheim days.");
            CooldownDays = config.Bind(section, "CooldownDays", defaultCooldownDays, "Minimum completed in-game days before this event can occur naturally again.");
            // Read as a fraction per eligible day, so 0.01 means 1% and 0.25 means one day in four
            // on average.
            DailyChance = config.Bind(section, "DailyChance", defaultDailyChance, "Natural chance for this event on each eligible in-game day. 0.01 = 1%.");
        }

        /// <summary>
        /// If a user sets MinimumHeightMeters to 5 and MaximumHeightMeters to 2, this returns 2 and
        /// GetMaximumHeight returns 5.
        /// </summary>
        internal float GetMinimumHeight() { return Mathf.Min(MinimumHeightMeters.Value, MaximumHeightMeters.Value); }
        /// <summary>
        /// Mirrors GetMinimumHeight, so the two results always satisfy minimum &lt;= maximum,
        /// including when both values are equal.
        /// </summary>
        internal float GetMaximumHeight() { return Mathf.Max(MinimumHeightMeters.Value, MaximumHeightMeters.Value); }
    }
}
