// The start of the plugin outside the game: does the game's part and no more. It points the
// BepInEx config folder at BepInEx/config under the working folder, creates the stand-in world,
// loads the plugin as BepInEx's chainloader does, starts the world in the mode given on the
// command line, then hands each line of standard input to the game's console and runs the game's
// updates between lines and on a short timer. It ends at the end of its input.
//
//   Host [listen|dedicated] [address] [port]   listen: a listen server with a local player (the
//                             default); dedicated: a dedicated server, no local player. Both take
//                             clients on address:port (127.0.0.1 and ZNetTransport.DefaultPort by
//                             default); adminlist.txt in the working folder names the admins' ids.
//   Host client [address] [port] [id]          a client with a local player, connected to the
//                             server there; id is its host name and its player's name ("client"
//                             by default): started again with the same id, it is the same player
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
            string address = args.Length > 1 ? args[1] : "127.0.0.1";
            int port = ZNetTransport.DefaultPort;
            if (mode != "listen" && mode != "dedicated" && mode != "client" || args.Length > 2 && !int.TryParse(args[2], out port))
            {
                System.Console.Error.WriteLine("Использование: Host [listen|dedicated] [адрес] [порт] | Host client [адрес] [порт] [id]");
                return 2;
            }

            string id = mode == "client" ? (args.Length > 3 ? args[3] : "client") : null;
            GameWorld.Create(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"), mode == "dedicated", id);
            ZNet.instance.m_isServer = mode != "client";
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            if (mode != "dedicated") new GameObject("Player").AddComponent<Player>();
            GameWorld.Start();
            ZNet.instance.m_transport = mode == "client"
                ? ZNetTransport.Connect(address, port, id)
                : ZNetTransport.Listen(address, port);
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
