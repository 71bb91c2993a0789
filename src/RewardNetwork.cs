/*
 * Runs all Event Rewards traffic over one Jotunn custom RPC, with a leading byte that selects the
 * message kind. The server side handles reload, hunt and delivery requests, each gated on the
 * sender's admin status and answered with one text reply, plus loss and revocation reports. The
 * client side accepts the catalog, the text replies and the revocation list, and only from the
 * server peer. When the local game is the server, loss and revocation reports skip the network and
 * go straight to their handlers with the local session id. Init must run before any send, because
 * it creates the _rpc object that every send uses.
 */
using System.Collections;
using System.Collections.Generic;
using EventRewards.Core;
using EventRewards.Patches;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EventRewards
{
    internal static class RewardNetwork
    {
        /// Сервер шлёт набор наград при входе клиента и перезагрузке.
        private const byte MsgCatalog = 1;
        /// Клиент просит перезагрузить набор.
        private const byte MsgReloadRequest = 2;
        /// Клиенту в ответ — строка результата запроса.
        private const byte MsgText = 3;
        /// Клиент просит выполнить команду охоты; действует только администратор,
        /// проверенный сервером.
        private const byte MsgHuntRequest = 4;
        /// Клиент сообщает об утрате награды; сервер проверяет каждый отчёт.
        private const byte MsgRewardLost = 5;
        /// Администраторская выдача и снятие наград на сервере.
        private const byte MsgDeliveryRequest = 6;
        /// Список выведенных из обращения award ids от сервера клиенту.
        private const byte MsgRevocations = 7;
        /// Клиент сообщает, какие экземпляры изъятых наград он снял.
        private const byte MsgRevokedReport = 8;
        /// Потолок числа изъятых id в одном пакете.
        private const int MaxRevocationIds = 1000;
        /// Журнал отказов — не чаще раза в полминуты на отправителя.
        private static readonly RateLimiter DeniedWarnings = new RateLimiter(1, 30);

        /// <summary>
        /// Created in Init; it carries all eight message kinds in both directions.
        /// </summary>
        private static CustomRPC _rpc;

        /// <summary>
        /// Every denial still gets its text reply; only the log line is throttled per sender.
        /// </summary>
        private static void WarnDenied(long sender, string text)
        {
            if (!DeniedWarnings.TryAcquire(sender, Time.realtimeSinceStartup)) return;
            Plugin.Log.LogWarning(text);
        }

        public static void Init()
        {
            // Registers the server-side and client-side handlers under one name; the name's string
            // form also feeds the guard hash below.
            _rpc = NetworkManager.Instance.AddRPC("elralix.EventRewards.rpc",
                OnServerReceive, OnClientReceive);
            // Сторож маршрутизированных вызовов проверяет отправителя этого RPC.
            RoutedRpcSenderGuard.GuardedMethodHash = _rpc.ToString().GetStableHashCode();
            // Jotunn builds a fresh catalog package for each client as it joins, so new clients
            // get the current set without waiting for BroadcastCatalog.
            SynchronizationManager.Instance.AddInitialSynchronization(_rpc, BuildCatalogPackage);
        }

        /// <summary>
        /// Рассылает набор наград всем подключённым клиентам.
        /// </summary>
        public static void BroadcastCatalog()
        {
            // On a client this does nothing, so only the server ever pushes a catalog.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _rpc.SendPackage(ZNet.instance.GetPeers(), BuildCatalogPackage());
        }

        public static bool RequestReload()
        {
            var peer = ZNet.instance?.GetServerPeer();
            // A false return tells the caller nothing was sent, because there is no server peer to
            // send to.
            if (peer == null) return false;
            var pkg = new ZPackage();
            pkg.Write(MsgReloadRequest);
            _rpc.SendPackage(peer.m_uid, pkg);
            return true;
        }

        public static bool RequestHunt(string sub, ZDOID target)
        {
            var peer = ZNet.instance?.GetServerPeer();
            if (peer == null) return false;
            var pkg = new ZPackage();
            // Write order is kind, sub, then ZDOID, and TryReadRequest reads the hunt request in
            // that same order.
            pkg.Write(MsgHuntRequest);
            pkg.Write(sub);
            pkg.Write(target);
            _rpc.SendPackage(peer.m_uid, pkg);
            return true;
        }

        public static bool RequestDelivery(string sub, string arg1, string arg2)
        {
            var peer = ZNet.instance?.GetServerPeer();
            if (peer == null) return false;
            var pkg = new ZPackage();
            pkg.Write(MsgDeliveryRequest);
            // A null becomes an empty string, so the server can always read three strings after
            // the kind byte.
            pkg.Write(sub ?? "");
            pkg.Write(arg1 ?? "");
            pkg.Write(arg2 ?? "");
            _rpc.SendPackage(peer.m_uid, pkg);
            return true;
        }

        public static void ReportRewardLost(string rewardId)
        {
            if (ZNet.instance == null || string.IsNullOrEmpty(rewardId)) return;
            if (ZNet.instance.IsServer())
            {
                // On the host, the report uses the local session id and the profile name, the same
                // values a remote report would get from the peer.
                RewardLossServer.Handle(ZDOMan.GetSessionID(), rewardId, Game.instance?.GetPlayerProfile()?.GetName());
                return;
            }

            var peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            var pkg = new ZPackage();
            pkg.Write(MsgRewardLost);
            pkg.Write(rewardId);
            _rpc.SendPackage(peer.m_uid, pkg);
        }

        /// <summary>
        /// Сервер шлёт клиенту список выведенных из обращения id.
        /// </summary>
        public static void SendRevocations(long peerUid, ICollection<string> ids)
        {
            if (_rpc == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var pkg = new ZPackage();
            pkg.Write(MsgRevocations);
            // The count comes first, then each id. OnClientReceive rejects a count below 0 or
            // above MaxRevocationIds (1000), so a larger set is dropped whole on the client.
            pkg.Write(ids != null ? ids.Count : 0);
            if (ids != null)
                foreach (var id in ids) pkg.Write(id);
            _rpc.SendPackage(peerUid, pkg);
        }

        /// <summary>
        /// Клиент сообщает серверу о снятых экземплярах изъятых наград; на сервере
        /// отчёт обрабатывается сразу.
        /// </summary>
        public static void ReportRevoked(List<KeyValuePair<string, int>> removed)
        {
            if (ZNet.instance == null || removed == null) return;
            if (ZNet.instance.IsServer())
            {
                RevocationServer.HandleReport(ZDOMan.GetSessionID(), removed);
                return;
            }

            var peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            var pkg = new ZPackage();
            pkg.Write(MsgRevokedReport);
            // The layout is a count, then a string and an int for each entry. TryReadReport on the
            // server rejects a count outside 0..RevocationReport.MaxPairs.
            pkg.Write(removed.Count);
            foreach (var entry in removed)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value);
            }

            _rpc.SendPackage(peer.m_uid, pkg);
        }

        private static ZPackage BuildCatalogPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(MsgCatalog);
            // The whole current server catalog travels as one JSON string, which the client parses
            // with CatalogParser.
            pkg.Write(CatalogJson.Serialize(ServerCatalog.Current));
            return pkg;
        }

        private static IEnumerator OnServerReceive(long sender, ZPackage pkg)
        {
            // Only the kind byte is read here for a revocation report; TryReadReport then reads
            // the rest of that report from the same position.
            if (!TryReadRequest(pkg, out byte kind, out string sub, out var target, out string arg1, out string arg2))
                yield break;

            if (kind == MsgRevokedReport)
            {
                if (TryReadReport(pkg, out var removed))
                    RevocationServer.HandleReport(sender, removed);
                yield break;
            }

            if (kind == MsgRewardLost)
            {
                // Личность берётся со стороны сервера; имя в пакете не вызывает доверия.
                var peer = ZNet.instance.GetPeer(sender);
                string playerName = peer?.m_playerName;
                if (peer == null)
                    Plugin.Log.LogWarning($"Отчёт об утрате награды '{sub}' от неизвестного отправителя {sender}, пропущен");
                else
                    RewardLossServer.Handle(sender, sub, playerName);
                yield break;
            }

            // Client-bound kinds (catalog, text, revocation list) and unknown bytes that reach the
            // server are dropped without a reply.
            if (kind != MsgReloadRequest && kind != MsgHuntRequest && kind != MsgDeliveryRequest) yield break;

            var senderPeer = ZNet.instance.GetPeer(sender);
            // Admin status comes from the sender peer's socket host name as checked by
            // ZNet.IsAdmin; an unknown sender counts as not admin.
            bool isAdmin = senderPeer != null && ZNet.instance.IsAdmin(senderPeer.m_socket.GetHostName());

            string reply;
            if (kind == MsgReloadRequest)
            {
                if (!isAdmin)
                {
                    reply = "eventreward reload: отказано, нужны права администратора";
                    WarnDenied(sender, $"Отклонён reload от {sender}");
                }
                else
                {
                    reply = "eventreward reload: " + ServerCatalog.Reload();
                    // After any reload attempt the current catalog is pushed to every peer,
                    // whatever result text Reload returned.
                    BroadcastCatalog();
                }
            }
            else if (kind == MsgDeliveryRequest)
            {
                if (!isAdmin)
                {
                    reply = "eventreward " + sub + ": отказано, нужны права администратора";
                    WarnDenied(sender, $"Отклонён eventreward {sub} от {sender}");
                }
                else
                {
                    // TrimEnd drops the trailing spaces left by empty arguments, so sub "list"
                    // with no args logs as "eventreward list".
                    Plugin.Log.LogInfo($"eventreward {sub} {arg1} {arg2}".TrimEnd()
                                       + $" от {senderPeer.m_playerName} ({sender})");
                    reply = DeliveryServer.HandleCommand(sub, arg1, arg2);
                }
            }
            else if (!isAdmin)
            {
                reply = "eventhunt: отказано, нужны права администратора";
                WarnDenied(sender, $"Отклонён eventhunt {sub} от {sender}");
            }
            else
            {
                Plugin.Log.LogInfo($"eventhunt {sub} от {senderPeer.m_playerName} ({sender})");
                reply = HuntServer.HandleCommand(sub, target);
            }

            // Each reload, hunt or delivery request gets exactly one MsgText reply, either the
            // denial or the handler's result.
            var outPkg = new ZPackage();
            outPkg.Write(MsgText);
            outPkg.Write(reply);
            _rpc.SendPackage(sender, outPkg);
        }

        /// Ошибка чтения повреждённого пакета не выходит за пределы обработчика:
        /// такой пакет просто пропускается.
        private static bool TryReadRequest(ZPackage pkg, out byte kind,
            out string sub, out ZDOID target, out string arg1, out string arg2)
        {
            // The out values get defaults first, so they are defined on every return path,
            // including failure.
            sub = "";
            arg1 = "";
            arg2 = "";
            target = ZDOID.None;
            if (!TryReadKind(pkg, out kind)) return false;
            // Kinds with no fields to read here, such as reload or revocation report, succeed
            // after the kind byte alone.
            if (kind != MsgHuntRequest && kind != MsgRewardLost && kind != MsgDeliveryRequest) return true;
            try
            {
                sub = pkg.ReadString();
                if (kind == MsgHuntRequest) target = pkg.ReadZDOID();
                if (kind == MsgDeliveryRequest)
                {
                    arg1 = pkg.ReadString();
                    arg2 = pkg.ReadString();
                }

                return true;
            }
            catch (System.Exception)
            {
                // A truncated or malformed body makes the packet be dropped without a reply.
                return false;
            }
        }

        private static bool TryReadReport(ZPackage pkg, out List<KeyValuePair<string, int>> removed)
        {
            removed = new List<KeyValuePair<string, int>>();
            try
            {
                int n = pkg.ReadInt();
                // The count is bounded before the loop, so a negative or oversized count rejects
                // the whole report instead of reading on.
                if (n < 0 || n > RevocationReport.MaxPairs) return false;
                for (int i = 0; i < n; i++)
                {
                    string id = pkg.ReadString();
                    int count = pkg.ReadInt();
                    removed.Add(new KeyValuePair<string, int>(id, count));
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool TryReadKind(ZPackage pkg, out byte kind)
        {
            try
            {
                kind = pkg.ReadByte();
                return true;
            }
            catch (System.Exception)
            {
                // The kind is set to 0, which matches no message kind, so nothing can act on it.
                kind = 0;
                return false;
            }
        }

        private static IEnumerator OnClientReceive(long sender, ZPackage pkg)
        {
            // Письмо приходит только от сервера; чужак в многопользовательской партии
            // не вправе заменить собой набор наград или выложить строку в консоль клиента.
            var server = ZNet.instance?.GetServerPeer();
            // Anything not sent by the current server peer is ignored, including when there is no
            // server connection at all.
            if (server == null || sender != server.m_uid) yield break;

            try
            {
                byte kind = pkg.ReadByte();
                if (kind == MsgCatalog)
                {
                    var parsed = CatalogParser.Parse(pkg.ReadString(),
                        BonusLimits.Unlimited, id => true);
                    if (parsed.Success)
                    {
                        // SetCatalog clears the effect asset cache and marks bonuses dirty, so the
                        // next read recalculates against the new set.
                        RewardState.SetCatalog(parsed.Catalog);
                        Plugin.Log.LogInfo($"Получено наград с сервера: {parsed.Catalog.Count}");
                    }
                    else
                        Plugin.Log.LogWarning($"Набор наград с сервера не разобран: {parsed.Errors[0]}");
                }
                else if (kind == MsgText)
                {
                    string text = pkg.ReadString();
                    if (Console.instance != null) Console.instance.Print(text);
                }
                else if (kind == MsgRevocations)
                {
                    int n = pkg.ReadInt();
                    if (n < 0 || n > MaxRevocationIds)
                        throw new System.InvalidOperationException("список изъятий: " + n);
                    var ids = new List<string>(n);
                    for (int i = 0; i < n; i++) ids.Add(pkg.ReadString());
                    RevocationClient.SetIds(ids);
                    // Right after storing the list, the client sends an empty revoked report
                    // (count 0) to the server.
                    ReportRevoked(new List<KeyValuePair<string, int>>());
                }
            }
            catch (System.Exception e)
            {
                // Every read failure in a client packet ends here, so a bad packet does not leave
                // the handler.
                Plugin.Log.LogWarning("Повреждённый пакет Event Rewards: " + e.Message);
            }
        }
    }
}
