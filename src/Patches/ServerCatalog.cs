using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// On a server start: loads the reward catalog and starts the delivery, revocation and hunt services.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
    internal static class ZNetStartPatch
    {
        private static void Postfix(ZNet __instance)
        {
            // ZNet.Start also runs on a client, where no server exists to start
            if (!__instance.IsServer())
                return;

            // The catalog loads before the services start, since they may read it.
            ServerCatalog.Reload();
            DeliveryServer.Init();
            RevocationServer.Init();
            HuntServer.Init();
        }
    }

    /// <summary>
    /// When ZNet goes away the catalog is emptied and every service is shut down and reset,
    /// so nothing carries over to the next world. It runs on every ZNet teardown, on clients as
    /// well as on servers, so Shutdown and Reset are also called where Init never ran.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    internal static class ZNetDestroyPatch
    {
        private static void Postfix()
        {
            // The catalog is emptied first so no shown effect uses a stale world's rewards.
            RewardState.SetCatalog(RewardCatalog.Empty);
            RewardEffects.Reset();
            ServerCatalog.Reset();
            // Services stop in reverse of the start order.
            HuntServer.Shutdown();
            RevocationServer.Shutdown();
            DeliveryServer.Shutdown();
            RevocationClient.Reset();
        }
    }
}
