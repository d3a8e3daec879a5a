/*
 * Binds every setting of the flood, wildfire, earthquake and strong-wind systems to a BepInEx
 * ConfigFile and keeps the returned ConfigEntry handles as readonly fields. The constructor does
 * all the work in one pass: it binds each key under its section with a default and a description,
 * builds five FloodEventProfile objects from the same file, and deletes the CooldownDays and
 * DailyChance keys from four event sections. Other code holds one instance and reads an entry's
 * Value when it needs it, so a value changed in the file after construction still reaches readers
 * through the same handle. GetProfile maps an event type to its profile, and the two drawdown
 * helpers return the Flash Surge drawdown bounds in ascending order, whatever order the user typed
 * them in.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TheFloods
{
    /// <summary>
    /// Holds only handles, and no value is copied out of the file at construction, so a change to
    /// an entry's Value is seen by every reader of this instance. The fields are readonly, so they
    /// are set once in the constructor and cannot be replaced later. Adding or rebinding a setting
    /// means changing the constructor, not assigning a field.
    /// </summary>
    internal sealed class FloodConfig
    {
        /// <summary>
        /// Nothing in this class reads this switch. The constructor binds every other entry whether
        /// it is true or false, so turning it off leaves all the settings below in the file and
        /// readable by other code.
        /// </summary>
        internal readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Counted in whole Valheim days. It has no AcceptableValueRange, unlike
        /// EarthquakeMinimumWorldDay, so zero or negative values from the file are not clamped.
        /// StrongWindsMinimumWorldDay is a separate entry with the same default of 6, and changing
        /// one does not move the other.
        /// </summary>
        internal readonly ConfigEntry<int> MinimumWorldDay;
        /// <summary>
        /// The default of 1800 s is a 30-minute day, the length the tide description assumes: 1800
        /// s / 2 cycles = 900 s, the quoted 15 minutes between high tides.
        /// </summary>
        internal readonly ConfigEntry<float> GameDaySeconds;
        /// <summary>
        /// The four phase lengths, in Valheim days, are independent entries with no range. With the
        /// defaults they add up to 0.5 + 2 + 2 + 2 = 6.5 days, which at the 1800 s fallback day is
        /// 11,700 s, or 3.25 hours of play.
        /// </summary>
        internal readonly ConfigEntry<float> OmenDays;
        internal readonly ConfigEntry<float> RisingDays;
        internal readonly ConfigEntry<float> PeakDays;
        internal readonly ConfigEntry<float> RecedingDays;
        /// <summary>
        /// Both heights are in metres and are not clamped. The default 20 m debug cap sits far
        /// above the 3.5 m surge, but this class does not keep MaximumSurgeMeters below
        /// DebugMaximumSurgeMeters.
        /// </summary>
        internal readonly ConfigEntry<float> MaximumSurgeMeters;
        internal readonly ConfigEntry<float> DebugMaximumSurgeMeters;
        /// <summary>
        /// These are FloodEventProfile objects, not ConfigEntry handles. Each is built from the
        /// same ConfigFile in the constructor, and GetProfile returns it for its FloodEventType.
        /// </summary>
        internal readonly FloodEventProfile StormTide;
        internal readonly FloodEventProfile FlashSurge;
        internal readonly FloodEventProfile GreatFlood;
        internal readonly FloodEventProfile Drought;
        internal readonly FloodEventProfile Wildfire;

        /// <summary>
        /// Scheduler delays are in active world hours. Each minimum and maximum is a separate entry
        /// bound with a plain description, so BepInEx neither clamps them nor keeps the minimum
        /// below the maximum. With the defaults, the first ordinary event waits between 0.75 and 2
        /// hours after MinimumWorldDay.
        /// </summary>
        internal readonly ConfigEntry<float> FirstOrdinaryEventMinimumHours;
        internal readonly ConfigEntry<float> FirstOrdinaryEventMaximumHours;
        /// <summary>
        /// By default the recovery windows grow with event size: 1.5–3.5 h after a Storm Tide or
        /// Drought, 2.5–5 h after a Flash Surge, and 6–10 h after the Great Flood.
        /// </summary>
        internal readonly ConfigEntry<float> OrdinaryRecoveryMinimumHours;
        internal readonly ConfigEntry<float> OrdinaryRecoveryMaximumHours;
        internal readonly ConfigEntry<float> FlashSurgeRecoveryMinimumHours;
        internal readonly ConfigEntry<float> FlashSurgeRecoveryMaximumHours;
        internal readonly ConfigEntry<float> GreatFloodRecoveryMinimumHours;
        internal readonly ConfigEntry<float> GreatFloodRecoveryMaximumHours;
        /// <summary>
        /// These are relative weights for picking the next ordinary event. The defaults 45 + 40 +
        /// 15 add up to 100, so each reads as a percentage share: Storm Tide 45 %, Drought 40 %,
        /// Flash Surge 15 %. Changing one weight changes every share. Raising Flash Surge to 35,
        /// for example, makes the total 120 and its share 35 / 120 ≈ 29 %.
        /// </summary>
        internal readonly ConfigEntry<float> StormTideWeight;
        internal readonly ConfigEntry<float> DroughtWeight;
        internal readonly ConfigEntry<float> FlashSurgeWeight;
        /// <summary>
        /// Great Flood timing in total world hours. The defaults rise in order: eligible at 8,
        /// target 15–25 and forced by 32 for the first flood, then 35–60 and forced by 72 for
        /// repeats. None of these entries is clamped or ordered against the others, so a user can
        /// set a force-by age earlier than the eligible age.
        /// </summary>
        internal readonly ConfigEntry<float> GreatFloodFirstEligibleWorldHours;
        internal readonly ConfigEntry<float> GreatFloodFirstTargetMinimumWorldHours;
        internal readonly ConfigEntry<float> GreatFloodFirstTargetMaximumWorldHours;
        internal readonly ConfigEntry<float> GreatFloodFirstForceByWorldHours;
        internal readonly ConfigEntry<float> GreatFloodRepeatMinimumHours;
        internal readonly ConfigEntry<float> GreatFloodRepeatMaximumHours;
        internal readonly ConfigEntry<float> GreatFloodRepeatForceByHours;

        /// <summary>
        /// SevereDroughtChance is a fraction, where 0.2 means one in five, and it has no range, so
        /// a value above 1 or below 0 is passed on as typed. The default 5–7.5 m band begins where
        /// the normal 3–5 m retreat named in its description ends.
        /// </summary>
        internal readonly ConfigEntry<float> SevereDroughtChance;
        internal readonly ConfigEntry<float> SevereDroughtMinimumMeters;
        internal readonly ConfigEntry<float> SevereDroughtMaximumMeters;
        /// <summary>
        /// Read the drawdown bounds through GetFlashSurgeDrawdownMinimum and
        /// GetFlashSurgeDrawdownMaximum rather than the raw entries. Those helpers return the two
        /// values in ascending order even when the file holds them reversed.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableFlashSurgeDrawdown;
        internal readonly ConfigEntry<float> FlashSurgeDrawdownMinimumMeters;
        internal readonly ConfigEntry<float> FlashSurgeDrawdownMaximumMeters;
        /// <summary>
        /// EnableTides is a separate entry. Its description says tides need EnableLiveWaterLevel,
        /// but this class does not link the two, so turning the live level off leaves EnableTides
        /// unchanged in the file.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableLiveWaterLevel;
        internal readonly ConfigEntry<bool> EnableTides;
        /// <summary>
        /// BepInEx clamps this to 0–5 m, so a file value of 8 is read back as 5. The swing from low
        /// to high tide is twice the amplitude: the default 1 m gives 2 m between the extremes.
        /// </summary>
        internal readonly ConfigEntry<float> TideAmplitudeMeters;
        /// <summary>
        /// Clamped to 0.25–8. On an 1800 s day one cycle lasts 1800 / cycles seconds: 900 s at the
        /// default 2, 7200 s at the minimum 0.25, and 225 s at the maximum 8.
        /// </summary>
        internal readonly ConfigEntry<float> TideCyclesPerDay;
        internal readonly ConfigEntry<bool> EnableWaterSurfaceQueryPatch;
        internal readonly ConfigEntry<bool> EnableOceanRendererLift;
        internal readonly ConfigEntry<float> OceanRendererMinimumSpan;
        internal readonly ConfigEntry<float> WaterSurfaceScanSeconds;
        internal readonly ConfigEntry<bool> EnableNativeThunderstorm;
        /// <summary>
        /// Holds an environment name as a plain string with no check. Its default, ThunderStorm,
        /// also appears in the default RainEnvironmentNames list, so with both defaults the forced
        /// storm is listed as wet rain. Editing one of the two strings without the other breaks
        /// that match.
        /// </summary>
        internal readonly ConfigEntry<string> NativeStormEnvironment;
        /// <summary>
        /// NativeStormStartStrength 0.45, PlayerStrikeMinStrength 0.55 and RainWetStormStrength
        /// 0.62 are all thresholds on storm strength, with defaults rising in that order. They are
        /// unclamped and independent, so nothing prevents a strike threshold set below the storm
        /// start.
        /// </summary>
        internal readonly ConfigEntry<float> NativeStormStartStrength;
        internal readonly ConfigEntry<float> SkyDarkening;
        /// <summary>
        /// The two screen-space options default to false. Their opacity and height entries are
        /// still bound, so those keys stay in the file and keep their values while the options are
        /// off.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableBlackHorizonStormBank;
        internal readonly ConfigEntry<float> HorizonStormBankOpacity;
        internal readonly ConfigEntry<float> HorizonStormBankHeight;
        internal readonly ConfigEntry<bool> EnableDistantLightningFlashes;
        internal readonly ConfigEntry<float> WildfireSkyTintStrength;
        internal readonly ConfigEntry<bool> EnableApproachingStormFront;
        internal readonly ConfigEntry<float> StormFrontDarkness;
        internal readonly ConfigEntry<float> StormFrontHorizonHeight;
        /// <summary>
        /// Keys in this group contain spaces, such as "Enable Custom Storm Audio". BepInEx stores
        /// the key string exactly as written, so that string, not the field name, must stay the
        /// same or existing files lose their saved values.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableCustomStormAudio;
        /// <summary>
        /// The volume entries are unclamped multipliers. Indoor and outdoor volumes are separate
        /// from the master volume, which its description applies to all custom storm audio.
        /// </summary>
        internal readonly ConfigEntry<float> MasterStormAudioVolume;
        internal readonly ConfigEntry<float> IndoorStormAudioVolume;
        internal readonly ConfigEntry<float> OutdoorWindAudioVolume;
        internal readonly ConfigEntry<float> AudioFadeDuration;
        internal readonly ConfigEntry<bool> DebugAudioLogging;

        /// <summary>
        /// With the defaults, the strike gap runs from 25 s at peak to 90 s at the storm edge, and
        /// damage runs from 40 to 140. Multiplying peak damage by the 1.5 wet multiplier gives 140
        /// × 1.5 = 210.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableLightningStrikes;
        internal readonly ConfigEntry<bool> EnableAmbientBolts;
        internal readonly ConfigEntry<float> PlayerStrikeMinStrength;
        /// <summary>
        /// The gap and damage pairs have no range and no ordering rule. Only the defaults keep each
        /// minimum below its maximum.
        /// </summary>
        internal readonly ConfigEntry<float> StrikeGapMinSeconds;
        internal readonly ConfigEntry<float> StrikeGapMaxSeconds;
        internal readonly ConfigEntry<float> DirectHitChance;
        internal readonly ConfigEntry<float> StrikeGraceSeconds;
        internal readonly ConfigEntry<float> MinLightningDamage;
        internal readonly ConfigEntry<float> MaxLightningDamage;
        internal readonly ConfigEntry<float> WetDamageMultiplier;
        internal readonly ConfigEntry<float> LightningPushForce;
        internal readonly ConfigEntry<bool> RequireExposed;
        internal readonly ConfigEntry<bool> NonLethalLightning;
        /// <summary>
        /// The bolt light and duration values are unclamped. Per its description, the renderer
        /// enforces its own visible hold, so lowering BoltDurationSeconds may not shorten what is
        /// seen.
        /// </summary>
        internal readonly ConfigEntry<float> BoltLightIntensity;
        internal readonly ConfigEntry<float> BoltLightRange;
        internal readonly ConfigEntry<float> BoltDurationSeconds;
        /// <summary>
        /// The default of 12 per minute at peak works out to one ambient bolt every 5 s on average.
        /// </summary>
        internal readonly ConfigEntry<float> AmbientBoltsPerMinuteAtPeak;
        internal readonly ConfigEntry<bool> EnableThunderAudio;
        internal readonly ConfigEntry<float> ThunderVolume;
        /// <summary>
        /// The flash-to-thunder delay is distance divided by this speed: at 340 m/s, a strike 680 m
        /// away is heard 2 s after the flash. The config layer does not block zero or negative
        /// values.
        /// </summary>
        internal readonly ConfigEntry<float> SpeedOfSoundMetersPerSecond;

        /// <summary>
        /// A single comma-separated string, with eight names by default. This class does not split
        /// it, and an environment name that itself contains a comma cannot be listed, because the
        /// comma is the separator.
        /// </summary>
        internal readonly ConfigEntry<string> RainEnvironmentNames;
        /// <summary>
        /// Dryness rises per rainless active hour. At the default 0.055 per hour, climbing from 0
        /// to the 0.7 spontaneous threshold takes about 0.7 / 0.055 ≈ 12.7 hours. The drought
        /// multiplier of 3 makes the rate 0.165 per hour, or about 4.2 hours.
        /// </summary>
        internal readonly ConfigEntry<float> DrynessRisePerHour;
        internal readonly ConfigEntry<float> DrynessRiseDroughtMultiplier;
        /// <summary>
        /// 900 s is 15 real minutes of rain or storm to bring dryness from 1 toward 0.
        /// </summary>
        internal readonly ConfigEntry<float> DrynessRainResetSeconds;
        internal readonly ConfigEntry<float> RainWetStormStrength;
        internal readonly ConfigEntry<float> WildfireWeight;
        internal readonly ConfigEntry<float> SpontaneousDrynessThreshold;
        internal readonly ConfigEntry<float> SpontaneousPerWindowChance;
        internal readonly ConfigEntry<float> SpontaneousWindowMinimumHours;
        internal readonly ConfigEntry<float> SpontaneousWindowMaximumHours;
        /// <summary>
        /// LightningIgnitionChance is the base chance before dryness and the per-biome flammability
        /// entries further down are applied. The base itself has no range.
        /// </summary>
        internal readonly ConfigEntry<float> LightningIgnitionChance;
        /// <summary>
        /// Start distances from the player, 40–120 m by default, unclamped and unordered. The
        /// WildfireStartLocations description quotes the same 40–120 m, so changing these leaves
        /// that text out of step.
        /// </summary>
        internal readonly ConfigEntry<float> IgnitionMinRadius;
        internal readonly ConfigEntry<float> IgnitionMaxRadius;
        /// <summary>
        /// WildfireStartLocations is clamped to 1–3 fires at once, and WildfireSequenceCount to 1–6
        /// fires in turn. With the defaults, an event burns 3 fires one after another. With 3 fires
        /// at once, each with its own MaxFireNodes budget per the description, up to 3 × 220 = 660
        /// points can burn together.
        /// </summary>
        internal readonly ConfigEntry<int> WildfireStartLocations;
        internal readonly ConfigEntry<int> WildfireSequenceCount;
        /// <summary>
        /// An unclamped integer. The area figure in its description assumes the 8 m
        /// SpreadStepMeters, so changing the spacing changes the area that 220 points cover.
        /// </summary>
        internal readonly ConfigEntry<int> MaxFireNodes;
        /// <summary>
        /// Clamped to 0.1–5, so a file value of 6 reads as 5. The target is this fraction of sprint
        /// speed: at about 7 m/s, the default 0.55 is roughly 3.9 m/s.
        /// </summary>
        internal readonly ConfigEntry<float> FireFrontSpeedMultiplier;
        internal readonly ConfigEntry<float> SpreadChance;
        /// <summary>
        /// Fire point spacing in metres. It also sizes the ember bed through
        /// EmberBedRadiusMultiplier, giving 1.9 × 8 = 15.2 m by default. The 70 % rule in its
        /// description keeps points at least 5.6 m apart.
        /// </summary>
        internal readonly ConfigEntry<float> SpreadStepMeters;
        internal readonly ConfigEntry<float> NodeLifeSeconds;
        internal readonly ConfigEntry<float> NodeRadius;
        /// <summary>
        /// Damage per tick and seconds between ticks combine into a rate: 10 per 1 s is 10 per
        /// second, and halving the interval to 0.5 s doubles it to 20. Neither value is clamped, so
        /// a zero interval is not blocked here.
        /// </summary>
        internal readonly ConfigEntry<float> PlayerFireDamagePerTick;
        internal readonly ConfigEntry<float> FireDamageIntervalSeconds;
        internal readonly ConfigEntry<bool> DamageStructures;
        /// <summary>
        /// Unclamped. Per its description, low values keep the spread close to an even ring, and
        /// 0.2 gives only a slight downwind lean.
        /// </summary>
        internal readonly ConfigEntry<float> DownwindBias;

        /// <summary>
        /// WildfireTreefallChance is a fraction, where 0.1 is one tree in ten. It has no range,
        /// unlike the earthquake chances.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableWildfireTreefall;
        internal readonly ConfigEntry<float> WildfireTreefallChance;
        internal readonly ConfigEntry<bool> EnableSpotFires;
        /// <summary>
        /// With a 2.5 s interval and a 0.7 chance, the defaults give on average 0.7 / 2.5 = 0.28
        /// spot fires per second, about 17 a minute, while the node budget allows. The 8–40 m
        /// distances are separate, unordered entries.
        /// </summary>
        internal readonly ConfigEntry<float> SpotFireChance;
        internal readonly ConfigEntry<float> SpotFireIntervalSeconds;
        internal readonly ConfigEntry<float> SpotFireMinDistanceMeters;
        internal readonly ConfigEntry<float> SpotFireMaxDistanceMeters;
        internal readonly ConfigEntry<string> WildfireForcedEnvironment;
        /// <summary>
        /// EmberBedRadiusMultiplier multiplies SpreadStepMeters rather than giving metres, so
        /// changing the spacing also resizes the ember bed.
        /// </summary>
        internal readonly ConfigEntry<bool> EmberBedEnabled;
        internal readonly ConfigEntry<float> EmberBedRadiusMultiplier;
        internal readonly ConfigEntry<float> EmberBedOpacity;
        internal readonly ConfigEntry<float> FlameStretchLength;
        internal readonly ConfigEntry<float> MaxDetailedFireDistance;
        /// <summary>
        /// Bound with an enum type. BepInEx writes the member name to the file and parses names
        /// back, so renaming a WildfireVfxSourceMode member would no longer match values saved in
        /// existing files.
        /// </summary>
        internal readonly ConfigEntry<WildfireVfxSourceMode> WildfireVfxMode;
        /// <summary>
        /// Per its description, setting EnableParticlePackVfx to false overrides WildfireVfxMode.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableParticlePackVfx;
        internal readonly ConfigEntry<string> FireAssetBundlePath;
        internal readonly ConfigEntry<string> FireTextureFolderPath;
        /// <summary>
        /// The three intensity multipliers default to 1 and are not clamped.
        /// </summary>
        internal readonly ConfigEntry<float> FlameIntensityMultiplier;
        internal readonly ConfigEntry<float> SmokeIntensityMultiplier;
        internal readonly ConfigEntry<float> SparkIntensityMultiplier;
        /// <summary>
        /// Unclamped, so the config layer does not block 0 or negative values.
        /// </summary>
        internal readonly ConfigEntry<int> MaxActiveFireLights;
        /// <summary>
        /// Clamped to 40–1000 m. The default distances nest: full particle detail within 60 m
        /// (MaxDetailedFireDistance), drawing within 120 m, and smoke haze starting at 250 m
        /// (SmokySkyRadius, clamped to 50–1000).
        /// </summary>
        internal readonly ConfigEntry<float> FireVisibleDistance;
        /// <summary>
        /// Per its description, the default uses about 1.7 particle systems per point instead of 5.
        /// At 220 points that is roughly 374 systems against 1,100.
        /// </summary>
        internal readonly ConfigEntry<bool> FullFireEffects;
        internal readonly ConfigEntry<bool> PerformanceLogging;
        /// <summary>
        /// Shimmer strength is clamped to 0–1, and its fade distance to 5–200 m.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableHeatShimmer;
        internal readonly ConfigEntry<float> HeatShimmerStrength;
        internal readonly ConfigEntry<float> HeatShimmerDistance;
        /// <summary>
        /// Haze strength is clamped to 0–1. The ash and plume switches are separate entries, so
        /// each can be on while EnableSmokySky is off.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableSmokySky;
        internal readonly ConfigEntry<float> SmokySkyStrength;
        internal readonly ConfigEntry<float> SmokySkyRadius;
        internal readonly ConfigEntry<bool> EnableFallingAsh;
        internal readonly ConfigEntry<bool> EnableSmokePlumes;
        /// <summary>
        /// ScorchedGroundRecoveryDays is clamped to 0.1–10 in-game days. On an 1800 s day, the
        /// default 1 day is 30 real minutes and the minimum 0.1 is 3 minutes.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableScorchedGround;
        internal readonly ConfigEntry<float> ScorchedGroundRecoveryDays;
        internal readonly ConfigEntry<float> ScorchedGroundStrength;
        /// <summary>
        /// Clamped to 0–10, and 0 is an accepted value.
        /// </summary>
        internal readonly ConfigEntry<int> MaxSmokePlumes;

        /// <summary>
        /// Earthquake timing. Each hour entry is clamped on its own range (0.1–100 and 0.1–200),
        /// and both durations to 30–1800 s, which does not keep the minimum below the maximum. With
        /// the defaults, quakes last 240–300 s, or 4–5 minutes, and come 1–2.5 hours apart.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableEarthquakes;
        internal readonly ConfigEntry<int> EarthquakeMinimumWorldDay;
        /// <summary>
        /// These two fields are stored under the keys MinimumHoursBetweenEarthquakes and
        /// MaximumHoursBetweenEarthquakes, not their field names.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeMinimumHours;
        internal readonly ConfigEntry<float> EarthquakeMaximumHours;
        internal readonly ConfigEntry<float> EarthquakeMinimumSeconds;
        internal readonly ConfigEntry<float> EarthquakeMaximumSeconds;
        /// <summary>
        /// The three chances are clamped to 0–1: 0.65 for a Flash Surge omen, 0.8 for a Great Flood
        /// omen, and 0.25 for any other event.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeChanceFlashSurge;
        internal readonly ConfigEntry<float> EarthquakeChanceGreatFlood;
        internal readonly ConfigEntry<float> EarthquakeChanceOtherEvents;
        internal readonly ConfigEntry<bool> EarthquakeTilt;
        /// <summary>
        /// Clamped to 1–30. Each quake rolls 70–100 % of it, so 8.4–12° with the default 12. Per
        /// the heave and slide descriptions, ground slides once its real slope plus the tilt passes
        /// 38°: at a steady 12° tilt, slopes above 26° slide, and during a 34° heave, anything
        /// above 4° does.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeMaxTiltDegrees;
        internal readonly ConfigEntry<bool> EarthquakeLevelOcean;
        internal readonly ConfigEntry<bool> EarthquakeUprightCreatures;
        internal readonly ConfigEntry<bool> EarthquakeLevelSky;
        /// <summary>
        /// Shake strength is clamped to 0–2 and ObjectSlideStrength to 0–3. Per its description, 0
        /// for object slide keeps loose objects in place.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeShakeStrength;
        internal readonly ConfigEntry<bool> EarthquakeSteepSliding;
        internal readonly ConfigEntry<float> EarthquakeHeaveTiltDegrees;
        internal readonly ConfigEntry<float> EarthquakeObjectSlide;
        internal readonly ConfigEntry<bool> EarthquakeTreefall;
        /// <summary>
        /// Trees per minute is clamped to 0–60 and the per-quake cap to 0–200. A 300 s quake at the
        /// default 6 per minute reaches 5 × 6 = 30, the default cap, from the steady rate alone.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeTreesPerMinute;
        internal readonly ConfigEntry<int> EarthquakeMaxTreefalls;
        /// <summary>
        /// Clamped to 15–120 m. With the 7 m spared zone from its description, trees fall in a ring
        /// from 7 m out to 60 m by default.
        /// </summary>
        internal readonly ConfigEntry<float> EarthquakeTreefallRadius;
        internal readonly ConfigEntry<bool> EarthquakeDust;
        internal readonly ConfigEntry<float> EarthquakeRumbleVolume;
        internal readonly ConfigEntry<bool> EarthquakeUseBossSummonSound;
        /// <summary>
        /// RumbleSound may list several game sound names separated by commas, and the default names
        /// one.
        /// </summary>
        internal readonly ConfigEntry<string> EarthquakeRumbleSound;
        internal readonly ConfigEntry<string> EarthquakeCrackSounds;
        /// <summary>
        /// The file name is looked up in the mod's Audio folder, per its description. The
        /// boss-summon and thunder fallbacks apply only when the file is absent.
        /// </summary>
        internal readonly ConfigEntry<string> EarthquakeSoundFile;

        internal readonly ConfigEntry<bool> DebugWildfireVfxLogging;

        /// <summary>
        /// Nine fuel multipliers, none clamped. Ashlands and Deep North default to 0, and
        /// OtherBiomeFlammability covers any biome not among the eight named ones.
        /// </summary>
        internal readonly ConfigEntry<float> MeadowsFlammability;
        internal readonly ConfigEntry<float> BlackForestFlammability;
        internal readonly ConfigEntry<float> PlainsFlammability;
        internal readonly ConfigEntry<float> SwampFlammability;
        internal readonly ConfigEntry<float> MountainFlammability;
        internal readonly ConfigEntry<float> MistlandsFlammability;
        internal readonly ConfigEntry<float> AshlandsFlammability;
        internal readonly ConfigEntry<float> DeepNorthFlammability;
        internal readonly ConfigEntry<float> OtherBiomeFlammability;

        /// <summary>
        /// Strong Winds keys contain spaces and punctuation, such as "Falling-tree damage to
        /// players". These exact strings identify the saved values.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableStrongWinds;
        internal readonly ConfigEntry<float> StrongWindsEventChance;
        internal readonly ConfigEntry<float> StrongWindsCooldownHours;
        internal readonly ConfigEntry<float> StrongWindsDurationMinutes;
        internal readonly ConfigEntry<int> StrongWindsMinimumWorldDay;
        internal readonly ConfigEntry<float> StrongWindsWindStrengthMultiplier;
        internal readonly ConfigEntry<bool> EnableTreefall;
        internal readonly ConfigEntry<float> TreefallChance;
        internal readonly ConfigEntry<float> TreefallDistanceFromPlayer;
        /// <summary>
        /// The per-player and global caps are separate integers. With the defaults, four players
        /// each at their cap of 3 use the whole global 12.
        /// </summary>
        internal readonly ConfigEntry<int> MaxTreefallsPerPlayer;
        internal readonly ConfigEntry<int> MaxTreefallsGlobally;
        /// <summary>
        /// A 120 s zone cooldown is 2 minutes. The 32 m protected radius is a separate unclamped
        /// entry.
        /// </summary>
        internal readonly ConfigEntry<float> TreefallCooldownPerZoneSeconds;
        internal readonly ConfigEntry<float> ProtectedBaseRadius;
        internal readonly ConfigEntry<float> FallingTreeDamageToPlayers;
        internal readonly ConfigEntry<float> FallingTreeDamageToCreatures;
        internal readonly ConfigEntry<bool> StrongWindStructureDamage;
        internal readonly ConfigEntry<float> WindDebrisAmount;
        internal readonly ConfigEntry<bool> StrongWindsDebugMode;
        internal readonly ConfigEntry<bool> StrongWindsDebugIgnoreBaseProtection;

        internal readonly ConfigEntry<bool> DebugLogging;
        internal readonly ConfigEntry<bool> VerboseWaterTileBindingLogs;
        internal readonly ConfigEntry<bool> StartTestEventOnWorldLoad;
        /// <summary>
        /// A free string, not an enum, so the config layer does not catch a misspelled phase. The
        /// description lists Omen, Rising, Peak and Receding.
        /// </summary>
        internal readonly ConfigEntry<string> TestStartPhase;

        /// <summary>
        /// Binds in the order written. For each key, BepInEx returns the value already in the file
        /// if there is one, and writes the default only when the key is new. Changing a default
        /// here therefore does not affect files that already hold the key. A section and key pair
        /// identifies a setting, so editing either string orphans the value already saved.
        /// </summary>
        internal FloodConfig(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch for The Floods.");
            MinimumWorldDay = config.Bind("Event Rules", "MinimumWorldDay", 6,
                "No natural water event can occur before this Valheim day. V0.8 defaults to day 6 so an ordinary event can arrive during an active early world without appearing on day one.");
            // Stored under the key GameDaySecondsFallback, not GameDaySeconds. Renaming that key
            // string would drop a user's saved day length.
            GameDaySeconds = config.Bind("Timeline", "GameDaySecondsFallback", 1800f,
                "Fallback full Valheim day length used only if the game day API is unavailable.");
            OmenDays = config.Bind("Timeline", "OmenDays", 0.5f,
                "Custom/debug event omen duration in Valheim days.");
            RisingDays = config.Bind("Timeline", "RisingDays", 2.0f,
                "Custom/debug event rise duration in Valheim days.");
            PeakDays = config.Bind("Timeline", "PeakDays", 2.0f,
                "Custom/debug event peak duration in Valheim days.");
            RecedingDays = config.Bind("Timeline", "RecedingDays", 2.0f,
                "Custom/debug event receding duration in Valheim days.");
            MaximumSurgeMeters = config.Bind("Flood Height", "MaximumSurgeMeters", 3.5f,
                "Height used by legacy floods start and debug test events.");
            DebugMaximumSurgeMeters = config.Bind("Flood Height", "DebugMaximumSurgeMeters", 20f,
                "Safety cap for floods set <metres>.");

            // Each profile receives the ConfigFile, its event type, two name strings that are
            // identical here, and a fixed list of numbers whose meaning is set by
            // FloodEventProfile's constructor. The arguments are positional, so any reorder there
            // must be matched in all five calls. The first four names match the section list in
            // RemoveLegacyDailyRollSettings.
            StormTide = new FloodEventProfile(config, FloodEventType.StormTide,
                "Storm Tide", "Storm Tide", 2.5f, 1.5f, 5f,
                60f / 900f, 2f / 12f, 0.2f, 0.2f, 7, 0.075f);
            FlashSurge = new FloodEventProfile(config, FloodEventType.FlashSurge,
                "Flash Surge", "Flash Surge", 10f, 6f, 12f,
                0.035f, 1f / 15f, 0.1f, 3.5f / 15f, 20, 0.028f);
            GreatFlood = new FloodEventProfile(config, FloodEventType.GreatFlood,
                "The Great Flood", "The Great Flood", 12f, 8f, 16f,
                3.5f / 15f, 9f / 15f, 0.4f, 0.6f, 55, 0.0075f);
            Drought = new FloodEventProfile(config, FloodEventType.Drought,
                "Drought", "Drought", 4f, 3f, 5f,
                2f / 20f, 6f / 20f, 0.4f, 0.3f, 10, 0.12f);
            // Wildfire passes 0f for the three values that are positive in the other four
            // profiles. Its name is not in the key-removal section list.
            Wildfire = new FloodEventProfile(config, FloodEventType.Wildfire,
                "Wildfire", "Wildfire", 0f, 0f, 0f,
                60f / 3000f, 0.5f, 0.35f, 0.4f, 12, 0.02f);

            // First-event and recovery ranges are bound as minimum and maximum pairs in the Water
            // Cycle Scheduler section.
            FirstOrdinaryEventMinimumHours = config.Bind("Water Cycle Scheduler", "FirstOrdinaryEventMinimumHours", 0.75f,
                "After MinimumWorldDay, the first ordinary event begins after a hidden random delay in this range. Hours are active server/world hours.");
            FirstOrdinaryEventMaximumHours = config.Bind("Water Cycle Scheduler", "FirstOrdinaryEventMaximumHours", 2f,
                "Largest hidden delay after MinimumWorldDay before the first ordinary event can begin.");
            OrdinaryRecoveryMinimumHours = config.Bind("Water Cycle Scheduler", "OrdinaryRecoveryMinimumHours", 1.5f,
                "Random quiet-world minimum after a Storm Tide or Drought ends before another ordinary event can begin.");
            OrdinaryRecoveryMaximumHours = config.Bind("Water Cycle Scheduler", "OrdinaryRecoveryMaximumHours", 3.5f,
                "Random quiet-world maximum after a Storm Tide or Drought ends before another ordinary event can begin.");
            FlashSurgeRecoveryMinimumHours = config.Bind("Water Cycle Scheduler", "FlashSurgeRecoveryMinimumHours", 2.5f,
                "Random quiet-world minimum after a Flash Surge ends before another ordinary event can begin.");
            FlashSurgeRecoveryMaximumHours = config.Bind("Water Cycle Scheduler", "FlashSurgeRecoveryMaximumHours", 5f,
                "Random quiet-world maximum after a Flash Surge ends before another ordinary event can begin.");
            GreatFloodRecoveryMinimumHours = config.Bind("Water Cycle Scheduler", "GreatFloodRecoveryMinimumHours", 6f,
                "Random quiet-world minimum after the Great Flood ends before any natural water event can begin.");
            GreatFloodRecoveryMaximumHours = config.Bind("Water Cycle Scheduler", "GreatFloodRecoveryMaximumHours", 10f,
                "Random quiet-world maximum after the Great Flood ends before any natural water event can begin.");
            StormTideWeight = config.Bind("Water Cycle Scheduler", "StormTideWeight", 45f,
                "Relative chance that the next ordinary water event is a Storm Tide.");
            DroughtWeight = config.Bind("Water Cycle Scheduler", "DroughtWeight", 40f,
                "Relative chance that the next ordinary water event is a Drought.");
            FlashSurgeWeight = config.Bind("Water Cycle Scheduler", "FlashSurgeWeight", 15f,
                "Relative chance that the next ordinary water event is a Flash Surge.");
            GreatFloodFirstEligibleWorldHours = config.Bind("Water Cycle Scheduler", "GreatFloodFirstEligibleWorldHours", 8f,
                "The Great Flood cannot naturally occur before this much total active world age.");
            GreatFloodFirstTargetMinimumWorldHours = config.Bind("Water Cycle Scheduler", "GreatFloodFirstTargetMinimumWorldHours", 15f,
                "Earliest target age for a world's first Great Flood. The exact target is hidden and randomized.");
            GreatFloodFirstTargetMaximumWorldHours = config.Bind("Water Cycle Scheduler", "GreatFloodFirstTargetMaximumWorldHours", 25f,
                "Latest target age for a world's first Great Flood. The exact target is hidden and randomized.");
            GreatFloodFirstForceByWorldHours = config.Bind("Water Cycle Scheduler", "GreatFloodFirstForceByWorldHours", 32f,
                "Safety limit: if a mature world still has not seen its first Great Flood, the scheduler waits for the next safe quiet window and begins one by this world age.");
            GreatFloodRepeatMinimumHours = config.Bind("Water Cycle Scheduler", "GreatFloodRepeatMinimumHours", 35f,
                "Minimum active-world hours before another Great Flood can be scheduled after one completes.");
            GreatFloodRepeatMaximumHours = config.Bind("Water Cycle Scheduler", "GreatFloodRepeatMaximumHours", 60f,
                "Maximum randomized active-world hours before another Great Flood is scheduled after one completes.");
            GreatFloodRepeatForceByHours = config.Bind("Water Cycle Scheduler", "GreatFloodRepeatForceByHours", 72f,
                "Safety limit after a Great Flood: the next one will be allowed at the first safe quiet window by this many active-world hours later.");

            SevereDroughtChance = config.Bind("Drought", "SevereDroughtChance", 0.2f,
                "Chance that a naturally scheduled Drought becomes a Severe Drought instead of the normal 3–5m retreat. 0.20 means 20%.");
            SevereDroughtMinimumMeters = config.Bind("Drought", "SevereDroughtMinimumMeters", 5f,
                "Smallest sea retreat for a Severe Drought.");
            SevereDroughtMaximumMeters = config.Bind("Drought", "SevereDroughtMaximumMeters", 7.5f,
                "Largest sea retreat for a Severe Drought.");

            // Runs after the five profiles exist and before the drawdown keys are bound. It
            // removes only CooldownDays and DailyChance, so EnableDrawdown and the drawdown metres
            // in the Flash Surge section are untouched.
            RemoveLegacyDailyRollSettings(config);
            // Stored as EnableDrawdown, DrawdownMinimumMeters and DrawdownMaximumMeters in the
            // Flash Surge section. The FlashSurge prefix exists only in the field names.
            EnableFlashSurgeDrawdown = config.Bind("Flash Surge", "EnableDrawdown", true,
                "Before a Flash Surge, the sea can briefly pull back as a warning.");
            FlashSurgeDrawdownMinimumMeters = config.Bind("Flash Surge", "DrawdownMinimumMeters", 1f,
                "Smallest pre-surge sea retreat in metres. Used only when EnableDrawdown is true.");
            FlashSurgeDrawdownMaximumMeters = config.Bind("Flash Surge", "DrawdownMaximumMeters", 3f,
                "Largest pre-surge sea retreat in metres. Used only when EnableDrawdown is true.");

            EnableLiveWaterLevel = config.Bind("Flood Height", "EnableLiveWaterLevel", true,
                "Master switch for the live flood-water adapter. Use a copied test world first.");
            EnableTides = config.Bind("Tides", "EnableTides", true,
                "Natural tides: the sea rises and falls on a steady cycle tied to the in-game day, on top of any flood or drought. Needs EnableLiveWaterLevel.");
            // The first entry bound with a ConfigDescription that carries an AcceptableValueRange.
            // Only entries bound this way are clamped. Entries bound with a plain string accept
            // any value of their type.
            TideAmplitudeMeters = config.Bind("Tides", "TideAmplitudeMeters", 1.0f,
                new ConfigDescription("How far the sea rises above and falls below its normal level at high and low tide, in metres.",
                    new AcceptableValueRange<float>(0f, 5f)));
            TideCyclesPerDay = config.Bind("Tides", "TideCyclesPerDay", 2.0f,
                new ConfigDescription("High tides per in-game day. 2 = like real seas (two highs and two lows a day, about every 15 real minutes with Valheim's 30-minute day); 1 = one high and one low per day.",
                    new AcceptableValueRange<float>(0.25f, 8f)));
            EnableWaterSurfaceQueryPatch = config.Bind("Flood Height", "EnableWaterSurfaceQueryPatch", true,
                "Uses Valheim WaterVolume terrain-water offsets for live flood physics without editing terrain.");
            EnableOceanRendererLift = config.Bind("Flood Height", "EnableOceanRendererLift", true,
                "Raises terrain-water mesh children so the shoreline visibly floods. Does not move terrain.");
            OceanRendererMinimumSpan = config.Bind("Flood Height", "OceanRendererMinimumSpan", 256f,
                "Legacy compatibility setting. Ocean tiles are identified through their linked Heightmap.");
            WaterSurfaceScanSeconds = config.Bind("Flood Height", "WaterSurfaceScanSeconds", 3f,
                "How often the mod scans for newly loaded terrain water tiles.");
            EnableNativeThunderstorm = config.Bind("Storm Visuals", "EnableNativeThunderstorm", true,
                "Use Valheim's native thunderstorm during active flood phases.");
            NativeStormEnvironment = config.Bind("Storm Visuals", "NativeStormEnvironment", "ThunderStorm",
                "Internal Valheim environment name to force during active flood phases.");
            NativeStormStartStrength = config.Bind("Storm Visuals", "NativeStormStartStrength", 0.45f,
                "Storm strength at which native thunder, rain and lightning begin. The omen remains mostly distant and black before this.");
            SkyDarkening = config.Bind("Storm Visuals", "SkyDarkening", 0.72f,
                "Strength of the storm-darkening overlay. 0 disables it.");
            EnableBlackHorizonStormBank = config.Bind("Storm Visuals", "EnableBlackHorizonStormBank", false,
                "Legacy screen-space storm-bank option. Disabled by default because it could form a hard black horizontal band on some displays.");
            HorizonStormBankOpacity = config.Bind("Storm Visuals", "HorizonStormBankOpacity", 0.88f,
                "Opacity of the distant black storm bank.");
            HorizonStormBankHeight = config.Bind("Storm Visuals", "HorizonStormBankHeight", 0.64f,
                "Vertical screen fraction occupied by the distant storm bank.");
            EnableDistantLightningFlashes = config.Bind("Storm Visuals", "EnableDistantLightningFlashes", true,
                "Adds subtle distant lightning flashes on top of Valheim's native thunderstorm.");
            WildfireSkyTintStrength = config.Bind("Storm Visuals", "WildfireSkyTintStrength", 0.52f,
                "Strength of the warm smoke tint during a wildfire event.");
            EnableApproachingStormFront = config.Bind("Storm Visuals", "EnableApproachingStormFront", false,
                "Legacy screen-space storm-front option. Disabled by default because it could look like a black overlay band instead of a distant sky.");
            StormFrontDarkness = config.Bind("Storm Visuals", "StormFrontDarkness", 0.95f,
                "Opacity of the approaching black storm front at full strength.");
            StormFrontHorizonHeight = config.Bind("Storm Visuals", "StormFrontHorizonHeight", 0.72f,
                "Screen height used by the distant storm-wall cloud band.");
            EnableCustomStormAudio = config.Bind("Storm Audio", "Enable Custom Storm Audio", true,
                "Loads the three supplied MP3 storm loops from TheBrokenCycle/Audio.");
            MasterStormAudioVolume = config.Bind("Storm Audio", "Master Storm Audio Volume", 0.85f,
                "Master volume multiplier for all custom storm audio.");
            IndoorStormAudioVolume = config.Bind("Storm Audio", "Indoor Storm Audio Volume", 0.72f,
                "Volume multiplier for stormoutside.mp3 when the player is inside a sealed shelter.");
            OutdoorWindAudioVolume = config.Bind("Storm Audio", "Outdoor Wind Audio Volume", 0.8f,
                "Volume multiplier for loudwind.mp3 and windthroughtrees.mp3 outdoors.");
            AudioFadeDuration = config.Bind("Storm Audio", "Audio Fade Duration", 4.5f,
                "Seconds used for custom storm audio fades and crossfades.");
            DebugAudioLogging = config.Bind("Storm Audio", "Debug Audio Logging", false,
                "Writes custom storm audio load/playback diagnostics when enabled.");
            EnableLightningStrikes = config.Bind("Lightning", "EnableLightningStrikes", true,
                "Allows storms to create real ground lightning strikes. Direct strikes can damage and kill exposed players.");
            EnableAmbientBolts = config.Bind("Lightning", "EnableAmbientBolts", true,
                "Shows non-damaging procedural bolts around players during active storm phases.");
            PlayerStrikeMinStrength = config.Bind("Lightning", "PlayerStrikeMinStrength", 0.55f,
                "Minimum storm strength before dangerous player-targeting lightning is allowed.");
            StrikeGapMinSeconds = config.Bind("Lightning", "StrikeGapMinSeconds", 25f,
                "Shortest real-time gap between dangerous lightning checks at peak storm strength.");
            StrikeGapMaxSeconds = config.Bind("Lightning", "StrikeGapMaxSeconds", 90f,
                "Longest real-time gap between dangerous lightning checks at the edge of a storm.");
            DirectHitChance = config.Bind("Lightning", "DirectHitChance", 0.02f,
                "Chance that a dangerous strike hits an exposed player directly instead of landing nearby. Kept rare (2%) so a direct hit is possible but unusual; near misses still land close for the drama.");
            StrikeGraceSeconds = config.Bind("Lightning", "StrikeGraceSeconds", 8f,
                "Minimum real-time grace period between damaging strikes on the same player.");
            MinLightningDamage = config.Bind("Lightning", "MinLightningDamage", 40f,
                "Lightning damage near the dangerous-storm threshold.");
            MaxLightningDamage = config.Bind("Lightning", "MaxLightningDamage", 140f,
                "Lightning damage at peak storm strength. This can kill low-health players.");
            WetDamageMultiplier = config.Bind("Lightning", "WetDamageMultiplier", 1.5f,
                "Damage multiplier for wet players struck by lightning.");
            LightningPushForce = config.Bind("Lightning", "LightningPushForce", 8f,
                "Knockback force applied by a direct lightning strike.");
            RequireExposed = config.Bind("Lightning", "RequireExposed", true,
                "Sheltered players are immune to direct lightning strikes.");
            NonLethalLightning = config.Bind("Lightning", "NonLethalLightning", false,
                "If true, direct lightning leaves the player at 1 HP instead of killing them.");
            BoltLightIntensity = config.Bind("Lightning", "BoltLightIntensity", 6f,
                "World light intensity for procedural lightning bolts. V0.9.1 keeps this modest and uses the screen flash for most brightness.");
            BoltLightRange = config.Bind("Lightning", "BoltLightRange", 55f,
                "World light range for procedural lightning bolts. Kept short to avoid bloom streaking.");
            BoltDurationSeconds = config.Bind("Lightning", "BoltDurationSeconds", 0.48f,
                "How long a procedural bolt remains visible. The renderer enforces a visible hold so forks can be read by the eye.");
            AmbientBoltsPerMinuteAtPeak = config.Bind("Lightning", "AmbientBoltsPerMinuteAtPeak", 12f,
                "Approximate number of non-damaging ambient bolts per minute at peak storm strength.");
            EnableThunderAudio = config.Bind("Lightning", "EnableThunderAudio", true,
                "Play distance-delayed thunder cracks after each lightning strike.");
            ThunderVolume = config.Bind("Lightning", "ThunderVolume", 0.8f,
                "Volume multiplier for procedural thunder.");
            SpeedOfSoundMetersPerSecond = config.Bind("Lightning", "SpeedOfSoundMetersPerSecond", 340f,
                "Used to compute the delay between flash and thunder.");
            RainEnvironmentNames = config.Bind("Lightning", "RainEnvironmentNames", "Rain,LightRain,ThunderStorm,SwampRain,Mistlands_rain,Mistlands_thunder,Ashrain,Ashlands_ashrain",
                "Comma-separated environment names that count as wet rain for lightning ignition and wildfire suppression.");
            DrynessRisePerHour = config.Bind("Dryness", "DrynessRisePerHour", 0.055f,
                "How much the saved dryness index rises per active world hour without rain.");
            DrynessRiseDroughtMultiplier = config.Bind("Dryness", "DrynessRiseDroughtMultiplier", 3f,
                "Multiplier for dryness gain during drought phases.");
            DrynessRainResetSeconds = config.Bind("Dryness", "DrynessRainResetSeconds", 900f,
                "Real active seconds of rain/storm needed to pull dryness from 1 toward 0.");
            RainWetStormStrength = config.Bind("Dryness", "RainWetStormStrength", 0.62f,
                "Storm strength at which rain environments make the ground wet enough to block ignition.");
            WildfireWeight = config.Bind("Wildfire", "WildfireWeight", 1f,
                "Reserved tuning weight for wildfire scheduling. Wildfires use their own dryness-driven schedule instead of the water-event pool.");
            SpontaneousDrynessThreshold = config.Bind("Wildfire", "SpontaneousDrynessThreshold", 0.7f,
                "Dryness index required before spontaneous wildfire ignition can be scheduled.");
            SpontaneousPerWindowChance = config.Bind("Wildfire", "SpontaneousPerWindowChance", 0.05f,
                "Chance per wildfire schedule window to ignite when dryness and biome fuel allow it.");
            SpontaneousWindowMinimumHours = config.Bind("Wildfire", "SpontaneousWindowMinimumHours", 1f,
                "Shortest active-world delay between spontaneous wildfire ignition checks.");
            SpontaneousWindowMaximumHours = config.Bind("Wildfire", "SpontaneousWindowMaximumHours", 3f,
                "Longest active-world delay between spontaneous wildfire ignition checks.");
            LightningIgnitionChance = config.Bind("Wildfire", "LightningIgnitionChance", 0.25f,
                "Base chance that a dry lightning strike ignites a wildfire, before dryness and biome flammability are applied.");
            IgnitionMinRadius = config.Bind("Wildfire", "IgnitionMinRadius", 40f,
                "Closest distance from the player that each of a wildfire's starting fires may be placed.");
            IgnitionMaxRadius = config.Bind("Wildfire", "IgnitionMaxRadius", 120f,
                "Farthest distance from the player that each of a wildfire's starting fires may be placed.");
            // Bound before WildfireStartLocations although declared after it. The bind order does
            // not change which value either entry returns.
            WildfireSequenceCount = config.Bind("Wildfire", "WildfireSequenceCount", 3,
                new ConfigDescription("How many fires each wildfire event burns, ONE AT A TIME. The event's spreading time (about 25 minutes) is split evenly between them: each fire spreads for its share, then dies down over a few seconds and the next one starts near the player. Only one fire is ever burning, which keeps the load steady. 1 = a single fire for the whole event.",
                    new AcceptableValueRange<int>(1, 6)));
            WildfireStartLocations = config.Bind("Wildfire", "WildfireStartLocations", 1,
                new ConfigDescription("FIRES AT ONCE (1-3, default 1). How many separate fires burn at the same time, spread evenly around the player 40-120 m away. Each fire gets its own MaxFireNodes budget, so 2 fires = twice the burning area and roughly twice the cost.",
                    new AcceptableValueRange<int>(1, 3)));
            MaxFireNodes = config.Bind("Wildfire", "MaxFireNodes", 220,
                "Most fire points burning at once. Each point is a full set of flames/smoke/light, so this is the main performance setting together with FireVisibleDistance. 220 points at the default 8 m spacing cover about 7,000 square metres. Lower = smoother, higher = bigger fires.");
            FireFrontSpeedMultiplier = config.Bind("Wildfire", "FireFrontSpeedMultiplier", 0.55f,
                new ConfigDescription("SPEED SLIDER. How fast the fire front moves outward, as a multiple of the local player's sprint speed (read live from the game, about 7 m/s). Default 0.55 = about normal running pace: you can always get away if you keep moving, and sprinting gives a safety margin, but anyone who stops or gets cornered is in trouble; 1 = exactly run speed; 1.1 = slightly faster than you; 0.5 = half speed. The mod measures the real front speed each second and corrects toward this target (see 'floods status'). Also scales spot-fire frequency.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            SpreadChance = config.Bind("Wildfire", "SpreadChance", 1f,
                "Chance that a fire node spreads on each interval during active fire phases.");
            SpreadStepMeters = config.Bind("Wildfire", "SpreadStepMeters", 8f,
                "Spacing of the fire points as the fire spreads (they keep at least 70% of this apart). Each flame is 11-16 m wide, so 8 m keeps the fire continuous with far fewer points than tighter spacing. Smaller = denser but much heavier. Front SPEED is set by FireFrontSpeedMultiplier, not by this.");
            NodeLifeSeconds = config.Bind("Wildfire", "NodeLifeSeconds", 130f,
                "How long a fire node burns before burning out on its own. Shorter so trailing fire dies off quickly and frees budget for the advancing front - this is what lets the fire travel outward across the land rather than staying put. The Receding phase burns everything down faster still.");
            NodeRadius = config.Bind("Wildfire", "NodeRadius", 6f,
                "Base radius around each node that shows fire and can damage the player. The visual front joins neighbouring nodes into a continuous fire line.");
            PlayerFireDamagePerTick = config.Bind("Wildfire", "PlayerFireDamagePerTick", 10f,
                "Fire damage per tick to a player or creature standing in a wildfire (FireDamageIntervalSeconds apart). 10 per second hurts badly but leaves time to run out of the flames.");
            FireDamageIntervalSeconds = config.Bind("Wildfire", "FireDamageIntervalSeconds", 1f,
                "Real seconds between player fire-damage ticks.");
            DamageStructures = config.Bind("Wildfire", "DamageStructures", false,
                "Reserved safety valve for future structure/tree fire damage. The v0.9.0 implementation leaves structures untouched.");
            DownwindBias = config.Bind("Wildfire", "DownwindBias", 0.2f,
                "How strongly fire spread prefers the current wind direction. Low so the fire expands outward roughly evenly in all directions (a growing ring) with only a slight lean downwind.");
            EnableWildfireTreefall = config.Bind("Wildfire", "EnableWildfireTreefall", true,
                "Allows the wildfire to topple a small fraction of the trees it burns through (host-controlled native tree damage).");
            WildfireTreefallChance = config.Bind("Wildfire", "WildfireTreefallChance", 0.1f,
                "Chance (0-1) that fire reaching a tree topples it. Default 0.1 = about 1 in 10 trees fall as the fire passes, so most stay standing but a few dramatically crash down.");
            EnableSpotFires = config.Bind("Wildfire", "EnableSpotFires", true,
                "Occasionally ignites a new fire near an existing one at a wider distance than normal spread, like embers landing ahead of the front. Still bound by MaxFireNodes.");
            SpotFireChance = config.Bind("Wildfire", "SpotFireChance", 0.7f,
                "Chance on each spot-fire check to actually ignite one.");
            SpotFireIntervalSeconds = config.Bind("Wildfire", "SpotFireIntervalSeconds", 2.5f,
                "Real seconds between spot-fire ignition checks during active spread.");
            SpotFireMinDistanceMeters = config.Bind("Wildfire", "SpotFireMinDistanceMeters", 8f,
                "Minimum distance from an existing fire node that a spot fire can ignite.");
            SpotFireMaxDistanceMeters = config.Bind("Wildfire", "SpotFireMaxDistanceMeters", 40f,
                "Maximum distance from an existing fire node that a spot fire can ignite.");
            WildfireForcedEnvironment = config.Bind("Wildfire", "WildfireForcedEnvironment", "",
                "Optional Valheim environment to force during wildfire. Empty leaves natural weather alone.");
            EmberBedEnabled = config.Bind("Wildfire Visuals", "EmberBedEnabled", true,
                "Adds a connected alpha-blended ember bed under wildfire nodes.");
            EmberBedRadiusMultiplier = config.Bind("Wildfire Visuals", "EmberBedRadiusMultiplier", 1.9f,
                "Ember-bed radius as a multiple of SpreadStepMeters.");
            EmberBedOpacity = config.Bind("Wildfire Visuals", "EmberBedOpacity", 0.3f,
                "Base alpha for the wildfire ground ember glow. Kept subtle because the flat ground quad can clip a hard edge into sloped terrain; the point lights provide most of the ground illumination, which wraps slopes smoothly.");
            FlameStretchLength = config.Bind("Wildfire Visuals", "FlameStretchLength", 4.2f,
                "Vertical stretch length for flame particles. Higher values make flames look taller/climbing.");
            MaxDetailedFireDistance = config.Bind("Wildfire Visuals", "MaxDetailedFireDistance", 60f,
                "Distance in metres for full flame and heat-haze particle density before LOD reduces emissions.");
            WildfireVfxMode = config.Bind("Wildfire VFX", "WildfireVfxMode", WildfireVfxSourceMode.Auto,
                "Preferred wildfire visual source. Auto tries an optional AssetBundle, then optional extracted textures, then falls back to the built-in procedural visuals.");
            EnableParticlePackVfx = config.Bind("Wildfire VFX", "EnableParticlePackVfx", true,
                "Master switch for optional Unity Particle Pack-based wildfire VFX. When false, wildfires always use the procedural fallback regardless of WildfireVfxMode.");
            FireAssetBundlePath = config.Bind("Wildfire VFX", "FireAssetBundlePath", "",
                "Optional explicit path to the fire VFX AssetBundle. Empty uses BepInEx/plugins/TheBrokenCycle/Assets/thebrokencycle_firevfx (or thebrokencycle_firevfx.bundle).");
            FireTextureFolderPath = config.Bind("Wildfire VFX", "FireTextureFolderPath", "",
                "Optional explicit path to a folder of extracted fire PNG textures. Empty uses BepInEx/plugins/TheBrokenCycle/Assets/Fire.");
            FlameIntensityMultiplier = config.Bind("Wildfire VFX", "FlameIntensityMultiplier", 1f,
                "Scales flame particle size and emission rate for both procedural and Particle Pack flames.");
            SmokeIntensityMultiplier = config.Bind("Wildfire VFX", "SmokeIntensityMultiplier", 1f,
                "Scales smoke particle emission rate for both procedural and Particle Pack smoke.");
            SparkIntensityMultiplier = config.Bind("Wildfire VFX", "SparkIntensityMultiplier", 1f,
                "Scales ember/spark particle emission rate. Sparks and ember gusts automatically become more prominent during Strong Winds.");
            MaxActiveFireLights = config.Bind("Wildfire VFX", "MaxActiveFireLights", 10,
                "Hard cap on simultaneous real-time point lights across all wildfire nodes, nearest the player first. Each light makes everything it touches costlier to draw, so this is one of the biggest performance levers. Higher = broader firelight, more cost.");
            FireVisibleDistance = config.Bind("Wildfire VFX", "FireVisibleDistance", 120f,
                new ConfigDescription("PERFORMANCE. Fire further than this from you is not drawn at all (no flames, smoke, sparks, light) - it still burns, spreads and does damage, and appears as soon as you come within range. The biggest single saving when a wildfire has spread far across the land. Lower = faster, higher = see distant fire.",
                    new AcceptableValueRange<float>(40f, 1000f)));
            FullFireEffects = config.Bind("Wildfire VFX", "FullFireEffects", false,
                "PERFORMANCE. Off (default): every fire point has flames and ground glow, about a third also smoke and a third sparks, and the subtle ember gusts and heat haze are skipped - about 1.7 particle systems per point instead of 5. On: every point gets all five layers (much heavier; only for strong PCs).");
            PerformanceLogging = config.Bind("Wildfire VFX", "PerformanceLogging", false,
                "Diagnostics: while an event is running, write a [perf] line to LogOutput.log every 3 seconds (FPS, worst frame, milliseconds per frame for each part of the mod, fire point counts). Turn on when reporting lag.");
            EnableHeatShimmer = config.Bind("Wildfire Atmosphere", "EnableHeatShimmer", true,
                "Near a wildfire the air shimmers with heat, using Valheim's own Ashlands heat-distortion camera effect. Lava heat in the Ashlands still works as normal (the stronger of the two is used).");
            HeatShimmerStrength = config.Bind("Wildfire Atmosphere", "HeatShimmerStrength", 0.55f,
                new ConfigDescription("How strong the heat shimmer gets right beside the fire (0-1; Ashlands lava reaches 1).",
                    new AcceptableValueRange<float>(0f, 1f)));
            HeatShimmerDistance = config.Bind("Wildfire Atmosphere", "HeatShimmerDistance", 30f,
                new ConfigDescription("How far from the nearest flames (metres) the heat shimmer fades out.",
                    new AcceptableValueRange<float>(5f, 200f)));
            EnableSmokySky = config.Bind("Wildfire Atmosphere", "EnableSmokySky", true,
                "Near a wildfire the air fills with smoke: brown-orange haze, thicker fog, and sunlight turning orange. Blends back to normal weather as you get away. Does not change the actual weather (no rain/wetness side effects).");
            SmokySkyStrength = config.Bind("Wildfire Atmosphere", "SmokySkyStrength", 0.7f,
                new ConfigDescription("How heavy the smoke haze gets at its thickest (0-1).",
                    new AcceptableValueRange<float>(0f, 1f)));
            SmokySkyRadius = config.Bind("Wildfire Atmosphere", "SmokySkyRadius", 250f,
                new ConfigDescription("Distance from the nearest flames (metres) at which the smoke haze starts.",
                    new AcceptableValueRange<float>(50f, 1000f)));
            EnableFallingAsh = config.Bind("Wildfire Atmosphere", "EnableFallingAsh", true,
                "Grey ash and a few glowing embers drift down around you while you are in the smoke.");
            EnableSmokePlumes = config.Bind("Wildfire Atmosphere", "EnableSmokePlumes", true,
                "Tall columns of dark smoke rise from the fire into the sky, visible from far away.");
            MaxSmokePlumes = config.Bind("Wildfire Atmosphere", "MaxSmokePlumes", 5,
                new ConfigDescription("Most smoke columns at once (they scale with fire size). Each is one cheap particle system.",
                    new AcceptableValueRange<int>(0, 10)));

            EnableEarthquakes = config.Bind("Earthquakes", "EnableEarthquakes", true,
                "Earthquakes: for 4-5 minutes the land tilts (in a different direction each time) while you, creatures, the sea and the sky stay level; the ground shakes and rumbles, you and creatures are pushed downhill, and loose items, fallen logs and carts slide. They happen on their own now and then, and often during the omen of a Flash Surge or Great Flood.");
            EarthquakeMinimumWorldDay = config.Bind("Earthquakes", "EarthquakeMinimumWorldDay", 2,
                new ConfigDescription("No natural earthquakes before this in-game day.", new AcceptableValueRange<int>(0, 1000)));
            EarthquakeMinimumHours = config.Bind("Earthquakes", "MinimumHoursBetweenEarthquakes", 1.0f,
                new ConfigDescription("Shortest gap between natural earthquakes, in real hours of world time (1 hour = 2 in-game days).", new AcceptableValueRange<float>(0.1f, 100f)));
            EarthquakeMaximumHours = config.Bind("Earthquakes", "MaximumHoursBetweenEarthquakes", 2.5f,
                new ConfigDescription("Longest gap between natural earthquakes, in real hours of world time.", new AcceptableValueRange<float>(0.1f, 200f)));
            EarthquakeMinimumSeconds = config.Bind("Earthquakes", "EarthquakeMinimumSeconds", 240f,
                new ConfigDescription("Shortest earthquake, in seconds.", new AcceptableValueRange<float>(30f, 1800f)));
            EarthquakeMaximumSeconds = config.Bind("Earthquakes", "EarthquakeMaximumSeconds", 300f,
                new ConfigDescription("Longest earthquake, in seconds.", new AcceptableValueRange<float>(30f, 1800f)));
            EarthquakeChanceFlashSurge = config.Bind("Earthquakes", "ChanceDuringFlashSurge", 0.65f,
                new ConfigDescription("Chance that a Flash Surge's omen brings an earthquake.", new AcceptableValueRange<float>(0f, 1f)));
            EarthquakeChanceGreatFlood = config.Bind("Earthquakes", "ChanceDuringGreatFlood", 0.8f,
                new ConfigDescription("Chance that a Great Flood's omen brings an earthquake.", new AcceptableValueRange<float>(0f, 1f)));
            EarthquakeChanceOtherEvents = config.Bind("Earthquakes", "ChanceDuringOtherEvents", 0.25f,
                new ConfigDescription("Chance that any other event (Storm Tide, drought, wildfire, Strong Winds) begins with an earthquake.", new AcceptableValueRange<float>(0f, 1f)));
            EarthquakeTilt = config.Bind("Earthquakes", "EnableTilt", true,
                "The land visibly tilts and you slide downhill. Turn off for shaking and rumbling only (e.g. if the tilt makes you feel unwell).");
            EarthquakeMaxTiltDegrees = config.Bind("Earthquakes", "MaxTiltDegrees", 12f,
                new ConfigDescription("How far the land leans for most of an earthquake, in degrees (each quake rolls 70-100% of this, swaying as it goes).", new AcceptableValueRange<float>(1f, 30f)));
            // Clamped to 0–45 degrees, and 0 turns heaves off per its description. The default 34
            // is almost three times the 12° steady tilt.
            EarthquakeHeaveTiltDegrees = config.Bind("Earthquakes", "HeaveTiltDegrees", 34f,
                new ConfigDescription("2-4 times per earthquake the land heaves much further for several seconds, up to this many degrees. Ground that ends up steeper than 38 degrees (its real slope plus the tilt) makes you slide, so heaves are when you may lose your footing. 0 = no heaves.", new AcceptableValueRange<float>(0f, 45f)));
            EarthquakeLevelOcean = config.Bind("Earthquakes", "KeepOceanLevel", true,
                "The sea stays level while the land tilts, so water runs up the low side and pulls back from the high side (visual only - the real water level does not change).");
            EarthquakeUprightCreatures = config.Bind("Earthquakes", "KeepCreaturesUpright", true,
                "You, other players and creatures stay upright while the land tilts under them.");
            EarthquakeLevelSky = config.Bind("Earthquakes", "KeepSkyLevel", true,
                "The sky and horizon stay level while the land tilts.");
            EarthquakeShakeStrength = config.Bind("Earthquakes", "ShakeStrength", 1f,
                new ConfigDescription("Strength of the camera shake (uses Valheim's own shake; the game's Camera Shake option still switches it off).", new AcceptableValueRange<float>(0f, 2f)));
            EarthquakeSteepSliding = config.Bind("Earthquakes", "SlideOnSteepGround", true,
                "You and creatures slide only where the tilt makes the ground really steep: its real slope plus the earthquake's tilt past Valheim's own slide angle (38 degrees for players). Gentle tilts never move you.");
            EarthquakeObjectSlide = config.Bind("Earthquakes", "ObjectSlideStrength", 1f,
                new ConfigDescription("How strongly loose objects (dropped items, fallen logs, carts) feel the tilted gravity and the jolts. 1 = real physics: their own friction decides whether they slide. 0 = they stay put.", new AcceptableValueRange<float>(0f, 3f)));
            EarthquakeTreefall = config.Bind("Earthquakes", "EarthquakeTreefall", true,
                "Trees come crashing down during earthquakes: one or two at every jolt, a steady toppling in between, and a lot more during heaves. They fall downhill. Trees near your buildings are never felled.");
            EarthquakeTreesPerMinute = config.Bind("Earthquakes", "TreesPerMinute", 6f,
                new ConfigDescription("Trees toppled per minute between the jolts at the height of a quake (three times as many during a heave).", new AcceptableValueRange<float>(0f, 60f)));
            EarthquakeMaxTreefalls = config.Bind("Earthquakes", "MaxTreefallsPerQuake", 30,
                new ConfigDescription("Most trees one earthquake can bring down.", new AcceptableValueRange<int>(0, 200)));
            EarthquakeTreefallRadius = config.Bind("Earthquakes", "TreefallRadius", 60f,
                new ConfigDescription("How far from players (metres) trees can fall. Trees closer than 7 m to a player are spared, so there is always a moment to react.", new AcceptableValueRange<float>(15f, 120f)));
            EarthquakeDust = config.Bind("Earthquakes", "EarthquakeDust", true,
                "Clouds of dust burst up from the ground around you at every jolt and heave.");
            EarthquakeRumbleVolume = config.Bind("Earthquakes", "RumbleVolume", 0.8f,
                new ConfigDescription("Volume of the earthquake rumble and cracks.", new AcceptableValueRange<float>(0f, 1f)));
            EarthquakeUseBossSummonSound = config.Bind("Earthquakes", "UseBossSummonSound", true,
                "Use the ground-shaking sound Valheim plays when a boss is summoned at its altar as the earthquake rumble.");
            EarthquakeRumbleSound = config.Bind("Earthquakes", "RumbleSound", "sfx_prespawn",
                "Fallback rumble sound(s), comma-separated game sound names, used when no summoning altar is loaded. The first quake writes a list of suitable game sounds to LogOutput.log ('[quake] game sounds...'). If none is found, slowed-down thunder is used.");
            EarthquakeCrackSounds = config.Bind("Earthquakes", "CrackSounds", "",
                "Optional game sounds played (pitched down) when the ground jolts, comma-separated (e.g. sfx_rock_destroyed). Empty = the jolts use the earthquake sound file.");
            EarthquakeSoundFile = config.Bind("Earthquakes", "EarthquakeSoundFile", "earthquake.mp3",
                "The earthquake sound: an MP3 in the mod's Audio folder (beside TheFloods.dll), looped for the rumble and played in bursts at each jolt. If it is missing, the boss-summon sound (UseBossSummonSound) or slowed thunder is used instead.");
            // The scorched-ground entries are bound here, after the earthquakes, but use the
            // Wildfire Atmosphere section. The section string, not where the Bind call sits,
            // decides the heading BepInEx saves each key under.
            EnableScorchedGround = config.Bind("Wildfire Atmosphere", "EnableScorchedGround", true,
                "Ground the fire passes over turns to bare scorched earth with the grass burnt away, then slowly recovers. Visual only and never saved to the world - your paths, farms and terrain edits are untouched, and a game restart clears all burns.");
            ScorchedGroundRecoveryDays = config.Bind("Wildfire Atmosphere", "ScorchedGroundRecoveryDays", 1f,
                new ConfigDescription("In-game days for burnt ground to fully recover (sleeping skips time, so it recovers overnight).", new AcceptableValueRange<float>(0.1f, 10f)));
            ScorchedGroundStrength = config.Bind("Wildfire Atmosphere", "ScorchedGroundStrength", 0.9f,
                new ConfigDescription("How completely freshly burnt ground turns to bare earth (0-1).", new AcceptableValueRange<float>(0f, 1f)));
            // Also bound out of declaration order. Its Wildfire VFX section groups it with the
            // other VFX keys in the file.
            DebugWildfireVfxLogging = config.Bind("Wildfire VFX", "DebugWildfireVfxLogging", false,
                "Writes wildfire VFX asset loading, fallback, and reload diagnostics to BepInEx LogOutput.log.");

            // Biome multipliers in the Wildfire Biomes section, with defaults from 0 to 1.
            MeadowsFlammability = config.Bind("Wildfire Biomes", "MeadowsFlammability", 1f,
                "Ignition fuel multiplier for Meadows.");
            BlackForestFlammability = config.Bind("Wildfire Biomes", "BlackForestFlammability", 0.9f,
                "Ignition fuel multiplier for Black Forest.");
            PlainsFlammability = config.Bind("Wildfire Biomes", "PlainsFlammability", 1f,
                "Ignition fuel multiplier for Plains.");
            SwampFlammability = config.Bind("Wildfire Biomes", "SwampFlammability", 0.15f,
                "Ignition fuel multiplier for Swamp.");
            MountainFlammability = config.Bind("Wildfire Biomes", "MountainFlammability", 0.1f,
                "Ignition fuel multiplier for Mountain.");
            MistlandsFlammability = config.Bind("Wildfire Biomes", "MistlandsFlammability", 0.5f,
                "Ignition fuel multiplier for Mistlands.");
            AshlandsFlammability = config.Bind("Wildfire Biomes", "AshlandsFlammability", 0f,
                "Ignition fuel multiplier for Ashlands.");
            DeepNorthFlammability = config.Bind("Wildfire Biomes", "DeepNorthFlammability", 0f,
                "Ignition fuel multiplier for Deep North.");
            OtherBiomeFlammability = config.Bind("Wildfire Biomes", "OtherBiomeFlammability", 0.3f,
                "Ignition fuel multiplier for unknown or modded biomes.");

            // The Strong Winds entries use readable keys with spaces. The field names differ from
            // the key strings throughout this group.
            EnableStrongWinds = config.Bind("Strong Winds", "Enable Strong Winds", true,
                "Allows the standalone Strong Winds disaster and Broken Cycle wind escalation.");
            StrongWindsEventChance = config.Bind("Strong Winds", "Event chance", 0.08f,
                "Chance that a strong-winds schedule window starts the event.");
            StrongWindsCooldownHours = config.Bind("Strong Winds", "Cooldown", 5f,
                "Minimum active world hours before another natural Strong Winds check.");
            StrongWindsDurationMinutes = config.Bind("Strong Winds", "Duration", 18f,
                "Approximate real-time duration of a full Strong Winds event.");
            StrongWindsMinimumWorldDay = config.Bind("Strong Winds", "Minimum world progression requirement", 6,
                "Earliest world day for natural Strong Winds.");
            StrongWindsWindStrengthMultiplier = config.Bind("Strong Winds", "Wind strength multiplier", 1f,
                "Overall multiplier for strong-wind force and debris.");
            EnableTreefall = config.Bind("Strong Winds", "Enable treefall", true,
                "Allows host-controlled native tree damage during severe winds.");
            TreefallChance = config.Bind("Strong Winds", "Treefall chance", 0.35f,
                "Chance for each eligible severe gust window to topple one nearby valid tree.");
            TreefallDistanceFromPlayer = config.Bind("Strong Winds", "Treefall distance from player", 55f,
                "Maximum tree candidate scan distance around active players.");
            MaxTreefallsPerPlayer = config.Bind("Strong Winds", "Maximum treefalls per player", 3,
                "Maximum host-triggered treefalls credited near each player per event.");
            MaxTreefallsGlobally = config.Bind("Strong Winds", "Maximum treefalls globally", 12,
                "Maximum host-triggered treefalls per Strong Winds or Broken Cycle event.");
            TreefallCooldownPerZoneSeconds = config.Bind("Strong Winds", "Treefall cooldown per zone", 120f,
                "Cooldown before another tree can be toppled in the same loaded zone.");
            ProtectedBaseRadius = config.Bind("Strong Winds", "Protected base radius", 32f,
                "Radius around beds, portals, workbenches, wards, and player pieces protected from treefall targeting.");
            FallingTreeDamageToPlayers = config.Bind("Strong Winds", "Falling-tree damage to players", 0.55f,
                "Reserved multiplier for vanilla fallen-tree player danger. Lower values keep storms survivable.");
            FallingTreeDamageToCreatures = config.Bind("Strong Winds", "Falling-tree damage to creatures", 0.75f,
                "Reserved multiplier for vanilla fallen-tree creature danger.");
            StrongWindStructureDamage = config.Bind("Strong Winds", "Structure damage setting", false,
                "If false, treefall targeting avoids protected player structures where detectable.");
            WindDebrisAmount = config.Bind("Strong Winds", "Debris amount", 1f,
                "Client-side windblown debris particle density.");
            StrongWindsDebugMode = config.Bind("Strong Winds", "Debug Mode", false,
                "Writes Strong Winds diagnostics to the log.");
            StrongWindsDebugIgnoreBaseProtection = config.Bind("Strong Winds", "Debug ignore base protection", false,
                "Allows strongwinds testtree to ignore base protection for controlled testing.");

            // The Debug section holds the two logging switches and the two test-event entries.
            DebugLogging = config.Bind("Debug", "DebugLogging", false,
                "Writes concise event/state diagnostics to BepInEx LogOutput.log.");
            VerboseWaterTileBindingLogs = config.Bind("Debug", "VerboseWaterTileBindingLogs", false,
                "Logs every individual terrain-water tile. Leave false for normal play.");
            StartTestEventOnWorldLoad = config.Bind("Debug", "StartTestEventOnWorldLoad", false,
                "Starts a custom test flood whenever the host loads a world. Turn off after testing.");
            TestStartPhase = config.Bind("Debug", "TestStartPhase", "Omen",
                "Custom test phase: Omen, Rising, Peak, or Receding.");
        }

        /// <summary>
        /// Maps an event type to one of the five profiles built in the constructor. Any value
        /// outside the five cases, whether another FloodEventType member or an integer cast to the
        /// enum, yields null, so callers must check the result before using it.
        /// </summary>
        internal FloodEventProfile GetProfile(FloodEventType type)
        {
            switch (type)
            {
                case FloodEventType.StormTide: return StormTide;
                case FloodEventType.FlashSurge: return FlashSurge;
                case FloodEventType.GreatFlood: return GreatFlood;
                case FloodEventType.Drought: return Drought;
                case FloodEventType.Wildfire: return Wildfire;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the smaller of the two drawdown entries, so the pair still works when typed in
        /// reverse. With minimum 4 and maximum 2, this returns 2 and GetFlashSurgeDrawdownMaximum
        /// returns 4, a range of 2–4 m. Both entries are read live on every call.
        /// </summary>
        internal float GetFlashSurgeDrawdownMinimum()
        {
            return Mathf.Min(FlashSurgeDrawdownMinimumMeters.Value, FlashSurgeDrawdownMaximumMeters.Value);
        }

        /// <summary>
        /// Mirrors the minimum helper using Mathf.Max. With the defaults 1 and 3, the two helpers
        /// return 1 and 3 unchanged, and equal values give a zero-width range.
        /// </summary>
        internal float GetFlashSurgeDrawdownMaximum()
        {
            return Mathf.Max(FlashSurgeDrawdownMinimumMeters.Value, FlashSurgeDrawdownMaximumMeters.Value);
        }

        /// <summary>
        /// Drops the keys CooldownDays and DailyChance from four event sections. Removing by
        /// ConfigDefinition matches section and key exactly, so a section spelled differently is
        /// left alone. The returned bool is ignored, so a file that never had these keys passes
        /// through without effect.
        /// </summary>
        private static void RemoveLegacyDailyRollSettings(ConfigFile config)
        {
            // Wildfire is not in this list, so its section keeps any keys with these names.
            string[] sections = { "Storm Tide", "Flash Surge", "The Great Flood", "Drought" };
            for (int i = 0; i < sections.Length; i++)
            {
                // Both keys are removed for each section, so four sections times two keys gives
                // eight removals per construction.
                config.Remove(new ConfigDefinition(sections[i], "CooldownDays"));
                config.Remove(new ConfigDefinition(sections[i], "DailyChance"));
            }
        }
    }
}
