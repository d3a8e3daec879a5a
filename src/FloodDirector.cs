/*
 * Runs the world-event cycle of sea-level floods, droughts, wildfires, strong winds, earthquakes
 * and lightning, and turns a single shared FloodState into water height, weather, fire, wind and
 * audio on each machine. Every Tick reads the world clock, loads saved state once, and applies
 * local effects. Only on the server does it then advance phases, run the schedulers and push state
 * to clients with routed RPCs, both after each save and as a 4-second heartbeat. Clients replace
 * their state from ReceiveState and play strikes from ReceiveStrike, so all peers derive effects
 * from the same fields and clock. Scheduling rolls hash the world name plus a SchedulerCycle
 * counter kept in the saved state, so the order of rolls decides their values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFloods {
    /// <summary>
    /// Holds both the persisted FloodState (_state) and runtime-only trackers (quake announcement,
    /// wildfire sequence, timers) that are rebuilt after a restart rather than saved.
    /// </summary>
    internal sealed class FloodDirector {
        /// <summary>
        /// Routed-RPC names for state, message and strike sync; every peer must use identical
        /// strings or its handlers will not receive the calls.
        /// </summary>
        internal const string RpcState = "TheFloods_State_01";
        internal const string RpcMessage = "TheFloods_Message_01";
        internal const string RpcStrike = "TheFloods_Strike_01";

        /// <summary>
        /// Used for every number format and parse, so "2.5" parses the same under any locale and
        /// hash keys built from numbers come out identical on every machine.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        private readonly FloodWaterAdapter _water;
        private readonly FloodEnvironmentAdapter _environment;
        private readonly FloodVisuals _visuals;
        private readonly FloodStateStore _store;
        private readonly FloodLightningSystem _lightning;
        private readonly WildfireSystem _wildfires;
        private readonly StrongWindsSystem _strongWinds;
        private readonly StormAudioManager _audio;
        private readonly EarthquakeSystem _quake;
        /// <summary>
        /// Set when the start message for the current quake has been sent, so the start and "falls
        /// still" messages each go out once per quake; not saved, so a restart mid-quake announces
        /// it again.
        /// </summary>
        private bool _quakeAnnounced;
        private int _quakeJoltsSeen;
        /// <summary>
        /// Real-time throttle (Time.unscaledTime) for earthquake tree falls, advanced in 0.25 s
        /// steps.
        /// </summary>
        private float _nextQuakeTreeTickAt;
        /// <summary>
        /// True once the world name is known (and, on the server, state was loaded from the store)
        /// or once a client has received a state sync.
        /// </summary>
        private bool _loaded;
        private string _worldName;
        /// <summary>
        /// Real-time stamp of the last state broadcast; Tick sends a heartbeat when it is more than
        /// 4 s old.
        /// </summary>
        private float _lastSyncAt;
        private float _lastSaveAt;
        /// <summary>
        /// Dryness value at the last save; UpdateDryness compares against it to decide whether the
        /// drift is large enough to save again.
        /// </summary>
        private float _savedDryness;
        private float _lastVerboseAt;
        private bool _autoTestStarted;
        /// <summary>
        /// Reflection results are cached with "searched" flags so the method lookups run once, not
        /// every frame.
        /// </summary>
        private MethodInfo _currentEnvironmentMethod;
        private FieldInfo _environmentNameField;
        private bool _environmentReflectionSearched;
        private MethodInfo _envManIsWetMethod;
        private bool _envWetReflectionSearched;
        /// <summary>
        /// Starts as a default FloodState and is replaced wholesale by the store load on the server
        /// or by each received sync on clients.
        /// </summary>
        private FloodState _state = new FloodState();
        private StormApproachVisual _stormApproach = StormApproachVisual.Inactive;
        /// <summary>
        /// Case-insensitive memo of which environment names count as rain; entries are kept for the
        /// director's lifetime, so later edits to RainEnvironmentNames only affect names not yet
        /// seen.
        /// </summary>
        private readonly Dictionary<string, bool> _rainEnvironmentCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly PerfProbe _perf = new PerfProbe();
        /// <summary>
        /// -1 means no wildfire sequence is being tracked; UpdateWildfireSequence compares these
        /// with EventNumber and the current slice index.
        /// </summary>
        private long _sequenceEventNumber = -1L;
        private int _sequenceIndex = -1;

        /// <summary>
        /// Builds every subsystem from the same logger and config, and publishes the quake system
        /// through the static EarthquakeSystem.Current, which Dispose clears again.
        /// </summary>
        internal FloodDirector(ManualLogSource logger, FloodConfig config, FloodWaterAdapter water, FloodEnvironmentAdapter environment, FloodVisuals visuals) {
            _logger = logger;
            _config = config;
            _water = water;
            _environment = environment;
            _visuals = visuals;
            _store = new FloodStateStore(logger);
            _lightning = new FloodLightningSystem(logger, config, visuals);
            _wildfires = new WildfireSystem(logger, config);
            _strongWinds = new StrongWindsSystem(logger, config);
            _audio = new StormAudioManager(logger, config);
            _quake = new EarthquakeSystem(logger, config);
            EarthquakeSystem.Current = _quake;
        }

        internal FloodState CurrentState {
            get { return _state; }
        }

        internal bool IsWorldReady {
            get { return _loaded; }
        }

        internal bool IsAuthoritative {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Returns 0 while the world clock is unavailable; otherwise recomputes from the current
        /// phase and its progress.
        /// </summary>
        internal float CurrentStormStrength {
            get {
                double now;
                if (!TryGetWorldSeconds(out now)) {
                    return 0f;
                }
                return GetStormStrength(now);
            }
        }

        internal float CurrentWildfireIntensity {
            get {
                double now;
                if (!TryGetWorldSeconds(out now)) {
                    return 0f;
                }
                return GetWildfireIntensity(now);
            }
        }

        internal StormApproachVisual CurrentStormApproach {
            // Falls back to the shared inactive instance if the field was ever left null.
            get { return _stormApproach ?? StormApproachVisual.Inactive; }
        }

        /// <summary>
        /// Updates only the wildfire atmosphere, with intensity recomputed from the clock rather
        /// than reused from Tick.
        /// </summary>
        internal void LateTick() {
            if (!_config.Enabled.Value || ZNet.instance == null) {
                return;
            }
            _wildfires.LateUpdateAtmosphere(CurrentWildfireIntensity);
        }

        /// <summary>
        /// Per-frame driver. When the mod is disabled or no network instance exists it restores
        /// water and environment on every call, so switching off mid-event undoes the visible
        /// effects.
        /// </summary>
        internal void Tick() {
            if (!_config.Enabled.Value || ZNet.instance == null) {
                _water.RestoreOriginalWaterLevel();
                _environment.ReleaseForcedEnvironment();
                return;
            }
            double now;
            // Without a world clock nothing can be computed, so the frame is skipped without
            // restoring anything.
            if (!TryGetWorldSeconds(out now)) {
                return;
            }
            // Loading comes first so the server applies effects from saved state, not the default
            // one.
            EnsureLoaded(now);
            // Local effects run on every peer before the authority check, so clients render from
            // the last synced state.
            ApplyLocalEffects(now);
            if (!IsAuthoritative) {
                return;
            }
            // Server-only steps run in a fixed order: phase timing and natural scheduling, then
            // the wildfire relight sequence, then the earthquake schedule, each reading the state
            // the previous one may have changed.
            RunAuthoritativeState(now);
            UpdateWildfireSequence(now);
            UpdateEarthquakeSchedule(now);
            // Heartbeat on top of the broadcasts in SaveAndBroadcast, so a client that missed a
            // sync or joined late receives state within about 4 s of real time.
            if (Time.unscaledTime - _lastSyncAt > 4f) {
                BroadcastState();
            }
            // Debug status line at most every 30 s of real time.
            if (_config.DebugLogging.Value && Time.unscaledTime - _lastVerboseAt > 30f) {
                _lastVerboseAt = Time.unscaledTime;
                _logger.LogInfo("The Floods: " + DescribeState(now));
            }
        }

        /// <summary>
        /// Parses before the authority check, so a malformed payload is logged even on the server.
        /// The server keeps its own state; a client replaces all of its state with the received
        /// copy and counts as loaded.
        /// </summary>
        internal void ReceiveState(string payload) {
            FloodState received;
            if (!FloodState.TryDeserialize(payload, out received)) {
                _logger.LogWarning("The Floods: ignored malformed state sync.");
                return;
            }
            if (IsAuthoritative) {
                return;
            }
            _state = received;
            _loaded = true;
        }

        /// <summary>
        /// Every peer that gets a strike draws it; damage is applied only if the local player is
        /// the target.
        /// </summary>
        internal void ReceiveStrike(string payload) {
            LightningStrikePayload strike;
            if (!LightningStrikePayload.TryDeserialize(payload, out strike)) {
                _logger.LogWarning("The Floods: ignored malformed lightning strike sync.");
                return;
            }
            _lightning.RenderStrike(strike);
            ApplyLocalLightningDamage(strike);
        }

        /// <summary>
        /// Disposes each subsystem and clears the static quake reference set in the constructor.
        /// </summary>
        internal void Dispose() {
            _lightning.Dispose();
            _wildfires.Dispose();
            _strongWinds.Dispose();
            _audio.Dispose();
            _quake.Dispose();
            EarthquakeSystem.Current = null;
        }

        /// <summary>
        /// Console entry point. Commands change _state locally, but SaveAndBroadcast does nothing
        /// off the server, so on a client the next ReceiveState overwrites the change.
        /// </summary>
        internal string HandleCommand(string[] args) {
            double now;
            if (!TryGetWorldSeconds(out now)) {
                return "The Floods: world clock is not ready yet.";
            }
            EnsureLoaded(now);
            // An empty argument list or "help" returns the command summary.
            if (args == null || args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase)) {
                return "The Floods: floods status | floods schedule | floods event stormtide|flashsurge|greatflood|drought|wildfire|strongwinds|earthquake [omen|rise|spread|peak|recede|burnout] | floods quake [seconds]|stop|status | floods strike | floods strikeme | floods dryness <0..1> | floods ignite [x z] | floods fireout | floods wildfirevfx status|reload|procedural|assetbundle|textures | floods start omen|rise|peak|recede | floods set <metres> | floods fastforward | floods stop | floods probe | strongwinds start|stop|peak|status|testtree.";
            }
            string command = args[0].ToLowerInvariant();
            switch (command) {
            case "status":
                return DescribeState(now);
            case "strike":
                return TriggerManualStrike(now, false);
            case "ignite":
                return TriggerManualIgnition(args, now);
            case "schedule":
                return DescribeSchedule(now);
            case "strikeme":
                return TriggerManualStrike(now, true);
            case "event":
                if (args.Length < 2) {
                    return "Usage: floods event stormtide|flashsurge|greatflood|drought|wildfire|strongwinds|earthquake [omen|rise|spread|peak|recede|burnout]";
                }
                return HandleEventCommand(args, now);
            case "start": {
                // A missing phase argument starts at Omen; unknown phase words also map to Omen
                // through ParsePhase.
                FloodPhase phase = args.Length > 1 ? ParsePhase(args[1]) : FloodPhase.Omen;
                // Custom events take MaximumSurgeMeters as their peak instead of rolling one from
                // a profile.
                StartManualEvent(FloodEventType.Custom, phase, now, _config.MaximumSurgeMeters.Value);
                return "The Floods: custom event started in " + phase.ToString() + ".";
            }
            case "probe":
                LogWaterProbe();
                return "The Floods: water/environment probe written to BepInEx LogOutput.log.";
            case "quake":
            case "earthquake":
                return HandleQuakeCommand(args, now);
            case "fastforward":
                // Moves one phase forward immediately; from Receding this ends the event through
                // StopEvent.
                if (_state.Phase == FloodPhase.Dormant) {
                    return "The Floods: no active event to advance.";
                }
                AdvancePhase(now);
                return "The Floods: advanced to " + _state.Phase.ToString() + ".";
            case "wildfirevfx":
                return _wildfires.HandleVfxCommand(args.Length > 1 ? args[1] : "status");
            case "dryness": {
                if (args.Length < 2) {
                    return "Usage: floods dryness <0..1>";
                }
                float dryness;
                if (!float.TryParse(args[1], NumberStyles.Float, Invariant, out dryness)) {
                    return "The Floods: use a dryness value such as 0.75";
                }
                // Clamped to 0..1, so "floods dryness 3" stores 1.00.
                _state.DrynessIndex = Mathf.Clamp01(dryness);
                // Resetting the timestamp keeps the next UpdateDryness from applying time that
                // passed before the manual value was set.
                _state.LastDrynessUpdateWorldSeconds = now;
                SaveAndBroadcast();
                return "The Floods: dryness set to " + _state.DrynessIndex.ToString("0.00", Invariant) + ".";
            }
            case "fireout":
                ExtinguishWildfire(now, true);
                return "The Floods: wildfire nodes extinguished.";
            case "set": {
                if (args.Length < 2) {
                    return "Usage: floods set <metres>";
                }
                float metres;
                if (!float.TryParse(args[1], NumberStyles.Float, Invariant, out metres)) {
                    return "The Floods: use a number such as 2.5";
                }
                // The limit is at least 1 m; with DebugMaximumSurgeMeters 20, "floods set 25"
                // becomes +20 and "floods set -30" becomes -20.
                float limit = Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value);
                metres = Mathf.Clamp(metres, -limit, limit);
                // Starting directly at Peak keeps the offset constant, because GetEventSurgeMeters
                // returns PeakMeters unchanged during Peak.
                StartManualEvent(FloodEventType.Custom, FloodPhase.Peak, now, metres);
                return "The Floods: forced custom water offset set to " + FormatSignedMeters(metres) + ".";
            }
            case "stop":
                // Passing true marks the stop as manual for the message only; whether recovery is
                // scheduled depends on how the event was started.
                StopEvent(now, true);
                return "The Floods: stopped and runtime water restored.";
            default:
                return "The Floods: unknown command. Type floods help";
            }
        }

        /// <summary>
        /// Handles "floods event &lt;type&gt; [phase]". Earthquake aliases are forwarded as a bare
        /// quake command, so they start a quake of rolled length.
        /// </summary>
        private string HandleEventCommand(string[] args, double now) {
            if (args[1].Equals("earthquake", StringComparison.OrdinalIgnoreCase) || args[1].Equals("quake", StringComparison.OrdinalIgnoreCase)) {
                return HandleQuakeCommand(new string[] { "quake" }, now);
            }
            FloodEventType eventType;
            // Custom is rejected here; custom events go through "start" or "set".
            if (!TryParseEventType(args[1], out eventType) || eventType == FloodEventType.Custom) {
                return "The Floods: choose stormtide, flashsurge, greatflood, drought, wildfire, or strongwinds.";
            }
            FloodPhase phase = args.Length > 2 ? ParsePhase(args[2]) : FloodPhase.Omen;
            // Strong Winds has no height profile, so it starts with a peak of 0 and no roll.
            if (eventType == FloodEventType.StrongWinds) {
                BeginPhase(FloodEventType.StrongWinds, phase, now, true, 0f, false);
                return "The Floods: Strong Winds started in " + phase.ToString() + ".";
            }
            FloodEventProfile profile = _config.GetProfile(eventType);
            if (profile == null) {
                return "The Floods: profile was not found.";
            }
            if (eventType == FloodEventType.Wildfire) {
                // The fire is centred on the local player if there is one; otherwise a fallback
                // ignition point near any loaded player is used.
                Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : FindIgnitionPointNearPlayer(now, true);
                List<Vector3> starts = BeginWildfireAt(origin, phase, now, true, "Smoke rises beyond the trees. Fire and flood are now both in the weather.");
                int fireCount = starts == null ? 0 : starts.Count;
                // 30 m is the sea level assumed whenever no zone system exists; IsPointOverWater
                // uses the same fallback.
                float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                return "The Floods: Wildfire started in " + phase.ToString() + ". " + fireCount.ToString() + " fires from you: " + DescribeFireStarts(origin, starts) + ". [" + _wildfires.LastSeedReport + "; sea level " + seaLevel.ToString("0.0", Invariant) + " m, tide " + GetTideMeters(now).ToString("+0.00;-0.00", Invariant) + " m]";
            }
            // Rolls the peak from the event's profile; for Drought the rolled value is negative.
            float rolled = StartManualEvent(eventType, phase, now);
            // Drought stores a negative peak, so the text shows its absolute value as a drawdown.
            string rolledText = eventType == FloodEventType.Drought
                ? "Rolled drawdown: -" + Mathf.Abs(rolled).ToString("0.0", Invariant)
                : "Rolled height: +" + rolled.ToString("0.0", Invariant);
            string rangeText = (eventType == FloodEventType.Drought ? "drawdown range " : "range ") + profile.GetMinimumHeight().ToString("0.0", Invariant) + "–" + profile.GetMaximumHeight().ToString("0.0", Invariant) + "m";
            return "The Floods: " + profile.DisplayName + " started in " + phase.ToString() + ". " + rolledText + " (" + rangeText + ").";
        }

        /// <summary>
        /// Separate "strongwinds" console command; shares the clock check and lazy load with
        /// HandleCommand.
        /// </summary>
        internal string HandleStrongWindsCommand(string[] args) {
            double now;
            if (!TryGetWorldSeconds(out now)) {
                return "Strong Winds: world clock is not ready yet.";
            }
            EnsureLoaded(now);
            if (args == null || args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase)) {
                return "Strong Winds: strongwinds start | strongwinds stop | strongwinds peak | strongwinds status | strongwinds testtree";
            }
            switch (args[0].ToLowerInvariant()) {
            case "start":
                BeginPhase(FloodEventType.StrongWinds, FloodPhase.Omen, now, true, 0f, false);
                return "Strong Winds: event started.";
            case "peak":
                BeginPhase(FloodEventType.StrongWinds, FloodPhase.Peak, now, true, 0f, false);
                return "Strong Winds: event forced to peak.";
            case "stop":
                // Stop ends the event only when Strong Winds is the running event; otherwise it
                // clears the wind runtime and leaves any other event going.
                if (_state.EventType == FloodEventType.StrongWinds) {
                    StopEvent(now, true);
                    return "Strong Winds: event stopped.";
                }
                _strongWinds.ResetRuntime();
                return "Strong Winds: no active Strong Winds event; runtime wind state cleared.";
            case "status":
                return "Strong Winds: intensity=" + GetStrongWindIntensity(now, GetStormStrength(now)).ToString("0.00", Invariant) + " treefalls=" + _strongWinds.TreefallStatus;
            case "testtree":
                // Wind direction here is the same blend of game wind and storm front that
                // ApplyLocalEffects uses.
                return _strongWinds.TryDebugTreefall(GetLoadedPlayers(), GetEffectiveWindDirection(GetStormFrontDirection()), _config.StrongWindsDebugIgnoreBaseProtection.Value);
            default:
                return "Strong Winds: unknown command. Type strongwinds help";
            }
        }

        /// <summary>
        /// Runs until it succeeds: an empty world name leaves _loaded false so the next call tries
        /// again. Clients mark themselves loaded without reading the store and rely on ReceiveState
        /// for data.
        /// </summary>
        private void EnsureLoaded(double now) {
            if (_loaded) {
                return;
            }
            _worldName = ZNet.instance.GetWorldName();
            if (string.IsNullOrWhiteSpace(_worldName)) {
                return;
            }
            if (IsAuthoritative) {
                // Only the server reads the store; its result replaces the default state created
                // at construction.
                _state = _store.Load(_worldName);
                _logger.LogInfo("The Floods: loaded state for world '" + _worldName + "'. " + DescribeState(now));
            }
            _loaded = true;
        }

        /// <summary>
        /// Server-only state step. The auto test event starts once per director lifetime and
        /// returns early, so dryness and scheduling wait until the next tick.
        /// </summary>
        private void RunAuthoritativeState(double now) {
            if (!_autoTestStarted && _config.StartTestEventOnWorldLoad.Value) {
                _autoTestStarted = true;
                StartManualEvent(FloodEventType.Custom, ParsePhase(_config.TestStartPhase.Value), now, _config.MaximumSurgeMeters.Value);
                return;
            }
            // Dryness changes every tick, whether or not an event is running.
            UpdateDryness(now);
            // At most one phase advances per tick, so after a long pause the remaining phases are
            // worked through on successive ticks.
            if (_state.Phase != FloodPhase.Dormant && now >= _state.PhaseEndsWorldSeconds) {
                AdvancePhase(now);
            }
            // Lightning reads storm strength after any phase change made just above.
            RunLightningScheduler(now, GetStormStrength(now));
            // Natural events are considered only when nothing is running.
            if (_state.Phase == FloodPhase.Dormant) {
                TryRunScheduledNaturalEvent(now);
            }
        }

        /// <summary>
        /// Priority is fixed: the minimum day and the global recovery gate come first, then a due
        /// Great Flood, then Strong Winds, then a wildfire check while the next ordinary event is
        /// not yet due, then the ordinary event itself.
        /// </summary>
        private void TryRunScheduledNaturalEvent(double now) {
            EnsureWaterCycleSchedule(now);
            if (GetWorldDay(now) < _config.MinimumWorldDay.Value || now < _state.GlobalRecoveryEndsWorldSeconds) {
                return;
            }
            if (CanStartGreatFlood(now)) {
                BeginPhase(FloodEventType.GreatFlood, FloodPhase.Omen, now, false, 0f, true);
                return;
            }
            if (TryRunStrongWindsSchedule(now)) {
                return;
            }
            if (now < _state.NextOrdinaryEventWorldSeconds) {
                TryRunWildfireSchedule(now);
                return;
            }
            FloodEventType eventType = SelectOrdinaryEventType();
            if (eventType == FloodEventType.None) {
                // With every ordinary type disabled or weighted zero, the check is retried 1800
                // world seconds later instead of every tick.
                _state.NextOrdinaryEventWorldSeconds = now + 1800d;
                SaveAndBroadcast();
                return;
            }
            // Natural ordinary events roll their peak from the profile.
            BeginPhase(eventType, FloodPhase.Omen, now, false, 0f, true);
        }

        /// <summary>
        /// One-time scheduler setup guarded by a saved flag. Example: MinimumWorldDay 5, current
        /// day 2, day length 1800 s gives a quiet period ending now + 5400 s, with the first
        /// ordinary event a rolled number of hours after that.
        /// </summary>
        private void EnsureWaterCycleSchedule(double now) {
            if (_state.SchedulerInitialized) {
                return;
            }
            long day = GetWorldDay(now);
            double daySeconds = Math.Max(60d, _config.GameDaySeconds.Value);
            double quietEnds = now + Math.Max(0L, _config.MinimumWorldDay.Value - day) * daySeconds;
            // Each roll advances SchedulerCycle, so reordering these calls changes every rolled
            // value for a given world.
            float firstHours = RollSchedulerHours(_config.FirstOrdinaryEventMinimumHours.Value, _config.FirstOrdinaryEventMaximumHours.Value, "FirstOrdinary");
            _state.GlobalRecoveryEndsWorldSeconds = quietEnds;
            _state.NextOrdinaryEventWorldSeconds = quietEnds + HoursToSeconds(firstHours);
            ScheduleFirstGreatFlood(now);
            ScheduleNextWildfireCheck(now);
            ScheduleNextStrongWindsCheck(now);
            _state.SchedulerInitialized = true;
            SaveAndBroadcast();
            if (_config.DebugLogging.Value) {
                _logger.LogInfo("The Floods V0.8 scheduler initialized. " + DescribeSchedule(now));
            }
        }

        /// <summary>
        /// Sets the target and force-by times for the first Great Flood from world age. Example:
        /// age 10 h, target roll 30 h, eligible 20 h, force-by 50 h gives next = now + max(20, 10)
        /// = 20 h and force = now + 40 h.
        /// </summary>
        private void ScheduleFirstGreatFlood(double now) {
            double ageHours = GetWorldAgeHours(now);
            float targetHours = RollSchedulerHours(_config.GreatFloodFirstTargetMinimumWorldHours.Value, _config.GreatFloodFirstTargetMaximumWorldHours.Value, "FirstGreatTarget");
            float eligibleHours = Mathf.Max(0f, _config.GreatFloodFirstEligibleWorldHours.Value);
            float forceHours = Mathf.Max(Mathf.Max(eligibleHours, targetHours), _config.GreatFloodFirstForceByWorldHours.Value);
            double untilTarget = targetHours - ageHours;
            // A world already past its target gets a short rolled delay of 0.75 to 2.5 h instead
            // of starting at once.
            if (untilTarget <= 0d) {
                untilTarget = RollSchedulerHours(0.75f, 2.5f, "MatureWorldFirstGreat");
            }
            double untilForce = forceHours - ageHours;
            if (untilForce <= 0d) {
                // A world already past the force time gets 3 h, and the later Math.Max keeps it at
                // 1 h or more.
                untilForce = 3d;
            }
            _state.NextGreatFloodWorldSeconds = now + HoursToSeconds((float)Math.Max(untilTarget, eligibleHours - ageHours));
            _state.GreatFloodForceWorldSeconds = now + HoursToSeconds((float)Math.Max(untilForce, 1d));
        }

        /// <summary>
        /// Repeat schedule after a Great Flood; the force-by time is never earlier than the rolled
        /// repeat time.
        /// </summary>
        private void ScheduleNextGreatFlood(double now) {
            float repeatHours = RollSchedulerHours(_config.GreatFloodRepeatMinimumHours.Value, _config.GreatFloodRepeatMaximumHours.Value, "RepeatGreat");
            float forceHours = Mathf.Max(repeatHours, _config.GreatFloodRepeatForceByHours.Value);
            _state.NextGreatFloodWorldSeconds = now + HoursToSeconds(repeatHours);
            _state.GreatFloodForceWorldSeconds = now + HoursToSeconds(forceHours);
        }

        /// <summary>
        /// World age comes from the day count, so eligibility changes only when the day number
        /// ticks over. Either the target or the force time being reached is enough.
        /// </summary>
        private bool CanStartGreatFlood(double now) {
            FloodEventProfile profile = _config.GreatFlood;
            if (profile == null || !profile.Enabled.Value) {
                return false;
            }
            if (GetWorldAgeHours(now) < Mathf.Max(0f, _config.GreatFloodFirstEligibleWorldHours.Value)) {
                return false;
            }
            return now >= _state.NextGreatFloodWorldSeconds || now >= _state.GreatFloodForceWorldSeconds;
        }

        /// <summary>
        /// Natural completions open a recovery window, and the next ordinary event is set to that
        /// window's end. A Great Flood also rolls its own repeat timers; wildfire and strong-wind
        /// checks are rolled again in every case.
        /// </summary>
        private void ScheduleAfterNaturalEvent(FloodEventType completedType, double now) {
            float recoveryHours;
            if (completedType == FloodEventType.FlashSurge) {
                recoveryHours = RollSchedulerHours(_config.FlashSurgeRecoveryMinimumHours.Value, _config.FlashSurgeRecoveryMaximumHours.Value, "AfterFlash");
            } else if (completedType == FloodEventType.GreatFlood) {
                recoveryHours = RollSchedulerHours(_config.GreatFloodRecoveryMinimumHours.Value, _config.GreatFloodRecoveryMaximumHours.Value, "AfterGreat");
                ScheduleNextGreatFlood(now);
            } else {
                recoveryHours = RollSchedulerHours(_config.OrdinaryRecoveryMinimumHours.Value, _config.OrdinaryRecoveryMaximumHours.Value, "AfterOrdinary");
            }
            _state.GlobalRecoveryEndsWorldSeconds = now + HoursToSeconds(recoveryHours);
            _state.NextOrdinaryEventWorldSeconds = _state.GlobalRecoveryEndsWorldSeconds;
            ScheduleNextWildfireCheck(now);
            if (completedType == FloodEventType.StrongWinds) {
                // The extra strong-wind cooldown is added only after a Strong Winds event, on top
                // of the shared recovery.
                _state.StrongWindsRecoveryEndsWorldSeconds = now + HoursToSeconds(Mathf.Max(0.1f, _config.StrongWindsCooldownHours.Value));
            }
            ScheduleNextStrongWindsCheck(now);
        }

        /// <summary>
        /// Rolls between 0.75x and 1.35x of the cooldown; a 4 h cooldown gives 3 to 5.4 h.
        /// </summary>
        private void ScheduleNextStrongWindsCheck(double now) {
            float cooldown = Mathf.Max(0.1f, _config.StrongWindsCooldownHours.Value);
            float hours = RollSchedulerHours(cooldown * 0.75f, cooldown * 1.35f, "StrongWinds");
            _state.NextStrongWindsWorldSeconds = now + HoursToSeconds(hours);
        }

        /// <summary>
        /// Returns true only when an event was started, which tells the caller to stop scheduling
        /// for this tick. A stored time of 0 means not yet scheduled and is filled in first.
        /// </summary>
        private bool TryRunStrongWindsSchedule(double now) {
            if (!_config.EnableStrongWinds.Value || _state.EventType != FloodEventType.None || _state.Phase != FloodPhase.Dormant) {
                return false;
            }
            if (GetWorldDay(now) < _config.StrongWindsMinimumWorldDay.Value || now < _state.StrongWindsRecoveryEndsWorldSeconds) {
                return false;
            }
            if (_state.NextStrongWindsWorldSeconds <= 0d) {
                ScheduleNextStrongWindsCheck(now);
                SaveAndBroadcast();
                return false;
            }
            if (now < _state.NextStrongWindsWorldSeconds) {
                return false;
            }
            // The counter goes up before the roll, so each due check gets a fresh, repeatable
            // roll.
            _state.SchedulerCycle++;
            if (DeterministicRoll(_worldName + "|Floods|StrongWinds|" + _state.SchedulerCycle.ToString(Invariant)) <= Mathf.Clamp01(_config.StrongWindsEventChance.Value)) {
                BeginPhase(FloodEventType.StrongWinds, FloodPhase.Omen, now, false, 0f, false);
                return true;
            }
            ScheduleNextStrongWindsCheck(now);
            SaveAndBroadcast();
            return false;
        }

        /// <summary>
        /// Dryness is integrated in steps of at most 30 s. The first call, or a clock that went
        /// backwards, only resets the timestamp, so a long pause adds at most 30 s of change.
        /// </summary>
        private void UpdateDryness(double now) {
            if (_state.LastDrynessUpdateWorldSeconds <= 0d || now < _state.LastDrynessUpdateWorldSeconds) {
                _state.LastDrynessUpdateWorldSeconds = now;
                return;
            }
            double elapsed = Math.Min(30d, Math.Max(0d, now - _state.LastDrynessUpdateWorldSeconds));
            _state.LastDrynessUpdateWorldSeconds = now;
            if (elapsed <= 0.001) {
                return;
            }
            float previous = _savedDryness;
            float stormStrength = GetStormStrength(now);
            if (IsGroundWetForFire(now, stormStrength)) {
                float resetSeconds = Mathf.Max(30f, _config.DrynessRainResetSeconds.Value);
                // Wet ground lowers dryness by elapsed/resetSeconds; with a 600 s reset, 30 s of
                // rain removes 0.05.
                _state.DrynessIndex = Mathf.Clamp01(_state.DrynessIndex - (float)(elapsed / resetSeconds));
            } else {
                float multiplier = _state.EventType == FloodEventType.Drought && _state.Phase != FloodPhase.Dormant ? Mathf.Max(1f, _config.DrynessRiseDroughtMultiplier.Value) : 1f;
                // Dry ground raises it per hour; at 0.1 per hour with a drought multiplier of 3,
                // 30 s adds 0.1 * 3 * 30 / 3600 = 0.0025.
                _state.DrynessIndex = Mathf.Clamp01(_state.DrynessIndex + (float)(elapsed / 3600d) * Mathf.Max(0f, _config.DrynessRisePerHour.Value) * multiplier);
            }
            // Only saves when the change since the last save exceeds 0.01 and that save is more
            // than 8 s old, so small drifts are not written every frame.
            if (Mathf.Abs(previous - _state.DrynessIndex) > 0.01f && Time.unscaledTime - _lastSaveAt > 8f) {
                SaveAndBroadcast();
            }
        }

        /// <summary>
        /// The force time is 4x the longest configured window; a 2 to 6 h window that rolls 3 h
        /// gives next = now + 3 h and force = now + 24 h.
        /// </summary>
        private void ScheduleNextWildfireCheck(double now) {
            float hours = RollSchedulerHours(_config.SpontaneousWindowMinimumHours.Value, _config.SpontaneousWindowMaximumHours.Value, "WildfireWindow");
            float longest = Mathf.Max(hours, Mathf.Max(_config.SpontaneousWindowMinimumHours.Value, _config.SpontaneousWindowMaximumHours.Value));
            _state.NextWildfireWorldSeconds = now + HoursToSeconds(hours);
            _state.WildfireForceWorldSeconds = now + HoursToSeconds(Mathf.Max(longest * 4f, hours));
        }

        /// <summary>
        /// Spontaneous wildfire check, reached only while the ordinary event is not yet due and
        /// nothing is running.
        /// </summary>
        private void TryRunWildfireSchedule(double now) {
            if (_state.EventType != FloodEventType.None || _state.Phase != FloodPhase.Dormant) {
                return;
            }
            FloodEventProfile profile = _config.Wildfire;
            if (profile == null || !profile.Enabled.Value) {
                return;
            }
            if (_state.NextWildfireWorldSeconds <= 0d) {
                ScheduleNextWildfireCheck(now);
                SaveAndBroadcast();
                return;
            }
            // Below the dryness threshold nothing happens until the force time; after it, the roll
            // still takes place.
            if (_state.DrynessIndex < Mathf.Clamp01(_config.SpontaneousDrynessThreshold.Value) && now < _state.WildfireForceWorldSeconds) {
                return;
            }
            // Both times must have been reached before a point is picked.
            if (now < _state.NextWildfireWorldSeconds && now < _state.WildfireForceWorldSeconds) {
                return;
            }
            // Vector3.zero is the "no usable point" result of the strict search, not a real
            // location.
            Vector3 point = FindIgnitionPointNearPlayer(now, false);
            if (point == Vector3.zero) {
                ScheduleNextWildfireCheck(now);
                SaveAndBroadcast();
                return;
            }
            float flammability = GetBiomeFlammability(point);
            // Example: per-window chance 0.5, dryness 0.8, flammability 1.2 give 0.48.
            float chance = Mathf.Clamp01(_config.SpontaneousPerWindowChance.Value * Mathf.Clamp01(_state.DrynessIndex) * flammability);
            // Forcing needs both the force time and dryness at or above the threshold; a forced
            // check past the time but below the threshold still rolls against the dryness-scaled
            // chance.
            bool forced = now >= _state.WildfireForceWorldSeconds && _state.DrynessIndex >= Mathf.Clamp01(_config.SpontaneousDrynessThreshold.Value);
            _state.SchedulerCycle++;
            float roll = DeterministicRoll(_worldName + "|Floods|WildfireSpontaneous|" + _state.SchedulerCycle.ToString(Invariant));
            if (forced || roll < chance) {
                // The fire is centred on the player nearest the found point, not on the point
                // itself.
                BeginWildfireAt(GetNearestPlayerPosition(point), FloodPhase.Omen, now, false, "Smoke rises beyond the trees. Drought has made the land ready to burn.");
                return;
            }
            ScheduleNextWildfireCheck(now);
            SaveAndBroadcast();
        }

        /// <summary>
        /// Server-side strike scheduler. Strikes need the feature enabled, storm strength at or
        /// above PlayerStrikeMinStrength, and a phase past Omen.
        /// </summary>
        private void RunLightningScheduler(double now, float stormStrength) {
            if (!_config.EnableLightningStrikes.Value || stormStrength < Mathf.Clamp01(_config.PlayerStrikeMinStrength.Value)) {
                return;
            }
            if (_state.Phase == FloodPhase.Omen || _state.Phase == FloodPhase.Dormant) {
                return;
            }
            // A scheduled time of 0, or one more than 300 s in the past, is rescheduled instead of
            // fired, so a long pause does not release a pent-up strike.
            if (_state.NextStrikeWorldSeconds <= 0d || _state.NextStrikeWorldSeconds < now - 300d) {
                ScheduleNextStrike(now, stormStrength);
                SaveAndBroadcast();
                return;
            }
            if (now < _state.NextStrikeWorldSeconds) {
                return;
            }
            Player target = PickLightningTarget();
            if (target == null) {
                // With no exposed player the base time moves 10 s ahead before the normal gap is
                // added.
                ScheduleNextStrike(now + 10d, stormStrength);
                SaveAndBroadcast();
                return;
            }
            _state.SchedulerCycle++;
            // A direct hit needs both the roll and an exposed target; otherwise the strike lands
            // at a near-miss point with no damage and target id 0.
            bool directHit = DeterministicRoll(_worldName + "|Floods|LightningDirect|" + _state.SchedulerCycle.ToString(Invariant)) < Mathf.Clamp01(_config.DirectHitChance.Value) && IsPlayerExposed(target);
            Vector3 strikePoint = directHit ? target.transform.position : PickNearMissPoint(target);
            float damage = directHit ? RollLightningDamage(target, stormStrength) : 0f;
            long targetId = directHit ? GetPlayerId(target) : 0L;
            _state.SchedulerCycle++;
            // The seed includes the exact world time in round-trip format, so two strikes in one
            // cycle still get different seeds.
            long seed = StableHash(_worldName + "|Floods|Strike|" + _state.SchedulerCycle.ToString(Invariant) + "|" + now.ToString("R", Invariant));
            // The ignition test uses the strike point, while the wildfire it starts is centred on
            // the target player's position.
            int ignite = ShouldLightningIgnite(strikePoint, stormStrength, seed) ? 1 : 0;
            if (ignite == 1 && IsAuthoritative) {
                BeginWildfireAt(target.transform.position, FloodPhase.Omen, now, false, "Dry lightning splits the sky. Fire takes hold where the land stayed thirsty.");
            }
            LightningStrikePayload payload = new LightningStrikePayload {
                Position = strikePoint,
                Damage = damage,
                IsDirectHit = directHit,
                TargetPlayerId = targetId,
                Ignite = ignite,
                Seed = seed
            };
            BroadcastStrike(payload);
            ScheduleNextStrike(now, stormStrength);
            SaveAndBroadcast();
        }

        /// <summary>
        /// The gap shrinks as the storm strengthens, from the longest gap at strength 0 to the
        /// shortest at 1, then is scaled by 0.75 to 1.25. Example: 20 and 90 s at strength 0.5 give
        /// 55 s; a roll of 0.5 keeps it at 55 s.
        /// </summary>
        private void ScheduleNextStrike(double now, float stormStrength) {
            float shortestGap = Mathf.Max(3f, Mathf.Min(_config.StrikeGapMinSeconds.Value, _config.StrikeGapMaxSeconds.Value));
            float longestGap = Mathf.Max(shortestGap, Mathf.Max(_config.StrikeGapMinSeconds.Value, _config.StrikeGapMaxSeconds.Value));
            _state.SchedulerCycle++;
            float roll = DeterministicRoll(_worldName + "|Floods|StrikeGap|" + _state.SchedulerCycle.ToString(Invariant));
            float gap = Mathf.Lerp(longestGap, shortestGap, Mathf.Clamp01(stormStrength));
            float jitter = Mathf.Lerp(0.75f, 1.25f, roll);
            _state.NextStrikeWorldSeconds = now + Math.Max(2d, gap * jitter);
        }

        /// <summary>
        /// Picks an exposed player with a repeatable roll; with 3 exposed players a roll of 0.7
        /// gives index 2.
        /// </summary>
        private Player PickLightningTarget() {
            List<Player> players = GetLoadedPlayers();
            if (players.Count == 0) {
                return null;
            }
            List<Player> exposed = new List<Player>();
            for (int i = 0; i < players.Count; i++) {
                if (players[i] != null && IsPlayerExposed(players[i])) {
                    exposed.Add(players[i]);
                }
            }
            if (exposed.Count == 0) {
                return null;
            }
            _state.SchedulerCycle++;
            int index = Mathf.FloorToInt(DeterministicRoll(_worldName + "|Floods|StrikeTarget|" + _state.SchedulerCycle.ToString(Invariant)) * exposed.Count);
            // The clamp keeps a roll close to 1 from indexing past the list.
            return exposed[Mathf.Clamp(index, 0, exposed.Count - 1)];
        }

        /// <summary>
        /// Random point on a ring around the target; with IgnitionMinRadius 40 and
        /// IgnitionMaxRadius 120 the ring is 10 to 35 m. It uses UnityEngine.Random, so it is not
        /// repeatable, but clients receive the final point in the payload.
        /// </summary>
        private Vector3 PickNearMissPoint(Player target) {
            Vector3 centre = target == null ? Vector3.zero : target.transform.position;
            float minRadius = Mathf.Max(8f, _config.IgnitionMinRadius.Value * 0.25f);
            float maxRadius = Mathf.Max(minRadius + 1f, Mathf.Min(35f, _config.IgnitionMaxRadius.Value * 0.45f));
            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float radius = UnityEngine.Random.Range(minRadius, maxRadius);
            Vector3 candidate = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            Vector3 grounded;
            if (!TryFindGround(candidate, out grounded)) {
                // If no ground is found the flat candidate at the target's height is used as is.
                return candidate;
            }
            return grounded;
        }

        /// <summary>
        /// Needs the same conditions as spontaneous ignition, including the dryness threshold.
        /// Example: chance 0.3, flammability 1, dryness 0.5 give 0.15.
        /// </summary>
        private bool ShouldLightningIgnite(Vector3 point, float stormStrength, long seed) {
            if (!IsIgnitablePoint(point, true, stormStrength)) {
                return false;
            }
            float flammability = GetBiomeFlammability(point);
            float chance = Mathf.Clamp01(_config.LightningIgnitionChance.Value * flammability * Mathf.Clamp01(_state.DrynessIndex));
            return DeterministicRoll(_worldName + "|Floods|LightningIgnition|" + seed.ToString(Invariant)) < chance;
        }

        /// <summary>
        /// Sends the serialized strike to every peer; the server calls this directly, without
        /// checking authority again.
        /// </summary>
        private void BroadcastStrike(LightningStrikePayload payload) {
            if (ZRoutedRpc.instance == null || payload == null) {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStrike, new object[] { payload.Serialize() });
        }

        /// <summary>
        /// Every peer runs this and may damage only its own player. The target is matched by player
        /// id, or, when the strike carries id 0, by being within 3 m (9 is 3 squared) of the strike
        /// point.
        /// </summary>
        private void ApplyLocalLightningDamage(LightningStrikePayload strike) {
            if (strike == null || !strike.IsDirectHit || strike.Damage <= 0.001f || Player.m_localPlayer == null) {
                return;
            }
            Player player = Player.m_localPlayer;
            long playerId = GetPlayerId(player);
            bool isTarget = strike.TargetPlayerId != 0L && playerId == strike.TargetPlayerId;
            if (!isTarget && strike.TargetPlayerId == 0L) {
                isTarget = (player.transform.position - strike.Position).sqrMagnitude <= 9f;
            }
            if (!isTarget) {
                return;
            }
            float damage = strike.Damage;
            // Non-lethal mode caps damage at health minus 1; at 20 health a 35-damage strike deals
            // 19. At 1 health or less no cap is applied.
            if (_config.NonLethalLightning.Value) {
                float currentHealth = GetPlayerHealth(player);
                if (currentHealth > 1f) {
                    damage = Mathf.Min(damage, currentHealth - 1f);
                }
            }
            HitData hit = new HitData();
            float healthBefore = GetPlayerHealth(player);
            hit.m_damage.m_lightning = Mathf.Max(0f, damage);
            hit.m_point = strike.Position;
            hit.m_dir = Vector3.down;
            hit.m_pushForce = Mathf.Max(0f, _config.LightningPushForce.Value);
            hit.m_hitType = HitData.HitType.Undefined;
            player.Damage(hit);
            if (MessageHud.instance != null) {
                // The "struck down" text is chosen when damage reaches the health read before the
                // hit.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, damage >= healthBefore ? "You are struck down by the storm." : "Lightning tears through you!", 0, null, false, true);
            }
        }

        /// <summary>
        /// Lerps from min to max damage by storm strength, then scales if the target is wet.
        /// Example: 20 to 60 at strength 0.75 gives 50, and a 1.5 wet multiplier makes 75. Math.Max
        /// keeps an inverted min/max from lowering the top value.
        /// </summary>
        private float RollLightningDamage(Player target, float stormStrength) {
            float damage = Mathf.Lerp(Mathf.Max(0f, _config.MinLightningDamage.Value), Mathf.Max(_config.MinLightningDamage.Value, _config.MaxLightningDamage.Value), Mathf.Clamp01(stormStrength));
            if (target != null && IsPlayerWet(target)) {
                damage *= Mathf.Max(0.1f, _config.WetDamageMultiplier.Value);
            }
            return damage;
        }

        /// <summary>
        /// Test strike around the local player. Storm strength is raised to at least 0.9 for the
        /// damage roll, and the strike never ignites.
        /// </summary>
        private string TriggerManualStrike(double now, bool direct) {
            Player player = Player.m_localPlayer;
            if (player == null) {
                return "The Floods: no local player found for strike test.";
            }
            Vector3 point = direct ? player.transform.position : PickNearMissPoint(player);
            float stormStrength = Mathf.Max(GetStormStrength(now), 0.9f);
            float damage = direct ? RollLightningDamage(player, stormStrength) : 0f;
            LightningStrikePayload payload = new LightningStrikePayload {
                Position = point,
                Damage = damage,
                IsDirectHit = direct,
                TargetPlayerId = direct ? GetPlayerId(player) : 0L,
                Ignite = 0,
                Seed = StableHash(_worldName + "|Floods|ManualStrike|" + now.ToString("R", Invariant))
            };
            BroadcastStrike(payload);
            // Pushes the natural strike schedule back by the grace period, so a scheduled strike
            // does not land right after the test.
            _state.NextStrikeWorldSeconds = now + Mathf.Max(2f, _config.StrikeGraceSeconds.Value);
            SaveAndBroadcast();
            if (!direct) {
                return "The Floods: near-miss lightning strike requested at " + FormatVector(point) + ".";
            }
            return "The Floods: direct lightning strike requested at your position for " + damage.ToString("0", Invariant) + " lightning damage.";
        }

        /// <summary>
        /// Lights one extra fire without starting an event. Typed coordinates take the player's
        /// height, or 35 m without a player, before the ground search.
        /// </summary>
        private string TriggerManualIgnition(string[] args, double now) {
            Vector3 point;
            if (args.Length >= 3) {
                float x, z;
                if (!float.TryParse(args[1], NumberStyles.Float, Invariant, out x) || !float.TryParse(args[2], NumberStyles.Float, Invariant, out z)) {
                    return "Usage: floods ignite [x z]";
                }
                Vector3 candidate = new Vector3(x, Player.m_localPlayer == null ? 35f : Player.m_localPlayer.transform.position.y, z);
                if (!TryFindGround(candidate, out point)) {
                    point = candidate;
                }
            } else {
                point = FindIgnitionPointNearPlayer(now, true);
            }
            _wildfires.IgniteExtraFire(point, StableHash(_worldName + "|Floods|ManualIgnite|" + now.ToString("R", Invariant)));
            // Only Omen, Rising and Peak of a wildfire event count as spreading, which matches the
            // phases UpdateWildfireSequence handles.
            bool spreading = _state.EventType == FloodEventType.Wildfire && (_state.Phase == FloodPhase.Omen || _state.Phase == FloodPhase.Rising || _state.Phase == FloodPhase.Peak);
            return "The Floods: test fire ignited at " + FormatVector(point) + "." + (spreading ? " It will spread with the running wildfire." : " It will NOT spread: no wildfire event is in its spreading phase (use 'floods event wildfire rise').");
        }

        /// <summary>
        /// A zero origin is replaced by the local player or a fallback point. Manual starts clear
        /// existing fires first. The origin is stored before BeginPhase, and Ignite runs after it
        /// because it needs the new EventSeed.
        /// </summary>
        private List<Vector3> BeginWildfireAt(Vector3 origin, FloodPhase phase, double now, bool manual, string reason) {
            if (origin == Vector3.zero) {
                origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : FindIgnitionPointNearPlayer(now, true);
            }
            if (manual) {
                _wildfires.ExtinguishAll();
            }
            _state.WildfireOriginX = origin.x;
            _state.WildfireOriginY = origin.y;
            _state.WildfireOriginZ = origin.z;
            BeginPhase(FloodEventType.Wildfire, phase, now, manual, 0f, false);
            List<Vector3> starts = _wildfires.Ignite(origin, now, _state.EventSeed);
            SaveAndBroadcast();
            if (!string.IsNullOrEmpty(reason)) {
                BroadcastMessage(reason);
            }
            return starts;
        }

        /// <summary>
        /// Bearing uses atan2(x, z), so +z is N and +x is E. Example: offset (10, 0, -10) gives 135
        /// degrees, which rounds to index 3, "14m SE". Bearings of 337.5 degrees or more round to
        /// 8, and % 8 wraps that to N.
        /// </summary>
        private static string DescribeFireStarts(Vector3 centre, List<Vector3> starts) {
            if (starts == null || starts.Count == 0) {
                return "no fires could be placed";
            }
            string[] compass = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            List<string> parts = new List<string>();
            for (int i = 0; i < starts.Count; i++) {
                Vector3 offset = starts[i] - centre;
                offset.y = 0f;
                float bearing = (Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg + 360f) % 360f;
                parts.Add(offset.magnitude.ToString("0", Invariant) + "m " + compass[Mathf.RoundToInt(bearing / 45f) % 8]);
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Fires are cleared in every case; a running wildfire event is also stopped, otherwise
        /// only state is saved.
        /// </summary>
        private void ExtinguishWildfire(double now, bool manual) {
            _wildfires.ExtinguishAll();
            if (_state.EventType == FloodEventType.Wildfire) {
                StopEvent(now, manual);
                return;
            }
            SaveAndBroadcast();
        }

        /// <summary>
        /// Returns the input point when no players are known, so callers keep their previous
        /// origin.
        /// </summary>
        private Vector3 GetNearestPlayerPosition(Vector3 point) {
            List<Player> players = GetLoadedPlayers();
            if (players.Count == 0 && Player.m_localPlayer != null) {
                players.Add(Player.m_localPlayer);
            }
            Vector3 nearest = point;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++) {
                if (players[i] == null) {
                    continue;
                }
                float distance = (players[i].transform.position - point).sqrMagnitude;
                if (distance < nearestDistance) {
                    nearestDistance = distance;
                    nearest = players[i].transform.position;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Up to 16 random tries in a ring around random players. Strict mode needs an ignitable
        /// point and returns Vector3.zero on failure. Fallback mode accepts any grounded point, or
        /// finally a point minRadius ahead of the first player.
        /// </summary>
        private Vector3 FindIgnitionPointNearPlayer(double now, bool allowFallback) {
            List<Player> players = GetLoadedPlayers();
            if (players.Count == 0 && Player.m_localPlayer != null) {
                players.Add(Player.m_localPlayer);
            }
            if (players.Count == 0) {
                return Vector3.zero;
            }
            // Min and max are read in either order; radii 30 and 10 give a 10 to 30 m ring, and
            // the ring is at least 5 m in and 1 m wide.
            float minRadius = Mathf.Max(5f, Mathf.Min(_config.IgnitionMinRadius.Value, _config.IgnitionMaxRadius.Value));
            float maxRadius = Mathf.Max(minRadius + 1f, Mathf.Max(_config.IgnitionMinRadius.Value, _config.IgnitionMaxRadius.Value));
            for (int attempt = 0; attempt < 16; attempt++) {
                Player player = players[UnityEngine.Random.Range(0, players.Count)];
                if (player == null) {
                    continue;
                }
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float radius = UnityEngine.Random.Range(minRadius, maxRadius);
                Vector3 candidate = player.transform.position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Vector3 grounded;
                if (TryFindGround(candidate, out grounded)) {
                    if (allowFallback || IsIgnitablePoint(grounded, true, GetStormStrength(now))) {
                        return grounded;
                    }
                }
            }
            if (!allowFallback) {
                return Vector3.zero;
            }
            Player first = players[0];
            Vector3 ahead = first.transform.position + first.transform.forward * minRadius;
            Vector3 groundedAhead;
            if (!TryFindGround(ahead, out groundedAhead)) {
                return ahead;
            }
            return groundedAhead;
        }

        private bool TryFindGround(Vector3 candidate, out Vector3 grounded) {
            return WildfireSystem.TryFindGround(candidate, out grounded);
        }

        /// <summary>
        /// Spread test passed to the wildfire system: it ignores dryness and rain and checks only
        /// sea level and biome.
        /// </summary>
        private bool IsIgnitableForSpread(Vector3 point) {
            if (IsPointOverWater(point)) {
                return false;
            }
            return GetBiomeFlammability(point) > 0.01f;
        }

        /// <summary>
        /// Checks run cheapest-first: dryness threshold, wet ground, known water volumes, sea
        /// level, then biome flammability above 0.01.
        /// </summary>
        private bool IsIgnitablePoint(Vector3 point, bool requireDryness, float stormStrength) {
            if (requireDryness && _state.DrynessIndex < Mathf.Clamp01(_config.SpontaneousDrynessThreshold.Value)) {
                return false;
            }
            double now;
            // Without a clock, wetness is judged at time 0.
            if (IsGroundWetForFire(TryGetWorldSeconds(out now) ? now : 0d, stormStrength)) {
                return false;
            }
            if (_water.IsPointUnderKnownWater(point) || IsPointOverWater(point)) {
                return false;
            }
            return GetBiomeFlammability(point) > 0.01f;
        }

        /// <summary>
        /// Only a positive surge raises the line, so droughts do not expose new burnable ground
        /// here. Example: sea 30 m, surge +2 m: a point at 31.6 m counts as water because it is
        /// below 31.7.
        /// </summary>
        internal bool IsPointOverWater(Vector3 groundedPoint) {
            float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            double now;
            float surge = TryGetWorldSeconds(out now) ? GetCurrentSurgeMeters(now) : 0f;
            float waterLevel = seaLevel + Mathf.Max(0f, surge);
            return groundedPoint.y < waterLevel - 0.3f;
        }

        /// <summary>
        /// Three sources count as wet: the game's own wet flag; a flood-type event past Omen with
        /// storm strength at or above RainWetStormStrength; or a rain environment when there is no
        /// storm, a strong storm, or a running wildfire. A rain environment under a weak storm
        /// between those limits does not count.
        /// </summary>
        private bool IsGroundWetForFire(double now, float stormStrength) {
            if (IsWorldWetFromEnvMan()) {
                return true;
            }
            if (_state.EventType == FloodEventType.StormTide || _state.EventType == FloodEventType.FlashSurge || _state.EventType == FloodEventType.GreatFlood) {
                if (_state.Phase != FloodPhase.Omen && stormStrength >= Mathf.Clamp01(_config.RainWetStormStrength.Value)) {
                    return true;
                }
            }
            string environmentName = GetCurrentEnvironmentName();
            return IsRainEnvironmentName(environmentName) && (stormStrength <= 0.001f || stormStrength >= Mathf.Clamp01(_config.RainWetStormStrength.Value) || _state.EventType == FloodEventType.Wildfire);
        }

        /// <summary>
        /// Normalizes the biome name ("Black_Forest" becomes "blackforest") and matches substrings
        /// in a fixed order, so ocean is tested after the land biomes. Unknown or empty names get
        /// OtherBiomeFlammability.
        /// </summary>
        private float GetBiomeFlammability(Vector3 point) {
            string biome = (GetBiomeName(point) ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            if (biome.Contains("meadows")) {
                return Mathf.Max(0f, _config.MeadowsFlammability.Value);
            }
            if (biome.Contains("blackforest")) {
                return Mathf.Max(0f, _config.BlackForestFlammability.Value);
            }
            if (biome.Contains("plains")) {
                return Mathf.Max(0f, _config.PlainsFlammability.Value);
            }
            if (biome.Contains("swamp")) {
                return Mathf.Max(0f, _config.SwampFlammability.Value);
            }
            if (biome.Contains("mountain")) {
                return Mathf.Max(0f, _config.MountainFlammability.Value);
            }
            if (biome.Contains("mistlands")) {
                return Mathf.Max(0f, _config.MistlandsFlammability.Value);
            }
            if (biome.Contains("ashlands")) {
                return Mathf.Max(0f, _config.AshlandsFlammability.Value);
            }
            if (biome.Contains("deepnorth")) {
                return Mathf.Max(0f, _config.DeepNorthFlammability.Value);
            }
            if (biome.Contains("ocean")) {
                return 0f;
            }
            return Mathf.Max(0f, _config.OtherBiomeFlammability.Value);
        }

        /// <summary>
        /// Uses the loaded heightmap first and the world generator when that gives None; any
        /// exception yields an empty name.
        /// </summary>
        private string GetBiomeName(Vector3 point) {
            try {
                Heightmap.Biome biome = Heightmap.FindBiome(point);
                if (biome == Heightmap.Biome.None && WorldGenerator.instance != null) {
                    biome = WorldGenerator.instance.GetBiome(point);
                }
                return biome.ToString();
            } catch {
            }
            return string.Empty;
        }

        /// <summary>
        /// The method is looked up once; the name field is looked up from the first environment
        /// object's type and then reused.
        /// </summary>
        private string GetCurrentEnvironmentName() {
            if (EnvMan.instance == null) {
                return string.Empty;
            }
            try {
                if (!_environmentReflectionSearched) {
                    _environmentReflectionSearched = true;
                    _currentEnvironmentMethod = AccessTools.Method(typeof(EnvMan), "GetCurrentEnvironment", Type.EmptyTypes, null);
                }
                object environment = _currentEnvironmentMethod == null ? null : _currentEnvironmentMethod.Invoke(EnvMan.instance, null);
                if (environment == null) {
                    return string.Empty;
                }
                if (_environmentNameField == null) {
                    _environmentNameField = AccessTools.Field(environment.GetType(), "m_name");
                }
                return (_environmentNameField == null ? null : _environmentNameField.GetValue(environment)) as string ?? string.Empty;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Matches by case-insensitive substring against the comma list; with "Rain, ThunderStorm"
        /// an environment called "LightRain" counts as rain. Blank names return false and are not
        /// cached.
        /// </summary>
        private bool IsRainEnvironmentName(string environmentName) {
            if (string.IsNullOrWhiteSpace(environmentName)) {
                return false;
            }
            bool cached;
            if (_rainEnvironmentCache.TryGetValue(environmentName, out cached)) {
                return cached;
            }
            string[] names = (_config.RainEnvironmentNames.Value ?? string.Empty).Split(new char[] { ',' });
            bool isRain = false;
            for (int i = 0; i < names.Length; i++) {
                string name = names[i].Trim();
                if (name.Length > 0 && environmentName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) {
                    isRain = true;
                    break;
                }
            }
            _rainEnvironmentCache[environmentName] = isRain;
            return isRain;
        }

        /// <summary>
        /// Horizontal game wind; falls back to +z when it is missing, near zero or throws.
        /// </summary>
        private Vector3 GetWindDirection() {
            try {
                if (EnvMan.instance != null) {
                    Vector3 wind = EnvMan.instance.GetWindDir();
                    wind.y = 0f;
                    if (wind.sqrMagnitude > 0.0001f) {
                        return wind.normalized;
                    }
                }
            } catch {
            }
            return Vector3.forward;
        }

        /// <summary>
        /// The player list is looked up by reflection on every call, duplicates are dropped, and
        /// the local player is added when absent, so a single-player game still has one entry.
        /// </summary>
        private List<Player> GetLoadedPlayers() {
            List<Player> players = new List<Player>();
            try {
                MethodInfo method = AccessTools.Method(typeof(Player), "GetAllPlayers", Type.EmptyTypes, null);
                IEnumerable all = (method == null ? null : method.Invoke(null, null)) as IEnumerable;
                if (all != null) {
                    foreach (object item in all) {
                        Player player = item as Player;
                        if (player != null && !players.Contains(player)) {
                            players.Add(player);
                        }
                    }
                }
            } catch {
            }
            if (Player.m_localPlayer != null && !players.Contains(Player.m_localPlayer)) {
                players.Add(Player.m_localPlayer);
            }
            return players;
        }

        /// <summary>
        /// With RequireExposed off, every player counts as exposed.
        /// </summary>
        private bool IsPlayerExposed(Player player) {
            if (player == null || !_config.RequireExposed.Value) {
                return true;
            }
            return !IsPlayerSheltered(player);
        }

        /// <summary>
        /// Shelter is read through reflection on each call; a missing method or an exception counts
        /// as not sheltered.
        /// </summary>
        private bool IsPlayerSheltered(Player player) {
            if (player == null) {
                return false;
            }
            try {
                MethodInfo method = AccessTools.Method(player.GetType(), "InShelter", Type.EmptyTypes, null);
                if (method != null) {
                    object result = method.Invoke(player, null);
                    if (result is bool) {
                        return (bool)result;
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// A player is wet with the Wet status effect, or when the world is wet and the player is
        /// not sheltered.
        /// </summary>
        private bool IsPlayerWet(Player player) {
            if (player == null) {
                return false;
            }
            try {
                SEMan statusEffects = player.GetSEMan();
                if (statusEffects != null && statusEffects.HaveStatusEffect(SEMan.s_statusEffectWet)) {
                    return true;
                }
            } catch {
            }
            if (IsWorldWetFromEnvMan()) {
                return !IsPlayerSheltered(player);
            }
            return false;
        }

        /// <summary>
        /// Asks the game's IsWet; a missing method or an exception counts as dry.
        /// </summary>
        private bool IsWorldWetFromEnvMan() {
            if (EnvMan.instance == null) {
                return false;
            }
            try {
                if (!_envWetReflectionSearched) {
                    _envWetReflectionSearched = true;
                    _envManIsWetMethod = AccessTools.Method(typeof(EnvMan), "IsWet", Type.EmptyTypes, null);
                }
                if (_envManIsWetMethod == null) {
                    _envManIsWetMethod = AccessTools.Method(typeof(EnvMan), "IsWet", Type.EmptyTypes, null);
                }
                if (_envManIsWetMethod != null) {
                    object result = _envManIsWetMethod.Invoke(EnvMan.instance, null);
                    return result is bool && (bool)result;
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for a null player and 9999 when health cannot be read, which leaves the
        /// non-lethal cap above normal damage.
        /// </summary>
        private float GetPlayerHealth(Player player) {
            if (player == null) {
                return 0f;
            }
            try {
                MethodInfo method = AccessTools.Method(player.GetType(), "GetHealth", Type.EmptyTypes, null);
                if (method != null) {
                    object result = method.Invoke(player, null);
                    if (result != null) {
                        return Convert.ToSingle(result, Invariant);
                    }
                }
            } catch {
            }
            return 9999f;
        }

        /// <summary>
        /// Id lookup order is GetPlayerID, then the m_playerID field, then a hash of name and
        /// instance id. Unity instance ids are per process, so that last value differs between
        /// machines.
        /// </summary>
        private static long GetPlayerId(Player player) {
            if (player == null) {
                return 0L;
            }
            try {
                MethodInfo method = AccessTools.Method(player.GetType(), "GetPlayerID", Type.EmptyTypes, null);
                if (method != null) {
                    object result = method.Invoke(player, null);
                    if (result != null) {
                        return Convert.ToInt64(result, Invariant);
                    }
                }
                FieldInfo field = AccessTools.Field(player.GetType(), "m_playerID");
                object value = field == null ? null : field.GetValue(player);
                if (value != null) {
                    return Convert.ToInt64(value, Invariant);
                }
            } catch {
            }
            return StableHash(player.name + "|" + player.GetInstanceID().ToString(Invariant));
        }

        private static string FormatVector(Vector3 value) {
            return "(" + value.x.ToString("0.0", Invariant) + "," + value.y.ToString("0.0", Invariant) + "," + value.z.ToString("0.0", Invariant) + ")";
        }

        /// <summary>
        /// Weighted pick among the three ordinary types. Example: weights 3, 1, 2 give total 6; a
        /// roll of 0.6 becomes 3.6, which is not below 3, and 0.6 is below 1, so Drought.
        /// FlashSurge takes the remainder.
        /// </summary>
        private FloodEventType SelectOrdinaryEventType() {
            float stormTideWeight = _config.StormTide.Enabled.Value ? Mathf.Max(0f, _config.StormTideWeight.Value) : 0f;
            float droughtWeight = _config.Drought.Enabled.Value ? Mathf.Max(0f, _config.DroughtWeight.Value) : 0f;
            float flashSurgeWeight = _config.FlashSurge.Enabled.Value ? Mathf.Max(0f, _config.FlashSurgeWeight.Value) : 0f;
            float total = stormTideWeight + droughtWeight + flashSurgeWeight;
            if (total <= 0.0001f) {
                return FloodEventType.None;
            }
            _state.SchedulerCycle++;
            float roll = DeterministicRoll(_worldName + "|Floods|OrdinaryType|" + _state.SchedulerCycle.ToString(Invariant) + "|" + _state.EventNumber.ToString(Invariant)) * total;
            if (roll < stormTideWeight) {
                return FloodEventType.StormTide;
            }
            roll -= stormTideWeight;
            if (roll < droughtWeight) {
                return FloodEventType.Drought;
            }
            return FloodEventType.FlashSurge;
        }

        /// <summary>
        /// Server-side quake handling. While a quake is active it announces once and runs tree
        /// falls every 0.25 s of real time. A pending delayed quake blocks new scheduling, and a
        /// due quake before the minimum day is only rescheduled.
        /// </summary>
        private void UpdateEarthquakeSchedule(double now) {
            if (EarthquakeSystem.IsQuakeActive(_state, now)) {
                if (!_quakeAnnounced) {
                    _quakeAnnounced = true;
                    _quakeJoltsSeen = _quake.JoltCounter;
                    BroadcastMessage("The ground lurches beneath your feet - EARTHQUAKE!");
                }
                if (Time.unscaledTime >= _nextQuakeTreeTickAt) {
                    _nextQuakeTreeTickAt = Time.unscaledTime + 0.25f;
                    _quake.UpdateTreefall(GetLoadedPlayers(), _state.QuakeSeed);
                }
                return;
            }
            if (_quakeAnnounced) {
                _quakeAnnounced = false;
                BroadcastMessage("The earth falls still.");
            }
            if (!_config.EnableEarthquakes.Value || _state.QuakeStartWorldSeconds > now) {
                return;
            }
            if (_state.NextQuakeWorldSeconds <= 0d) {
                ScheduleNextQuake(now);
                SaveAndBroadcast();
                return;
            }
            if (now < _state.NextQuakeWorldSeconds) {
                return;
            }
            if (GetWorldDay(now) < _config.EarthquakeMinimumWorldDay.Value) {
                ScheduleNextQuake(now);
                SaveAndBroadcast();
                return;
            }
            StartQuake(now, 0d, 0f);
        }

        /// <summary>
        /// The next natural quake is measured from the given time, which StartQuake passes as the
        /// end of the current one.
        /// </summary>
        private void ScheduleNextQuake(double after) {
            float hours = RollSchedulerHours(_config.EarthquakeMinimumHours.Value, _config.EarthquakeMaximumHours.Value, "Earthquake");
            _state.NextQuakeWorldSeconds = after + HoursToSeconds(hours);
        }

        /// <summary>
        /// Gives each quake a fresh seed and start/end times. Duration is 30 s or more; an override
        /// is used as given. Example: 60 to 240 s with roll 0.25 gives 105 s.
        /// </summary>
        private float StartQuake(double now, double delaySeconds, float durationOverride) {
            _state.SchedulerCycle++;
            _state.QuakeSeed = StableHash(_worldName + "|Floods|Quake|" + _state.SchedulerCycle.ToString(Invariant) + "|" + now.ToString("R", Invariant));
            float configuredMin = _config.EarthquakeMinimumSeconds.Value;
            float configuredMax = _config.EarthquakeMaximumSeconds.Value;
            float minSeconds = Mathf.Max(30f, Mathf.Min(configuredMin, configuredMax));
            float maxSeconds = Mathf.Max(minSeconds, Mathf.Max(configuredMin, configuredMax));
            float duration = durationOverride > 0f ? durationOverride : Mathf.Lerp(minSeconds, maxSeconds, DeterministicRoll(_worldName + "|Floods|QuakeLength|" + _state.QuakeSeed.ToString(Invariant)));
            _state.QuakeStartWorldSeconds = now + Math.Max(0d, delaySeconds);
            _state.QuakeEndWorldSeconds = _state.QuakeStartWorldSeconds + duration;
            ScheduleNextQuake(_state.QuakeEndWorldSeconds);
            SaveAndBroadcast();
            return duration;
        }

        /// <summary>
        /// Chance of a quake joining a new event during its Omen. The key is built from EventSeed,
        /// so one event always gets the same decision. Example: Omen 1800 s gives a delay of 5 +
        /// 895 x roll, so roll 0.4 means about 363 s.
        /// </summary>
        private void MaybeStartEventQuake(FloodEventType eventType, double now) {
            if (!_config.EnableEarthquakes.Value || EarthquakeSystem.IsQuakeActive(_state, now) || _state.QuakeStartWorldSeconds > now) {
                return;
            }
            float chance;
            switch (eventType) {
            case FloodEventType.GreatFlood:
                chance = _config.EarthquakeChanceGreatFlood.Value;
                break;
            case FloodEventType.FlashSurge:
                chance = _config.EarthquakeChanceFlashSurge.Value;
                break;
            default:
                chance = _config.EarthquakeChanceOtherEvents.Value;
                break;
            }
            string key = _worldName + "|Floods|EventQuake|" + _state.EventSeed.ToString(Invariant);
            if (DeterministicRoll(key) >= Mathf.Clamp01(chance)) {
                return;
            }
            double omenSeconds = GetPhaseDurationSeconds(FloodPhase.Omen);
            double delay = 5d + Math.Max(0d, omenSeconds * 0.5 - 5d) * DeterministicRoll(key + "|Delay");
            StartQuake(now, delay, 0f);
        }

        /// <summary>
        /// "stop" leaves an active quake at most 25 s more, or clears a pending one. A number sets
        /// the duration, clamped to 30..1800 s; 0 or less falls back to a rolled length.
        /// </summary>
        private string HandleQuakeCommand(string[] args, double now) {
            string option = args.Length > 1 ? args[1].ToLowerInvariant() : "start";
            if (option == "stop") {
                if (EarthquakeSystem.IsQuakeActive(_state, now)) {
                    _state.QuakeEndWorldSeconds = Math.Min(_state.QuakeEndWorldSeconds, now + 25d);
                } else {
                    _state.QuakeStartWorldSeconds = 0d;
                    _state.QuakeEndWorldSeconds = 0d;
                }
                SaveAndBroadcast();
                return "The Floods: the earthquake is dying down.";
            }
            if (option == "status") {
                string description = _quake.Describe(_state, now);
                return "The Floods: " + (description.Length > 0 ? description.Trim() : "no earthquake") + ", next natural one in " + (Math.Max(0d, _state.NextQuakeWorldSeconds - now) / 60d).ToString("0", Invariant) + " min" + (_config.EnableEarthquakes.Value ? "." : " (earthquakes are disabled in the config).");
            }
            float seconds = 0f;
            if (option != "start" && !float.TryParse(option, NumberStyles.Float, Invariant, out seconds)) {
                return "Usage: floods quake [seconds] | floods quake stop | floods quake status";
            }
            if (!_config.EnableEarthquakes.Value) {
                return "The Floods: earthquakes are disabled (EnableEarthquakes in [Earthquakes]).";
            }
            float duration = StartQuake(now, 0d, seconds > 0f ? Mathf.Clamp(seconds, 30f, 1800f) : 0f);
            // The reported direction comes from the new QuakeSeed hashed with salt 3 and is
            // converted to a compass name.
            float angle = 360f * EarthquakeSystem.Hash01(_state.QuakeSeed, 3) * Mathf.Deg2Rad;
            return "The Floods: earthquake started for " + duration.ToString("0", Invariant) + " s - the land will lean down towards the " + EarthquakeSystem.CompassName(new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle))) + ".";
        }

        /// <summary>
        /// Accepts the bounds in either order with a floor of 0.01 h. The key includes purpose,
        /// cycle and event number. Example: 2 and 6 with roll 0.25 give 3 h.
        /// </summary>
        private float RollSchedulerHours(float first, float second, string purpose) {
            float min = Mathf.Max(0.01f, Mathf.Min(first, second));
            float max = Mathf.Max(min, Mathf.Max(first, second));
            _state.SchedulerCycle++;
            float roll = DeterministicRoll(_worldName + "|Floods|Scheduler|" + purpose + "|" + _state.SchedulerCycle.ToString(Invariant) + "|" + _state.EventNumber.ToString(Invariant));
            return Mathf.Lerp(min, max, roll);
        }

        /// <summary>
        /// Age is day number times day length; day 10 at 1800 s per day gives 5 h.
        /// </summary>
        private double GetWorldAgeHours(double now) {
            long day = GetWorldDay(now);
            return Math.Max(0d, day * Math.Max(60d, _config.GameDaySeconds.Value) / 3600d);
        }

        /// <summary>
        /// Clamps to at least 0.01 h, that is 36 s.
        /// </summary>
        private static double HoursToSeconds(float hours) {
            return Math.Max(0.01, hours) * 3600d;
        }

        /// <summary>
        /// Rolled-peak overload; returns the stored peak so the caller can show the rolled height.
        /// </summary>
        private float StartManualEvent(FloodEventType eventType, FloodPhase phase, double now) {
            BeginPhase(eventType, phase, now, true, 0f, true);
            return _state.PeakMeters;
        }

        /// <summary>
        /// Fixed-peak overload used by custom, set and test starts.
        /// </summary>
        private void StartManualEvent(FloodEventType eventType, FloodPhase phase, double now, float peakMeters) {
            BeginPhase(eventType, phase, now, true, peakMeters, false);
        }

        /// <summary>
        /// Central phase entry. An event counts as new when nothing was running, Omen is requested,
        /// or the type changes; new events get a new number and seed and roll peak, severe drought
        /// and flash drawdown. Continuing phases keep those values unless a fixed peak is passed.
        /// </summary>
        private void BeginPhase(FloodEventType eventType, FloodPhase phase, double now, bool manual, float requestedPeakMeters, bool rollProfileHeight) {
            if (phase == FloodPhase.Dormant) {
                // Requesting Dormant is treated as a stop.
                StopEvent(now, manual);
                return;
            }
            bool newEvent = _state.Phase == FloodPhase.Dormant || phase == FloodPhase.Omen || _state.EventType != eventType;
            if (newEvent) {
                _state.EventNumber++;
                _state.EventSeed = StableHash(_worldName + "|" + eventType.ToString() + "|" + _state.EventNumber.ToString() + "|" + now.ToString("R", Invariant));
            }
            _state.EventType = eventType;
            _state.Phase = phase;
            // EventType is assigned before the duration lookup, because GetPhaseDurationSeconds
            // reads it.
            _state.PhaseStartedWorldSeconds = now;
            _state.PhaseEndsWorldSeconds = now + GetPhaseDurationSeconds(phase);
            if (newEvent) {
                bool severeDrought = false;
                float peak = rollProfileHeight ? RollEventPeakMeters(eventType, _state.EventSeed, out severeDrought) : requestedPeakMeters;
                float limit = Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value);
                // Every new peak is clamped to the ±limit range, with a limit of at least 1 m.
                _state.PeakMeters = Mathf.Clamp(peak, -limit, limit);
                _state.IsSevereDrought = eventType == FloodEventType.Drought && rollProfileHeight && severeDrought;
                _state.DrawdownMeters = eventType == FloodEventType.FlashSurge && _config.EnableFlashSurgeDrawdown.Value ? RollFlashSurgeDrawdownMeters(_state.EventSeed) : 0f;
            } else if (!rollProfileHeight) {
                float limit = Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value);
                _state.PeakMeters = Mathf.Clamp(requestedPeakMeters, -limit, limit);
            }
            _state.ManualEvent = manual;
            // Event quakes are considered only when a new event starts in Omen.
            if (newEvent && phase == FloodPhase.Omen) {
                MaybeStartEventQuake(eventType, now);
            }
            AnnouncePhase(eventType, phase);
            SaveAndBroadcast();
        }

        /// <summary>
        /// Severe drought swaps in its own range. Bounds are clamped to 0..limit and Drought
        /// returns the height negated. Example: range 2 to 6 with roll 0.5 gives 4, or -4 for
        /// Drought. A missing profile returns MaximumSurgeMeters.
        /// </summary>
        private float RollEventPeakMeters(FloodEventType eventType, long eventSeed, out bool severeDrought) {
            severeDrought = false;
            FloodEventProfile profile = _config.GetProfile(eventType);
            if (profile == null) {
                return _config.MaximumSurgeMeters.Value;
            }
            float min = profile.GetMinimumHeight();
            float max = profile.GetMaximumHeight();
            if (eventType == FloodEventType.Drought) {
                float severeRoll = DeterministicRoll(_worldName + "|Floods|SevereDrought|" + eventSeed.ToString(Invariant));
                severeDrought = severeRoll < Mathf.Clamp01(_config.SevereDroughtChance.Value);
                if (severeDrought) {
                    min = Mathf.Min(_config.SevereDroughtMinimumMeters.Value, _config.SevereDroughtMaximumMeters.Value);
                    max = Mathf.Max(_config.SevereDroughtMinimumMeters.Value, _config.SevereDroughtMaximumMeters.Value);
                }
            }
            float limit = Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value);
            min = Mathf.Clamp(min, 0f, limit);
            max = Mathf.Clamp(max, min, limit);
            float roll = DeterministicRoll(_worldName + "|Floods|PeakHeight|" + eventType.ToString() + "|" + eventSeed.ToString(Invariant));
            float height = Mathf.Lerp(min, max, roll);
            if (eventType != FloodEventType.Drought) {
                return height;
            }
            return -height;
        }

        /// <summary>
        /// Drawdown is kept as a positive depth between the clamped bounds; GetEventSurgeMeters
        /// negates it.
        /// </summary>
        private float RollFlashSurgeDrawdownMeters(long eventSeed) {
            if (!_config.EnableFlashSurgeDrawdown.Value) {
                return 0f;
            }
            float min = Mathf.Clamp(_config.GetFlashSurgeDrawdownMinimum(), 0f, Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value));
            float max = Mathf.Clamp(_config.GetFlashSurgeDrawdownMaximum(), min, Mathf.Max(1f, _config.DebugMaximumSurgeMeters.Value));
            float roll = DeterministicRoll(_worldName + "|Floods|FlashDrawdown|" + eventSeed.ToString(Invariant));
            return Mathf.Lerp(min, max, roll);
        }

        /// <summary>
        /// An event type of None is advanced as Custom; Receding hands off to StopEvent, and
        /// Dormant does nothing.
        /// </summary>
        private void AdvancePhase(double now) {
            FloodEventType eventType = _state.EventType == FloodEventType.None ? FloodEventType.Custom : _state.EventType;
            switch (_state.Phase) {
            case FloodPhase.Omen:
                BeginPhase(eventType, FloodPhase.Rising, now, _state.ManualEvent, _state.PeakMeters, false);
                return;
            case FloodPhase.Rising:
                BeginPhase(eventType, FloodPhase.Peak, now, _state.ManualEvent, _state.PeakMeters, false);
                return;
            case FloodPhase.Peak:
                BeginPhase(eventType, FloodPhase.Receding, now, _state.ManualEvent, _state.PeakMeters, false);
                return;
            case FloodPhase.Receding:
                StopEvent(now, _state.ManualEvent);
                return;
            default:
                return;
            }
        }

        /// <summary>
        /// A natural event that completes records its day and schedules recovery; manual events
        /// skip both. Every stop resets the event fields and runtime effects, and a message is sent
        /// only if something was running.
        /// </summary>
        private void StopEvent(double now, bool manualStop) {
            bool wasActive = _state.Phase != FloodPhase.Dormant;
            FloodEventType eventType = _state.EventType;
            bool wasManual = _state.ManualEvent;
            long day = GetWorldDay(now);
            if (wasActive && !wasManual) {
                SetLastCompletedDay(eventType, day);
                _state.LastCompletedDay = day;
                // Makes sure the scheduler exists before recovery times are written over it.
                EnsureWaterCycleSchedule(now);
                ScheduleAfterNaturalEvent(eventType, now);
            }
            _state.Phase = FloodPhase.Dormant;
            _state.EventType = FloodEventType.None;
            _state.PhaseStartedWorldSeconds = now;
            _state.PhaseEndsWorldSeconds = 0d;
            _state.DrawdownMeters = 0f;
            _state.IsSevereDrought = false;
            _state.ManualEvent = false;
            _state.WildfireOriginX = 0f;
            _state.WildfireOriginY = 0f;
            _state.WildfireOriginZ = 0f;
            // Water, environment, fires and wind are reset on every peer that runs this; clients
            // reach the same result through ApplyLocalEffects once they receive the dormant state.
            _water.RestoreOriginalWaterLevel();
            _environment.ReleaseForcedEnvironment();
            _wildfires.ExtinguishAll();
            _strongWinds.ResetRuntime();
            if (wasActive) {
                string message;
                if (eventType == FloodEventType.Wildfire) {
                    message = manualStop ? "The wildfire has been smothered." : "The wildfire burns itself out.";
                } else {
                    message = manualStop ? "The Floods have been silenced." : "The waters begin to settle.";
                }
                BroadcastMessage(message);
            }
            SaveAndBroadcast();
        }

        /// <summary>
        /// Per-frame effect pass on every peer. Each value is computed once and passed to every
        /// subsystem. Perf laps 0 to 5 time water, environment, lightning, wildfire, wind and audio
        /// in that order.
        /// </summary>
        private void ApplyLocalEffects(double now) {
            float surge = GetCurrentSurgeMeters(now);
            float stormStrength = GetStormStrength(now);
            float wildfireIntensity = GetWildfireIntensity(now);
            float windIntensity = GetStrongWindIntensity(now, stormStrength);
            Vector3 frontDirection = GetStormFrontDirection();
            Vector3 effectiveWind = GetEffectiveWindDirection(frontDirection);
            _stormApproach = BuildStormApproach(now, stormStrength, wildfireIntensity, windIntensity, surge, frontDirection);
            _perf.Start();
            _water.ApplySurge(surge);
            _perf.Lap(0);
            _environment.Apply(_state.Phase, stormStrength);
            _environment.ApplyWildfire(wildfireIntensity);
            _perf.Lap(1);
            // Ambient storm visuals follow storm strength or 72% of wind intensity, whichever is
            // higher.
            _lightning.UpdateAmbient(_state, Mathf.Max(stormStrength, windIntensity * 0.72f));
            _perf.Lap(2);
            // The wind direction is captured in a closure, so the wildfire system reads this
            // frame's value.
            _wildfires.Update(_state, now, wildfireIntensity, windIntensity, IsGroundWetForFire(now, stormStrength), IsPlayerWet(Player.m_localPlayer), _water, IsIgnitableForSpread, IsPointOverWater, IsAuthoritative, () => effectiveWind);
            _perf.Lap(3);
            _strongWinds.Update(_state, now, windIntensity, effectiveWind, IsAuthoritative, GetLoadedPlayers());
            _perf.Lap(4);
            _audio.Update(_state, stormStrength, wildfireIntensity, windIntensity, GetEventSurgeMeters(now), _stormApproach);
            _perf.Lap(5);
            _quake.Update(_state, now);
            // Performance is logged only with PerformanceLogging on and either an event or burning
            // nodes present.
            _perf.EndFrame(_config.PerformanceLogging.Value && (_state.Phase != FloodPhase.Dormant || _wildfires.ActiveNodeCount > 0), _wildfires, _logger);
        }

        /// <summary>
        /// Total water offset: event curve plus tide.
        /// </summary>
        internal float GetCurrentSurgeMeters(double now) {
            return GetEventSurgeMeters(now) + GetTideMeters(now);
        }

        /// <summary>
        /// Sine tide, preferring the game's day length. Example: amplitude 0.8, 2 cycles per day,
        /// 1800 s day, now 225 s gives an angle of π/2 and +0.8 m.
        /// </summary>
        internal float GetTideMeters(double now) {
            if (!_config.EnableTides.Value || !_config.EnableLiveWaterLevel.Value) {
                return 0f;
            }
            float amplitude = Mathf.Clamp(_config.TideAmplitudeMeters.Value, 0f, 5f);
            if (amplitude <= 0.001f) {
                return 0f;
            }
            double dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L ? EnvMan.instance.m_dayLengthSec : Math.Max(60d, _config.GameDaySeconds.Value);
            double cyclesPerDay = Math.Max(0.25, _config.TideCyclesPerDay.Value);
            double angle = now / dayLength * cyclesPerDay * Math.PI * 2d;
            return amplitude * (float)Math.Sin(angle);
        }

        /// <summary>
        /// Water curve per phase, eased with Smooth01. A flash surge with drawdown first falls to
        /// -drawdown in Omen, then Rising lerps from -drawdown to peak. Example: peak 10, drawdown
        /// 3, progress 0.5 give 3.5 m. A drought's negative peak lowers water on the same curve.
        /// </summary>
        private float GetEventSurgeMeters(double now) {
            if (_state.Phase == FloodPhase.Dormant || _state.EventType == FloodEventType.Wildfire || _state.EventType == FloodEventType.StrongWinds) {
                return 0f;
            }
            float progress = PhaseProgress(now);
            switch (_state.Phase) {
            case FloodPhase.Omen:
                if (_state.EventType == FloodEventType.FlashSurge && _state.DrawdownMeters > 0.001f) {
                    return -_state.DrawdownMeters * Smooth01(progress);
                }
                return _state.PeakMeters * 0.08f * Smooth01(progress);
            case FloodPhase.Rising:
                if (_state.EventType != FloodEventType.FlashSurge || !(_state.DrawdownMeters > 0.001f)) {
                    return _state.PeakMeters * Smooth01(progress);
                }
                return Mathf.Lerp(-_state.DrawdownMeters, _state.PeakMeters, Smooth01(progress));
            case FloodPhase.Peak:
                return _state.PeakMeters;
            case FloodPhase.Receding:
                return _state.PeakMeters * (1f - Smooth01(progress));
            default:
                return 0f;
            }
        }

        /// <summary>
        /// Drought and wildfire have no storm. Strong Winds uses its own lower curve; storm tides
        /// are scaled by 0.72, so their peak strength is 0.72.
        /// </summary>
        private float GetStormStrength(double now) {
            if (_state.Phase == FloodPhase.Dormant || _state.EventType == FloodEventType.Drought || _state.EventType == FloodEventType.Wildfire) {
                return 0f;
            }
            float progress = PhaseProgress(now);
            if (_state.EventType == FloodEventType.StrongWinds) {
                switch (_state.Phase) {
                case FloodPhase.Omen:
                    return Mathf.Lerp(0.12f, 0.35f, Smooth01(progress));
                case FloodPhase.Rising:
                    return Mathf.Lerp(0.36f, 0.82f, Smooth01(progress));
                case FloodPhase.Peak:
                    return 0.86f;
                case FloodPhase.Receding:
                    return Mathf.Lerp(0.7f, 0.08f, Smooth01(progress));
                default:
                    return 0f;
                }
            }
            float strength;
            switch (_state.Phase) {
            case FloodPhase.Omen:
                strength = Mathf.Lerp(0.16f, 0.42f, Smooth01(progress));
                break;
            case FloodPhase.Rising:
                strength = Mathf.Lerp(0.45f, 0.94f, Smooth01(progress));
                break;
            case FloodPhase.Peak:
                strength = 1f;
                break;
            case FloodPhase.Receding:
                strength = Mathf.Lerp(0.9f, 0.12f, Smooth01(progress));
                break;
            default:
                strength = 0f;
                break;
            }
            float scale = _state.EventType == FloodEventType.StormTide ? 0.72f : 1f;
            return Mathf.Clamp01(strength * scale);
        }

        /// <summary>
        /// Nonzero only during a wildfire event; the eased ramps meet 1 at Peak.
        /// </summary>
        private float GetWildfireIntensity(double now) {
            if (_state.Phase == FloodPhase.Dormant || _state.EventType != FloodEventType.Wildfire) {
                return 0f;
            }
            float progress = PhaseProgress(now);
            switch (_state.Phase) {
            case FloodPhase.Omen:
                return Mathf.Lerp(0.1f, 0.35f, Smooth01(progress));
            case FloodPhase.Rising:
                return Mathf.Lerp(0.38f, 0.9f, Smooth01(progress));
            case FloodPhase.Peak:
                return 1f;
            case FloodPhase.Receding:
                return Mathf.Lerp(0.75f, 0.08f, Smooth01(progress));
            default:
                return 0f;
            }
        }

        /// <summary>
        /// Strong Winds has its own curve; flood events derive wind from storm strength and
        /// wildfires from 30% of fire intensity. The multiplier is applied before clamping to 0..1,
        /// and Drought gives 0.
        /// </summary>
        private float GetStrongWindIntensity(double now, float stormStrength) {
            if (!_config.EnableStrongWinds.Value || _state.Phase == FloodPhase.Dormant) {
                return 0f;
            }
            float progress = PhaseProgress(now);
            float intensity = 0f;
            if (_state.EventType == FloodEventType.StrongWinds) {
                switch (_state.Phase) {
                case FloodPhase.Omen:
                    intensity = Mathf.Lerp(0.12f, 0.36f, Smooth01(progress));
                    break;
                case FloodPhase.Rising:
                    intensity = Mathf.Lerp(0.38f, 0.86f, Smooth01(progress));
                    break;
                case FloodPhase.Peak:
                    intensity = 1f;
                    break;
                case FloodPhase.Receding:
                    intensity = Mathf.Lerp(0.78f, 0.08f, Smooth01(progress));
                    break;
                }
            } else if (_state.EventType == FloodEventType.GreatFlood) {
                intensity = Mathf.Lerp(0.3f, 1f, stormStrength);
            } else if (_state.EventType == FloodEventType.FlashSurge) {
                intensity = Mathf.Lerp(0.2f, 0.82f, stormStrength);
            } else if (_state.EventType == FloodEventType.StormTide || _state.EventType == FloodEventType.Custom) {
                intensity = stormStrength * 0.72f;
            } else if (_state.EventType == FloodEventType.Wildfire) {
                intensity = GetWildfireIntensity(now) * 0.3f;
            }
            return Mathf.Clamp01(intensity * Mathf.Max(0f, _config.StrongWindsWindStrengthMultiplier.Value));
        }

        private Vector3 GetStormFrontDirection() {
            // The direction is fixed for a given seed, with a world-name fallback while EventSeed
            // is 0; each wildfire relight changes EventSeed and so turns the front.
            long seed = _state.EventSeed == 0L ? StableHash((_worldName ?? string.Empty) + "|StormFrontFallback") : _state.EventSeed;
            float angle = DeterministicRoll((_worldName ?? string.Empty) + "|StormFront|" + seed.ToString(Invariant)) * Mathf.PI * 2f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (!(direction.sqrMagnitude < 0.001f)) {
                return direction.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Blends game wind towards the direction pointing away from the front: 86% for Strong
        /// Winds and Great Flood, 58% for other storms, 35% for wildfire, 0 otherwise.
        /// </summary>
        private Vector3 GetEffectiveWindDirection(Vector3 frontDirection) {
            Vector3 wind = GetWindDirection();
            wind.y = 0f;
            if (wind.sqrMagnitude < 0.001f) {
                wind = Vector3.forward;
            }
            Vector3 fromFront = -frontDirection;
            fromFront.y = 0f;
            if (fromFront.sqrMagnitude < 0.001f) {
                fromFront = wind;
            }
            float blend = 0f;
            if (_state.EventType == FloodEventType.StrongWinds || _state.EventType == FloodEventType.GreatFlood) {
                blend = 0.86f;
            } else if (_state.EventType == FloodEventType.FlashSurge || _state.EventType == FloodEventType.StormTide || _state.EventType == FloodEventType.Custom) {
                blend = 0.58f;
            } else if (_state.EventType == FloodEventType.Wildfire) {
                blend = 0.35f;
            }
            Vector3 result = Vector3.Slerp(wind.normalized, fromFront.normalized, blend);
            if (!(result.sqrMagnitude < 0.001f)) {
                return result.normalized;
            }
            return wind.normalized;
        }

        /// <summary>
        /// Sky-front values for the renderer. Example: frontProgress 0.81 gives overhead (0.81 -
        /// 0.62) / 0.38 = 0.5. Drought returns inactive because it is neither a storm event nor a
        /// fire.
        /// </summary>
        private StormApproachVisual BuildStormApproach(double now, float stormStrength, float wildfireIntensity, float strongWindIntensity, float surgeMeters, Vector3 frontDirection) {
            if (!_config.EnableApproachingStormFront.Value || _state.Phase == FloodPhase.Dormant) {
                return StormApproachVisual.Inactive;
            }
            bool stormEvent = _state.EventType == FloodEventType.StormTide || _state.EventType == FloodEventType.FlashSurge || _state.EventType == FloodEventType.GreatFlood || _state.EventType == FloodEventType.Custom || _state.EventType == FloodEventType.StrongWinds;
            if (!stormEvent && wildfireIntensity <= 0.001f) {
                return StormApproachVisual.Inactive;
            }
            float progress = PhaseProgress(now);
            float frontProgress;
            switch (_state.Phase) {
            case FloodPhase.Omen:
                frontProgress = Mathf.Lerp(0.08f, 0.34f, Smooth01(progress));
                break;
            case FloodPhase.Rising:
                frontProgress = Mathf.Lerp(0.36f, 0.82f, Smooth01(progress));
                break;
            case FloodPhase.Peak:
                frontProgress = 1f;
                break;
            case FloodPhase.Receding:
                frontProgress = Mathf.Lerp(0.82f, 0.12f, Smooth01(progress));
                break;
            default:
                frontProgress = 0f;
                break;
            }
            float overhead = Mathf.Clamp01((frontProgress - 0.62f) / 0.38f);
            float wall = Mathf.Clamp01(Mathf.Max(frontProgress, stormStrength * 0.55f + strongWindIntensity * 0.35f));
            if (_state.EventType == FloodEventType.Wildfire) {
                wall = Mathf.Max(wall, wildfireIntensity * 0.45f);
            }
            return new StormApproachVisual {
                Active = true,
                FrontDirection = frontDirection,
                FrontProgress = frontProgress,
                OverheadStrength = overhead,
                WallStrength = wall,
                WindStrength = strongWindIntensity,
                SurgeMeters = surgeMeters,
                Seed = _state.EventSeed
            };
        }

        /// <summary>
        /// Zero-length or negative phases report complete, so curves sit at their end value.
        /// </summary>
        private float PhaseProgress(double now) {
            double length = _state.PhaseEndsWorldSeconds - _state.PhaseStartedWorldSeconds;
            if (length <= 0.0001) {
                return 1f;
            }
            return Mathf.Clamp01((float)((now - _state.PhaseStartedWorldSeconds) / length));
        }

        /// <summary>
        /// Splits Omen + Rising + Peak into WildfireSequenceCount equal slices and relights when a
        /// new slice begins. Example: count 3 with 600, 1200 and 600 s gives 800 s slices; 300 s
        /// into Rising is 900 s, so index 1.
        /// </summary>
        private void UpdateWildfireSequence(double now) {
            if (!IsAuthoritative || _state.EventType != FloodEventType.Wildfire || (_state.Phase != FloodPhase.Omen && _state.Phase != FloodPhase.Rising && _state.Phase != FloodPhase.Peak)) {
                return;
            }
            int count = Mathf.Clamp(_config.WildfireSequenceCount.Value, 1, 6);
            double omen = GetPhaseDurationSeconds(FloodPhase.Omen);
            double rising = GetPhaseDurationSeconds(FloodPhase.Rising);
            double peak = GetPhaseDurationSeconds(FloodPhase.Peak);
            double total = omen + rising + peak;
            if (count <= 1 || total <= 1d) {
                return;
            }
            double phaseOffset = _state.Phase == FloodPhase.Rising ? omen : _state.Phase == FloodPhase.Peak ? omen + rising : 0d;
            double elapsed = phaseOffset + Math.Max(0d, now - _state.PhaseStartedWorldSeconds);
            int index = Mathf.Clamp((int)Math.Floor(elapsed / (total / count)), 0, count - 1);
            // The first observation of an event, including after a restart, only records the
            // slice, so no relight fires for a slice already under way.
            if (_sequenceEventNumber != _state.EventNumber) {
                _sequenceEventNumber = _state.EventNumber;
                _sequenceIndex = index;
                return;
            }
            if (index <= _sequenceIndex) {
                return;
            }
            // A jump of several slices in one tick produces a single relight.
            _sequenceIndex = index;
            Vector3 previousOrigin = new Vector3(_state.WildfireOriginX, _state.WildfireOriginY, _state.WildfireOriginZ);
            Vector3 origin = GetNearestPlayerPosition(previousOrigin);
            _state.WildfireOriginX = origin.x;
            _state.WildfireOriginY = origin.y;
            _state.WildfireOriginZ = origin.z;
            // A new seed per turn gives the relight different rolls from the earlier ones.
            _state.EventSeed = StableHash(_worldName + "|Wildfire|" + _state.EventNumber.ToString() + "|turn" + index.ToString());
            SaveAndBroadcast();
            BroadcastMessage("The fire dies back... and another blaze catches nearby.");
            _logger.LogInfo("The Floods: wildfire " + (index + 1).ToString() + "/" + count.ToString() + " started around " + FormatVector(origin) + ".");
        }

        /// <summary>
        /// Strong Winds splits its total into 20/35/25/20 percent, with a total of at least 180 s;
        /// 20 minutes gives a 240 s Omen. Other events use profile or global days times day length,
        /// at least 1 s. The result depends on the current _state.EventType.
        /// </summary>
        private double GetPhaseDurationSeconds(FloodPhase phase) {
            if (_state.EventType == FloodEventType.StrongWinds) {
                float totalSeconds = Mathf.Max(180f, _config.StrongWindsDurationMinutes.Value * 60f);
                switch (phase) {
                case FloodPhase.Omen:
                    return totalSeconds * 0.2f;
                case FloodPhase.Rising:
                    return totalSeconds * 0.35f;
                case FloodPhase.Peak:
                    return totalSeconds * 0.25f;
                case FloodPhase.Receding:
                    return totalSeconds * 0.2f;
                default:
                    return 0d;
                }
            }
            FloodEventProfile profile = _config.GetProfile(_state.EventType);
            float days;
            if (profile == null) {
                switch (phase) {
                case FloodPhase.Omen:
                    days = _config.OmenDays.Value;
                    break;
                case FloodPhase.Rising:
                    days = _config.RisingDays.Value;
                    break;
                case FloodPhase.Peak:
                    days = _config.PeakDays.Value;
                    break;
                case FloodPhase.Receding:
                    days = _config.RecedingDays.Value;
                    break;
                default:
                    days = 0f;
                    break;
                }
            } else {
                switch (phase) {
                case FloodPhase.Omen:
                    days = profile.OmenDays.Value;
                    break;
                case FloodPhase.Rising:
                    days = profile.RisingDays.Value;
                    break;
                case FloodPhase.Peak:
                    days = profile.PeakDays.Value;
                    break;
                case FloodPhase.Receding:
                    days = profile.RecedingDays.Value;
                    break;
                default:
                    days = 0f;
                    break;
                }
            }
            return Math.Max(1d, days * Math.Max(60f, _config.GameDaySeconds.Value));
        }

        /// <summary>
        /// Texts that depend on size switch at fixed peak thresholds: 4 m for storm tide, 10 m for
        /// flash surge and 10/13 m for the Great Flood.
        /// </summary>
        private void AnnouncePhase(FloodEventType type, FloodPhase phase) {
            float peak = _state.PeakMeters;
            string message;
            switch (type) {
            case FloodEventType.StormTide:
                if (phase == FloodPhase.Omen) {
                    message = "The wind turns cold. A storm tide is building.";
                } else if (phase == FloodPhase.Rising) {
                    message = peak >= 4f ? "A violent tide tears across the low coast." : "The tide climbs over the shore.";
                } else if (phase == FloodPhase.Peak) {
                    message = peak >= 4f ? "The storm tide is tearing at the land." : "The storm tide has swallowed the low coast.";
                } else {
                    message = "The tide is turning. Keep clear of the shore.";
                }
                break;
            case FloodEventType.FlashSurge:
                if (phase == FloodPhase.Omen) {
                    message = "The sea pulls back. An unnatural swell gathers.";
                } else if (phase == FloodPhase.Rising) {
                    message = peak >= 10f ? "A wall of water races toward the shore." : "A flash surge strikes the coast.";
                } else if (phase == FloodPhase.Peak) {
                    message = peak >= 10f ? "The coast is overwhelmed." : "The sea has leapt beyond the shore.";
                } else {
                    message = "The flash surge is losing its strength.";
                }
                break;
            case FloodEventType.GreatFlood:
                if (phase == FloodPhase.Omen) {
                    message = peak >= 13f ? "A black wall of cloud rises beyond the sea. The Floods are coming." : "A black wall of cloud rises beyond the sea. The Great Flood is coming.";
                } else if (phase == FloodPhase.Rising) {
                    message = peak >= 13f ? "The sea is swallowing the land." : "The lowlands begin to drown.";
                } else if (phase == FloodPhase.Peak) {
                    if (peak >= 13f) {
                        message = "THE BROKEN CYCLE HAS BEGUN.";
                    } else if (peak >= 10f) {
                        message = "The sea has claimed the lowlands.";
                    } else {
                        message = "The lowlands lie beneath the storm tide.";
                    }
                } else {
                    message = "The storm weakens. The Great Flood begins to recede.";
                }
                break;
            case FloodEventType.Drought:
                if (phase == FloodPhase.Omen) {
                    message = _state.IsSevereDrought ? "The sea is falling back farther than it should. A severe drought is coming." : "The sea has begun to retreat. An unnatural drought is coming.";
                } else if (phase == FloodPhase.Rising) {
                    message = _state.IsSevereDrought ? "The shoreline is racing away, exposing the seafloor." : "The shoreline pulls back, exposing the seafloor.";
                } else if (phase == FloodPhase.Peak) {
                    message = _state.IsSevereDrought ? "The severe drought has laid the coast bare." : "The drought has laid the coast bare.";
                } else {
                    message = "The water is returning to the shore.";
                }
                break;
            case FloodEventType.Wildfire:
                if (phase == FloodPhase.Omen) {
                    message = "Smoke rises beyond the trees. The dry land is ready to burn.";
                } else if (phase == FloodPhase.Rising) {
                    message = "The wildfire is spreading through the dry ground.";
                } else if (phase == FloodPhase.Peak) {
                    message = "The wildfire is at its height. Fire races where water has been absent.";
                } else {
                    message = "Rain, ash, and spent fuel begin to choke the wildfire.";
                }
                break;
            case FloodEventType.StrongWinds:
                if (phase == FloodPhase.Omen) {
                    message = "Something moves through the trees.";
                } else if (phase == FloodPhase.Rising) {
                    message = "The storm is coming.";
                } else if (phase == FloodPhase.Peak) {
                    message = "The gale is tearing through the forest.";
                } else {
                    message = "The worst of the wind begins to pass.";
                }
                break;
            default:
                if (phase == FloodPhase.Omen) {
                    message = "A darkness gathers beyond the horizon. The Floods are coming.";
                } else if (phase == FloodPhase.Rising) {
                    message = "The lowlands begin to drown.";
                } else if (phase == FloodPhase.Peak) {
                    message = "The waters have reached their height.";
                } else {
                    message = "The storm weakens. The Floods begin to recede.";
                }
                break;
            }
            BroadcastMessage(message);
        }

        /// <summary>
        /// Sends the message to every peer whether or not this machine is the server.
        /// </summary>
        private void BroadcastMessage(string message) {
            if (ZRoutedRpc.instance != null) {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcMessage, new object[] { message });
            }
            if (_config.DebugLogging.Value) {
                _logger.LogInfo("The Floods message: " + message);
            }
        }

        /// <summary>
        /// Resets the heartbeat timer, so a save-triggered send also delays the next periodic one.
        /// </summary>
        private void BroadcastState() {
            if (!IsAuthoritative || ZRoutedRpc.instance == null) {
                return;
            }
            _lastSyncAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcState, new object[] { _state.Serialize() });
        }

        /// <summary>
        /// Only the server saves, and only after loading, so a client or a server without a world
        /// name never writes. The dryness and time stamps read by UpdateDryness are updated here.
        /// </summary>
        private void SaveAndBroadcast() {
            if (IsAuthoritative && _loaded) {
                _store.Save(_worldName, _state);
                _lastSaveAt = Time.unscaledTime;
                _savedDryness = _state.DrynessIndex;
                BroadcastState();
            }
        }

        /// <summary>
        /// All times are minutes except the next strike, which is in seconds; past times show 0.
        /// </summary>
        private string DescribeSchedule(double now) {
            if (!_state.SchedulerInitialized) {
                return "The Floods: V0.8 scheduler is waiting for the world clock.";
            }
            double nextOrdinary = Math.Max(0d, _state.NextOrdinaryEventWorldSeconds - now) / 60d;
            double nextGreat = Math.Max(0d, _state.NextGreatFloodWorldSeconds - now) / 60d;
            double greatForce = Math.Max(0d, _state.GreatFloodForceWorldSeconds - now) / 60d;
            double quiet = Math.Max(0d, _state.GlobalRecoveryEndsWorldSeconds - now) / 60d;
            double nextWildfire = Math.Max(0d, _state.NextWildfireWorldSeconds - now) / 60d;
            double nextStrongWinds = Math.Max(0d, _state.NextStrongWindsWorldSeconds - now) / 60d;
            double nextStrike = Math.Max(0d, _state.NextStrikeWorldSeconds - now);
            return "scheduler quiet=" + quiet.ToString("0", Invariant)
                + "m nextOrdinary=" + nextOrdinary.ToString("0", Invariant)
                + "m nextGreatTarget=" + nextGreat.ToString("0", Invariant)
                + "m greatForceBy=" + greatForce.ToString("0", Invariant)
                + "m nextWildfire=" + nextWildfire.ToString("0", Invariant)
                + "m nextStrongWinds=" + nextStrongWinds.ToString("0", Invariant)
                + "m nextStrike=" + nextStrike.ToString("0", Invariant)
                + "s nextQuake=" + (Math.Max(0d, _state.NextQuakeWorldSeconds - now) / 60d).ToString("0", Invariant)
                + "m cycle=" + _state.SchedulerCycle.ToString(Invariant);
        }

        /// <summary>
        /// Re-reads the clock into now; if that fails, day shows -1 and the figures below are
        /// computed at time 0.
        /// </summary>
        private string DescribeState(double now) {
            long day = TryGetWorldSeconds(out now) ? GetWorldDay(now) : -1L;
            string drawdown = _state.EventType == FloodEventType.FlashSurge && _state.DrawdownMeters > 0.001f ? " drawdown=" + _state.DrawdownMeters.ToString("0.00", Invariant) + "m" : string.Empty;
            string drought = _state.EventType == FloodEventType.Drought ? (_state.IsSevereDrought ? " drought=severe" : " drought=standard") : string.Empty;
            return "event=" + GetEventDisplayName(_state.EventType)
                + " phase=" + _state.Phase.ToString()
                + " day=" + day.ToString()
                + " waterOffset=" + GetCurrentSurgeMeters(now).ToString("0.00", Invariant)
                + "m peak=" + _state.PeakMeters.ToString("0.00", Invariant)
                + "m dryness=" + _state.DrynessIndex.ToString("0.00", Invariant)
                + " fireNodes=" + _wildfires.ActiveNodeCount.ToString(Invariant)
                + _wildfires.FrontSpeedStatus
                + drought
                + drawdown
                + GetActiveRangeDescription()
                + _quake.Describe(_state, now)
                + " storm=" + GetStormStrength(now).ToString("0.00", Invariant)
                + " wind=" + GetStrongWindIntensity(now, GetStormStrength(now)).ToString("0.00", Invariant)
                + " wildfire=" + GetWildfireIntensity(now).ToString("0.00", Invariant)
                + " manual=" + _state.ManualEvent.ToString()
                + " eventNumber=" + _state.EventNumber.ToString();
        }

        /// <summary>
        /// Drought shows its positive drawdown range, with severe bounds when the flag is set;
        /// wildfire and types without a profile show nothing.
        /// </summary>
        private string GetActiveRangeDescription() {
            FloodEventProfile profile = _config.GetProfile(_state.EventType);
            if (profile == null) {
                return string.Empty;
            }
            if (_state.EventType == FloodEventType.Wildfire) {
                return string.Empty;
            }
            if (_state.EventType == FloodEventType.Drought) {
                float min = _state.IsSevereDrought ? Mathf.Min(_config.SevereDroughtMinimumMeters.Value, _config.SevereDroughtMaximumMeters.Value) : profile.GetMinimumHeight();
                float max = _state.IsSevereDrought ? Mathf.Max(_config.SevereDroughtMinimumMeters.Value, _config.SevereDroughtMaximumMeters.Value) : profile.GetMaximumHeight();
                return " drawdownRange=" + min.ToString("0.0", Invariant) + "–" + max.ToString("0.0", Invariant) + "m";
            }
            return " range=" + profile.GetMinimumHeight().ToString("0.0", Invariant) + "–" + profile.GetMaximumHeight().ToString("0.0", Invariant) + "m";
        }

        private long GetLastCompletedDay(FloodEventType type) {
            switch (type) {
            case FloodEventType.StormTide:
                return _state.LastStormTideDay;
            case FloodEventType.FlashSurge:
                return _state.LastFlashSurgeDay;
            case FloodEventType.GreatFlood:
                return _state.LastGreatFloodDay;
            case FloodEventType.Drought:
                return _state.LastDroughtDay;
            case FloodEventType.StrongWinds:
                return _state.LastStrongWindsDay;
            default:
                return _state.LastCompletedDay;
            }
        }

        /// <summary>
        /// Wildfire and Custom have no per-type day; StopEvent stores LastCompletedDay for every
        /// natural completion anyway.
        /// </summary>
        private void SetLastCompletedDay(FloodEventType type, long day) {
            switch (type) {
            case FloodEventType.StormTide:
                _state.LastStormTideDay = day;
                return;
            case FloodEventType.FlashSurge:
                _state.LastFlashSurgeDay = day;
                return;
            case FloodEventType.GreatFlood:
                _state.LastGreatFloodDay = day;
                return;
            case FloodEventType.Drought:
                _state.LastDroughtDay = day;
                return;
            case FloodEventType.StrongWinds:
                _state.LastStrongWindsDay = day;
                return;
            default:
                return;
            }
        }

        /// <summary>
        /// DateTime ticks are 100 ns units, so dividing by 1e7 gives seconds. Any exception counts
        /// as no clock.
        /// </summary>
        private bool TryGetWorldSeconds(out double seconds) {
            seconds = 0d;
            if (ZNet.instance == null) {
                return false;
            }
            try {
                DateTime time = ZNet.instance.GetTime();
                seconds = time.Ticks / 1e7;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Prefers the game's day counter, looked up by reflection on each call. Otherwise it is
        /// floor(seconds / day length) + 1, at least 1; 4000 s at 1800 s per day gives day 3.
        /// </summary>
        private long GetWorldDay(double worldSeconds) {
            try {
                if (EnvMan.instance != null) {
                    MethodInfo method = AccessTools.Method(typeof(EnvMan), "GetCurrentDay", Type.EmptyTypes, null);
                    if (method != null) {
                        object result = method.Invoke(EnvMan.instance, null);
                        if (result != null) {
                            return Convert.ToInt64(result, Invariant);
                        }
                    }
                }
            } catch {
            }
            return Math.Max(1L, (long)Math.Floor(worldSeconds / Math.Max(60f, _config.GameDaySeconds.Value)) + 1L);
        }

        /// <summary>
        /// Diagnostic dump of members whose names contain water-related words on several game
        /// types, then the water adapter's baseline and a surface probe at the player, or at the
        /// origin without a player.
        /// </summary>
        private void LogWaterProbe() {
            string[] typeNames = new string[] { "ZoneSystem", "WaterVolume", "WaterSurface", "Ocean", "Floating", "Ship", "EnvMan" };
            _logger.LogInfo("[TheFloods] WATER PROBE BEGIN");
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (string typeName in typeNames) {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null) {
                    _logger.LogInfo("[TheFloods] WATER PROBE type missing: " + typeName);
                    continue;
                }
                IEnumerable<string> fields = type.GetFields(flags)
                    .Where(f => HasWaterKeyword(f.Name))
                    .Select(f => f.FieldType.Name + " " + f.Name);
                IEnumerable<string> methods = type.GetMethods(flags)
                    .Where(m => HasWaterKeyword(m.Name))
                    .Select(m => m.ReturnType.Name + " " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name)) + ")");
                _logger.LogInfo("[TheFloods] WATER PROBE " + typeName + " fields: " + string.Join(" || ", fields.ToArray()));
                _logger.LogInfo("[TheFloods] WATER PROBE " + typeName + " methods: " + string.Join(" || ", methods.ToArray()));
            }
            _logger.LogInfo("[TheFloods] WATER PROBE " + _water.BaselineDescription + " applied=" + _water.AppliedDescription);
            Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            _water.LogSurfaceProbe(position);
            _logger.LogInfo("[TheFloods] WATER PROBE END");
        }

        private static bool HasWaterKeyword(string text) {
            string lower = text.ToLowerInvariant();
            return lower.Contains("water") || lower.Contains("ocean") || lower.Contains("surface") || lower.Contains("wave") || lower.Contains("liquid") || lower.Contains("env") || lower.Contains("force");
        }

        /// <summary>
        /// Accepts several spellings per phase; anything unrecognised, "dormant" included, becomes
        /// Omen.
        /// </summary>
        private static FloodPhase ParsePhase(string raw) {
            switch ((raw ?? string.Empty).Trim().ToLowerInvariant()) {
            case "omen":
                return FloodPhase.Omen;
            case "rise":
            case "rising":
            case "spread":
            case "spreading":
                return FloodPhase.Rising;
            case "peak":
            case "high":
                return FloodPhase.Peak;
            case "recede":
            case "receding":
            case "burnout":
            case "burningout":
                return FloodPhase.Receding;
            default:
                return FloodPhase.Omen;
            }
        }

        /// <summary>
        /// Spaces, underscores and hyphens are removed first, so "Flash-Surge" and "flash_surge"
        /// both match "flashsurge".
        /// </summary>
        private static bool TryParseEventType(string raw, out FloodEventType type) {
            switch ((raw ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty)) {
            case "stormtide":
            case "tide":
                type = FloodEventType.StormTide;
                return true;
            case "flashsurge":
            case "surge":
                type = FloodEventType.FlashSurge;
                return true;
            case "greatflood":
            case "flood":
                type = FloodEventType.GreatFlood;
                return true;
            case "drought":
            case "lowtide":
                type = FloodEventType.Drought;
                return true;
            case "fire":
            case "wildfire":
                type = FloodEventType.Wildfire;
                return true;
            case "wind":
            case "gale":
            case "strongwind":
            case "strongwinds":
                type = FloodEventType.StrongWinds;
                return true;
            case "custom":
                type = FloodEventType.Custom;
                return true;
            default:
                type = FloodEventType.None;
                return false;
            }
        }

        /// <summary>
        /// Profile names win; Strong Winds has a fixed name, Custom is "Custom", and every other
        /// type without a profile shows "None".
        /// </summary>
        private string GetEventDisplayName(FloodEventType type) {
            FloodEventProfile profile = _config.GetProfile(type);
            if (profile != null) {
                return profile.DisplayName;
            }
            if (type == FloodEventType.StrongWinds) {
                return "Strong Winds";
            }
            if (type != FloodEventType.Custom) {
                return "None";
            }
            return "Custom";
        }

        private static string FormatSignedMeters(float value) {
            return (value >= 0f ? "+" : "-") + Mathf.Abs(value).ToString("0.00", Invariant) + "m";
        }

        /// <summary>
        /// Smoothstep easing: 0.25 becomes 0.15625 and 0.5 stays 0.5, with a flat start and end.
        /// </summary>
        private static float Smooth01(float value) {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// XOR-then-multiply hash over each UTF-16 character; the result depends only on the text,
        /// so every peer and every restart gets the same value for the same key.
        /// </summary>
        private static long StableHash(string text) {
            long hash = 1469598103934665603L;
            for (int i = 0; i < text.Length; i++) {
                hash ^= text[i];
                hash *= 1099511628211L;
            }
            return hash;
        }

        private static float DeterministicRoll(string source) {
            // The cast to ulong keeps negative hashes in range; the result lies in 0..0.999999, so
            // a remainder of 250000 gives 0.25.
            return (ulong)StableHash(source) % 1000000UL / 1e6f;
        }
    }
}
