/*
 * Supplies the configured rain environment when the vanilla override is empty and the local player
 * is within range of a rain-cloud ship tracked by ShipFogRuntime. _active carries the in-range
 * state from one call to the next and is passed back into ShipRain.InRange. Exists caches, per
 * EnvMan instance and name, whether that environment is defined, so the search and its warning run
 * only when one of the two changes.
 */
using System.Collections.Generic;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// Replaces an empty environment override with the configured rain
    /// environment while the local player is near a rain-cloud ship.
    /// </summary>
    internal static class ShipRainRuntime
    {
        private static bool _active;
        private static EnvMan _checkedMan;
        private static string _checkedName;
        private static bool _exists;

        public static string Override(EnvMan man, string vanilla)
        {
            // A non-empty vanilla override always wins and clears the rain state.
            if (!string.IsNullOrEmpty(vanilla))
            {
                _active = false;
                return vanilla;
            }
            Player player = Player.m_localPlayer;
            if (player == null || man == null)
            {
                _active = false;
                return vanilla;
            }
            float range = PluginConfig.RainCloudRange.Value;
            float distance = ShipFogRuntime.NearestRainDistance(player.transform.position);
            // The previous state is passed in, so the result can depend on whether rain was
            // already active, not only on the current distance.
            _active = ShipRain.InRange(_active, distance, range);
            if (!_active) return vanilla;

            string environment = PluginConfig.RainCloudEnvironment.Value;
            // A null setting is treated as empty; surrounding whitespace is trimmed before the
            // lookup.
            environment = environment == null ? "" : environment.Trim();
            return ShipRain.Override(vanilla, _active, player.InInterior(), environment, Exists(man, environment));
        }

        private static bool Exists(EnvMan man, string name)
        {
            // A cache hit needs both the same EnvMan by reference and the same name.
            if ((object)_checkedMan == man && _checkedName == name) return _exists;
            _checkedMan = man;
            _checkedName = name;
            _exists = false;
            List<EnvSetup> environments = man.m_environments;
            if (environments != null)
            {
                for (int i = 0; i < environments.Count; i++)
                {
                    if (environments[i] != null && environments[i].m_name == name)
                    {
                        _exists = true;
                        break;
                    }
                }
            }
            // Because the result is cached, this warning is logged once per EnvMan and name pair,
            // not on every call.
            if (!_exists)
                Plugin.Log.LogWarning("Окружение '" + name + "' не найдено в EnvMan (RainCloudEnvironment; обновление игры?): rainCloud кораблей не действует");
            return _exists;
        }
    }
}
