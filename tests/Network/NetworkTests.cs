/*
 * Checks the mod across processes and on the wire. One test starts Host processes, a dedicated
 * server and client sessions, on a free loopback port. It follows catalog sync, an admin's reload,
 * give, queue, cancel, revoke and unrevoke requests, delivery on reconnect and the server-side
 * admin check, by waiting for lines in each process's output. The other tests stay in-process: a
 * client whose server lacks the mod gets a single message for server commands, and a routed call
 * whose declared sender differs from the peer that delivered it is dropped and logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Logging;
using Jotunn.Managers;
using Xunit;

namespace EventRewards.Tests.Network
{
    public class NetworkTests
    {
        /// <summary>
        /// Single quotes keep the literals readable; Catalog swaps them for double quotes.
        /// </summary>
        const string Sword = "{'id':'sword','basePrefab':'SwordIron','name':'Меч ивента'}";
        const string Coins = "{'id':'coins','basePrefab':'Coins','name':'Монеты','stack':50}";

        /// <summary>
        /// For example, Catalog(Sword) gives {"rewards":[{"id":"sword",...}]} once the quotes are
        /// swapped.
        /// </summary>
        static string Catalog(params string[] entries) => ("{'rewards':[" + string.Join(",", entries) + "]}").Replace('\'', '"');

        /// <summary>A Host process in a fresh working folder, fed through stdin; waits read its
        /// output since the last line sent.</summary>
        sealed class Host : IDisposable
        {
            readonly Process _process;
            readonly List<string> _lines = new List<string>();
            /// <summary>
            /// The index in _lines where output after the last sent line starts. WaitFor searches
            /// only from there, so a line printed before a send cannot satisfy a later wait.
            /// </summary>
            int _mark;
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "er-tests", Path.GetRandomFileName());

            public Host(Action<string> prepare, params string[] args)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
                prepare?.Invoke(Dir);
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
                foreach (string arg in args) info.ArgumentList.Add(arg);
                _process = Process.Start(info);
                // Runs on a reader thread. Lines are added under the lock, and PulseAll wakes any
                // waiting WaitFor. A null Data, marking the end of output, adds nothing but still
                // wakes waiters.
                _process.OutputDataReceived += (_, e) => { lock (_lines) { if (e.Data != null) _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
                _process.BeginOutputReadLine();
            }

            public void Send(string line)
            {
                // The mark is set before writing, so even an instant reply lands after it.
                lock (_lines) _mark = _lines.Count;
                _process.StandardInput.WriteLine(line);
            }

            public string WaitFor(string text)
            {
                // The call returns the first matching line after the mark. If none comes within 30
                // seconds, the assert fails and shows everything seen since the mark. Monitor.Wait
                // releases the lock until a new line arrives or the time left runs out.
                var until = DateTime.UtcNow.AddSeconds(30);
                lock (_lines)
                {
                    while (true)
                    {
                        string found = _lines.Skip(_mark).FirstOrDefault(l => l.Contains(text));
                        if (found != null) return found;
                        var left = until - DateTime.UtcNow;
                        Assert.True(left > TimeSpan.Zero, $"no '{text}' in:\n" + string.Join("\n", _lines.Skip(_mark)));
                        Monitor.Wait(_lines, left);
                    }
                }
            }

            public void Dispose()
            {
                _process.StandardInput.Close();
                // Closing stdin lets the Host exit. If it has not exited within 10 seconds, the
                // whole process tree is killed.
                if (!_process.WaitForExit(10000)) _process.Kill(true);
            }
        }

        [Fact]
        public void ClientHosts_GetTheCatalog_AndAnAdminsRequestsReachTheServer()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            string catalogFile = null, adminFile = null;
            using var server = new Host(dir =>
            {
                catalogFile = Path.Combine(dir, "BepInEx", "config", "elralix.EventRewards.rewards.json");
                File.WriteAllText(catalogFile, Catalog(Sword));
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "elralix.EventRewards.cfg"),
                    "[Delivery (server)]\nCheckIntervalSeconds = 1\nSettleSeconds = 0\n");
                // Only the first client's name is on the server's admin list.
                File.WriteAllText(adminFile = Path.Combine(dir, "adminlist.txt"), "// admins\nalice\n");
            }, "dedicated", "127.0.0.1", port);
            server.WaitFor("[ZNet] сервер слушает 127.0.0.1:" + port);

            using var alice = new Host(null, "client", "127.0.0.1", port, "alice");
            alice.WaitFor("[ZNet] подключено к серверу (администратор)");
            alice.WaitFor("Получено наград с сервера: 1");
            alice.Send("eventreward list");
            alice.WaitFor("sword: Меч ивента (SwordIron, качество 1)");
            // alice's character reached the server, which binds her code before bob comes
            server.WaitFor("новый игрок @1");

            using var bob = new Host(null, "client", "127.0.0.1", port, "bob");
            // The exact match shows the second client connects without the administrator mark.
            Assert.Equal("[ZNet] подключено к серверу", bob.WaitFor("[ZNet] подключено к серверу"));
            bob.WaitFor("Получено наград с сервера: 1");
            server.WaitFor("новый игрок @2");

            // a reload asked by a client admin reads the server's file and reaches every client
            File.WriteAllText(catalogFile, Catalog(Sword, Coins));
            alice.Send("eventreward reload");
            alice.WaitFor("eventreward reload: Загружено наград: 2");
            bob.WaitFor("Получено наград с сервера: 2");
            bob.Send("eventreward list");
            bob.WaitFor("coins: Монеты (Coins, качество 1)");
            bob.Send("eventreward queue");
            // This refusal text differs from the one the server returns at the end, once the admin
            // list is emptied.
            bob.WaitFor("Отказано: нужны права администратора");
            bob.Dispose();
            server.WaitFor("[ZNet] отключился bob");
            Thread.Sleep(1500);   // the server's next check, once a second, finds him gone

            alice.Send("eventreward give coins @2");
            // The player who left is still known as @2, so the give is queued as #1 and waits for
            // his next login.
            alice.WaitFor("eventreward give: в очереди #1 coins → @2 bob; игрок не в игре — доставка при следующем входе");
            alice.Send("eventreward queue");
            alice.WaitFor("#1 coins «Монеты» → @2 bob");
            alice.Send("eventreward cancel 1");
            alice.WaitFor("eventreward cancel: #1 coins → @2 bob отменена");
            // bob comes back under his id: the same player gets what waited for him
            alice.Send("eventreward give sword @2");
            alice.WaitFor("доставка при следующем входе");
            // Reconnecting under the same name maps to player @2, and the waiting sword is dropped
            // at his feet.
            using var bobAgain = new Host(null, "client", "127.0.0.1", port, "bob");
            bobAgain.WaitFor("[MessageHud] Дар асов: «Меч ивента» лежит у ваших ног");
            alice.Send("eventreward players bob");
            alice.WaitFor("@2 bob — в игре");
            bobAgain.Dispose();
            // delivered by her character on the server, the message shown on her client
            alice.Send("eventreward give sword @1");
            alice.WaitFor("[MessageHud] Дар асов: «Меч ивента» лежит у ваших ног");
            alice.Send("eventreward revoke sword @1");
            // Revoke and unrevoke use their own numbering, shown as #1 here.
            alice.WaitFor("eventreward revoke: #1 изъятие sword «Меч ивента» у @1 alice");
            alice.Send("eventreward unrevoke #1");
            alice.WaitFor("eventreward unrevoke: #1 sword у @1 alice отменено");
            alice.Send("eventhunt status");
            // The hunt module answers over the same link, and it reports stopped because nothing
            // started it.
            alice.WaitFor("Ивент seeker_hunt_1: остановлен");

            // the server checks its admin list on every request
            File.WriteAllText(adminFile, "");
            alice.Send("eventreward queue");
            alice.WaitFor("eventreward queue: отказано, нужны права администратора");

            server.Dispose();
            // After the server exits, the client notices the lost connection and refuses server
            // commands itself.
            alice.WaitFor("[ZNet] соединение с сервером потеряно");
            alice.Send("eventreward queue");
            alice.WaitFor("Нет подключения к серверу");
        }

        [Theory]
        [InlineData("eventreward reload")]
        [InlineData("eventreward queue")]
        [InlineData("eventhunt status")]
        public void ClientWhoseServerLacksTheMod_GetsItsMessage(string line)
        {
            TestWorld.Start();
            ZNet.instance.m_isServer = false;
            // Declares a server that runs Jotunn but not this mod. The finally block resets this,
            // so later tests see no server info.
            SynchronizationManager.Instance.SetServerInfo(true, new[] { "Jotunn" });
            try
            {
                Assert.Equal("На сервере нет мода Event Rewards", TestWorld.Run(line).Single());
            }
            finally
            {
                SynchronizationManager.Instance.SetServerInfo(false, null);
            }
        }

        [Fact]
        public void SenderGuard_DropsACallWhoseDeclaredSenderDidNotDeliverIt()
        {
            TestWorld.Start(Catalog(Sword));
            // Only the name "admin" is an admin. Both peers send their replies into the same list.
            ZNet.instance.m_adminList = new List<string> { "admin" };
            var replies = new List<string>();
            ZNetPeer admin = Peer(43, "admin", replies), mallory = Peer(42, "mallory", replies);

            // mallory's reload request under the admin's uid runs nothing and is answered to no one
            ZRoutedRpc.instance.RPC_RoutedRPC(mallory.m_rpc, ReloadRequest(43));
            Assert.Empty(replies);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("подменённым отправителем: заявлен 43, пришёл от 42"));

            // The same package from the peer whose uid matches its declared sender runs, and the
            // reply goes back to that peer.
            ZRoutedRpc.instance.RPC_RoutedRPC(admin.m_rpc, ReloadRequest(43));
            Assert.StartsWith("eventreward reload: Загружено наград: 1", replies.Single());
        }

        // A connected peer; the text replies among the packages sent to it are collected.
        static ZNetPeer Peer(long uid, string host, List<string> replies)
        {
            var peer = new ZNetPeer(new ZSocket(host, pkg =>
            {
                var p = new ZPackage(pkg.GetArray());
                // Skips the routed header in the order ReloadRequest writes it, so the next read
                // is the mod's argument package.
                p.ReadLong(); p.ReadLong(); p.ReadLong(); p.ReadZDOID(); p.ReadInt();
                var args = p.ReadPackage();
                // Only packages whose first argument byte is 3 are kept, and the string that
                // follows is taken as the reply text.
                if (args.ReadByte() == 3) replies.Add(args.ReadString());
            }), false) { m_uid = uid };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        // The routed header (msg id, sender, target, target ZDO, method), then the mod's package.
        static ZPackage ReloadRequest(long declaredSender)
        {
            var request = new ZPackage();
            // The kind byte of the mod's request, which this test expects to run a reload.
            request.Write((byte)2);
            var pkg = new ZPackage();
            // Message id 1, followed by the declared sender the guard checks against the
            // delivering peer.
            pkg.Write(1L);
            pkg.Write(declaredSender);
            // The target is this session's own id.
            pkg.Write(ZDOMan.GetSessionID());
            pkg.Write(ZDOID.None);
            pkg.Write("elralix.EventRewards.rpc".GetStableHashCode());
            pkg.Write(request);
            // The package is rebuilt from its bytes so that reading starts at the front.
            return new ZPackage(pkg.GetArray());
        }
    }
}
