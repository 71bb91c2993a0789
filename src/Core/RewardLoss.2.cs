using System.Text;
using System.Text.RegularExpressions;

namespace EventRewards.Core
{
    /// <summary>
    /// The story announcement for a destroyed reward: which reward is eligible,
    /// and the sanitized message built from it. Free of Unity and JSON so it can be tested fast.
    /// </summary>
    public static class RewardLoss
    {
        /// <summary>The announcement template; {player} and {reward} are the placeholders.</summary>
        public const string DefaultMessage =
            "Боги смеются: «{reward}» забрала Хель, и {player} вновь начинает путь. Вставай, викинг, сага не окончена!";

        // Player names and reward names are embedded into a chat message, so they are
        // stripped of tags, control characters and whitespace runs and capped to keep
        // the message readable.
        public const int MaxNameLength = 48;

        private const string PlayerVar = "{player}";
        private const string RewardVar = "{reward}";

        /// <summary>
        /// Matches only whole tags without nested brackets; the Replace calls that follow drop any
        /// stray &lt; or &gt; it left.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        // ---- eligibility ----

        public static LossCheck Check(string id, RewardCatalog catalog, out RewardDefinition def)
        {
            def = null;
            // UnknownId covers a missing catalogue and an empty id as well as an id not in the
            // catalogue.
            if (catalog == null || string.IsNullOrEmpty(id) || !catalog.TryGet(id, out def))
                return LossCheck.UnknownId;
            if (def.OnDeath != DeathFate.Destroy)
                return LossCheck.NotDestroy;
            return LossCheck.Ok;
        }

        // ---- wording ----

        /// <summary>
        /// Strips markup, drops control characters, collapses whitespace,
        /// caps the length. Never returns an empty string.
        /// </summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "?";
            // With every bracket removed, sanitized text can't open a rich-text tag inside the
            // chat message.
            string noTags = Tags.Replace(raw, "").Replace("<", "").Replace(">", "");
            var sb = new StringBuilder(noTags.Length);
            bool pendingSpace = false;
            foreach (char c in noTags)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // Leading whitespace is dropped and a run of whitespace or control characters
                    // becomes one space; trailing ones are dropped because the space is only
                    // written before the next visible character.
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(c);
                // The cap counts UTF-16 units, so the cut may split a surrogate pair; the check
                // after the loop trims it.
                if (sb.Length >= MaxNameLength) break;
            }
            // never leave a lone high surrogate behind
            if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1]))
                sb.Length--;
            string result = sb.ToString();
            return result.Length > 0 ? result : "?";
        }

        /// <summary>
        /// Fills the template. A blank template yields an empty string,
        /// which turns the announcement off. Substitution values pass
        /// through Sanitize first, so a crafted player name can't forge markup.
        /// </summary>
        public static string FormatMessage(string template, string player, string reward)
        {
            // The template is used as written and isn't sanitized; only the two values filled into
            // it are.
            if (string.IsNullOrWhiteSpace(template)) return "";
            string who = Sanitize(player);
            string what = Sanitize(reward);
            var sb = new StringBuilder(template.Length + who.Length + what.Length);
            int i = 0;
            while (i < template.Length)
            {
                // Matched left to right, and inserted text is never scanned again, so a name
                // containing "{reward}" isn't expanded a second time.
                if (string.CompareOrdinal(template, i, PlayerVar, 0, PlayerVar.Length) == 0)
                {
                    sb.Append(who);
                    i += PlayerVar.Length;
                }
                else if (string.CompareOrdinal(template, i, RewardVar, 0, RewardVar.Length) == 0)
                {
                    sb.Append(what);
                    i += RewardVar.Length;
                }
                else
                {
                    sb.Append(template[i++]);
                }
            }
            return sb.ToString();
        }
    }
}
