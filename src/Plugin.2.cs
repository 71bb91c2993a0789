using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using BepInEx.Logging;
using EventRewards.Patches;

namespace EventRewards
{
    [BepInPlugin(Guid, "Event Rewards", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("vapok.mods.shieldmebruh", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.EventRewards";
        public const string Version = "0.5.31";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = base.Logger;

            // Settings are bound before anything else so the patches, networking and commands
            // registered below can read configured values as soon as they run.
            PluginConfig.Bind(base.Config);

            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);

            // Runs after PatchAll and reuses the same Harmony instance, so the optional shield mod
            // patches share this plugin's Guid as their owner.
            DualWield.PatchShieldMeBruh(harmony);

            RewardNetwork.Init();

            CommandManager.Instance.AddConsoleCommand(new EventRewardCommand());
            CommandManager.Instance.AddConsoleCommand(new HuntCommand());

            LocalizationManager.Instance.GetLocalization().AddTranslation("Russian", "item_newgameplusitem", "Трофей ивента");

            Log.LogInfo($"Event Rewards {Version} loaded");
        }
    }
}
