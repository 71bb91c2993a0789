/*
 * Drives reward revocation from two frame loops: RevocationClient.Tick from the local player's
 * Update with the frame delta, and RevocationServer.Update from ZNet.Update but only while the
 * server reports Running.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // Отзыв наград: клиент тикает на кадре локального игрока, сервер — на кадре ZNet.

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class RevocationPlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            RevocationClient.Tick(__instance, Time.deltaTime);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
    internal static class RevocationZNetUpdatePatch
    {
        private static void Postfix()
        {
            if (RevocationServer.Running) RevocationServer.Update();
        }
    }
}
