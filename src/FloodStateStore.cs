/*
 * Keeps one FloodState per world as a text file, in a folder under the BepInEx config path named
 * by the plugin GUID. Load neither throws nor returns null: a missing file, unreadable content or
 * an I/O error each give a fresh default state, and the last two are logged. Save logs failures
 * instead of throwing.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.IO;

namespace TheFloods
{
    internal sealed class FloodStateStore
    {
        private readonly ManualLogSource _logger;
        private readonly string _folder;

        internal FloodStateStore(ManualLogSource logger)
        {
            _logger = logger;
            _folder = Path.Combine(Paths.ConfigPath, TheFloodsPlugin.PluginGuid);
        }

        internal FloodState Load(string worldName)
        {
            try
            {
                var path = GetPath(worldName);
                if (!File.Exists(path))
                {
                    return new FloodState();
                }

                if (FloodState.TryDeserialize(File.ReadAllText(path), out var state))
                {
                    return state;
                }

                _logger.LogWarning("The Floods: state file could not be read, beginning a fresh inactive state.");
            }
            catch (Exception exception)
            {
                _logger.LogError("The Floods: could not load state: " + exception.Message);
            }
            return new FloodState();
        }

        internal void Save(string worldName, FloodState state)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                var path = GetPath(worldName);
                var temporaryPath = path + ".tmp";
                File.WriteAllText(temporaryPath, state.Serialize());
                // The text goes to a .tmp file first and is then copied over the real file, so a
                // write that fails partway leaves the previous save in place.
                File.Copy(temporaryPath, path, true);
                File.Delete(temporaryPath);
            }
            catch (Exception exception)
            {
                _logger.LogError("The Floods: could not save state: " + exception.Message);
            }
        }

        private string GetPath(string worldName)
        {
            // A null or blank world name maps to UnknownWorld, and characters not allowed in file
            // names become '_', so "A/B" is stored as A_B.floods-state.txt.
            var safeName = string.IsNullOrWhiteSpace(worldName) ? "UnknownWorld" : worldName;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalid, '_');
            }
            return Path.Combine(_folder, safeName + ".floods-state.txt");
        }
    }
}
