using System;
using EventRewards.Core;
using UnityEngine;
using Jotunn.Managers;

namespace EventRewards
{
    /// <summary>
    /// Ship rewards: the award tag sits on the ship's own ZDO. It is resolved
    /// against the server catalog on a dedicated server, else against the
    /// synced catalog.
    /// </summary>
    internal static class ShipRewards
    {
        /// <summary>
        /// Tags are stored under the stable hash of this string. Changing it orphans every tag
        /// already written to a ship.
        /// </summary>
        public static readonly int KeyHash = "elralix.EventRewards.ship".GetStableHashCode();

        /// <summary>
        /// Returns true only when the plugin is enabled and the tag is non-empty, not revoked, in
        /// the catalog and a ship reward. Every false return leaves def null.
        /// </summary>
        public static bool TryGet(ZDO zdo, out RewardDefinition def)
        {
            def = null;
            // When the plugin is disabled, every ship reads as untagged, but stored tags are not
            // touched.
            if (zdo == null || !PluginConfig.Enabled.Value) return false;
            string tag = zdo.GetString(KeyHash, "");
            // A revoked tag is ignored here but stays on the ZDO.
            if (tag.Length == 0 || RevocationClient.IsRevoked(tag)) return false;
            // A dedicated server uses its own catalog, because Reload pushes into RewardState only
            // on non-dedicated instances.
            RewardCatalog catalog = ZNet.instance != null && ZNet.instance.IsDedicated()
                ? ServerCatalog.Current : RewardState.Catalog;
            // An id missing from the catalog, or one naming a non-ship reward, counts as untagged.
            if (!catalog.TryGet(tag, out def) || !ShipReward.IsShip(def))
            {
                def = null;
                return false;
            }
            return true;
        }

        /// <summary>True iff the ship is award-tagged and the award is valid here.</summary>
        public static bool TryGet(Ship ship, out RewardDefinition def)
        {
            def = null;
            if (ship == null) return false;
            ZNetView nview = ship.GetComponent<ZNetView>();
            // IsValid is checked first so a view without a ZDO yields false instead of passing a
            // null ZDO.
            return nview != null && nview.IsValid() && TryGet(nview.GetZDO(), out def);
        }

        /// <summary>The <c>eventreward ship</c> slash command: bare = status,
        /// &lt;id&gt; = assign, clear = remove. Acts on the ship under the
        /// player's feet, else the controlled ship, else the local ship.</summary>
        public static void Command(string arg, Action<string> print)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                print("Нет персонажа");
                return;
            }
            Ship ship = player.GetStandingOnShip();
            if (ship == null && player.GetDoodadController() is ShipControlls ctrl) ship = ctrl.m_ship;
            if (ship == null) ship = Ship.GetLocalShip();
            ZNetView nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                print("Встаньте на палубу корабля. eventreward ship <id> | ship clear | ship "
                      + "(на палубе корабля)");
                return;
            }
            ZDO zdo = nview.GetZDO();
            string current = zdo.GetString(KeyHash, "");
            string shipName = Utils.GetPrefabName(ship.gameObject);

            // Status needs no admin rights; only clear and assign are gated below. The name comes
            // from the client's RewardState catalog.
            if (arg.Length == 0)
            {
                if (current.Length == 0)
                {
                    print(shipName + ": не наградной корабль");
                    return;
                }
                string entryName = RewardState.Catalog.TryGet(current, out RewardDefinition def)
                    ? def.Name : "нет в наборе";
                print(shipName + ": награда " + current + " (" + entryName + ")");
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                print("Отказано: нужны права администратора");
                return;
            }

            if (arg.Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                if (current.Length == 0)
                {
                    print(shipName + ": не наградной корабль");
                    return;
                }
                // The ZDO is claimed before the write so this client writes it as owner.
                nview.ClaimOwnership();
                // An empty string is used instead of removing the key. TryGet and the status query
                // both read empty as no reward.
                zdo.Set(KeyHash, "");
                print(shipName + ": награда " + current + " снята");
                Plugin.Log.LogInfo(
                    $"Корабль {shipName} {zdo.m_uid}: награда {current} снята администратором {player.GetPlayerName()}");
                return;
            }

            // Null means accepted; anything else is the message to print.
            string refusal = ShipReward.ValidateTag(arg, shipName, RewardState.Catalog);
            if (refusal != null)
            {
                print(refusal);
                return;
            }
            nview.ClaimOwnership();
            zdo.Set(KeyHash, arg);
            // assigned.Name is used without a check. This rests on ValidateTag having accepted arg
            // against this same catalog.
            RewardState.Catalog.TryGet(arg, out RewardDefinition assigned);
            print(shipName + ": теперь «" + assigned.Name + "» (" + arg
                  + "). Бонусы действуют, когда у рулевого стоит мод 0.5.17+");
            Plugin.Log.LogInfo(
                $"Корабль {shipName} {zdo.m_uid}: награда {arg} назначена администратором {player.GetPlayerName()}");
        }
    }
}
