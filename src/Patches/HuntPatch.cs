using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Передаёт данные сундука охоты в HuntServer, когда читается ZDO с его id.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    static class ZdoDeserializeHuntPatch
    {
        static void Postfix(ZDO __instance)
        {
            // Deserialize runs for every ZDO read, so the cheap Watching flag is tested first.
            if (HuntServer.Watching && __instance.m_uid == HuntServer.ChestId)
                HuntServer.OnChestData(__instance);
        }
    }

    /// <summary>
    /// Тик охоты — после ZNet.Update.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Update")]
    static class ZNetUpdateHuntPatch
    {
        static void Postfix()
        {
            if (HuntServer.Watching)
                HuntServer.Tick(Time.deltaTime);
        }
    }

    /// <summary>
    /// Запуск серверных служб — только на сервере.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Start")]
    static class ZNetStartPatch
    {
        static void Postfix(ZNet __instance)
        {
            // Clients never start the server services.
            if (!__instance.IsServer())
                return;
            // The catalog is reloaded before the services are initialised.
            ServerCatalog.Reload();
            DeliveryServer.Init();
            RevocationServer.Init();
            HuntServer.Init();
        }
    }

    /// <summary>
    /// Сброс состояния при выходе из мира.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    static class ZNetDestroyPatch
    {
        static void Postfix()
        {
            // Runs on every ZNet teardown, on clients as well as on servers. Shutdown and Reset
            // are therefore also called where Init never ran.
            RewardState.SetCatalog(EventRewards.Core.RewardCatalog.Empty);
            RewardEffects.Reset();
            // don't leak one world's catalog into the next
            ServerCatalog.Reset();
            // Services stop in the reverse of their start order.
            HuntServer.Shutdown();
            RevocationServer.Shutdown();
            DeliveryServer.Shutdown();
            RevocationClient.Reset();
        }
    }
}
