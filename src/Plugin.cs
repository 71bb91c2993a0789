/*
 * Registers the mod with BepInEx on load, binding its config, applying Harmony patches, starting
 * reward networking and adding two console commands, then advances the ship fog runtime every
 * frame. Config is bound before any patching or network setup runs.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

using BepInEx.Configuration;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
using EventRewards.Patches;
using static EventRewards.ShipFogRuntime;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EventRewards
{
    [BepInPlugin(Guid, "Event Rewards", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("vapok.mods.shieldmebruh", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.EventRewards";
        public const string Version = "0.5.36";
        /// <summary>
        /// Static so other classes can log through Plugin.Log once Awake has set it.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = this.Logger;
            PluginConfig.Bind(Config);
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Reuses the same Harmony instance for the optional shield mod's patches.
            Patches.DualWield.PatchShieldMeBruh(harmony);
            RewardNetwork.Init();
            CommandManager.Instance.AddConsoleCommand(new EventRewardCommand());
            CommandManager.Instance.AddConsoleCommand(new HuntCommand());
            LocalizationManager.Instance.GetLocalization().AddTranslation("Russian", "item_newgameplusitem", "Трофей ивента");
            Log.LogInfo($"Event Rewards {Version} loaded");
        }

        private void Update()
        {
            // Passes the seconds since the last frame, so fog timing follows real time rather than
            // frame count.
            ShipFogRuntime.Update(Time.deltaTime);
        }
    }
}
