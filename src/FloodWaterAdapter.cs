using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFloods
{
    /// <summary>
    /// Moves the game's sea. Every loaded water tile stands at its own native height plus the
    /// surge the director hands in each frame. The visible surface is lifted directly, and the
    /// height the water physics reads goes through a patch on the tile's surface query, because
    /// lifting the surface alone would leave boats and swimmers at the old level.
    /// </summary>
    internal sealed class FloodWaterAdapter
    {
        /// <summary>
        /// The query patch is static, so it reaches the live adapter through this field. Dispose
        /// clears it, so an unloaded mod adds nothing to the game's answers.
        /// </summary>
        private static FloodWaterAdapter s_current;

        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;
        /// <summary>
        /// Each tile's native surface height, recorded once when the tile is first bound. Later
        /// readings could already include our own lift, so they are never taken again.
        /// </summary>
        private readonly Dictionary<WaterVolume, float> _nativeHeights = new Dictionary<WaterVolume, float>();
        private float _appliedOffset;
        /// <summary>
        /// False while every tile stands at its native height. Restoring is then free, which
        /// matters because the director restores every frame while the mod is switched off.
        /// </summary>
        private bool _lifted;
        /// <summary>
        /// What the surface query adds. It only follows the applied offset in LateUpdate, so the
        /// physics sees one level for the whole frame.
        /// </summary>
        private float _physicsOffset;
        private float _nextScanAt;

        internal FloodWaterAdapter(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
            s_current = this;
        }

        internal string BaselineDescription
        {
            get
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                int count = 0;
                foreach (KeyValuePair<WaterVolume, float> tile in _nativeHeights)
                {
                    if (tile.Key == null)
                    {
                        continue;
                    }
                    count++;
                    min = Mathf.Min(min, tile.Value);
                    max = Mathf.Max(max, tile.Value);
                }
                return count == 0
                    ? "baseline: no water tiles bound"
                    : "baseline: " + count.ToString(CultureInfo.InvariantCulture) + " water tiles, native surface " + Format(min) + "–" + Format(max) + " m";
            }
        }

        internal string AppliedDescription
        {
            get
            {
                return (_lifted ? _appliedOffset.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m" : "none")
                    + " (surface lift " + (_config.EnableOceanRendererLift.Value ? "on" : "off")
                    + ", query patch " + (_config.EnableWaterSurfaceQueryPatch.Value ? "on" : "off")
                    + ", physics " + _physicsOffset.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m)";
            }
        }

        internal void ApplySurge(float metres)
        {
            if (!_config.EnableLiveWaterLevel.Value)
            {
                RestoreOriginalWaterLevel();
                return;
            }
            ScanIfDue();
            _appliedOffset = metres;
            _lifted = true;
            ReapplyForFrame();
        }

        /// <summary>
        /// The tile's own update has just put its surface back at the sea level, so the applied
        /// height is set again before anything renders or reads it.
        /// </summary>
        internal void ReapplyAfterNativeUpdate(WaterVolume volume)
        {
            if (_lifted && volume != null && _nativeHeights.ContainsKey(volume))
            {
                ApplyTo(volume);
            }
        }

        internal void ReapplyForFrame()
        {
            if (!_lifted)
            {
                return;
            }
            foreach (WaterVolume tile in _nativeHeights.Keys)
            {
                if (tile != null)
                {
                    ApplyTo(tile);
                }
            }
        }

        /// <summary>
        /// A camera pass may have moved the surfaces since LateUpdate (the earthquake levels
        /// them), so they are set once more before the camera culls.
        /// </summary>
        internal void ReapplyVisualsForRender()
        {
            ReapplyForFrame();
        }

        internal void SyncPhysicsIfNeeded()
        {
            _physicsOffset = _lifted && _config.EnableWaterSurfaceQueryPatch.Value ? _appliedOffset : 0f;
        }

        internal void RestoreOriginalWaterLevel()
        {
            if (!_lifted)
            {
                return;
            }
            _lifted = false;
            _appliedOffset = 0f;
            _physicsOffset = 0f;
            foreach (KeyValuePair<WaterVolume, float> tile in _nativeHeights)
            {
                if (tile.Key != null)
                {
                    SetSurface(tile.Key, tile.Value);
                }
            }
        }

        internal void Dispose()
        {
            RestoreOriginalWaterLevel();
            if (s_current == this)
            {
                s_current = null;
            }
        }

        internal bool IsPointUnderKnownWater(Vector3 point)
        {
            foreach (KeyValuePair<WaterVolume, float> tile in _nativeHeights)
            {
                if (Covers(tile.Key, point) && point.y < tile.Value + _appliedOffset)
                {
                    return true;
                }
            }
            return false;
        }

        internal void LogSurfaceProbe(Vector3 position)
        {
            foreach (KeyValuePair<WaterVolume, float> tile in _nativeHeights)
            {
                if (!Covers(tile.Key, position))
                {
                    continue;
                }
                float visible = tile.Key.m_waterSurface != null ? tile.Key.m_waterSurface.transform.position.y : tile.Value;
                _logger.LogInfo("[TheFloods] WATER PROBE surface at " + Format(position.x) + "," + Format(position.z) + ": tile '" + tile.Key.name
                    + "' native=" + Format(tile.Value) + "m visible=" + Format(visible) + "m query=" + Format(tile.Key.GetWaterSurface(position)) + "m");
                return;
            }
            _logger.LogInfo("[TheFloods] WATER PROBE surface at " + Format(position.x) + "," + Format(position.z) + ": no known water tile here.");
        }

        /// <summary>
        /// Tiles load and unload with their zones, so the list is renewed every few seconds rather
        /// than every frame.
        /// </summary>
        private void ScanIfDue()
        {
            if (Time.unscaledTime < _nextScanAt)
            {
                return;
            }
            _nextScanAt = Time.unscaledTime + Mathf.Max(0.5f, _config.WaterSurfaceScanSeconds.Value);
            List<WaterVolume> gone = new List<WaterVolume>();
            foreach (WaterVolume tile in _nativeHeights.Keys)
            {
                if (tile == null)
                {
                    gone.Add(tile);
                }
            }
            foreach (WaterVolume tile in gone)
            {
                _nativeHeights.Remove(tile);
            }
            foreach (WaterVolume tile in WaterVolume.Instances)
            {
                if (tile == null || tile.m_waterSurface == null || _nativeHeights.ContainsKey(tile))
                {
                    continue;
                }
                float native = tile.m_waterSurface.transform.position.y;
                _nativeHeights[tile] = native;
                if (_config.VerboseWaterTileBindingLogs.Value)
                {
                    _logger.LogInfo("The Floods: bound water tile '" + tile.name + "' at " + Format(tile.transform.position.x) + "," + Format(tile.transform.position.z) + ", native surface " + Format(native) + " m.");
                }
            }
        }

        private void ApplyTo(WaterVolume tile)
        {
            float native = _nativeHeights[tile];
            SetSurface(tile, _config.EnableOceanRendererLift.Value ? native + _appliedOffset : native);
        }

        private static void SetSurface(WaterVolume tile, float height)
        {
            if (tile.m_waterSurface == null)
            {
                return;
            }
            Transform surface = tile.m_waterSurface.transform;
            Vector3 position = surface.position;
            surface.position = new Vector3(position.x, height, position.z);
        }

        private static bool Covers(WaterVolume tile, Vector3 point)
        {
            if (tile == null || tile.m_collider == null)
            {
                return false;
            }
            Bounds bounds = tile.m_collider.bounds;
            return point.x >= bounds.min.x && point.x <= bounds.max.x && point.z >= bounds.min.z && point.z <= bounds.max.z;
        }

        private static string Format(float value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Raises the height the game's water physics reads from a known tile by the synced offset.
        [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
        private static class TheFloodsWaterSurfaceQueryPatch
        {
            /// <summary>
            /// Only tiles the adapter has bound are raised, so a tile that loaded since the last
            /// scan answers at its native height instead of a height nobody has drawn yet.
            /// </summary>
            private static void Postfix(WaterVolume __instance, ref float __result)
            {
                FloodWaterAdapter water = s_current;
                if (water != null && water._nativeHeights.ContainsKey(__instance))
                {
                    __result += water._physicsOffset;
                }
            }
        }
    }

    // Hands each water tile to the plug-in right after the tile's own per-frame update.
    [HarmonyPatch(typeof(WaterVolume), "Update")]
    internal static class TheFloodsWaterUpdatePatch
    {
        /// <summary>
        /// The tile's update puts its surface back at the sea level, so without this the flood
        /// would vanish for the rest of the frame until LateUpdate lifted it again.
        /// </summary>
        private static void Postfix(WaterVolume __instance)
        {
            if (TheFloodsPlugin.Instance != null)
            {
                TheFloodsPlugin.Instance.ReapplyWaterAfterNativeUpdate(__instance);
            }
        }
    }
}
