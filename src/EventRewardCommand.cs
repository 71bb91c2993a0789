/*
 * Provides two admin console commands and a static entry point for other mods. The `eventreward`
 * command handles its subcommands in different ways. `list` and `give` work on this machine, using
 * the synced catalog and the local inventory. Delivery, revoke and hunt subcommands go through one
 * server/client split: on the server they run at once, and on a client they are sent as a network
 * request after admin and mod-presence checks. `ExternalRewards` checks the reason and the reward
 * id against the server catalog before handing off to `DeliveryServer`. `eventhunt` checks its
 * subcommand and, for `setchest`, resolves the chest under the cursor before the same split.
 */
using System.Collections.Generic;
using System.Linq;
using EventRewards.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// Console command `eventreward`. `Run` picks a handler from the first word, and most handlers
    /// print their result through `Print`.
    /// </summary>
    internal sealed class EventRewardCommand : ConsoleCommand
    {
        public override string Name => "eventreward";

        /// <summary>
        /// Also used by the `default` branch of `Run` as the usage text.
        /// </summary>
        public override string Help =>
            "list | give <id>[,<id>...] [count] | give <id>[,<id>...] @<код> | players [фильтр] | " +
            "players unbind @<код> | queue [@код] | cancel <№> | " +
            "revoke <id>[,<id>...] @<код>|all | revoke list | unrevoke #<№> | ship <id>|clear | piece <id>|clear | reload | " +
            "dualoffset [back] [px py pz rx ry rz [зеркало]]";

        /// <summary>
        /// Holds the same eleven first words that the `switch` in `Run` handles.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string>
        {
            "list", "give", "players", "queue", "cancel", "revoke", "unrevoke", "ship", "piece", "reload", "dualoffset"
        };

        public override void Run(string[] args)
        {
            // Only the first word is lowercased, so subcommands match regardless of case but
            // arguments are passed on as typed. With no arguments the empty string falls through
            // to the usage message.
            switch ((args.Length > 0 ? args[0] : "").ToLowerInvariant())
            {
                case "list":
                    List();
                    break;
                case "give":
                    Give(args);
                    break;
                case "reload":
                    Reload();
                    break;
                case "players":
                    // All remaining words are joined again, so a filter may contain spaces and
                    // `unbind @code` arrives as one string.
                    Remote("players", string.Join(" ", args.Skip(1)).Trim());
                    break;
                case "queue":
                    // Only the second word is forwarded, and any further words are ignored.
                    Remote("queue", args.Length > 1 ? args[1] : "");
                    break;
                case "cancel":
                    Remote("cancel", args.Length > 1 ? args[1] : "");
                    break;
                case "revoke":
                    Revoke(args);
                    break;
                case "unrevoke":
                    Unrevoke(args);
                    break;
                case "ship":
                    // `Print` is passed as the output callback so `ShipRewards` writes to the same
                    // console.
                    ShipRewards.Command(args.Length > 1 ? args[1] : "", Print);
                    break;
                case "piece":
                    PieceRewards.Command(args.Length > 1 ? args[1] : "", Print);
                    break;
                case "dualoffset":
                    Print(Patches.DualWield.OffsetCommand(args));
                    break;
                default:
                    Print($"Использование: eventreward {Help}");
                    break;
            }
        }

        private static void List()
        {
            var catalog = RewardState.Catalog;
            if (catalog.Count == 0)
            {
                Print("Наград нет (сервер без мода или пустой набор)");
                return;
            }

            // Prints one line per catalog entry.
            foreach (var r in catalog.All)
            {
                // The variant is shown only when it is non-zero.
                Print($"{r.Id}: {r.Name} ({r.BasePrefab}, качество {r.Quality}{(r.Variant != 0 ? ", вариант " + r.Variant : "")})");
            }
        }

        private static void Give(string[] args)
        {
            // This admin check comes before parsing and applies even on a server, unlike the
            // checks in `Remote`.
            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Print("Отказано: нужны права администратора");
                return;
            }

            var req = GiveCommand.Parse(args.Skip(1).ToList());
            if (!req.Ok)
            {
                Print(req.Error);
                return;
            }

            // A target player code turns the give into a server delivery. The local catalog and
            // placed-reward checks below are not applied on this path, and the number is formatted
            // back into code text.
            if (req.Code is int code)
            {
                Remote("give", req.IdList, PlayerCode.Format(code));
                return;
            }

            // All ids are checked before anything is created, so an unknown id means nothing is
            // given at all.
            var unknown = GiveCommand.UnknownIds(req.Ids, RewardState.Catalog);
            if (unknown.Count > 0)
            {
                Print(GiveCommand.FormatUnknown(unknown));
                return;
            }

            // Награды, которые ставятся в мир, обычным «give» в инвентарь не выдаются.
            var placed = PieceReward.PlacedIds(req.Ids, RewardState.Catalog);
            if (placed.Count > 0)
            {
                Print(PieceReward.FormatNotItems(placed));
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                Print("Нет персонажа");
                return;
            }

            Inventory inv = player.GetInventory();
            var given = new List<string>();
            bool aborted = false;
            // Each id is given `req.Count` times, and each copy needs a free slot at the moment it
            // is created.
            foreach (var id in req.Ids)
            {
                // The result is ignored because `UnknownIds` has already confirmed every id
                // exists.
                RewardState.Catalog.TryGet(id, out var r);
                int made = 0;
                // `made` lives outside the loop so the report can show partial counts after an
                // abort.
                for (; made < req.Count; made++)
                {
                    if (!inv.HaveEmptySlot()) { Print("Нет места в инвентаре"); aborted = true; break; }
                    // A plain item is added one unit at a time, up to `r.Stack`. If an add fails
                    // partway, the units already added stay in the inventory, the `break` skips
                    // `made++`, and that copy is not counted. For example, with a count of 3 and a
                    // stack of 10, if the third copy fails after 4 units, the report says 4 of 10
                    // and lists the reward as × 2.
                    if (r.Plain)
                    {
                        // Обычный предмет выдаём стаком, без отметки награды.
                        int ok = 0;
                        for (int s = 0; s < r.Stack; s++)
                        {
                            if (inv.AddItem(r.BasePrefab, 1, r.Quality, r.Variant, 0, "", false, false) == null)
                                break;
                            ok++;
                        }

                        if (ok < r.Stack)
                        {
                            Print($"Не удалось создать {r.BasePrefab}: выдано {ok} из {r.Stack}");
                            aborted = true;
                            break;
                        }

                        // `continue` still runs `made++`, counting the finished stack.
                        continue;
                    }

                    // A reward item is tagged with its id under `RewardTag.Key` and has its
                    // durability filled. Plain items get neither.
                    var item = inv.AddItem(r.BasePrefab, 1, r.Quality, r.Variant, 0, "", false, false);
                    if (item == null) { Print($"Не удалось создать {r.BasePrefab}"); aborted = true; break; }
                    item.m_customData[RewardTag.Key] = r.Id;
                    Patches.DurabilityScale.FillToMax(item);
                }

                if (made > 0) given.Add($"{r.Name} × {made}");
                // An abort also skips every remaining id.
                if (aborted) break;
            }

            // Called even when nothing was given.
            RewardState.MarkDirty();

            Print("Выдано: " + (given.Count > 0 ? string.Join(", ", given) : "ничего"));
        }

        private static void Revoke(string[] args)
        {
            var r = RevokeCommand.ParseRevoke(args.Skip(1).ToList());
            if (!r.Ok) { Print(r.Error); return; }
            // The list request sends `list` as the first argument with an empty target. `0.5.14`
            // only changes the printed version hint.
            if (r.Action == RevokeAction.List) { Remote("revoke", "list", "", "0.5.14"); return; }
            Remote("revoke", r.IdList, r.Target, "0.5.14");
        }

        private static void Unrevoke(string[] args)
        {
            var r = RevokeCommand.ParseUnrevoke(args.Skip(1).ToList());
            if (!r.Ok) { Print(r.Error); return; }
            // The number is sent with a `#` prefix, in the same form the `unrevoke` syntax uses.
            Remote("unrevoke", "#" + r.N, "", "0.5.14");
        }

        private static void Reload()
        {
            if (ZNet.instance == null) { Print("Нет подключения к миру"); return; }

            // On the server the catalog is reloaded and then broadcast, so connected clients
            // receive the new set.
            if (ZNet.instance.IsServer())
            {
                Print("eventreward reload: " + ServerCatalog.Reload());
                RewardNetwork.BroadcastCatalog();
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin) { Print("Отказано: нужны права администратора"); return; }
            if (!ModCompatibility.IsModuleOnServer(Plugin.Guid)) { Print("На сервере нет мода Event Rewards"); return; }
            if (!RewardNetwork.RequestReload()) { Print("Нет подключения к серверу"); return; }
            Print("Запрос отправлен на сервер");
        }

        /// <summary>
        /// Выполняет подкоманду доставки на сервере: сам сервер обрабатывает её сразу,
        /// клиент-администратор отправляет запрос.
        /// <para>minServer — версия мода на сервере, указываемая в ответе клиенту.</para>
        /// </summary>
        private static void Remote(string sub, string arg1, string arg2 = "", string minServer = "0.5.11")
        {
            if (ZNet.instance == null) { Print("Нет подключения к миру"); return; }

            // The server branch comes before the admin check, so a server runs the subcommand
            // without it.
            if (ZNet.instance.IsServer())
            {
                Print(DeliveryServer.HandleCommand(sub, arg1, arg2));
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin) { Print("Отказано: нужны права администратора"); return; }
            if (!ModCompatibility.IsModuleOnServer(Plugin.Guid)) { Print("На сервере нет мода Event Rewards"); return; }
            // A false return means the request could not be sent.
            if (!RewardNetwork.RequestDelivery(sub, arg1, arg2)) { Print("Нет подключения к серверу"); return; }
            Print($"Запрос отправлен на сервер (нужен Event Rewards {minServer} или новее на сервере)");
        }

        /// <summary>
        /// Output is silently dropped when no console exists.
        /// </summary>
        internal static void Print(string text)
        {
            if (Console.instance != null) Console.instance.Print(text);
        }
    }

    /// <summary>
    /// Точка входа для других модов: поставить награду в очередь, положить её в мир
    /// или создать предмет награды.
    /// </summary>
    public static class ExternalRewards
    {
        /// <summary>Поставить награду игроку в очередь доставки.</summary>
        public static string Enqueue(long playerId, string rewardId, string reason)
        {
            // Checks run in order: queue running, reason valid, reward in the server catalog. The
            // first failure's text is returned.
            if (!DeliveryServer.Running) return "очередь доставки Event Rewards не работает";

            var reasonError = DeliveryReason.ExternalError(reason);
            if (reasonError != null) return reasonError;

            if (!ServerCatalog.Current.TryGet(rewardId, out _))
                return $"награды {rewardId} нет в наборе сервера";

            return DeliveryServer.EnqueueExternal(playerId, rewardId, reason);
        }

        /// <summary>
        /// Положить награду в мир на сервере в заданной точке — без игрока и без очереди.
        /// </summary>
        public static string DropAt(Vector3 position, string rewardId, string reason)
        {
            // Requires a running server with a loaded `ZDOMan`, since the reward is placed
            // straight into the world.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return "не сервер или мир не загружен";

            var reasonError = DeliveryReason.ExternalError(reason);
            if (reasonError != null) return reasonError;

            if (!ServerCatalog.Current.TryGet(rewardId, out var def))
                return $"награды {rewardId} нет в наборе сервера";

            return DeliveryServer.DropExternal(def, position, reason);
        }

        /// <summary>
        /// Создать предмет награды на сервере и отдать его вызывающему. При ошибке —
        /// null и текст ошибки в error.
        /// </summary>
        public static ItemDrop.ItemData CreateItem(string rewardId, out string error)
        {
            // Requires `ObjectDB`, which is needed to create the item. Every failure sets `error`
            // and returns null.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ObjectDB.instance == null)
            {
                error = "не сервер или мир не загружен";
                return null;
            }

            if (!ServerCatalog.Current.TryGet(rewardId, out var def))
            {
                error = $"награды {rewardId} нет в наборе сервера";
                return null;
            }

            return DeliveryServer.CreateExternal(def, out error);
        }
    }

    /// <summary>
    /// Console command `eventhunt`. Its subcommands only run on the server, either directly or
    /// through a request from an admin client.
    /// </summary>
    internal sealed class HuntCommand : ConsoleCommand
    {
        /// <summary>
        /// This list serves both for validation in `Run` and as the command options.
        /// </summary>
        private static readonly List<string> Subcommands = new List<string> { "setchest", "start", "stop", "status" };

        public override string Name => "eventhunt";

        public override string Help => "setchest | start | stop | status (ивент «Охота», только администратор)";

        public override List<string> CommandOptionList() => Subcommands;

        public override void Run(string[] args)
        {
            // The subcommand is lowercased before the check, so matching ignores case.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (!Subcommands.Contains(sub))
            {
                Print("Использование: eventhunt setchest | start | stop | status");
                return;
            }

            if (ZNet.instance == null) { Print("Нет подключения к миру"); return; }

            // `chest` stays `ZDOID.None` for every subcommand except `setchest`, but it is still
            // passed on.
            ZDOID chest = ZDOID.None;
            // The chest is resolved on this machine before the server/client split, because only
            // the local player's hover object is available here.
            if (sub == "setchest" && !TryGetHoveredContainer(out chest))
            {
                Print("eventhunt setchest: наведите курсор на сундук");
                return;
            }

            if (ZNet.instance.IsServer())
            {
                Print(HuntServer.HandleCommand(sub, chest));
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin) { Print("Отказано: нужны права администратора"); return; }
            if (!ModCompatibility.IsModuleOnServer(Plugin.Guid)) { Print("На сервере нет мода Event Rewards"); return; }
            if (!RewardNetwork.RequestHunt(sub, chest)) { Print("Нет подключения к серверу"); return; }
            Print("Запрос отправлен на сервер (нужен Event Rewards 0.5.1 или новее на сервере)");
        }

        private static bool TryGetHoveredContainer(out ZDOID id)
        {
            id = ZDOID.None;
            // Works up from the hover object to a `Container` and then a `ZNetView`. The view must
            // be valid before its ZDO id can be read, and a missing link at any step returns
            // false.
            var hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
            if (hover == null) return false;

            var container = hover.GetComponentInParent<Container>();
            if (container == null) return false;

            var nview = container.GetComponentInParent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;

            id = nview.GetZDO().m_uid;
            return true;
        }

        /// <summary>
        /// Same behaviour as `EventRewardCommand.Print`: nothing is printed without a console.
        /// </summary>
        private static void Print(string text)
        {
            if (Console.instance != null) Console.instance.Print(text);
        }
    }
}
