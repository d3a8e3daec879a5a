/*
 * Loads optional fire art for the wildfire visuals from one of three sources and reports which
 * source is active. The first call to EnsureLoaded runs DetectAndLoad, which picks a source from
 * the config: an AssetBundle of named prefabs, a folder of PNG textures, or procedural visuals.
 * Auto tries the bundle first, then the folder. Each loader fills the shared prefab or texture
 * fields only when it succeeds. Every reload or mode switch first calls UnloadAll, which releases
 * the bundle and destroys the decoded textures. Any failed step leaves the mode at Procedural,
 * with a status message that DescribeStatus reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFloods
{
    // Manages the optional Unity Particle Pack fire art (prefabs + textures), used in the
    // visual layer only.
    // Loading paths are optional: if the TheBrokenCycle AssetBundle or the texture folder is
    // missing, unreadable, or decodes to nothing, the manager falls back to procedural visuals.
    internal sealed class WildfireVfxManager
    {
        /// <summary>
        /// These names are joined under the BepInEx plugin path or this assembly's folder to build
        /// the default bundle and texture locations. The bundle is looked for both with and without
        /// the .bundle extension.
        /// </summary>
        private const string PluginFolderName = "TheBrokenCycle";
        private const string AssetsFolderName = "Assets";
        private const string AssetBundleFileName = "thebrokencycle_firevfx";
        private const string AssetBundleFileNameWithExtension = "thebrokencycle_firevfx.bundle";
        private const string TextureFolderName = "Fire";

        /// <summary>
        /// Config entries are read through .Value at each use and are not cached, so a Reload picks
        /// up changed mode, enable flag, paths and debug-logging settings.
        /// </summary>
        private readonly ManualLogSource _logger;
        private readonly FloodConfig _config;

        /// <summary>
        /// The bundle stays open while AssetBundle mode is active, because the prefabs and their
        /// textures belong to it.
        /// </summary>
        private AssetBundle? _bundle;
        private GameObject? _firePrefab;
        private GameObject? _smokePrefab;
        private GameObject? _sparksPrefab;
        private GameObject? _emberBedPrefab;
        private GameObject? _emberGustPrefab;

        /// <summary>
        /// Textures decoded from the folder. Each one may be null on its own, and this class
        /// creates them, so UnloadAll destroys them.
        /// </summary>
        private Texture2D? _flame01;
        private Texture2D? _flame02;
        private Texture2D? _flame03;
        private Texture2D? _emberGlow;
        private Texture2D? _smoke01;
        private Texture2D? _smoke02;
        private Texture2D? _spark01;
        private Texture2D? _ash01;

        /// <summary>
        /// Taken from the prefab materials in AssetBundle mode. They belong to the bundle, so
        /// UnloadAll only drops these references and does not destroy the textures.
        /// </summary>
        private Texture? _prefabFlameTexture;
        private Texture? _prefabSmokeTexture;
        private Texture? _prefabSparkTexture;
        /// <summary>
        /// White is the neutral tint. It stays in place when the fire prefab yields no texture or
        /// its material has no color property.
        /// </summary>
        private Color _prefabFlameTint = Color.white;

        /// <summary>
        /// Starts at Procedural and falls back to it whenever a requested source fails to load.
        /// </summary>
        private WildfireVfxSourceMode _activeMode = WildfireVfxSourceMode.Procedural;
        private bool _loaded;
        /// <summary>
        /// Holds the outcome of the last load attempt for DescribeStatus. Every Try method
        /// overwrites it on both success and failure.
        /// </summary>
        private string _statusMessage = "Not loaded yet.";

        internal WildfireVfxManager(ManualLogSource logger, FloodConfig config)
        {
            _logger = logger;
            _config = config;
        }

        internal WildfireVfxSourceMode ActiveMode => _activeMode;

        /// <summary>
        /// Null unless AssetBundle mode is active and the bundle held a prefab with that name. A
        /// bundle is accepted with only some of the five prefabs, so any of these can be null.
        /// </summary>
        internal GameObject? FirePrefab => _firePrefab;
        internal GameObject? SmokePrefab => _smokePrefab;
        internal GameObject? SparksPrefab => _sparksPrefab;
        internal GameObject? EmberBedPrefab => _emberBedPrefab;
        internal GameObject? EmberGustPrefab => _emberGustPrefab;

        internal Texture? PrefabFlameTexture => _prefabFlameTexture;
        internal Texture? PrefabSmokeTexture => _prefabSmokeTexture;
        internal Texture? PrefabSparkTexture => _prefabSparkTexture;
        internal Color PrefabFlameTint => _prefabFlameTint;

        /// <summary>
        /// Falls back through the numbered files. With only flame_02.png and flame_03.png present,
        /// flame_02 is returned. All Select methods return null outside Textures mode, because
        /// UnloadAll clears these fields and only TryLoadTextures sets them.
        /// </summary>
        internal Texture2D? SelectFlameTexture()
        {
            return _flame01 != null ? _flame01 : (_flame02 != null ? _flame02 : _flame03);
        }

        /// <summary>
        /// Uses smoke_02 only when smoke_01.png was missing or failed to decode.
        /// </summary>
        internal Texture2D? SelectSmokeTexture()
        {
            return _smoke01 != null ? _smoke01 : _smoke02;
        }

        internal Texture2D? SelectEmberGlowTexture()
        {
            return _emberGlow;
        }

        internal Texture2D? SelectSparkTexture()
        {
            return _spark01;
        }

        internal Texture2D? SelectAshTexture()
        {
            return _ash01;
        }

        // Lazy initial load: safe to call every time a wildfire VFX object is about to be
        // created. Only probes the filesystem once until the manager is disposed.
        internal void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            // The flag is set before loading, so an exception or a failed probe is not retried on
            // every call. Only Reload, the Force methods or Dispose followed by EnsureLoaded probe
            // again, and what a Reload or Force method loaded before then is unloaded first.
            _loaded = true;
            UnloadAll();
            DetectAndLoad();
        }

        // Support utilities: reload or switch the source without restarting the game.
        internal void Reload()
        {
            // Reload neither checks nor sets _loaded, so it probes again on every call. Like
            // EnsureLoaded, it follows the enable flag and the configured mode, unlike the Force
            // methods.
            UnloadAll();
            DetectAndLoad();
        }

        internal void ForceProcedural()
        {
            // Unloading first matters here: otherwise an open bundle or decoded textures would
            // stay referenced while the mode reports Procedural.
            UnloadAll();
            _activeMode = WildfireVfxSourceMode.Procedural;
            _statusMessage = "Forced procedural mode; optional Unity VFX assets unloaded.";
        }

        internal void ForceAssetBundle()
        {
            // ForceAssetBundle and ForceTextures ignore EnableParticlePackVfx and WildfireVfxMode
            // and write no summary log line. The Try method still sets the status message.
            UnloadAll();
            _activeMode = TryLoadAssetBundle() ? WildfireVfxSourceMode.AssetBundle : WildfireVfxSourceMode.Procedural;
        }

        internal void ForceTextures()
        {
            UnloadAll();
            _activeMode = TryLoadTextures() ? WildfireVfxSourceMode.Textures : WildfireVfxSourceMode.Procedural;
        }

        internal string DescribeStatus()
        {
            // Shows the active mode next to the configured one, so a failed request shows up, for
            // example, as mode=Procedural with configured=AssetBundle.
            return "Wildfire VFX: mode=" + _activeMode
                + " configured=" + _config.WildfireVfxMode.Value
                + " enabled=" + _config.EnableParticlePackVfx.Value
                + ". " + _statusMessage;
        }

        internal void Dispose()
        {
            // Clearing the flag lets the next EnsureLoaded probe the filesystem again.
            UnloadAll();
            _loaded = false;
        }

        private void DetectAndLoad()
        {
            // When this flag is off it overrides every mode, Auto included, and nothing is loaded.
            if (!_config.EnableParticlePackVfx.Value)
            {
                _activeMode = WildfireVfxSourceMode.Procedural;
                _statusMessage = "Unity Particle Pack VFX disabled by config; using procedural wildfire visuals.";
                return;
            }

            // Explicit modes try only one source. Each failed attempt overwrites _statusMessage,
            // so when Auto falls through to Procedural the message describes the texture-folder
            // attempt, not the bundle attempt.
            switch (_config.WildfireVfxMode.Value)
            {
                case WildfireVfxSourceMode.AssetBundle:
                    _activeMode = TryLoadAssetBundle() ? WildfireVfxSourceMode.AssetBundle : WildfireVfxSourceMode.Procedural;
                    break;

                case WildfireVfxSourceMode.Textures:
                    _activeMode = TryLoadTextures() ? WildfireVfxSourceMode.Textures : WildfireVfxSourceMode.Procedural;
                    break;

                case WildfireVfxSourceMode.Procedural:
                    _activeMode = WildfireVfxSourceMode.Procedural;
                    _statusMessage = "Procedural mode selected by config.";
                    break;

                case WildfireVfxSourceMode.Auto:
                default:
                    if (TryLoadAssetBundle())
                    {
                        _activeMode = WildfireVfxSourceMode.AssetBundle;
                    }
                    else if (TryLoadTextures())
                    {
                        _activeMode = WildfireVfxSourceMode.Textures;
                    }
                    else
                    {
                        _activeMode = WildfireVfxSourceMode.Procedural;
                    }
                    break;
            }

            if (_activeMode == WildfireVfxSourceMode.Procedural && string.IsNullOrEmpty(_statusMessage))
            {
                _statusMessage = "Using fallback procedural wildfire visuals (no optional Unity VFX assets found or enabled).";
            }

            // This summary is always logged at Info level. The texture names come from the bundle
            // prefabs, so they read "none" in Textures and Procedural modes.
            _logger.LogInfo("[TheBrokenCycle] Wildfire VFX mode=" + _activeMode
                + " flameTexture=" + (_prefabFlameTexture != null ? _prefabFlameTexture.name : "none")
                + " smokeTexture=" + (_prefabSmokeTexture != null ? _prefabSmokeTexture.name : "none")
                + " | " + _statusMessage);
        }

        private bool TryLoadAssetBundle()
        {
            // A missing bundle is logged as a warning whether or not debug logging is on. In Auto
            // mode the warning therefore appears even when textures load afterwards.
            string? path = ResolveAssetBundlePath();
            if (string.IsNullOrEmpty(path))
            {
                _statusMessage = "No fire AssetBundle found (looked in: " + string.Join(" | ", GetAssetBundleSearchPaths().ToArray()) + "). Using procedural visuals.";
                _logger.LogWarning("[TheBrokenCycle] " + _statusMessage);
                return false;
            }

            try
            {
                // A null result and a thrown exception both end in returning false, one handled
                // here and the other in the catch below.
                AssetBundle? bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    _statusMessage = "AssetBundle at '" + path + "' failed to load (built with an incompatible Unity version?). Using procedural visuals.";
                    _logger.LogWarning("[TheBrokenCycle] " + _statusMessage);
                    return false;
                }

                _logger.LogInfo("[TheBrokenCycle] Loaded fire AssetBundle: " + path);

                // Each prefab is optional. A missing name yields null without failing the load.
                GameObject? fire = SafeLoadPrefab(bundle, "TBC_WildfireNode_Fire");
                GameObject? smoke = SafeLoadPrefab(bundle, "TBC_WildfireNode_Smoke");
                GameObject? sparks = SafeLoadPrefab(bundle, "TBC_WildfireNode_Sparks");
                GameObject? emberBed = SafeLoadPrefab(bundle, "TBC_EmberBed");
                GameObject? emberGust = SafeLoadPrefab(bundle, "TBC_EmberGust");

                // Only a bundle holding none of the five names is rejected; it is unloaded here so
                // it is not left open. A single prefab, such as TBC_EmberBed alone, is enough to
                // accept the bundle.
                if (fire == null && smoke == null && sparks == null && emberBed == null && emberGust == null)
                {
                    _statusMessage = "AssetBundle at '" + path + "' loaded but contained none of the expected TBC_* prefabs. Using procedural visuals.";
                    if (_config.DebugWildfireVfxLogging.Value)
                    {
                        _logger.LogInfo("[TheBrokenCycle] " + _statusMessage);
                    }
                    bundle.Unload(true);
                    return false;
                }

                // Fields are assigned only after the bundle is accepted. A rejected bundle
                // therefore leaves them as UnloadAll cleared them.
                _bundle = bundle;
                _firePrefab = fire;
                _smokePrefab = smoke;
                _sparksPrefab = sparks;
                _emberBedPrefab = emberBed;
                _emberGustPrefab = emberGust;

                Color flameTint;
                // The tint is kept only when the flame texture came from the same material;
                // otherwise it stays white. Tints from the smoke and spark materials are read and
                // then discarded.
                _prefabFlameTexture = ExtractMainTexture(fire, out flameTint);
                if (_prefabFlameTexture != null)
                {
                    _prefabFlameTint = flameTint;
                }
                Color unusedTint;
                _prefabSmokeTexture = ExtractMainTexture(smoke, out unusedTint);
                _prefabSparkTexture = ExtractMainTexture(sparks, out unusedTint);

                _statusMessage = "Enhanced VFX Mode: AssetBundle loaded from '" + path + "'. Prefabs found: "
                    + DescribePrefabAvailability() + ". Textures: flame=" + (_prefabFlameTexture != null)
                    + " smoke=" + (_prefabSmokeTexture != null) + " spark=" + (_prefabSparkTexture != null) + ".";

                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogInfo("[TheBrokenCycle] " + _statusMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged only when debug logging is on, but its message still
                // reaches DescribeStatus.
                _statusMessage = "AssetBundle load failed: " + ex.Message + ". Using procedural visuals.";
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] " + _statusMessage);
                }
                return false;
            }
        }

        /// <summary>
        /// Contains is checked first, so a missing name returns null directly. An exception while
        /// loading also becomes null, so the other prefabs can still load.
        /// </summary>
        private GameObject? SafeLoadPrefab(AssetBundle bundle, string name)
        {
            try
            {
                if (bundle == null || !bundle.Contains(name))
                {
                    return null;
                }
                return bundle.LoadAsset<GameObject>(name);
            }
            catch (Exception ex)
            {
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Failed to load prefab '" + name + "' from AssetBundle: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Lists the found prefabs in a fixed order, for example "Fire, EmberGust" when only those
        /// two exist, or "none".
        /// </summary>
        private string DescribePrefabAvailability()
        {
            List<string> names = new List<string>();
            if (_firePrefab != null)
            {
                names.Add("Fire");
            }
            if (_smokePrefab != null)
            {
                names.Add("Smoke");
            }
            if (_sparksPrefab != null)
            {
                names.Add("Sparks");
            }
            if (_emberBedPrefab != null)
            {
                names.Add("EmberBed");
            }
            if (_emberGustPrefab != null)
            {
                names.Add("EmberGust");
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Searches the prefab and all its children, inactive ones included. It returns the texture
        /// of the first particle renderer whose shared material yields one, trying mainTexture,
        /// then _BaseMap, then _MainTex. The tint comes from _BaseColor, or else _Color, on that
        /// same material. Whenever null is returned, the tint is white.
        /// </summary>
        private Texture? ExtractMainTexture(GameObject? prefab, out Color tint)
        {
            tint = Color.white;
            if (prefab == null)
            {
                return null;
            }
            try
            {
                ParticleSystemRenderer[] renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Material? material = renderers[i] != null ? renderers[i].sharedMaterial : null;
                    if (material == null)
                    {
                        continue;
                    }
                    Texture? texture = material.mainTexture;
                    if (texture == null && material.HasProperty("_BaseMap"))
                    {
                        texture = material.GetTexture("_BaseMap");
                    }
                    if (texture == null && material.HasProperty("_MainTex"))
                    {
                        texture = material.GetTexture("_MainTex");
                    }
                    if (texture != null)
                    {
                        if (material.HasProperty("_BaseColor"))
                        {
                            tint = material.GetColor("_BaseColor");
                        }
                        else if (material.HasProperty("_Color"))
                        {
                            tint = material.GetColor("_Color");
                        }
                        return texture;
                    }
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Texture extraction failed for '" + prefab.name + "': " + ex.Message);
                }
            }
            return null;
        }

        private bool TryLoadTextures()
        {
            // Uses the configured folder only if it exists, otherwise the default folder. The
            // failure message names only the default folder, even when a folder path is
            // configured.
            string? folder = ResolveTextureFolder();
            if (string.IsNullOrEmpty(folder))
            {
                _statusMessage = "No optional fire texture folder found at '" + GetDefaultTextureFolder() + "'. Using procedural visuals.";
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogInfo("[TheBrokenCycle] " + _statusMessage);
                }
                return false;
            }

            // Each file is tried on its own and any subset is accepted; the Select methods cover
            // the gaps.
            _flame01 = LoadOptionalTexture(folder, "flame_01.png");
            _flame02 = LoadOptionalTexture(folder, "flame_02.png");
            _flame03 = LoadOptionalTexture(folder, "flame_03.png");
            _emberGlow = LoadOptionalTexture(folder, "ember_glow.png");
            _smoke01 = LoadOptionalTexture(folder, "smoke_01.png");
            _smoke02 = LoadOptionalTexture(folder, "smoke_02.png");
            _spark01 = LoadOptionalTexture(folder, "spark_01.png");
            _ash01 = LoadOptionalTexture(folder, "ash_01.png");

            // When none of the eight files decoded, no texture object was kept, so there is
            // nothing to destroy before returning false.
            if (_flame01 == null && _flame02 == null && _flame03 == null && _emberGlow == null && _smoke01 == null
                && _smoke02 == null && _spark01 == null && _ash01 == null)
            {
                _statusMessage = "Texture folder '" + folder + "' exists but contained none of the expected PNG files. Using procedural visuals.";
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogInfo("[TheBrokenCycle] " + _statusMessage);
                }
                return false;
            }

            _statusMessage = "Enhanced VFX Mode: texture folder '" + folder + "'. Textures found: " + DescribeTextureAvailability() + ".";
            if (_config.DebugWildfireVfxLogging.Value)
            {
                _logger.LogInfo("[TheBrokenCycle] " + _statusMessage);
            }

            return true;
        }

        /// <summary>
        /// Lists file stems in a fixed order, for example "flame_01, smoke_02", or "none".
        /// </summary>
        private string DescribeTextureAvailability()
        {
            List<string> names = new List<string>();
            if (_flame01 != null) names.Add("flame_01");
            if (_flame02 != null) names.Add("flame_02");
            if (_flame03 != null) names.Add("flame_03");
            if (_emberGlow != null) names.Add("ember_glow");
            if (_smoke01 != null) names.Add("smoke_01");
            if (_smoke02 != null) names.Add("smoke_02");
            if (_spark01 != null) names.Add("spark_01");
            if (_ash01 != null) names.Add("ash_01");
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        private Texture2D? LoadOptionalTexture(string folder, string fileName)
        {
            // A missing file returns null without any log entry. Read and decode problems are
            // logged, but only when debug logging is on.
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // Start at a minimum size; LoadImage resizes to match the decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Clamp stops edge pixels from wrapping onto the opposite edge when sampled. The
                // constructor passed false for mipmaps, so there is only one mip level.
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // On a decode failure the texture is destroyed here, because no field holds it yet
                // and UnloadAll would never reach it.
                if (!TryDecodePng(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    if (_config.DebugWildfireVfxLogging.Value)
                    {
                        _logger.LogWarning("[TheBrokenCycle] Could not decode texture: " + path);
                    }
                    return null;
                }
                return texture;
            }
            catch (Exception ex)
            {
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogWarning("[TheBrokenCycle] Failed to load texture '" + path + "': " + ex.Message);
                }
                return null;
            }
        }

        private static bool TryDecodePng(Texture2D texture, byte[] bytes)
        {
            // ImageConversion is resolved by name and signature at runtime. Failure is harmless:
            // the caller destroys the texture.
            try
            {
                // Without this type no file can be decoded, every texture comes back null, and
                // Textures mode falls back to Procedural.
                Type? imageConversion = AccessTools.TypeByName("UnityEngine.ImageConversion");
                if (imageConversion == null)
                {
                    return false;
                }
                MethodInfo? loadImage = AccessTools.Method(imageConversion, "LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]) });
                // LoadImage is static, so the invoke target is null. Only a boxed true counts as
                // success; a null or non-bool result is treated as failure. On success, LoadImage
                // resizes the texture to the decoded image.
                return loadImage != null && loadImage.Invoke(null, new object[] { texture, bytes }) is bool loaded && loaded;
            }
            catch
            {
                return false;
            }
        }

        private string? ResolveAssetBundlePath()
        {
            // A configured path is used when the file exists. Otherwise the search continues
            // through the default locations instead of failing.
            string configured = _config.FireAssetBundlePath.Value;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if (File.Exists(configured))
                {
                    return configured;
                }
                if (_config.DebugWildfireVfxLogging.Value)
                {
                    _logger.LogInfo("[TheBrokenCycle] Configured FireAssetBundlePath not found: " + configured);
                }
            }

            // The first existing candidate wins, in the order GetAssetBundleSearchPaths builds.
            foreach (string candidate in GetAssetBundleSearchPaths())
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static List<string> GetAssetBundleSearchPaths()
        {
            // The order is: the two default paths under the BepInEx plugins folder, then four
            // paths relative to this assembly's folder. When the assembly already sits in the
            // TheBrokenCycle plugin folder, the first two assembly-relative paths repeat the
            // defaults, which only costs an extra File.Exists.
            List<string> paths = new List<string>
            {
                GetDefaultAssetBundlePathNoExtension(),
                GetDefaultAssetBundlePathWithExtension()
            };
            try
            {
                // If the assembly location is empty or the lookup throws, only the two default
                // paths remain.
                string? pluginDir = Path.GetDirectoryName(typeof(WildfireVfxManager).Assembly.Location);
                if (!string.IsNullOrEmpty(pluginDir))
                {
                    paths.Add(Path.Combine(pluginDir, Path.Combine(AssetsFolderName, AssetBundleFileName)));
                    paths.Add(Path.Combine(pluginDir, Path.Combine(AssetsFolderName, AssetBundleFileNameWithExtension)));
                    paths.Add(Path.Combine(pluginDir, AssetBundleFileName));
                    paths.Add(Path.Combine(pluginDir, AssetBundleFileNameWithExtension));
                }
            }
            catch
            {
            }
            return paths;
        }

        private string? ResolveTextureFolder()
        {
            // Unlike a configured bundle path, a configured folder that does not exist is skipped
            // without a log message.
            string configured = _config.FireTextureFolderPath.Value;
            if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
            {
                return configured;
            }
            string fallback = GetDefaultTextureFolder();
            return Directory.Exists(fallback) ? fallback : null;
        }

        private static string GetDefaultAssetBundlePathNoExtension()
        {
            return Path.Combine(Paths.PluginPath, Path.Combine(PluginFolderName, Path.Combine(AssetsFolderName, AssetBundleFileName)));
        }

        private static string GetDefaultAssetBundlePathWithExtension()
        {
            return Path.Combine(Paths.PluginPath, Path.Combine(PluginFolderName, Path.Combine(AssetsFolderName, AssetBundleFileNameWithExtension)));
        }

        private static string GetDefaultTextureFolder()
        {
            return Path.Combine(Paths.PluginPath, Path.Combine(PluginFolderName, Path.Combine(AssetsFolderName, TextureFolderName)));
        }

        private void UnloadAll()
        {
            // References are cleared before the bundle is unloaded, because Unload(true) destroys
            // every object loaded from it, the prefabs and their textures included. Objects handed
            // out earlier by the getters or Select methods must not be used after a Reload, a
            // Force call or Dispose.
            _firePrefab = null;
            _smokePrefab = null;
            _sparksPrefab = null;
            _emberBedPrefab = null;
            _emberGustPrefab = null;

            _prefabFlameTexture = null;
            _prefabSmokeTexture = null;
            _prefabSparkTexture = null;
            _prefabFlameTint = Color.white;

            if (_bundle != null)
            {
                try
                {
                    // An exception from Unload is only logged. _bundle is cleared either way, so
                    // the next load starts fresh.
                    _bundle.Unload(true);
                }
                catch (Exception ex)
                {
                    if (_config.DebugWildfireVfxLogging.Value)
                    {
                        _logger.LogWarning("[TheBrokenCycle] AssetBundle unload warning: " + ex.Message);
                    }
                }
                _bundle = null;
            }

            // This class created the folder textures, so it destroys them explicitly; Unity's
            // Destroy takes effect at the end of the frame.
            DestroyTexture(ref _flame01);
            DestroyTexture(ref _flame02);
            DestroyTexture(ref _flame03);
            DestroyTexture(ref _emberGlow);
            DestroyTexture(ref _smoke01);
            DestroyTexture(ref _smoke02);
            DestroyTexture(ref _spark01);
            DestroyTexture(ref _ash01);
        }

        private static void DestroyTexture(ref Texture2D? texture)
        {
            // Uses Unity's overloaded null test, so a texture that was already destroyed is
            // skipped. The ref parameter clears the caller's field.
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
        }
    }
}
