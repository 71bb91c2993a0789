/*
 * Starts the test world once and checks the plugin's startup wiring. The config file must have the
 * server limits section, and every Harmony patch must be applied once under the plugin's own id.
 * The guarded RPC hash must come from the mod's RPC name, the console commands must answer with
 * usage text, and reward items must be translated.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace EventRewards.Tests.Plugin
{
    public class PluginLoadTests
    {
        [Fact]
        public void Awake_BindsConfig_PatchesOnce_RegistersRpcCommandsAndText()
        {
            // One start runs Awake, so every assertion below checks what that single startup did.
            TestWorld.Start();

            Assert.Contains("[Limits (server)]", System.IO.File.ReadAllText(TestWorld.Plugin.Config.ConfigFilePath));
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.True(patched.Count > 50);
            Assert.DoesNotContain(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("buildRange:"));
            foreach (var method in patched)
            {
                var info = Harmony.GetPatchInfo(method);
                // A patch class listed twice in any group would mean its patches were applied more
                // than once.
                foreach (var group in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
                    Assert.Equal(group.Count, group.Select(p => p.PatchMethod.DeclaringType.Name).Distinct().Count());
                Assert.All(info.Owners, o => Assert.Equal(EventRewards.Plugin.Guid, o));
            }
            // The guard compares incoming method hashes with this value, so it must equal the
            // stable hash of the RPC name.
            Assert.Equal("elralix.EventRewards.rpc".GetStableHashCode(), EventRewards.Patches.RoutedRpcSenderGuard.GuardedMethodHash);
            Assert.StartsWith("Использование: eventreward", TestWorld.Run("eventreward").Single());
            Assert.StartsWith("Использование: eventhunt", TestWorld.Run("eventhunt nope").Single());
            Assert.Equal("Трофей ивента", LocalizationManager.Instance.TryTranslate("Russian", "item_newgameplusitem"));
        }
    }
}
