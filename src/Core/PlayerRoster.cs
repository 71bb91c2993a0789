/*
 * Keeps a two-way index of players, by long player id and by a small positive code, and saves it
 * to and loads it from JSON. Touch and Ensure both send unseen players through Add, which takes
 * the next code and stores the same entry object in both dictionaries, so the two maps always hold
 * the same entries. PlayerCode reads the "@N" form used in messages, and Find tries it as an exact
 * code before falling back to a name search. PlayerRosterJson.Serialize writes entries in code
 * order. Parse rebuilds a roster through AddLoaded, which rejects duplicates, and then
 * RaiseNextCode, so the counter never moves back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core {
    public sealed class PlayerRoster {
        private readonly Dictionary<long, RosterEntry> _byId =
            new Dictionary<long, RosterEntry>();
        /// <summary>
        /// Sorted by code, so Entries, Find and Serialize all list players in ascending code order.
        /// </summary>
        private readonly SortedDictionary<int, RosterEntry> _byCode =
            new SortedDictionary<int, RosterEntry>();

        public int Count => _byId.Count;
        /// <summary>
        /// Starts at 1 and only ever grows, through Add, AddLoaded or RaiseNextCode, so a code is
        /// not handed out twice.
        /// </summary>
        public int NextCode { get; private set; } = 1;

        /// <summary>
        /// A fresh copy on each read, so callers may keep iterating while the roster changes.
        /// </summary>
        public IReadOnlyList<RosterEntry> Entries =>
            new List<RosterEntry>(_byCode.Values);

        public bool TryGetById(long playerId, out RosterEntry entry) =>
            _byId.TryGetValue(playerId, out entry);

        public bool TryGetByCode(int code, out RosterEntry entry) =>
            _byCode.TryGetValue(code, out entry);

        // Запись по входу игрока.
        public RosterChange Touch(long playerId, string name, string host, DateTime now) {
            // Id 0 means no player, so nothing is recorded for it.
            if (playerId == 0) {
                return RosterChange.None;
            }
            string safe = CleanName(name);
            string h = host ?? "";
            RosterEntry e;
            if (!_byId.TryGetValue(playerId, out e)) {
                Add(playerId, safe, h, now);
                return RosterChange.New;
            }
            // Once an entry is bound to a non-empty host, any other host, including an empty one
            // from null, gets HostMismatch. The entry is left untouched, LastSeen included.
            // Example: stored "A", Touch with "B" gives HostMismatch.
            if (e.Host.Length > 0 && h != e.Host) {
                return RosterChange.HostMismatch;
            }
            bool changed = false;
            // An unbound entry takes the first non-empty host it is seen with.
            if (e.Host.Length == 0 && h.Length > 0) {
                e.Host = h;
                changed = true;
            }
            // A blank name, or one CleanName turns into "", never overwrites the stored name.
            if (safe.Length > 0 && safe != e.Name) {
                e.Name = safe;
                changed = true;
            }
            e.LastSeen = now;
            // LastSeen moves on every call that gets this far, but only a host or name change
            // reports Updated.
            return changed ? RosterChange.Updated : RosterChange.Seen;
        }

        // Запись для операций раздачи: возвращает существующую запись, а если её нет,
        // создаёт новую. null только у нулевого PlayerID.
        public RosterEntry Ensure(long playerId, string name, string host, DateTime now) {
            if (playerId == 0) {
                return null;
            }
            // Unlike Touch, Ensure never refuses a different host and never renames. It only fills
            // an empty host, so callers check HostConflicts themselves.
            string h = host ?? "";
            RosterEntry e;
            if (_byId.TryGetValue(playerId, out e)) {
                if (e.Host.Length == 0 && h.Length > 0) {
                    e.Host = h;
                }
                return e;
            }
            return Add(playerId, CleanName(name), h, now);
        }

        /// <summary>
        /// A conflict needs both hosts to be non-empty and different. A null entry or an empty host
        /// on either side is not a conflict.
        /// </summary>
        public static bool HostConflicts(RosterEntry e, string host) =>
            e != null && !string.IsNullOrEmpty(e.Host)
            && !string.IsNullOrEmpty(host) && e.Host != host;

        /// <summary>
        /// Clearing the host lets the next Touch or Ensure bind whatever host comes next.
        /// </summary>
        public bool Unbind(int code) {
            RosterEntry e;
            if (!_byCode.TryGetValue(code, out e)) {
                return false;
            }
            e.Host = "";
            return true;
        }

        // Поиск по точному номеру и подстроке имени без учёта регистра.
        public List<RosterEntry> Find(string filter) {
            var found = new List<RosterEntry>();
            // A null or blank filter returns every entry.
            string f = (filter ?? "").Trim();
            if (f.Length == 0) {
                found.AddRange(_byCode.Values);
                return found;
            }
            int code;
            RosterEntry byCode;
            // Text that parses as a code but matches no entry falls through to the name search, so
            // "4" still finds names that contain "4".
            if (PlayerCode.TryParse(f, out code) && _byCode.TryGetValue(code, out byCode)) {
                found.Add(byCode);
                return found;
            }
            var cmp = CultureInfo.InvariantCulture.CompareInfo;
            foreach (RosterEntry e in _byCode.Values) {
                // Case-insensitive substring match under the invariant culture.
                if (cmp.IndexOf(e.Name, f, CompareOptions.IgnoreCase) >= 0) {
                    found.Add(e);
                }
            }
            return found;
        }

        private RosterEntry Add(long playerId, string name, string host, DateTime now) {
            var e = new RosterEntry {
                PlayerId = playerId,
                Code = NextCode++,
                Name = name,
                Host = host ?? "",
                FirstSeen = now,
                LastSeen = now,
            };
            _byId[playerId] = e;
            _byCode[e.Code] = e;
            return e;
        }

        // Имя с управляющими символами бесполезно, но одно плохое не губит реестр.
        private static string CleanName(string name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return "";
            }
            string c = RewardLoss.Sanitize(name);
            // A result of "?" counts as no usable name, so Touch keeps the old name and a new
            // entry gets "".
            return c == "?" ? "" : c;
        }

        // --- загрузка из JSON ---

        internal string AddLoaded(RosterEntry e) {
            // Returns an error message, or null once the entry is in both maps. The checks run in
            // order: zero id, code below 1, duplicate id, duplicate code.
            if (e.PlayerId == 0) {
                return "playerId не может быть 0";
            }
            if (e.Code < 1) {
                return "code " + e.Code + " должен быть ≥ 1";
            }
            if (_byId.ContainsKey(e.PlayerId)) {
                return "playerId " + e.PlayerId + " повторяется";
            }
            if (_byCode.ContainsKey(e.Code)) {
                return "code " + e.Code + " повторяется";
            }
            _byId[e.PlayerId] = e;
            _byCode[e.Code] = e;
            // NextCode ends up past the highest code loaded. Example: codes 3 and 7 loaded give
            // NextCode 8.
            if (NextCode <= e.Code) {
                NextCode = e.Code + 1;
            }
            return null;
        }

        internal void RaiseNextCode(int next) {
            // Only raises the counter. A stored nextCode below the loaded codes is ignored.
            if (next > NextCode) {
                NextCode = next;
            }
        }
    }

    // --- номер игрока в сообщениях ---

    public static class PlayerCode {
        public const char Prefix = '@';

        public static string Format(int code) =>
            Prefix + code.ToString(CultureInfo.InvariantCulture);

        public static bool IsCodeArg(string arg) =>
            !string.IsNullOrEmpty(arg) && arg[0] == Prefix;

        // Принимает "@4" и "4"; не длиннее 9 цифр и ≥ 1.
        public static bool TryParse(string arg, out int code) {
            // The prefix is optional. "@" alone, "+4", "-4" and "12a" are refused. Nine digits at
            // most keeps the value inside int range, and "0" or "@000" parse to 0 and return
            // false.
            code = 0;
            if (string.IsNullOrEmpty(arg)) {
                return false;
            }
            string digits = arg[0] == Prefix ? arg.Substring(1) : arg;
            if (digits.Length == 0 || digits.Length > 9 || !IsDigits(digits)) {
                return false;
            }
            return int.TryParse(digits, NumberStyles.None,
                                CultureInfo.InvariantCulture, out code)
                && code >= 1;
        }

        /// <summary>
        /// Checks ASCII '0' to '9' only, so other Unicode digits are refused before int.TryParse
        /// sees them.
        /// </summary>
        internal static bool IsDigits(string s) {
            foreach (char c in s) {
                if (c < '0' || c > '9') {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// On success, Roster is set. On failure, Roster stays null and Errors holds the one message
    /// that stopped the load.
    /// </summary>
    public sealed class RosterResult {
        public bool Success;
        public PlayerRoster Roster;
        public readonly List<string> Errors = new List<string>();
    }

    // --- JSON ---

    public static class PlayerRosterJson {
        /// <summary>
        /// Whole seconds in UTC with a literal Z, so sub-second parts are lost on a save and load
        /// round trip.
        /// </summary>
        internal const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public static string Serialize(PlayerRoster roster) {
            var players = new JArray();
            foreach (RosterEntry e in roster.Entries) {
                players.Add(new JObject {
                    ["code"] = e.Code,
                    ["playerId"] = e.PlayerId,
                    ["name"] = e.Name ?? "",
                    ["host"] = e.Host ?? "",
                    ["firstSeen"] = FormatTime(e.FirstSeen),
                    ["lastSeen"] = FormatTime(e.LastSeen),
                });
            }

            var root = new JObject {
                ["version"] = 1,
                ["nextCode"] = roster.NextCode,
                ["players"] = players,
            };
            return JsonUtil.Write(root);
        }

        /// <summary>
        /// Stops at the first bad record. A missing or null players token gives an empty roster.
        /// </summary>
        public static RosterResult Parse(string json) {
            var res = new RosterResult();
            try {
                JObject root = JsonUtil.ReadObject(json);
                if (root == null) {
                    return Fail(res, "JSON должен быть объектом");
                }
                var roster = new PlayerRoster();

                JToken playersTok = root["players"];
                if (playersTok != null && playersTok.Type != JTokenType.Null) {
                    var players = playersTok as JArray;
                    if (players == null) {
                        return Fail(res, "players должен быть массивом");
                    }
                    foreach (JToken t in players) {
                        var o = t as JObject;
                        if (o == null) {
                            return Fail(res, "запись players должна быть объектом");
                        }
                        long code, playerId;
                        // Code is read as long, so values beyond int range are refused before the
                        // (int) cast.
                        if (!JsonUtil.TryInt(o["code"], out code) || code < 1 || code > int.MaxValue) {
                            return Fail(res, "code должен быть целым ≥ 1");
                        }
                        if (!JsonUtil.TryInt(o["playerId"], out playerId)) {
                            return Fail(res, "у code " + code + " нет целого playerId");
                        }
                        DateTime firstSeen, lastSeen;
                        // A missing or null time loads as DateTime.MinValue in UTC, through
                        // TryReadTime.
                        if (!TryReadTime(o["firstSeen"], out firstSeen)
                            || !TryReadTime(o["lastSeen"], out lastSeen)) {
                            return Fail(res, "у code " + code + " повреждены firstSeen/lastSeen");
                        }
                        // A non-string name or host becomes "" rather than failing. Loaded names
                        // do not go through CleanName.
                        var e = new RosterEntry {
                            Code = (int)code,
                            PlayerId = playerId,
                            Name = (o["name"] != null && o["name"].Type == JTokenType.String)
                                ? (string)o["name"] : "",
                            Host = (o["host"] != null && o["host"].Type == JTokenType.String)
                                ? (string)o["host"] : "",
                            FirstSeen = firstSeen,
                            LastSeen = lastSeen,
                        };
                        string error = roster.AddLoaded(e);
                        if (error != null) {
                            return Fail(res, error);
                        }
                    }
                }

                long next;
                // nextCode is optional. A missing or out-of-range value leaves the counter that
                // AddLoaded derived.
                if (JsonUtil.TryInt(root["nextCode"], out next) && next > 0 && next <= int.MaxValue) {
                    roster.RaiseNextCode((int)next);
                }

                res.Roster = roster;
                res.Success = true;
                return res;
            } catch (JsonException ex) {
                // Read errors that throw JsonException turn into an error message instead of
                // escaping.
                return Fail(res, "JSON не читается: " + ex.Message);
            }
        }

        internal static string FormatTime(DateTime t) =>
            t.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);

        internal static bool TryReadTime(JToken token, out DateTime time) {
            // The default used for a missing or null token, which counts as success.
            time = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            if (token == null || token.Type == JTokenType.Null) {
                return true;
            }
            DateTime t;
            if (token.Type != JTokenType.String) {
                return false;
            }
            // AssumeUniversal with AdjustToUniversal reads the Z form as UTC, and SpecifyKind then
            // marks the result as Utc.
            if (!DateTime.TryParseExact((string)token, TimeFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) {
                return false;
            }
            time = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return true;
        }

        private static RosterResult Fail(RosterResult r, string message) {
            r.Errors.Add(message);
            return r;
        }
    }
}
