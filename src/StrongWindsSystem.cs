/*
 * Drives a windstorm effect with two parts: an ambient debris particle cloud on clients, and
 * occasional tree damage when the caller is authoritative. Each Update first sets the debris cloud
 * from the wind intensity. Then, if gated checks pass, it refreshes a cached list of tree objects
 * near the players, picks one that is scored against the wind direction and passes the safety
 * filters, and calls that tree's own Damage(HitData) method through reflection. Zone cooldowns,
 * per-player counts and a global count are shared by these steps and persist until ResetRuntime
 * clears them. Dispose resets that state and destroys the particle objects.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TheFloods
{
    /// <summary>
    /// Finds game components by type-name strings and calls their methods through reflection,
    /// rather than through direct typed references.
    /// </summary>
    internal sealed class StrongWindsSystem
    {
        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        /// <summary>
        /// Holds the tree roots found by the last refresh. The id set beside it prevents a tree
        /// inside several players' spheres from being listed twice.
        /// </summary>
        private readonly List<GameObject> _treeCandidates = new List<GameObject>();
        private readonly HashSet<int> _candidateIds = new HashSet<int>();
        /// <summary>
        /// Maps a 64-unit grid cell key such as "3:-2" to the unscaled time until which no tree in
        /// that cell may be chosen.
        /// </summary>
        private readonly Dictionary<string, float> _zoneCooldowns = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Counts treefalls per nearest-player key. Key 0 is used when no player could be resolved.
        /// </summary>
        private readonly Dictionary<long, int> _fallsByPlayer = new Dictionary<long, int>();

        private GameObject _debrisRoot;
        private ParticleSystem _debris;
        private Material _debrisMaterial;
        private Texture2D _debrisTexture;
        /// <summary>
        /// Both timers hold Time.unscaledTime values in seconds. Zero means the next check is due
        /// at once.
        /// </summary>
        private float _nextCandidateRefreshAt;
        private float _nextTreefallAt;
        private int _globalTreefalls;

        internal StrongWindsSystem(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Produces text such as "3/10 candidates=42". A negative configured maximum is shown as 0.
        /// </summary>
        internal string TreefallStatus
        {
            get
            {
                return _globalTreefalls.ToString(CultureInfo.InvariantCulture) + "/" + Mathf.Max(0, _config.MaxTreefallsGlobally.Value).ToString(CultureInfo.InvariantCulture) +
                    " candidates=" + _treeCandidates.Count.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Intensity above 0.04 with a non-dormant phase counts as active. Inactive storms pass 0
        /// to the debris update so that its emission stops, while the treefall part runs only on
        /// the authoritative side with players present.
        /// </summary>
        internal void Update(FloodState state, double now, float intensity, Vector3 wind, bool authoritative, List<Player> players)
        {
            bool active = intensity > 0.04f && state != null && state.Phase != FloodPhase.Dormant;
            UpdateDebris(active ? intensity : 0f, wind);

            if (!active || !authoritative || !_config.EnableTreefall.Value || players == null || players.Count == 0)
            {
                return;
            }

            // Storms below 0.55 intensity never topple trees. Otherwise a treefall is attempted at
            // most once per 10–15 second window.
            if (intensity < 0.55f || Time.unscaledTime < _nextTreefallAt)
            {
                return;
            }

            // The timer is advanced before the cap and chance checks, so a failed roll still waits
            // a full window. Candidates are refreshed even when the global cap is already reached.
            _nextTreefallAt = Time.unscaledTime + UnityEngine.Random.Range(10f, 15f);
            RefreshTreeCandidates(players);
            if (_globalTreefalls >= Mathf.Max(0, _config.MaxTreefallsGlobally.Value))
            {
                return;
            }

            // Success probability is chance × intensity, both clamped to 0..1. For example, chance
            // 0.5 at intensity 0.8 gives 0.4, so a roll of 0.45 skips this window.
            if (UnityEngine.Random.value > Mathf.Clamp01(_config.TreefallChance.Value) * Mathf.Clamp01(intensity))
            {
                return;
            }

            TryCauseTreefall(players, wind, false, intensity);
        }

        /// <summary>
        /// Forces a candidate refresh and uses full intensity. It bypasses the global cap and the
        /// random roll, but the zone cooldown and per-player cap still apply, and base protection
        /// applies unless it is ignored.
        /// </summary>
        internal string TryDebugTreefall(List<Player> players, Vector3 wind, bool ignoreBaseProtection)
        {
            if (players == null || players.Count == 0)
            {
                return "Strong Winds: no active players near loaded trees.";
            }

            RefreshTreeCandidates(players, true);
            if (!TryCauseTreefall(players, wind, ignoreBaseProtection, 1f))
            {
                return "Strong Winds: no valid nearby tree passed safety checks.";
            }

            return "Strong Winds: test treefall triggered using native tree damage.";
        }

        /// <summary>
        /// On a client, the final call also creates the debris object if it is missing, leaving it
        /// with zero emission.
        /// </summary>
        internal void ResetRuntime()
        {
            _treeCandidates.Clear();
            _candidateIds.Clear();
            _zoneCooldowns.Clear();
            _fallsByPlayer.Clear();
            _globalTreefalls = 0;
            _nextCandidateRefreshAt = 0f;
            _nextTreefallAt = 0f;
            UpdateDebris(0f, Vector3.forward);
        }

        /// <summary>
        /// Reset runs first, then the particle root, material and texture are destroyed and their
        /// fields nulled, so a later debris update would rebuild them.
        /// </summary>
        internal void Dispose()
        {
            ResetRuntime();
            if (_debrisRoot != null)
            {
                UnityEngine.Object.Destroy(_debrisRoot);
                _debrisRoot = null;
            }
            if (_debrisMaterial != null)
            {
                UnityEngine.Object.Destroy(_debrisMaterial);
                _debrisMaterial = null;
            }
            if (_debrisTexture != null)
            {
                UnityEngine.Object.Destroy(_debrisTexture);
                _debrisTexture = null;
            }
        }

        /// <summary>
        /// Rebuilds the candidate list from sphere overlaps around every non-null player. The
        /// sphere radius is clamped to 12–120 units, and the list is reused for 6 seconds unless
        /// forced.
        /// </summary>
        private void RefreshTreeCandidates(List<Player> players, bool force = false)
        {
            if (!force && Time.unscaledTime < _nextCandidateRefreshAt)
            {
                return;
            }

            _nextCandidateRefreshAt = Time.unscaledTime + 6f;
            _treeCandidates.Clear();
            _candidateIds.Clear();

            float radius = Mathf.Clamp(_config.TreefallDistanceFromPlayer.Value, 12f, 120f);
            for (int p = 0; p < players.Count; p++)
            {
                Player player = players[p];
                if (player == null)
                {
                    continue;
                }

                // Searches all layers and skips trigger colliders, so only solid geometry leads to
                // a tree root.
                Collider[] hits = Physics.OverlapSphere(player.transform.position, radius, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    GameObject root = FindTreeRoot(hits[i] == null ? null : hits[i].gameObject);
                    if (root == null)
                    {
                        continue;
                    }

                    int id = root.GetInstanceID();
                    if (_candidateIds.Add(id))
                    {
                        _treeCandidates.Add(root);
                    }
                }
            }
        }

        /// <summary>
        /// The per-player cap is charged to the player nearest the tree. The zone cooldown, at
        /// least 10 seconds, is set before damage is applied, so a zone stays blocked even when
        /// damage fails. The counters rise only on success.
        /// </summary>
        private bool TryCauseTreefall(List<Player> players, Vector3 wind, bool ignoreBaseProtection, float intensity)
        {
            GameObject target = PickTreeCandidate(players, wind, ignoreBaseProtection);
            if (target == null)
            {
                return false;
            }

            // If every entry is null, the nearest player is null and key 0 is shared by all such
            // falls.
            long playerKey = GetPlayerKey(FindNearestPlayer(players, target.transform.position));
            int falls;
            _fallsByPlayer.TryGetValue(playerKey, out falls);
            if (falls >= Mathf.Max(0, _config.MaxTreefallsPerPlayer.Value))
            {
                return false;
            }

            string zone = GetZoneKey(target.transform.position);
            _zoneCooldowns[zone] = Time.unscaledTime + Mathf.Max(10f, _config.TreefallCooldownPerZoneSeconds.Value);
            if (!DamageTree(target, wind, intensity))
            {
                return false;
            }

            _globalTreefalls++;
            _fallsByPlayer[playerKey] = falls + 1;
            if (_config.StrongWindsDebugMode.Value || _config.DebugLogging.Value)
            {
                _logger.LogInfo("[TheBrokenCycle] Strong Winds toppled tree candidate '" + target.name + "' at " + FormatVector(target.transform.position) + ".");
            }

            return true;
        }

        /// <summary>
        /// Each valid tree is scored by how closely the direction from its nearest player matches
        /// the wind. Downwind scores 1, perpendicular 0.5 and upwind 0. Random jitter up to 0.35 is
        /// added, so a 0.7 tree can beat a 0.9 one. On ties the earlier candidate is kept.
        /// </summary>
        private GameObject PickTreeCandidate(List<Player> players, Vector3 wind, bool ignoreBaseProtection)
        {
            GameObject best = null;
            float bestScore = float.MinValue;

            for (int i = 0; i < _treeCandidates.Count; i++)
            {
                GameObject candidate = _treeCandidates[i];
                if (!IsValidTreeCandidate(candidate, players, ignoreBaseProtection))
                {
                    continue;
                }

                Player player = FindNearestPlayer(players, candidate.transform.position);
                // With no resolvable player, the wind itself is used, so the direction term is 1
                // for any non-zero horizontal wind.
                Vector3 towardTree = player == null ? wind : candidate.transform.position - player.transform.position;
                towardTree.y = 0f;
                // A zero wind normalizes to a zero vector, giving a dot product of 0 and a base
                // score of 0.5.
                float score = towardTree.sqrMagnitude < 0.001f ? 0f : Mathf.Clamp01((Vector3.Dot(towardTree.normalized, wind.normalized) + 1f) * 0.5f);
                score += UnityEngine.Random.Range(0f, 0.35f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// A tree is rejected if it is inactive, has a name suggesting a log, stump or small tree,
        /// or lacks a tree or destructible component. It is also rejected if it sits close above a
        /// player, if its zone is cooling down, or if it stands near a protected base.
        /// </summary>
        private bool IsValidTreeCandidate(GameObject tree, List<Player> players, bool ignoreBaseProtection)
        {
            if (tree == null || !tree.activeInHierarchy)
            {
                return false;
            }

            string lowerName = tree.name.ToLowerInvariant();
            if (lowerName.Contains("log") || lowerName.Contains("stump") || lowerName.Contains("stub") ||
                lowerName.Contains("sapling") || lowerName.Contains("small"))
            {
                return false;
            }

            if (!HasComponentNamed(tree, "TreeBase") && !HasComponentNamed(tree, "Destructible"))
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null)
                {
                    continue;
                }

                Vector3 delta = tree.transform.position - player.transform.position;
                Vector2 horizontal = new Vector2(delta.x, delta.z);
                // 36 is 6 squared: the tree is rejected when it is within 6 horizontal units of a
                // player and its origin is more than 2 units above that player.
                if (horizontal.sqrMagnitude < 36f && delta.y > 2f)
                {
                    return false;
                }
            }

            string zone = GetZoneKey(tree.transform.position);
            float until;
            if (_zoneCooldowns.TryGetValue(zone, out until) && Time.unscaledTime < until)
            {
                return false;
            }

            // Base protection is skipped when structure damage is enabled in config or when the
            // caller asks to ignore it.
            if (!ignoreBaseProtection && !_config.StrongWindStructureDamage.Value && IsProtectedBaseNearby(tree.transform.position))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a hit 2.5 units above the tree's origin, aimed along the wind and tilted slightly
        /// down. Push and chop scale linearly with intensity: at 0.55, push is 18 + 0.55 × 24 =
        /// 31.2 and chop is 220 + 0.55 × 400 = 440. Any exception from the invoked method is caught
        /// and only logged in debug modes.
        /// </summary>
        private bool DamageTree(GameObject tree, Vector3 wind, float intensity)
        {
            Component damageTarget = GetDamageComponent(tree);
            if (damageTarget == null)
            {
                return false;
            }

            MethodInfo damageMethod = AccessTools.Method(damageTarget.GetType(), "Damage", new Type[] { typeof(HitData) });
            if (damageMethod == null)
            {
                return false;
            }

            try
            {
                Vector3 windDir = wind.sqrMagnitude < 0.001f ? Vector3.forward : wind.normalized;
                HitData hit = new HitData();
                hit.m_point = tree.transform.position + Vector3.up * 2.5f;
                hit.m_dir = (windDir + Vector3.down * 0.18f).normalized;
                hit.m_pushForce = Mathf.Lerp(18f, 42f, Mathf.Clamp01(intensity));
                hit.m_damage.m_chop = Mathf.Lerp(220f, 620f, Mathf.Clamp01(intensity));
                hit.m_damage.m_blunt = 10f;
                hit.m_hitType = HitData.HitType.Undefined;
                damageMethod.Invoke(damageTarget, new object[] { hit });
                return true;
            }
            catch (Exception ex)
            {
                if (_config.StrongWindsDebugMode.Value || _config.DebugLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Treefall damage failed: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Tries the component names in order and returns the first one found on the tree or its
        /// children that exposes Damage(HitData).
        /// </summary>
        private Component GetDamageComponent(GameObject tree)
        {
            string[] names = new string[] { "TreeBase", "Destructible", "WearNTear" };
            for (int i = 0; i < names.Length; i++)
            {
                Component c = GetComponentNamed(tree, names[i]);
                if (c != null && AccessTools.Method(c.GetType(), "Damage", new Type[] { typeof(HitData) }) != null)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Treats the spot as a base if anything within 4–80 units, triggers included, has a name
        /// containing a building-related word or carries a Piece or WearNTear component. The
        /// substring test matches any name containing "piece".
        /// </summary>
        private bool IsProtectedBaseNearby(Vector3 position)
        {
            float radius = Mathf.Clamp(_config.ProtectedBaseRadius.Value, 4f, 80f);
            Collider[] hits = Physics.OverlapSphere(position, radius, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                GameObject go = hits[i] == null ? null : hits[i].gameObject;
                if (go == null)
                {
                    continue;
                }

                string name = go.name.ToLowerInvariant();
                if (name.Contains("bed") || name.Contains("portal") || name.Contains("workbench") || name.Contains("ward") ||
                    name.Contains("piece") || HasComponentNamed(go, "Piece") || HasComponentNamed(go, "WearNTear"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Dedicated servers skip all particle work. On clients the cloud is created lazily and
        /// kept 18 units upwind and 2 units above the local player, so debris streams past them.
        /// </summary>
        private void UpdateDebris(float intensity, Vector3 wind)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            if (_debrisRoot == null)
            {
                CreateDebris();
            }

            if (_debris == null)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (local != null)
            {
                Vector3 windDir = wind.sqrMagnitude < 0.001f ? Vector3.forward : wind.normalized;
                // Without a local player the root keeps its last position, but emission is still
                // updated.
                _debrisRoot.transform.position = local.transform.position + Vector3.up * 2f - windDir * 18f;
            }

            ParticleSystem.EmissionModule emission = _debris.emission;
            // Particles per second are intensity × configured amount × 65. For example, 0.5 × 1 ×
            // 65 = 32.5.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp01(intensity) * Mathf.Max(0f, _config.WindDebrisAmount.Value) * 65f);
            ParticleSystem.VelocityOverLifetimeModule velocity = _debris.velocityOverLifetime;
            if (velocity.enabled)
            {
                // Horizontal drift ranges between 65% and 100% of a speed that runs from 5 to 15
                // with intensity.
                Vector3 dir = wind.sqrMagnitude < 0.001f ? Vector3.forward : wind.normalized;
                float speed = Mathf.Lerp(5f, 15f, Mathf.Clamp01(intensity));
                velocity.x = new ParticleSystem.MinMaxCurve(dir.x * speed * 0.65f, dir.x * speed);
                velocity.z = new ParticleSystem.MinMaxCurve(dir.z * speed * 0.65f, dir.z * speed);
            }
        }

        /// <summary>
        /// Particles use world simulation space, so emitted debris stays where it spawned when the
        /// root moves with the player. Emission starts at zero until UpdateDebris sets a rate.
        /// </summary>
        private void CreateDebris()
        {
            _debrisRoot = new GameObject("TheBrokenCycle_WindDebris");
            UnityEngine.Object.DontDestroyOnLoad(_debrisRoot);
            _debris = _debrisRoot.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _debris.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.12f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.30f, 0.27f, 0.20f, 0.22f), new Color(0.72f, 0.70f, 0.62f, 0.18f));
            main.maxParticles = 180;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.ShapeModule shape = _debris.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 18f;

            ParticleSystem.EmissionModule emission = _debris.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.VelocityOverLifetimeModule velocity = _debris.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(-0.35f, 1.1f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystemRenderer renderer = _debris.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = GetDebrisMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
        }

        /// <summary>
        /// Built once and cached. If the first shader lookup fails, a second shader is tried.
        /// </summary>
        private Material GetDebrisMaterial()
        {
            if (_debrisMaterial != null)
            {
                return _debrisMaterial;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }
            _debrisMaterial = new Material(shader);
            _debrisMaterial.mainTexture = GetDebrisTexture();
            _debrisMaterial.color = new Color(0.70f, 0.66f, 0.52f, 0.35f);
            return _debrisMaterial;
        }

        /// <summary>
        /// An 8×8 white texture whose central 4×4 pixels, at indices 2–5, have alpha 0.85 and whose
        /// border is transparent. The Apply call also makes the texture non-readable.
        /// </summary>
        private Texture2D GetDebrisTexture()
        {
            if (_debrisTexture != null)
            {
                return _debrisTexture;
            }

            _debrisTexture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    float alpha = (x > 1 && x < 6 && y > 1 && y < 6) ? 0.85f : 0f;
                    _debrisTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            _debrisTexture.Apply(false, true);
            return _debrisTexture;
        }

        /// <summary>
        /// Walks from the hit object up through at most 7 levels, including the object itself. It
        /// returns the first object whose name has a tree word and which has a tree or destructible
        /// component on itself or its children.
        /// </summary>
        private static GameObject FindTreeRoot(GameObject go)
        {
            Transform t = go == null ? null : go.transform;
            for (int depth = 0; depth < 7 && t != null; depth++, t = t.parent)
            {
                GameObject candidate = t.gameObject;
                string name = candidate.name.ToLowerInvariant();
                bool likelyTree = name.Contains("tree") || name.Contains("beech") || name.Contains("fir") || name.Contains("pine") ||
                    name.Contains("birch") || name.Contains("oak");
                if (likelyTree && (HasComponentNamed(candidate, "TreeBase") || HasComponentNamed(candidate, "Destructible")))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the component's simple type name case-insensitively across the object and all
        /// children, inactive ones included, and returns the first match.
        /// </summary>
        private static Component GetComponentNamed(GameObject go, string typeName)
        {
            if (go == null)
            {
                return null;
            }

            Component[] components = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c != null && c.GetType().Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }

            return null;
        }

        private static bool HasComponentNamed(GameObject go, string typeName)
        {
            return GetComponentNamed(go, typeName) != null;
        }

        /// <summary>
        /// Compares squared distances and skips null entries. It returns null when the list has no
        /// non-null player.
        /// </summary>
        private static Player FindNearestPlayer(List<Player> players, Vector3 position)
        {
            Player nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null)
                {
                    continue;
                }

                float d = (player.transform.position - position).sqrMagnitude;
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = player;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Prefers the value of a GetPlayerID method found by reflection. If that method is absent,
        /// returns null or throws, the instance id is used instead.
        /// </summary>
        private static long GetPlayerKey(Player player)
        {
            if (player == null)
            {
                return 0L;
            }

            try
            {
                MethodInfo m = AccessTools.Method(player.GetType(), "GetPlayerID", Type.EmptyTypes);
                object result = m == null ? null : m.Invoke(player, null);
                if (result != null)
                {
                    return Convert.ToInt64(result, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return player.GetInstanceID();
        }

        /// <summary>
        /// Floors each horizontal coordinate divided by 64. For example, x = -10 gives -1 and z =
        /// 130 gives 2, producing "-1:2".
        /// </summary>
        private static string GetZoneKey(Vector3 position)
        {
            int x = Mathf.FloorToInt(position.x / 64f);
            int z = Mathf.FloorToInt(position.z / 64f);
            return x.ToString(CultureInfo.InvariantCulture) + ":" + z.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats each axis to one decimal with invariant culture, for example "(12.3,40.0,-7.5)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return "(" + value.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + value.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + value.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
    }
}
