using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// Thins the fog around fogClear ships once the environment has set the frame's fog density,
    /// so the factor scales that frame's value.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    static class ShipFogClearPatch
    {
        static void Postfix()
        {
            ShipFogRuntime.ApplyFog();
        }
    }

    /// <summary>
    /// Near a rainCloud ship an empty environment override becomes the configured rain.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
    static class ShipRainCloudPatch
    {
        static void Postfix(EnvMan __instance, ref string __result)
        {
            __result = ShipRainRuntime.Override(__instance, __result);
        }
    }
}
