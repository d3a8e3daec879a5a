/*
 * Draws lightning bolts as line renderers, asks the visuals for a flash, and plays delayed
 * thunder, either on its own timer during the storm or when handed a strike payload. UpdateAmbient
 * is the per-frame entry: it first animates and expires live bolts and fires due thunder, then may
 * spawn an ambient strike near the local player. Both UpdateAmbient and RenderStrike go through
 * SpawnBolt, which builds a jagged main channel plus forks, and ScheduleThunder, which queues
 * sound delayed by distance over the speed of sound. Materials and the soft texture are built
 * lazily once, shared by all bolts, and released in Dispose.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TheFloods
{
    // Lightning: ambient strikes during the flood's peak stages, rendered strikes, the local
    // flash, the thunder, and the bolt itself.
    //
    // The bolt is drawn from code; the thunder comes from prefabs the game ships with.
    internal sealed class FloodLightningSystem
    {
        /// <summary>
        /// State of one spawned bolt. Its root object owns every line renderer and the point light,
        /// so destroying Root removes the whole bolt. The timing and colour fields drive the fade
        /// in UpdateBolts.
        /// </summary>
        private sealed class ActiveBolt
        {
            internal GameObject Root;
            internal Light Light;
            /// <summary>
            /// CreatedAt and EndsAt are unscaled-time stamps. UpdateBolts maps the time between
            /// them onto 0..1 to fade the bolt, and removes the bolt once EndsAt passes.
            /// </summary>
            internal float CreatedAt;
            internal float EndsAt;
            /// <summary>
            /// Phase offset for the late flicker, taken from the seed's last three digits times
            /// 0.001, so bolts spawned together do not blink in step.
            /// </summary>
            internal float Seed;
            internal float NextFlickerAt;
            internal int FlickerCount;
            internal bool DirectHit;
            /// <summary>
            /// Clamped to 0..1 at spawn; it scales the light's intensity during the fade.
            /// </summary>
            internal float Strength;
            internal Color GlowColour;
            internal Color CoreColour;
            /// <summary>
            /// Each segment added by AddBoltSegment appends one core and one glow renderer here, so
            /// forks are recoloured along with the main channel.
            /// </summary>
            internal List<LineRenderer> CoreLines = new List<LineRenderer>();
            internal List<LineRenderer> GlowLines = new List<LineRenderer>();
        }

        /// <summary>
        /// A thunder sound waiting out its sound-travel delay. Distance is kept so playback can
        /// scale volume without recomputing it.
        /// </summary>
        private sealed class PendingThunder
        {
            internal Vector3 Position;
            internal float PlayAt;
            internal float Distance;
            internal bool DirectHit;
        }

        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        private readonly FloodVisuals _visuals;
        /// <summary>
        /// Live bolts in spawn order. SpawnBolt keeps at most three by destroying from the front,
        /// so the oldest goes first.
        /// </summary>
        private readonly List<ActiveBolt> _bolts = new List<ActiveBolt>();
        /// <summary>
        /// Unordered queue; UpdatePendingThunder plays and removes any entry whose PlayAt has
        /// passed.
        /// </summary>
        private readonly List<PendingThunder> _pendingThunder = new List<PendingThunder>();
        private Material _boltCoreMaterial;
        private Material _boltGlowMaterial;
        private Texture2D _softBoltTexture;
        /// <summary>
        /// Unscaled time before which no ambient bolt may spawn. Because it starts at zero, the
        /// first eligible frame spawns one at once.
        /// </summary>
        private float _nextAmbientAt;

        internal FloodLightningSystem(ManualLogSource logger, FloodConfig config, FloodVisuals visuals)
        {
            _logger = logger;
            _config = config;
            _visuals = visuals;
        }

        /// <summary>
        /// Must be called every frame even while lightning is off. The bolt fade and the thunder
        /// queue advance here before any setting or phase check can return early.
        /// </summary>
        internal void UpdateAmbient(FloodState state, float stormStrength)
        {
            UpdateBolts();
            UpdatePendingThunder();

            if (!_config.EnableLightningStrikes.Value || !_config.EnableAmbientBolts.Value)
            {
                return;
            }

            // Ambient bolts need a storm at least a quarter strong, a phase past Dormant and Omen,
            // and a local player to centre on.
            if (state == null || state.Phase == FloodPhase.Dormant || state.Phase == FloodPhase.Omen || stormStrength < 0.25f || Player.m_localPlayer == null)
            {
                return;
            }

            if (Time.unscaledTime < _nextAmbientAt)
            {
                return;
            }

            // The rate scales with storm strength, and the interval is jittered by ±45%. For
            // example, 6 per minute at strength 0.5 gives 3 per minute, a 20 s interval, and a
            // next bolt 11 to 29 s later. The 0.1 floor and the 4..90 s clamp keep the interval
            // finite and bounded.
            float ratePerMinute = Mathf.Max(0.1f, _config.AmbientBoltsPerMinuteAtPeak.Value) * Mathf.Clamp01(stormStrength);
            float interval = Mathf.Clamp(60f / ratePerMinute, 4f, 90f);
            _nextAmbientAt = Time.unscaledTime + UnityEngine.Random.Range(interval * 0.55f, interval * 1.45f);

            Vector3 impact = PickAmbientPoint(Player.m_localPlayer.transform.position);
            // A random int seed drives the bolt's shape and colour; SpawnBolt replaces a zero seed
            // with the tick count.
            SpawnBolt(impact, stormStrength, false, UnityEngine.Random.Range(int.MinValue, int.MaxValue));

            float distance = Vector3.Distance(Player.m_localPlayer.transform.position, impact);
            // Fades linearly to zero at 180 m. The flash is then scaled by strength between 0.04
            // and 0.20 and cut to as little as 45% for far bolts; for example, strength 1 at 90 m
            // gives 0.20 × 0.725 = 0.145 for 0.12 s.
            float distanceFade = Mathf.Clamp01(1f - distance / 180f);
            _visuals.TriggerLightningFlash(Mathf.Lerp(0.04f, 0.20f, stormStrength) * Mathf.Lerp(0.45f, 1f, distanceFade), 0.12f);
            ScheduleThunder(impact, false);
        }

        /// <summary>
        /// Draws a strike described by a payload rather than rolled locally. Direct hits get full
        /// strength, more forks, a brighter and longer flash, and a higher thunder pitch.
        /// </summary>
        internal void RenderStrike(LightningStrikePayload strike)
        {
            if (strike == null)
            {
                return;
            }

            // Masking the sign bit turns the payload seed into a non-negative int, so the same
            // seed gives the same channel jitter and glow colour.
            SpawnBolt(strike.Position, strike.IsDirectHit ? 1f : 0.82f, strike.IsDirectHit, (int)(strike.Seed & 0x7fffffff));

            float intensity = strike.IsDirectHit ? 0.30f : 0.16f;
            if (Player.m_localPlayer != null)
            {
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, strike.Position);
                // Stays at full strength within about 24 m and reaches zero at 184 m; a direct hit
                // at 80 m gives 0.30 × 0.65 = 0.195. With no local player the base value is used
                // unchanged.
                intensity *= Mathf.Clamp01(1.15f - distance / 160f);
            }

            _visuals.TriggerLightningFlash(Mathf.Clamp(intensity, 0.04f, 0.42f), strike.IsDirectHit ? 0.14f : 0.11f);
            ScheduleThunder(strike.Position, strike.IsDirectHit);
        }

        /// <summary>
        /// Destroys live bolts and the shared materials and texture, and drops queued thunder. The
        /// lazy getters rebuild the shared assets if bolts are spawned again afterwards.
        /// </summary>
        internal void Dispose()
        {
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                DestroyBolt(_bolts[i]);
            }

            _bolts.Clear();

            if (_boltCoreMaterial != null)
            {
                UnityEngine.Object.Destroy(_boltCoreMaterial);
                _boltCoreMaterial = null;
            }

            if (_boltGlowMaterial != null)
            {
                UnityEngine.Object.Destroy(_boltGlowMaterial);
                _boltGlowMaterial = null;
            }

            _pendingThunder.Clear();

            if (_softBoltTexture != null)
            {
                UnityEngine.Object.Destroy(_softBoltTexture);
                _softBoltTexture = null;
            }
        }

        /// <summary>
        /// Picks a point in a random direction on a 45–135 m ring around the player. It is snapped
        /// to ground when a raycast finds some, and left at the player's height otherwise.
        /// </summary>
        private Vector3 PickAmbientPoint(Vector3 center)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distance = UnityEngine.Random.Range(45f, 135f);
            Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            Vector3 grounded;
            return TryFindGround(candidate, out grounded) ? grounded : candidate;
        }

        /// <summary>
        /// Builds one bolt under a new root at the impact point. Any exception is caught and logged
        /// only when debug logging is on, so a failed bolt does not stop the caller's flash and
        /// thunder.
        /// </summary>
        private void SpawnBolt(Vector3 impact, float strength, bool direct, int seed)
        {
            try
            {
                // Destroying before adding keeps the live count at three or fewer.
                while (_bolts.Count >= 3)
                {
                    DestroyBolt(_bolts[0]);
                    _bolts.RemoveAt(0);
                }

                GameObject root = new GameObject("TheFloods_LightningBolt");
                root.transform.position = impact;
                // Channel jitter, glow colour and fork end offsets come from this seeded
                // generator. The fork count, fork start indices and fork segment counts use
                // Unity's shared random state, so only the former repeat for an equal seed.
                System.Random random = new System.Random(seed == 0 ? Environment.TickCount : seed);
                ActiveBolt bolt = new ActiveBolt();
                bolt.Root = root;
                bolt.CreatedAt = Time.unscaledTime;
                // The 0.42 s floor overrides the lower clamp, so the lifetime falls in 0.42–1.2 s.
                bolt.EndsAt = Time.unscaledTime + Mathf.Clamp(Mathf.Max(_config.BoltDurationSeconds.Value, 0.42f), 0.3f, 1.2f);
                bolt.Seed = ((seed == 0 ? Environment.TickCount : seed) % 1000) * 0.001f;
                bolt.DirectHit = direct;
                bolt.Strength = Mathf.Clamp01(strength);
                bolt.GlowColour = SelectBoltGlowColour(random);
                bolt.CoreColour = Color.white;
                bolt.NextFlickerAt = Time.unscaledTime + 0.12f;
                bolt.FlickerCount = direct ? 2 : 1;

                // The channel starts 150–245 m straight above the impact. Direct hits use more
                // segments with smaller jitter, so they look tighter.
                Vector3 start = impact + Vector3.up * Lerp(random, 150f, 245f);
                List<Vector3> mainPath = BuildJaggedChannel(start, impact, direct ? 24 : 18, direct ? 11f : 16f, random);
                AddBoltSegment(root, bolt, mainPath, strength, true, random);

                int forkCount = direct ? UnityEngine.Random.Range(4, 7) : UnityEngine.Random.Range(3, 5);
                for (int i = 0; i < forkCount; i++)
                {
                    // Unity's int Range excludes its maximum, so with 18 points forks branch from
                    // indices 6 to 15. They never start in the top third or at the last two
                    // points.
                    int branchStart = UnityEngine.Random.Range(mainPath.Count / 3, mainPath.Count - 2);
                    Vector3 forkStart = mainPath[branchStart];
                    // Forks run 10–58 m downward with up to 36 m of sideways drift. When ground
                    // lies under the end point, the end is snapped to 0.1 m above it.
                    Vector3 end = forkStart + new Vector3(
                        Lerp(random, -36f, 36f),
                        Lerp(random, -58f, -10f),
                        Lerp(random, -36f, 36f));
                    Vector3 grounded;
                    if (TryFindGround(end, out grounded))
                    {
                        end = grounded + Vector3.up * 0.1f;
                    }
                    List<Vector3> branch = BuildJaggedChannel(forkStart, end, UnityEngine.Random.Range(8, 14), 8f, random);
                    AddBoltSegment(root, bolt, branch, strength * 0.78f, false, random);
                }

                // A point light on the root lights the surroundings. Its range and intensity come
                // from the settings, clamped, and drop to 70% and 80% for the weakest bolts.
                Light light = root.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Color.Lerp(new Color(0.86f, 0.93f, 1f, 1f), bolt.GlowColour, 0.38f);
                light.range = Mathf.Clamp(_config.BoltLightRange.Value, 12f, 90f) * Mathf.Lerp(0.70f, 1f, Mathf.Clamp01(strength));
                light.intensity = Mathf.Clamp(_config.BoltLightIntensity.Value, 0.5f, 12f) * Mathf.Lerp(0.80f, 1f, Mathf.Clamp01(strength));
                bolt.Light = light;
                _bolts.Add(bolt);
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheFloods] Lightning bolt render failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns segments points from from to to, each pushed off the straight line by a random
        /// offset scaled by sin(πt), so the ends stay near their anchors and the middle wanders
        /// most. Vertical jitter is 30% of horizontal; for 18 segments and scale 16, a point near
        /// the middle may move up to about 16 m sideways and 4.8 m vertically. segments must be at
        /// least 2, since t divides by segments − 1.
        /// </summary>
        private List<Vector3> BuildJaggedChannel(Vector3 from, Vector3 to, int segments, float jitterScale, System.Random random)
        {
            List<Vector3> points = new List<Vector3>(segments);
            for (int i = 0; i < segments; i++)
            {
                float t = (float)i / (segments - 1);
                Vector3 point = Vector3.Lerp(from, to, t);
                float envelope = Mathf.Sin(t * Mathf.PI);
                float magnitude = envelope * jitterScale;
                point += new Vector3(
                    Lerp(random, -magnitude, magnitude),
                    Lerp(random, -magnitude * 0.3f, magnitude * 0.3f),
                    Lerp(random, -magnitude, magnitude));
                points.Add(point);
            }
            return points;
        }

        /// <summary>
        /// Adds a wide translucent glow line and a narrow bright core line over the same points,
        /// both in world space and facing the camera. Both are registered on the bolt so
        /// UpdateBolts can fade them, and forks get thinner lines with lower alpha than the main
        /// channel.
        /// </summary>
        private void AddBoltSegment(GameObject root, ActiveBolt bolt, List<Vector3> points, float strength, bool isMain, System.Random random)
        {
            GameObject glow = new GameObject(isMain ? "Glow" : "ForkGlow");
            glow.transform.SetParent(root.transform, true);
            LineRenderer glowLine = glow.AddComponent<LineRenderer>();
            glowLine.useWorldSpace = true;
            glowLine.alignment = LineAlignment.View;
            glowLine.textureMode = LineTextureMode.Stretch;
            glowLine.numCapVertices = 4;
            glowLine.numCornerVertices = 3;
            glowLine.material = GetBoltGlowMaterial();
            glowLine.startColor = WithAlpha(bolt.GlowColour, isMain ? 0.82f : 0.70f);
            glowLine.endColor = WithAlpha(Color.Lerp(bolt.GlowColour, new Color(0.30f, 0.18f, 0.78f, 1f), 0.22f), isMain ? 0.48f : 0.40f);
            // At strength 1 the main glow tapers from 1.75 to 0.95 m and the core from 0.38 to 0.2
            // m. Forks multiply these by 0.64–0.78.
            glowLine.startWidth = Mathf.Lerp(0.8f, 1.75f, Mathf.Clamp01(strength)) * (isMain ? 1f : 0.78f);
            glowLine.endWidth = Mathf.Lerp(0.42f, 0.95f, Mathf.Clamp01(strength)) * (isMain ? 1f : 0.70f);
            glowLine.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                glowLine.SetPosition(i, points[i]);
            }
            bolt.GlowLines.Add(glowLine);

            GameObject core = new GameObject(isMain ? "Core" : "ForkCore");
            core.transform.SetParent(root.transform, true);
            LineRenderer coreLine = core.AddComponent<LineRenderer>();
            coreLine.useWorldSpace = true;
            coreLine.alignment = LineAlignment.View;
            coreLine.textureMode = LineTextureMode.Stretch;
            coreLine.numCapVertices = 3;
            coreLine.numCornerVertices = 2;
            coreLine.material = GetBoltCoreMaterial();
            coreLine.startColor = WithAlpha(Color.Lerp(bolt.CoreColour, bolt.GlowColour, 0.18f), 1f);
            coreLine.endColor = WithAlpha(Color.Lerp(bolt.CoreColour, bolt.GlowColour, 0.3f), 0.94f);
            coreLine.startWidth = Mathf.Lerp(0.16f, 0.38f, Mathf.Clamp01(strength)) * (isMain ? 1f : 0.68f);
            coreLine.endWidth = Mathf.Lerp(0.08f, 0.2f, Mathf.Clamp01(strength)) * (isMain ? 1f : 0.64f);
            coreLine.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                coreLine.SetPosition(i, points[i]);
            }
            bolt.CoreLines.Add(coreLine);
        }

        /// <summary>
        /// Iterates backwards so expired or destroyed bolts can be removed in place. A bolt stays
        /// at full brightness for the first 68% of its life, then fades to zero. After 76% its
        /// lines blink off whenever a fast sine of time plus Seed drops below −0.55.
        /// </summary>
        private void UpdateBolts()
        {
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                ActiveBolt bolt = _bolts[i];
                if (bolt == null || bolt.Root == null || Time.unscaledTime >= bolt.EndsAt)
                {
                    DestroyBolt(bolt);
                    _bolts.RemoveAt(i);
                    continue;
                }

                float duration = Mathf.Max(0.01f, bolt.EndsAt - bolt.CreatedAt);
                float normalized = Mathf.Clamp01((Time.unscaledTime - bolt.CreatedAt) / duration);
                bool flickerVisible = normalized < 0.76f || Mathf.Sin((Time.unscaledTime + bolt.Seed) * 24f) > -0.55f;
                // For example, at 84% of its life the fade is ((1 − 0.84) / 0.32)^0.85 ≈ 0.55.
                float intensity = normalized < 0.68f
                    ? 1f
                    : Mathf.Pow(Mathf.Clamp01((1f - normalized) / 0.32f), 0.85f);
                Color glowColour = WithAlpha(bolt.GlowColour, 0.78f * intensity);
                Color coreColour = WithAlpha(Color.Lerp(bolt.CoreColour, bolt.GlowColour, 0.16f), intensity);

                for (int j = 0; j < bolt.GlowLines.Count; j++)
                {
                    LineRenderer line = bolt.GlowLines[j];
                    if (line == null)
                    {
                        continue;
                    }
                    line.enabled = flickerVisible;
                    line.startColor = glowColour;
                    line.endColor = WithAlpha(glowColour, glowColour.a * 0.66f);
                }

                for (int j = 0; j < bolt.CoreLines.Count; j++)
                {
                    LineRenderer line = bolt.CoreLines[j];
                    if (line == null)
                    {
                        continue;
                    }
                    line.enabled = flickerVisible;
                    line.startColor = coreColour;
                    line.endColor = WithAlpha(coreColour, coreColour.a * 0.88f);
                }

                if (bolt.Light != null)
                {
                    // The light uses the fade raised to 1.45, so it dims faster than the lines,
                    // and it drops to 35% while the lines are blinked off.
                    bolt.Light.intensity = (flickerVisible ? 1f : 0.35f)
                        * Mathf.Clamp(_config.BoltLightIntensity.Value, 0.5f, 12f)
                        * Mathf.Lerp(0.6f, 1f, bolt.Strength)
                        * Mathf.Pow(intensity, 1.45f);
                    bolt.Light.color = Color.Lerp(new Color(0.86f, 0.93f, 1f), bolt.GlowColour, 0.4f);
                }
            }
        }

        private static Color WithAlpha(Color colour, float alpha)
        {
            colour.a = Mathf.Clamp01(alpha);
            return colour;
        }

        /// <summary>
        /// Picks sky blue for values below 0.48, violet below 0.82 and near-white otherwise, so
        /// about 48%, 34% and 18% of bolts respectively.
        /// </summary>
        private static Color SelectBoltGlowColour(System.Random random)
        {
            float value = (float)random.NextDouble();
            if (value < 0.48f)
            {
                return new Color(0.36f, 0.70f, 1f, 1f);
            }
            if (value < 0.82f)
            {
                return new Color(0.62f, 0.42f, 1f, 1f);
            }
            return new Color(0.90f, 0.94f, 1f, 1f);
        }

        /// <summary>
        /// Queues thunder for strikes within 600 m, delayed by distance over the configured speed
        /// of sound, which is floored at 120 m/s. A strike 170 m away at 340 m/s is heard 0.5 s
        /// later.
        /// </summary>
        private void ScheduleThunder(Vector3 impact, bool direct)
        {
            if (!_config.EnableThunderAudio.Value || Player.m_localPlayer == null)
            {
                return;
            }

            float distance = Vector3.Distance(Player.m_localPlayer.transform.position, impact);
            if (distance > 600f)
            {
                return;
            }

            float speed = Mathf.Max(120f, _config.SpeedOfSoundMetersPerSecond.Value);
            float delay = distance / speed;
            _pendingThunder.Add(new PendingThunder
            {
                Position = impact,
                PlayAt = Time.unscaledTime + delay,
                Distance = distance,
                DirectHit = direct
            });
        }

        private void UpdatePendingThunder()
        {
            if (_pendingThunder.Count == 0)
            {
                return;
            }

            // Backward iteration lets due entries be removed while scanning.
            for (int i = _pendingThunder.Count - 1; i >= 0; i--)
            {
                PendingThunder pending = _pendingThunder[i];
                if (Time.unscaledTime < pending.PlayAt)
                {
                    continue;
                }

                _pendingThunder.RemoveAt(i);
                PlayThunder(pending);
            }
        }

        /// <summary>
        /// Instantiates, at the strike point, the first of several lightning or thunder prefabs
        /// found in the scene registry, and retunes its audio sources. If none exists, nothing
        /// plays.
        /// </summary>
        private void PlayThunder(PendingThunder pending)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject prefab = null;
                if (scene != null)
                {
                    string[] candidates = { "sfx_thunder", "fx_lightning", "sfx_lightning", "vfx_lightning" };
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        GameObject found = scene.GetPrefab(candidates[i]);
                        if (found != null)
                        {
                            prefab = found;
                            break;
                        }
                    }
                }

                if (prefab != null)
                {
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, pending.Position, Quaternion.identity);
                    AudioSource[] sources = instance.GetComponentsInChildren<AudioSource>(true);
                    // Full volume within 30 m, falling to 5% at 600 m. The result multiplies each
                    // source's own volume rather than replacing it.
                    float distanceFade = Mathf.Clamp01(1.05f - pending.Distance / 600f);
                    float volume = Mathf.Clamp01(_config.ThunderVolume.Value) * distanceFade;
                    float pitch = pending.DirectHit ? UnityEngine.Random.Range(0.85f, 1.05f) : UnityEngine.Random.Range(0.65f, 0.95f);
                    for (int i = 0; i < sources.Length; i++)
                    {
                        if (sources[i] == null)
                        {
                            continue;
                        }

                        sources[i].volume *= volume;
                        sources[i].pitch = pitch;
                        // Fully 3D with logarithmic rolloff out to 1200 m, so the engine also
                        // attenuates the sound by the listener's position.
                        sources[i].spatialBlend = 1f;
                        sources[i].minDistance = 20f;
                        sources[i].maxDistance = 1200f;
                        sources[i].rolloffMode = AudioRolloffMode.Logarithmic;
                    }
                    // The instance is removed after 12 s whether or not its sounds have finished.
                    UnityEngine.Object.Destroy(instance, 12f);
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheFloods] Thunder playback failed: " + ex.Message);
                }
            }
        }

        private void DestroyBolt(ActiveBolt bolt)
        {
            if (bolt != null && bolt.Root != null)
            {
                UnityEngine.Object.Destroy(bolt.Root);
            }
        }

        /// <summary>
        /// Builds the shared core material once, falling back through three shaders by name, with a
        /// white tint over the soft texture and additive blending.
        /// </summary>
        private Material GetBoltCoreMaterial()
        {
            if (_boltCoreMaterial != null)
            {
                return _boltCoreMaterial;
            }

            Shader shader = Shader.Find("Custom/LitParticles");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            _boltCoreMaterial = new Material(shader);
            _boltCoreMaterial.mainTexture = GetSoftParticleTexture();
            _boltCoreMaterial.color = new Color(1f, 1f, 1f, 1f);
            ConfigureBlend(_boltCoreMaterial);
            return _boltCoreMaterial;
        }

        private Material GetBoltGlowMaterial()
        {
            if (_boltGlowMaterial != null)
            {
                return _boltGlowMaterial;
            }

            Shader shader = Shader.Find("Custom/LitParticles");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            _boltGlowMaterial = new Material(shader);
            _boltGlowMaterial.mainTexture = GetSoftParticleTexture();
            // The glow tint is a translucent pale blue that multiplies each line's own colour.
            _boltGlowMaterial.color = new Color(0.60f, 0.78f, 1f, 0.60f);
            ConfigureBlend(_boltGlowMaterial);
            return _boltGlowMaterial;
        }

        /// <summary>
        /// Generates, once, a 64×64 white texture whose alpha falls smoothly from 1 at the centre
        /// to 0 at 30.72 px, so corners and edges are transparent and line ends look soft. Apply
        /// with true drops the CPU-side copy, so the pixels cannot be read or edited afterwards.
        /// </summary>
        private Texture2D GetSoftParticleTexture()
        {
            if (_softBoltTexture != null)
            {
                return _softBoltTexture;
            }

            _softBoltTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _softBoltTexture.wrapMode = TextureWrapMode.Clamp;
            _softBoltTexture.filterMode = FilterMode.Bilinear;

            Vector2 center = new Vector2(31.5f, 31.5f);
            float maxDistance = 30.72f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    float alpha = Mathf.Clamp01(1f - distance / maxDistance);
                    alpha = Mathf.SmoothStep(0f, 1f, alpha);
                    _softBoltTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            _softBoltTexture.Apply(false, true);
            return _softBoltTexture;
        }

        /// <summary>
        /// Sets additive blending (source alpha, destination one) and disables depth writes through
        /// shader properties, each only if the shader exposes it. It then puts the material in the
        /// transparent queue.
        /// </summary>
        private static void ConfigureBlend(Material material)
        {
            if (material == null)
            {
                return;
            }

            TrySetInt(material, "_SrcMode", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            TrySetInt(material, "_DstMode", (int)UnityEngine.Rendering.BlendMode.One);
            TrySetInt(material, "_ZWrite", 0);
            TrySetInt(material, "_Mode", 2);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>
        /// Any exception is swallowed, leaving the shader's own value in place.
        /// </summary>
        private static void TrySetInt(Material material, string property, int value)
        {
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

        /// <summary>
        /// Casts down from 140 m above the candidate over 300 m against every layer, ignoring
        /// triggers, so it finds surfaces from 140 m above to 160 m below. On a miss or an error,
        /// grounded keeps the candidate and false is returned.
        /// </summary>
        private static bool TryFindGround(Vector3 candidate, out Vector3 grounded)
        {
            grounded = candidate;
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(candidate.x, candidate.y + 140f, candidate.z), Vector3.down, out hit, 300f, ~0, QueryTriggerInteraction.Ignore))
                {
                    grounded = hit.point;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns a random float between min and max drawn from the given seeded generator.
        /// </summary>
        private static float Lerp(System.Random random, float min, float max)
        {
            return Mathf.Lerp(min, max, (float)random.NextDouble());
        }
    }
}
