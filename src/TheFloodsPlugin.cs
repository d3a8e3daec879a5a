/*
 * BepInEx plugin entry that builds the flood subsystems and forwards Unity lifecycle callbacks to
 * them. Awake creates the config, water and environment adapters and visuals, hands them to the
 * director, then applies this assembly's Harmony patches. Update registers three routed RPC
 * handlers once the network exists and ticks the director; LateUpdate and the camera callbacks
 * reapply water and drive earthquake rendering hooks, while OnGUI draws the sky overlay from
 * director state. The static Instance lets static RPC handlers reach the live plugin, and console
 * input starting with "floods" or "strongwinds" goes to the director only where it is
 * authoritative.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFloods
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class TheFloodsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "modder.thefloods";
        public const string PluginName = "The Broken Cycle";
        public const string PluginVersion = "0.16.3";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy's finally block; the static RPC handlers check it
        /// for null before using the director.
        /// </summary>
        internal static TheFloodsPlugin Instance;

        private FloodConfig _config;
        private FloodDirector _director;
        private FloodVisuals _visuals;
        private FloodWaterAdapter _waterAdapter;
        private FloodEnvironmentAdapter _environmentAdapter;
        /// <summary>
        /// Guards one-time registration; Update retries each frame until ZRoutedRpc.instance
        /// exists.
        /// </summary>
        private bool _rpcRegistered;

        private bool _loggedReady;
        /// <summary>
        /// Keeps a repeating LateTick exception from filling the log: the first one is logged in
        /// full, later ones are swallowed.
        /// </summary>
        private bool _lateErrorLogged;

        /// <summary>
        /// Reapplies flood values to a water volume after the game's own update has run on it; does
        /// nothing if the adapter isn't built yet.
        /// </summary>
        internal void ReapplyWaterAfterNativeUpdate(WaterVolume volume)
        {
            if (_waterAdapter != null) _waterAdapter.ReapplyAfterNativeUpdate(volume);
        }

        private void LateUpdate()
        {
            // Water sync and the director's late tick sit in separate try blocks, so a failure in
            // one doesn't skip the other in that frame.
            try
            {
                if (_waterAdapter != null)
                {
                    _waterAdapter.ReapplyForFrame();
                    _waterAdapter.SyncPhysicsIfNeeded();
                }
            }
            catch (Exception ex) { Logger.LogWarning("The Floods late water sync warning: " + ex.Message); }

            try
            {
                if (_director != null) _director.LateTick();
            }
            catch (Exception ex)
            {
                if (!_lateErrorLogged)
                {
                    _lateErrorLogged = true;
                    Logger.LogError("The Floods atmosphere error (logged once): " + ex);
                }
            }
        }

        /// <summary>
        /// Camera callbacks are static events, so they are subscribed only while enabled and
        /// removed on disable to stop them firing into an inactive plugin.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;
        }

        private void OnCameraPostRender(Camera camera)
        {
            try
            {
                EarthquakeSystem earthquake = EarthquakeSystem.Current;
                if (earthquake != null) earthquake.OnPostRender(camera);
            }
            catch (Exception ex) { Logger.LogWarning("The Floods earthquake render warning: " + ex.Message); }
        }

        /// <summary>
        /// Runs for each camera before culling, so water visuals are reapplied per render, not just
        /// once per frame.
        /// </summary>
        private void OnCameraPreCull(Camera camera)
        {
            try
            {
                if (_waterAdapter != null) _waterAdapter.ReapplyVisualsForRender();
                EarthquakeSystem earthquake = EarthquakeSystem.Current;
                if (earthquake != null) earthquake.OnPreCull(camera);
            }
            catch (Exception ex) { Logger.LogWarning("The Floods camera water sync warning: " + ex.Message); }
        }

        private void Awake()
        {
            Instance = this;
            // The director takes the other four objects, so they are built first; patching comes
            // after every field is assigned.
            _config = new FloodConfig(Config);
            _waterAdapter = new FloodWaterAdapter(Logger, _config);
            _environmentAdapter = new FloodEnvironmentAdapter(Logger, _config);
            _visuals = new FloodVisuals(_config);
            _director = new FloodDirector(Logger, _config, _waterAdapter, _environmentAdapter, _visuals);

            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(TheFloodsPlugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + ": loaded. Waiting for world network.");
        }

        private void Update()
        {
            try
            {
                if (!_rpcRegistered && ZRoutedRpc.instance != null)
                {
                    // Each handler takes a string payload and is keyed by a FloodDirector name
                    // constant, the same names the director sends with.
                    ZRoutedRpc.instance.Register<string>(FloodDirector.RpcState, ReceiveStateRpc);
                    ZRoutedRpc.instance.Register<string>(FloodDirector.RpcMessage, ReceiveMessageRpc);
                    ZRoutedRpc.instance.Register<string>(FloodDirector.RpcStrike, ReceiveStrikeRpc);
                    _rpcRegistered = true;
                    Logger.LogInfo("The Floods: routed RPC handlers registered.");
                }

                // The director ticks every frame, even before RPCs are registered; the ready
                // message below is logged once, when IsWorldReady first becomes true.
                _director.Tick();

                if (!_loggedReady && _director.IsWorldReady)
                {
                    _loggedReady = true;
                    Logger.LogInfo("The Floods: world controller ready. Type 'floods help' in F5 for testing controls.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("The Floods Update error: " + ex);
            }
        }

        private void OnGUI()
        {
            try
            {
                // OnGUI is called several times per frame for layout and input events; drawing
                // only on Repaint limits the overlay to one draw per frame.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                _visuals.Draw(_director.CurrentState, _director.CurrentStormStrength, _director.CurrentWildfireIntensity, _director.CurrentStormApproach, _config);
            }
            catch (Exception ex) { Logger.LogWarning("The Floods sky overlay error: " + ex.Message); }
        }

        private void OnDestroy()
        {
            try
            {
                // A throw here stops the remaining cleanup steps, but the finally block still
                // clears Instance.
                _waterAdapter.Dispose();
                if (_director != null) _director.Dispose();
                _environmentAdapter.ReleaseForcedEnvironment();
                _visuals.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("The Floods cleanup warning: " + ex.Message);
            }
            finally { Instance = null; }
        }

        private static void ReceiveStateRpc(long sender, string payload)
        {
            if (Instance == null) return;
            Instance._director.ReceiveState(payload);
        }

        private static void ReceiveMessageRpc(long sender, string message)
        {
            // Whitespace-only messages, and messages arriving before the HUD exists, are dropped.
            if (MessageHud.instance != null && !string.IsNullOrWhiteSpace(message))
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }

        private static void ReceiveStrikeRpc(long sender, string payload)
        {
            if (Instance == null) return;
            Instance._director.ReceiveStrike(payload);
        }

        /// <summary>
        /// Returns true when the input was a flood or strong-winds command and has been consumed,
        /// false so the terminal handles it normally. For example "floods help" splits to
        /// ["floods","help"] and the director receives ["help"].
        /// </summary>
        internal bool TryHandleConsoleCommand(Terminal terminal)
        {
            string original = TerminalReflection.ReadInput(terminal);
            if (string.IsNullOrWhiteSpace(original)) return false;

            // Removing empty entries tolerates repeated spaces, and the first word is compared
            // ignoring case, so "FLOODS help" also matches.
            string[] parts = original.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool flood = parts.Length > 0 && parts[0].Equals("floods", StringComparison.OrdinalIgnoreCase);
            bool wind = parts.Length > 0 && parts[0].Equals("strongwinds", StringComparison.OrdinalIgnoreCase);
            if (parts.Length == 0 || (!flood && !wind)) return false;

            // Input is cleared before the authority check, so a non-host sees the rejection
            // message instead of the terminal processing the text itself.
            TerminalReflection.ClearInput(terminal);
            if (!_director.IsAuthoritative)
            {
                TerminalReflection.Write(terminal, "The Floods: commands must be run by the world host/server.");
                return true;
            }

            // The first word chooses the director handler; only the remaining arguments are passed
            // on.
            string result = wind
                ? _director.HandleStrongWindsCommand(parts.Skip(1).ToArray())
                : _director.HandleCommand(parts.Skip(1).ToArray());

            TerminalReflection.Write(terminal, result);
            // The original input and the result are both logged, keeping a record of every command
            // run on the host.
            Logger.LogInfo("[console] " + original.Trim() + " -> " + result);
            return true;
        }
    }
}
