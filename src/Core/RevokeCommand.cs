/*
 * Parses the revoke and unrevoke command arguments into a RevokeRequest and validates a revoke
 * against the reward catalog and player roster. ParseRevoke checks only the shape of the
 * arguments. Validate later re-splits the id list and target, which IdList and Target render back
 * as text, before checking that each id and player exists. On success Validate returns null and
 * hands out the de-duplicated ids and the player.
 */
using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    public sealed class RevokeRequest
    {
        public RevokeAction Action;
        public List<string> Ids = new List<string>();
        public int? Code;
        public bool All;
        public int N;
        public string Error;

        /// <summary>
        /// A request is usable exactly when Fail never set an error.
        /// </summary>
        public bool Ok { get { return Error == null; } }
        public string IdList { get { return string.Join(",", Ids); } }
        /// <summary>
        /// Gives "all", the formatted player code, or "" when neither was parsed, such as for list
        /// or unrevoke requests.
        /// </summary>
        public string Target { get { return All ? RevokeCommand.AllWord : (Code.HasValue ? PlayerCode.Format(Code.Value) : ""); } }
    }

    public static class RevokeCommand
    {
        public const string AllWord = "all";
        public const string ListWord = "list";
        // A revocation names a bounded set of rewards.
        public const int MaxIds = 20;
        public const string Usage = "eventreward revoke <id>[,<id>...] @<код> | eventreward revoke <id>[,<id>...] all | eventreward revoke list | eventreward unrevoke #<№>";

        public static bool IsAll(string arg)
        {
            // Trimmed and case-insensitive, so " ALL " counts as the all target; null never
            // matches.
            return string.Equals(arg == null ? null : arg.Trim(), AllWord, StringComparison.OrdinalIgnoreCase);
        }

        public static RevokeRequest ParseRevoke(IList<string> args)
        {
            var r = new RevokeRequest { Action = RevokeAction.Revoke };
            var words = new List<string>();
            if (args != null)
                foreach (var a in args)
                    if (!string.IsNullOrEmpty(a))
                        words.Add(a);
            if (words.Count == 0)
                return Fail(r, "Использование: " + Usage);
            // "list" switches to listing only when it is the sole argument; "list @3" is parsed as
            // a reward id.
            if (words.Count == 1 && string.Equals(words[0], ListWord, StringComparison.OrdinalIgnoreCase))
            {
                r.Action = RevokeAction.List;
                return r;
            }

            string target = words[words.Count - 1];
            // The target must be last, so a lone word, even "all" or a code, fails here for lack
            // of ids.
            if (words.Count < 2 || (!IsAll(target) && !PlayerCode.IsCodeArg(target)))
                return Fail(r, "Укажите последним аргументом, у кого изъять: @<код> (см. eventreward players) или all. Использование: " + Usage);

            if (IsAll(target))
            {
                r.All = true;
            }
            else
            {
                int code;
                // A target that passes IsCodeArg but not TryParse gets this format message instead
                // of the general one.
                if (!PlayerCode.TryParse(target, out code))
                    return Fail(r, "Код игрока '" + target + "' должен быть вида @N (см. eventreward players)");
                r.Code = code;
            }

            // Everything before the player argument is the list, in any chunking
            // — same tokenization rule as give: alone, or attached to a comma.
            var idParts = "";
            for (int i = 0; i < words.Count - 1; i++)
            {
                var part = words[i];
                if (PlayerCode.IsCodeArg(part) || IsAll(part))
                    return Fail(r, "'" + part + "' должен быть последним аргументом, и только один: @<код> или all");
                // Two words join only when the text so far ends with a comma or the next word
                // starts with one. "a," "b" and "a" ",b" both give "a,b", while "a" "b" fails.
                if (idParts.Length > 0 && !idParts.EndsWith(",", StringComparison.Ordinal) && !part.StartsWith(",", StringComparison.Ordinal))
                    return Fail(r, "Лишний аргумент '" + part + "': несколько наград перечисляются через запятую. Использование: " + Usage);
                idParts += part;
            }
            var ids = GiveCommand.SplitIds(idParts);
            // SplitIds returns null for an empty id, for example from two commas in a row.
            if (ids == null)
                return Fail(r, "Пустой id в списке '" + idParts + "'. Использование: " + Usage);
            // The limit counts duplicates too, so 21 ids that collapse to fewer are still refused.
            if (ids.Count > MaxIds)
                return Fail(r, string.Format("Не больше {0} наград за раз", MaxIds));
            // Duplicates allowed, collapsed (as in give).
            foreach (var id in ids)
                if (!r.Ids.Contains(id))
                    r.Ids.Add(id);
            return r;
        }

        // "eventreward unrevoke #3".
        public static RevokeRequest ParseUnrevoke(IList<string> args)
        {
            var r = new RevokeRequest { Action = RevokeAction.Unrevoke };
            var words = new List<string>();
            if (args != null)
                foreach (var a in args)
                    if (!string.IsNullOrEmpty(a))
                        words.Add(a);
            int n;
            // Exactly one argument is allowed, such as "#3". Its number is read after trimming.
            if (words.Count != 1 || !DeliveryQueue.TryParseNumber((words[0] ?? "").Trim(), out n))
                return Fail(r, "Укажите номер изъятия, например eventreward unrevoke #3 (см. eventreward revoke list)");
            r.N = n;
            return r;
        }

        /// <summary>Validates a revoke request; null when valid.</summary>
        public static string Validate(string idList, string target, RewardCatalog catalog, PlayerRoster roster,
            out List<string> ids, out RosterEntry player)
        {
            // Outputs are cleared first, so every early return leaves both null.
            ids = null;
            player = null;
            var parsedIds = GiveCommand.SplitIds(idList);
            if (parsedIds == null)
                return "Использование: " + Usage;
            if (parsedIds.Count > MaxIds)
                return string.Format("Не больше {0} наград за раз", MaxIds);

            bool all = IsAll(target);
            int code = 0;
            if (!all)
            {
                if (!PlayerCode.TryParse((target ?? "").Trim(), out code))
                    return "Укажите, у кого изъять: @<код> или all (получено '" + target + "')";
            }

            // Unknown ids are reported before the player lookup, so a bad id and a bad code
            // together produce only the id message.
            var unknown = GiveCommand.UnknownIds(parsedIds, catalog);
            if (unknown.Count > 0)
                return (unknown.Count == 1 ? "Неизвестная награда '" + unknown[0] + "'" : "Неизвестные награды: " + string.Join(", ", unknown))
                    + " — ничего не изъято (id должен быть в наборе сервера)";

            // For all the roster is not consulted and player stays null.
            if (!all && (roster == null || !roster.TryGetByCode(code, out player)))
                return "Нет игрока с кодом " + PlayerCode.Format(code) + " (см. eventreward players)";

            // Duplicates collapse in first-seen order, after the MaxIds check above.
            ids = new List<string>();
            foreach (var id in parsedIds)
                if (!ids.Contains(id))
                    ids.Add(id);
            return null;
        }

        static RevokeRequest Fail(RevokeRequest r, string error) { r.Error = error; return r; }
    }
}
