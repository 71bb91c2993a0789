// Stand-in for the Jotunn modding library (not the real library): console commands, translations,
// and plugin RPCs carried over the game's routed RPCs, with the initial sync sent to joining peers.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "Jotunn";
    }
}

namespace Jotunn.Configs
{
    /// Placeholder: the plugin only imports this namespace.
    public sealed class CommandConfig { }
}

namespace Jotunn.Extensions
{
    /// Placeholder: the plugin only imports this namespace.
    public static class ObjectExtensions { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class ModCompatibility
    {
        /// On the server (or with no network) the loaded plugins; on a client the server's plugin
        /// list received on connect.
        public static bool IsModuleOnServer(string guid)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return Chainloader.PluginInfos.ContainsKey(guid);
            return Managers.SynchronizationManager.Instance.ServerHasPlugin(guid);
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual List<string> CommandOptionList() => new List<string>();
        public abstract void Run(string[] args);
    }

    public sealed class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler m_serverReceive, m_clientReceive;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            m_serverReceive = serverReceive;
            m_clientReceive = clientReceive;
        }

        public string Name { get; }

        public void SendPackage(long target, ZPackage package) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (var peer in peers) SendPackage(peer.m_uid, package);
        }

        /// The routed call's argument is the sent package; the server or client handler runs to
        /// its end at once.
        internal void Receive(long sender, ZPackage args)
        {
            var handler = ZNet.instance != null && ZNet.instance.IsServer() ? m_serverReceive : m_clientReceive;
            var run = new Coroutine(null, handler?.Invoke(sender, args.ReadPackage()));
            while (run.Step()) { }
        }

        public override string ToString() => Name;
    }

    public sealed class CustomLocalization
    {
        internal readonly Dictionary<(string, string), string> m_texts = new Dictionary<(string, string), string>();

        public void AddTranslation(string language, string token, string text) => m_texts[(language, token)] = text;
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly Dictionary<string, ConsoleCommand> m_commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        /// A command added again under the same name replaces the earlier one.
        public void AddConsoleCommand(ConsoleCommand cmd) => m_commands[cmd.Name] = cmd;

        internal ConsoleCommand Find(string name) => m_commands.TryGetValue(name, out var cmd) ? cmd : null;
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;

        /// The kept translation of a token (without its $), null when there is none.
        public string TryTranslate(string lang, string token) =>
            m_localization.m_texts.TryGetValue((lang, token), out var text) ? text : null;
    }

    public sealed class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        private readonly Dictionary<string, CustomRPC> m_rpcs = new Dictionary<string, CustomRPC>();

        /// Registers now when a router exists, else when the next one is made (RegisterAll).
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            m_rpcs[name] = rpc;
            ZRoutedRpc.instance?.Register(name, rpc.Receive);
            return rpc;
        }

        /// Called by a new ZRoutedRpc: registers every RPC made so far.
        public void RegisterAll()
        {
            foreach (var rpc in m_rpcs.Values) ZRoutedRpc.instance.Register(rpc.Name, rpc.Receive);
        }
    }

    public sealed class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        private readonly Dictionary<string, (CustomRPC rpc, Func<ZPackage> build)> m_initial = new Dictionary<string, (CustomRPC, Func<ZPackage>)>();
        private bool m_isAdmin;
        private readonly HashSet<string> m_serverPlugins = new HashSet<string>();

        /// True on the server (or with no network); on a client, what the server said on connect.
        public bool PlayerIsAdmin => ZNet.instance == null || ZNet.instance.IsServer() || m_isAdmin;

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageGenerator) =>
            m_initial[rpc.Name] = (rpc, packageGenerator);

        /// Server side: a peer became ready, so it gets every initial package.
        public void OnPeerJoined(ZNetPeer peer)
        {
            foreach (var (rpc, build) in m_initial.Values) rpc.SendPackage(peer.m_uid, build());
        }

        /// Client side: the server's answer on connect.
        public void SetServerInfo(bool isAdmin, IEnumerable<string> serverPlugins)
        {
            m_isAdmin = isAdmin;
            m_serverPlugins.Clear();
            if (serverPlugins != null) m_serverPlugins.UnionWith(serverPlugins);
        }

        internal bool ServerHasPlugin(string guid) => m_serverPlugins.Contains(guid);
    }
}
