using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TheFloods.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheFloods.Tests
{
    /// <summary>
    /// Starts the mod in the example's world under a fresh BepInEx folder, with the given lines
    /// written to its config file first, and types console commands as a player would.
    /// </summary>
    internal sealed class ModWorld : IDisposable
    {
        internal ModWorld(string config = "", bool server = true, string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "thefloods-tests", Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(Root, "config", "modder.thefloods.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (root == null)
            {
                File.WriteAllText(ConfigPath, config);
            }
            // The engine's shared random generator is seeded, so every run rolls the same.
            UnityEngine.Random.InitState(7);
            World = HostWorld.Start(Root, server);
            World.Frames(2);
        }

        internal string Root { get; }
        internal string ConfigPath { get; }
        internal HostWorld World { get; }

        internal T Field<T>(string name) => (T)AccessTools.Field(typeof(TheFloodsPlugin), name).GetValue(World.Plugin);

        internal FloodDirector Director => Field<FloodDirector>("_director");
        internal FloodState State => Director.CurrentState;

        /// <summary>Types a command and returns what the console answered.</summary>
        internal string Type(string line)
        {
            int before = World.Console.m_chatBuffer.Count;
            World.Type(line);
            return string.Join("\n", World.Console.m_chatBuffer.Skip(before));
        }

        internal IEnumerable<string> Messages => World.Hud.m_messages.Select(m => m.Text);

        internal string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));

        public void Dispose()
        {
            World.Dispose();
        }
    }
}
