using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace TheFloods
{
    // The Devastation's other geological event: the ground gives, and for the length of the quake the valley shakes -- the view tilts
    // by a few degrees, and loose rocks, sticks and items start sliding downhill. A dull rumble builds over the first seconds; sharp
    // jolts strike every 7-18 seconds through the middle, and a few heaves lift the ground before it goes quiet again. Trees near
    // players can be felled.
    //
    // The tilt is a rotation of the finished camera about the player's feet, pitching what you look at down the slope. Characters on
    // ground that is steeper than their own slide angle in the tilted frame are pushed down it; loose rigidbodies get a small
    // continuous pull along the slope plus a push on every jolt.
    //
    // Levelled transforms are restored each frame from stored local poses, never accumulated.
    internal sealed partial class EarthquakeSystem
    {
        internal static EarthquakeSystem Current;

        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;

        // What THIS client is feeling right now.
        internal bool Active;
        internal float Level;                       // 0..1, ramps in over ~23s and out over 25s
        internal float TiltDegrees;                 // current tilt; 0 = level ground
        internal Vector3 Downhill = Vector3.forward;
        internal Quaternion Inverse = Quaternion.identity;
        internal float HeaveLevel;                  // 0..1 the slow overall lift (the heaves, see GetHeave)
        private float _maxTilt = 1f;

        // Steep slopes: a character only slides down a slope steeper than its slide angle. In the tilted world some walkable slopes
        // become steeper than that, so the tilt has to do the sliding by hand: this remembers how far each creature has been pushed
        // down a steep slope, and the assist ramps with that so nothing snaps.
        private static AccessTools.FieldRef<Character, Vector3> s_groundNormalRef;
        private static AccessTools.FieldRef<Character, bool> s_slidingRef;
        private static Func<Character, float> s_slideAngle;
        private readonly Dictionary<int, float> _slippage = new Dictionary<int, float>();

        // Jolts: rolled from the seed so every client gets the same ones at the same moments. A jolt strikes about every 7-18
        // seconds until 20 seconds before the end of the event.
        private long _joltSeed;
        private int _joltIndex = -1;
        private double _nextJoltAt;
        private double _lastJoltAt = -100;
        private float _lastJoltStrength;
        internal int JoltCounter;                   // each jolt increments this (hazards / debug count the shakes you felt)
        internal float LastJoltStrength;

        // Water surfaces and creature visuals levelled for the current render; restored after the main camera renders or at the
        // next update.
        private bool _applied;
        private bool _seaLevelled;
        private int _levelledUsed;                  // how many pooled entries in the current list are live this frame
        private readonly List<LevelledTransform> _levelled = new List<LevelledTransform>();
        private bool _skyTouched;
        private Quaternion _skyBaseLocal = Quaternion.identity;

        internal EarthquakeSystem(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
        }

        internal static bool IsQuakeActive(FloodState s, double now)
        {
            return s != null
                && s.QuakeEndWorldSeconds > s.QuakeStartWorldSeconds
                && now >= s.QuakeStartWorldSeconds
                && now < s.QuakeEndWorldSeconds;
        }

        // ---------------- per-frame update ----------------

        // Computes what we feel now (level, tilt, downhill direction), shakes the camera, slides loose objects and drives the dust
        // and the sound.
        internal void Update(FloodState s, double now)
        {
            RestoreLevelled();
            _seaLevelled = false;
            UpdateSoundFileLoad();
            if (!_config.EnableEarthquakes.Value || !IsQuakeActive(s, now))
            {
                Active = false;
                Level = 0f;
                TiltDegrees = 0f;
                HeaveLevel = 0f;
                _slippage.Clear();
                UpdateAudio(0f);
                _bodies.Clear();
                _bodySet.Clear();
                return;
            }

            long seed = s.QuakeSeed;
            double age = now - s.QuakeStartWorldSeconds;
            double total = s.QuakeEndWorldSeconds - s.QuakeStartWorldSeconds;

            // Ramps: ~23s of build-up at the start, ~25s of it dying away at the end.
            float rampIn = Mathf.Clamp01((float)age / 3f) * 0.6f + Mathf.Clamp01(((float)age - 3f) / 20f) * 0.4f;
            // rampOut reaches zero exactly at the end time and is 1 while 25 or more seconds
            // remain. For a quake shorter than about 48s the two ramps overlap, so Level never
            // reaches 1.
            float rampOut = Mathf.Clamp01((float)(total - age) / 25f);
            // Both ramps pass through Smooth01, so the level has no slope at its start and end.
            // The product keeps Level in 0..1.
            Level = Smooth01(rampIn) * Smooth01(rampOut);
            Active = true;

            // UpdateJolts runs before the tilt and shake are computed, because both use the
            // envelope it returns and the jolt strength it records.
            float envelope = UpdateJolts(seed, age, total);
            // The configured tilt is clamped to 0.5..30 degrees and scaled by 0.7..1 from the
            // seed. Every client holding the same seed gets the same maximum.
            _maxTilt = Mathf.Clamp(_config.EarthquakeMaxTiltDegrees.Value, 0.5f, 30f)
                       * Mathf.Lerp(0.7f, 1f, Hash01(seed, 1));

            float t = (float)age;
            // The phase offsets come from the seed, so all clients sway in step. The two sines add
            // up to at most +/-0.16, which keeps (1 + sway) between 0.84 and 1.16.
            float sway = Mathf.Sin(t * 6.2832f / 9.3f + 6.2832f * Hash01(seed, 2)) * 0.12f
                         + Mathf.Sin(t * 6.2832f / 3.1f + 6.2832f * Hash01(seed, 5)) * 0.04f; // little extra wobble, still +/-16%
            HeaveLevel = GetHeave(seed, age, total);
            // A fresh jolt (envelope 1) adds 25% on top of the swayed tilt, fading as the envelope
            // decays.
            float riseTilt = _maxTilt * Level * (1f + sway + 0.25f * envelope);
            // The heaves: a sudden upthrust lifts the ground, then it settles again. Angle-wise they take over from the normal tilt
            // whenever they are steeper.
            float heaveTilt = Mathf.Clamp(_config.EarthquakeHeaveTiltDegrees.Value, 0f, 45f) * HeaveLevel * (1f + 0.5f * sway);
            // With tilt turned off, TiltDegrees stays 0, while the shake, dust, sound and jolts
            // still run. ApplyToCamera and OnPreCull then do nothing, and ApplySlide and
            // SlideLooseObjects return early.
            TiltDegrees = _config.EarthquakeTilt.Value ? Mathf.Max(riseTilt, heaveTilt) : 0f;

            // Slow compass drift of the downhill direction.
            float heading = (360f * Hash01(seed, 3) + 12f * Mathf.Sin(t * 6.2832f / 41f + 6.2832f * Hash01(seed, 4))) * Mathf.Deg2Rad;
            Downhill = new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading));
            // The tilt axis is horizontal and perpendicular to Downhill, so rotating about it tips
            // the view toward or away from the downhill direction.
            Vector3 axis = Vector3.Cross(Vector3.up, Downhill);
            // Inverse is the one rotation applied to the camera, to levelled transforms and to
            // gravity. Everything that tilts reads this value.
            Inverse = Quaternion.Inverse(Quaternion.AngleAxis(TiltDegrees, axis));

            GameCamera gc = GameCamera.instance;
            if (gc != null)
            {
                // The clamp to 0..1 applies to the sum before the config factor. With the config
                // at 2, a full jolt shakes at 2; a calm quake at full level shakes at 0.84.
                float shakeStrength = Mathf.Clamp(_config.EarthquakeShakeStrength.Value, 0f, 2f)
                                      * Mathf.Clamp01(0.42f * Level + _lastJoltStrength * envelope + 0.45f * HeaveLevel);
                if (shakeStrength > 0.01f)
                {
                    // The shake is placed at the camera itself with a 1000 m range, so distance
                    // never weakens it.
                    gc.AddShake(gc.transform.position, 1000f, shakeStrength, true);
                }
            }

            SlideLooseObjects(envelope);
            UpdateDust();
            UpdateAudio(Level);
        }

        // The heaves: two to four upthrusts spread through the middle of the event (from 30s in to 45s before the end). Each rises
        // over 5s, holds for 4-7s and settles over 6s - a ramp, never a step.
        private static float GetHeave(long seed, double t, double duration)
        {
            // Hash01 is below 1, so count is 2, 3 or 4. The 2.999 factor keeps it from reaching 5
            // at the top of the range.
            int count = 2 + Mathf.FloorToInt(Hash01(seed, 7) * 2.999f);
            double start = 30d;
            // The window runs from 30s in to 45s before the end. Any quake of 85s or less gets no
            // heaves at all.
            double window = duration - 75d;
            if (window <= 10d)
            {
                return 0f;
            }

            float best = 0f;
            for (int i = 0; i < count; i++)
            {
                // Each heave falls in its own 1/count slice of the window, placed between 15% and
                // 75% into that slice. Two heaves therefore never start closer than 40% of a slice
                // apart. Example: a 375s quake with 3 heaves gives a 300s window, so heave 0
                // starts between 45s and 105s.
                double at = start + window * (i + 0.15 + 0.6 * Hash01(seed, 300 + i)) / count;
                float hold = Mathf.Lerp(4f, 7f, Hash01(seed, 320 + i));              // seconds at the top
                float strength = Mathf.Lerp(0.75f, 1f, Hash01(seed, 340 + i));
                float d = (float)(t - at);
                // A heave lasts 5s rising, 4-7s holding and 6s settling, so 15-18s in all. Outside
                // that span it adds nothing.
                if (d < 0f || d > 5f + hold + 6f)
                {
                    continue;
                }

                float shape = d < 5f ? Smooth01(d / 5f) : d < 5f + hold ? 1f : 1f - Smooth01((d - 5f - hold) / 6f);
                // Overlapping heaves do not stack. The strongest shape wins.
                best = Mathf.Max(best, shape * strength);
            }

            return best;
        }

        private float UpdateJolts(long seed, double t, double duration)
        {
            // The schedule is rebuilt from scratch when the seed changes or time jumps back by
            // more than a second. After the reset the loop below replays every jolt up to now.
            if (seed != _joltSeed || t < _lastJoltAt - 1d)
            {
                _joltSeed = seed;
                _joltIndex = -1;
                _nextJoltAt = 0d;
                _lastJoltAt = -100d;
                _lastJoltStrength = 0f;
            }

            // A jolt is only scheduled while it starts more than 20 seconds before the end.
            // Several can be caught up in one pass after a stall or a time jump.
            while (t >= _nextJoltAt && _nextJoltAt < duration - 20d)
            {
                _joltIndex++;
                // The first jolt, at age 0, always has full strength. Later ones range from 0.55
                // to 1.
                float strength = _joltIndex == 0 ? 1f : Mathf.Lerp(0.55f, 1f, Hash01(seed, 200 + _joltIndex));
                // Only jolts less than a second old fire their effects. Jolts replayed after a
                // reset or a late join advance the schedule silently, without cracks, dust or tree
                // felling.
                bool crossed = t - _nextJoltAt < 1d; // this frame is the first sight of that moment
                _lastJoltAt = _nextJoltAt;
                _lastJoltStrength = strength;
                _nextJoltAt += Mathf.Lerp(7f, 18f, Hash01(seed, 100 + _joltIndex));
                if (crossed)
                {
                    OnJolt(strength);
                }
            }

            // The envelope is 1 at the moment of a jolt and falls linearly to 0 over 1.6s.
            // Example: 0.4s after a jolt it is 0.75.
            return Mathf.Clamp01(1f - (float)(t - _lastJoltAt) / 1.6f);
        }

        private void OnJolt(float strength)
        {
            JoltCounter++;
            LastJoltStrength = strength;
            PlayCrack(strength);
            // A jolt emits 18 to 34 puffs, depending on its strength.
            BurstDust(Mathf.RoundToInt(Mathf.Lerp(18, 34, strength)), strength);

            // At strike time every loose body near the player gets a downhill-and-up push.
            float slide = Mathf.Clamp(_config.EarthquakeObjectSlide.Value, 0f, 3f) * strength;
            // The scan in SlideLooseObjects keeps only bodies this client owns, so only the owner
            // pushes them.
            for (int i = 0; i < _bodies.Count; i++) // _bodies was refreshed by SlideLooseObjects
            {
                Rigidbody body = _bodies[i];
                if (body == null || body.isKinematic)
                {
                    continue;
                }

                body.WakeUp();
                // VelocityChange ignores mass, so a light item and a heavy one gain the same
                // speed. With the config at 1 and strength 1, that is 0.8 m/s downhill plus 1.1
                // m/s up.
                body.AddForce(Downhill * (0.8f * slide) + Vector3.up * (1.1f * slide), ForceMode.VelocityChange);
            }
        }

        // ---------------- camera ----------------

        // Rotate the finished camera about the player's feet, and pull the camera in if that tilt would put it through a wall. The
        // sky camera keeps the camera's unrotated rotation, so the sky stays level.
        internal void ApplyToCamera(GameCamera gc)
        {
            try
            {
                Camera sky = gc.m_skyCamera;
                // Once the tilt has ended, the sky camera gets back the local rotation saved
                // before the first tilted frame.
                if (!Active || TiltDegrees < 0.01f)
                {
                    if (_skyTouched && sky != null)
                    {
                        sky.transform.localRotation = _skyBaseLocal;
                    }
                    _skyTouched = false;
                    return;
                }

                Player local = Player.m_localPlayer;
                if (local != null && local.InIntro())
                {
                    return; // not during the intro
                }

                Transform t = gc.transform;
                Vector3 pivot = local != null ? local.transform.position : t.position;
                Quaternion oldRot = t.rotation;
                // The camera position is rotated about the feet, so the player stays in the same
                // spot on screen while the world tips.
                Vector3 pos = pivot + Inverse * (t.position - pivot);

                if (s_cameraBlockMask == -1)
                {
                    // The layer mask is looked up once and cached in a static.
                    s_cameraBlockMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
                }
                Vector3 chest = pivot + Vector3.up * 1.6f;
                RaycastHit hit;
                // The ray runs from chest height, 1.6 m up, to the tilted camera position. On a
                // hit the camera stops 0.35 m short of the hit point, toward the chest.
                if (Physics.Linecast(chest, pos, out hit, s_cameraBlockMask, QueryTriggerInteraction.Ignore))
                {
                    pos = hit.point + (chest - hit.point).normalized * 0.35f;
                }

                // The rotation is applied to the rotation as it was before this call, so it must
                // be set once per frame after the game has placed the camera. Applied twice, the
                // tilt would double.
                t.SetPositionAndRotation(pos, Inverse * t.rotation);
                // Any transforms still levelled from an earlier call are put back first, so
                // LevelCharacters stores real poses and never already-rotated ones.
                RestoreLevelled();
                if (_config.EarthquakeUprightCreatures.Value)
                {
                    LevelCharacters(t.position); // pooled transforms, restored after rendering or at the next update
                }

                // The sky camera gets the camera's rotation from before the tilt.
                if (sky != null && _config.EarthquakeLevelSky.Value)
                {
                    if (!_skyTouched)
                    {
                        _skyTouched = true;
                        _skyBaseLocal = sky.transform.localRotation;
                    }
                    // The world rotation from before the tilt is written, so the sky camera does
                    // not inherit the tilt even if it is parented to the camera.
                    sky.transform.rotation = oldRot;
                }
            }
            catch (Exception ex)
            {
                LogPatchErrorOnce(ex);
            }
        }

        // Every character within 150 m of the camera has its visual rotated along with the camera about its own feet, so it stands
        // upright in the tilted view. Levelled transforms are remembered here and put back after rendering, so game logic still sees
        // the real gameplay pose.
        private void LevelCharacters(Vector3 camPos)
        {
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null)
                {
                    continue;
                }

                Transform t = c.transform;
                // Squared distances avoid a square root; 150 m becomes 22500.
                if ((t.position - camPos).sqrMagnitude > 150f * 150f)
                {
                    continue;
                }

                GameObject visual = c.GetVisual();
                if (visual == null)
                {
                    continue;
                }

                KeepLevel(visual.transform, t.position);
            }
        }

        // Camera.onPreCull, main camera only: rotate the water surfaces along with the camera so the water looks level; restored
        // after rendering.
        internal void OnPreCull(Camera camera)
        {
            // _seaLevelled limits levelling to one pass per main-camera render. Update clears it,
            // and OnPostRender clears it too.
            if (!Active || TiltDegrees < 0.01f || _seaLevelled || camera == null || camera != GetMainCamera())
            {
                return;
            }

            _seaLevelled = true;
            if (_config.EarthquakeLevelOcean.Value)
            {
                Player local = Player.m_localPlayer;
                Vector3 pivot = local != null ? local.transform.position : camera.transform.position;
                List<WaterVolume> volumes = WaterVolume.Instances;
                for (int i = 0; i < volumes.Count; i++)
                {
                    WaterVolume w = volumes[i];
                    if (w == null || w.m_waterSurface == null)
                    {
                        continue;
                    }

                    // Water surfaces pivot about the player's feet, the same pivot as the camera,
                    // so they line up with the tilted view.
                    KeepLevel(w.m_waterSurface.transform, pivot);
                }
            }
        }

        // Restores the levelled transforms after the main camera has rendered.
        internal void OnPostRender(Camera camera)
        {
            if (camera == _mainCam)
            {
                RestoreLevelled();
                _seaLevelled = false;
            }
        }

        // Remembers the local pose in a pooled entry and rotates the transform about the pivot.
        private void KeepLevel(Transform t, Vector3 pivot)
        {
            LevelledTransform entry;
            // Entries are pooled and reused in order, so no allocation happens once the list has
            // grown to its peak size.
            if (_levelledUsed < _levelled.Count)
            {
                entry = _levelled[_levelledUsed];
            }
            else
            {
                entry = new LevelledTransform();
                _levelled.Add(entry);
            }
            _levelledUsed++;
            _applied = true;

            entry.T = t;
            // The local pose is stored, not the world pose. Restoring it puts the transform back
            // under its parent even if the parent moved in the meantime.
            entry.LocalPos = t.localPosition;
            entry.LocalRot = t.localRotation;
            // The rotation about the pivot uses Inverse, the same rotation as the camera, so the
            // object looks unrotated relative to the view.
            t.SetPositionAndRotation(pivot + Inverse * (t.position - pivot), Inverse * t.rotation);
        }

        // Puts every levelled transform back; destroyed ones are skipped.
        private void RestoreLevelled()
        {
            // _applied makes extra calls cheap. Update, ApplyToCamera, OnPostRender and Dispose
            // all call this.
            if (!_applied)
            {
                return;
            }

            for (int i = 0; i < _levelledUsed; i++)
            {
                LevelledTransform entry = _levelled[i];
                if (entry.T != null)
                {
                    entry.T.localPosition = entry.LocalPos;
                    entry.T.localRotation = entry.LocalRot;
                }
                // The reference is dropped so a pooled entry does not keep a destroyed or unloaded
                // transform reachable.
                entry.T = null;
            }
            _levelledUsed = 0;
            _applied = false;
        }

        // ---------------- main camera ----------------

        private GameCamera _mainCamOwner;
        private Camera _mainCam;


        private Camera GetMainCamera()
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null)
            {
                return null;
            }

            // The Camera component is looked up again only when the GameCamera instance changes or
            // the cached camera has been destroyed.
            if (gc != _mainCamOwner || _mainCam == null)
            {
                _mainCamOwner = gc;
                _mainCam = gc.GetComponent<Camera>();
            }

            return _mainCam;
        }

        // ---------------- steep slopes slide like normal ones ----------------

        // Called per character with the frame time. Only acts when the ground under the feet is within the character's slide angle
        // in the real frame but steeper than it in the tilted frame: the push builds up over a second and, past halfway, also marks
        // the character as sliding.
        internal void ApplySlide(Character c, float dt)
        {
            try
            {
                if (!Active || !_config.EarthquakeTilt.Value || !_config.EarthquakeSteepSliding.Value
                    || c == null || TiltDegrees < 1f)
                {
                    return;
                }

                int id = c.GetInstanceID();
                if (c.IsFlying() || c.IsSwimming() || c.IsAttached() || !c.IsOnGround())
                {
                    // A character that leaves the ground, swims, flies or is attached loses its
                    // build-up. The next steep contact starts from zero.
                    _slippage.Remove(id);
                    return;
                }

                // The character's fields and GetSlideAngle are bound once by name.
                if (s_bodyRef == null)
                {
                    s_bodyRef = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
                    s_groundNormalRef = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
                    s_slidingRef = AccessTools.FieldRefAccess<Character, bool>("m_sliding");
                    s_slideAngle = AccessTools.MethodDelegate<Func<Character, float>>(
                        AccessTools.Method(typeof(Character), "GetSlideAngle"));
                }

                Vector3 normal = s_groundNormalRef(c);
                float limit = s_slideAngle(c); // the character's own slide angle
                // Clamp01 keeps Acos in range. A normal with a negative y counts as 90 degrees.
                float groundSlope = Mathf.Acos(Mathf.Clamp01(normal.y)) * Mathf.Rad2Deg;
                if (groundSlope > limit)
                {
                    return; // already too steep to hold in the real frame as well: deliberate sliding, untouched
                }

                Vector3 down = Inverse * Vector3.down;
                // This is the slope of the same ground measured against tilted gravity.
                float toggled = Vector3.Angle(normal, -down);
                float ramp;
                _slippage.TryGetValue(id, out ramp);
                // Once the tilted slope is back within the limit, the stored build-up is dropped.
                if (toggled <= limit)
                {
                    if (ramp > 0f)
                    {
                        _slippage.Remove(id); // out of the toggled-steep band (either direction): quiet again
                    }
                    return;
                }

                // The ramp grows by dt each frame, so it reaches 1 after one second of continuous
                // time past the limit.
                ramp = Mathf.MoveTowards(ramp, 1f, dt); // one-second build-up as you pass the limit in the tilted frame
                _slippage[id] = ramp;

                // The tilted gravity is projected onto the ground plane to give the downhill
                // direction along the surface. It vanishes when gravity is parallel to the normal.
                Vector3 downhill = down - normal * Vector3.Dot(normal, down);
                if (downhill.sqrMagnitude < 0.0001f)
                {
                    return;
                }

                Rigidbody body = s_bodyRef(c);
                if (body == null)
                {
                    return;
                }

                // The push scales from 2.5 to 6 m/s per second as the tilted slope exceeds the limit by
                // 0 to 15 degrees. Example: 7.5 degrees over with a full ramp gives 4.25 m/s per second.
                float accel = Mathf.Lerp(2.5f, 6f, Mathf.Clamp01((toggled - limit) / 15f)) * ramp;
                body.AddForce(downhill.normalized * accel * dt, ForceMode.VelocityChange);
                if (ramp > 0.5f)
                {
                    s_slidingRef(c) = true; // the game's own sliding flag
                }
            }
            catch (Exception ex)
            {
                LogPatchErrorOnce(ex);
            }
        }

        private static AccessTools.FieldRef<Character, Rigidbody> s_bodyRef;

        // ---------------- loose objects slide too ----------------

        // Rigidbodies near the player that could plausibly slide at all (items, pickups, small pieces, debris, ragdolls, vehicles,
        // NOT creatures/ships/fish which define their own motion). Rescanned once a second while the ground is moving.
        private readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private readonly HashSet<Rigidbody> _bodySet = new HashSet<Rigidbody>();
        /// <summary>
        /// The result buffer is fixed at 1024. Colliders beyond that in a dense area are simply not
        /// found.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[1024];
        private float _nextBodyScanAt;

        // Every frame: a small pull along the tilted slope (the tilted gravity minus the real one) for each loose body near the
        // player that this client owns.
        private void SlideLooseObjects(float joltEnvelope)
        {
            float strength = Mathf.Max(0f, _config.EarthquakeObjectSlide.Value);
            Player local = Player.m_localPlayer;
            if (strength <= 0.001f || local == null || !_config.EarthquakeTilt.Value)
            {
                return;
            }

            if (Time.time >= _nextBodyScanAt)
            {
                // The scan runs at most once a second. Between scans the list only shrinks, as
                // destroyed or kinematic bodies are removed.
                _nextBodyScanAt = Time.time + 1f;
                ScanLooseBodies(local.transform.position);
            }

            // This is the per-frame velocity change: the difference between tilted and real
            // gravity, times the config factor and the frame time. At a tilt of θ its size is
            // about 2·sin(θ/2)·g per second. Example: 5 degrees gives roughly 0.86 m/s² at
            // strength 1.
            Vector3 push = (Inverse * Vector3.down - Vector3.down) * (Physics.gravity.magnitude * strength * Time.deltaTime);
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = _bodies.Count - 1; i >= 0; i--)
            {
                Rigidbody body = _bodies[i];
                if (body == null || body.isKinematic)
                {
                    _bodySet.Remove(body);
                    _bodies.RemoveAt(i);
                    continue;
                }

                body.WakeUp();
                body.AddForce(push, ForceMode.VelocityChange);
            }
        }

        private void ScanLooseBodies(Vector3 centre)
        {
            if (s_looseMask == -1)
            {
                // terrain/static_solid/water excluded on purpose: only things that could plausibly lie on the ground slide at all.
                s_looseMask = LayerMask.GetMask("Default", "Default_small", "item", "vehicle", "debris", "character_ghost", "ragdoll");
            }

            _bodies.Clear();
            _bodySet.Clear();
            // The scan radius is 45 m around the local player.
            int n = Physics.OverlapSphereNonAlloc(centre, 45f, _overlap, s_looseMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _overlap[i];
                Rigidbody body = col != null ? col.attachedRigidbody : null;
                if (body == null || body.isKinematic || _bodySet.Contains(body))
                {
                    continue;
                }

                // A body carrying a Character, belonging to a Ship or carrying a Fish is skipped.
                if (body.GetComponent<Character>() != null || body.GetComponentInParent<Ship>() != null
                    || body.GetComponent<Fish>() != null)
                {
                    continue; // creatures walk (or swim), ships and fish move themselves
                }

                ZNetView view = body.GetComponentInParent<ZNetView>();
                // A body with no ZNetView at all is skipped too.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue; // only the owner moves a network object; it ships back to everyone
                }

                _bodySet.Add(body);
                _bodies.Add(body);
            }
        }

        // ---------------- treefall ----------------

        // Trees near players are felled through TreeBase.Damage. Trees within 7 m of a player or near a built piece are spared.
        // Each jolt fells a tree (a strong one two), and trees also fall at a configured rate per minute, up to a configured
        // maximum per quake.
        private readonly List<TreeBase> _trees = new List<TreeBase>();
        private readonly HashSet<int> _treeIds = new HashSet<int>();
        private readonly Dictionary<int, bool> _treeProtected = new Dictionary<int, bool>();
        private readonly Collider[] _treeOverlap = new Collider[2048];
        private readonly Collider[] _pieceOverlap = new Collider[16];

        // ---------------- sound and dust state ----------------

        private GameObject _audioRoot;
        private AudioSource _rumbleA;
        private AudioSource _rumbleB;
        private AudioSource _crack;
        private AudioClip[] _rumbleClips = new AudioClip[0];
        private AudioClip[] _crackClips = new AudioClip[0];
        private bool _soundsResolved;
        private bool _soundCandidatesLogged;         // the list of suitable game sounds is written once, at the first quake
        private string _rumbleSourceName = "none";
        private bool _rumbleIsBossSound;
        private bool _useA;
        private float _nextRumbleAt;
        private float _rumbleGain;                  // smoothed so the volume never jumps
        private bool _patchErrorLogged;

        // Optional own recording on disk (Audio folder, EarthquakeSoundFile): once loaded it is used for both the rumble and the
        // jolts. Until it loads, the game sounds play.
        private UnityWebRequest _fileRequest;
        private AudioClip _fileClip;
        private bool _fileLoadStarted;

        private float _nextTreeScanAt;
        private float _nextTreeFallAt;
        private long _treeSeed;
        private int _treesFelled;
        private int _joltsSeenForTrees;

        private GameObject _dustRoot;
        private ParticleSystem _dust;
        private Material _dustMaterial;
        private Texture2D _dustTexture;
        private bool _wasHeaving;

        internal int TreesFelled
        {
            get { return _treesFelled; }
        }

        private void UpdateDust()
        {
            bool heaving = HeaveLevel > 0.05f;
            if (heaving && !_wasHeaving)
            {
                BurstDust(55, 1f); // the surge when the ground lifts
                PlayCrack(1f);
            }
            _wasHeaving = heaving;
        }

        // Spread the dust around the player rather than at one point: each puff finds its own ground height so it hugs the terrain,
        // drifting downhill while it rolls away.
        private void BurstDust(int count, float strength)
        {
            Player local = Player.m_localPlayer;
            if (!_config.EarthquakeDust.Value || local == null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }

            if (_dustRoot == null)
            {
                BuildDust();
            }

            Vector3 centre = local.transform.position;
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                // The square root of a uniform value spreads the puffs evenly over the ring area
                // instead of bunching them toward the centre. The radius runs 4 to 38 m.
                float r = Mathf.Lerp(4f, 38f, Mathf.Sqrt(UnityEngine.Random.value));
                Vector3 p = centre + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                Vector3 n;
                // TryFindGround returns the ground point in its out parameter; its y becomes the
                // puff's height. If no ground is found, the puff sits at the player's height.
                p.y = WildfireSystem.TryFindGround(p, out n) ? n.y : centre.y;
                ep.position = p + Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f);
                ep.velocity = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(0.4f, 1.6f) * strength,
                    UnityEngine.Random.Range(-0.6f, 0.6f)) + Downhill * 0.8f;
                ep.startSize = UnityEngine.Random.Range(2.5f, 6.5f) * Mathf.Lerp(0.7f, 1f, strength);
                ep.startLifetime = UnityEngine.Random.Range(4.0f, 7.0f);
                _dust.Emit(ep, 1);
            }
        }

        private void BuildDust()
        {
            _dustRoot = new GameObject("TheBrokenCycle_EarthquakeDust");
            UnityEngine.Object.DontDestroyOnLoad(_dustRoot);
            _dust = _dustRoot.AddComponent<ParticleSystem>();
            // Particles are only emitted by hand; emission and shape are disabled below.
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _dust.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At most 160 particles exist at once, so overlapping bursts can drop puffs.
            main.maxParticles = 160;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.39f, 0.31f, 0.32f), new Color(0.6f, 0.54f, 0.44f, 0.26f));
            main.startRotation = new ParticleSystem.MinMaxCurve(-3.14f, 3.14f);
            main.gravityModifier = -0.02f; // a touch of lift

            ParticleSystem.EmissionModule emission = _dust.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = _dust.shape;
            shape.enabled = false;

            ParticleSystem.SizeOverLifetimeModule sol = _dust.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.8f)); // puffs expand as they thin

            ParticleSystem.ColorOverLifetimeModule col = _dust.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystem.VelocityOverLifetimeModule vol = _dust.velocityOverLifetime;
            vol.enabled = false;

            // Procedural soft puff sprite.
            _dustTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _dustTexture.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Each coordinate is mapped to -1..1 around the texture centre, so the alpha
                    // reaches 0 at the edge circle and 1 at the centre.
                    float u = (x - 31.5f) / 31.5f, v = (y - 31.5f) / 31.5f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a); // soft smoothstep falloff
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            _dustTexture.SetPixels32(px);
            _dustTexture.Apply();

            Shader shader = Shader.Find("Sprites/Default");
            // This fallback applies when Sprites/Default is not found.
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            _dustMaterial = new Material(shader);
            _dustMaterial.mainTexture = _dustTexture;
            ParticleSystemRenderer r = _dustRoot.GetComponent<ParticleSystemRenderer>();
            r.material = _dustMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 0.25f; // puffs never cover the whole screen

            _dust.Play();
        }

        internal void UpdateTreefall(List<Player> players, long seed)
        {
            if (!Active || !_config.EarthquakeTreefall.Value || players == null || players.Count == 0)
            {
                return;
            }

            // A new seed marks a new quake. The counters reset, the first timed fall waits 4
            // seconds, and jolts counted earlier are not turned into trees.
            if (seed != _treeSeed)
            {
                _treeSeed = seed;
                _treesFelled = 0;
                _treeProtected.Clear();
                _nextTreeScanAt = 0f;
                _nextTreeFallAt = Time.time + 4f;
                _joltsSeenForTrees = JoltCounter;
            }

            // A limit of zero or less disables felling for the whole quake.
            if (_treesFelled >= Mathf.Max(0, _config.EarthquakeMaxTreefalls.Value))
            {
                return;
            }

            if (Time.time >= _nextTreeScanAt)
            {
                _nextTreeScanAt = Time.time + 4f;
                // The tree list is rebuilt every 4 seconds. FellTree removes the entries it tries,
                // so a tree tried and skipped can only come back after the next scan.
                ScanTrees(players);
            }

            if (JoltCounter != _joltsSeenForTrees) // each jolt brings a tree down with it, a strong one two
            {
                _joltsSeenForTrees = JoltCounter;
                // A jolt stronger than 0.8 fells two trees.
                int extra = LastJoltStrength > 0.8f ? 2 : 1;
                for (int i = 0; i < extra; i++)
                {
                    FellTree(players);
                }
            }

            // The rate scales with Level and can triple during a full heave. Example: 2 per minute
            // at full level with a full heave gives 6 per minute.
            float perMinute = Mathf.Max(0f, _config.EarthquakeTreesPerMinute.Value) * Level * (1f + 2f * HeaveLevel);
            if (perMinute > 0.05f && Time.time >= _nextTreeFallAt)
            {
                FellTree(players);
                // The gap is 60/perMinute seconds, jittered by ±40%. Example: 6 per minute gives 6
                // to 14 seconds.
                _nextTreeFallAt = Time.time + 60f / perMinute * UnityEngine.Random.Range(0.6f, 1.4f);
            }
        }

        private void ScanTrees(List<Player> players)
        {
            _trees.Clear();
            _treeIds.Clear();
            float radius = Mathf.Clamp(_config.EarthquakeTreefallRadius.Value, 15f, 120f);
            for (int p = 0; p < players.Count; p++)
            {
                if (players[p] == null)
                {
                    continue;
                }

                // All layers are included, because the TreeBase is found from any collider under
                // it.
                int n = Physics.OverlapSphereNonAlloc(players[p].transform.position, radius, _treeOverlap, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider col = _treeOverlap[i];
                    TreeBase tb = col != null ? col.GetComponentInParent<TreeBase>() : null;
                    // Instance ids remove duplicates when several colliders of one tree fall
                    // within reach of one or more players.
                    if (tb != null && _treeIds.Add(tb.GetInstanceID()))
                    {
                        _trees.Add(tb);
                    }
                }
            }
        }

        // True if a tree was actually felled. Picks randomly among the scanned trees.
        private bool FellTree(List<Player> players)
        {
            // At most 10 trees are tried per call, so one call costs little even when most trees
            // are spared.
            for (int attempt = 0; attempt < 10 && _trees.Count > 0; attempt++)
            {
                int i = UnityEngine.Random.Range(0, _trees.Count);
                TreeBase tree = _trees[i];
                _trees.RemoveAt(i); // each scanned tree is tried at most once per scan
                if (tree == null || !tree.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 at = tree.transform.position;
                bool someoneNearby = false;
                for (int p = 0; p < players.Count; p++)
                {
                    if (players[p] != null && (players[p].transform.position - at).sqrMagnitude < 7f * 7f)
                    {
                        someoneNearby = true;
                        break;
                    }
                }

                if (someoneNearby || IsTreeProtected(tree))
                {
                    continue;
                }

                // Trees fall within ±40 degrees of the downhill direction, with a slight downward
                // dip.
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * Downhill;
                HitData hit = new HitData();
                hit.m_point = at + Vector3.up * 2.5f;
                hit.m_dir = (dir + Vector3.down * 0.15f).normalized;
                hit.m_pushForce = 30f;
                // A chop of 5000 and a tool tier of 100 are meant to fell the tree in one hit.
                hit.m_damage.m_chop = 5000f;
                hit.m_toolTier = 100;
                hit.m_hitType = HitData.HitType.Undefined;
                tree.Damage(hit);
                _treesFelled++;
                return true;
            }

            return false;
        }

        private bool IsTreeProtected(TreeBase tree)
        {
            int id = tree.GetInstanceID();
            bool cached;
            // The protection result is cached per tree until the seed changes, so pieces built
            // during the quake are not seen.
            if (_treeProtected.TryGetValue(id, out cached))
            {
                return cached;
            }

            if (s_pieceMask == -1)
            {
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }

            float radius = Mathf.Clamp(_config.ProtectedBaseRadius.Value, 4f, 80f);
            // Only the first 16 colliders are looked at; the first one under a Piece is enough to
            // protect the tree.
            int n = Physics.OverlapSphereNonAlloc(tree.transform.position, radius, _pieceOverlap, s_pieceMask, QueryTriggerInteraction.Collide);
            cached = false;
            for (int i = 0; i < n; i++)
            {
                if (_pieceOverlap[i] != null && _pieceOverlap[i].GetComponentInParent<Piece>() != null)
                {
                    cached = true;
                    break;
                }
            }

            _treeProtected[id] = cached;
            return cached;
        }

        private static int s_pieceMask = -1;
        private static int s_looseMask = -1;

        // ---------------- sound (rumble bed + jolt cracks, at the listener) ----------------

        private void UpdateAudio(float level)
        {
            float volume = Mathf.Clamp01(_config.EarthquakeRumbleVolume.Value);
            // While the quake runs, the target never drops below 30% of the configured volume. It
            // reaches the full volume only at level 1.
            float target = level > 0.001f ? volume * (0.3f + 0.7f * level) : 0f;
            // The gain moves at most 0.6 per second, so a full fade takes over 1.6 seconds.
            _rumbleGain = Mathf.MoveTowards(_rumbleGain, target, Time.deltaTime * 0.6f);
            if (_audioRoot == null && target <= 0f)
            {
                return; // never create audio objects for nothing
            }

            EnsureAudio();
            if (_rumbleA == null)
            {
                return;
            }

            _rumbleA.volume = _rumbleGain;
            _rumbleB.volume = _rumbleGain;

            if (_rumbleGain <= 0.001f)
            {
                if (_rumbleA.isPlaying)
                {
                    _rumbleA.Stop();
                }
                if (_rumbleB.isPlaying)
                {
                    _rumbleB.Stop();
                }
                _nextRumbleAt = 0f;
                // While silent and still on a fallback sound, drop the audio objects so the boss-summon sound is looked for again
                // before the next quake.
                if (!_rumbleIsBossSound && _fileClip == null && _config.EarthquakeUseBossSummonSound.Value && _audioRoot != null)
                {
                    UnityEngine.Object.Destroy(_audioRoot);
                    _audioRoot = null;
                    _rumbleA = null;
                    _rumbleB = null;
                    _crack = null;
                    _soundsResolved = false;
                }

                return;
            }

            if (_rumbleClips.Length > 0 && Time.time >= _nextRumbleAt)
            {
                // The two sources alternate, so the next clip can start while the previous one is
                // still playing.
                AudioSource source = _useA ? _rumbleA : _rumbleB;
                _useA = !_useA;
                AudioClip clip = _rumbleClips[UnityEngine.Random.Range(0, _rumbleClips.Length)];
                source.clip = clip;
                source.pitch = clip == _fileClip ? UnityEngine.Random.Range(0.92f, 1.05f)
                    : _rumbleIsBossSound ? UnityEngine.Random.Range(0.82f, 1f) : UnityEngine.Random.Range(0.28f, 0.4f);
                source.Play();
                // Game sounds overlap by about half their length; own recordings overlap a little.
                _nextRumbleAt = Time.time + Mathf.Max(2f, clip.length / source.pitch * (clip == _fileClip ? 0.8f : 0.55f));
            }
        }

        private void PlayCrack(float strength)
        {
            EnsureAudio();
            AudioClip[] pool = _crackClips.Length > 0 ? _crackClips : _rumbleClips;
            Player local = Player.m_localPlayer;
            if (_crack == null || pool.Length == 0 || local == null)
            {
                return;
            }

            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float dist = UnityEngine.Random.Range(12f, 35f); // a little off to the side, not in your ear and not audibly far away
            _crack.transform.position = local.transform.position + new Vector3(Mathf.Cos(angle) * dist, 0.5f, Mathf.Sin(angle) * dist);
            // The file branch runs only when no crack sounds were found and the file is loaded.
            if (_crackClips.Length == 0 && _fileClip != null)
            {
                _crack.Stop();
                _crack.clip = _fileClip;
                _crack.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                _crack.volume = Mathf.Clamp01(_config.EarthquakeRumbleVolume.Value) * Mathf.Lerp(0.7f, 1f, strength);
                // The start time leaves up to 4 seconds to play. For a clip shorter than 4s it
                // always starts at 0.
                _crack.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, _fileClip.length - 4f));
                _crack.Play(); // a randomly phased part of the own recording, randomly repitched (a different shake each time)
            }
            else
            {
                _crack.pitch = _crackClips.Length > 0 ? UnityEngine.Random.Range(0.5f, 0.75f) : 0.55f;
                _crack.PlayOneShot(pool[UnityEngine.Random.Range(0, pool.Length)], Mathf.Clamp01(_config.EarthquakeRumbleVolume.Value) * Mathf.Lerp(0.6f, 1f, strength));
            }
        }

        private void EnsureAudio()
        {
            if (_audioRoot != null)
            {
                return;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            AudioMixerGroup mixer = null;
            // Sounds are resolved only once per audio setup. A failed search is retried only after
            // the rumble objects are dropped in UpdateAudio.
            if (!_soundsResolved)
            {
                _soundsResolved = true;
                if (!_soundCandidatesLogged)
                {
                    _soundCandidatesLogged = true;
                    LogSoundCandidates();
                }
                ResolveRumble(scene, ref mixer);
                _crackClips = ResolveClips(scene, _config.EarthquakeCrackSounds.Value, ref mixer, true);
                // A file that finished loading before this setup replaces the resolved rumble
                // clips here.
                UseSoundFileIfLoaded();
            }

            _audioRoot = new GameObject("TheBrokenCycle_EarthquakeAudio");
            UnityEngine.Object.DontDestroyOnLoad(_audioRoot);
            _rumbleA = CreateRumbleSource("RumbleA", mixer);
            _rumbleB = CreateRumbleSource("RumbleB", mixer);

            GameObject cr = new GameObject("Crack");
            cr.transform.SetParent(_audioRoot.transform, false);
            _crack = cr.AddComponent<AudioSource>();
            _crack.playOnAwake = false;
            _crack.spatialBlend = 1f;       // positioned in the world: a few cracks off to the side, not literally in your ear canal
            _crack.minDistance = 12f;
            _crack.maxDistance = 250f;
            _crack.rolloffMode = AudioRolloffMode.Logarithmic;
            _crack.outputAudioMixerGroup = mixer;
        }

        private AudioSource CreateRumbleSource(string name, AudioMixerGroup mixer)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(_audioRoot.transform, false);
            AudioSource source = obj.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;            // explicit: clips are drawn from the list one after another
            source.spatialBlend = 0f;       // 2D at the listener, so the bed sits under everything you do
            source.volume = 0f;
            source.outputAudioMixerGroup = mixer;

            AudioLowPassFilter filter = obj.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = _rumbleIsBossSound ? 5000 : 650;     // thunder synth is already low; boss sounds keep their character
            filter.lowpassResonanceQ = _rumbleIsBossSound ? 1f : 1.2f;

            return source;
        }

        // Order: the altar's boss-summon sound (when EarthquakeUseBossSummonSound is on), else the configured names
        // (EarthquakeRumbleSound), else sfx_thunder slowed down.
        private void ResolveRumble(ZNetScene scene, ref AudioMixerGroup mixer)
        {
            _rumbleClips = new AudioClip[0];
            _rumbleIsBossSound = false;

            if (_config.EarthquakeUseBossSummonSound.Value)
            {
                OfferingBowl[] bowls = Resources.FindObjectsOfTypeAll<OfferingBowl>();
                // The loop stops at the first altar that yields any clips.
                for (int i = 0; i < bowls.Length && _rumbleClips.Length == 0; i++)
                {
                    OfferingBowl bowl = bowls[i];
                    if (bowl == null || bowl.m_spawnBossStartEffects == null || bowl.m_spawnBossStartEffects.m_effectPrefabs == null)
                    {
                        continue;
                    }

                    List<AudioClip> found = new List<AudioClip>();
                    List<string> names = new List<string>();
                    EffectList.EffectData[] effects = bowl.m_spawnBossStartEffects.m_effectPrefabs;
                    for (int k = 0; k < effects.Length; k++)
                    {
                        if (effects[k] == null || !effects[k].m_enabled || effects[k].m_prefab == null)
                        {
                            continue;
                        }

                        if (AddClipsFrom(effects[k].m_prefab, found, ref mixer))
                        {
                            names.Add(effects[k].m_prefab.name);
                        }
                    }

                    if (found.Count > 0)
                    {
                        _rumbleClips = found.ToArray();
                        _rumbleIsBossSound = true;
                        _rumbleSourceName = "boss summon at altar '" + bowl.name + "' (" + string.Join(", ", names.ToArray()) + ")";
                    }
                }
            }

            if (_rumbleClips.Length == 0)
            {
                string[] tried = (_config.EarthquakeRumbleSound.Value ?? string.Empty).Split(',');
                for (int i = 0; i < tried.Length && _rumbleClips.Length == 0; i++)
                {
                    string name = tried[i].Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    AudioClip[] clips = ResolveClips(scene, name, ref mixer, true);
                    if (clips.Length > 0)
                    {
                        _rumbleClips = clips;
                        // Any configured name other than sfx_thunder is treated like the boss
                        // sound: a higher pitch and a wider low-pass filter.
                        _rumbleIsBossSound = !name.Equals("sfx_thunder", StringComparison.OrdinalIgnoreCase);
                        _rumbleSourceName = name;
                    }
                }
            }

            if (_rumbleClips.Length == 0)
            {
                _rumbleClips = ResolveClips(scene, "sfx_thunder", ref mixer, true);
                _rumbleIsBossSound = false;
                _rumbleSourceName = _rumbleClips.Length > 0 ? "sfx_thunder (slowed - no boss-summon sound found yet)" : "none";
            }

            _logger.LogInfo("[quake] rumble sound: " + _rumbleSourceName + ", " + _rumbleClips.Length + " clips.");
        }

        // The configured recording (EarthquakeSoundFile) from the Audio folder, loaded as an audio clip through UnityWebRequest.
        // Loading is started once; a missing or unreadable file leaves the game sounds in place.
        private void UpdateSoundFileLoad()
        {
            if (!_fileLoadStarted)
            {
                _fileLoadStarted = true;
                string file = (_config.EarthquakeSoundFile.Value ?? string.Empty).Trim();
                // An empty setting skips the lookup. Loading is never retried, whatever the
                // outcome.
                string path = file.Length == 0 ? string.Empty : StormAudioManager.FindAudioPath(file);
                if (path.Length == 0)
                {
                    if (file.Length > 0)
                    {
                        _logger.LogInfo("[quake] sound file '" + file + "' not found in the Audio folder - using game sounds.");
                    }
                    return;
                }

                try
                {
                    string uri = new Uri(path).AbsoluteUri;
                    // The request asks for MPEG audio.
                    _fileRequest = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
                    _fileRequest.SendWebRequest();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("[quake] could not start loading " + path + ": " + ex.Message);
                    _fileRequest = null;
                }
                return;
            }

            if (_fileRequest == null || !_fileRequest.isDone)
            {
                return;
            }

            try
            {
                if (_fileRequest.result == UnityWebRequest.Result.Success)
                {
                    _fileClip = DownloadHandlerAudioClip.GetContent(_fileRequest);
                    _logger.LogInfo("[quake] loaded earthquake sound file (" + (_fileClip != null ? _fileClip.length.ToString("0.0", CultureInfo.InvariantCulture) : "?") + " s).");
                    UseSoundFileIfLoaded();
                }
                else
                {
                    _logger.LogWarning("[quake] could not load the earthquake sound file: " + _fileRequest.error);
                }
            }
            finally
            {
                // The request is disposed on success and on failure, so a finished request never
                // lingers.
                _fileRequest.Dispose();
                _fileRequest = null;
            }
        }

        // Once the file is loaded (and the sound setup has run), it becomes the bed AND the cracks, and the rumble filters are
        // retuned for it.
        private void UseSoundFileIfLoaded()
        {
            // This waits for the sound setup. Otherwise ResolveRumble would overwrite the file
            // clip that was set here.
            if (_fileClip == null || !_soundsResolved)
            {
                return;
            }

            _rumbleClips = new[] { _fileClip };
            _rumbleIsBossSound = true;
            _rumbleSourceName = "sound file " + _config.EarthquakeSoundFile.Value;
            _logger.LogInfo("[quake] using the earthquake sound file for the rumble and jolts.");
            if (_rumbleA != null)
            {
                SetRumbleFilter(_rumbleA);
                SetRumbleFilter(_rumbleB);
            }
        }

        private void SetRumbleFilter(AudioSource source)
        {
            // retune the filter for the new clip type
            AudioLowPassFilter f = source != null ? source.GetComponent<AudioLowPassFilter>() : null;
            if (f != null)
            {
                f.cutoffFrequency = _rumbleIsBossSound ? 5000f : 650f;
                f.lowpassResonanceQ = 1f;
            }
        }

        private AudioClip[] ResolveClips(ZNetScene scene, string names, ref AudioMixerGroup mixer, bool quiet)
        {
            List<AudioClip> found = new List<AudioClip>();
            List<string> usedNames = new List<string>();
            ZSFX[] instances = null; // loaded lazily
            string[] tried = (names ?? string.Empty).Split(',');
            for (int n = 0; n < tried.Length; n++)
            {
                string name = tried[n].Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                // When the name is not a registered prefab, loaded ZSFX objects are searched by
                // name, ignoring case.
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    if (instances == null)
                    {
                        instances = Resources.FindObjectsOfTypeAll<ZSFX>();
                    }

                    for (int i = 0; i < instances.Length; i++)
                    {
                        if (instances[i] != null && instances[i].gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            prefab = instances[i].gameObject;
                            break;
                        }
                    }
                }

                if (prefab != null && AddClipsFrom(prefab, found, ref mixer))
                {
                    usedNames.Add(name);
                }
            }

            if (!quiet)
            {
                _logger.LogInfo("[quake] sounds '" + names + "': using " + (usedNames.Count > 0 ? string.Join(", ", usedNames.ToArray()) : "none found") + " (" + found.Count + " clips).");
            }
            return found.ToArray();
        }

        // The sound clips a prefab plays: those its ZSFX components pick from and those set on its
        // audio sources. The first mixer group found is taken when none is set yet, so the quake
        // sounds go through the same mixer (and volume slider) as the game's own.
        private static bool AddClipsFrom(GameObject prefab, List<AudioClip> found, ref AudioMixerGroup mixer)
        {
            int before = found.Count;
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                foreach (AudioClip clip in sfx.m_audioClips ?? new AudioClip[0])
                {
                    if (clip != null && !found.Contains(clip))
                    {
                        found.Add(clip);
                    }
                }
            }

            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.clip != null && !found.Contains(source.clip))
                {
                    found.Add(source.clip);
                }
                if (mixer == null)
                {
                    mixer = source.outputAudioMixerGroup;
                }
            }

            return found.Count > before;
        }

        // One-time diagnostic: every ZSFX prefab whose name suggests rock/stone/boulder/quake/spawn/summon/thunder, so
        // EarthquakeRumbleSound is a copy-paste from the log rather than guesswork.
        private void LogSoundCandidates()
        {
            string[] needles = new[] { "prespawn", "spawn", "summon", "boss", "rumbl", "quake", "tremor", "rock", "stone", "crumbl", "collaps", "erupt", "thunder" };
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> hits = new List<string>();
            ZSFX[] instances = Resources.FindObjectsOfTypeAll<ZSFX>();
            for (int i = 0; i < instances.Length && hits.Count < 100; i++)
            {
                if (instances[i] == null)
                {
                    continue;
                }

                string name = instances[i].gameObject.name;
                string lower = name.ToLowerInvariant();
                for (int n = 0; n < needles.Length; n++)
                {
                    if (lower.Contains(needles[n]) && seen.Add(name))
                    {
                        hits.Add(name);
                        break;
                    }
                }
            }

            _logger.LogInfo("[quake] game sounds that could suit an earthquake: " + string.Join(", ", hits.ToArray()));
        }

        // ---------------- status ----------------

        internal string Describe(FloodState s, double now)
        {
            if (s == null)
            {
                return string.Empty;
            }

            if (IsQuakeActive(s, now))
            {
                return " quake=active " + ((s.QuakeEndWorldSeconds - now) / 60d).ToString("0.0", CultureInfo.InvariantCulture)
                    + "m left tilt=" + TiltDegrees.ToString("0.0", CultureInfo.InvariantCulture) + "deg"
                    + (HeaveLevel > 0.05f ? " (HEAVE)" : string.Empty)
                    + " downhill=" + CompassName(Downhill) + " treesFelled=" + _treesFelled;
            }

            if (s.QuakeStartWorldSeconds > now)
            {
                return " quake=in " + (s.QuakeStartWorldSeconds - now).ToString("0", CultureInfo.InvariantCulture) + "s";
            }

            return string.Empty;
        }

        internal static string CompassName(Vector3 d)
        {
            string[] names = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Atan2(x, z) measures the angle from +z (north) clockwise toward +x (east). Adding
            // 360 and taking % 360 turns negative angles into 0..360.
            float heading = ((Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) + 360f) % 360f;
            // Rounding to the nearest 45-degree sector, with % 8, maps 337.5 degrees and above
            // back to N.
            return names[Mathf.RoundToInt(heading / 45f) % 8];
        }

        private void LogPatchErrorOnce(Exception ex)
        {
            if (!_patchErrorLogged)
            {
                _patchErrorLogged = true;
                _logger.LogError("The Floods earthquake error (logged once): " + ex);
            }
        }

        internal void Dispose()
        {
            // Levelled transforms and the sky rotation are put back before the objects are
            // destroyed, so no tilted pose outlives the system.
            RestoreLevelled();
            GameCamera gc = GameCamera.instance;
            if (_skyTouched && gc != null && gc.m_skyCamera != null)
            {
                gc.m_skyCamera.transform.localRotation = _skyBaseLocal;
            }
            if (_audioRoot != null)
            {
                UnityEngine.Object.Destroy(_audioRoot);
                _audioRoot = null;
            }
            if (_dustRoot != null)
            {
                UnityEngine.Object.Destroy(_dustRoot);
                _dustRoot = null;
            }
            if (_dustMaterial != null)
            {
                UnityEngine.Object.Destroy(_dustMaterial);
            }
            if (_dustTexture != null)
            {
                UnityEngine.Object.Destroy(_dustTexture);
            }
        }

        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        internal static float Hash01(long seed, int salt)
        {
            unchecked
            {
                // The salt is spread by the 64-bit golden-ratio constant and then mixed with
                // xor-shift-multiply steps. Nearby salts give unrelated values, and only the seed
                // and salt decide the result, so every client computes the same numbers.
                long x = seed ^ ((uint)salt * unchecked((long)0x9E3779B97F4A7C15));
                x = (x ^ (long)((ulong)x >> 33)) * unchecked((long)0xFF51AFD7ED558CCD);
                x = (x ^ (long)((ulong)x >> 33)) * unchecked((long)0xC4CEB9FE1A85EC55);
                x = x ^ (long)((ulong)x >> 33);
                // The result is the remainder mod 1,000,000 divided by 1,000,000, which always
                // lies in 0..0.999999 and never reaches 1.
                return (ulong)x % 1000000UL / 1000000f;
            }
        }

        private static int s_cameraBlockMask = -1;

        private sealed class LevelledTransform
        {
            internal Transform T;
            internal Vector3 LocalPos;
            internal Quaternion LocalRot;
        }
    }
}
