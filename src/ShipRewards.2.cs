using System;
using EventRewards.Core;

namespace EventRewards
{
    /// <summary>
    /// Награды кораблей: ZDO корабля хранит id награды из каталога под ключом <see cref="KeyHash"/>.
    /// </summary>
    internal static class ShipRewards
    {
        /// <summary>Ключ ZDO с id награды корабля.</summary>
        public static readonly int KeyHash = "elralix.EventRewards.ship".GetStableHashCode();

        /// <summary>
        /// Returns true only when the plugin is enabled and the tag is non-empty, not revoked, in
        /// the catalog and a ship reward. Every false return leaves def null.
        /// </summary>
        public static bool TryGet(ZDO zdo, out RewardDefinition def)
        {
            def = null;
            if (zdo == null || PluginConfig.Enabled.Value == false)
            {
                return false;
            }
            string tag = zdo.GetString(KeyHash, "");
            if (tag.Length == 0 || RevocationClient.IsRevoked(tag))
            {
                return false;
            }
            // A dedicated server reads its own catalog. Clients and hosts read the set held in
            // RewardState.
            RewardCatalog catalog = ZNet.instance != null && ZNet.instance.IsDedicated()
                ? ServerCatalog.Current : RewardState.Catalog;
            // A tag that names a non-ship reward counts as no reward.
            if (catalog.TryGet(tag, out def) == false || ShipReward.IsShip(def) == false)
            {
                def = null;
                return false;
            }
            return true;
        }

        public static bool TryGet(Ship ship, out RewardDefinition def)
        {
            def = null;
            if (ship == null)
            {
                return false;
            }
            ZNetView view = ship.GetComponent<ZNetView>();
            // IsValid is checked first so a view without a ZDO yields false instead of passing a
            // null ZDO.
            return view != null && view.IsValid() && TryGet(view.GetZDO(), out def);
        }

        /// <summary>
        /// <c>eventreward ship</c> — статус корабля под ногами, <c>ship &lt;id&gt;</c> ставит награду,
        /// <c>ship clear</c> снимает. Изменения доступны только администратору.
        /// </summary>
        public static void Command(string arg, Action<string> print)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                print("Нет персонажа");
                return;
            }
            // Корабль под ногами, иначе штурвал под рукой, иначе локальный корабль.
            Ship ship = ((Character)player).GetStandingOnShip();
            if (ship == null && player.GetDoodadController() is ShipControlls controls)
            {
                ship = controls.m_ship;
            }
            if (ship == null)
            {
                ship = Ship.GetLocalShip();
            }
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || view.IsValid() == false)
            {
                print("Встаньте на палубу корабля. eventreward ship <id> | ship clear | ship (на палубе корабля)");
                return;
            }
            ZDO zdo = view.GetZDO();
            string current = zdo.GetString(KeyHash, "");
            string shipName = Utils.GetPrefabName(ship.gameObject);

            // Reading the status needs no admin rights. The name comes from the client's
            // RewardState catalog.
            if (arg.Length == 0)
            {
                if (current.Length == 0)
                {
                    print($"{shipName}: не наградной корабль");
                    return;
                }
                string name = RewardState.Catalog.TryGet(current, out RewardDefinition existing) ? existing.Name : "нет в наборе";
                print($"{shipName}: награда {current} ({name})");
                return;
            }

            // The admin check guards only the clear and set paths below.
            if (global::Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin == false)
            {
                print("Отказано: нужны права администратора");
                return;
            }

            if (arg.Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                if (current.Length == 0)
                {
                    print($"{shipName}: не наградной корабль");
                    return;
                }
                // Ownership is claimed first so this client is the ZDO owner when it writes the
                // key.
                view.ClaimOwnership();
                // An empty string is used instead of removing the key. TryGet and the status query
                // both read empty as no reward.
                zdo.Set(KeyHash, "");
                print($"{shipName}: награда {current} снята");
                Plugin.Log.LogInfo($"Корабль {shipName} {zdo.m_uid}: награда {current} снята администратором {player.GetPlayerName()}");
                return;
            }

            // Returns null when the id is acceptable for this ship. Otherwise the returned text is
            // printed as is.
            string error = ShipReward.ValidateTag(arg, shipName, RewardState.Catalog);
            if (error != null)
            {
                print(error);
                return;
            }
            view.ClaimOwnership();
            zdo.Set(KeyHash, arg);
            _ = RewardState.Catalog.TryGet(arg, out RewardDefinition def);
            print($"{shipName}: теперь «{def.Name}» ({arg}). Бонусы действуют, когда у рулевого стоит мод 0.5.17+");
            Plugin.Log.LogInfo($"Корабль {shipName} {zdo.m_uid}: награда {arg} назначена администратором {player.GetPlayerName()}");
        }
    }
}
