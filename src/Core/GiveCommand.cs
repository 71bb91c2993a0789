namespace EventRewards.Core
{
    /// <summary>
    /// Разбор консольной команды give: «&lt;id&gt;[,&lt;id&gt;...]», необязательное количество и необязательный код игрока.
    /// Чистое ядро — отдельно от Location, Unity и игрового мира.
    /// </summary>
    public static class GiveCommand
    {
        public const int MaxCount = 20;
        public const int MaxIds = 20;
        public const string Usage = "eventreward give <id>[,<id>...] [count] | eventreward give <id>[,<id>...] @<код>";

        /// <summary>
        /// Аргументы после «give». Ошибка — текст без коробок и без списков вариантов.
        /// Если id несколько, «count» не указывается вовсе (и нельзя вместе с «@код»).
        /// </summary>
        public static GiveRequest Parse(System.Collections.Generic.IList<string> args)
        {
            var r = new GiveRequest();
            if (args == null || args.Count == 0)
                return Fail(r, "Использование: " + Usage);

            int end = args.Count;
            string last = args[args.Count - 1];
            // A trailing "@..." is taken as the player code only when at least one id precedes it;
            // a lone "@5" falls through to the id loop and is rejected there as a misplaced code.
            if (args.Count >= 2 && PlayerCode.IsCodeArg(last))
            {
                int code;
                if (!PlayerCode.TryParse(last, out code))
                    return Fail(r, "Код игрока '" + last + "' должен быть вида @N (см. eventreward players)");
                r.Code = code;
                end--;
            }
            else if (args.Count >= 2 && LooksLikeNumber(last))
            {
                int count;
                // AllowLeadingSign accepts "-3" and "+3" so the range check reports them, instead
                // of the number being glued into the id list; values beyond int range fail
                // TryParse and get the same range message.
                if (!int.TryParse(last, System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture, out count)
                    || count < 1 || count > MaxCount)
                    return Fail(r, "count должен быть от 1 до " + MaxCount);
                r.Count = count;
                end--;
            }

            // The remaining arguments are concatenated without separators, so "a", ",", "b" and
            // "a,", "b" both rebuild "a,b"; spaces inside the ids themselves are not restored.
            string list = "";
            for (int i = 0; i < end; i++)
            {
                var chunk = args[i] ?? "";
                if (chunk.Length == 0) continue; // пустой аргумент (двойной пробел и пр.) — как пробел
                if (PlayerCode.IsCodeArg(chunk))
                    return Fail(r, "Код игрока '" + chunk
                        + "' должен быть последним аргументом (count и @код вместе не указываются)");
                // Запятая отдельным аргументом — тоже часть списка. Цепочка без запятых
                // («a b») список не собирает.
                if (list.Length > 0 && !list.EndsWith(",", System.StringComparison.Ordinal)
                    && !chunk.StartsWith(",", System.StringComparison.Ordinal))
                {
                    // When a code was already taken from the end, a leftover number means count
                    // and @code were both given, which gets its own message.
                    if (r.Code.HasValue && LooksLikeNumber(chunk))
                        return Fail(r, "count и @код вместе не указываются: доставка — по одной награде на каждый id");
                    return Fail(r, "Лишний аргумент '" + chunk + "': count должен быть от 1 до " + MaxCount
                        + ", а несколько наград " + "перечисляются через запятую. Использование: " + Usage);
                }
                list += chunk;
            }
            if (list.Length == 0)
                return Fail(r, "Использование: " + Usage);

            // A trailing or doubled comma ("a," or "a,,b") yields an empty id, and SplitIds
            // returns null for the whole list rather than skipping it.
            var ids = SplitIds(list);
            if (ids == null)
                return Fail(r, "Пустой id в списке '" + list + "'. Использование: " + Usage);
            // MaxIds is checked after splitting, so 21 ids fail even though each one is valid;
            // nothing is removed for duplicates, so "a,a" counts as two.
            if (ids.Count > MaxIds)
                return Fail(r, "Не больше " + MaxIds + " наград за раз");
            r.Ids = ids;
            return r;
        }

        /// <summary>
        /// Список id через запятую: "a, b" → [a, b]; пробелы по краям обрезаются.
        /// Null, если список пуст или в нём есть пустой id.
        /// </summary>
        public static System.Collections.Generic.List<string> SplitIds(string list)
        {
            if (string.IsNullOrWhiteSpace(list)) return null;
            var ids = new System.Collections.Generic.List<string>();
            // Split without options keeps empty parts, which is what lets a blank id between
            // commas be detected and rejected.
            foreach (var part0 in list.Split(new[] { ',' }))
            {
                string part = part0.Trim();
                if (part.Length == 0) return null;
                ids.Add(part);
            }
            return ids;
        }

        /// <summary>
        /// Id, которых нет в каталоге, в порядке появления, по одному разу.
        /// </summary>
        public static System.Collections.Generic.List<string> UnknownIds(
            System.Collections.Generic.IEnumerable<string> ids, RewardCatalog catalog)
        {
            var unknown = new System.Collections.Generic.List<string>();
            foreach (var id in ids)
            {
                RewardDefinition d;
                // A null catalog makes every id unknown; the Contains check keeps each unknown id
                // once, in first-seen order, at quadratic cost in the id count.
                if ((catalog == null || !catalog.TryGet(id, out d)) && !unknown.Contains(id))
                    unknown.Add(id);
            }
            return unknown;
        }

        /// <summary>"Неизвестная награда: a, b — ничего не выдано" (в одиночку — без множественного числа).</summary>
        public static string FormatUnknown(System.Collections.Generic.IList<string> unknown)
        {
            return unknown.Count == 1
                ? "Неизвестная награда '" + unknown[0] + "' — ничего не выдано"
                : "Неизвестные награды: " + string.Join(", ", unknown) + " — ничего не выдано";
        }

        /// <summary>
        /// Проверка доставки списка наград: непустой, не длиннее MaxIds,
        /// каждый id в каталоге, код в формате «@N» и игрок найден в составе. Текст ошибки — без
        /// коробок и без списков вариантов. defs/player заполняются только при успехе — строго по порядку id.
        /// </summary>
        public static string ValidateDelivery(
            string idList, string codeArg, RewardCatalog catalog, PlayerRoster roster,
            out System.Collections.Generic.List<RewardDefinition> defs,
            out RosterEntry player)
        {
            defs = null;
            player = null;

            var ids = SplitIds(idList);
            if (ids == null) return "Использование: " + Usage;
            if (ids.Count > MaxIds)
                return "Не больше " + MaxIds + " наград за раз";

            int code;
            // The code is checked before the catalog, so a malformed code is reported even when
            // the ids are also unknown.
            if (!PlayerCode.TryParse(codeArg, out code))
                return "Код игрока '" + codeArg + "' должен быть вида @N (см. eventreward players)";

            // All unknown ids are reported together, so nothing is delivered if even one id in the
            // list is missing from the catalog.
            var unknown = UnknownIds(ids, catalog);
            if (unknown.Count > 0)
                return FormatUnknown(unknown);

            // Награды, которые не являются предметами, доставке не подлежат — отказываем сразу.
            var placedIds = PieceReward.PlacedIds(ids, catalog);
            // Non-item rewards are rejected only after every id is confirmed to exist, so this
            // message never mixes with the unknown-id message.
            if (placedIds.Count > 0)
                return PieceReward.FormatNotItems(placedIds);

            // The roster lookup runs last; player stays null on every earlier failure, and defs
            // stays null unless everything below succeeds.
            if (roster == null || !roster.TryGetByCode(code, out player))
                return "Нет игрока с кодом " + PlayerCode.Format(code) + " (см. eventreward players)";

            // The ids are already known to be in the catalog here, so TryGet's result is ignored;
            // duplicate ids give duplicate definitions in id order.
            defs = new System.Collections.Generic.List<RewardDefinition>();
            foreach (var id in ids)
            {
                RewardDefinition d;
                catalog.TryGet(id, out d);
                defs.Add(d);
            }
            return null;
        }

        static bool LooksLikeNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // A lone sign ("-" or "+") is not a number: after the sign at least one character must
            // remain, and it must be digits only.
            int start = (s[0] == '-' || s[0] == '+') ? 1 : 0;
            return s.Length > start && PlayerCode.IsDigits(s.Substring(start));
        }

        static GiveRequest Fail(GiveRequest r, string error)
        {
            r.Error = error;
            return r;
        }
    }

    /// <summary>
    /// Метка события на трофее: в customData предмета хранится id охоты, для которой он добыт.
    /// </summary>
    public static class HuntTag
    {
        public const string Key = "elralix.EventHunt.id";

        public static bool Has(System.Collections.Generic.IDictionary<string, string> customData, string eventId)
        {
            string v;
            // The match is exact and ordinal; a missing key, an empty event id or a tag from
            // another hunt all return false.
            return customData != null && !string.IsNullOrEmpty(eventId)
                && customData.TryGetValue(Key, out v) && v == eventId;
        }
    }

    /// <summary>
    /// Предмет инвентаря в виде данных — чистое ядро не знает Unity-ItemData.
    /// </summary>
    public readonly struct HuntItem
    {
        public readonly int PrefabHash;
        public readonly int Quality;
        public readonly int WorldLevel;
        public readonly int Stack;
        public readonly System.Collections.Generic.IDictionary<string, string> CustomData;

        public HuntItem(int prefabHash, int quality, int worldLevel, int stack,
            System.Collections.Generic.IDictionary<string, string> customData)
        {
            PrefabHash = prefabHash;
            Quality = quality;
            WorldLevel = worldLevel;
            Stack = stack;
            CustomData = customData;
        }
    }

    /// <summary>
    /// Подсчёт трофеев охоты в инвентаре. Матчинг — prefab+quality+worldLevel+метка события;
    /// имя предмета не участвует.
    /// </summary>
    public static class HuntCounter
    {
        public static bool Matches(int prefabHash, int quality, int worldLevel,
            System.Collections.Generic.IDictionary<string, string> customData,
            int trophyHash, int trophyQuality, int trophyWorldLevel, string eventId)
        {
            // The item name takes no part, so a renamed trophy still counts, but the same prefab
            // of another quality, world level or hunt does not.
            return prefabHash == trophyHash
                && quality == trophyQuality
                && worldLevel == trophyWorldLevel
                && HuntTag.Has(customData, eventId);
        }

        public static int Count(System.Collections.Generic.IEnumerable<HuntItem> items,
            int trophyHash, int trophyQuality, int trophyWorldLevel, string eventId)
        {
            if (items == null) return 0;
            int total = 0;
            foreach (var it in items)
                if (it.Stack > 0 && Matches(it.PrefabHash, it.Quality, it.WorldLevel, it.CustomData,
                    trophyHash, trophyQuality, trophyWorldLevel, eventId))
                    total += it.Stack;
            return total;
        }
    }

    /// <summary>
    /// Подстановка {count}/{goal} в сообщения этапов; неизвестные плейсхолдеры остаются как есть.
    /// </summary>
    public static class HuntText
    {
        public static string Format(string template, int count, int goal)
        {
            // The replacement is literal, so "{Count}" or "{count }" stay as they are; a null
            // template gives an empty string.
            return (template ?? "").Replace("{count}", count.ToString()).Replace("{goal}", goal.ToString());
        }
    }

    /// <summary>
    /// Результат постановки победы в очередь доставки: новые записи очереди,
    /// получатели с конфликтом в составе и признаки изменений состояния/состава.
    /// </summary>
    public sealed class HuntEnqueueResult
    {
        /// <summary>Состояние охоты или очередь изменились — нужно сохранить.</summary>
        public bool StateChanged;
        /// <summary>Состав игроков изменился — нужно сохранить.</summary>
        public bool RosterChanged;
        /// <summary>Только что поставленные в очередь награды.</summary>
        public readonly System.Collections.Generic.List<DeliveryEntry> Added
            = new System.Collections.Generic.List<DeliveryEntry>();
        /// <summary>
        /// Получатели, чья запись в составе конфликтует по Host — им награда не поставлена.
        /// </summary>
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>> Conflicts
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>>();

        public HuntEnqueueResult()
        {
        }
    }

    /// <summary>
    /// Победа охоты: каждый участник с трофеями получает одну награду — в порядке
    /// убывания числа трофеев. Идемпотентно: причина доставки вида «hunt:&lt;id&gt;»,
    /// уже поставленные получатели повторно не добавляются.
    /// </summary>
    public static class HuntDelivery
    {
        /// <summary>Получатели — по убыванию трофеев (ничья — по id), нули опущены.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>> Recipients(
            HuntState state)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>>();
            // Entries with a null value or zero trophies are dropped before sorting, so the
            // comparer never sees a null Value.
            foreach (var kv in state.Players)
                if (kv.Value != null && kv.Value.Count >= 1)
                    list.Add(kv);
            // Ties on count are broken by the ascending player id, so the order is the same on
            // every call; e.g. counts 5/id 9, 5/id 3, 7/id 4 give 4, 3, 9.
            list.Sort((a, b) =>
            {
                if (a.Value.Count != b.Value.Count)
                    return b.Value.Count.CompareTo(a.Value.Count);
                return a.Key.CompareTo(b.Key);
            });
            return list;
        }

        /// <summary>
        /// Участники с трофеями, которых нет среди игроков состояния охоты (по имени):
        /// им награду выдают вручную. Неизвестные участники пропускаются.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> ManualOnly(
            HuntState state)
        {
            // Names are compared by exact ordinal match, so a case difference makes a contributor
            // count as manual-only.
            var knownNames = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.Ordinal);
            foreach (var hunter in state.Players.Values)
                if (hunter != null && hunter.Name != null)
                    knownNames.Add(hunter.Name);

            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
            foreach (var kv in HuntTracker.Participants(state))
                if (kv.Value >= 1 && kv.Key != "неизвестно" && !knownNames.Contains(kv.Key))
                    result.Add(kv);
            return result;
        }

        public static HuntEnqueueResult Enqueue(HuntState state, string rewardId, DeliveryQueue queue,
            PlayerRoster roster, System.DateTime now)
        {
            var result = new HuntEnqueueResult();
            string reason = DeliveryReason.Hunt(state.Id);
            foreach (var kv in Recipients(state))
            {
                var p = kv.Value;
                // A nonzero QueuedN marks a recipient as already handled, which makes a repeated
                // call add nothing new for them.
                if (p.QueuedN > 0) continue; // уже в очереди
                // The queue is searched by player and the hunt reason, so a queued entry still
                // counts even if the saved hunt state lost its QueuedN.
                var existing = Find(queue, reason, kv.Key);
                if (existing != null)
                {
                    // Запись в очереди есть, а в состоянии охоты ссылки на неё нет — восстанавливаем ссылку.
                    p.QueuedN = existing.N;
                    result.StateChanged = true;
                    continue;
                }
                // Запись состава с другим Host — награду не ставим, сообщаем о конфликте.
                RosterEntry existingEntry;
                // When the roster already holds this id under a different host, the recipient is
                // left out and QueuedN stays 0, so a later call tries again.
                if (roster.TryGetById(kv.Key, out existingEntry) && PlayerRoster.HostConflicts(existingEntry, p.Host))
                {
                    result.Conflicts.Add(kv);
                    continue;
                }
                // Ensure may insert a new entry or fill in an empty host; either one is detected
                // by comparing the count and host before and after the call.
                string firstHost = existingEntry != null ? existingEntry.Host : null;
                int before = roster.Count;
                RosterEntry entry = roster.Ensure(kv.Key, p.Name, p.Host, now);
                if (roster.Count != before || entry.Host != firstHost)
                    result.RosterChanged = true;
                // The roster entry's code is taken after Ensure, so a newly created player is
                // queued with the code just assigned to them.
                var added = queue.Enqueue(rewardId, kv.Key, entry.Code, reason, now);
                p.QueuedN = added.N;
                result.StateChanged = true;
                result.Added.Add(added);
            }
            return result;
        }

        private static DeliveryEntry Find(DeliveryQueue queue, string reason, long playerId)
        {
            foreach (var e in queue.Entries)
                if (e.PlayerId == playerId && System.String.Equals(e.Reason, reason, System.StringComparison.Ordinal))
                    return e;
            return null;
        }
    }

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

    public sealed class HuntSettingsResult
    {
        public bool Success;
        public HuntSettings Settings;
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();

        public HuntSettingsResult()
        {
        }
    }

    /// <summary>
    /// Результат загрузки файла состояния охоты: при ошибке State — null, причины — в Errors.
    /// </summary>
    public sealed class HuntStateResult
    {
        public bool Success;
        public HuntState State;
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        public HuntStateResult()
        {
        }
    }

    /// <summary>Тонкие обёртки над Newtonsoft.Json для чистого ядра (LINQ-токены).</summary>
    internal static class JsonUtil
    {
        public static Newtonsoft.Json.Linq.JObject ReadObject(string json)
        {
            Newtonsoft.Json.JsonTextReader reader;
            // A null json is read as an empty string, so the reader throws a JsonException and the
            // caller reports it as unreadable rather than crashing on null.
            using (reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(json ?? "")))
            {
                // DateParseHandling.None keeps date-like strings as plain strings, so text fields
                // and ids pass through unchanged.
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                // A valid JSON value that is not an object gives null here, which callers report
                // as "must be an object".
                var obj = Newtonsoft.Json.Linq.JToken.ReadFrom(reader) as Newtonsoft.Json.Linq.JObject;
                // Any token after the first complete value is rejected, so "{} {}" fails instead
                // of the second object being silently ignored.
                if (reader.Read()) throw new Newtonsoft.Json.JsonReaderException("Лишние данные после JSON");
                return obj;
            }
        }

        /// <summary>JSON для человека: отступы + «\n» в концах строк, финальный перевод.</summary>
        public static string Write(Newtonsoft.Json.Linq.JObject obj)
        {
            var sw = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            // The "\n" newline and the final line break make the file identical on every platform.
            sw.NewLine = "\n";
            using (var jw = new Newtonsoft.Json.JsonTextWriter(sw))
            {
                jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                jw.Indentation = 2;
                obj.WriteTo(jw);
            }
            return sw.ToString() + "\n";
        }

        public static bool TryInt(Newtonsoft.Json.Linq.JToken token, out long value)
        {
            value = 0;
            // Only Integer tokens are accepted, so 2.0 and "2" fail; an integer outside the long
            // range is not read as a long here.
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                return false;
            value = Newtonsoft.Json.Linq.Extensions.Value<long>(token);
            return true;
        }

        public static bool TryNumber(Newtonsoft.Json.Linq.JToken token, out double value)
        {
            value = 0;
            // Both integers and floats are accepted, so 5 and 5.0 are read the same way.
            if (token == null || (token.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                && token.Type != Newtonsoft.Json.Linq.JTokenType.Float))
                return false;
            value = Newtonsoft.Json.Linq.Extensions.Value<double>(token);
            return true;
        }
    }

    /// <summary>
    /// Разбор и форматирование settings.json охоты на искателей. Где лежит файл и как его
    /// читают/пишут — решает Location; здесь только чистая логика.
    /// Неизвестные ключи не ошибка — Warnings.
    /// </summary>
    public static class HuntSettingsJson
    {
        public const int MaxGoal = 1000000;

        /// <summary>
        /// \z rather than $ keeps a trailing newline from passing; only lowercase ASCII letters,
        /// digits and underscores are allowed.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex IdPattern = new System.Text.RegularExpressions.Regex("^[a-z0-9_]+\\z");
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
                root = JsonUtil.ReadObject(json);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                result.Errors.Add("JSON не читается: " + ex.Message);
                return result;
            }
            if (root == null)
            {
                result.Errors.Add("JSON должен быть объектом");
                return result;
            }

            // Start from the defaults so any missing key keeps its default value; only id is
            // required.
            var s = HuntSettings.Default();
            // Unknown keys only produce warnings and never block loading; key names are matched
            // case-sensitively.
            foreach (var prop in root.Properties())
                if (!Known.Contains(prop.Name))
                    result.Warnings.Add("Неизвестный ключ '" + prop.Name + "' пропущен");

            var idToken = root["id"];
            // id has no default here: a missing or invalid id is always an error.
            if (idToken == null || idToken.Type != Newtonsoft.Json.Linq.JTokenType.String
                || !IdPattern.IsMatch((string)idToken))
                result.Errors.Add("id должен быть строкой [a-z0-9_]+");
            else
                s.Id = (string)idToken;

            ReadString(root, "trophyPrefab", ref s.TrophyPrefab, false, result.Errors);
            ReadString(root, "progressMessage", ref s.ProgressMessage, true, result.Errors);
            ReadString(root, "victoryMessage", ref s.VictoryMessage, true, result.Errors);
            ReadString(root, "startMessage", ref s.StartMessage, true, result.Errors);
            ReadString(root, "stopMessage", ref s.StopMessage, true, result.Errors);

            var qToken = root["trophyQuality"];
            if (qToken != null)
            {
                long q;
                // The range is checked on the long value before the narrowing cast, so the (int)
                // conversion cannot overflow.
                if (!JsonUtil.TryInt(qToken, out q) || q < 1 || q > 65535)
                    result.Errors.Add("trophyQuality должен быть целым от 1 до 65535");
                else
                    s.TrophyQuality = (int)q;
            }

            var wlToken = root["trophyWorldLevel"];
            if (wlToken != null)
            {
                long wl;
                if (!JsonUtil.TryInt(wlToken, out wl) || wl < 0 || wl > 255)
                    result.Errors.Add("trophyWorldLevel должен быть целым от 0 до 255");
                else
                    s.TrophyWorldLevel = (int)wl;
            }

            var goalToken = root["goal"];
            if (goalToken != null)
            {
                long goal;
                if (!JsonUtil.TryInt(goalToken, out goal) || goal < 1 || goal > MaxGoal)
                    result.Errors.Add("goal должен быть целым от 1 до " + MaxGoal);
                else
                    s.Goal = (int)goal;
            }

            var intervalToken = root["checkIntervalSeconds"];
            if (intervalToken != null)
            {
                double interval;
                // Both bounds are inclusive and NaN cannot occur, since JSON has no NaN literal
                // for the reader to produce.
                if (!JsonUtil.TryNumber(intervalToken, out interval) || interval < 1 || interval > 300)
                    result.Errors.Add("checkIntervalSeconds должен быть числом от 1 до 300");
                else
                    s.CheckIntervalSeconds = (float)interval;
            }

            var rewardToken = root["rewardId"];
            if (rewardToken != null)
            {
                if (rewardToken.Type != Newtonsoft.Json.Linq.JTokenType.String || !IdPattern.IsMatch((string)rewardToken))
                    result.Errors.Add("rewardId должен быть строкой [a-z0-9_]+ (id награды из набора)");
                else
                    s.RewardId = (string)rewardToken;
            }

            var deliverToken = root["autoDeliver"];
            if (deliverToken != null)
            {
                if (deliverToken.Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                    result.Errors.Add("autoDeliver должен быть true или false");
                else
                    s.AutoDeliver = (bool)deliverToken;
            }

            // All errors are collected first so the admin sees every problem in one pass; Settings
            // stays null on failure.
            if (result.Errors.Count > 0) return result;
            result.Settings = s;
            result.Success = true;
            return result;
        }

        static void ReadString(Newtonsoft.Json.Linq.JObject root, string key, ref string target, bool allowEmpty,
            System.Collections.Generic.List<string> errors)
        {
            var token = root[key];
            if (token == null) return;
            // Message texts may be empty or whitespace, but trophyPrefab may not.
            if (token.Type != Newtonsoft.Json.Linq.JTokenType.String || (!allowEmpty && string.IsNullOrWhiteSpace((string)token)))
                errors.Add(key + (allowEmpty ? " должен быть строкой" : " должен быть непустой строкой"));
            else
                target = (string)token;
        }

        public static string Serialize(HuntSettings s)
        {
            // Each key written here must stay in Known and be read back by Parse, or a saved file
            // would load with warnings or errors.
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
