/*
 * Simulates one client-side wildfire as a list of fire nodes and applies its effects to terrain,
 * lighting and characters. Update runs the chain each frame: it heals and paints burn scars, seeds
 * a new front whenever the event seed changes, and walks the nodes backward. In that walk it ages
 * each node, culls or builds its visual by distance, burns it out, and lets due nodes spread
 * through TrySpread into AddNode. AddNode is the only place nodes are created: it grounds, spaces,
 * caps and scars each one, and may topple a tree. Damage, spot fires, the light budget and a
 * once-per-second front-speed controller follow the loop; the controller's gain feeds back into
 * the spread interval, and LateUpdateAtmosphere reads the nearest-fire distance the last Update
 * stored to tint fog, sun, shimmer, ash and plumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheFloods
{
    // Single shared growing wildfire for the whole server (mod spec: "One wildfire event must affect the
    // whole world"). It exists only while a Wildfire FloodEvent is active: nodes spread outward from an
    // authoritative ignition point via bounded breadth-first steps, collapse after FireNodeLifeSeconds,
    // damage unprotected players (skip Wet players) and unprotected enemies, and leave a visible fire
    // whose node count and light count are hard-capped.
    internal sealed class WildfireSystem
    {
        /// <summary>
        /// Mutable per-node record shared by the update loop, AddNode, TransferVisual and the
        /// visual builders. Removed marks a node that has been destroyed or taken out of _nodes, so
        /// a spread loop still holding it stops using it.
        /// </summary>
        private sealed class FireNode
        {
            internal Vector3 Position;
            /// <summary>
            /// Current burning radius; Update moves it toward TargetRadius each frame, and damage
            /// checks use the larger of the two, so a fresh node hurts at its full target radius at
            /// once.
            /// </summary>
            internal float Radius;
            internal float TargetRadius;
            /// <summary>
            /// Counts down by a scaled frame time in Update (faster when wet or suppressed); at
            /// zero or below the node burns out and leaves a scorch mark.
            /// </summary>
            internal float RemainingSeconds;
            /// <summary>
            /// Unscaled-time moment of the node's next spread attempt; reset before each batch of
            /// attempts from GetEffectiveSpreadInterval.
            /// </summary>
            internal float NextSpreadAt;
            /// <summary>
            /// Unscaled creation time; AddNode recycles the node with the smallest value when the
            /// node cap is reached.
            /// </summary>
            internal float CreatedAt;
            internal GameObject Root;
            internal Light Light;
            internal ParticleSystem[] Particles;
            internal ParticleSystem[] SmokeParticles;
            internal ParticleSystem HeatHazeParticles;
            internal ParticleSystem[] SparkParticles;
            internal ParticleSystem[] EmberGustParticles;
            internal Transform FlameVisualRoot;
            /// <summary>
            /// Nodes flagged here are destroyed rather than handed over when AddNode recycles them.
            /// </summary>
            internal bool UsesVanillaVfx;
            /// <summary>
            /// Either an instantiated ember-bed prefab or a procedural quad; it lives under Root
            /// and goes away with it.
            /// </summary>
            internal GameObject EmberBed;
            /// <summary>
            /// Per-node material instance, set only by the procedural ember bed; UpdateVisual
            /// animates its color and DestroyNode destroys it, since it is not shared.
            /// </summary>
            internal Material EmberBedMaterial;
            /// <summary>
            /// Random value in 0..100 that seeds the ember-bed Perlin flicker and flame height
            /// breathing, and also picks which optional layer a node gets when full fire effects
            /// are off.
            /// </summary>
            internal float FlickerSeed;
            /// <summary>
            /// Random 0.72..1.35 multiplier on the flame's target height, so neighbouring flames do
            /// not all reach the same height.
            /// </summary>
            internal float HeightScale;
            internal float SwaySeed;
            internal bool Removed;
            // Ignition site the node grew from, used to aim downwind spread so the fire
            // stays a roughly circular front around the ignition site (not a line).
            internal Vector3 Source;
            // Distance-LOD: nodes far from the local player keep their simulation/damage but have their
            // GameObject hidden, so hundreds of live (but distant) nodes cost no particles/shaders.
            internal bool Culled;
            // Node still waiting for its visual; it is built once in range, under a per-frame budget.
            internal bool NeedsVisual;
            /// <summary>
            /// Seed handed to CreateNodeVisual when the deferred visual is finally built.
            /// </summary>
            internal long VisualSeed;
            /// <summary>
            /// Set when a new event seed arrives; retiring nodes never spread, are left out of the
            /// nearest-fire distance, and have their remaining life capped.
            /// </summary>
            internal bool Retiring;
            /// <summary>
            /// Refreshed every 30th frame per node; while true the node loses life 5.5 times
            /// faster.
            /// </summary>
            internal bool UnderWater;
        }

        /// <summary>
        /// Short-lived charred decal left where a node burns out or is recycled; EndsAt is in
        /// unscaled time.
        /// </summary>
        private sealed class ScorchMark
        {
            internal GameObject Root;
            internal float EndsAt;
        }

        // World-space disc of recently burned ground. Discs are painted into the per-heightmap-zone
        // paint mask texture and fade back over the recovery period.
        private sealed class BurnScar
        {
            internal Vector3 Pos;
            internal float Radius;
            /// <summary>
            /// World time (the now passed to Update) when the disc last burned; compared with the
            /// recovery length to age or expire it.
            /// </summary>
            internal double BurnedAt;
        }

        // Per-zone burn-state buffers for one visited heightmap: BurnW (0..1, 0 = untouched) and
        // BurnT (when this zone last burned, same per-pixel layout). The current burn is evaluated
        // lazily - no per-frame decay pass - and drops to exactly 0, restoring the untouched color
        // path, once recovery is complete.
        private sealed class ScarredMap
        {
            internal Heightmap Map;
            /// <summary>
            /// Zone key from ZoneKeyOf of the heightmap's position; the same key indexes
            /// _mapsByZone and _scarsByZone.
            /// </summary>
            internal long Zone;
            internal Texture2D Tex;         // the live terrain paint mask this map was composed into
            internal Color32[] Baseline;    // native pixels as of the last compose (menders included)
            internal Color32[] Work;        // compose output buffer
            /// <summary>
            /// Undecayed peak burn per pixel as written by StampScar; the current burn is derived
            /// from it and BurnT on every read.
            /// </summary>
            internal float[] BurnW;
            internal float[] BurnT;
            /// <summary>
            /// Pixel width of the mask; the height is always recovered as BurnW.Length / Width.
            /// </summary>
            internal int Width;
            // updateCount our last apply produced: while the live texture still reports this, the
            // pixels are still ours and a recompose can skip the GetPixels32 read.
            internal uint WrittenUpdateCount;
            /// <summary>
            /// Requests a recompose; UpdateScorchedGround honours it at most once every 0.5 s per
            /// map.
            /// </summary>
            internal bool Dirty;
            /// <summary>
            /// Unscaled time of the last compose; set to -100 at adoption so the first compose is
            /// due immediately.
            /// </summary>
            internal float LastComposeAt;
            /// <summary>
            /// Cleared at the start of every discovery pass and set again for each map still found;
            /// maps left unseen are dropped.
            /// </summary>
            internal bool Seen;
        }

        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        /// <summary>
        /// Owns loading of prefabs and art textures; the material getters and builders ask it which
        /// art is available.
        /// </summary>
        private readonly WildfireVfxManager _vfx;
        /// <summary>
        /// Live nodes in creation order; entries can be null and every pass skips or removes those.
        /// </summary>
        private readonly List<FireNode> _nodes = new List<FireNode>();
        // The update loop's index while a node spreads; AddNode moves it down when it recycles a
        // node below, so the loop goes on with the next unvisited node.
        private int _spreadingIndex;
        /// <summary>
        /// Oldest mark first, since marks are only appended; CreateScorchMark evicts from index 0.
        /// </summary>
        private readonly List<ScorchMark> _scorchMarks = new List<ScorchMark>();
        /// <summary>
        /// Lazily built materials and textures shared by every node; destroyed only in Dispose.
        /// </summary>
        private Material _fireMaterial;
        private Material _smokeMaterial;
        private Material _heatHazeMaterial;
        private Material _scorchMaterial;
        private Material _emberBedMaterialShared;
        private Material _sparkMaterial;
        private Texture2D _softParticleTexture;
        private Texture2D _flameTexture;
        /// <summary>
        /// Shared overlap buffer for tree falls; OverlapSphereNonAlloc returns at most 16
        /// colliders, so further trees in range are not seen in that call.
        /// </summary>
        private static readonly Collider[] _treefallOverlap = new Collider[16];
        /// <summary>
        /// Multiplier on spread rate from the front-speed controller, clamped 0.5..2.5 and reset to
        /// 1 for each new event.
        /// </summary>
        private float _speedGain = 1f;
        /// <summary>
        /// Front radius from the previous controller sample; -1 means there is no sample yet, so no
        /// speed is measured.
        /// </summary>
        private float _lastFrontRadius = -1f;
        private readonly List<float> _frontDistances = new List<float>();
        /// <summary>
        /// Event seed whose front has already been seeded; Update reseeds when the state's seed
        /// differs, and ExtinguishAll clears it to 0.
        /// </summary>
        private long _seededEvent;
        /// <summary>
        /// Written at the end of Update's node loop and read by LateUpdateAtmosphere;
        /// float.MaxValue means no non-retiring node or no local player.
        /// </summary>
        private float _nearestFireDistSqr = float.MaxValue;
        /// <summary>
        /// Damage, notice and spot-fire timers, all in unscaled time.
        /// </summary>
        private float _nextPlayerDamageAt;
        private float _nextNoDamageNoticeAt;
        private float _nextEnemyDamageAt;
        private float _nextSpotFireAt;
        /// <summary>
        /// Water test supplied by the latest Update; AddNode and the seeding code skip the test
        /// while it is null.
        /// </summary>
        private Func<Vector3, bool> _isOverWater;
        /// <summary>
        /// Flattened, normalized wind of the last Update; the smoke plumes drift along it.
        /// </summary>
        private Vector3 _lastWind = Vector3.forward;
        private Vector3 _fireOrigin;
        /// <summary>
        /// 90th-percentile node distance from each node's ignition site, as measured by the
        /// controller.
        /// </summary>
        private float _frontRadius;
        private float _frontSpeedSmoothed;
        private float _nextSpeedSampleAt;
        private float _lastSpeedSampleAt;
        /// <summary>
        /// Limits scorch decals from cap recycling to one every 0.25 s, since recycling can happen
        /// on every spread.
        /// </summary>
        private float _nextRecycleScorchAt;
        private float _nextLightBudgetAt;
        private float _dbgNextLogAt;

        /// <summary>
        /// The nearest-light ranking runs four times a second, not every frame.
        /// </summary>
        private const float LightBudgetInterval = 0.25f;
        /// <summary>
        /// Nodes farther than 75 m from the local player always have their light off.
        /// </summary>
        private const float LightLodDistance = 75f;

        /// <summary>
        /// Reduced stream set applied to a particle renderer after its shader is swapped for a
        /// fallback; a copy is passed each time.
        /// </summary>
        private static readonly List<ParticleSystemVertexStream> SafeVertexStreams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV
        };

        /// <summary>
        /// Smoothed 0..1 sky smoke level, eased toward its target at 0.25 per second.
        /// </summary>
        private float _smokeLevel;
        /// <summary>
        /// Smoothed 0..1 heat-shimmer level, eased at 0.8 per second.
        /// </summary>
        private float _heatLevel;
        /// <summary>
        /// True while ApplySmokySky is writing RenderSettings; while false, the next activation
        /// re-captures every environment value.
        /// </summary>
        private bool _skyApplied;
        private bool _shimmerApplied;
        /// <summary>
        /// Heat-distortion intensity found before the shimmer took over, restored when it lets go.
        /// </summary>
        private float _shimmerBaseIntensity;
        /// <summary>
        /// Each _env value is the environment's own value, and each _last value is what
        /// ApplySmokySky wrote; a live value that differs from _last means something else changed
        /// it, so it is re-captured.
        /// </summary>
        private Color _envFog;
        private Color _lastFog;
        private Color _envAmbient;
        private Color _lastAmbient;
        private Color _envSun;
        private Color _lastSun;
        private float _envFogDensity;
        private float _lastFogDensity;
        /// <summary>
        /// Ash system root that follows the player; built on first need and kept until
        /// DestroyAtmosphere.
        /// </summary>
        private GameObject _ashRoot;
        private ParticleSystem _ash;
        private ParticleSystem _airEmbers;
        /// <summary>
        /// Only ever grows; plumes beyond the wanted count have their emission zeroed instead of
        /// being destroyed.
        /// </summary>
        private readonly List<SmokePlume> _plumes = new List<SmokePlume>();
        private sealed class SmokePlume
        {
            internal GameObject Root;
            internal ParticleSystem Particles;
            /// <summary>
            /// Unscaled time at which the plume jumps to another node.
            /// </summary>
            internal float NextMoveAt;
        }

        /// <summary>
        /// Keyed by the 4 m grid cell of a scar's spawn point, so re-igniting the same cell
        /// refreshes one disc instead of adding another.
        /// </summary>
        private readonly Dictionary<long, BurnScar> _scars = new Dictionary<long, BurnScar>();
        /// <summary>
        /// Each scar appears in the list of every 64 m zone its disc overlaps; SweepScars rebuilds
        /// these lists from _scars.
        /// </summary>
        private readonly Dictionary<long, List<BurnScar>> _scarsByZone = new Dictionary<long, List<BurnScar>>();
        /// <summary>
        /// Adopted heightmaps by zone key, mirrored by _scarMapList, which the compose pass walks
        /// round-robin.
        /// </summary>
        private readonly Dictionary<long, ScarredMap> _mapsByZone = new Dictionary<long, ScarredMap>();
        private readonly List<ScarredMap> _scarMapList = new List<ScarredMap>();
        /// <summary>
        /// Scars added or refreshed since the last UpdateScorchedGround; they are stamped into
        /// already adopted maps and cleared each frame.
        /// </summary>
        private readonly List<BurnScar> _pendingScars = new List<BurnScar>();
        /// <summary>
        /// Scratch lists reused by SweepScars so sweeping allocates no new lists.
        /// </summary>
        private readonly List<long> _expiredScars = new List<long>();
        private readonly List<BurnScar> _pruneScratch = new List<BurnScar>();
        /// <summary>
        /// Reflection handle for the heightmap's paint-mask texture, looked up once per process;
        /// while null, no painting happens.
        /// </summary>
        private static FieldInfo s_paintMaskField;
        private static bool s_paintMaskSearched;
        /// <summary>
        /// World time copied from Update; RecordScar records nothing while it is zero or negative.
        /// </summary>
        private double _worldNow;
        /// <summary>
        /// Set when _scars passes 6000 entries, forcing a sweep on the next frame instead of
        /// waiting for the 20 s timer.
        /// </summary>
        private bool _scarPruneNeeded;
        private float _nextScarSweepAt;
        private float _nextScarDiscoverAt;
        /// <summary>
        /// Round-robin position in _scarMapList for the per-frame compose budget.
        /// </summary>
        private int _composeCursor;
        /// <summary>
        /// Spread counters from the last one-second window, appended to FrontSpeedStatus.
        /// </summary>
        private string _spreadStats = string.Empty;

        /// <summary>
        /// Count of scar compose passes, one per composed map.
        /// </summary>
        internal int PerfScorchDraws;

        internal WildfireSystem(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
            _vfx = new WildfireVfxManager(logger, config);
        }

        /// <summary>
        /// Includes retiring nodes and nodes that have no visual yet.
        /// </summary>
        internal int ActiveNodeCount { get { return _nodes.Count; } }
        internal string LastSeedReport { get; private set; } = string.Empty;

        // Smoke particles currently alive in this client's world (diagnostics: "smoke has stopped" and
        // cost questions get a number instead of a guess).
        internal int SmokeParticleCount
        {
            get
            {
                // Counts plume particles plus both ash systems; _airEmbers is built and cleared
                // together with _ash, so it is set whenever _ash is.
                int n = 0;
                for (int i = 0; i < _plumes.Count; i++)
                    if (_plumes[i].Particles != null) n += _plumes[i].Particles.particleCount;
                if (_ash != null) n += _ash.particleCount + _airEmbers.particleCount;
                return n;
            }
        }

        // Nodes with a live, visible GameObject (distance LOD has not culled them).
        internal int DrawnNodeCount
        {
            get
            {
                // Counts only nodes whose visual exists and is not distance-culled.
                int n = 0;
                for (int i = 0; i < _nodes.Count; i++)
                    if (_nodes[i] != null && _nodes[i].Root != null && !_nodes[i].Culled) n++;
                return n;
            }
        }

        /// <summary>
        /// Starts a fire from an explicit point: resets the speed controller and records the seed
        /// as seeded, so a following Update carrying the same event seed does not seed it again.
        /// </summary>
        internal List<Vector3> Ignite(Vector3 point, double now, long seed)
        {
            _seededEvent = seed;
            _speedGain = 1f;
            _lastFrontRadius = -1f;
            _frontSpeedSmoothed = 0f;
            _frontRadius = 0f;
            // With no wind provider the seeding uses a forward wind; returns only the sites that
            // found valid ground.
            return SeedInitialFireFront(point, seed, null);
        }

        /// <summary>
        /// Adds one more start site (center plus ring) without resetting the speed controller or
        /// the seeded event, so it joins the running fire.
        /// </summary>
        internal void IgniteExtraFire(Vector3 point, long seed)
        {
            var wind = Vector3.forward;
            SeedFireFrontAt(point, seed, wind);
        }

        // Perf accounting (test builds read these via the diagnostics overlay).
        internal int PerfBuilds;           // full visual builds performed this session
        internal long PerfBuildTicks;      // ticks spent in CreateNodeVisual
        internal int PerfTransfers;        // cheap node recycles (visual handed to the new node)
        internal long PerfLoopTicks;       // ticks in the per-node loop (excl. spread)
        internal long PerfSpreadTicks;     // ticks in spread evaluation
        internal long PerfOtherTicks;      // ticks in tail work (light budget, damage, etc.)
        internal int PerfTreefalls;        // tree-fall triggers this session
        internal long PerfTreefallMaxTicks;// worst single TreeBase.Damage cost
        internal long PerfScorchTicks;     // ticks in burn-scar paint/compose/restore
        internal long PerfAtmosTicks;      // ticks in LateUpdateAtmosphere

        // Per-frame simulation: seed the event's fire, age, spread and cull nodes, drive their visuals,
        // apply fire damage and keep the nearest-fire distance for the atmosphere pass.
        internal void Update(FloodState state, double now, float intensity, float windIntensity, bool rainWet, bool localPlayerWet, FloodWaterAdapter water, Func<Vector3, bool> canSpread, Func<Vector3, bool> isOverWater, bool authoritative, Func<Vector3> windProvider)
        {
            // TrySpread's AddNode calls later this frame read this flag through
            // MaybeTriggerTreefall, so it is stored before anything else.
            _authoritative = authoritative;
            // Assets must be loaded before any visual in this frame is built.
            _vfx.EnsureLoaded();
            _isOverWater = isOverWater;
            // Reset first, so that if the method returns early with no nodes, the atmosphere pass
            // sees no fire nearby.
            _nearestFireDistSqr = float.MaxValue;
            // Scar aging and any RecordScar made this frame use the current world time.
            _worldNow = now;

            long t0 = Stopwatch.GetTimestamp();
            // Runs before the no-node early return, so burn scars keep healing and composing after
            // the fire is gone.
            UpdateScorchedGround();
            PerfScorchTicks += Stopwatch.GetTimestamp() - t0;

            // Scorch decals also expire whether or not any fire remains.
            UpdateScorchMarks();

            if (state != null && state.EventType == FloodEventType.Wildfire && state.Phase != FloodPhase.Dormant)
            {
                // The origin comes from the shared event state, so every client seeds from the
                // same point.
                _fireOrigin = new Vector3(state.WildfireOriginX, state.WildfireOriginY, state.WildfireOriginZ);

                // A new event seed retires the previous fire rather than cutting it off, and
                // restarts the speed controller.
                if (_seededEvent != state.EventSeed)
                {
                    _seededEvent = state.EventSeed;
                    foreach (var oldNode in _nodes)
                    {
                        if (oldNode == null || oldNode.Retiring) continue;
                        oldNode.Retiring = true;
                        // Retiring life is capped at a random 8..25 s: a node with 40 s left ends
                        // in that window, while one with 5 s left keeps its 5 s.
                        oldNode.RemainingSeconds = Mathf.Min(oldNode.RemainingSeconds, UnityEngine.Random.Range(8f, 25f));
                    }
                    _speedGain = 1f;
                    _lastFrontRadius = -1f;
                    _frontSpeedSmoothed = 0f;
                    _frontRadius = 0f;

                    // An origin of exactly (0,0,0) counts as not set, and no front is seeded;
                    // _seededEvent already holds the new seed, so this seed is not retried.
                    if (_fireOrigin != Vector3.zero)
                        SeedInitialFireFront(_fireOrigin, state.EventSeed, windProvider);
                }
            }

            if (_nodes.Count == 0)
            {
                // With no nodes the wind, LOD, damage and controller work below is skipped
                // entirely.
                return;
            }

            bool phaseActive = state != null && state.EventType == FloodEventType.Wildfire && state.Phase != FloodPhase.Dormant;
            // Spread happens only in the Omen, Rising and Peak phases; in Receding nodes still
            // burn but only die off.
            bool spreadAllowed = phaseActive && (state.Phase == FloodPhase.Omen || state.Phase == FloodPhase.Rising || state.Phase == FloodPhase.Peak);
            // Receding or very low intensity (under 0.08) speeds burnout 1.6 times for every node.
            bool wetOrSuppressed = phaseActive && (state.Phase == FloodPhase.Receding || intensity < 0.08f);
            // Floored at 1 ms so rates stay positive even on a zero-length frame.
            float deltaTime = Mathf.Max(0.001f, Time.deltaTime);
            Vector3 wind = windProvider != null ? windProvider() : Vector3.forward;
            wind.y = 0f;
            // Calm or vertical wind falls back to forward, so Normalize never sees a near-zero
            // vector.
            if (wind.sqrMagnitude < 0.001f) wind = Vector3.forward;
            wind.Normalize();

            // Null when there is no local player; the distance checks below then treat every node
            // as near.
            Vector3? playerPos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : null;

            // Cheap LOD: at 150-250 nodes everything compares squared distance, never sqrt.
            float visibleSqr = Mathf.Max(40f, _config.FireVisibleDistance.Value);
            // Squared once here so every per-node distance check compares against squared values.
            visibleSqr *= visibleSqr;
            // Hysteresis: a shown node hides past the visible distance and reappears only 10 m
            // closer. With a setting of 120, it hides beyond 120 m and shows again inside 110 m;
            // the 40 m floor gives 30 m.
            float hideSqr = (Mathf.Max(40f, _config.FireVisibleDistance.Value) - 10f);
            hideSqr *= hideSqr;
            float detailedSqr = Mathf.Max(5f, _config.MaxDetailedFireDistance.Value);
            detailedSqr *= detailedSqr;
            // At most three deferred visuals are built per frame, spreading build cost over
            // frames.
            int buildBudget = 3;
            long loopStart = Stopwatch.GetTimestamp();
            long spreadTicks = 0;
            float nearestNodeDistSqr = float.MaxValue;
            _lastWind = wind;

            // Catch-up bound for spread: each 100-node in-loop spread scan is real work, and a debug
            // speed boost or a hitch can make dozens of nodes due at once. One loop may do at most
            // ~1.5 ms of spread scans; the per-node staggers then absorb the surplus over the next
            // frames. The cap is per-loop, so steady rates are unaffected.
            long spreadBudgetTicks = (long)(Stopwatch.Frequency * 0.0015);

            // Walked backward so RemoveAt leaves the unvisited lower indices intact; nodes AddNode
            // appends during the loop land above i and are first visited next frame.
            for (int i = _nodes.Count - 1; i >= 0; i--)
            {
                var node = _nodes[i];
                if (node == null)
                {
                    _nodes.RemoveAt(i);
                    continue;
                }

                // The water checks run for each node once every 30 frames, offset by index so they
                // are spread across frames.
                if ((Time.frameCount + i) % 30 == 0)
                {
                    if (_isOverWater != null && _isOverWater(node.Position))
                    {
                        // A node now over water is removed without a scorch mark.
                        DestroyNode(node);
                        _nodes.RemoveAt(i);
                        continue;
                    }
                    node.UnderWater = water != null && water.IsPointUnderKnownWater(node.Position);
                }
                // Rain or standing in known water counts as wet for this node alone.
                bool nodeWetOrSuppressed = rainWet || node.UnderWater;

                // Retiring nodes are left out, so the old event's fading fire does not keep the
                // sky smoky.
                if (playerPos.HasValue && !node.Retiring)
                {
                    float playerDistSqr = (playerPos.Value - node.Position).sqrMagnitude;
                    if (playerDistSqr < nearestNodeDistSqr) nearestNodeDistSqr = playerDistSqr;
                }

                // Life drains 5.5 times faster when wet and 1.6 times when suppressed; a 60 s node
                // under rain lasts about 11 s.
                float lifeDelta;
                if (nodeWetOrSuppressed)
                {
                    lifeDelta = deltaTime * 5.5f;
                }
                else if (wetOrSuppressed)
                {
                    lifeDelta = deltaTime * 1.6f;
                }
                else
                {
                    lifeDelta = deltaTime;
                }
                node.RemainingSeconds -= lifeDelta;
                // Growth rate is max(0.4, 0.55 × target) m/s. With a 5 m target, a node starts at
                // 1.6 m and grows at 2.75 m/s, reaching full size in about 1.2 s.
                node.Radius = Mathf.MoveTowards(node.Radius, node.TargetRadius, deltaTime * Mathf.Max(0.4f, node.TargetRadius * 0.55f));

                // Deferred build: only nodes within the hide distance get a visual, and only while
                // this frame's budget lasts; the others keep waiting.
                if (node.Root == null && node.NeedsVisual && buildBudget > 0)
                {
                    // Without a player the distance is 0, so builds are never held back by range.
                    float d = playerPos.HasValue ? (playerPos.Value - node.Position).sqrMagnitude : 0f;
                    if (d <= hideSqr)
                    {
                        // The flags are cleared before building, so the node is not queued again
                        // this frame.
                        buildBudget--;
                        node.NeedsVisual = false;
                        node.Culled = false;
                        long b0 = Stopwatch.GetTimestamp();
                        CreateNodeVisual(node, node.VisualSeed);
                        PerfBuildTicks += Stopwatch.GetTimestamp() - b0;
                        PerfBuilds++;
                    }
                }

                if (node.Root != null)
                {
                    float d = playerPos.HasValue ? (playerPos.Value - node.Position).sqrMagnitude : 0f;
                    // The threshold depends on the current state, giving the hysteresis described
                    // above; without a player nothing is culled.
                    bool wantCull = playerPos.HasValue && d > (node.Culled ? hideSqr : visibleSqr);
                    if (wantCull != node.Culled)
                    {
                        node.Culled = wantCull;
                        // Hiding the root disables its particles and light together while the node
                        // keeps burning, spreading and damaging.
                        node.Root.SetActive(!wantCull);
                    }
                    if (!node.Culled)
                    {
                        // Visuals of far-but-visible nodes refresh every 4th frame (wind/intensity
                        // lag at that distance is invisible); nearby nodes update every frame.
                        if (d <= detailedSqr || (Time.frameCount + i) % 4 == 0)
                            UpdateVisual(node, intensity, windIntensity, nodeWetOrSuppressed, wind);
                    }
                }

                // Burnout is checked after the visual update, so an expiring node is destroyed in
                // the same frame it reaches zero.
                if (node.RemainingSeconds <= 0f)
                {
                    BurnOutNode(node);
                    _nodes.RemoveAt(i);
                    continue;
                }

                // A node spreads only when its own timer is due and this frame's spread time
                // budget is not yet spent; the others wait for a later frame.
                if (spreadAllowed && !node.Retiring && Time.unscaledTime >= node.NextSpreadAt && spreadTicks < spreadBudgetTicks)
                {
                    long s0 = Stopwatch.GetTimestamp();
                    // The next spread time is set before the attempts, so a node that is recycled
                    // during them still has its timer advanced.
                    node.NextSpreadAt = Time.unscaledTime + GetEffectiveSpreadInterval();
                    // Fewer attempts per tick as the fire grows: 6 under 100 nodes, 4 under 180,
                    // otherwise 2.
                    int attempts = _nodes.Count < 100 ? 6 : _nodes.Count < 180 ? 4 : 2;
                    // AddNode may recycle an older node below this index; it then decrements
                    // _spreadingIndex, so the loop resumes at the right place.
                    _spreadingIndex = i;
                    // Stops once this node itself was recycled by one of its own spreads, since it
                    // is no longer in _nodes.
                    for (int a = 0; a < attempts && !node.Removed; a++)
                    {
                        TrySpread(node, canSpread, windProvider);
                    }
                    // Picks up any shift from recycling, so the next i-- reaches the next
                    // unvisited node and skips none.
                    i = _spreadingIndex;
                    spreadTicks += Stopwatch.GetTimestamp() - s0;
                }
            }
            // Published for LateUpdateAtmosphere; stays float.MaxValue when no player or only
            // retiring nodes exist.
            _nearestFireDistSqr = nearestNodeDistSqr;
            long tLoopEnd = Stopwatch.GetTimestamp();
            PerfSpreadTicks += spreadTicks;
            // Loop time is booked without the spread time so the two perf counters do not overlap.
            PerfLoopTicks += (tLoopEnd - loopStart) - spreadTicks;

            // Runs every frame but samples once per second.
            UpdateFrontSpeedController(spreadAllowed);

            if (spreadAllowed && _config.EnableSpotFires.Value && Time.unscaledTime >= _nextSpotFireAt)
            {
                // The timer is pushed forward whether or not the chance roll succeeds.
                _nextSpotFireAt = Time.unscaledTime + GetEffectiveSpotFireInterval();
                if (UnityEngine.Random.value < Mathf.Clamp01(_config.SpotFireChance.Value))
                    TrySpotFire(canSpread);
            }

            if (Time.unscaledTime >= _nextLightBudgetAt)
            {
                _nextLightBudgetAt = Time.unscaledTime + LightBudgetInterval;
                // The light ranking sorts candidates, so it runs on the 0.25 s timer and not every
                // frame.
                UpdateFireLightBudget();
            }

            // Damage is applied in every phase while nodes exist, including Receding and Dormant.
            ApplyPlayerDamage(localPlayerWet, water);
            ApplyEnemyDamage();

            long tOther = Stopwatch.GetTimestamp();
            PerfOtherTicks += tOther - tLoopEnd;

            // Diagnostics: what the spread simulator is actually doing each second.
            if (_config.DebugWildfireVfxLogging.Value && Time.unscaledTime >= _dbgNextLogAt)
            {
                // At most one log line per second while the debug setting is on.
                _dbgNextLogAt = Time.unscaledTime + 1f;
                _logger.LogInfo("[TheBrokenCycle][spread] phase=" + (state != null ? state.Phase.ToString() : "null")
                    + " spreadAllowed=" + spreadAllowed
                    + " nodes=" + _nodes.Count + "/" + GetEffectiveMaxNodes()
                    + FrontSpeedStatus);
            }
        }

        // Ignite small new outbreaks away from the existing front (WildfireSpotFires). They grow from
        // their own node, and the server-wide node cap recycles the oldest interior nodes, so the big
        // perimeter fire is what escapes.
        private void TrySpotFire(Func<Vector3, bool> canSpread)
        {
            // Spot fires are only attempted from an existing node.
            if (_nodes.Count == 0)
            {
                return;
            }

            // Any live node can anchor a spot fire, retiring ones included.
            var anchor = _nodes[UnityEngine.Random.Range(0, _nodes.Count)];
            if (anchor == null)
            {
                return;
            }

            // Minimum distance at least 2 m and maximum at least 1 m beyond it; for example 30 and
            // 20 become 30 and 31.
            float minDist = Mathf.Max(2f, _config.SpotFireMinDistanceMeters.Value);
            float maxDist = Mathf.Max(minDist + 1f, _config.SpotFireMaxDistanceMeters.Value);
            float dist = UnityEngine.Random.Range(minDist, maxDist);
            // Random horizontal direction; a near-zero flattened vector falls back to forward.
            var dir = UnityEngine.Random.insideUnitSphere;
            dir.y = 0f;
            dir = dir.sqrMagnitude < 0.001f ? Vector3.forward : dir.normalized;

            // Spots with no ground are dropped rather than placed in mid-air.
            if (!TryFindGround(anchor.Position + dir * dist, out var point))
            {
                return;
            }

            // Fuel check: the spot must pass the same spread rule as the front.
            if (canSpread != null && !canSpread(point))
            {
                return;
            }

            // Spot-fire life is 0.7..1.1 times the configured node life.
            float life = Mathf.Max(0.1f, _config.NodeLifeSeconds.Value) * UnityEngine.Random.Range(0.7f, 1.1f);
            // Source is the spot itself, so its children spread radially around the spot and not
            // around the main ignition site.
            AddNode(point, life, Environment.TickCount, point);
        }

        // Visual-only, LateUpdate. Everything here runs only while fire is nearby.
        internal void LateUpdateAtmosphere(float intensity)
        {
            // Timed separately so the atmosphere cost shows in its own perf counter.
            long t0 = Stopwatch.GetTimestamp();
            LateUpdateAtmosphereCore(intensity);
            PerfAtmosTicks += Stopwatch.GetTimestamp() - t0;
        }

        private void LateUpdateAtmosphereCore(float intensity)
        {
            // Fire only counts when there is a local player to measure distance from.
            bool hasFire = _nodes.Count > 0 && Player.m_localPlayer != null;
            // With no fire, the square root of float.MaxValue is huge, so both falloffs below
            // evaluate to zero.
            float nearest = Mathf.Sqrt(_nearestFireDistSqr);
            float dt = Mathf.Max(0.001f, Time.deltaTime);

            float smokeTarget = 0f;
            if (hasFire && _config.EnableSmokySky.Value)
            {
                // The radius is at least 50 m. With a 200 m radius, the haze is full within 50 m
                // and gone at 200 m; at 125 m the linear value is 0.5, and the smoothstep keeps it
                // at 0.5.
                float radius = Mathf.Max(50f, _config.SmokySkyRadius.Value);
                float falloff = Mathf.Clamp01((radius - nearest) / (radius * 0.75f));
                falloff = falloff * falloff * (3f - 2f * falloff);
                smokeTarget = falloff
                    * Mathf.Clamp01(0.35f + intensity)
                    * Mathf.Clamp01(_config.SmokySkyStrength.Value);
            }
            // At 0.25 per second, going from no smoke to full takes four seconds in either
            // direction.
            _smokeLevel = Mathf.MoveTowards(_smokeLevel, smokeTarget, dt * 0.25f);
            ApplySmokySky(_smokeLevel);

            float heatTarget = 0f;
            if (hasFire && _config.EnableHeatShimmer.Value)
            {
                float hotRange = Mathf.Max(5f, _config.HeatShimmerDistance.Value);
                // Full shimmer within 6 m of the nearest node, fading linearly to zero at 6 m plus
                // the configured distance.
                heatTarget = Mathf.Clamp01(1f - Mathf.Max(0f, nearest - 6f) / hotRange)
                    * Mathf.Clamp01(0.4f + intensity)
                    * Mathf.Clamp01(_config.HeatShimmerStrength.Value);
            }
            _heatLevel = Mathf.MoveTowards(_heatLevel, heatTarget, dt * 0.8f);
            ApplyHeatShimmer(_heatLevel);

            // Ash follows the smoke level, so it fades in and out with the sky haze.
            UpdateFallingAsh(_config.EnableFallingAsh.Value ? _smokeLevel : 0f);
            UpdateSmokePlumes(intensity);
        }

        // Tint fog, ambient and sun toward smoke. The environment's own values are re-captured
        // whenever something other than this pass changed them.
        private void ApplySmokySky(float level)
        {
            // Below the threshold it only stops writing; clearing _skyApplied makes the next
            // activation capture fresh environment values.
            if (level <= 0.001f)
            {
                _skyApplied = false;
                return;
            }

            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Each value is re-captured when the live setting no longer equals what this pass
            // wrote, so changes from the environment cycle become the new base.
            if (!_skyApplied || RenderSettings.fogColor != _lastFog)
            {
                _envFog = RenderSettings.fogColor;
            }
            if (!_skyApplied || !Mathf.Approximately(RenderSettings.fogDensity, _lastFogDensity))
            {
                _envFogDensity = RenderSettings.fogDensity;
            }
            if (!_skyApplied || RenderSettings.ambientLight != _lastAmbient)
            {
                _envAmbient = RenderSettings.ambientLight;
            }
            if (sun != null && (!_skyApplied || sun.color != _lastSun))
            {
                _envSun = sun.color;
            }

            // Brightness of the captured fog with 0.3/0.59/0.11 channel weights.
            float brightness = Mathf.Clamp01(_envFog.r * 0.3f + _envFog.g * 0.59f + _envFog.b * 0.11f);
            // Brown smoke color scaled from 0.35 to 1.15 by that brightness, so dark base fog
            // gives dark smoke.
            Color smokeFog = new Color(0.42f, 0.27f, 0.16f, 1f) * Mathf.Lerp(0.35f, 1.15f, brightness);
            // The fog moves at most 85% toward the smoke color at full level.
            _lastFog = Color.Lerp(_envFog, smokeFog, level * 0.85f);
            // Density targets max(base, 0.004 + 0.016 × level), blended in by level; at full smoke
            // a base of 0.002 becomes 0.02.
            _lastFogDensity = Mathf.Lerp(_envFogDensity, Mathf.Max(_envFogDensity, 0.004f + 0.016f * level), level);
            // Ambient shifts warmer (red up, blue down) by up to 70%.
            _lastAmbient = Color.Lerp(_envAmbient, new Color(_envAmbient.r * 1.15f, _envAmbient.g * 0.8f, _envAmbient.b * 0.6f, _envAmbient.a), level * 0.7f);
            RenderSettings.fogColor = _lastFog;
            RenderSettings.fogDensity = _lastFogDensity;
            RenderSettings.ambientLight = _lastAmbient;
            if (sun != null)
            {
                // Sun tint keeps red and cuts green and blue, up to 80% at full smoke.
                _lastSun = Color.Lerp(_envSun, new Color(_envSun.r * 1.05f, _envSun.g * 0.62f, _envSun.b * 0.35f, _envSun.a), level * 0.8f);
                sun.color = _lastSun;
            }
            _skyApplied = true;
        }

        // Drive the game camera's heat distortion effect; never lowers an intensity set by something else.
        private void ApplyHeatShimmer(float level)
        {
            // Nothing to drive while the camera or its distortion effect is missing.
            GameCamera camera = GameCamera.instance;
            HeatDistortImageEffect effect = camera != null ? camera.m_heatDistortImageEffect : null;
            if (effect == null)
            {
                return;
            }

            if (level > 0.001f)
            {
                // An effect that is switched off counts as 0 intensity. The intensity found before
                // the shimmer took over is kept, so the shimmer raises it to at least our level but
                // never lowers it below another source's.
                if (!_shimmerApplied)
                {
                    _shimmerBaseIntensity = effect.enabled ? effect.m_intensity : 0f;
                }
                effect.m_intensity = Mathf.Max(_shimmerBaseIntensity, level);
                effect.enabled = true;
                _shimmerApplied = true;
                return;
            }

            if (_shimmerApplied)
            {
                _shimmerApplied = false;
                // On release, the intensity found before goes back, and the effect is disabled
                // only if nothing else left a visible intensity.
                effect.m_intensity = _shimmerBaseIntensity;
                if (effect.m_intensity <= 0.001f)
                {
                    effect.enabled = false;
                }
            }
        }

        // Ash and airborne embers ride above the local player while smoke is in the air.
        private void UpdateFallingAsh(float level)
        {
            // Without smoke or a player, emission stops but the systems stay built, so particles
            // already in the air finish their lifetimes.
            var player = Player.m_localPlayer;
            if (level <= 0.001f || player == null)
            {
                if (_ash != null)
                {
                    var ashEmission = _ash.emission;
                    ashEmission.rateOverTimeMultiplier = 0f;
                    var emberEmission = _airEmbers.emission;
                    emberEmission.rateOverTimeMultiplier = 0f;
                }
                return;
            }

            // Built on first use only.
            if (_ashRoot == null)
            {
                BuildFallingAsh();
            }

            // The emitter follows 16 m above the player, so ash only ever falls around the local
            // view.
            _ashRoot.transform.position = player.transform.position + Vector3.up * 16f;
            var emission = _ash.emission;
            // Emission scales linearly: 55 ash and 22 embers per second at full smoke.
            emission.rateOverTimeMultiplier = 55f * level;
            var embers = _airEmbers.emission;
            embers.rateOverTimeMultiplier = 22f * level;
        }

        private void BuildFallingAsh()
        {
            // Survives scene loads; DestroyAtmosphere is what removes it.
            _ashRoot = new GameObject("TheBrokenCycle_WildfireAsh");
            UnityEngine.Object.DontDestroyOnLoad(_ashRoot);
            _ash = _ashRoot.AddComponent<ParticleSystem>();
            var main = _ash.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.4f, 0.37f, 0.85f), new Color(0.16f, 0.15f, 0.14f, 0.9f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Hard cap of 400 ash particles regardless of emission.
            main.maxParticles = 400;

            var emission = _ash.emission;
            // A base rate of 1 with multiplier 0: the multiplier UpdateFallingAsh sets then equals
            // particles per second.
            emission.rateOverTime = 1f;
            emission.rateOverTimeMultiplier = 0f;

            var shape = _ash.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Flat 70 × 70 m box, 2 m thick, above the player.
            shape.scale = new Vector3(70f, 2f, 70f);

            var velocity = _ash.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
            velocity.y = new ParticleSystem.MinMaxCurve(-1.3f, -0.6f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);

            var rotation = _ash.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

            var ashRenderer = _ashRoot.GetComponent<ParticleSystemRenderer>();
            // Ash uses the shared smoke material.
            ashRenderer.material = GetSmokeMaterial();
            ashRenderer.shadowCastingMode = ShadowCastingMode.Off;
            ashRenderer.receiveShadows = false;

            // A child of the ash root, so it follows the player with it.
            var emberRoot = new GameObject("Embers");
            emberRoot.transform.SetParent(_ashRoot.transform, false);
            _airEmbers = emberRoot.AddComponent<ParticleSystem>();
            var emberMain = _airEmbers.main;
            emberMain.loop = true;
            emberMain.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
            emberMain.startSpeed = 0f;
            emberMain.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            emberMain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.15f, 1f), new Color(1f, 0.3f, 0.05f, 1f));
            emberMain.simulationSpace = ParticleSystemSimulationSpace.World;
            emberMain.maxParticles = 150;

            var emberEmission = _airEmbers.emission;
            emberEmission.rateOverTime = 1f;
            emberEmission.rateOverTimeMultiplier = 0f;

            var emberShape = _airEmbers.shape;
            emberShape.shapeType = ParticleSystemShapeType.Box;
            emberShape.scale = new Vector3(50f, 20f, 50f);
            // Offset 12 m down from a root 16 m above the player, the 20 m tall box spans from 6 m
            // below the player to 14 m above.
            emberShape.position = new Vector3(0f, -12f, 0f);

            var emberVelocity = _airEmbers.velocityOverLifetime;
            emberVelocity.enabled = true;
            emberVelocity.space = ParticleSystemSimulationSpace.World;
            emberVelocity.x = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            emberVelocity.y = new ParticleSystem.MinMaxCurve(-0.3f, 0.8f);
            emberVelocity.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);

            var emberColor = _airEmbers.colorOverLifetime;
            emberColor.enabled = true;
            Gradient gradient = new Gradient();
            // Embers fade in over the first fifth of their life and fade out to the end.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }
            );
            emberColor.color = new ParticleSystem.MinMaxGradient(gradient);

            var emberRenderer = emberRoot.GetComponent<ParticleSystemRenderer>();
            // Embers use the additive spark material.
            emberRenderer.material = GetSparkMaterial();
            emberRenderer.shadowCastingMode = ShadowCastingMode.Off;
            emberRenderer.receiveShadows = false;
        }

        // Large faint columns above the fire zone only - not per-node cloud sprites. Count scales
        // gently with how big the fire has grown; each plume hops between live nodes every few seconds.
        private void UpdateSmokePlumes(float intensity)
        {
            // At most 10 plumes whatever the config says.
            int max = Mathf.Clamp(_config.MaxSmokePlumes.Value, 0, 10);
            // One plume plus one per 110 nodes, capped; 250 nodes want 3 plumes.
            int wanted = !_config.EnableSmokePlumes.Value || _nodes.Count == 0
                ? 0
                : Mathf.Clamp(1 + _nodes.Count / 110, 1, max);
            // New plumes are built up to the wanted count and never destroyed here.
            while (_plumes.Count < wanted)
            {
                _plumes.Add(BuildSmokePlume());
            }

            // Plumes drift downwind at 2.2 m/s.
            Vector3 drift = _lastWind.sqrMagnitude < 0.001f ? Vector3.zero : _lastWind.normalized * 2.2f;
            for (int i = 0; i < _plumes.Count; i++)
            {
                var plume = _plumes[i];
                if (plume.Root == null) continue;
                var emission = plume.Particles.emission;
                if (i >= wanted)
                {
                    // Plumes beyond the wanted count are muted, not removed.
                    emission.rateOverTimeMultiplier = 0f;
                    continue;
                }

                if (Time.unscaledTime >= plume.NextMoveAt)
                {
                    // Each plume jumps to a random node every 5..9 s; if it picks a null or
                    // retiring node it stays where it is.
                    plume.NextMoveAt = Time.unscaledTime + UnityEngine.Random.Range(5f, 9f);
                    var anchor = _nodes[UnityEngine.Random.Range(0, _nodes.Count)];
                    if (anchor != null && !anchor.Retiring)
                        plume.Root.transform.position = anchor.Position + Vector3.up * 3f;
                }
                // The base rate is 1, so this is 0.7..1.6 particles per second with intensity.
                emission.rateOverTimeMultiplier = Mathf.Lerp(0.7f, 1.6f, Mathf.Clamp01(intensity));
                var velocity = plume.Particles.velocityOverLifetime;
                velocity.x = new ParticleSystem.MinMaxCurve(drift.x);
                // Vertical drift stays zero; the plume rises from its start speed along the upward
                // cone.
                velocity.y = new ParticleSystem.MinMaxCurve(0f);
                velocity.z = new ParticleSystem.MinMaxCurve(drift.z);
            }
        }

        private SmokePlume BuildSmokePlume()
        {
            // Kept across scene loads; DestroyAtmosphere removes it.
            GameObject root = new GameObject("TheBrokenCycle_SmokePlume");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var particles = root.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.loop = true;
            // Long-lived (18..24 s), large, slow particles, capped at 40 per plume.
            main.startLifetime = new ParticleSystem.MinMaxCurve(18f, 24f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(12f, 20f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-3.14f, 3.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.17f, 0.15f, 0.13f, 0.6f), new Color(0.33f, 0.29f, 0.25f, 0.5f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            var emission = particles.emission;
            emission.rateOverTime = 1f;
            emission.rateOverTimeMultiplier = 0f;

            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 4f;
            // Rotating the cone -90 degrees about X turns its +Z emission axis straight up.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var size = particles.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 0.6 to 2 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2f));

            var color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.12f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) }
            );
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);

            var particleRenderer = root.GetComponent<ParticleSystemRenderer>();
            particleRenderer.material = GetSmokeMaterial();
            particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
            // Caps each particle's on-screen size at a fifth of the viewport.
            particleRenderer.maxParticleSize = 0.2f;
            return new SmokePlume { Root = root, Particles = particles, NextMoveAt = 0f };
        }

        // ---------------------------------------------------------------------
        // Burn scars (WildfireBurnScars). Every new node leaves a scar at its spawn point; scars
        // recover over a configurable number of in-game days. Painting goes through the live terrain
        // paint mask, so biomes never change.
        // ---------------------------------------------------------------------

        // Record a scar disc at a node's spawn point. Scars are recorded only once world time is known.
        private void RecordScar(Vector3 point, float radius)
        {
            // Scars are skipped while disabled or before world time is known.
            if (!_config.EnableScorchedGround.Value || _worldNow <= 0d)
                return;

            // Packs the 4 m cell coordinates into one key: x cell in the high 32 bits, z cell as
            // uint in the low bits, so a negative z does not sign-extend over the x part.
            long worldKey = ((long)Mathf.FloorToInt(point.x / 4f) << 32)
                ^ (uint)Mathf.FloorToInt(point.z / 4f);
            BurnScar scar;
            if (_scars.TryGetValue(worldKey, out scar))
            {
                // Same spot re-ignited (node recycling): keep one disc, freshen it and grow to cover.
                scar.BurnedAt = _worldNow;
                // Scar radius is 0.85 of the node radius with a 2 m floor; a 5 m node leaves a
                // 4.25 m disc, and re-ignition never shrinks it.
                scar.Radius = Mathf.Max(scar.Radius, Mathf.Max(2f, radius * 0.85f));
            }
            else
            {
                scar = new BurnScar
                {
                    Pos = point,
                    Radius = Mathf.Max(2f, radius * 0.85f),
                    BurnedAt = _worldNow
                };
                _scars[worldKey] = scar;
                // Only new scars are indexed by zone; a refreshed scar keeps its existing zone
                // entries.
                AddScarToZones(scar);

                // Going past 6000 live scars triggers an early sweep on the next frame.
                if (_scars.Count > 6000)
                    _scarPruneNeeded = true;
            }
            // Both new and refreshed scars are queued, so adopted maps see the fresher burn time.
            _pendingScars.Add(scar);
        }

        private static long ScarZoneKey(int zx, int zz)
        {
            // Same high/low packing as the cell key, for 64 m zone coordinates.
            return ((long)zx << 32) ^ (uint)zz;
        }

        private static long ZoneKeyOf(Vector3 p)
        {
            // The +32 offset makes each zone span 64 m around a multiple of 64: x from -32 to 32
            // is zone 0, and x=100 falls in zone 2, centered on 128.
            return ScarZoneKey(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
        }

        private void AddScarToZones(BurnScar scar)
        {
            // Covers the disc's bounding square; with radii at most about 7.7 m a disc touches at
            // most two zones per axis, so four at most.
            int zx0 = Mathf.FloorToInt((scar.Pos.x - scar.Radius + 32f) / 64f);
            int zx1 = Mathf.FloorToInt((scar.Pos.x + scar.Radius + 32f) / 64f);
            int zz0 = Mathf.FloorToInt((scar.Pos.z - scar.Radius + 32f) / 64f);
            int zz1 = Mathf.FloorToInt((scar.Pos.z + scar.Radius + 32f) / 64f);
            for (int zx = zx0; zx <= zx1; zx++)
                for (int zz = zz0; zz <= zz1; zz++)
                {
                    long zk = ScarZoneKey(zx, zz);
                    List<BurnScar> list;
                    if (!_scarsByZone.TryGetValue(zk, out list))
                    {
                        list = new List<BurnScar>();
                        _scarsByZone[zk] = list;
                    }
                    list.Add(scar);
                }
        }

        // One pass per frame (cheap early-outs keep non-wildfire worlds free). Sweeps and discovery run
        // on timers; composes are capped per frame.
        private void UpdateScorchedGround()
        {
            // Turning the feature off puts original pixels back and drops all scar records.
            if (!_config.EnableScorchedGround.Value)
            {
                if (_scarMapList.Count > 0 || _scars.Count > 0) RestoreAllScarredMaps();
                return;
            }
            // The reflection lookup runs once per process; a missing field leaves painting off for
            // good.
            if (!s_paintMaskSearched)
            {
                s_paintMaskSearched = true;
                s_paintMaskField = AccessTools.Field(typeof(Heightmap), "m_paintMask");
            }
            // Nothing to paint; the pending queue is still cleared so it cannot grow.
            if (s_paintMaskField == null || (_scars.Count == 0 && _scarMapList.Count == 0))
            {
                _pendingScars.Clear();
                return;
            }

            // Uses the game's day length, or 1800 s when it is not available.
            double dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
                ? EnvMan.instance.m_dayLengthSec : 1800d;
            // Recovery in world seconds with a 60 s floor; 2 days at 1800 s per day is 3600 s.
            double recovery = Math.Max(60d, _config.ScorchedGroundRecoveryDays.Value * dayLength);
            float now = Time.unscaledTime;

            // 1. Expire finished scars and enforce the live-scar cap (lazy sweep).
            if (now >= _nextScarSweepAt || _scarPruneNeeded) SweepScars(recovery, now);

            // 2. Discover zones that contain scars and grew or replaced their mask texture (loading a
            //    new zone assigns a fresh native mask; visited zones keep their applied textures).
            if (now >= _nextScarDiscoverAt)
            {
                // Discovery walks every heightmap, so it runs at most twice per second.
                _nextScarDiscoverAt = now + 0.5f;
                DiscoverScarredMaps(recovery);
            }

            // 3. Stamp new ignitions into every zone a scar's disc touches.
            for (int i = 0; i < _pendingScars.Count; i++)
            {
                // Each pending scar is stamped only into maps already adopted; zones adopted later
                // stamp all their scars at adoption.
                var sc = _pendingScars[i];
                int zx0 = Mathf.FloorToInt((sc.Pos.x - sc.Radius + 32f) / 64f);
                int zx1 = Mathf.FloorToInt((sc.Pos.x + sc.Radius + 32f) / 64f);
                int zz0 = Mathf.FloorToInt((sc.Pos.z - sc.Radius + 32f) / 64f);
                int zz1 = Mathf.FloorToInt((sc.Pos.z + sc.Radius + 32f) / 64f);
                for (int zx = zx0; zx <= zx1; zx++)
                    for (int zz = zz0; zz <= zz1; zz++)
                    {
                        ScarredMap sm;
                        if (_mapsByZone.TryGetValue(ScarZoneKey(zx, zz), out sm) && sm.BurnW != null)
                        {
                            StampScar(sm, sc, recovery);
                            sm.Dirty = true;
                        }
                    }
            }
            _pendingScars.Clear();

            // 4. Recompose dirty maps (and periodic maintenance ticks, full-stop for fully healed
            //    maps) under a per-frame budget.
            int mapCount = _scarMapList.Count;
            // At most two composes per frame. A map is due when it is dirty and 0.5 s have passed,
            // or every 20 s regardless, so decay keeps advancing.
            int composes = 0;
            for (int n = 0; n < mapCount && composes < 2; n++)
            {
                // The cursor is advanced before use, so each frame starts one past where the last
                // one stopped.
                _composeCursor = (_composeCursor + 1) % _scarMapList.Count;
                var sm = _scarMapList[_composeCursor];
                float since = now - sm.LastComposeAt;
                if ((sm.Dirty && since >= 0.5f) || since >= 20f)
                {
                    composes++;
                    bool stillBurning = ComposeScarredMap(sm, recovery, now);
                    // A fully healed map is forgotten; its last compose already wrote the plain
                    // baseline back.
                    if (!stillBurning)
                    {
                        _mapsByZone.Remove(sm.Zone);
                        _scarMapList.RemoveAt(_composeCursor);
                        // Stepping back lets the next increment land on the entry that moved into
                        // this slot; once the list is empty the loop stops before the modulo would
                        // divide by zero.
                        _composeCursor--;
                        if (_scarMapList.Count == 0) { _composeCursor = 0; break; }
                    }
                }
            }

            // Counts composes, not pixels.
            PerfScorchDraws += composes;
        }

        private void SweepScars(double recovery, float now)
        {
            // Runs every 20 s, or early when the cap flag is set.
            _nextScarSweepAt = now + 20f;
            _scarPruneNeeded = false;

            _expiredScars.Clear();
            foreach (var kv in _scars)
                if (_worldNow - kv.Value.BurnedAt >= recovery) _expiredScars.Add(kv.Key);
            for (int i = 0; i < _expiredScars.Count; i++) _scars.Remove(_expiredScars[i]);

            // Live-scar cap: drop the oldest scars back down to the low watermark.
            if (_scars.Count > 6000)
            {
                // Sorted oldest first; the cutoff is the burn time of entry Count-5400. With 6200
                // scars, index 800 is the cutoff, so the 800 oldest go and about 5400 remain, plus
                // any ties at the cutoff.
                _pruneScratch.Clear();
                _pruneScratch.AddRange(_scars.Values);
                _pruneScratch.Sort(delegate(BurnScar a, BurnScar b) { return a.BurnedAt.CompareTo(b.BurnedAt); });
                double cutoff = _pruneScratch[_scars.Count - 5400].BurnedAt;
                _expiredScars.Clear();
                foreach (var kv in _scars)
                    if (kv.Value.BurnedAt < cutoff) _expiredScars.Add(kv.Key);
                for (int i = 0; i < _expiredScars.Count; i++) _scars.Remove(_expiredScars[i]);
                _pruneScratch.Clear();
            }

            // Zone lists are rebuilt from the surviving scars; lists are emptied rather than
            // removed, so their keys remain.
            foreach (var list in _scarsByZone.Values) list.Clear();
            foreach (var sc in _scars.Values) AddScarToZones(sc);
        }

        // Walk all live heightmaps once; adopt maps that still have live scars (cap 2 new ones per
        // call, each costing one GetPixels32 on its first compose); detect replaced textures. Maps
        // that went away are dropped immediately.
        private void DiscoverScarredMaps(double recovery)
        {
            // Any map not marked again during this walk is dropped at the end.
            for (int i = 0; i < _scarMapList.Count; i++) _scarMapList[i].Seen = false;

            int adopted = 0;
            var all = Heightmap.GetAllHeightmaps();
            for (int i = 0; i < all.Count; i++)
            {
                var hm = all[i];
                if (hm == null) continue;
                // Only heightmaps whose width times scale is within 1 of 64 m are handled,
                // matching the 64 m zone keys.
                if (Mathf.Abs(hm.m_width * hm.m_scale - 64f) > 1f) continue; // 64 m zones only
                long zk = ZoneKeyOf(hm.transform.position);

                ScarredMap sm;
                if (_mapsByZone.TryGetValue(zk, out sm))
                {
                    if (sm.Map == hm)
                    {
                        // A live map whose mask object was replaced, or whose update count no
                        // longer matches our last write, needs a recompose over its new pixels.
                        sm.Seen = true;
                        Texture2D tex = s_paintMaskField.GetValue(hm) as Texture2D;
                        if (tex != sm.Tex || (tex != null && tex.updateCount != sm.WrittenUpdateCount))
                            sm.Dirty = true;
                        continue;
                    }
                    else
                    {
                        // A different heightmap now occupies this zone, so the old record is
                        // dropped and the new map may be adopted below.
                        _scarMapList.Remove(sm);
                        _mapsByZone.Remove(zk);
                    }
                }

                // At most two new maps per pass, and only zones holding a scar still within its
                // recovery time.
                if (adopted >= 2 || !ZoneHasLiveScars(zk, recovery)) continue;
                var paintMask = s_paintMaskField.GetValue(hm) as Texture2D;
                if (paintMask == null) continue;
                adopted++;
                // Adopted dirty with an old compose time, so the compose pass picks it up
                // immediately.
                sm = new ScarredMap { Map = hm, Zone = zk, Seen = true, Dirty = true, LastComposeAt = -100f };
                AllocateBurnBuffers(sm, paintMask);
                // Safe to index: ZoneHasLiveScars only returns true when the zone key exists.
                var scars = _scarsByZone[zk];
                for (int s = 0; s < scars.Count; s++) StampScar(sm, scars[s], recovery);
                _mapsByZone[zk] = sm;
                _scarMapList.Add(sm);
            }

            for (int i = _scarMapList.Count - 1; i >= 0; i--)
            {
                var sm = _scarMapList[i];
                if (!sm.Seen || sm.Map == null)
                {
                    // Unloaded or unseen maps are dropped without touching their textures.
                    _mapsByZone.Remove(sm.Zone);
                    _scarMapList.RemoveAt(i);
                }
            }
            // Keeps the round-robin cursor in range after removals.
            if (_composeCursor >= _scarMapList.Count) _composeCursor = 0;
        }

        private bool ZoneHasLiveScars(long zone, double recovery)
        {
            List<BurnScar> list;
            // A zone with no list has no scars; otherwise any scar younger than the recovery
            // length counts.
            if (!_scarsByZone.TryGetValue(zone, out list)) return false;
            for (int i = 0; i < list.Count; i++)
                if (_worldNow - list[i].BurnedAt < recovery) return true;
            return false;
        }

        private static void AllocateBurnBuffers(ScarredMap sm, Texture2D tex)
        {
            // Buffers match the texture's pixel count; Baseline is left to GetPixels32 on the
            // first compose.
            int pixels = tex.width * tex.height;
            sm.Width = tex.width;
            sm.BurnW = new float[pixels];
            sm.BurnT = new float[pixels];
            sm.Work = new Color32[pixels];
        }

        // Splat one scar disc into a zone's burn buffers. A pixel only takes a new ignition if its
        // current (decayed) burn is weaker, so overlapping nodes never weaken a scar and re-ignition
        // simply refreshes it. Burn peaks at the center: BurnW = pow(1 - d/r, 0.45).
        private void StampScar(ScarredMap sm, BurnScar scar, double recovery)
        {
            // A map whose heightmap is gone is skipped.
            Heightmap hm = sm.Map;
            if (hm == null) return;
            int width = sm.Width;
            int height = sm.BurnW.Length / width;

            int cx;
            int cz;
            hm.WorldToVertexMask(new Vector3(scar.Pos.x - 0.5f, scar.Pos.y, scar.Pos.z - 0.5f), out cx, out cz);
            // Radius in mask pixels: meters divided by the heightmap scale. A 4.25 m disc at scale
            // 1 is 4.25 px, so the loop reaches 5 px each side.
            float centerPx = scar.Radius / hm.m_scale;
            int reach = Mathf.CeilToInt(centerPx);
            float burnedAt = (float)scar.BurnedAt;
            // Current strength of this scar: (1 - age) × 1.5, clamped to 0..1. It stays full for
            // the first third of recovery, is 0.5 at two-thirds, and 0 at the end.
            float fade = Mathf.Clamp01((1f - (float)((_worldNow - scar.BurnedAt) / recovery)) * 1.5f);
            float inv = (float)(1d / recovery);
            float nowF = (float)_worldNow;

            // The square is clipped to the mask, so a disc hanging off the edge only writes
            // in-bounds pixels.
            int z0 = Mathf.Max(0, cz - reach);
            int z1 = Mathf.Min(height - 1, cz + reach);
            int x0 = Mathf.Max(0, cx - reach);
            int x1 = Mathf.Min(width - 1, cx + reach);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    float dx = x - cx;
                    float dz = z - cz;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d >= centerPx) continue;
                    // Burn peaks at the center and falls steeply near the rim; at half the radius
                    // it is about 0.73.
                    float add = Mathf.Pow(1f - d / centerPx, 0.45f);
                    int idx = z * width + x;
                    float oldW = sm.BurnW[idx];
                    // The pixel's present burn, decayed with the same curve from its own stored
                    // time.
                    float oldCur = oldW <= 0f ? 0f : oldW * Mathf.Clamp01((1f - (nowF - sm.BurnT[idx]) * inv) * 1.5f);
                    // The new scar wins only if its faded strength is at least the present burn.
                    // The undecayed weight and the scar's own burn time are stored, so a scar
                    // stamped late still carries its real age.
                    if (add * fade >= oldCur)
                    {
                        sm.BurnW[idx] = add;
                        sm.BurnT[idx] = burnedAt;
                    }
                }
            }
        }

        // Decay every burning pixel (BurnW > 0, so untouched pixels cost nothing), read the CURRENT
        // native pixels as the baseline when they are not ours, and blend the scar in. Pixels that
        // need no scar pass the baseline through bit-exactly. Returns false once the zone is fully healed.
        private bool ComposeScarredMap(ScarredMap sm, double recovery, float time)
        {
            // Time and flag are reset first, so even an early return counts as a compose.
            sm.LastComposeAt = time;
            sm.Dirty = false;

            Texture2D tex = sm.Map != null ? s_paintMaskField.GetValue(sm.Map) as Texture2D : null;
            // While the zone unloads, the record and buffers are kept and it counts as still
            // burning.
            if (tex == null) return true; // zone unloading: nothing to paint, keep the record
            // A mask whose pixel count changed gets fresh buffers, rebuilt from every scar listed
            // for the zone.
            if (tex.width * tex.height != sm.BurnW.Length)
            {
                AllocateBurnBuffers(sm, tex);
                sm.Baseline = null;
                List<BurnScar> scars;
                if (_scarsByZone.TryGetValue(sm.Zone, out scars))
                    for (int i = 0; i < scars.Count; i++) StampScar(sm, scars[i], recovery);
            }

            // Our applied texture still reports the count we wrote -> the pixels are still ours, so
            // the GetPixels32 read can be skipped.
            if (tex != sm.Tex || sm.Baseline == null || tex.updateCount != sm.WrittenUpdateCount)
            {
                // The new texture's current pixels become the baseline that every scar blends
                // over.
                sm.Tex = tex;
                sm.Baseline = tex.GetPixels32();
            }

            Color32[] baseline = sm.Baseline;
            Color32[] work = sm.Work;
            float[] bw = sm.BurnW;
            float[] bt = sm.BurnT;
            float now = (float)_worldNow;
            float inv = (float)(1d / recovery);
            float strength = Mathf.Clamp01(_config.ScorchedGroundStrength.Value);
            bool stillBurning = false;
            // Every pixel is written on every compose; untouched pixels copy the baseline
            // unchanged.
            for (int i = 0; i < baseline.Length; i++)
            {
                Color32 b = baseline[i];
                float oldW = bw[i];
                if (oldW <= 0f) { work[i] = b; continue; }
                // Same recovery curve as StampScar. With strength 0.8, weight 1 and age 0.5, (1 -
                // 0.5) × 1.5 = 0.75, so cur is 0.6.
                float age = (now - bt[i]) * inv; // recovery progress
                float cur = (1f - age) * 1.5f;
                cur = strength * oldW * (cur < 0f ? 0f : cur > 1f ? 1f : cur);
                // Under about one 8-bit step the scar is invisible and the baseline passes
                // through; once recovery is complete the weight is zeroed so later passes skip the
                // pixel.
                if (cur <= 0.004f)
                {
                    if (age >= 1f) bw[i] = 0f; // fully mended: skip forever after
                    work[i] = b;
                    continue;
                }
                stillBurning = true;
                // Red is pushed toward 255 and alpha reduced by cur, with green and blue
                // untouched. With cur 0.6, red 40 becomes 169 and alpha 200 becomes 80.
                work[i] = new Color32(
                    (byte)(b.r + (255 - b.r) * cur),
                    b.g,
                    b.b,
                    (byte)(b.a * (1f - cur)));
            }
            tex.SetPixels32(work);
            tex.Apply();
            // The update count after our Apply lets later passes tell whether the pixels are still
            // ours.
            sm.WrittenUpdateCount = tex.updateCount;
            return stillBurning;
        }

        // Disable only: put the native pixels back and drop every record.
        private void RestoreAllScarredMaps()
        {
            // Originals are written back only where the texture still carries our last write; a
            // mask changed since then is left alone.
            for (int i = 0; i < _scarMapList.Count; i++)
            {
                var sm = _scarMapList[i];
                if (sm.Map != null && sm.Tex != null && sm.Baseline != null
                    && sm.Tex.updateCount == sm.WrittenUpdateCount)
                {
                    sm.Tex.SetPixels32(sm.Baseline);
                    sm.Tex.Apply();
                }
            }
            // All scar state is dropped, so re-enabling starts from an empty world.
            _scarMapList.Clear();
            _mapsByZone.Clear();
            _scars.Clear();
            _scarsByZone.Clear();
            _pendingScars.Clear();
            _composeCursor = 0;
        }

        private void DestroyAtmosphere()
        {
            // Destroying the root also removes the ember child, so all three references are
            // cleared together.
            if (_ashRoot != null)
            {
                UnityEngine.Object.Destroy(_ashRoot);
                _ashRoot = null;
                _ash = null;
                _airEmbers = null;
            }
            for (int i = 0; i < _plumes.Count; i++)
            {
                if (_plumes[i].Root != null) UnityEngine.Object.Destroy(_plumes[i].Root);
            }
            _plumes.Clear();
        }

        internal void ExtinguishAll()
        {
            // Nodes are destroyed without scorch marks.
            for (int i = _nodes.Count - 1; i >= 0; i--)
            {
                DestroyNode(_nodes[i]);
            }
            _nodes.Clear();
            // Clearing the seeded event lets the next Update with an active event seed its front
            // again.
            _seededEvent = 0L;
        }

        internal void Dispose()
        {
            // Nodes go first, then the atmosphere and decals, and finally the shared materials and
            // textures they used.
            ExtinguishAll();
            DestroyAtmosphere();
            for (int i = _scorchMarks.Count - 1; i >= 0; i--)
            {
                DestroyScorch(_scorchMarks[i]);
            }
            _scorchMarks.Clear();

            if (_fireMaterial != null) { UnityEngine.Object.Destroy(_fireMaterial); _fireMaterial = null; }
            if (_smokeMaterial != null) { UnityEngine.Object.Destroy(_smokeMaterial); _smokeMaterial = null; }
            if (_heatHazeMaterial != null) { UnityEngine.Object.Destroy(_heatHazeMaterial); _heatHazeMaterial = null; }
            if (_scorchMaterial != null) { UnityEngine.Object.Destroy(_scorchMaterial); _scorchMaterial = null; }
            if (_emberBedMaterialShared != null) { UnityEngine.Object.Destroy(_emberBedMaterialShared); _emberBedMaterialShared = null; }
            if (_sparkMaterial != null) { UnityEngine.Object.Destroy(_sparkMaterial); _sparkMaterial = null; }
            if (_flameTexture != null) { UnityEngine.Object.Destroy(_flameTexture); _flameTexture = null; }
            if (_softParticleTexture != null) { UnityEngine.Object.Destroy(_softParticleTexture); _softParticleTexture = null; }
            _vfx.Dispose();
        }

        internal string HandleVfxCommand(string sub)
        {
            // Null or empty input means status; the match is case-insensitive.
            string mode = string.IsNullOrEmpty(sub) ? "status" : sub.ToLowerInvariant();
            switch (mode)
            {
                case "status":
                    {
                        _vfx.EnsureLoaded();
                        return _vfx.DescribeStatus() + " activeNodes=" + _nodes.Count.ToString(CultureInfo.InvariantCulture);
                    }

                case "reload":
                    // Every switch below rebuilds all node visuals at once, so the change shows on
                    // the running fire.
                    _vfx.Reload();
                    RebuildAllNodeVisuals();
                    return _vfx.DescribeStatus();

                case "procedural":
                    // The mode is also written to config, so it persists beyond this command.
                    _config.WildfireVfxMode.Value = WildfireVfxSourceMode.Procedural;
                    _vfx.ForceProcedural();
                    RebuildAllNodeVisuals();
                    return _vfx.DescribeStatus();

                case "assetbundle":
                    _config.WildfireVfxMode.Value = WildfireVfxSourceMode.AssetBundle;
                    _vfx.ForceAssetBundle();
                    RebuildAllNodeVisuals();
                    return _vfx.DescribeStatus();

                case "textures":
                    _config.WildfireVfxMode.Value = WildfireVfxSourceMode.Textures;
                    _vfx.ForceTextures();
                    RebuildAllNodeVisuals();
                    return _vfx.DescribeStatus();

                default:
                    return "The Floods: usage floods wildfirevfx status|reload|procedural|assetbundle|textures";
            }
        }

        private void RebuildAllNodeVisuals()
        {
            // Rebuilds every node in one call, with no per-frame budget or distance check; each
            // gets a new seed from the tick count plus its index.
            for (int i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
                if (node == null) continue;
                DestroyNode(node);
                // Fields are cleared after DestroyNode, so CreateNodeVisual starts from an empty
                // node and fallback paths see no stale objects. The node burns and spreads on, and
                // its new visual starts shown, so distance culling takes it up again.
                node.Removed = false;
                // A node that was hidden is shown again and left for the next culling pass to sort
                // out.
                node.Culled = false;
                node.Root = null;
                node.Light = null;
                node.Particles = null;
                node.SmokeParticles = null;
                node.HeatHazeParticles = null;
                node.SparkParticles = null;
                node.EmberGustParticles = null;
                node.FlameVisualRoot = null;
                node.EmberBed = null;
                node.EmberBedMaterial = null;
                node.UsesVanillaVfx = false;
                CreateNodeVisual(node, Environment.TickCount + i);
            }
        }

        private List<Vector3> SeedInitialFireFront(Vector3 origin, long seed, Func<Vector3> windProvider)
        {
            // Collects only the sites that actually received a front.
            var result = new List<Vector3>();
            Vector3 wind = windProvider != null ? windProvider() : Vector3.forward;
            wind.y = 0f;
            if (wind.sqrMagnitude < 0.001f) wind = Vector3.forward;
            wind.Normalize();

            // One to three start sites whatever the config says.
            int count = Mathf.Clamp(_config.WildfireStartLocations.Value, 1, 3);
            // The two configured radii are ordered first, so 80 and 40 become 40..80; the minimum
            // is at least 5 m and the maximum at least 1 m beyond it.
            float minRadius = Mathf.Max(5f, Mathf.Min(_config.IgnitionMinRadius.Value, _config.IgnitionMaxRadius.Value));
            float maxRadius = Mathf.Max(minRadius + 1f, Mathf.Max(_config.IgnitionMinRadius.Value, _config.IgnitionMaxRadius.Value));
            // Seeded from the low 31 bits of the event seed, so a given seed always tries the same
            // sequence of angles and distances.
            var rand = new System.Random((int)(seed & 0x7fffffff));
            // Random base angle, so the start sites are not always placed at the same bearings.
            float avoidanceAngle = (float)rand.NextDouble() * 360f;
            int rejectedGround = 0;
            int rejectedWater = 0;
            float minRejectedHeight = float.MaxValue;
            float maxRejectedHeight = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                Vector3 point = Vector3.zero;
                bool found = false;
                // Up to six attempts per site; a site that fails all of them is skipped, so fewer
                // fronts than configured can start.
                for (int attempt = 0; attempt < 6 && !found; attempt++)
                {
                    // Sites are spread evenly around the origin with ±25° jitter; with three sites
                    // they sit about 120° apart.
                    float angle = avoidanceAngle + i * (360f / count) + Mathf.Lerp(-25f, 25f, (float)rand.NextDouble());
                    float distance = Mathf.Lerp(minRadius, maxRadius, (float)rand.NextDouble());
                    if (!TryFindGround(origin + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance, out Vector3 candidate))
                    {
                        rejectedGround++;
                        continue;
                    }
                    // Before the first Update, _isOverWater is still null and this check is
                    // skipped.
                    if (_isOverWater != null && _isOverWater(candidate))
                    {
                        rejectedWater++;
                        minRejectedHeight = Mathf.Min(minRejectedHeight, candidate.y);
                        maxRejectedHeight = Mathf.Max(maxRejectedHeight, candidate.y);
                        continue;
                    }
                    point = candidate;
                    found = true;
                }
                if (!found) continue;

                // Each site gets its own seed, offset by i × 104729.
                SeedFireFrontAt(point, seed + i * 104729L, wind);
                result.Add(point);
            }

            // Built for the caller to show why fewer sites than requested were found.
            LastSeedReport = "rejected spots: " + rejectedGround + " no ground, " + rejectedWater
                + " below sea level"
                + (rejectedWater > 0 ? " (ground height " + minRejectedHeight.ToString("0.0", CultureInfo.InvariantCulture) + "-" + maxRejectedHeight.ToString("0.0", CultureInfo.InvariantCulture) + " m)" : string.Empty)
                + "; you are at height " + origin.y.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            return result;
        }

        private void SeedFireFrontAt(Vector3 origin, long seed, Vector3 wind)
        {
            // Ring spacing is the spread step clamped to 2.75..12 m.
            float spacing = Mathf.Clamp(Mathf.Max(2.75f, _config.SpreadStepMeters.Value), 2.75f, 12f);
            float life = Mathf.Max(0.1f, _config.NodeLifeSeconds.Value);
            Vector3 center;
            // The grounded center becomes the Source of all seven nodes, which TrySpread uses as
            // the point to grow away from.
            Vector3 source = TryFindGround(origin, out center) ? center : origin;
            // Center node with 0.9..1.1 of the configured life.
            AddNode(source, life * UnityEngine.Random.Range(0.9f, 1.1f), seed, source);

            // A ring of six nodes around the center gives the fire a known starting frontage.
            int startNodes = 6;
            for (int i = 0; i < startNodes; i++)
            {
                // Six directions 60° apart. With a 3 m step the ring sits 3 m out and neighbours
                // are 3 m apart, above AddNode's 2.1 m crowding limit.
                float angle = (360f / startNodes) * i;
                var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                var candidate = origin + dir * spacing;
                if (TryFindGround(candidate, out var grounded))
                {
                    candidate = grounded;
                }
                // Ring nodes get 0.85..1.15 of the configured life and seeds offset by 31 each.
                AddNode(candidate, life * UnityEngine.Random.Range(0.85f, 1.15f), seed + i * 31L, source);
            }
        }

        private void TrySpread(FireNode parent, Func<Vector3, bool> canSpread, Func<Vector3> windProvider)
        {
            // Counted before the chance roll, so "tries" includes rolls that fail.
            _cTries++;
            float spreadChance = Mathf.Clamp01(_config.SpreadChance.Value);
            // Most attempts can end here: a spread chance of 0.4 rejects about 60% of attempts.
            if (UnityEngine.Random.value > spreadChance)
            {
                return;
            }

            Vector3 wind = windProvider != null ? windProvider() : Vector3.forward;
            wind.y = 0f;
            // Calm wind becomes a random horizontal direction; if that is also near zero, forward.
            if (wind.sqrMagnitude < 0.001f)
            {
                wind = UnityEngine.Random.insideUnitSphere;
                wind.y = 0f;
            }
            wind = wind.sqrMagnitude < 0.001f ? Vector3.forward : wind.normalized;

            // Spread is radial around the ignition site, with a small downwind lean, so the front
            // stays a roughly circular line.
            float bias = Mathf.Clamp01(_config.DownwindBias.Value);
            // Growth direction is away from the node's ignition site, flattened.
            Vector3 outwards = parent.Position - parent.Source;
            outwards.y = 0f;
            // Nodes within 0.5 m of their source, plus a random 35% of the rest, pick a fully
            // random direction instead, which fills in the interior.
            bool centerNode = outwards.sqrMagnitude < 0.25f || UnityEngine.Random.value < 0.35f;
            if (centerNode)
            {
                outwards = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            }
            outwards.Normalize();
            // Outward steps fan out by up to ±55°.
            float jitter = centerNode ? 0f : UnityEngine.Random.Range(-55f, 55f);
            Vector3 dir = Quaternion.Euler(0f, jitter, 0f) * outwards;
            // The downwind lean is at most 35% of the angle toward the wind, at full bias.
            dir = Vector3.Slerp(dir, wind, bias * 0.35f).normalized;

            float stepMeters = Mathf.Max(1.5f, _config.SpreadStepMeters.Value);
            // Step length is 0.75..1.15 of the configured step (at least 1.5 m).
            Vector3 candidate = parent.Position + dir * UnityEngine.Random.Range(stepMeters * 0.75f, stepMeters * 1.15f);
            if (!TryFindGround(candidate, out var grounded))
            {
                _cNoGround++;
                return; // placing in mid-air would float a fire
            }
            if (canSpread != null && !canSpread(grounded))
            {
                _cBlocked++;
                return; // ground found, but the spread rule rejects this spot
            }

            // The child keeps the parent's Source, so the whole front keeps growing away from one
            // ignition site.
            AddNode(grounded, Mathf.Max(0.1f, _config.NodeLifeSeconds.Value) * UnityEngine.Random.Range(0.72f, 1.18f), Environment.TickCount, parent.Source);
        }

        private void ApplyPlayerDamage(bool wet, FloodWaterAdapter water)
        {
            // One interval covers all nodes; the player is hurt at most once per interval.
            if (Player.m_localPlayer == null || Time.unscaledTime < _nextPlayerDamageAt)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // The first node whose radius contains the player decides the tick; the rest are not
            // checked.
            for (int i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
                if (node == null) continue;
                float radius = Mathf.Max(node.Radius, node.TargetRadius);
                if ((player.transform.position - node.Position).sqrMagnitude <= radius * radius)
                {
                    // Set before the protection checks, so a protected player is also checked only
                    // once per interval.
                    _nextPlayerDamageAt = Time.unscaledTime + Mathf.Max(0.25f, _config.FireDamageIntervalSeconds.Value);

                    string protection = null;
                    // Reasons are checked in order: debug flight, god mode, Wet, then standing in
                    // known water.
                    if (player.IsDebugFlying())
                    {
                        // Valheim deliberately ignores every damage source while debug flying, so the
                        // fire would look broken while standing in it. Say why instead of silence.
                        protection = "you are debug-flying (Valheim ignores all damage while flying - press Z with debugmode on to stop)";
                    }
                    else if (player.InGodMode())
                    {
                        protection = "god mode is on (type god in F5 to turn it off)";
                    }
                    else if (wet)
                    {
                        protection = "you are Wet - wet players are protected from fire";
                    }
                    else if (water != null && water.IsPointUnderKnownWater(player.transform.position))
                    {
                        protection = "you are standing in water";
                    }

                    if (protection != null)
                    {
                        // The notice is throttled to once every 10 s, separately from the damage
                        // interval.
                        if (Time.unscaledTime >= _nextNoDamageNoticeAt)
                        {
                            _nextNoDamageNoticeAt = Time.unscaledTime + 10f;
                            _logger.LogInfo("[TheBrokenCycle] In the wildfire but taking no damage: " + protection + ".");
                            player.Message(MessageHud.MessageType.TopLeft, "Fire can't hurt you: " + protection, 0, null);
                        }
                        return;
                    }

                    var hit = new HitData();
                    // Pure fire damage with no push, pointed away from the node's center.
                    hit.m_damage.m_fire = Mathf.Max(0f, _config.PlayerFireDamagePerTick.Value);
                    hit.m_point = player.transform.position;
                    hit.m_dir = (player.transform.position - node.Position).normalized;
                    hit.m_pushForce = 0f;
                    hit.m_hitType = HitData.HitType.Undefined;
                    player.Damage(hit);
                    return;
                }
            }
        }

        private void ApplyEnemyDamage()
        {
            // Runs on its own timer, separate from player damage.
            if (Time.unscaledTime < _nextEnemyDamageAt || _nodes.Count == 0)
            {
                return;
            }

            _nextEnemyDamageAt = Time.unscaledTime + Mathf.Max(0.25f, _config.FireDamageIntervalSeconds.Value);

            List<Character> chars;
            try
            {
                // A failing character lookup skips this tick; the timer has already moved forward.
                chars = Character.GetAllCharacters();
            }
            catch
            {
                return;
            }
            if (chars == null)
            {
                return;
            }

            // Enemies take the same per-tick amount as the player.
            float damage = Mathf.Max(0f, _config.PlayerFireDamagePerTick.Value);
            for (int i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                // Players, including the local one, are left to ApplyPlayerDamage.
                if (c == null || c.IsPlayer() || c.IsDead()) continue;

                Vector3 pos = c.transform.position;
                for (int n = 0; n < _nodes.Count; n++)
                {
                    var node = _nodes[n];
                    if (node == null) continue;
                    float radius = Mathf.Max(node.Radius, node.TargetRadius);
                    if ((pos - node.Position).sqrMagnitude <= radius * radius)
                    {
                        var hit = new HitData();
                        hit.m_damage.m_fire = damage;
                        hit.m_point = pos;
                        hit.m_dir = (pos - node.Position).normalized;
                        hit.m_pushForce = 0f;
                        hit.m_hitType = HitData.HitType.Undefined;
                        c.Damage(hit);
                        // One hit per character per tick, even inside several overlapping nodes.
                        break;
                    }
                }
            }
        }

        // Tree-fall rate limit and the per-second spread counters reported in FrontSpeedStatus.
        private float _nextTreefallAllowedAt;
        /// <summary>
        /// Tree falls run only where the update was told it is authoritative.
        /// </summary>
        private bool _authoritative;
        /// <summary>
        /// Per-second spread counters, reported and reset by the speed controller.
        /// </summary>
        private int _cTries;
        private int _cNoGround;
        private int _cBlocked;
        private int _cWater;
        private int _cCrowded;
        private int _cAdded;

        private void MaybeTriggerTreefall(Vector3 point)
        {
            // Tree falls need both authority and the config switch.
            if (!_authoritative || !_config.EnableWildfireTreefall.Value)
            {
                return;
            }
            if (UnityEngine.Random.value > Mathf.Clamp01(_config.WildfireTreefallChance.Value))
            {
                return;
            }
            // Rate limit: 0.5 s after any attempt that passes the chance roll, 1.5 s after a tree
            // actually falls.
            if (Time.unscaledTime < _nextTreefallAllowedAt)
            {
                return;
            }
            _nextTreefallAllowedAt = Time.unscaledTime + 0.5f;
            try
            {
                float radius = Mathf.Max(3f, GetEffectiveNodeRadius());
                // All layers, triggers ignored; at most 16 colliders from the shared buffer.
                int count = Physics.OverlapSphereNonAlloc(point + Vector3.up * 1.5f, radius, _treefallOverlap, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    var col = _treefallOverlap[i];
                    if (col == null) continue;
                    // Walks up to the tree component; logs, stumps and saplings are rejected.
                    var tree = FindStandingTree(col);
                    if (tree == null) continue;

                    var treeGo = tree.gameObject;
                    Vector3 dir = treeGo.transform.position - point;
                    dir.y = 0f;
                    // The tree is pushed away from the fire; a tree centered on the point gets a
                    // random direction.
                    dir = dir.sqrMagnitude < 0.01f ? UnityEngine.Random.insideUnitSphere : dir.normalized;
                    var hit = new HitData();
                    hit.m_point = treeGo.transform.position + Vector3.up * 2.5f;
                    hit.m_dir = (dir + Vector3.down * 0.15f).normalized;
                    hit.m_pushForce = 30f;
                    // Very large chop damage so a single hit fells the tree, plus some fire
                    // damage.
                    hit.m_damage.m_chop = 10000f;
                    hit.m_damage.m_fire = 20f;
                    hit.m_hitType = HitData.HitType.Undefined;
                    long treefallStart = Stopwatch.GetTimestamp();
                    tree.Damage(hit);
                    long treefallTicks = Stopwatch.GetTimestamp() - treefallStart;
                    PerfTreefalls++;
                    if (treefallTicks > PerfTreefallMaxTicks) PerfTreefallMaxTicks = treefallTicks;
                    _nextTreefallAllowedAt = Time.unscaledTime + 1.5f;
                    // At most one tree falls per call.
                    break;
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Wildfire treefall failed: " + ex.Message);
                }
            }
        }

        private static TreeBase FindStandingTree(Collider col)
        {
            // Filters by lower-cased object name, so any tree whose name contains log, stump, stub
            // or sapling is never felled.
            if (col == null) return null;
            var tree = col.GetComponentInParent<TreeBase>();
            if (tree == null) return null;
            string n = tree.gameObject.name.ToLowerInvariant();
            if (n.Contains("log") || n.Contains("stump") || n.Contains("stub") || n.Contains("sapling"))
            {
                return null;
            }
            return tree;
        }

        private void AddNode(Vector3 point, float lifeSeconds, long seed, Vector3 source)
        {
            // Callers may pass points already grounded; grounding again keeps every node on
            // terrain.
            if (TryFindGround(point, out var grounded))
            {
                point = grounded;
            }

            // Never place fire over known water.
            if (_isOverWater != null && _isOverWater(point))
            {
                // Counted for the per-second spread stats.
                _cWater++;
                return;
            }

            float radius = GetEffectiveNodeRadius();
            // Crowding limit is 0.7 of the spread step, at least 1.4 m; with a 4 m step no node
            // may be placed within 2.8 m of another.
            float minSpacing = Mathf.Max(1.4f, Mathf.Max(1.5f, _config.SpreadStepMeters.Value) * 0.7f);
            // Checks every node, retiring ones included, on each placement.
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                if (n == null) continue;
                float d2 = (n.Position - point).sqrMagnitude;
                if (d2 < minSpacing * minSpacing)
                {
                    _cCrowded++;
                    return;
                }
            }
            _cAdded++;

            FireNode recycledNode = null;
            // At the cap the oldest node by creation time, retiring or not, gives way to the new
            // one.
            if (_nodes.Count >= GetEffectiveMaxNodes())
            {
                int oldest = -1;
                float oldestCreated = float.MaxValue;
                for (int i = 0; i < _nodes.Count; i++)
                {
                    if (_nodes[i] != null && _nodes[i].CreatedAt < oldestCreated)
                    {
                        oldestCreated = _nodes[i].CreatedAt;
                        oldest = i;
                    }
                }

                if (oldest < 0)
                {
                    // Every entry is null, so the new node is not placed.
                    return;
                }

                recycledNode = _nodes[oldest];
                _nodes.RemoveAt(oldest);
                // Keeps Update's backward loop aligned when the removed node sat below the one
                // currently spreading.
                if (oldest < _spreadingIndex) _spreadingIndex--;
                recycledNode.Removed = true;
                if (Time.unscaledTime >= _nextRecycleScorchAt)
                {
                    // Recycled nodes leave at most one scorch decal every 0.25 s.
                    _nextRecycleScorchAt = Time.unscaledTime + 0.25f;
                    CreateScorchMark(recycledNode.Position, recycledNode.TargetRadius);
                }
            }

            // New nodes start at 0.32 of the target radius (at least 0.35 m) and grow in Update.
            var node = new FireNode
            {
                Position = point,
                Radius = Mathf.Max(0.35f, radius * 0.32f),
                TargetRadius = radius,
                RemainingSeconds = lifeSeconds,
                CreatedAt = Time.unscaledTime,
                NextSpreadAt = Time.unscaledTime + GetEffectiveSpreadInterval() * UnityEngine.Random.Range(0.8f, 1.2f),
                FlickerSeed = UnityEngine.Random.Range(0f, 100f),
                HeightScale = UnityEngine.Random.Range(0.72f, 1.35f),
                SwaySeed = UnityEngine.Random.Range(0f, 100f),
                Source = source
            };
            if (recycledNode != null && recycledNode.Root != null && !recycledNode.UsesVanillaVfx)
            {
                // Cheap recycle: node churn each event costs a transform move instead of a full VFX build.
                TransferVisual(recycledNode, node);
                // Counted in the transfer perf counter.
                PerfTransfers++;
            }
            else
            {
                // A recycled node whose visual cannot be handed over is destroyed here.
                if (recycledNode != null) DestroyNode(recycledNode);
                // Visual-free node for now: it still burns (scars + damage) but costs no VFX build
                // until the update loop builds its visual within range.
                node.NeedsVisual = true;
                // The seed is kept for the deferred build.
                node.VisualSeed = seed;
            }

            // Appended at the end, above the index Update is walking.
            _nodes.Add(node);
            // Every placed node, new or recycled into, records a scar at its spawn point.
            RecordScar(point, radius);
            // May topple one nearby tree.
            MaybeTriggerTreefall(point);
        }

        // Move an existing node's cached VFX onto a new node at its world position instead of destroying
        // and rebuilding it - this keeps node-cap churn (every spread over the cap recycles) off
        // the expensive CreateNodeVisual path.
        private static void TransferVisual(FireNode from, FireNode to)
        {
            // The new node takes over the whole visual hierarchy, including the per-node ember
            // material, so ownership moves with it.
            to.Root = from.Root;
            to.Light = from.Light;
            to.Particles = from.Particles;
            to.SmokeParticles = from.SmokeParticles;
            to.SparkParticles = from.SparkParticles;
            to.EmberGustParticles = from.EmberGustParticles;
            to.HeatHazeParticles = from.HeatHazeParticles;
            to.FlameVisualRoot = from.FlameVisualRoot;
            to.UsesVanillaVfx = from.UsesVanillaVfx;
            to.EmberBed = from.EmberBed;
            to.EmberBedMaterial = from.EmberBedMaterial;
            // The culled flag follows the object, so its active state and the flag stay in step.
            to.Culled = from.Culled;
            // Null out the old node's refs so its Removed/early-return path can't destroy what we just moved.
            from.Root = null; from.Light = null; from.Particles = null; from.SmokeParticles = null;
            // The old node now holds nothing to destroy.
            from.SparkParticles = null; from.EmberGustParticles = null; from.HeatHazeParticles = null;
            from.FlameVisualRoot = null; from.EmberBed = null; from.EmberBedMaterial = null;
            // The visual jumps to the new spot.
            to.Root.transform.position = to.Position;
            if (to.FlameVisualRoot != null)
                to.FlameVisualRoot.localScale = Vector3.one * 0.35f; // the flame grows back in on the next updates
        }

        private void CreateNodeVisual(FireNode node, long seed)
        {
            // Any exception leaves the node without a visual, logged only when debug logging is
            // on.
            try
            {
                GameObject root = new GameObject("TheFloods_WildfireNode");
                root.transform.position = node.Position;

                GameObject vanilla = null;
                if (vanilla != null)
                {
                    try
                    {
                        float offset = Mathf.Max(0.6f, node.TargetRadius * 0.55f);
                        var offsets = new[]
                        {
                            Vector3.zero,
                            new Vector3(offset, 0f, 0f),
                            new Vector3(-offset * 0.5f, 0f, offset * 0.866f)
                        };
                        for (int i = 0; i < offsets.Length; i++)
                        {
                            var copy = UnityEngine.Object.Instantiate(vanilla, root.transform);
                            copy.transform.localPosition = offsets[i];
                            copy.transform.localRotation = Quaternion.identity;
                            copy.transform.localScale = Vector3.one * UnityEngine.Random.Range(1.4f, 2.2f);
                            StripNetworkingComponents(copy);
                        }

                        node.Root = root;
                        node.UsesVanillaVfx = true;
                        CreateEmberBed(root, node);
                        var smoke = CreateSmokeLayer(root, node);

                        var light = root.AddComponent<Light>();
                        light.type = LightType.Point;
                        light.color = new Color(1f, 0.42f, 0.12f, 1f);
                        light.range = Mathf.Max(4f, node.TargetRadius * 2.2f);
                        light.intensity = 1.1f;
                        node.Light = light;
                        node.SmokeParticles = smoke;
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (_config.DebugLogging.Value)
                        {
                            _logger.LogWarning("[TheFloods] Vanilla fire VFX failed, falling back: " + ex.Message);
                        }
                    }
                }

                // Every node gets an ember bed and flames.
                CreateEmberBed(root, node);
                CreateFlameLayer(root, node);
                bool fullFire = _config.FullFireEffects.Value;
                float flicker = node.FlickerSeed;
                // With full effects off, FlickerSeed picks one extra layer: below 34 smoke, 34..67
                // sparks, otherwise neither, roughly a third each.
                node.SmokeParticles = fullFire || flicker < 34f ? CreateSmokeLayer(root, node) : null;
                node.SparkParticles = fullFire || flicker >= 34f && flicker < 67f ? CreateSparkLayer(root, node) : null;
                // Ember gusts and heat haze only appear with full effects on.
                node.EmberGustParticles = fullFire ? CreateEmberGustLayer(root, node) : null;
                node.HeatHazeParticles = fullFire ? CreateHeatHazeSystem(root, node) : null;

                var fireLight = root.AddComponent<Light>();
                fireLight.type = LightType.Point;
                fireLight.color = new Color(1f, 0.5f, 0.16f, 1f);
                // Light range is at least 18 m, or 3.8 times the target radius; shadows stay off.
                fireLight.range = Mathf.Max(18f, node.TargetRadius * 3.8f);
                fireLight.intensity = 1.9f;
                fireLight.shadows = LightShadows.None;

                node.Root = root;
                node.Light = fireLight;
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheFloods] Wildfire fallback VFX failed: " + ex.Message);
                }
            }
        }

        private void CreateFlameLayer(GameObject root, FireNode node)
        {
            // Flames are always built by the procedural path.
            CreateProceduralFlames(root, node);
        }

        // Upward flame particles: a flipbook of flame art when a prefab flame texture is available,
        // otherwise stretched procedural flame strands.
        private void CreateProceduralFlames(GameObject root, FireNode node)
        {
            // Art-texture flames use a 3D-sized flipbook billboard; otherwise stretched strands
            // are used.
            bool hasArtTexture = _vfx.PrefabFlameTexture != null;
            var fireRoot = new GameObject("Flame");
            fireRoot.transform.SetParent(root.transform, false);
            var fire = fireRoot.AddComponent<ParticleSystem>();
            var main = fire.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            // Quad size tracks the node radius so the flame canopy covers the whole node disc.
            float flameSpan = Mathf.Clamp(GetEffectiveNodeRadius() * 1.6f, 4f, 12f);
            // With the art texture the quad is 0.95..1.35 of the span wide and 1..1.5 tall; a 5 m
            // node radius gives an 8 m span.
            if (hasArtTexture)
            {
                main.startSize3D = true;
                main.startSizeX = new ParticleSystem.MinMaxCurve(flameSpan * 0.95f, flameSpan * 1.35f);
                main.startSizeY = new ParticleSystem.MinMaxCurve(flameSpan * 1.00f, flameSpan * 1.50f);
                main.startSizeZ = new ParticleSystem.MinMaxCurve(1f, 1f);
            }
            else
            {
                main.startSize = new ParticleSystem.MinMaxCurve(flameSpan * 0.7f, flameSpan);
            }
            // Config multiplier on the start size, floored at 0.05.
            main.startSizeMultiplier = Mathf.Max(0.05f, _config.FlameIntensityMultiplier.Value);
            if (!hasArtTexture)
            {
                main.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            }
            main.startColor = hasArtTexture
                ? new ParticleSystem.MinMaxGradient(Color.white)
                : new ParticleSystem.MinMaxGradient(
                    new Color(1.0f, 0.2f, 0.035f, 0.75f),
                    new Color(1.0f, 0.82f, 0.24f, 0.68f));
            // At most 130 flame particles per node.
            main.maxParticles = 130;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = fire.emission;
            emission.rateOverTime = hasArtTexture ? new ParticleSystem.MinMaxCurve(24f, 38f) : new ParticleSystem.MinMaxCurve(28f, 40f);
            // Set again every frame by UpdateVisual, so this is only the starting value.
            emission.rateOverTimeMultiplier = Mathf.Max(0f, _config.FlameIntensityMultiplier.Value);

            if (hasArtTexture)
            {
                // 8x8 flipbook over each 0.8-1.5 s lifetime so the bed flickers internally instead of
                // reading as a sheet.
                var fsheet = fire.textureSheetAnimation;
                // The art texture is treated as an 8 × 8 flipbook played over each particle's
                // life.
                fsheet.enabled = true;
                fsheet.numTilesX = 8;
                fsheet.numTilesY = 8;
                fsheet.animation = ParticleSystemAnimationType.WholeSheet;
                fsheet.frameOverTime = new ParticleSystem.MinMaxCurve(
                    1.0f,
                    new AnimationCurve(new Keyframe[]
                    {
                        new Keyframe(0f, 0f),
                        new Keyframe(1f, 1f)
                    }));
                // Two passes over the sheet per particle lifetime.
                fsheet.cycleCount = 2;
                fsheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f);
            }

            var shape = fire.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Emitter radius is 0.55 of the node radius, at least 0.5 m.
            shape.radius = Mathf.Max(0.5f, GetEffectiveNodeRadius() * 0.55f);
            shape.angle = 5f;

            var color = fire.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                hasArtTexture
                    ? new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    }
                    : new[]
                    {
                        new GradientColorKey(new Color(1.0f, 0.95f, 0.7f), 0f),
                        new GradientColorKey(new Color(1.0f, 0.55f, 0.15f), 0.4f),
                        new GradientColorKey(new Color(0.85f, 0.2f, 0.05f), 0.8f),
                        new GradientColorKey(new Color(0.2f, 0.04f, 0.02f), 1f)
                    },
                hasArtTexture
                    ? new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.85f, 0.6f),
                        new GradientAlphaKey(0f, 1f)
                    }
                    : new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(0.85f, 0.2f),
                        new GradientAlphaKey(0.55f, 0.55f),
                        new GradientAlphaKey(0f, 1f)
                    }
            );
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var size = fire.sizeOverLifetime;
            size.enabled = true;
            // Flames swell to full size by 35% of their life and shrink to 0.35 at the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(0.35f, 1f),
                new Keyframe(1f, 0.35f)
            ));

            var velocity = fire.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Flames rise at 1.4..2.6 m/s; the XZ drift is rewritten by UpdateVisual from the
            // wind.
            velocity.y = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var particleRenderer = fireRoot.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                particleRenderer.material = GetFireMaterial();
                if (hasArtTexture)
                {
                    particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                }
                else
                {
                    // Procedural strands are stretched along their velocity.
                    particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                    particleRenderer.velocityScale = 0.18f;
                    particleRenderer.lengthScale = 2f;
                }
            }

            // UpdateVisual tilts and scales FlameVisualRoot to lean the flame into the wind.
            node.Particles = new[] { fire };
            node.FlameVisualRoot = fireRoot.transform;
        }

        private void CreateEmberBed(GameObject root, FireNode node)
        {
            // Off by config, or nothing to attach to.
            if (!_config.EmberBedEnabled.Value || root == null || node == null)
            {
                return;
            }

            GameObject prefab = _vfx.EmberBedPrefab;
            if (prefab != null)
            {
                try
                {
                    GameObject bed = UnityEngine.Object.Instantiate(prefab, root.transform);
                    bed.name = "TheFloods_EmberBed";
                    bed.transform.localPosition = new Vector3(0f, 0.04f, 0f);
                    bed.transform.localRotation = Quaternion.identity;
                    // Prefab scale is the ember-bed radius over 3, clamped 0.4..4.
                    float bedScale = Mathf.Clamp(GetEmberBedRadius() / 3f, 0.4f, 4f);
                    bed.transform.localScale = Vector3.one * bedScale;
                    StripNetworkingComponents(bed);

                    Renderer renderer = bed.GetComponentInChildren<Renderer>();
                    // The prefab's shader is swapped for the shared ember material if it fails the
                    // compatibility check.
                    EnsureRendererShaderCompatible(renderer, GetEmberBedMaterial());

                    // The prefab bed gets no EmberBedMaterial, so UpdateVisual does not animate
                    // its color.
                    node.EmberBed = bed;
                }
                catch (Exception ex)
                {
                    if (_config.DebugWildfireVfxLogging.Value)
                    {
                        _logger.LogWarning("[TheBrokenCycle] Ember bed prefab failed, falling back to procedural ember bed: " + ex.Message);
                    }
                    // A failing prefab falls back to the procedural quad.
                    CreateProceduralEmberBed(root, node);
                }
                return;
            }

            CreateProceduralEmberBed(root, node);
        }

        private void CreateProceduralEmberBed(GameObject root, FireNode node)
        {
            try
            {
                // A plain quad; its collider is removed so the bed blocks nothing.
                var bed = GameObject.CreatePrimitive(PrimitiveType.Quad);
                bed.name = "TheFloods_EmberBed";
                var collider = bed.GetComponent<Collider>();
                if (collider != null)
                {
                    UnityEngine.Object.Destroy(collider);
                }

                bed.transform.SetParent(root.transform, false);
                bed.transform.localPosition = new Vector3(0f, 0.04f, 0f);
                // Rotated 90° about X so the quad lies flat and faces up, 4 cm above the node.
                bed.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // The quad is twice the ember-bed radius across.
                float bedSize = GetEmberBedRadius() * 2f;
                bed.transform.localScale = new Vector3(bedSize, bedSize, 1f);

                var renderer = bed.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    // A material instance per node, so each bed flickers on its own; DestroyNode
                    // destroys it.
                    Material mat = new Material(GetEmberBedMaterial());
                    renderer.material = mat;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    node.EmberBedMaterial = mat;
                }

                node.EmberBed = bed;
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheFloods] Ember bed creation failed: " + ex.Message);
                }
            }
        }

        private ParticleSystem[] CreateSmokeLayer(GameObject root, FireNode node)
        {
            ParticleSystem particlesNode = CreateProceduralSmoke(root, node);
            var emission = particlesNode.emission;
            // Config multiplier on top of the 10..18 per second base rate.
            emission.rateOverTimeMultiplier = Mathf.Max(0f, _config.SmokeIntensityMultiplier.Value);
            return new[] { particlesNode };
        }

        private ParticleSystem CreateProceduralSmoke(GameObject root, FireNode node)
        {
            var smokeRoot = new GameObject("Smoke");
            smokeRoot.transform.SetParent(root.transform, false);
            // Smoke starts 0.65 m above the node.
            smokeRoot.transform.localPosition = Vector3.up * 0.65f;
            var smoke = smokeRoot.AddComponent<ParticleSystem>();
            var main = smoke.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.05f);
            // Puff size is 0.55 of the node radius, clamped 1.2..2.6 m, growing up to 1.7 times
            // that.
            float smokeSize = Mathf.Clamp(GetEffectiveNodeRadius() * 0.55f, 1.2f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(smokeSize, smokeSize * 1.7f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.1f, 0.085f, 0.075f, 0.3f), new Color(0.34f, 0.28f, 0.22f, 0.2f));
            // At most 70 smoke particles per node.
            main.maxParticles = 70;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = smoke.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(10f, 18f);

            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Emitter radius follows the ember bed, so smoke rises over the whole burning patch.
            shape.radius = Mathf.Max(0.9f, GetEmberBedRadius() * 0.58f);
            shape.angle = 18f;

            var color = smoke.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.1f, 0.095f, 0.085f), 0f),
                    new GradientColorKey(new Color(0.28f, 0.26f, 0.23f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.25f, 0.28f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f),
                new Keyframe(0.55f, 1f),
                new Keyframe(1f, 1.2f)
            ));

            var velocity = smoke.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Slow rise with a small random sideways spread; UpdateVisual replaces the XZ values
            // with wind drift.
            velocity.y = new ParticleSystem.MinMaxCurve(0.28f, 0.55f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);

            var particleRenderer = smokeRoot.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                particleRenderer.material = GetSmokeMaterial();
                particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            return smoke;
        }

        private ParticleSystem[] CreateSparkLayer(GameObject root, FireNode node)
        {
            var sparkRoot = new GameObject("Sparks");
            sparkRoot.transform.SetParent(root.transform, false);
            sparkRoot.transform.localPosition = Vector3.up * 0.15f;
            var sparks = sparkRoot.AddComponent<ParticleSystem>();
            var main = sparks.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.12f, 0.9f), new Color(1f, 0.85f, 0.35f, 0.75f));
            main.maxParticles = 40;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A little gravity pulls sparks back down.
            main.gravityModifier = 0.12f;

            var emission = sparks.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(4f, 10f);

            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Emitter radius is half the node radius, at least 0.6 m.
            shape.radius = Mathf.Max(0.6f, GetEffectiveNodeRadius() * 0.5f);
            shape.angle = 14f;

            var color = sparks.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.75f, 0.3f), 0f),
                    new GradientColorKey(new Color(0.6f, 0.15f, 0.03f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var velocity = sparks.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var particleRenderer = sparkRoot.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                particleRenderer.material = GetSparkMaterial();
                particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            // Starting multiplier only; UpdateWindDrivenLayer sets it again every update.
            emission.rateOverTimeMultiplier = Mathf.Max(0f, _config.SparkIntensityMultiplier.Value);
            return new[] { sparks };
        }

        private ParticleSystem[] CreateEmberGustLayer(GameObject root, FireNode node)
        {
            // Ember gusts exist only when a prefab is available.
            GameObject prefab = _vfx.EmberGustPrefab;
            if (prefab == null)
            {
                return null;
            }

            try
            {
                GameObject embers = UnityEngine.Object.Instantiate(prefab, root.transform);
                embers.name = "EmberGust";
                embers.transform.localPosition = Vector3.up * 0.25f;
                embers.transform.localRotation = Quaternion.identity;
                StripNetworkingComponents(embers);

                // Includes inactive children, so every system in the prefab gets the same
                // treatment.
                ParticleSystem[] systems = embers.GetComponentsInChildren<ParticleSystem>(true);
                if (systems.Length == 0)
                {
                    // A prefab without any particle system is thrown away.
                    UnityEngine.Object.Destroy(embers);
                    return null;
                }

                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystemRenderer renderer = systems[i].GetComponent<ParticleSystemRenderer>();
                    EnsureRendererShaderCompatible(renderer, GetSparkMaterial());
                    var main = systems[i].main;
                    // Each system is capped at 24 particles and driven by the spark multiplier.
                    main.maxParticles = Mathf.Min(main.maxParticles, 24);
                    var emission = systems[i].emission;
                    emission.rateOverTimeMultiplier = Mathf.Max(0f, _config.SparkIntensityMultiplier.Value);
                }

                return systems;
            }
            catch (Exception ex)
            {
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] EmberGust prefab failed: " + ex.Message);
                }
                return null;
            }
        }

        private bool EnsureRendererShaderCompatible(Renderer renderer, Material fallback)
        {
            // Returns true when the fallback was applied, false when the current material was kept
            // or nothing could be checked.
            if (renderer == null || fallback == null)
            {
                return false;
            }

            bool debug = _config.DebugWildfireVfxLogging.Value;
            try
            {
                // Reads the shared material, so the check itself creates no material instance.
                Material current = renderer.sharedMaterial;
                string shaderName = current != null && current.shader != null ? current.shader.name : "<null>";

                bool currentOk = current != null && current.shader != null && IsShaderCompatibleWithBuiltInPipeline(current.shader);

                if (!currentOk)
                {
                    // Assigning through material gives this renderer its own copy of the fallback.
                    renderer.material = fallback;
                    ResetVertexStreamsIfParticleRenderer(renderer);
                    if (debug)
                    {
                        _logger.LogInfo("[TheBrokenCycle] Swapped incompatible shader '" + shaderName + "' on '" + renderer.name + "' for procedural fallback.");
                    }
                    return true;
                }

                if (debug)
                {
                    _logger.LogInfo("[TheBrokenCycle] Kept shader '" + shaderName + "' on '" + renderer.name + "' (passed compatibility check).");
                }
                return false;
            }
            catch (Exception ex)
            {
                try
                {
                    // If the check threw, the fallback is forced; a second failure is ignored.
                    renderer.material = fallback;
                    ResetVertexStreamsIfParticleRenderer(renderer);
                    if (debug)
                    {
                        _logger.LogWarning("[TheBrokenCycle] Shader compatibility check threw for '" + renderer.name + "', forced fallback: " + ex.Message);
                    }
                }
                catch
                {
                }
                return true;
            }
        }

        private void ResetVertexStreamsIfParticleRenderer(Renderer renderer)
        {
            // Only particle renderers carry vertex streams.
            var particleRenderer = renderer as ParticleSystemRenderer;
            if (particleRenderer == null)
            {
                return;
            }

            try
            {
                // After a swap the renderer is reset to plain camera-facing billboards with the
                // reduced stream set and no instancing.
                particleRenderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>(SafeVertexStreams));
                particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                particleRenderer.alignment = ParticleSystemRenderSpace.View;
                particleRenderer.enableGPUInstancing = false;
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogInfo("[TheBrokenCycle] Normalized renderer '" + renderer.name + "': renderMode=" + particleRenderer.renderMode + " alignment=" + particleRenderer.alignment + " instancing=" + particleRenderer.enableGPUInstancing + " material=" + (particleRenderer.sharedMaterial != null ? particleRenderer.sharedMaterial.name : "<null>"));
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Renderer normalization failed for '" + renderer.name + "': " + ex.Message);
                }
            }
        }

        private static bool IsShaderCompatibleWithBuiltInPipeline(Shader shader)
        {
            // Unsupported shaders, and shaders whose names mark them as URP, HDRP or Shader Graph,
            // are rejected; anything else passes.
            if (shader == null || !shader.isSupported)
            {
                return false;
            }

            string name = shader.name;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name.IndexOf("Universal Render Pipeline", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (name.IndexOf("Shader Graphs", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (name.IndexOf("HDRP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (name.IndexOf("High Definition Render Pipeline", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return true;
        }

        private ParticleSystem CreateHeatHazeSystem(GameObject root, FireNode node)
        {
            // Faint, short-lived warm puffs 0.35 m above the node; alpha stays under about 0.06.
            var hazeRoot = new GameObject("HeatHaze");
            hazeRoot.transform.SetParent(root.transform, false);
            hazeRoot.transform.localPosition = Vector3.up * 0.35f;
            var haze = hazeRoot.AddComponent<ParticleSystem>();
            var main = haze.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.34f, 0.08f, 0.05f), new Color(1f, 0.72f, 0.3f, 0.03f));
            main.maxParticles = 30;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = haze.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(6f, 10f);

            var shape = haze.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Sized from this node's own target radius, not the config radius.
            shape.radius = Mathf.Max(0.6f, node.TargetRadius * 0.6f);
            shape.angle = 10f;

            var size = haze.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f),
                new Keyframe(0.5f, 1.05f),
                new Keyframe(1f, 1.15f)
            ));

            var color = haze.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.28f, 0.06f), 0f),
                    new GradientColorKey(new Color(1f, 0.68f, 0.26f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.06f, 0.2f),
                    new GradientAlphaKey(0.02f, 0.72f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var velocity = haze.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var particleRenderer = hazeRoot.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                particleRenderer.material = GetHeatHazeMaterial();
                particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            return haze;
        }

        private void UpdateVisual(FireNode node, float intensity, float windIntensity, bool suppressed, Vector3 wind)
        {
            if (node == null)
            {
                return;
            }

            // Wind strength clamped to 0..1 for the lean and sway math.
            float windT = Mathf.Clamp01(windIntensity);
            if (node.EmberBedMaterial != null)
            {
                // Perlin noise keyed by the node's seed gives a flicker in about 0.5..1.
                float flicker = 0.5f + 0.5f * Mathf.PerlinNoise(node.FlickerSeed, Time.unscaledTime * 1.7f);
                // Suppressed beds drop to a fixed 0.18 base opacity.
                float baseOpacity = suppressed ? 0.18f : Mathf.Clamp01(_config.EmberBedOpacity.Value);
                Color color = node.EmberBedMaterial.color;
                // Alpha, red and green rise with intensity; green is halved when suppressed,
                // giving a dimmer, redder bed.
                color.a = baseOpacity * Mathf.Lerp(0.7f, 1f, flicker) * Mathf.Lerp(0.6f, 1.1f, Mathf.Clamp01(intensity));
                color.r = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(intensity));
                color.g = Mathf.Lerp(0.10f, 0.30f, Mathf.Clamp01(intensity)) * (suppressed ? 0.5f : 1f);
                color.b = Mathf.Lerp(0.02f, 0.05f, Mathf.Clamp01(intensity));
                node.EmberBedMaterial.color = color;
            }

            if (node.Light != null)
            {
                // Light flicker is rolled each update, in 0.8..1.15.
                float flicker = UnityEngine.Random.Range(0.8f, 1.15f);
                node.Light.range = Mathf.Max(18f, node.TargetRadius * 3.8f);
                // Intensity is 1.9 (0.3 when suppressed), scaled 0.75..1.15 by fire intensity and
                // by the flicker.
                node.Light.intensity = (suppressed ? 0.3f : 1.9f) * Mathf.Lerp(0.75f, 1.15f, Mathf.Clamp01(intensity)) * flicker;
            }

            if (node.Particles != null)
            {
                float sqrDist = Player.m_localPlayer != null ? (Player.m_localPlayer.transform.position - node.Position).sqrMagnitude : 0f;
                float detailedRange = Mathf.Max(5f, _config.MaxDetailedFireDistance.Value);
                bool detailed = Player.m_localPlayer == null || sqrDist <= detailedRange * detailedRange;
                // Emission is 6% when suppressed, 35% beyond the detailed distance, 100% inside
                // it.
                float emissionFactor = suppressed ? 0.06f : detailed ? 1f : 0.35f;
                float multiplier = Mathf.Max(0f, _config.FlameIntensityMultiplier.Value);
                // Flames drift downwind at 0.12..0.42 m/s, rising with intensity.
                Vector3 windDrift = wind.sqrMagnitude < 0.001f ? Vector3.zero : wind.normalized * Mathf.Lerp(0.12f, 0.42f, Mathf.Clamp01(intensity));
                for (int i = 0; i < node.Particles.Length; i++)
                {
                    var particle = node.Particles[i];
                    if (particle == null)
                    {
                        continue;
                    }
                    var emission = particle.emission;
                    emission.rateOverTimeMultiplier = multiplier * emissionFactor;
                    var velocity = particle.velocityOverLifetime;
                    // XZ drift is only written when the vertical curve is a constant or
                    // two-constant type.
                    if (velocity.enabled && IsSafeToOverrideVelocityXZ(velocity))
                    {
                        velocity.x = new ParticleSystem.MinMaxCurve(windDrift.x * 0.55f, windDrift.x);
                        velocity.z = new ParticleSystem.MinMaxCurve(windDrift.z * 0.55f, windDrift.z);
                    }
                }
            }

            if (node.FlameVisualRoot != null)
            {
                // The flame canopy leans into the wind and sways while the emitter stays planted, and
                // breathes in height with the intensity.
                Vector3 windDir = wind.sqrMagnitude > 0.001f ? wind.normalized : Vector3.forward;
                // The tilt and sway only rotate the flame transform; the node root stays where it
                // is.
                float time = Time.unscaledTime;
                // Lean rises with intensity and wind; at full intensity and wind, tilt is 0.5 and
                // sway ±0.28, so the flame sits 22..78% of the way from vertical to downwind.
                float tilt = 0.1f + Mathf.Clamp01(intensity) * 0.18f + windT * 0.22f;
                float wave = 0.06f + windT * 0.22f;
                float sway = Mathf.Sin(time * (1.1f + windT * 1.6f) + node.SwaySeed) * wave;
                float morph = Mathf.Clamp01(tilt + sway);
                Quaternion targetRot = Quaternion.FromToRotation(
                    Vector3.up, Vector3.Slerp(Vector3.up, windDir, morph));
                // Height breathes ±14% around the node's height scale.
                float targetSeed = 1f + 0.14f * Mathf.Sin(time * 1.7f + node.FlickerSeed);
                // Suppressed flames shrink to 0.4; otherwise the target height is 0.85..1.6 with
                // intensity.
                float heightTarget = suppressed ? 0.4f : Mathf.Lerp(0.85f, 1.6f, Mathf.Clamp01(intensity));
                float targetHeight = Mathf.Max(0.4f, node.HeightScale) * targetSeed;
                var local = node.FlameVisualRoot.localScale;
                // Scale and rotation ease at 2.5 per second, so a recycled flame at 0.35 grows
                // back over about a second.
                float xzScale = Mathf.Lerp(local.x, heightTarget, Time.deltaTime * 2.5f);
                float yScale = Mathf.Lerp(local.y, heightTarget * targetHeight, Time.deltaTime * 2.5f);
                node.FlameVisualRoot.localScale = new Vector3(xzScale, yScale, xzScale);
                node.FlameVisualRoot.localRotation = Quaternion.Slerp(
                    node.FlameVisualRoot.localRotation, targetRot, Time.deltaTime * 2.5f);
            }

            if (node.SmokeParticles != null)
            {
                // Suppressed fires smoke 1.4 times more.
                float suppressMul = suppressed ? 1.4f : 1f;
                float multiplier = Mathf.Max(0f, _config.SmokeIntensityMultiplier.Value);
                // Calm wind falls back to forward drift.
                Vector3 smokeDrift = wind.sqrMagnitude < 0.001f ? Vector3.forward : wind.normalized;
                float smokeBoost = Mathf.Lerp(0.6f, 1.2f, Mathf.Clamp01(intensity));
                for (int i = 0; i < node.SmokeParticles.Length; i++)
                {
                    var smoke = node.SmokeParticles[i];
                    if (smoke == null)
                    {
                        continue;
                    }
                    var emission = smoke.emission;
                    emission.rateOverTimeMultiplier = multiplier * suppressMul;
                    var velocity = smoke.velocityOverLifetime;
                    if (velocity.enabled && IsSafeToOverrideVelocityXZ(velocity))
                    {
                        velocity.x = new ParticleSystem.MinMaxCurve(smokeDrift.x * 0.6f, smokeDrift.x * smokeBoost);
                        velocity.z = new ParticleSystem.MinMaxCurve(smokeDrift.z * 0.6f, smokeDrift.z * smokeBoost);
                    }
                }
            }

            if (node.HeatHazeParticles != null)
            {
                float sqrDist = Player.m_localPlayer != null ? (Player.m_localPlayer.transform.position - node.Position).sqrMagnitude : 0f;
                float detailedRange = Mathf.Max(8f, _config.MaxDetailedFireDistance.Value);
                bool detailed = Player.m_localPlayer == null || sqrDist <= detailedRange * detailedRange;
                var emission = node.HeatHazeParticles.emission;
                // Haze stops when suppressed and thins to 2..4 per second beyond the detailed
                // distance.
                emission.rateOverTime = suppressed ? new ParticleSystem.MinMaxCurve(0f) :
                    detailed ? new ParticleSystem.MinMaxCurve(6f, 10f) : new ParticleSystem.MinMaxCurve(2f, 4f);
                var velocity = node.HeatHazeParticles.velocityOverLifetime;
                if (velocity.enabled)
                {
                    // Haze drifts downwind at up to 0.35 m/s.
                    Vector3 hazeDrift = wind.sqrMagnitude < 0.001f ? Vector3.zero : wind.normalized * 0.35f;
                    velocity.x = new ParticleSystem.MinMaxCurve(hazeDrift.x * 0.45f, hazeDrift.x);
                    velocity.z = new ParticleSystem.MinMaxCurve(hazeDrift.z * 0.45f, hazeDrift.z);
                }
            }

            // Wind strength scales the spark layers 1..2.4 times; ember gusts get an extra 15%.
            float windBoost = Mathf.Lerp(1f, 2.4f, windT);
            UpdateWindDrivenLayer(node.SparkParticles, suppressed, wind, windBoost, node.Position);
            UpdateWindDrivenLayer(node.EmberGustParticles, suppressed, wind, windBoost * 1.15f, node.Position);
        }

        private void UpdateWindDrivenLayer(ParticleSystem[] particles, bool suppressed, Vector3 wind, float windBoost, Vector3 position)
        {
            if (particles == null || particles.Length == 0)
            {
                return;
            }

            // Without a player every node counts as detailed.
            float sqrDist = Player.m_localPlayer != null ? (Player.m_localPlayer.transform.position - position).sqrMagnitude : 0f;
            float detailedRange = Mathf.Max(6f, _config.MaxDetailedFireDistance.Value);
            bool detailed = Player.m_localPlayer == null || sqrDist <= detailedRange * detailedRange;
            // Sparks and ember gusts stop entirely when suppressed or beyond the detailed
            // distance.
            float windEmission = suppressed || !detailed ? 0f : Mathf.Max(0f, windBoost) * Mathf.Max(0f, _config.SparkIntensityMultiplier.Value);
            // Drift speed maps the boost over 2.4 onto 0.4..1.6 m/s; the ember-gust boost can pass
            // 2.4 and is clamped to the top speed.
            Vector3 drift = wind.sqrMagnitude < 0.001f ? Vector3.zero : wind.normalized * Mathf.Lerp(0.4f, 1.6f, Mathf.Clamp01(windBoost / Mathf.Max(0.001f, 2.4f)));
            for (int i = 0; i < particles.Length; i++)
            {
                var particle = particles[i];
                if (particle == null)
                {
                    continue;
                }
                var emission = particle.emission;
                emission.rateOverTimeMultiplier = windEmission;
                var velocity = particle.velocityOverLifetime;
                if (velocity.enabled && IsSafeToOverrideVelocityXZ(velocity))
                {
                    velocity.x = new ParticleSystem.MinMaxCurve(drift.x * 0.6f, drift.x);
                    velocity.z = new ParticleSystem.MinMaxCurve(drift.z * 0.6f, drift.z);
                }
            }
        }

        private static bool IsSafeToOverrideVelocityXZ(ParticleSystem.VelocityOverLifetimeModule velocity)
        {
            // XZ are only replaced with constant pairs when the prefab's vertical curve is already
            // a constant type, so curve-driven prefab motion is left alone.
            ParticleSystemCurveMode curveMode = velocity.y.mode;
            if (curveMode != ParticleSystemCurveMode.Constant && curveMode != ParticleSystemCurveMode.TwoConstants)
            {
                return false;
            }
            return true;
        }

        private void DestroyNode(FireNode node)
        {
            // Marks the node removed and destroys its own material and its visual root, children
            // included; removing it from _nodes is left to the caller, and the shared materials
            // are untouched.
            if (node != null)
            {
                node.Removed = true;
                if (node.EmberBedMaterial != null)
                {
                    UnityEngine.Object.Destroy(node.EmberBedMaterial);
                    node.EmberBedMaterial = null;
                }
                if (node.Root != null)
                {
                    UnityEngine.Object.Destroy(node.Root);
                }
            }
        }

        private void BurnOutNode(FireNode node)
        {
            // Natural burnout leaves a scorch decal before the visual goes.
            if (node != null)
            {
                CreateScorchMark(node.Position, node.TargetRadius);
            }
            DestroyNode(node);
        }

        private void UpdateFireLightBudget()
        {
            // Between 1 and 64 lights may be on at once.
            int maxLights = Mathf.Clamp(_config.MaxActiveFireLights.Value, 1, 64);
            Vector3 playerPosition = Player.m_localPlayer == null ? Vector3.zero : Player.m_localPlayer.transform.position;
            _lightCandidateIndices.Clear();
            for (int i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
                if (node == null || node.Light == null) continue;
                // Within 75 m (or with no player) a light is a candidate; beyond that it is
                // switched off at once.
                if (Player.m_localPlayer == null || (playerPosition - node.Position).sqrMagnitude <= LightLodDistance * LightLodDistance)
                    _lightCandidateIndices.Add(i);
                else
                    node.Light.enabled = false;
            }
            if (Player.m_localPlayer != null)
            {
                // Nearest first; without a player the candidates stay in node order.
                _lightCandidateIndices.Sort(delegate(int a, int b)
                {
                    return (playerPosition - _nodes[a].Position).sqrMagnitude.CompareTo((playerPosition - _nodes[b].Position).sqrMagnitude);
                });
            }
            for (int i = 0; i < _lightCandidateIndices.Count; i++)
                _nodes[_lightCandidateIndices[i]].Light.enabled = i < maxLights;
        }

        // ---- accelerated + self-correcting front speed (WildfireAcceleration / CorrectSpeed) ----
        internal float GetTargetFrontSpeed()
        {
            // The front's target speed follows the local player's run speed, scaled by the config multiplier.
            float baseline = 7f;
            // The baseline is the player's run speed when above 0.5, otherwise 7 m/s, clamped
            // 3..20, times the multiplier clamped 0.1..5.
            var player = Player.m_localPlayer;
            if (player != null && player.m_runSpeed > 0.5f) baseline = player.m_runSpeed;
            baseline = Mathf.Clamp(baseline, 3f, 20f);
            return baseline * Mathf.Clamp(_config.FireFrontSpeedMultiplier.Value, 0.1f, 5f);
        }

        private float GetEffectiveSpreadInterval()
        {
            // Interval = 0.8 × step / target speed / gain, clamped 0.05..5 s. A 4 m step at 7 m/s
            // with gain 1 gives about 0.46 s.
            float step = Mathf.Max(1.5f, _config.SpreadStepMeters.Value);
            float target = Mathf.Max(0.1f, GetTargetFrontSpeed());
            return Mathf.Clamp(0.8f * step / target / Mathf.Max(0.1f, _speedGain), 0.05f, 5f);
        }

        // Spot fires reuse the front-speed multiplier so both knobs accelerate/slow spread together.
        private float GetEffectiveSpotFireInterval()
        {
            // A 30 s interval with a multiplier of 2 gives 15 s; never below 0.3 s.
            float speed = Mathf.Max(0.1f, _config.FireFrontSpeedMultiplier.Value);
            return Mathf.Max(0.3f, _config.SpotFireIntervalSeconds.Value / speed);
        }

        private void UpdateFrontSpeedController(bool spreadAllowed)
        {
            // One sample per second.
            if (Time.unscaledTime < _nextSpeedSampleAt)
            {
                return;
            }
            // The first sample assumes one second.
            float dt = _lastSpeedSampleAt > 0f ? Time.unscaledTime - _lastSpeedSampleAt : 1f;
            _lastSpeedSampleAt = Time.unscaledTime;
            _nextSpeedSampleAt = Time.unscaledTime + 1f;
            // The stats string covers exactly the last second, because the counters are reset
            // right after it is built.
            _spreadStats =
                " spread/s: tries=" + _cTries + " placed=" + _cAdded
                + " noGround=" + _cNoGround + " blocked=" + _cBlocked
                + " water=" + _cWater + " crowded=" + _cCrowded;
            _cTries = 0; _cAdded = 0; _cNoGround = 0; _cBlocked = 0; _cWater = 0; _cCrowded = 0;

            // With spread off or under 12 nodes there is no meaningful front; the measurement
            // restarts from scratch.
            if (!spreadAllowed || _nodes.Count < 12)
            {
                _lastFrontRadius = -1f;
                _frontSpeedSmoothed = 0f;
                return;
            }

            // Radius of the actual advancing front, not per-node borders: the 90th-percentile node
            // distance from the ignition positions. The outer arc consists of fresh nodes, so the
            // percentile moves at the true advance speed and ignores interior-node churn.
            _frontDistances.Clear();
            for (int i = 0; i < _nodes.Count; i++)
            {
                if (_nodes[i] != null)
                {
                    var flat = _nodes[i].Position - _nodes[i].Source;
                    flat.y = 0f;
                    _frontDistances.Add(flat.magnitude);
                }
            }
            if (_frontDistances.Count == 0)
            {
                return;
            }
            _frontDistances.Sort();
            // Index floor(0.9 × n); with 200 nodes it is entry 180 of the sorted distances.
            float frontRadius = _frontDistances[Mathf.Clamp(
                Mathf.FloorToInt(_frontDistances.Count * 0.9f), 0, _frontDistances.Count - 1)];
            _frontRadius = frontRadius;
            // A speed is only measured when a previous sample exists and at least 0.2 s have
            // passed.
            if (_lastFrontRadius >= 0f && dt > 0.2f)
            {
                float measured = (frontRadius - _lastFrontRadius) / dt;
                // Each measurement moves the smoothed speed 30% of the way.
                _frontSpeedSmoothed = Mathf.Lerp(_frontSpeedSmoothed, measured, 0.3f);
                // Adjust only while the node count is near the cap.
                if (_frontSpeedSmoothed > 0.5f && _nodes.Count >= Mathf.FloorToInt(GetEffectiveMaxNodes() * 0.9f))
                {
                    // Gain moves by correction^0.35, limited to ×0.85..×1.18 per second and to
                    // 0.5..2.5 overall. A 10 m/s front against a 7 m/s target gives 0.7^0.35 ≈
                    // 0.88, slowing spread.
                    float correction = GetTargetFrontSpeed() / _frontSpeedSmoothed;
                    _speedGain = Mathf.Clamp(_speedGain * Mathf.Clamp(Mathf.Pow(correction, 0.35f), 0.85f, 1.18f), 0.5f, 2.5f);
                }
            }
            _lastFrontRadius = frontRadius;
        }

        internal string FrontSpeedStatus
        {
            get
            {
                // Nothing to report without nodes.
                if (_nodes.Count == 0)
                {
                    return string.Empty;
                }

                return " fireFront=" + _frontRadius.ToString("0", CultureInfo.InvariantCulture) + "m"
                    + " frontSpeed=" + _frontSpeedSmoothed.ToString("0.0", CultureInfo.InvariantCulture)
                    + "m/s target=" + GetTargetFrontSpeed().ToString("0.0", CultureInfo.InvariantCulture)
                    + "m/s gain=" + _speedGain.ToString("0.00", CultureInfo.InvariantCulture)
                    + _spreadStats;
            }
        }
        /// <summary>
        /// Scratch list of _nodes indices, valid only inside UpdateFireLightBudget.
        /// </summary>
        private readonly List<int> _lightCandidateIndices = new List<int>();

        private int GetEffectiveMaxNodes()
        {
            // Per-site cap of 20..700 times the number of start sites (1..3); a cap of 250 with
            // three sites allows 750 nodes.
            int maxNodes = Mathf.Clamp(_config.MaxFireNodes.Value, 20, 700);
            return maxNodes * Mathf.Clamp(_config.WildfireStartLocations.Value, 1, 3);
        }

        private float GetEffectiveNodeRadius()
        {
            // Config radius × 1.25, clamped 3.2..9 m; a setting of 4 gives 5 m.
            return Mathf.Clamp(_config.NodeRadius.Value * 1.25f, 3.2f, 9f);
        }

        private float GetEmberBedRadius()
        {
            // Spread step clamped 2.75..5 m, times the multiplier, clamped to a 2..6 m radius; a 4
            // m step with 1.2 gives 4.8 m.
            float spacing = Mathf.Clamp(Mathf.Max(2.75f, _config.SpreadStepMeters.Value), 2.75f, 5f);
            return Mathf.Clamp(spacing * Mathf.Max(0.1f, _config.EmberBedRadiusMultiplier.Value), 2f, 6f);
        }

        // Charred disc where a node burns out or is recycled over the node cap; it lasts 90-150 s
        // and at most 60 exist at once.
        private void CreateScorchMark(Vector3 position, float radius)
        {
            try
            {
                // Oldest decals are destroyed first to keep the count under 60.
                while (_scorchMarks.Count >= 60)
                {
                    DestroyScorch(_scorchMarks[0]);
                    _scorchMarks.RemoveAt(0);
                }

                var disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
                disc.name = "TheFloods_ScorchMark";
                // Raised 3.5 cm above the point and given a random yaw so neighbouring marks do
                // not line up.
                disc.transform.position = position + Vector3.up * 0.035f;
                disc.transform.rotation = Quaternion.Euler(90f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Width is 1.7..2.6 times the radius, at least 1.8 m.
                float width = Mathf.Max(1.8f, radius * UnityEngine.Random.Range(1.7f, 2.6f));
                disc.transform.localScale = new Vector3(width, width, 1f);
                var collider = disc.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
                var meshRenderer = disc.GetComponent<MeshRenderer>();
                if (meshRenderer != null) meshRenderer.material = GetScorchMaterial();
                // Each mark lasts a random 90..150 s.
                _scorchMarks.Add(new ScorchMark { Root = disc, EndsAt = Time.unscaledTime + UnityEngine.Random.Range(90f, 150f) });
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheFloods] Scorch mark failed: " + ex.Message);
                }
            }
        }

        private void UpdateScorchMarks()
        {
            for (int i = _scorchMarks.Count - 1; i >= 0; i--)
            {
                var mark = _scorchMarks[i];
                // Marks whose object is already gone are dropped as well as expired ones.
                if (mark == null || mark.Root == null || Time.unscaledTime >= mark.EndsAt)
                {
                    DestroyScorch(mark);
                    _scorchMarks.RemoveAt(i);
                }
            }
        }

        private void DestroyScorch(ScorchMark mark)
        {
            if (mark != null && mark.Root != null)
            {
                UnityEngine.Object.Destroy(mark.Root);
            }
        }

        private Material GetFireMaterial()
        {
            // Built once and shared by every flame system.
            if (_fireMaterial != null)
            {
                return _fireMaterial;
            }

            // Shader fallback chain, first one found wins.
            Shader shader = Shader.Find("Custom/LitParticles");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            _fireMaterial = new Material(shader);
            Texture prefabFlame = _vfx.PrefabFlameTexture;
            Texture2D artFlame = _vfx.SelectFlameTexture();
            // Texture order: prefab flame, then art flame, then the procedural flame texture.
            _fireMaterial.mainTexture = prefabFlame != null ? prefabFlame : (artFlame != null ? artFlame : GetFlameTexture());
            if (prefabFlame != null)
            {
                // The art is already emissive flame; blend it normally rather than additively.
                _fireMaterial.color = new Color(1f, 0.5f, 0.12f, 1f);
                // The prefab texture is tinted orange and alpha-blended; the other textures are
                // blended additively.
                ConfigureBlend(_fireMaterial, false);
            }
            else
            {
                _fireMaterial.color = new Color(1f, 0.7f, 0.35f, 0.85f);
                ConfigureBlend(_fireMaterial, true);
            }
            return _fireMaterial;
        }

        private Material GetEmberBedMaterial()
        {
            // The alpha from config is read only when this shared material is built; per-node
            // instances then get their color from UpdateVisual.
            if (_emberBedMaterialShared != null)
            {
                return _emberBedMaterialShared;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            _emberBedMaterialShared = new Material(shader);
            Texture2D artGlow = _vfx.SelectEmberGlowTexture();
            _emberBedMaterialShared.mainTexture = artGlow != null ? artGlow : GetSoftParticleTexture();
            _emberBedMaterialShared.color = new Color(0.85f, 0.22f, 0.04f, Mathf.Clamp01(_config.EmberBedOpacity.Value));
            ConfigureBlend(_emberBedMaterialShared, false);
            return _emberBedMaterialShared;
        }

        private Material GetSparkMaterial()
        {
            if (_sparkMaterial != null)
            {
                return _sparkMaterial;
            }

            // Shared by sparks, air embers and swapped ember-gust renderers; blended additively.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            _sparkMaterial = new Material(shader);
            Texture prefabSpark = _vfx.PrefabSparkTexture;
            Texture2D artSpark = _vfx.SelectSparkTexture();
            _sparkMaterial.mainTexture = prefabSpark != null ? prefabSpark : (artSpark != null ? artSpark : GetSoftParticleTexture());
            _sparkMaterial.color = new Color(1f, 0.55f, 0.18f, 0.95f);
            ConfigureBlend(_sparkMaterial, true);
            return _sparkMaterial;
        }

        private static GameObject _cachedVanillaFireVfx;
        private static bool _vanillaFireSearched;

        /// <summary>
        /// The search flag is set before the lookup, so the search runs at most once per process
        /// and later calls return the cached result.
        /// </summary>
        private static GameObject TryGetVanillaFireVfx()
        {
            if (_vanillaFireSearched)
            {
                return _cachedVanillaFireVfx;
            }
            _vanillaFireSearched = true;
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null)
                {
                    return null;
                }
                string[] probes = new[] { "vfx_FirePit", "vfx_firepit", "vfx_fire", "fx_fire_torch", "vfx_brazierceiling_fire", "vfx_brazierfloor_fire", "vfx_groundtorch_fire" };
                for (int i = 0; i < probes.Length; i++)
                {
                    var prefab = scene.GetPrefab(probes[i]);
                    if (prefab != null)
                    {
                        _cachedVanillaFireVfx = prefab;
                        return prefab;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static void StripNetworkingComponents(GameObject go)
        {
            // Component types are resolved by name, and types that are not found are skipped;
            // matching components on the object and all its children are destroyed, and any error
            // is ignored.
            if (go == null)
            {
                return;
            }
            try
            {
                Type[] removable = new[]
                {
                    AccessTools.TypeByName("ZNetView"),
                    AccessTools.TypeByName("ZSyncTransform"),
                    AccessTools.TypeByName("Piece"),
                    AccessTools.TypeByName("WearNTear"),
                    AccessTools.TypeByName("Fireplace"),
                    AccessTools.TypeByName("EffectArea")
                };
                for (int i = 0; i < removable.Length; i++)
                {
                    var type = removable[i];
                    if (type == null)
                    {
                        continue;
                    }
                    var comps = go.GetComponentsInChildren(type, true);
                    for (int j = 0; j < comps.Length; j++)
                    {
                        if (comps[j] != null) UnityEngine.Object.Destroy(comps[j]);
                    }
                }
            }
            catch
            {
            }
        }

        private Material GetSmokeMaterial()
        {
            // Shared by node smoke, plumes and falling ash.
            if (_smokeMaterial != null)
            {
                return _smokeMaterial;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            _smokeMaterial = new Material(shader);

            // Prefab smoke texture first, then the art texture, then the procedural soft blob.
            Texture prefabSmoke = _vfx.PrefabSmokeTexture;
            Texture2D artSmoke = _vfx.SelectSmokeTexture();
            Texture baseTex = prefabSmoke != null ? prefabSmoke : (artSmoke != null ? artSmoke : GetSoftParticleTexture());
            _smokeMaterial.mainTexture = baseTex;
            _smokeMaterial.color = new Color(0.25f, 0.23f, 0.2f, 0.24f);
            ConfigureBlend(_smokeMaterial, false);
            return _smokeMaterial;
        }

        private Material GetHeatHazeMaterial()
        {
            // Faint orange tint over the soft blob, alpha-blended.
            if (_heatHazeMaterial != null)
            {
                return _heatHazeMaterial;
            }

            Shader shader = Shader.Find("Custom/LitParticles");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            _heatHazeMaterial = new Material(shader);
            _heatHazeMaterial.mainTexture = GetSoftParticleTexture();
            _heatHazeMaterial.color = new Color(1f, 0.42f, 0.12f, 0.08f);
            ConfigureBlend(_heatHazeMaterial, false);
            return _heatHazeMaterial;
        }

        private Material GetScorchMaterial()
        {
            // Near-black tint at 34% alpha, alpha-blended over the ground.
            if (_scorchMaterial != null)
            {
                return _scorchMaterial;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            _scorchMaterial = new Material(shader);
            Texture2D artAsh = _vfx.SelectAshTexture();
            _scorchMaterial.mainTexture = artAsh != null ? artAsh : GetSoftParticleTexture();
            _scorchMaterial.color = new Color(0.025f, 0.02f, 0.016f, 0.34f);
            ConfigureBlend(_scorchMaterial, false);
            return _scorchMaterial;
        }


        private Texture2D GetSoftParticleTexture()
        {
            // Built once and shared by several materials as a fallback texture.
            if (_softParticleTexture != null)
            {
                return _softParticleTexture;
            }

            // Single soft blob; the flame body shape comes from geometry + color-over-lifetime, not texture UVs.
            _softParticleTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Each pixel's alpha falls off linearly from the 31.5 px center to zero at 30.72 px,
            // then passes through a smoothstep.
            _softParticleTexture.wrapMode = TextureWrapMode.Clamp;
            _softParticleTexture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; ++y)
            {
                for (int x = 0; x < 64; ++x)
                {
                    float dx = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f));
                    float alpha = Mathf.Clamp01(1f - (dx / 30.72f));
                    alpha = Mathf.SmoothStep(0f, 1f, alpha);
                    _softParticleTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Apply with makeNoLongerReadable frees the CPU-side pixel copy once the texture is
            // uploaded.
            _softParticleTexture.Apply(false, true);
            return _softParticleTexture;
        }

        private Texture2D GetFlameTexture()
        {
            if (_flameTexture != null)
            {
                return _flameTexture;
            }

            // Flame silhouette: wide root tapering to a thin tip, faint lengthwise streaks so particles
            // read as flame strands, soft noisy edges. Stays additive-friendly (alpha falloff).
            _flameTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // The half-width narrows from 0.46 at the root to 0.04 at the tip along a 0.65 power
            // curve.
            _flameTexture.wrapMode = TextureWrapMode.Clamp;
            _flameTexture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; ++y)
            {
                float v = y / 63f;
                // Flame is widest at the root then tapers to a thin tip.
                float flare = Mathf.Lerp(0.46f, 0.04f, Mathf.Pow(v, 0.65f));
                for (int x = 0; x < 64; ++x)
                {
                    float u = x / 63f - 0.5f;
                    float side = Mathf.Clamp01(1f - Mathf.Abs(u) / flare);
                    // Taper the root and tip so strands don't read as uniformly boxy.
                    float tip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / 0.12f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - v) / 0.5f));
                    // Faint lengthwise streaks from noise so individual particles read as flame strands.
                    float streak = Mathf.PerlinNoise(x * 0.12f, y * 0.12f) * 0.35f + 0.65f;
                    // Alpha combines the side falloff, the root and tip tapers, and a 0.65..1
                    // Perlin streak.
                    float alpha = Mathf.SmoothStep(0f, 1f, side) * tip * streak;
                    _flameTexture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
                }
            }
            _flameTexture.Apply(false, true);
            return _flameTexture;
        }

        private static void ConfigureBlend(Material material, bool additive)
        {
            // Sets the blend properties only on shaders that have them: additive uses One as the
            // destination factor, otherwise OneMinusSrcAlpha. Depth writes are off and the
            // material goes in queue 3000.
            if (material == null)
            {
                return;
            }

            TrySetInt(material, "_SrcMode", (int)BlendMode.SrcAlpha);
            TrySetInt(material, "_DstMode", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            TrySetInt(material, "_ZWrite", 0);
            TrySetInt(material, "_Mode", additive ? 2 : 3);
            material.renderQueue = 3000;
        }

        private static void TrySetInt(Material material, string property, int value)
        {
            // Missing properties are skipped and any error is ignored.
            try
            {
                if (material.HasProperty(property))
                {
                    material.SetInt(property, value);
                }
            }
            catch
            {
            }
        }

        // Shared candidate->terrain resolver for the ignition path and every spread step (fire edges
        // and spot fires alike), so nodes never float in mid-air across terrain changes.
        private static int s_terrainMask = -1;

        internal static bool TryFindGround(Vector3 candidate, out Vector3 grounded)
        {
            grounded = candidate;
            try
            {
                // The terrain layer mask is looked up once and cached.
                if (s_terrainMask == -1)
                {
                    s_terrainMask = LayerMask.GetMask("terrain");
                }
                RaycastHit hit;
                // Casts down from 6000 m over up to 10000 m against the terrain layer only, so
                // trees and buildings never become fire ground.
                Vector3 origin = new Vector3(candidate.x, 6000f, candidate.z);
                if (s_terrainMask != 0 && Physics.Raycast(origin, Vector3.down, out hit, 10000f, s_terrainMask, QueryTriggerInteraction.Ignore))
                {
                    grounded = hit.point;
                    return true;
                }

                // Without a terrain hit, the world generator's height is used, which also returns
                // true where terrain is not loaded.
                var worldGen = WorldGenerator.instance;
                if (worldGen != null)
                {
                    grounded = new Vector3(candidate.x, worldGen.GetHeight(candidate.x, candidate.z), candidate.z);
                    return true;
                }
            }
            catch
            {
            }
            // False only when neither source is available or a call throws; grounded then holds
            // the unchanged candidate.
            return false;
        }
    }
}
