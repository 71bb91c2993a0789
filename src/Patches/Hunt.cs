using BepInEx;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// The hunt progress arrives inside the chest ZDO, and the chest is read here.
    /// The server check rides the ZNet tick, on the main thread.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class ZdoDeserializeHuntPatch
    {
        private static void Postfix(ZDO __instance)
        {
            // Cheap checks first, since this runs for every deserialized ZDO.
            if (!HuntServer.Watching || __instance.m_uid != HuntServer.ChestId)
                return;

            HuntServer.OnChestData(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
    internal static class ZNetUpdateHuntPatch
    {
        private static void Postfix()
        {
            // Ticks only while watching, so a client does no work here.
            if (HuntServer.Watching)
                HuntServer.Tick(Time.deltaTime);
        }
    }
}
