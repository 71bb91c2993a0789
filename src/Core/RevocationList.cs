/*
 * Records reward revocations. Each numbered entry names rewards and either one player or everyone,
 * and the list answers which rewards to strip from players and from storage. Entries are
 * cancelled, not removed, so a number is never reused. Revision grows on each Add or Cancel so
 * callers can tell the list changed. Lookups prefer a player-specific entry over an all-players
 * one. RevocationJson checks each stored entry, adds it through AddLoaded, then sorts by number
 * and raises NextN.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core {
    public sealed class RevocationEntry {
        public int N;                          // номер по порядку, стабильный
        public long PlayerId;                  // 0 = всем
        public List<string> RewardIds = new List<string>();
        /// <summary>
        /// Always 0 for all-players entries, as Add and Parse set it.
        /// </summary>
        public int Code;
        public string PlayerName = "";
        public DateTime Created;
        public RevocationState State;
        /// <summary>
        /// Set only when the entry is cancelled.
        /// </summary>
        public DateTime? CancelledAt;
        /// <summary>
        /// Not changed here. Saved as is, and clamped to 0..int.MaxValue on load.
        /// </summary>
        public int RemovedFromPlayers;
        public int RemovedFromStorage;
        // Кто из игроков уже получил уведомление.
        public HashSet<long> Announced = new HashSet<long>();

        public bool IsAll => PlayerId == 0;
        public bool IsActive => State == RevocationState.Active;

        // Покрывает ровно эти награды, не больше.
        public bool Covers(string rewardId) {
            // Exact, case-sensitive ordinal match by linear scan, with no prefix or pattern
            // matching.
            if (string.IsNullOrEmpty(rewardId)) {
                return false;
            }
            foreach (string id in RewardIds) {
                if (string.Equals(id, rewardId, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A stored item matches through either its owner marker or its grave owner. A zero marker
        /// never matches, and a cancelled entry never applies.
        /// </summary>
        public bool AppliesToStored(long ownerMarker, long graveOwner) {
            if (!IsActive) {
                return false;
            }
            if (IsAll) {
                return true;
            }
            return (ownerMarker != 0 && PlayerId == ownerMarker)
                || (graveOwner != 0 && PlayerId == graveOwner);
        }

        /// <summary>
        /// Player id 0 is matched only by all-players entries.
        /// </summary>
        public bool AppliesToPlayer(long playerId) =>
            IsActive && (IsAll || (playerId != 0 && PlayerId == playerId));
    }

    public sealed class RevocationList {
        private readonly List<RevocationEntry> _entries = new List<RevocationEntry>();
        private readonly Dictionary<int, RevocationEntry> _byN =
            new Dictionary<int, RevocationEntry>();

        public IReadOnlyList<RevocationEntry> Entries => _entries;
        public int NextN { get; private set; } = 1;
        /// <summary>
        /// Not saved to JSON, so a loaded list starts at 0.
        /// </summary>
        public int Revision { get; private set; }

        public bool HasActive {
            get {
                foreach (RevocationEntry e in _entries) {
                    if (e.IsActive) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a new list in entry order, so callers may change the entries' state while
        /// iterating.
        /// </summary>
        public List<RevocationEntry> Active() {
            var list = new List<RevocationEntry>();
            foreach (RevocationEntry e in _entries) {
                if (e.IsActive) {
                    list.Add(e);
                }
            }
            return list;
        }

        public bool TryGet(int n, out RevocationEntry entry) => _byN.TryGetValue(n, out entry);

        // Создаёт активную отмену и выдаёт ей номер. Повторяющиеся идентификаторы
        // схлопываются: ни одна награда не упомянута дважды.
        public RevocationEntry Add(IEnumerable<string> rewardIds, long playerId,
                                   int code, string playerName, DateTime now) {
            // The number is taken before the id check, so a refused call still advances NextN.
            var entry = new RevocationEntry {
                N = NextN++,
                PlayerId = playerId,
                Code = playerId == 0 ? 0 : code,
                PlayerName = playerName ?? "",
                Created = now,
                State = RevocationState.Active,
            };
            // Empty ids are dropped and duplicates skipped; the order of first appearance is kept.
            foreach (string id in rewardIds) {
                if (!string.IsNullOrEmpty(id) && !entry.Covers(id)) {
                    entry.RewardIds.Add(id);
                }
            }
            // An entry with an empty list could not be loaded back, so such an input is refused.
            if (entry.RewardIds.Count == 0) {
                throw new ArgumentException("no reward ids", nameof(rewardIds));
            }
            _entries.Add(entry);
            _byN[entry.N] = entry;
            Revision++;
            return entry;
        }

        // Отменить не удаляет запись: её номер нигде больше не встретится.
        public UnrevokeResult Cancel(int n, DateTime now) {
            // A repeat call returns AlreadyCancelled and keeps the first CancelledAt and Revision
            // unchanged.
            RevocationEntry entry;
            if (!_byN.TryGetValue(n, out entry)) {
                return UnrevokeResult.NotFound;
            }
            if (!entry.IsActive) {
                return UnrevokeResult.AlreadyCancelled;
            }
            entry.State = RevocationState.Cancelled;
            entry.CancelledAt = now;
            Revision++;
            return UnrevokeResult.Ok;
        }

        // Покрываемые активными отменами награды игрока: общая и своя смыкаются (ИЛИ).
        public HashSet<string> IdsForPlayer(long playerId) {
            // Union of all active entries for everyone and for this player. Example: all covers
            // {a} and player covers {b}, giving {a, b}.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (RevocationEntry e in _entries) {
                if (e.AppliesToPlayer(playerId)) {
                    ids.UnionWith(e.RewardIds);
                }
            }
            return ids;
        }

        /// <summary>
        /// Takes every active entry whatever its scope. Matching by owner is left to
        /// EntryForStored.
        /// </summary>
        public HashSet<string> IdsForStorage() {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (RevocationEntry e in _entries) {
                if (e.IsActive) {
                    ids.UnionWith(e.RewardIds);
                }
            }
            return ids;
        }

        public RevocationEntry EntryForStored(string rewardId, long ownerMarker, long graveOwner) {
            // Returns the first matching player entry in list order, otherwise the first matching
            // all-players entry, otherwise null. Example: #1 all and #2 for player 5 both cover
            // "x", so EntryForStored("x", 5, 0) gives #2.
            RevocationEntry all = null;
            foreach (RevocationEntry e in _entries) {
                if (e.AppliesToStored(ownerMarker, graveOwner) && e.Covers(rewardId)) {
                    if (!e.IsAll) {
                        return e;
                    }
                    if (all == null) {
                        all = e;
                    }
                }
            }
            return all;
        }

        public RevocationEntry EntryForPlayer(string rewardId, long playerId) {
            // Same preference as EntryForStored, matched by player id instead of storage owners.
            RevocationEntry all = null;
            foreach (RevocationEntry e in _entries) {
                if (e.AppliesToPlayer(playerId) && e.Covers(rewardId)) {
                    if (!e.IsAll) {
                        return e;
                    }
                    if (all == null) {
                        all = e;
                    }
                }
            }
            return all;
        }

        public static string Key(ICollection<string> ids) {
            // An order-independent key: {"b","a"} gives "a\nb". Null or empty gives "".
            if (ids == null || ids.Count == 0) {
                return "";
            }
            var a = new List<string>(ids);
            a.Sort(StringComparer.Ordinal);
            return string.Join("\n", a);
        }

        // --- загрузка из JSON ---

        public void ReserveNumbers(int count) {
            // Non-positive counts are ignored, and an advance that would pass int.MaxValue is
            // skipped.
            if (count > 0 && NextN <= int.MaxValue - count) {
                NextN += count;
            }
        }

        internal string AddLoaded(RevocationEntry e) {
            // Reward ids are not checked here, since Parse has already done that.
            if (e.N < 1) {
                return "n " + e.N + " должен быть ≥ 1";
            }
            if (_byN.ContainsKey(e.N)) {
                return "n " + e.N + " повторяется";
            }
            _entries.Add(e);
            _byN[e.N] = e;
            // NextN ends up past the highest loaded number.
            if (NextN <= e.N) {
                NextN = e.N + 1;
            }
            return null;
        }

        internal void RaiseNextN(int next) {
            if (next > NextN) {
                NextN = next;
            }
        }

        internal void SortLoaded() {
            // Puts entries back in ascending N order, which Entries and the first-match lookups
            // rely on.
            _entries.Sort((a, b) => a.N.CompareTo(b.N));
        }
    }

    public sealed class RevocationListResult {
        public bool Success;
        public RevocationList List;
        public readonly List<string> Errors = new List<string>();
    }

    public static class RevocationJson {
        public const string All = "all";
        public const string Player = "player";

        /// <summary>
        /// Announced is sorted so the output is stable. cancelledAt is written only when it is set.
        /// </summary>
        public static string Serialize(RevocationList list) {
            var arr = new JArray();
            foreach (RevocationEntry e in list.Entries) {
                var o = new JObject {
                    ["n"] = e.N,
                    ["rewardIds"] = new JArray(e.RewardIds.ToArray()),
                    ["scope"] = e.IsAll ? All : Player,
                    ["playerId"] = e.PlayerId,
                    ["code"] = e.Code,
                    ["playerName"] = e.PlayerName ?? "",
                    ["created"] = PlayerRosterJson.FormatTime(e.Created),
                    ["state"] = e.IsActive ? "active" : "cancelled",
                    ["removedFromPlayers"] = e.RemovedFromPlayers,
                    ["removedFromStorage"] = e.RemovedFromStorage,
                    ["announced"] = new JArray(Sorted(e.Announced)),
                };
                if (e.CancelledAt.HasValue) {
                    o["cancelledAt"] = PlayerRosterJson.FormatTime(e.CancelledAt.Value);
                }
                arr.Add(o);
            }

            var root = new JObject {
                ["version"] = 1,
                ["nextN"] = list.NextN,
                ["entries"] = arr,
            };
            return JsonUtil.Write(root);
        }

        /// <summary>
        /// Stops at the first bad entry and leaves List null. A missing or null entries token gives
        /// an empty list.
        /// </summary>
        public static RevocationListResult Parse(string json) {
            var res = new RevocationListResult();
            try {
                JObject root = JsonUtil.ReadObject(json);
                if (root == null) {
                    return Fail(res, "JSON должен быть объектом");
                }
                var list = new RevocationList();

                JToken entriesTok = root["entries"];
                if (entriesTok != null && entriesTok.Type != JTokenType.Null) {
                    var arr = entriesTok as JArray;
                    if (arr == null) {
                        return Fail(res, "entries должен быть массивом");
                    }
                    foreach (JToken t in arr) {
                        var o = t as JObject;
                        if (o == null) {
                            return Fail(res, "запись entries должна быть объектом");
                        }
                        long n;
                        if (!JsonUtil.TryInt(o["n"], out n) || n < 1 || n > int.MaxValue) {
                            return Fail(res, "n должен быть целым ≥ 1");
                        }
                        JArray rewardsTok = o["rewardIds"] as JArray;
                        // A missing or empty rewardIds array is refused, matching the rule in Add.
                        if (rewardsTok == null || rewardsTok.Count == 0) {
                            return Fail(res, "#" + n + ": нет rewardIds");
                        }
                        var rewards = new List<string>();
                        foreach (JToken rt in rewardsTok) {
                            // Non-string or empty ids fail the whole load.
                            if (rt.Type != JTokenType.String || string.IsNullOrEmpty((string)rt)) {
                                return Fail(res, "#" + n + ": пустой id в rewardIds");
                            }
                            // Duplicate ids collapse, and the order of first appearance is kept.
                            if (!rewards.Contains((string)rt)) {
                                rewards.Add((string)rt);
                            }
                        }
                        string scope = (o["scope"] != null && o["scope"].Type == JTokenType.String)
                            ? (string)o["scope"] : null;
                        if (scope != All && scope != Player) {
                            return Fail(res, "#" + n + ": scope должен быть all или player");
                        }
                        long playerId = 0;
                        // The read is not checked. Player scope then needs a non-zero id, and all
                        // scope forces 0.
                        JsonUtil.TryInt(o["playerId"], out playerId);
                        if (scope == Player && playerId == 0) {
                            return Fail(res, "#" + n + ": нет playerId");
                        }
                        if (scope == All) {
                            playerId = 0;
                        }
                        long code = 0;
                        // Read unchecked. A code outside 1..int.MaxValue is stored as 0.
                        JsonUtil.TryInt(o["code"], out code);
                        string state = (o["state"] != null && o["state"].Type == JTokenType.String)
                            ? (string)o["state"] : null;
                        if (state != "active" && state != "cancelled") {
                            return Fail(res, "#" + n + ": неизвестное состояние");
                        }
                        DateTime created;
                        // created must be present, but an explicit null passes and loads as
                        // DateTime.MinValue.
                        if (o["created"] == null || !PlayerRosterJson.TryReadTime(o["created"], out created)) {
                            return Fail(res, "#" + n + ": повреждено created");
                        }
                        DateTime? cancelledAt = null;
                        if (state == "cancelled") {
                            DateTime ca;
                            // A cancelled entry needs cancelledAt, while cancelledAt on an active
                            // entry is ignored.
                            if (o["cancelledAt"] == null || !PlayerRosterJson.TryReadTime(o["cancelledAt"], out ca)) {
                                return Fail(res, "#" + n + ": cancelled без cancelledAt");
                            }
                            cancelledAt = ca;
                        }
                        long removedP, removedS;
                        JsonUtil.TryInt(o["removedFromPlayers"], out removedP);
                        JsonUtil.TryInt(o["removedFromStorage"], out removedS);
                        var announced = new HashSet<long>();
                        JArray annTok = o["announced"] as JArray;
                        if (annTok != null) {
                            foreach (JToken at in annTok) {
                                long a;
                                // Unreadable or zero ids are skipped, not rejected.
                                if (JsonUtil.TryInt(at, out a) && a != 0) {
                                    announced.Add(a);
                                }
                            }
                        }

                        var e = new RevocationEntry {
                            N = (int)n,
                            RewardIds = rewards,
                            PlayerId = playerId,
                            Code = code > 0 && code <= int.MaxValue ? (int)code : 0,
                            PlayerName = (o["playerName"] != null && o["playerName"].Type == JTokenType.String)
                                ? (string)o["playerName"] : "",
                            Created = created,
                            State = state == "active" ? RevocationState.Active : RevocationState.Cancelled,
                            CancelledAt = cancelledAt,
                            RemovedFromPlayers = Count(removedP),
                            RemovedFromStorage = Count(removedS),
                            Announced = announced,
                        };
                        string error = list.AddLoaded(e);
                        if (error != null) {
                            return Fail(res, error);
                        }
                    }
                }
                // Файл мог прийти не в порядке номеров.
                list.SortLoaded();

                long next;
                // nextN is optional and only raises the counter that AddLoaded derived.
                if (JsonUtil.TryInt(root["nextN"], out next) && next > 0 && next <= int.MaxValue) {
                    list.RaiseNextN((int)next);
                }

                res.List = list;
                res.Success = true;
                return res;
            } catch (JsonException ex) {
                return Fail(res, "JSON не читается: " + ex.Message);
            }
        }

        /// <summary>
        /// Boxed into object[] so the JArray constructor adds each id as its own item.
        /// </summary>
        private static object[] Sorted(HashSet<long> ids) {
            var list = new List<long>(ids);
            list.Sort();
            var arr = new object[list.Count];
            for (int i = 0; i < list.Count; i++) {
                arr[i] = list[i];
            }
            return arr;
        }

        /// <summary>
        /// Clamps to 0..int.MaxValue: -3 gives 0, and 5000000000 gives int.MaxValue.
        /// </summary>
        private static int Count(long v) => v < 0 ? 0 : (v > int.MaxValue ? int.MaxValue : (int)v);

        private static RevocationListResult Fail(RevocationListResult r, string message) {
            r.Errors.Add(message);
            return r;
        }
    }
}
