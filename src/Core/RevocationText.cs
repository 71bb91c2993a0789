/*
 * Builds the player announcement, console log lines and admin replies of the revoke and unrevoke
 * commands from revocation entries, the reward catalog and removal counts. FormatMessage fills a
 * template's tokens. Target and RewardList supply the shared pieces that CreatedLog, RevokeReply,
 * UnrevokeReply and List join into their lines. Counts and PlayerRemovalLog render removal
 * tallies, leaving out a count of 1.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EventRewards.Core
{
    /// <summary>
    /// Text and log lines of the revoke command.
    /// </summary>
    public static class RevocationText
    {
        /// <summary>
        /// Both tokens are replaced by FormatMessage. {reward} sits inside «», which is why several
        /// names are joined with "», «".
        /// </summary>
        public const string DefaultMessage = "Суд Форсети: дар «{reward}» возвращается к асам. Владелец — {player}.";
        // Past this many names the player line would turn into a transcript of
        // the announcement; the dialog, the chat history and the journal keep
        // the full list.
        public const int MaxNamesInMessage = 5;
        /// <summary>
        /// How many cancelled entries List prints, newest first.
        /// </summary>
        public const int RecentCancelled = 5;
        // `eventreward revoke list` is read in a console: an archive of
        // hundreds of entries would scroll the output off, so only the first
        // active orders are printed and the rest counted, and of the cancelled
        // ones only the latest.
        public const int MaxListLines = 50;

        /// <summary>
        /// Player message: fills {player} and {reward} with sanitized names
        /// (duplicates collapsed, at most MaxNamesInMessage shown).
        /// </summary>
        public static string FormatMessage(string template, string player, IList<string> rewardNames)
        {
            // A blank template yields an empty message rather than a text with only the names.
            if (string.IsNullOrWhiteSpace(template))
                return "";
            var names = new List<string>();
            if (rewardNames != null)
            {
                foreach (var name in rewardNames)
                {
                    string san = RewardLoss.Sanitize(name);
                    // Duplicates are compared after sanitizing, so two raw names that sanitize to
                    // the same text appear once.
                    if (!names.Contains(san))
                        names.Add(san);
                }
            }
            if (names.Count == 0)
                names.Add("?");
            // With 7 distinct names, RemoveRange(4, 3) keeps the first 4 and "…" is added, so
            // exactly MaxNamesInMessage items are shown, the last being the ellipsis.
            if (names.Count > MaxNamesInMessage)
            {
                names.RemoveRange(MaxNamesInMessage - 1, names.Count - MaxNamesInMessage + 1);
                names.Add("…");
            }
            // With names A and B the template «{reward}» becomes «A», «B».
            string rewardJoined = string.Join("», «", names);
            string playerName = RewardLoss.Sanitize(player);
            const string playerToken = "{player}";
            const string rewardToken = "{reward}";
            var sb = new StringBuilder(template.Length + playerName.Length + rewardJoined.Length);
            // A single left-to-right pass: inserted names are never rescanned, so a player or
            // reward name containing "{reward}" is not expanded again. Other braces and a partial
            // token at the end are copied as they are.
            int index = 0;
            while (index < template.Length)
            {
                if (string.CompareOrdinal(template, index, playerToken, 0, playerToken.Length) == 0)
                {
                    sb.Append(playerName);
                    index += playerToken.Length;
                    continue;
                }
                if (string.CompareOrdinal(template, index, rewardToken, 0, rewardToken.Length) == 0)
                {
                    sb.Append(rewardJoined);
                    index += rewardToken.Length;
                    continue;
                }
                sb.Append(template[index]);
                index++;
            }
            return sb.ToString();
        }

        /// <summary>The target part of the console/dialog text.</summary>
        public static string Target(RevocationEntry e)
        {
            // Used by every console and dialog line, so "у всех" or "@code name" reads the same
            // everywhere.
            return e.IsAll ? "у всех" : ("у " + PlayerCode.Format(e.Code) + " " + RewardLoss.Sanitize(e.PlayerName));
        }

        /// <summary>"<id> «<name>»" per reward — the name is read at the moment
        /// of the confirmation/listing; what gets revoked is the recorded id.</summary>
        public static string RewardList(IEnumerable<string> ids, RewardCatalog catalog)
        {
            var parts = new List<string>();
            foreach (var id in ids)
            {
                RewardDefinition definition;
                // A null catalog or an id missing from it gives "(нет в наборе)" instead of a
                // name, so the listing still shows what the entry revokes.
                parts.Add(catalog != null && catalog.TryGet(id, out definition)
                    ? id + " «" + RewardLoss.Sanitize(definition.Name) + "»"
                    : id + " (нет в наборе)");
            }
            return string.Join(", ", parts);
        }

        /// <summary>"Varl" and "Varl × 2" — ×1 is not added, so single losses keep their old wording.</summary>
        public static string Counts(IEnumerable<KeyValuePair<string, int>> counts)
        {
            var parts = new List<string>();
            foreach (var pair in counts)
                parts.Add(pair.Value == 1 ? pair.Key : pair.Key + " × " + pair.Value);
            return string.Join(", ", parts);
        }

        /// <summary>Console line when an order is created.</summary>
        public static string CreatedLog(RevocationEntry e)
        {
            return "Event Rewards: изъятие #" + e.N + " " + string.Join(", ", e.RewardIds) + " " + Target(e);
        }

        public static string CancelledLog(RevocationEntry e)
        {
            return "Event Rewards: изъятие #" + e.N + " " + string.Join(", ", e.RewardIds) + " " + Target(e) + " отменено";
        }

        public static string PlayerRemovalLog(string playerName, int code, IEnumerable<AcceptedRemoval> removals)
        {
            var parts = new List<string>();
            foreach (var removal in removals)
                parts.Add(removal.RewardId + (removal.Count == 1 ? "" : " × " + removal.Count) + " (#" + removal.Entry.N + ")");
            // A code of 0 or less is left out and only the sanitized name is written.
            string who = code > 0 ? PlayerCode.Format(code) + " " + RewardLoss.Sanitize(playerName) : RewardLoss.Sanitize(playerName);
            return "Event Rewards: изъято из инвентаря " + who + ": " + string.Join(", ", parts);
        }

        public static string StorageRemovalLog(string place, IEnumerable<KeyValuePair<string, int>> counts, int entryN)
        {
            return "Event Rewards: изъято из хранилища (" + place + "): " + Counts(counts) + " (#" + entryN + ")";
        }

        /// <summary>Admin confirmation text.</summary>
        public static string RevokeReply(RevocationEntry e, RewardCatalog catalog,
            bool online, bool saved, string pendingHint, ICollection<string> unconfirmed = null)
        {
            var sb = new StringBuilder("eventreward revoke: #").Append(e.N).Append(" изъятие ").Append(RewardList(e.RewardIds, catalog)).Append(" ").Append(Target(e)).Append("; ");
            // For all players the reply explains that modded clients remove on login and the
            // server checks storage and ground itself. For one player it depends on whether that
            // player is online now.
            if (e.IsAll)
            {
                sb.Append("у игроков с модом — при входе (кто в игре — через несколько секунд); сундуки, повозки, корабли, надгробия и предметы на земле сервер проверяет сам");
            }
            else
            {
                sb.Append(online ? "игрок в игре — предметы пропадут через несколько секунд" : "игрок не в игре — при следующем входе").Append("; сервер уберёт из хранилищ и с земли копии, доставленные ему очередью, и всё из его надгробий (копии без отметки получателя — выданные себе через give или до 0.5.14 — в общих сундуках остаются)");
            }
            sb.Append(". Отмена — eventreward unrevoke #").Append(e.N);
            // The hint is added only when the caller passes one.
            if (!string.IsNullOrEmpty(pendingHint))
                sb.Append(". ").Append(pendingHint);
            // Players in game whose clients have not confirmed 0.5.14 delivery
            // tracking: nothing is removed from their inventory until they update.
            if (unconfirmed != null && unconfirmed.Count > 0)
                sb.Append(". В игре, но клиенты не подтвердили 0.5.14 (из их инвентаря не изымется, пока не обновятся): ").Append(string.Join(", ", unconfirmed));
            // The warning goes last, so an unsaved order is still confirmed but flagged as lasting
            // only until restart.
            if (!saved)
                sb.Append("; ВНИМАНИЕ: файл изъятий не записан — изъятие действует до перезапуска, см. журнал сервера");
            return sb.ToString();
        }

        public static string UnrevokeReply(RevocationEntry e, UnrevokeResult result, TimeSpan offset, bool saved)
        {
            switch (result)
            {
                // Here e is not read, so the caller may pass no entry for an unknown number.
                case UnrevokeResult.NotFound:
                    return "eventreward unrevoke: такого изъятия нет (см. eventreward revoke list)";
                case UnrevokeResult.AlreadyCancelled:
                    // When no cancel time is recorded, the creation time is shown instead.
                    return "eventreward unrevoke: #" + e.N + " уже отменено " + DeliveryText.FormatTime(e.CancelledAt ?? e.Created, offset);
                // Every other result is treated as a successful cancel and reports what was
                // already removed, which is not given back.
                default:
                    return "eventreward unrevoke: #" + e.N + " " + string.Join(", ", e.RewardIds) + " " + Target(e) + " отменено — дальше не изымается. "
                        + "Уже изъятые предметы не возвращаются (у игроков " + e.RemovedFromPlayers + ", из хранилищ " + e.RemovedFromStorage + "); "
                        + "вернуть — eventreward give <id> @<код>" + (saved ? "" : "; ВНИМАНИЕ: файл изъятий не записан — см. журнал сервера");
            }
        }

        public static string List(RevocationList list, RewardCatalog catalog, TimeSpan offset)
        {
            var active = list.Active();
            var inactive = new List<RevocationEntry>();
            foreach (var e in list.Entries)
                if (!e.IsActive)
                    inactive.Add(e);
            // Newest first by cancel time, falling back to creation time, so RecentCancelled below
            // shows the latest ones.
            inactive.Sort((a, b) => (b.CancelledAt ?? b.Created).CompareTo(a.CancelledAt ?? a.Created));
            if (active.Count == 0 && inactive.Count == 0)
                return "Изъятий нет";

            var sb = new StringBuilder("Изъятия: действуют " + active.Count);
            // Active entries keep the order Active() returns. With 70 of them, 50 lines are
            // printed and then "… и ещё 20".
            int shown = Math.Min(active.Count, MaxListLines);
            for (int i = 0; i < shown; i++)
            {
                var e = active[i];
                sb.Append("\n  #").Append(e.N).Append(" ").Append(RewardList(e.RewardIds, catalog)).Append(" ").Append(Target(e)).Append(", с ").Append(DeliveryText.FormatTime(e.Created, offset))
                  .Append("; изъято у игроков ").Append(e.RemovedFromPlayers).Append(", из хранилищ ").Append(e.RemovedFromStorage);
            }
            if (active.Count > shown)
                sb.Append("\n  … и ещё ").Append(active.Count - shown);
            if (inactive.Count > 0)
            {
                sb.Append("\nПоследние отменённые:");
                // At most RecentCancelled lines, taken from the head of the sorted list.
                for (int i = 0; i < Math.Min(inactive.Count, RecentCancelled); i++)
                {
                    var e = inactive[i];
                    // Cancelled lines show bare ids without catalog names and the counts removed
                    // before the cancel.
                    sb.Append("\n  #").Append(e.N).Append(" ").Append(string.Join(", ", e.RewardIds)).Append(" ").Append(Target(e)).Append(": отменено ")
                      .Append(DeliveryText.FormatTime(e.CancelledAt ?? e.Created, offset)).Append(" (изъято у игроков ").Append(e.RemovedFromPlayers).Append(", из хранилищ ").Append(e.RemovedFromStorage).Append(")");
                }
            }
            return sb.ToString();
        }
    }
}
