// Stand-in driver (not game API and not the real game code): sets up a fresh world of the stand-in
// in which the plugin loads and runs, as the game does when a world starts.
using System.IO;
using UnityEngine;

public static class GameWorld
{
    /// <summary>The object carrying the world's managers (ZNet, ZNetScene, ObjectDB, HUD …).</summary>
    public static GameObject Root { get; private set; }

    /// <summary>A fresh listen server (or a dedicated one) whose BepInEx config folder is
    /// <paramref name="configPath"/>. ZNet is not started yet, so the plugin can load first; then
    /// <see cref="Start"/>. A named <paramref name="player"/> is kept as the game keeps a character:
    /// the same name is the same player id; without a name the player is a new "Игрок".</summary>
    public static void Create(string configPath, bool dedicated = false, string player = null)
    {
        Shutdown();
        EngineLoop.Reset();
        Ship.Instances.Clear();
        ShieldGenerator.m_instances.Clear();
        EffectArea.Clear();
        Character.Clear();
        Directory.CreateDirectory(configPath);
        BepInEx.Paths.ConfigPath = configPath;

        var random = new System.Random();
        new ZDOMan(random.NextInt64(1L, long.MaxValue));
        Root = new GameObject("_GameWorld");
        Root.AddComponent<ZNet>().m_isDedicated = dedicated;
        new ZRoutedRpc().Register("ShowMessage",
            (sender, pkg) => MessageHud.instance?.ShowMessage((MessageHud.MessageType)pkg.ReadInt(), pkg.ReadString()));
        Root.AddComponent<ZNetScene>();
        Root.AddComponent<ObjectDB>();
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<RandEventSystem>();
        Root.AddComponent<Console>();
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Hud>();
        Root.AddComponent<EnvMan>();
        // A player's game has a graphics device and the main camera; a dedicated server has neither.
        Application.isBatchMode = dedicated;
        SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        if (!dedicated) new GameObject("Main Camera").AddComponent<Camera>().transform.SetParent(Root.transform, false);
        Root.AddComponent<Game>().m_playerProfile = player != null
            ? new PlayerProfile(1L + (uint)player.GetStableHashCode(), player)
            : new PlayerProfile(random.NextInt64(1L, long.MaxValue), "Игрок");
    }

    /// <summary>Starts the world: ZNet.Start, as the game does once the scene is up.</summary>
    public static void Start() => ZNet.instance.Start();

    /// <summary>A world object made from the prefab table, with its ZDO, at the position.</summary>
    public static GameObject Spawn(string prefab, Vector3 position) => Prefabs.Instantiate(prefab, position);

    /// <summary>Ends the world: its managers are destroyed (ZNet.OnDestroy runs).</summary>
    public static void Shutdown()
    {
        if (Root != null) Object.Destroy(Root);
        Root = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}
