using System.Text;
using System.Text.RegularExpressions;

namespace EventRewards.Core
{
    /// <summary>
    /// Проверка и текст объявления о потерянной награде.
    /// </summary>
    public static class RewardLoss
    {
        /// <summary>The announcement template; {player} and {reward} are the placeholders.</summary>
        public const string DefaultMessage = "Боги смеются: «{reward}» забрала Хель, и {player} вновь начинает путь. Вставай, викинг, сага не окончена!";

        // Player names and reward names are embedded into a chat message, so they are
        // stripped of tags, control characters and whitespace runs and capped to keep
        // the message readable.
        public const int MaxNameLength = 48;

        /// <summary>
        /// Matches only whole tags without nested brackets; the Replace calls that follow drop any
        /// stray &lt; or &gt; it left.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        /// <summary>
        /// For NotDestroy, def is still set; for UnknownId, it is null.
        /// </summary>
        public static LossCheck Check(string id, RewardCatalog catalog, out RewardDefinition def)
        {
            def = null;
            // UnknownId covers a missing catalogue and an empty id as well as an id not in the
            // catalogue.
            if (catalog == null || string.IsNullOrEmpty(id) || !catalog.TryGet(id, out def))
            {
                return LossCheck.UnknownId;
            }
            if (def.OnDeath != DeathFate.Destroy)
            {
                return LossCheck.NotDestroy;
            }
            return LossCheck.Ok;
        }

        /// <summary>Убирает теги и управляющие символы, схлопывает пробелы и режет длину.</summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "?";
            // Whole tags are removed first, then any lone angle brackets, so "<b>Ivar</b>" becomes
            // "Ivar" and leftovers cannot form a new tag.
            // With every bracket removed, sanitized text can't open a rich-text tag inside the
            // chat message.
            string stripped = Tags.Replace(raw, "").Replace("<", "").Replace(">", "");

            StringBuilder builder = new StringBuilder(stripped.Length);
            bool pendingSpace = false;
            foreach (char c in stripped)
            {
                // Runs of whitespace or control characters become one space. Leading runs are
                // dropped, and a trailing space is never written because the space is only added
                // before the next kept character.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    if (builder.Length > 0) pendingSpace = true;
                    continue;
                }
                if (pendingSpace) builder.Append(' ');
                pendingSpace = false;
                builder.Append(c);
                // The limit is counted in UTF-16 units.
                // The cut may split a surrogate pair; the check after the loop trims it.
                if (builder.Length >= MaxNameLength) break;
            }
            // не оставлять половину суррогатной пары
            if (builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]))
            {
                builder.Length--;
            }
            string result = builder.ToString();
            return result.Length == 0 ? "?" : result;
        }
        /// <summary>
        /// Only the template is scanned, so a placeholder inside a name is not expanded again. A
        /// blank template gives an empty string.
        /// An empty string turns the announcement off. Substitution values pass
        /// through Sanitize first, so a crafted player name can't forge markup.
        /// </summary>
        public static string FormatMessage(string template, string player, string reward)
        {
            // The template is used as written and isn't sanitized; only the two values filled into
            // it are.
            if (string.IsNullOrWhiteSpace(template)) return "";
            string p = Sanitize(player);
            string r = Sanitize(reward);

            StringBuilder builder = new StringBuilder(template.Length + p.Length + r.Length);
            int i = 0;
            while (i < template.Length)
            {
                // Near the end of the template a shorter tail simply fails to match, so "{play" is
                // copied as it is.
                if (string.CompareOrdinal(template, i, "{player}", 0, 8) == 0)
                {
                    builder.Append(p);
                    i += 8;
                    continue;
                }
                if (string.CompareOrdinal(template, i, "{reward}", 0, 8) == 0)
                {
                    builder.Append(r);
                    i += 8;
                    continue;
                }
                builder.Append(template[i++]);
            }

            return builder.ToString();
        }
    }
}
