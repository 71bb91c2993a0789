// The start of the plugin outside the game: does the game's part and no more. It points the
// BepInEx config folder at BepInEx/config under the working folder, creates the stand-in world,
// loads the plugin as BepInEx's chainloader does, starts the world in the mode given on the
// command line, then hands each line of standard input to the game's console and runs the game's
// updates between lines and on a short timer. It ends at the end of its input.
//
//   Host [listen|dedicated]   listen: a listen server with a local player (the default)
//                             dedicated: a dedicated server, no local player
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using EventRewards;
using UnityEngine;

namespace Host
{
    internal static class Program
    {
        /// Seconds of game time a frame advances; the loop also runs one frame per this much real time.
        private const float FrameSeconds = 0.05f;

        private static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "listen";
            if (mode != "listen" && mode != "dedicated")
            {
                System.Console.Error.WriteLine("Использование: Host [listen|dedicated]");
                return 2;
            }

            GameWorld.Create(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"), mode == "dedicated");
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            if (mode == "listen") new GameObject("Player").AddComponent<Player>();
            GameWorld.Start();
            EngineLoop.Tick(FrameSeconds);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line, (int)(FrameSeconds * 1000)))
                {
                    if (line.Trim().Length > 0) Console.instance.TryRunCommand(line);
                }
                EngineLoop.Tick(FrameSeconds);
            }
            GameWorld.Shutdown();
            return 0;
        }
    }
}
