/*
 * Plays three looping, non-spatial storm sound tracks and fades each one toward a target volume
 * computed from the flood state on every Update call. On the first enabled Update it creates one
 * persistent object holding an AudioSource per track and starts loading each MP3 from the first
 * folder where the file exists. Later calls poll those loads, then attach and play the finished
 * clips. The targets pick either the indoor track, when the local player is judged to be in a
 * closed shelter, or a blend of two wind tracks outdoors, scaled by config volumes and biome.
 * Dispose releases pending loads and destroys the shared object.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace TheFloods
{
    /// <summary>
    /// Fade speed is computed from Time.deltaTime, so it matches the configured duration only when
    /// Update runs once per frame.
    /// </summary>
    internal sealed class StormAudioManager
    {
        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        /// <summary>
        /// Created lazily by EnsureSources and kept across scene loads; it holds all three
        /// AudioSource components, so destroying it removes them too.
        /// </summary>
        private GameObject _root;

        /// <summary>
        /// Each track names the file FindAudioPath looks for; the three are loaded and faded
        /// independently.
        /// </summary>
        private readonly Track _indoor = new Track("stormoutside.mp3");
        private readonly Track _loudWind = new Track("loudwind.mp3");
        private readonly Track _forestWind = new Track("windthroughtrees.mp3");

        internal StormAudioManager(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
        }

        internal void Update(
            FloodState state,
            float stormStrength,
            float wildfireIntensity,
            float strongWindIntensity,
            float surgeMeters,
            StormApproachVisual approach)
        {
            // With the feature off, no ZNet instance or a dedicated server, all targets go to zero
            // and fade out; sources are not created here, so if none exist yet ApplyFade does
            // nothing.
            if (!_config.EnableCustomStormAudio.Value || ZNet.instance == null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                FadeAllToZero();
                return;
            }

            // Sources must exist before UpdateLoad runs, because a finished load is attached to
            // and started on track.Source.
            EnsureSources();
            UpdateLoad(_indoor);
            UpdateLoad(_loudWind);
            UpdateLoad(_forestWind);

            // A storm counts as active only outside the Dormant phase. Then any one of these is
            // enough: a small strength or wind threshold, a surge of more than a quarter metre
            // either way, or an event type that is loud by definition even at zero strength.
            bool stormActive = state != null &&
                state.Phase != FloodPhase.Dormant &&
                (stormStrength > 0.05f ||
                 strongWindIntensity > 0.05f ||
                 Mathf.Abs(surgeMeters) > 0.25f ||
                 state.EventType == FloodEventType.StrongWinds ||
                 state.EventType == FloodEventType.GreatFlood);

            // The && short-circuits, so the shelter's physics queries run only while a storm is
            // active.
            bool strictIndoors = stormActive && IsStrictSealedShelter();
            // Master volume is clamped to 0..1 and multiplies every target below.
            float master = Mathf.Clamp01(_config.MasterStormAudioVolume.Value);

            // Inside a sealed shelter only the indoor track sounds; both wind tracks fade out.
            if (strictIndoors)
            {
                _indoor.TargetVolume = master * Mathf.Clamp01(_config.IndoorStormAudioVolume.Value);
                _forestWind.TargetVolume = 0f;
                _loudWind.TargetVolume = 0f;
            }
            else if (stormActive)
            {
                // The approach wall counts only while the visual reports Active; a null visual
                // counts as 0.
                float approachWall = approach != null && approach.Active ? approach.WallStrength : 0f;
                float forestFactor = GetForestAudioFactor();
                if (wildfireIntensity > 0.05f)
                {
                    // An active wildfire lifts the factor to at least 0.9 regardless of biome.
                    forestFactor = Mathf.Max(forestFactor, 0.9f);
                }

                // Example: strong wind 0, storm 0.8 and wall 0.5 give forestWindMix = max(0, 0.44,
                // 0.325) = 0.44.
                float forestWindMix = Mathf.Clamp01(Mathf.Max(strongWindIntensity * 0.85f, Mathf.Max(stormStrength * 0.55f, approachWall * 0.65f)));
                // A surge of 6 m either way alone gives full loud intensity. Example: storm 0.8
                // and surge 3 m give max(0, 0.76, 0.5) = 0.76.
                float loudIntensity = Mathf.Clamp01(Mathf.Max(strongWindIntensity, Mathf.Max(stormStrength * 0.95f, Mathf.Abs(surgeMeters) / 6f)));

                _indoor.TargetVolume = 0f;
                // The forest layer is ducked as the loud layer grows: Lerp(1, 0.45, 0.76) = 0.582,
                // so with full volumes and forest factor the example plays at 0.44 × 0.582 ≈
                // 0.256.
                _forestWind.TargetVolume = master * Mathf.Clamp01(_config.OutdoorWindAudioVolume.Value) * forestWindMix * forestFactor * Mathf.Lerp(1f, 0.45f, loudIntensity);
                // SmoothStep eases the loud layer in: 0.76 becomes 0.76² × (3 − 2 × 0.76) ≈ 0.855.
                _loudWind.TargetVolume = master * Mathf.Clamp01(_config.OutdoorWindAudioVolume.Value) * Mathf.SmoothStep(0f, 1f, loudIntensity);
            }
            else
            {
                _indoor.TargetVolume = 0f;
                _forestWind.TargetVolume = 0f;
                _loudWind.TargetVolume = 0f;
            }

            // Fades run on every call even when all targets are zero, so volumes drop gradually
            // instead of cutting off.
            ApplyFade(_indoor);
            ApplyFade(_forestWind);
            ApplyFade(_loudWind);
        }

        /// <summary>
        /// Disposes any request still in flight, then destroys the shared object together with its
        /// AudioSources; Unity carries out Destroy at the end of the frame.
        /// </summary>
        internal void Dispose()
        {
            DisposeTrack(_indoor);
            DisposeTrack(_loudWind);
            DisposeTrack(_forestWind);
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        private void FadeAllToZero()
        {
            _indoor.TargetVolume = 0f;
            _forestWind.TargetVolume = 0f;
            _loudWind.TargetVolume = 0f;
            ApplyFade(_indoor);
            ApplyFade(_forestWind);
            ApplyFade(_loudWind);
        }

        /// <summary>
        /// Does its work once per _root lifetime: it creates the object and the sources, then
        /// starts all three loads.
        /// </summary>
        private void EnsureSources()
        {
            if (_root != null)
            {
                return;
            }

            _root = new GameObject("TheBrokenCycle_StormAudio");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            CreateSource(_indoor);
            CreateSource(_loudWind);
            CreateSource(_forestWind);
            StartLoad(_indoor);
            StartLoad(_loudWind);
            StartLoad(_forestWind);
        }

        /// <summary>
        /// Sources are 2D (spatialBlend 0), looping and silent at start; ApplyFade raises the
        /// volume later.
        /// </summary>
        private void CreateSource(Track track)
        {
            track.Source = _root.AddComponent<AudioSource>();
            track.Source.loop = true;
            track.Source.playOnAwake = false;
            track.Source.spatialBlend = 0f;
            track.Source.volume = 0f;
        }

        /// <summary>
        /// A load is attempted at most once per track. LoadStarted stays true even when the file is
        /// missing or the request fails, so nothing retries it.
        /// </summary>
        private void StartLoad(Track track)
        {
            if (track.LoadStarted)
            {
                return;
            }

            track.LoadStarted = true;
            string path = FindAudioPath(track.FileName);
            if (string.IsNullOrEmpty(path))
            {
                LogAudio("[TheBrokenCycle] Missing storm audio file: " + track.FileName, track);
                return;
            }

            try
            {
                // UnityWebRequest needs a URI, so the local path is turned into a file URI; if Uri
                // throws on the path, the catch logs it.
                string uri = new Uri(path).AbsoluteUri;
                track.Request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
                // The request runs asynchronously; UpdateLoad polls isDone on later calls.
                track.Request.SendWebRequest();
            }
            catch (Exception ex)
            {
                LogAudio("[TheBrokenCycle] Could not start audio load for " + track.FileName + ": " + ex.Message, track);
            }
        }

        private void UpdateLoad(Track track)
        {
            // Returns early while the clip is already set, no request exists or the request is
            // still running.
            if (track.Clip != null || track.Request == null || !track.Request.isDone)
            {
                return;
            }

            try
            {
                if (track.Request.result != UnityWebRequest.Result.Success)
                {
                    LogAudio("[TheBrokenCycle] Could not load " + track.FileName + ": " + track.Request.error, track);
                    return;
                }

                track.Clip = DownloadHandlerAudioClip.GetContent(track.Request);
                if (track.Source != null && track.Clip != null)
                {
                    track.Source.clip = track.Clip;
                    track.Source.Play();
                }
            }
            catch (Exception ex)
            {
                LogAudio("[TheBrokenCycle] Audio load failed for " + track.FileName + ": " + ex.Message, track);
            }
            finally
            {
                // The request is disposed and cleared on success, error or exception, so a
                // completed load is handled only once.
                track.Request.Dispose();
                track.Request = null;
            }
        }

        private void ApplyFade(Track track)
        {
            if (track == null || track.Source == null)
            {
                return;
            }

            // Restarts a source that has a clip but is not playing; playback continues at zero
            // volume, so only the volume fades.
            if (track.Clip != null && !track.Source.isPlaying)
            {
                track.Source.Play();
            }

            // The volume moves one full unit per AudioFadeDuration seconds, with a floor of 0.1 s.
            // Example: duration 2 and deltaTime 0.02 step by 0.01, so going from 0 to 0.5 takes 1
            // s.
            float seconds = Mathf.Max(0.1f, _config.AudioFadeDuration.Value);
            track.Source.volume = Mathf.MoveTowards(track.Source.volume, Mathf.Clamp01(track.TargetVolume), Time.deltaTime / seconds);
        }

        /// <summary>
        /// Only the request is released here; the Source and Clip references stay on the track.
        /// </summary>
        private void DisposeTrack(Track track)
        {
            if (track == null)
            {
                return;
            }

            if (track.Request != null)
            {
                track.Request.Dispose();
                track.Request = null;
            }
        }

        /// <summary>
        /// Returns the first candidate that exists on disk, in the listed order, or an empty string
        /// when none does.
        /// </summary>
        internal static string FindAudioPath(string fileName)
        {
            string dir;
            // If the assembly location cannot be read, dir is empty and the last two candidates
            // become paths relative to the current directory.
            try { dir = Path.GetDirectoryName(typeof(TheFloodsPlugin).Assembly.Location) ?? string.Empty; }
            catch { dir = string.Empty; }

            string[] candidates = new string[]
            {
                Path.Combine(BepInEx.Paths.PluginPath, "TheBrokenCycle", "Audio", fileName),
                Path.Combine(BepInEx.Paths.PluginPath, "TheFloods", "Audio", fileName),
                Path.Combine(dir, "Audio", fileName),
                Path.Combine(dir, "TheBrokenCycle", "Audio", fileName)
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (!string.IsNullOrEmpty(candidates[i]) && File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Stricter than InShelter alone: it also needs a roof hit above, at least four
        /// building-like colliders within 5.5 m and one closed door among them. Any exception from
        /// InShelter counts as not sheltered.
        /// </summary>
        private bool IsStrictSealedShelter()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            try
            {
                if (!player.InShelter())
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            Vector3 pos = player.transform.position;
            if (!HasRoof(pos))
            {
                return false;
            }

            // All layers and trigger colliders are included. The count is of colliders, not
            // objects, so one piece with several colliders adds more than one.
            Collider[] nearby = Physics.OverlapSphere(pos, 5.5f, ~0, QueryTriggerInteraction.Collide);
            int pieces = 0;
            bool closedDoor = false;
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider c = nearby[i];
                if (c == null)
                {
                    continue;
                }

                GameObject go = c.gameObject;
                string name = GetObjectName(go);
                // Names include the parent's name, and door and gate names match here too, so a
                // door collider counts toward the four pieces.
                if (IsWallOrRoofName(name) || HasComponentNamed(go, "Piece") || HasComponentNamed(go, "WearNTear"))
                {
                    pieces++;
                }

                if (IsDoorName(name) && IsClosedDoor(go))
                {
                    closedDoor = true;
                }
            }

            return pieces >= 4 && closedDoor;
        }

        private bool HasRoof(Vector3 position)
        {
            // Casts 9 m straight up from 0.35 m above the position and accepts the first hit whose
            // own or parent name contains roof, thatch or wood, or that has a Piece component
            // within six levels.
            RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 0.35f, Vector3.up, 9f, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null)
                {
                    continue;
                }

                string name = GetObjectName(c.gameObject);
                if (name.Contains("roof") || name.Contains("thatch") || name.Contains("wood") || HasComponentNamed(c.gameObject, "Piece"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the Door on the object or a parent, then reads its networked state. A state of
        /// 0, which is also the default when the value is unset, counts as closed. A missing or
        /// invalid view, or any exception, yields false.
        /// </summary>
        private bool IsClosedDoor(GameObject go)
        {
            Door door = go != null ? go.GetComponentInParent<Door>() : null;
            if (door == null)
            {
                return false;
            }

            try
            {
                ZNetView znv = door.GetComponent<ZNetView>();
                ZDO z = znv != null && znv.IsValid() ? znv.GetZDO() : null;
                return z != null && z.GetInt(ZDOVars.s_state, 0) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scales the forest-wind layer by biome: 1.0 for four name groups, 0.72 for two, and 0.65
        /// when there is no player, no method or no match, or when a call throws.
        /// </summary>
        private float GetForestAudioFactor()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0.65f;
            }

            try
            {
                // FindBiome is looked up by reflection on every call and invoked as a static
                // method; its result is matched by its lower-cased ToString text.
                MethodInfo m = AccessTools.Method(typeof(Heightmap), "FindBiome", new Type[] { typeof(Vector3) });
                object biome = m == null ? null : m.Invoke(null, new object[] { player.transform.position });
                string desc = biome == null ? string.Empty : biome.ToString().ToLowerInvariant();
                if (desc.Contains("blackforest") || desc.Contains("meadows") || desc.Contains("swamp") || desc.Contains("mistlands"))
                {
                    return 1.0f;
                }

                if (desc.Contains("mountain") || desc.Contains("plains"))
                {
                    return 0.72f;
                }
            }
            catch
            {
            }

            return 0.65f;
        }

        private void LogAudio(string message, Track track)
        {
            // Logs only with debug logging on, and at most once per track. ErrorLogged is set only
            // when a message is written, so with logging off later failures stay unmarked.
            if (_config.DebugAudioLogging.Value && track != null && !track.ErrorLogged)
            {
                track.ErrorLogged = true;
                _logger.LogWarning(message);
            }
        }

        private static bool HasComponentNamed(GameObject go, string typeName)
        {
            return GetComponentNamedInParents(go, typeName) != null;
        }

        /// <summary>
        /// Checks the object and up to five ancestors (six levels), comparing only the short type
        /// name without regard to case; returns the first match.
        /// </summary>
        private static Component GetComponentNamedInParents(GameObject go, string typeName)
        {
            Transform t = go == null ? null : go.transform;
            for (int depth = 0; depth < 6 && t != null; depth++, t = t.parent)
            {
                Component[] components = t.GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    Component c = components[i];
                    if (c != null && c.GetType().Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return c;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Joins the lower-cased own name and the parent's name with a space, so the substring
        /// checks match either one.
        /// </summary>
        private static string GetObjectName(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }

            string name = go.name.ToLowerInvariant();
            Transform parent = go.transform.parent;
            if (parent != null)
            {
                name += " " + parent.name.ToLowerInvariant();
            }

            return name;
        }

        private static bool IsWallOrRoofName(string name)
        {
            return name.Contains("wall") || name.Contains("roof") || name.Contains("door") || name.Contains("gate") ||
                   name.Contains("beam") || name.Contains("floor");
        }

        private static bool IsDoorName(string name)
        {
            return name.Contains("door") || name.Contains("gate");
        }

        /// <summary>
        /// Per-file state: Source is set by CreateSource, Request lives from StartLoad until
        /// UpdateLoad finishes it, Clip is set once loaded, and TargetVolume is written by Update
        /// and read by ApplyFade.
        /// </summary>
        private sealed class Track
        {
            internal readonly string FileName;
            internal AudioSource Source;
            internal AudioClip Clip;
            internal UnityWebRequest Request;
            internal bool LoadStarted;
            internal bool ErrorLogged;
            internal float TargetVolume;

            internal Track(string fileName)
            {
                FileName = fileName;
            }
        }
    }
}
