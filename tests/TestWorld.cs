using System.Collections.Generic;
using System.IO;
using EventRewards;
using UnityEngine;

namespace EventRewards.Tests
{
    /// <summary>
    /// Starts the stand-in world as examples/Host does: the plugin is loaded once per test run
    /// (its Harmony patches are process-wide), each test gets a fresh world in a fresh config
    /// folder with the catalog it writes.
    /// </summary>
    internal static class TestWorld
    {
        private static GameObject _loader;

        /// <summary>The plugin, loaded by the first world.</summary>
        public static EventRewards.Plugin Plugin { get; private set; }

        public static string ConfigPath { get; private set; }

        /// <summary>A fresh world; a listen server with a local player unless dedicated.</summary>
        public static Player Start(string catalogJson = null, bool dedicated = false)
        {
            ConfigPath = Path.Combine(Path.GetTempPath(), "er-tests", Path.GetRandomFileName());
            GameWorld.Create(ConfigPath, dedicated);
            if (catalogJson != null) System.IO.File.WriteAllText(File("rewards.json"), catalogJson);
            if (_loader == null)
            {
                _loader = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(_loader);
                Plugin = _loader.AddComponent<EventRewards.Plugin>();
            }
            Player player = dedicated ? null : new GameObject("Player").AddComponent<Player>();
            GameWorld.Start();
            Tick();
            return player;
        }

        /// <summary>Runs a console line and gives what it printed.</summary>
        public static List<string> Run(string line)
        {
            int before = Console.instance.m_lines.Count;
            Console.instance.TryRunCommand(line);
            return Console.instance.m_lines.GetRange(before, Console.instance.m_lines.Count - before);
        }

        /// <summary>Runs game frames.</summary>
        public static void Tick(int frames = 1, float seconds = 0.05f)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Tick(seconds);
        }

        public static string File(string name) => Path.Combine(ConfigPath, "elralix.EventRewards." + name);
    }
}
