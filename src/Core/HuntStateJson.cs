/*
 * Converts a hunt state to and from JSON text. Serialize orders contributions by ordinal name and
 * players by id, and writes log times as whole-second UTC strings, so equal states give equal
 * text. Parse rebuilds a HuntState and checks every field that HuntTracker later reads, stopping
 * at the first problem. It reports problems through a HuntStateResult with Success false, State
 * null and one message, rather than by throwing; a JsonException raised while reading is turned
 * into such a message.
 */
using System;
using System.Globalization;
using System.Linq;
using EventRewards.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core
{
    /// <summary>
    /// Результат загрузки файла состояния охоты: при ошибке State — null, причины — в Errors.
    /// </summary>
    public sealed class HuntStateResult
    {
        public bool Success;
        public HuntState State;
        /// <summary>
        /// Parse returns at the first Fail call, so a failed result carries exactly one message and
        /// a successful one carries none.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
    }

    /// <summary>JSON-файл одной охоты. Проверяет всё, что <see cref="HuntTracker"/>
    /// будет читать приведением типов: иначе один кривой файл тащит за
    /// сбоем каждый следующий Update.</summary>
    public static class HuntStateJson
    {
        /// <summary>
        /// Literal T and Z with no fractional part, so sub-second precision is dropped on write;
        /// Parse reads the same pattern and treats the value as UTC.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public static string Serialize(HuntState s)
        {
            var contributions = new JObject();
            // Ordinal ordering keeps the output independent of culture and of dictionary insertion
            // order.
            foreach (var pair in s.Contributions.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                contributions[pair.Key] = pair.Value;
            }
            var players = new JArray();
            // Players are written in ascending numeric id order.
            foreach (var pair in s.Players.OrderBy(k => k.Key))
            {
                players.Add(new JObject
                {
                    ["playerId"] = pair.Key,
                    ["name"] = pair.Value.Name ?? "",
                    ["count"] = pair.Value.Count,
                    ["host"] = pair.Value.Host ?? "",
                    ["queued"] = pair.Value.QueuedN,
                });
            }
            var log = new JArray();
            foreach (HuntLogEntry entry in s.Log)
            {
                log.Add(new JObject
                {
                    ["time"] = entry.Time.ToUniversalTime()
                        .ToString(TimeFormat, CultureInfo.InvariantCulture),
                    ["delta"] = entry.Delta,
                    ["count"] = entry.Count,
                    ["player"] = entry.Player ?? "",
                });
            }

            var root = new JObject
            {
                ["id"] = s.Id,
                ["active"] = s.Active,
                ["completed"] = s.Completed,
                ["chest"] = s.Chest == null ? (JToken)JValue.CreateNull() : new JObject
                {
                    ["userId"] = s.Chest.UserId,
                    ["id"] = (long)s.Chest.Id,
                    ["prefab"] = s.Chest.Prefab ?? "",
                    ["x"] = s.Chest.X,
                    ["y"] = s.Chest.Y,
                    ["z"] = s.Chest.Z,
                },
                ["lastCount"] = s.LastCount,
                ["best"] = s.Best,
                ["contributions"] = contributions,
                ["players"] = players,
                ["log"] = log,
            };
            return JsonUtil.Write(root);
        }

        public static HuntStateResult Parse(string json)
        {
            var r = new HuntStateResult();
            try
            {
                JObject root = JsonUtil.ReadObject(json);
                // A null root is reported as a non-object document.
                if (root == null)
                {
                    return Fail(r, "JSON должен быть объектом");
                }
                JToken idToken = root["id"];
                // The id must be a non-empty JSON string; a numeric id is rejected, not converted.
                if (idToken == null || idToken.Type != JTokenType.String || string.IsNullOrEmpty((string)idToken))
                {
                    return Fail(r, "нет id");
                }
                var state = HuntState.New((string)idToken);
                // ReadBool yields false for a missing or non-boolean value, so such a hunt loads
                // as inactive or not completed.
                state.Active = ReadBool(root["active"]);
                state.Completed = ReadBool(root["completed"]);
                // A missing lastCount or best reads as 0; a present value must be an integer from
                // 0 to int.MaxValue.
                if (!ReadCount(root["lastCount"], out state.LastCount)
                    || !ReadCount(root["best"], out state.Best))
                {
                    return Fail(r, "lastCount и best должны быть целыми ≥ 0");
                }
                JToken chest = root["chest"];
                // A missing or null chest leaves State.Chest null.
                if (chest != null && chest.Type != JTokenType.Null)
                {
                    var c = chest as JObject;
                    long chestUserId;
                    long chestId;
                    // The range check guards the uint cast below: -1 or 4294967296 fail instead of
                    // wrapping.
                    if (c == null || !JsonUtil.TryInt(c["userId"], out chestUserId)
                        || !JsonUtil.TryInt(c["id"], out chestId)
                        || chestId < 0 || chestId > uint.MaxValue)
                    {
                        return Fail(r, "chest должен содержать userId и id");
                    }
                    double x;
                    // Coordinate read results are not checked, so a chest is accepted whatever its
                    // x, y and z tokens hold.
                    JsonUtil.TryNumber(c["x"], out x);
                    double y;
                    JsonUtil.TryNumber(c["y"], out y);
                    double z;
                    JsonUtil.TryNumber(c["z"], out z);
                    state.Chest = new HuntChest
                    {
                        UserId = chestUserId,
                        Id = (uint)chestId,
                        Prefab = c["prefab"] != null
                        && c["prefab"].Type == JTokenType.String ? (string)c["prefab"] : "",
                        X = (float)x,
                        Y = (float)y,
                        Z = (float)z,
                    };
                }
                // A contributions value that is not an object is ignored rather than rejected,
                // unlike players.
                var contributions = root["contributions"] as JObject;
                if (contributions != null)
                {
                    foreach (JProperty p in contributions.Properties())
                    {
                        int amount;
                        if (!ReadCount(p.Value, out amount))
                        {
                            return Fail(r, "вклад '" + p.Name + "' должен быть целым ≥ 0");
                        }
                        state.Contributions[p.Name] = amount;
                    }
                }
                JToken players = root["players"];
                if (players != null && players.Type != JTokenType.Null)
                {
                    var array = players as JArray;
                    if (array == null)
                    {
                        return Fail(r, "players должен быть массивом");
                    }
                    foreach (JToken p in array)
                    {
                        var o = p as JObject;
                        long playerId;
                        // Zero is refused because HuntTracker.Credit uses playerId 0 to mean
                        // credit by name only.
                        if (o == null || !JsonUtil.TryInt(o["playerId"], out playerId)
                            || playerId == 0)
                        {
                            return Fail(r, "запись players должна содержать целый playerId ≠ 0");
                        }
                        int count;
                        if (!ReadCount(o["count"], out count))
                        {
                            return Fail(r, "вклад игрока "
                                + playerId + " должен быть целым ≥ 0");
                        }
                        int queued;
                        if (!ReadCount(o["queued"], out queued))
                        {
                            return Fail(r, "queued игрока "
                                + playerId + " должен быть целым ≥ 0");
                        }
                        // A repeated playerId overwrites the earlier entry.
                        state.Players[playerId] = new HuntPlayer
                        {
                            Name = o["name"] != null
                                && o["name"].Type == JTokenType.String
                                ? (string)o["name"] : "",
                            Count = count,
                            Host = o["host"] != null
                                && o["host"].Type == JTokenType.String
                                ? (string)o["host"] : "",
                            QueuedN = queued,
                        };
                    }
                }
                // A log value that is not an array is ignored.
                var log = root["log"] as JArray;
                if (log != null)
                {
                    foreach (JToken e in log)
                    {
                        var o = e as JObject;
                        DateTime time;
                        long delta;
                        long count;
                        // The time must match TimeFormat exactly; delta and count only need to be
                        // integers.
                        if (o == null
                            || o["time"] == null || o["time"].Type != JTokenType.String
                            || !DateTime.TryParseExact((string)o["time"], TimeFormat,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal |
                                    DateTimeStyles.AdjustToUniversal, out time)
                            || !JsonUtil.TryInt(o["delta"], out delta)
                            || !JsonUtil.TryInt(o["count"], out count))
                        {
                            return Fail(r, "запись журнала повреждена");
                        }
                        state.Log.Add(new HuntLogEntry
                        {
                            Time = DateTime.SpecifyKind(time, DateTimeKind.Utc),
                            Delta = (int)delta,
                            Count = (int)count,
                            Player = o["player"] != null
                                && o["player"].Type == JTokenType.String
                                ? (string)o["player"] : HuntTracker.UnknownPlayer,
                        });
                    }
                }
                r.State = state;
                r.Success = true;
                return r;
            }
            catch (JsonException e)
            {
                return Fail(r, "JSON не читается: " + e.Message);
            }
        }

        private static HuntStateResult Fail(HuntStateResult r, string message)
        {
            r.Errors.Add(message);
            return r;
        }

        private static bool ReadBool(JToken token)
        {
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// Missing is valid and reads as 0; otherwise the token must be an integer in
        /// 0..int.MaxValue, so 3000000000 or -1 return false.
        /// </summary>
        private static bool ReadCount(JToken token, out int value)
        {
            value = 0;
            if (token == null)
            {
                return true;
            }
            long n;
            if (!JsonUtil.TryInt(token, out n) || n < 0 || n > int.MaxValue)
            {
                return false;
            }
            value = (int)n;
            return true;
        }
    }
}
