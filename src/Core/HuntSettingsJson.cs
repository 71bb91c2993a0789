/*
 * Parses and writes the hunt's settings.json. Parse starts from HuntSettings.Default, replaces
 * each value whose key is present once its JSON type and range pass, and keeps checking after a
 * failure, so one call reports every bad key in Errors and every unrecognised key in Warnings.
 * Settings is handed out only when Errors stays empty. Serialize writes back exactly the twelve
 * keys that Parse recognises.
 */
namespace EventRewards.Core
{
    public sealed class HuntSettings
    {
        /// <summary>Награда игрокам при победе по умолчанию.</summary>
        public const string DefaultRewardId = "hunt_reward";
        public string Id;
        public string TrophyPrefab;
        public int TrophyQuality;
        public int TrophyWorldLevel;
        public int Goal;
        public float CheckIntervalSeconds;
        public string ProgressMessage;
        public string VictoryMessage;
        public string StartMessage;
        public string StopMessage;
        public string RewardId;
        /// <summary>
        /// Выдавать награду победителям через очередь доставки.
        /// </summary>
        public bool AutoDeliver;

        /// <summary>
        /// Supplies the values that any key absent from the JSON keeps. Its Id never survives
        /// Parse, because Parse requires id.
        /// </summary>
        public static HuntSettings Default()
        {
            return new HuntSettings
            {
                Id = "seeker_hunt_1",
                TrophyPrefab = "TrophySeekerBrute",
                TrophyQuality = 2,
                TrophyWorldLevel = 1,
                Goal = 100,
                CheckIntervalSeconds = 5f,
                ProgressMessage = "Охота на искателей: {count} / {goal}",
                VictoryMessage = "Охота на искателей завершена! Собрано {goal} трофеев. Спасибо всем участникам!",
                StartMessage = "Началась Охота на искателей! Добывайте трофеи солдат-искателей и сдавайте их в сундук ивента. Цель: {goal}",
                StopMessage = "Охота на искателей остановлена. Собрано {count} из {goal}",
                RewardId = DefaultRewardId,
                AutoDeliver = false,
            };
        }
    }

    /// <summary>
    /// Settings stays null unless Success is true. Warnings can be filled even when parsing
    /// succeeds.
    /// </summary>
    public sealed class HuntSettingsResult
    {
        public bool Success;
        public HuntSettings Settings;
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Разбор и форматирование settings.json охоты на искателей. Где лежит файл и как его
    /// читают/пишут — решает Location; здесь только чистая логика.
    /// Неизвестные ключи не ошибка — Warnings.
    /// </summary>
    public static class HuntSettingsJson
    {
        /// <summary>
        /// Upper bound for goal: 1000000 is accepted and 1000001 is an error.
        /// </summary>
        public const int MaxGoal = 1000000;

        /// <summary>
        /// \z anchors at the true end of the text, so "abc\n" fails; $ would allow a final newline.
        /// Used for both id and rewardId.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex IdPattern = new System.Text.RegularExpressions.Regex("^[a-z0-9_]+\\z");
        /// <summary>
        /// Key names that raise no warning. They are matched case-sensitively, like the root[...]
        /// lookups, so "ID" gives a warning and also counts as a missing id.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Known = new System.Collections.Generic.HashSet<string>
        {
            "id", "trophyPrefab", "trophyQuality", "trophyWorldLevel", "goal", "checkIntervalSeconds",
            "progressMessage", "victoryMessage", "startMessage", "stopMessage", "rewardId", "autoDeliver"
        };

        public static HuntSettingsResult Parse(string json)
        {
            var result = new HuntSettingsResult();
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                // Malformed text and trailing data both arrive as a JsonException and become a
                // single error.
                root = JsonUtil.ReadObject(json);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                result.Errors.Add("JSON не читается: " + ex.Message);
                return result;
            }
            // A top-level array or number comes back as null from ReadObject's cast to JObject.
            if (root == null)
            {
                result.Errors.Add("JSON должен быть объектом");
                return result;
            }

            // Copying the defaults lets a file give only the keys it wants to change.
            var s = HuntSettings.Default();
            foreach (var prop in root.Properties())
                if (!Known.Contains(prop.Name))
                    result.Warnings.Add("Неизвестный ключ '" + prop.Name + "' пропущен");

            // id is the only required key: a missing id is an error, and so is one such as
            // "Seeker-1" (capital letter and hyphen).
            var idToken = root["id"];
            if (idToken == null || idToken.Type != Newtonsoft.Json.Linq.JTokenType.String
                || !IdPattern.IsMatch((string)idToken))
                result.Errors.Add("id должен быть строкой [a-z0-9_]+");
            else
                s.Id = (string)idToken;

