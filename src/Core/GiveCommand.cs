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
            foreach (var rawPart in list.Split(new[] { ',' }))
            {
                string part = rawPart.Trim();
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
}
