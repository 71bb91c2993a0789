/*
 * Processes a player's report that a reward was destroyed. The report first passes a per-sender
 * rate limit. It is then checked against the published server catalog and the reward's onDeath
 * rule, logged, and announced only if AnnounceRewardLoss is on. The announcement goes as a routed
 * ShowMessage to every peer except the sender. A non-dedicated host also shows it on its own HUD
 * unless the host sent the report. Every skip warning goes through a second per-sender limiter, so
 * a stream of bad reports cannot flood the log.
 */
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    internal static class RewardLossServer
    {
        /// Лимит отчётов от одного клиента за окно.
        private const int MaxReportsPerWindow = 5;
        private const double WindowSeconds = 60;
        /// Предупреждение в журнал — не чаще раза в интервал на одного отправителя.
        private const double WarningIntervalSeconds = 30;

        /// <summary>
        /// Both limiters key on the sender id and are independent, so a warning that Warnings
        /// throttles still leaves Limiter's count for that sender unchanged.
        /// </summary>
        private static readonly RateLimiter Limiter = new RateLimiter(MaxReportsPerWindow, WindowSeconds);
        private static readonly RateLimiter Warnings = new RateLimiter(1, WarningIntervalSeconds);

        public static void Handle(long sender, string rewardId, string playerName)
        {
            // One clock reading is used for the report limit and the warning limit, so both judge
            // the same instant.
            double now = Time.realtimeSinceStartup;
            if (!Limiter.TryAcquire(sender, now))
            {
                Warn(sender, now, $"Отчёты об утрате наград от {RewardLoss.Sanitize(playerName)} ({sender}): больше "
                                  + $"{MaxReportsPerWindow} за {WindowSeconds} с, лишние пропускаются");
                return;
            }

            string name = RewardLoss.Sanitize(playerName);
            // def is read only in the default branch; the two rejecting cases return before the
            // message is built.
            switch (RewardLoss.Check(rewardId, ServerCatalog.Current, out var def))
            {
                case LossCheck.UnknownId:
                    // Награда неизвестна опубликованному набору — отчёт пропускается.
                    Warn(sender, now, $"Отчёт об утрате неизвестной награды '{RewardLoss.Sanitize(rewardId)}' от {name} ({sender}), пропущен");
                    return;
                case LossCheck.NotDestroy:
                    // Награда не уничтожается при смерти: отчёт по ней — подделка или
                    // рассинхронизированный набор.
                    Warn(sender, now, $"Отчёт об утрате награды '{rewardId}' от {name} ({sender}): у награды onDeath не destroy, пропущен");
                    return;
                default:
                    Plugin.Log.LogInfo($"Event Rewards: награда утрачена: {def.Id} «{RewardLoss.Sanitize(def.Name)}», игрок {name}");
                    // With announcements off, the loss is still logged above; only the broadcast
                    // is skipped.
                    if (!PluginConfig.AnnounceRewardLoss.Value) return;
                    break;
            }

            string text = RewardLoss.FormatMessage(
                PluginConfig.RewardLossMessage.Value,
                playerName,
                def.Name);
            // An empty formatted text suppresses both the peer broadcast and the local HUD
            // message.
            if (text.Length == 0) return;

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && ZNet.instance != null)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // The player who lost the reward is not sent the announcement, and null
                    // entries in the peer list are skipped.
                    if (peer == null || peer.m_uid == sender) continue;
                    rpc.InvokeRoutedRPC(peer.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
                }
            }

            // Своё объявление: сервер сам в peers не входит, а на выделенном сервере
            // игрока и MessageHud нет.
            if (ZNet.instance != null && !ZNet.instance.IsDedicated() && sender != ZDOMan.GetSessionID())
            {
                var hud = MessageHud.instance;
                // The HUD may not exist yet, for example while the host is still loading, so the
                // local message is dropped.
                if (hud == null) return;
                hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }

        /// Предупреждение в журнал на одного отправителя не чаще раза в интервал.
        private static void Warn(long sender, double now, string text)
        {
            if (!Warnings.TryAcquire(sender, now)) return;
            Plugin.Log.LogWarning(text);
        }
    }
}
