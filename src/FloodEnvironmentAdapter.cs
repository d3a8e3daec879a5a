using BepInEx.Logging;

namespace TheFloods
{
    /// <summary>
    /// Brings the game's own weather into an event: a storm forces the game's thunderstorm once
    /// it is strong enough, and a wildfire can force a configured environment. It remembers what
    /// it forced, so it only ever releases its own force and leaves one set by anything else.
    /// </summary>
    internal sealed class FloodEnvironmentAdapter
    {
        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        /// <summary>
        /// The environment this adapter forced, or null when it forced none.
        /// </summary>
        private string _forced;

        internal FloodEnvironmentAdapter(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Below the start strength the omen stays a distant, dry darkening, so the game's rain
        /// and thunder only begin once the storm has really arrived.
        /// </summary>
        internal void Apply(FloodPhase phase, float stormStrength)
        {
            Force(_config.NativeStormEnvironment.Value, _config.EnableNativeThunderstorm.Value && phase != FloodPhase.Dormant && stormStrength >= _config.NativeStormStartStrength.Value);
        }

        internal void ApplyWildfire(float intensity)
        {
            Force(_config.WildfireForcedEnvironment.Value, intensity > 0f);
        }

        internal void ReleaseForcedEnvironment()
        {
            if (_forced == null)
            {
                return;
            }
            if (EnvMan.instance != null && EnvMan.instance.m_forceEnv == _forced)
            {
                EnvMan.instance.SetForceEnvironment(string.Empty);
            }
            _logger.LogInfo("The Floods: released the forced '" + _forced + "' weather.");
            _forced = null;
        }

        /// <summary>
        /// When the environment is not wanted it is released only if it is the one this adapter
        /// forced, so the storm and the wildfire settings never undo each other's force.
        /// </summary>
        private void Force(string environment, bool wanted)
        {
            if (EnvMan.instance == null)
            {
                return;
            }
            if (!wanted || string.IsNullOrWhiteSpace(environment))
            {
                if (_forced != null && _forced == environment)
                {
                    ReleaseForcedEnvironment();
                }
                return;
            }
            if (_forced == environment && EnvMan.instance.m_forceEnv == environment)
            {
                return;
            }
            EnvMan.instance.SetForceEnvironment(environment);
            _forced = environment;
            _logger.LogInfo("The Floods: forcing the game's '" + environment + "' weather.");
        }
    }
}