            // trophyPrefab must be non-blank, while the four messages may be empty. An explicit
            // JSON null is a Null-typed token rather than a missing key, so it is reported as an
            // error.
            ReadString(root, "trophyPrefab", ref s.TrophyPrefab, false, result.Errors);
            ReadString(root, "progressMessage", ref s.ProgressMessage, true, result.Errors);
            ReadString(root, "victoryMessage", ref s.VictoryMessage, true, result.Errors);
            ReadString(root, "startMessage", ref s.StartMessage, true, result.Errors);
            ReadString(root, "stopMessage", ref s.StopMessage, true, result.Errors);

            var qToken = root["trophyQuality"];
            if (qToken != null)
            {
                long q;
                // TryInt accepts only Integer tokens, so 2.0 or "2" is an error rather than being
                // rounded or converted.
                if (!JsonUtil.TryInt(qToken, out q) || q < 1 || q > 65535)
                    result.Errors.Add("trophyQuality должен быть целым от 1 до 65535");
                else
                    s.TrophyQuality = (int)q;
            }

            var wlToken = root["trophyWorldLevel"];
            if (wlToken != null)
            {
                long wl;
                // Unlike quality, world level 0 is valid.
                if (!JsonUtil.TryInt(wlToken, out wl) || wl < 0 || wl > 255)
                    result.Errors.Add("trophyWorldLevel должен быть целым от 0 до 255");
                else
                    s.TrophyWorldLevel = (int)wl;
            }

            var goalToken = root["goal"];
            if (goalToken != null)
            {
                long goal;
                // The range check comes before the cast, so the cast to int cannot overflow.
                if (!JsonUtil.TryInt(goalToken, out goal) || goal < 1 || goal > MaxGoal)
                    result.Errors.Add("goal должен быть целым от 1 до " + MaxGoal);
                else
                    s.Goal = (int)goal;
            }

            var intervalToken = root["checkIntervalSeconds"];
            if (intervalToken != null)
            {
                // TryNumber accepts both integers and floats: 5 and 5.5 pass, while 0.5 and 301
                // fail.
                double interval;
                if (!JsonUtil.TryNumber(intervalToken, out interval) || interval < 1 || interval > 300)
                    result.Errors.Add("checkIntervalSeconds должен быть числом от 1 до 300");
                else
                    s.CheckIntervalSeconds = (float)interval;
            }

            var rewardToken = root["rewardId"];
            if (rewardToken != null)
            {
                // Optional, unlike id, but held to the same pattern when present.
                if (rewardToken.Type != Newtonsoft.Json.Linq.JTokenType.String || !IdPattern.IsMatch((string)rewardToken))
                    result.Errors.Add("rewardId должен быть строкой [a-z0-9_]+ (id награды из набора)");
                else
                    s.RewardId = (string)rewardToken;
            }

            var deliverToken = root["autoDeliver"];
            if (deliverToken != null)
            {
                // Only a JSON true or false is accepted; "true" or 1 is an error.
                if (deliverToken.Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                    result.Errors.Add("autoDeliver должен быть true или false");
                else
                    s.AutoDeliver = (bool)deliverToken;
            }

            // With any error, none of the parsed values reach the caller.
            if (result.Errors.Count > 0) return result;
            result.Settings = s;
            result.Success = true;
            return result;
        }

        /// <summary>
        /// When the key is absent, or its value is wrong, target keeps its current value.
        /// allowEmpty decides whether "" or "   " is accepted and which error text is added.
        /// </summary>
        static void ReadString(Newtonsoft.Json.Linq.JObject root, string key, ref string target, bool allowEmpty,
            System.Collections.Generic.List<string> errors)
        {
            var token = root[key];
            if (token == null) return;
            if (token.Type != Newtonsoft.Json.Linq.JTokenType.String || (!allowEmpty && string.IsNullOrWhiteSpace((string)token)))
                errors.Add(key + (allowEmpty ? " должен быть строкой" : " должен быть непустой строкой"));
            else
                target = (string)token;
        }

        /// <summary>
        /// Key order matches Known. Every field is written, including those equal to the defaults.
        /// </summary>
        public static string Serialize(HuntSettings s)
        {
            var root = new Newtonsoft.Json.Linq.JObject
            {
                { "id", s.Id },
                { "trophyPrefab", s.TrophyPrefab },
                { "trophyQuality", s.TrophyQuality },
                { "trophyWorldLevel", s.TrophyWorldLevel },
                { "goal", s.Goal },
                { "checkIntervalSeconds", s.CheckIntervalSeconds },
                { "progressMessage", s.ProgressMessage },
                { "victoryMessage", s.VictoryMessage },
                { "startMessage", s.StartMessage },
                { "stopMessage", s.StopMessage },
                { "rewardId", s.RewardId },
                { "autoDeliver", s.AutoDeliver },
            };
            return JsonUtil.Write(root);
        }
    }
}
