/*
 * Keeps a numbered, never-shrinking record of reward grants and renders it for the server console.
 * DeliveryQueue appends entries with rising serials and indexes them by N; entries move Pending →
 * Delivered or Pending → Cancelled, and Delivered can return to Pending. DeliveryQueueJson writes
 * the whole queue to JSON and reads it back all-or-nothing: the first bad record fails the load
 * and leaves no queue. Loading goes AddLoaded per record, then SortLoaded, then RaiseNextN, so
 * list order matches N order and NextN stays past every loaded serial. DeliveryText formats the
 * queue, the roster and the log lines from these records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EventRewards.Core
{
    // One record per grant: what was delivered, to whom, for what, and where that stands. Never
    // removed. `N` is the serial the admin names in #N commands; RewardId is the definition's id,
    // still kept after an edit removes it from the set.
    public sealed class DeliveryEntry
    {
        public int N;
        public string RewardId;
        public long PlayerId;
        public int Code;        // the player's PlayerCode at grant time, for the listing
        public string Reason;   // "admin" or HuntPrefix + hunt id
        public DateTime Created;
        public DeliveryState State;
        public DateTime? DeliveredAt;  // set on MarkDelivered, dropped by Unmark
        public DateTime? CancelledAt;  // set on Cancel, and never dropped

        /// <summary>
        /// True for Delivered and Cancelled alike.
        /// </summary>
        public bool IsClosed { get { return State != DeliveryState.Pending; } }

        // When the record came to rest: delivered, else cancelled, else created.
        public DateTime ClosedAt
        {
            // Cancel only moves a Pending entry, and Parse keeps only the timestamp that matches
            // the state, so at most one of DeliveredAt and CancelledAt is set; an entry that was
            // delivered and then unmarked falls back to Created.
            get { return DeliveredAt ?? CancelledAt ?? Created; }
        }
    }

    public static class ExternalItem
    {
        // Null when the definition names something the game can make.
        public static string CreateError(RewardDefinition def)
        {
            if (def == null)
            {
                return "награды нет в наборе сервера";
            }
            if (def.Plain)
            {
                return string.Format(
                    "награда {0} — простая стопка (stack {1}), а не одна вещь",
                    def.Id, def.Stack);
            }
            return string.IsNullOrWhiteSpace(def.BasePrefab) ? "у награды " + def.Id + " нет основы" : null;
        }
    }

    // The vocabulary of delivery reasons: "admin", or the 'hunt:' prefix + a hunt id.
    public static class DeliveryReason
    {
        public const string Admin = "admin";
        public const string HuntPrefix = "hunt:";

        public static string Hunt(string huntId)
        {
            return HuntPrefix + huntId;
        }

        // Null when a reason is neither blank nor one the plugin files itself (admin, hunt:…); else the why.
        public static string ExternalError(string reason)
        {
            // The result is null only for a non-blank reason that the plugin does not use itself.
            // For example, "quest" gives null, while "admin", "hunt:x", "" and null each get the
            // error text.
            return !string.IsNullOrWhiteSpace(reason) && reason != Admin && !reason.StartsWith(HuntPrefix, StringComparison.Ordinal)
                ? null
                : "недопустимая причина «" + reason + "»";
        }
    }

    public sealed class DeliveryQueue
    {
        /// <summary>
        /// Starts at 1, so N is never 0. Each Enqueue hands out the current value and then advances
        /// it.
        /// </summary>
        public int NextN { get; private set; } = 1;

        /// <summary>
        /// Kept in N order: Enqueue appends rising serials, and a load ends with SortLoaded.
        /// NextPending and PendingFor depend on this order for "oldest first".
        /// </summary>
        readonly List<DeliveryEntry> _entries = new List<DeliveryEntry>();
        /// <summary>
        /// Looks up the same entry objects as _entries, so a state change made through either one
        /// shows in both.
        /// </summary>
        readonly Dictionary<int, DeliveryEntry> _byN = new Dictionary<int, DeliveryEntry>();

        public IReadOnlyList<DeliveryEntry> Entries { get { return _entries; } }

        public DeliveryEntry Enqueue(string rewardId, long playerId, int code, string reason, DateTime now)
        {
            DeliveryEntry entry = new DeliveryEntry
            {
                N = NextN++,
                RewardId = rewardId,
                PlayerId = playerId,
                Code = code,
                Reason = reason ?? DeliveryReason.Admin,
                Created = now,
                State = DeliveryState.Pending
            };
            _entries.Add(entry);
            _byN[entry.N] = entry;
            return entry;
        }

        // A second write with the same (reason, player) is a no-op. Null then.
        public DeliveryEntry EnqueueOnce(string rewardId, long playerId, int code, string reason, DateTime now)
        {
            // Has looks at entries in every state, so a cancelled or delivered grant also blocks a
            // second one for the same reason and player.
            return Has(reason, playerId) ? null : Enqueue(rewardId, playerId, code, reason, now);
        }

        public bool Has(string reason, long playerId)
        {
            foreach (DeliveryEntry e in _entries)
            {
                // The match is ordinal and case-sensitive, so "hunt:A" and "hunt:a" count as
                // different reasons.
                if (e.PlayerId == playerId && string.Equals(e.Reason, reason, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        public bool TryGet(int n, out DeliveryEntry entry)
        {
            return _byN.TryGetValue(n, out entry);
        }

        // The oldest pending entry of this player's.
        public DeliveryEntry NextPending(long playerId)
        {
            // The first match in list order is the lowest N, because _entries is kept sorted by N.
            foreach (DeliveryEntry e in _entries)
            {
                if (e.State == DeliveryState.Pending && e.PlayerId == playerId)
                {
                    return e;
                }
            }
            return null;
        }

        // Every pending entry of this player's, oldest first.
        public List<DeliveryEntry> PendingFor(long playerId)
        {
            List<DeliveryEntry> pending = new List<DeliveryEntry>();
            foreach (DeliveryEntry e in _entries)
            {
                if (e.State == DeliveryState.Pending && e.PlayerId == playerId)
                {
                    pending.Add(e);
                }
            }
            return pending;
        }

        public bool HasPending(long playerId)
        {
            return NextPending(playerId) != null;
        }

        /// <summary>
        /// A null code lists every player's pending entries. A value lists only entries whose
        /// stored grant-time code equals it.
        /// </summary>
        public List<DeliveryEntry> Pending(int? code)
        {
            List<DeliveryEntry> list = new List<DeliveryEntry>();
            foreach (DeliveryEntry e in _entries)
            {
                if (e.State == DeliveryState.Pending && (!code.HasValue || e.Code == code.Value))
                {
                    list.Add(e);
                }
            }
            return list;
        }

        // The `max` most recently closed entries, newest first; ties are broken by N, highest first.
        public List<DeliveryEntry> Recent(int? code, int max)
        {
            List<DeliveryEntry> list = new List<DeliveryEntry>();
            foreach (DeliveryEntry e in _entries)
            {
                if (e.IsClosed && (!code.HasValue || e.Code == code.Value))
                {
                    list.Add(e);
                }
            }
            // Newer ClosedAt comes first. For example, #4 and #7 closed at the same instant sort
            // as #7, then #4.
            list.Sort((a, b) => a.ClosedAt != b.ClosedAt ? b.ClosedAt.CompareTo(a.ClosedAt) : b.N.CompareTo(a.N));
            // Trims the tail after sorting, so only the newest `max` entries remain.
            if (list.Count > max)
            {
                list.RemoveRange(max, list.Count - max);
            }
            return list;
        }

        // Pending only; true when the state moved.
        public bool MarkDelivered(int n, DateTime now)
        {
            DeliveryEntry entry;
            // A cancelled or already delivered entry is left unchanged, so marking twice returns
            // false the second time.
            if (!_byN.TryGetValue(n, out entry) || entry.State != DeliveryState.Pending)
            {
                return false;
            }
            entry.State = DeliveryState.Delivered;
            entry.DeliveredAt = now;
            return true;
        }

        // Delivered → Pending only, clearing DeliveredAt. True when it moved.
        public bool Unmark(int n)
        {
            DeliveryEntry entry;
            if (!_byN.TryGetValue(n, out entry) || entry.State != DeliveryState.Delivered)
            {
                return false;
            }
            entry.State = DeliveryState.Pending;
            entry.DeliveredAt = null;
            return true;
        }

        // Moves NextN forward by `count`, unless that would overflow.
        public void ReserveNumbers(int count)
        {
            // Example: with NextN 10 and count 5, NextN becomes 15 and serials 10 to 14 are never
            // handed out. A count that would push past int.MaxValue changes nothing.
            if (count > 0 && NextN <= int.MaxValue - count)
            {
                NextN += count;
            }
        }

        public CancelResult Cancel(int n, DateTime now)
        {
            DeliveryEntry entry;
            if (!_byN.TryGetValue(n, out entry))
            {
                return CancelResult.NotFound;
            }
            // Only a Pending entry can be cancelled. A delivered one keeps its state and reports
            // why instead.
            if (entry.State == DeliveryState.Delivered)
            {
                return CancelResult.AlreadyDelivered;
            }
            if (entry.State == DeliveryState.Cancelled)
            {
                return CancelResult.AlreadyCancelled;
            }
            // DeliveredAt is already null here, because the entry was Pending.
            entry.State = DeliveryState.Cancelled;
            entry.CancelledAt = now;
            return CancelResult.Ok;
        }

        // `5` or `#5`, ASCII digits only (no sign, whitespace, or fraction), nine at most —
        // int.MaxValue has ten, so no parse overflows.
        public static bool TryParseNumber(string arg, out int n)
        {
            n = 0;
            if (string.IsNullOrEmpty(arg))
            {
                return false;
            }
            // Only one leading '#' is stripped. "#5" and "5" both give 5; "#", "##5" and "0" fail.
            string digits = arg[0] == '#' ? arg.Substring(1) : arg;
            // NumberStyles.None rejects signs, spaces and separators, and the limit of nine digits
            // keeps the value below int.MaxValue.
            return digits.Length > 0
                && digits.Length <= 9
                && PlayerCode.IsDigits(digits)
                && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n)
                && n >= 1;
        }

        // Restore-only: insert one already-validated entry and repair NextN. The error when the entry
        // is foreign (n < 1 or a number already held), else null.
        internal string AddLoaded(DeliveryEntry e)
        {
            if (e.N < 1)
            {
                return string.Format("n {0} должен быть ≥ 1", e.N);
            }
            if (_byN.ContainsKey(e.N))
            {
                return string.Format("n {0} повторяется", e.N);
            }
            _entries.Add(e);
            _byN[e.N] = e;
            // Example: loading entries numbered 3 and 9 leaves NextN at 10, whatever order they
            // arrive in.
            if (NextN <= e.N)
            {
                NextN = e.N + 1;
            }
            return null;
        }

        /// <summary>
        /// Only raises the value and never lowers it. With entries up to 9, a stored nextN of 15
        /// gives 15, while a stored 5 leaves it at 10.
        /// </summary>
        internal void RaiseNextN(int next)
        {
            if (next > NextN)
            {
                NextN = next;
            }
        }

        /// <summary>
        /// Restores N order after a file lists entries out of order. NextPending relies on this.
        /// </summary>
        internal void SortLoaded()
        {
            _entries.Sort((a, b) => a.N.CompareTo(b.N));
        }
    }

    public sealed class DeliveryQueueResult
    {
        /// <summary>
        /// On failure, Success is false, Queue is null and Errors holds the one message that
        /// stopped the load.
        /// </summary>
        public bool Success;
        public DeliveryQueue Queue;
        public readonly List<string> Errors = new List<string>();
    }

    // The plugin's own queue file, queue.json: one record per grant, states as words and
    // timestamps through PlayerRosterJson. The plugin writes it itself.
    public static class DeliveryQueueJson
    {
        /// <summary>
        /// Ordinal comparison, so the names must match exactly in lowercase.
        /// </summary>
        static readonly Dictionary<string, DeliveryState> States =
            new Dictionary<string, DeliveryState>(StringComparer.Ordinal)
            {
                { "pending", DeliveryState.Pending },
                { "delivered", DeliveryState.Delivered },
                { "cancelled", DeliveryState.Cancelled }
            };

        public static string StateName(DeliveryState s)
        {
            // Any value that is not Cancelled or Delivered is written as "pending".
            switch (s)
            {
                case DeliveryState.Cancelled:
                    return "cancelled";

                case DeliveryState.Delivered:
                    return "delivered";

                default:
                    return "pending";
            }
        }

        public static string Serialize(DeliveryQueue queue)
        {
            Newtonsoft.Json.Linq.JArray entries = new Newtonsoft.Json.Linq.JArray();
            foreach (DeliveryEntry e in queue.Entries)
            {
                Newtonsoft.Json.Linq.JObject o = new Newtonsoft.Json.Linq.JObject
                {
                    ["n"] = e.N,
                    ["rewardId"] = e.RewardId ?? "",
                    ["playerId"] = e.PlayerId,
                    ["code"] = e.Code,
                    ["reason"] = e.Reason ?? "",
                    ["created"] = PlayerRosterJson.FormatTime(e.Created),
                    ["state"] = StateName(e.State),
                    ["deliveredAt"] = e.DeliveredAt.HasValue
                        ? (Newtonsoft.Json.Linq.JToken)PlayerRosterJson.FormatTime(e.DeliveredAt.Value)
                        : Newtonsoft.Json.Linq.JValue.CreateNull()
                };
                if (e.CancelledAt.HasValue)
                {
                    o["cancelledAt"] = PlayerRosterJson.FormatTime(e.CancelledAt.Value);
                }
                entries.Add(o);
            }
            Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject
            {
                ["version"] = 1,
                ["nextN"] = queue.NextN,
                ["entries"] = entries
            };
            return JsonUtil.Write(root);
        }

        public static DeliveryQueueResult Parse(string json)
        {
            DeliveryQueueResult result = new DeliveryQueueResult();
            try
            {
                Newtonsoft.Json.Linq.JObject root = JsonUtil.ReadObject(json);
                // A null from ReadObject is reported as input that is not a JSON object.
                if (root == null)
                {
                    return Fail(result, "JSON должен быть объектом");
                }
                DeliveryQueue q = new DeliveryQueue();
                Newtonsoft.Json.Linq.JToken entries = root["entries"];
                // A missing or null entries field loads as an empty queue and is not an error.
                if (entries != null && entries.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                {
                    Newtonsoft.Json.Linq.JArray arr = entries as Newtonsoft.Json.Linq.JArray;
                    if (arr == null)
                    {
                        return Fail(result, "entries должен быть массивом");
                    }
                    foreach (Newtonsoft.Json.Linq.JToken el in arr)
                    {
                        Newtonsoft.Json.Linq.JObject o = el as Newtonsoft.Json.Linq.JObject;
                        if (o == null)
                        {
                            return Fail(result, "запись entries должна быть объектом");
                        }
                        long n;
                        // The range is checked before the cast to int, so a stored value above
                        // int.MaxValue fails here instead of wrapping.
                        if (!JsonUtil.TryInt(o["n"], out n) || n < 1 || n > int.MaxValue)
                        {
                            return Fail(result, "n должен быть целым ≥ 1");
                        }
                        Newtonsoft.Json.Linq.JToken reward = o["rewardId"];
                        // rewardId must be a non-empty JSON string; a number or "" fails the load.
                        if (reward == null || reward.Type != Newtonsoft.Json.Linq.JTokenType.String || string.IsNullOrEmpty((string)o["rewardId"]))
                        {
                            return Fail(result, string.Format("#{0}: нет rewardId", n));
                        }
                        long pid;
                        if (!JsonUtil.TryInt(o["playerId"], out pid) || pid == 0)
                        {
                            return Fail(result, string.Format("#{0}: нет целого playerId", n));
                        }
                        long code;
                        // code is optional. A stored value outside 1..int.MaxValue becomes 0
                        // below.
                        JsonUtil.TryInt(o["code"], out code);
                        Newtonsoft.Json.Linq.JToken stName = o["state"];
                        DeliveryState st;
                        // Only an exact lowercase state string is accepted, for example "pending";
                        // "Pending" fails.
                        if (stName == null || stName.Type != Newtonsoft.Json.Linq.JTokenType.String || !States.TryGetValue((string)o["state"], out st))
                        {
                            return Fail(result, string.Format("#{0}: неизвестное состояние", n));
                        }
                        if (o["created"] == null || o["created"].Type == Newtonsoft.Json.Linq.JTokenType.Null || !PlayerRosterJson.TryReadTime(o["created"], out DateTime created))
                        {
                            return Fail(result, string.Format("#{0}: повреждено created", n));
                        }
                        DateTime? deliveredAt, cancelledAt;
                        if (!TryReadOptionalTime(o["deliveredAt"], out deliveredAt) || !TryReadOptionalTime(o["cancelledAt"], out cancelledAt))
                        {
                            return Fail(result, string.Format("#{0}: повреждены deliveredAt/cancelledAt", n));
                        }
                        // The state needs its matching timestamp. A timestamp that does not match
                        // the state is read, checked, and then dropped below.
                        if (st == DeliveryState.Delivered && !deliveredAt.HasValue)
                        {
                            return Fail(result, string.Format("#{0}: delivered без deliveredAt", n));
                        }
                        if (st == DeliveryState.Cancelled && !cancelledAt.HasValue)
                        {
                            return Fail(result, string.Format("#{0}: cancelled без cancelledAt", n));
                        }
                        DeliveryEntry e = new DeliveryEntry
                        {
                            N = (int)n,
                            RewardId = (string)o["rewardId"],
                            PlayerId = pid,
                            Code = code > 0 && code <= int.MaxValue ? (int)code : 0,
                            Reason = o["reason"] != null && o["reason"].Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)o["reason"] : DeliveryReason.Admin,
                            Created = created,
                            State = st,
                            DeliveredAt = st == DeliveryState.Delivered ? deliveredAt : null,
                            CancelledAt = st == DeliveryState.Cancelled ? cancelledAt : null
                        };
                        // Catches a serial of 0 or a repeated serial; one repeat fails the whole
                        // load.
                        string err = q.AddLoaded(e);
                        if (err != null)
                        {
                            return Fail(result, err);
                        }
                    }
                }
                q.SortLoaded();
                // Applied after every entry is in, so it can only raise NextN above what the
                // entries already require.
                if (JsonUtil.TryInt(root["nextN"], out long next) && next > 0 && next <= int.MaxValue)
                {
                    q.RaiseNextN((int)next);
                }
                result.Queue = q;
                result.Success = true;
                return result;
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                return Fail(result, "JSON не читается: " + ex.Message);
            }
        }

        // An absent or null token is no time; anything else must parse.
        static bool TryReadOptionalTime(Newtonsoft.Json.Linq.JToken token, out DateTime? time)
        {
            time = null;
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return true;
            }
            if (!PlayerRosterJson.TryReadTime(token, out DateTime t))
            {
                return false;
            }
            time = t;
            return true;
        }

        /// <summary>
        /// Returns the same result object, so each check can fail in one return statement.
        /// </summary>
        static DeliveryQueueResult Fail(DeliveryQueueResult r, string message)
        {
            r.Errors.Add(message);
            return r;
        }
    }

    // Renders the delivery lines, the roster and the queue for the server console.
    public static class DeliveryText
    {
        /// <summary>
        /// "{reward}" is the placeholder that FormatMessage replaces.
        /// </summary>
        public const string DefaultMessage = "Дар асов: «{reward}» лежит у ваших ног";
        public const int MaxPlayerLines = 50;
        /// <summary>
        /// The number of closed entries the queue listing shows.
        /// </summary>
        public const int RecentEntries = 10;
        public const int MaxQueueLines = 50;

        // The reward's name goes through the log sanitize before it fills the template.
        public static string FormatMessage(string template, string rewardName)
        {
            // A blank template gives "", meaning no message at all.
            if (string.IsNullOrWhiteSpace(template))
            {
                return "";
            }
            // Replaces every "{reward}" in the template. A template without one is returned
            // unchanged.
            return template.Replace("{reward}", RewardLoss.Sanitize(rewardName));
        }

        public static string FormatTime(DateTime utc, TimeSpan serverOffset)
        {
            // ToUniversalTime treats an Unspecified Kind as local time. Example: 12:00 UTC with a
            // +3 h offset shows as 15:00.
            return (utc.ToUniversalTime() + serverOffset).ToString(
                "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture);
        }

        public static string DeliveredLog(DeliveryEntry e, string playerName)
        {
            return string.Format(
                "Event Rewards: доставлено #{0} {1} → {2} {3}",
                e.N,
                e.RewardId,
                PlayerCode.Format(e.Code),
                RewardLoss.Sanitize(playerName));
        }

        public static string DroppedLog(string rewardId, string reason, float x, float y, float z)
        {
            return "Event Rewards: на землю " + rewardId + " (" + RewardLoss.Sanitize(reason) + ") у " +
                string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0})", x, y, z);
        }

        public static string EnqueuedLog(DeliveryEntry e, string playerName)
        {
            return string.Format(
                "Event Rewards: в очереди #{0} {1} → {2} {3} ({4})",
                e.N,
                e.RewardId,
                PlayerCode.Format(e.Code),
                RewardLoss.Sanitize(playerName),
                e.Reason);
        }

        // The roster entries matching the filter, the online flagged.
        public static string Players(PlayerRoster roster, ICollection<long> online, string filter, TimeSpan serverOffset)
        {
            // Checked before filtering, so an empty roster gets its own message instead of a "no
            // match" line.
            if (roster.Count == 0)
            {
                return "Список игроков пуст: сервер ещё никого не видел";
            }
            string filterTrimmed = (filter ?? "").Trim();
            List<RosterEntry> list = roster.Find(filterTrimmed);
            if (list.Count == 0)
            {
                return string.Format("Нет игроков по фильтру '{0}' (всего {1})", filterTrimmed, roster.Count);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(filterTrimmed.Length == 0
                ? string.Format("Игроки ({0}):", roster.Count)
                : string.Format("Игроки по фильтру '{0}' ({1} из {2}):", filterTrimmed, list.Count, roster.Count));
            // Example: 73 matches show 50 lines followed by "… и ещё 23".
            int shown = Math.Min(list.Count, MaxPlayerLines);
            for (int i = 0; i < shown; i++)
            {
                RosterEntry e = list[i];
                sb.Append("\n  " + PlayerCode.Format(e.Code) + " " + e.Name + " — ");
                sb.Append(
                    online != null && online.Contains(e.PlayerId)
                    ? "в игре"
                    : "не в игре, был " + FormatTime(e.LastSeen, serverOffset));
            }
            if (list.Count > shown)
            {
                sb.Append(string.Format("\n… и ещё {0}, уточните фильтр", list.Count - shown));
            }
            return sb.ToString();
        }

        // Pending in order N ascending, then the last RecentEntries closed (newest first); a code filter scopes both.
        // A reward id the active set no longer holds shows as is, with a mark.
        public static string Queue(DeliveryQueue queue, PlayerRoster roster, RewardCatalog catalog, int? code, TimeSpan serverOffset)
        {
            List<DeliveryEntry> pending = queue.Pending(code);
            List<DeliveryEntry> recent = queue.Recent(code, RecentEntries);
            // The "empty" text appears only without a code. With a code, the header is shown even
            // when there are 0 pending entries.
            if (!code.HasValue && pending.Count == 0 && recent.Count == 0)
            {
                return "Очередь доставки пуста";
            }
            StringBuilder sb = new StringBuilder();
            if (!code.HasValue)
            {
                sb.Append(string.Format("Очередь доставки: ожидают {0}", pending.Count));
            }
            else
            {
                string who = roster != null && roster.TryGetByCode(code.Value, out RosterEntry r)
                    ? " " + r.Name
                    : "";
                sb.Append(string.Format("Очередь доставки для {0}{1}: ожидают {2}", PlayerCode.Format(code.Value), who, pending.Count));
            }
            // Pending entries are capped at MaxQueueLines; Recent has already capped the closed
            // entries at RecentEntries.
            int shown = Math.Min(pending.Count, MaxQueueLines);
            for (int i = 0; i < shown; i++)
            {
                DeliveryEntry e = pending[i];
                sb.Append("\n  ").Append(Line(e, roster, catalog)).Append(" (" + e.Reason + ", " + FormatTime(e.Created, serverOffset) + ")");
            }
            if (pending.Count > shown)
            {
                sb.Append(string.Format("\n  … и ещё {0} ожидают (eventreward queue @код — по игроку)", pending.Count - shown));
            }
            if (recent.Count > 0)
            {
                sb.Append("\nПоследние закрытые:");
                foreach (DeliveryEntry e in recent)
                {
                    sb.Append("\n  ")
                        .Append(Line(e, roster, catalog))
                        .Append(
                            e.State == DeliveryState.Delivered
                            ? ": доставлено "
                            : ": отменено ")
                        .Append(FormatTime(e.ClosedAt, serverOffset));
                }
            }
            return sb.ToString();
        }

        static string Line(DeliveryEntry e, PlayerRoster roster, RewardCatalog catalog)
        {
            string what;
            RewardDefinition reward;
            // A missing catalog, or an id it no longer holds, shows the bare id marked as not in
            // the set.
            if (catalog != null && catalog.TryGet(e.RewardId, out reward))
            {
                what = e.RewardId + " «" + RewardLoss.Sanitize(reward.Name) + "»";
            }
            else
            {
                what = e.RewardId + " (нет в наборе)";
            }
            string who;
            RosterEntry p;
            // A player the roster does not know shows as "?".
            who = roster != null && roster.TryGetById(e.PlayerId, out p) ? p.Name : "?";
            return string.Format("#{0} {1} → {2} {3}", e.N, what, PlayerCode.Format(e.Code), who);
        }
    }
}
