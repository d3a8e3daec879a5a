using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TheFloods.Example
{
    /// <summary>
    /// The host's part: what BepInEx and the game would do. It sets the BepInEx root folder,
    /// builds a small world (a coast with a sea to the west and a ridge to the east, a grove, a
    /// local player, water tiles, weather, the camera, the message display and the console), loads
    /// the plug-in as the loader does, and runs frames. The tests start the mod through this too.
    /// </summary>
    public sealed class HostWorld : IDisposable
    {
        public const float SeaLevel = 30f;
        public const double DaySeconds = 1800d;

        private int _printedLines;
        private int _printedMessages;
        private int _printedHealth = -1;

        private HostWorld()
        {
        }

        public ZNet Net { get; private set; }
        public EnvMan Weather { get; private set; }
        public Player LocalPlayer { get; private set; }
        public Terminal Console { get; private set; }
        public MessageHud Hud { get; private set; }
        public GameCamera Camera { get; private set; }
        public List<WaterVolume> WaterTiles { get; } = new List<WaterVolume>();
        public List<TreeBase> Trees { get; } = new List<TreeBase>();
        public TheFloodsPlugin Plugin { get; private set; }

        /// <summary>
        /// Builds the world and loads the plug-in. The world clock starts at the given day; a
        /// client world is one whose network is not the server.
        /// </summary>
        public static HostWorld Start(string bepInExRoot, bool server = true, int startDay = 10, string worldName = "Example")
        {
            Paths.SetRoot(bepInExRoot);
            HostWorld world = new HostWorld();
            world.Build(server, startDay, worldName);
            world.LoadPlugin();
            return world;
        }

        /// <summary>Terrain: land rising gently east from a western shore, and a steep ridge from x = 100.</summary>
        public static float GroundHeight(float x, float z)
        {
            float height = 34f + 0.06f * x + 1.5f * Mathf.Sin(0.04f * z);
            return x > 100f ? height + Mathf.Min(x - 100f, 30f) * 0.7f : height;
        }

        public static Heightmap.Biome Biome(float x, float z)
        {
            if (GroundHeight(x, z) < SeaLevel)
            {
                return Heightmap.Biome.Ocean;
            }
            if (x > 100f)
            {
                return Heightmap.Biome.Mountain;
            }
            return z < 0f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
        }

        public void LoadPlugin()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<TheFloodsPlugin>();
        }

        public void UnloadPlugin()
        {
            if (Plugin != null)
            {
                UnityEngine.Object.Destroy(Plugin.gameObject);
            }
            Plugin = null;
        }

        public void Frames(int count, float deltaTime = 0.05f)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(deltaTime);
            }
        }

        /// <summary>Lets world time pass in half-second frames.</summary>
        public void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / 0.5f));
            Frames(frames, seconds / frames);
        }

        /// <summary>Types a line into the game console and presses Enter, then runs a frame.</summary>
        public void Type(string line)
        {
            Console.m_input.text = line;
            Console.InputText();
            Frames(1);
        }

        /// <summary>
        /// Console lines and centre messages that have appeared since the last call, and the local
        /// player's health when the health bar (empty at zero) would show a new value.
        /// </summary>
        public List<string> TakeOutput()
        {
            List<string> output = new List<string>();
            for (; _printedLines < Console.m_chatBuffer.Count; _printedLines++)
            {
                output.Add("> " + Console.m_chatBuffer[_printedLines]);
            }
            for (; _printedMessages < Hud.m_messages.Count; _printedMessages++)
            {
                output.Add("[" + Hud.m_messages[_printedMessages].Type + "] " + Hud.m_messages[_printedMessages].Text);
            }
            int health = Mathf.CeilToInt(Mathf.Max(0f, LocalPlayer.GetHealth()));
            if (health != _printedHealth)
            {
                _printedHealth = health;
                output.Add("[Health] " + health);
            }
            return output;
        }

        /// <summary>Unloads the plug-in and clears the world, as when the game quits.</summary>
        public void Dispose()
        {
            UnloadPlugin();
            new Harmony(TheFloodsPlugin.PluginGuid).UnpatchAll(TheFloodsPlugin.PluginGuid);
            EngineLoop.Reset();
            ZRoutedRpc.instance = null;
            WorldGenerator.instance = null;
        }

        private void Build(bool server, int startDay, string worldName)
        {
            Net = new GameObject("ZNet").AddComponent<ZNet>();
            Net.m_isServer = server;
            Net.m_worldName = worldName;
            Net.m_netTime = startDay * DaySeconds + 300d;
            new ZRoutedRpc(server ? 1L : 2L);
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>().m_waterLevel = SeaLevel;
            new WorldGenerator(GroundHeight, Biome);

            Weather = new GameObject("EnvMan").AddComponent<EnvMan>();
            Weather.m_dayLengthSec = (long)DaySeconds;
            Weather.m_environments.Add(new EnvSetup { m_name = "Clear" });
            Weather.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
            Weather.m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_isWet = true });
            Weather.m_environments.Add(new EnvSetup { m_name = "Misty" });
            Weather.m_naturalEnvironment = "Clear";
            Weather.m_windDir = new Vector3(1f, 0f, 0.3f).normalized;
            Weather.m_dirLight = new GameObject("Sun").AddComponent<Light>();
            Weather.m_dirLight.type = LightType.Directional;

            for (int x = -2; x <= 2; x++)
            {
                for (int z = -2; z <= 2; z++)
                {
                    GameObject zone = new GameObject("Zone " + x + "," + z);
                    zone.transform.position = new Vector3(x * 64f, 0f, z * 64f);
                    zone.AddComponent<Heightmap>();
                }
            }
            for (int z = -1; z <= 1; z++)
            {
                GameObject tile = new GameObject("WaterTile " + z);
                tile.transform.position = new Vector3(-96f, SeaLevel, z * 64f);
                WaterTiles.Add(tile.AddComponent<WaterVolume>());
            }
            for (int i = 0; i < 16; i++)
            {
                Trees.Add(AddTree(new Vector3(30f + (i % 4) * 11f, 0f, -20f + (i / 4) * 13f)));
            }

            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            GameObject thunder = new GameObject("sfx_thunder");
            thunder.SetActive(false);
            thunder.AddComponent<AudioSource>();
            thunder.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("thunder_01", 44100 * 4, 1, 44100, false) };
            scene.m_prefabs.Add(thunder);

            GameObject playerObject = new GameObject("Player");
            playerObject.transform.position = new Vector3(20f, GroundHeight(20f, 0f), 0f);
            LocalPlayer = playerObject.AddComponent<Player>();
            LocalPlayer.m_playerID = server ? 1001L : 1002L;
            Player.m_localPlayer = LocalPlayer;

            Camera = new GameObject("GameCamera").AddComponent<GameCamera>();
            Hud = new GameObject("MessageHud").AddComponent<MessageHud>();
            Console = new GameObject("Console").AddComponent<Terminal>();
        }

        public TreeBase AddTree(Vector3 at, string name = "Beech1")
        {
            GameObject tree = new GameObject(name);
            tree.transform.position = new Vector3(at.x, GroundHeight(at.x, at.z), at.z);
            tree.layer = LayerMask.NameToLayer("static_solid");
            BoxCollider trunk = tree.AddComponent<BoxCollider>();
            trunk.center = new Vector3(0f, 4f, 0f);
            trunk.size = new Vector3(0.8f, 8f, 0.8f);
            return tree.AddComponent<TreeBase>();
        }
    }
}
