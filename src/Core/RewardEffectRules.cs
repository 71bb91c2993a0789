namespace EventRewards.Core
{
    /// <summary>
    /// Правила для эффектов наград.
    /// </summary>
    public static class RewardEffectRules
    {
        /// <summary>Name prefix of the game's guardian powers.</summary>
        public const string GuardianPowerPrefix = "GP_";

        /// <summary>
        /// Имя с префиксом и непустым хвостом.
        /// </summary>
        public static bool IsGuardianPower(string name)
        {
            // Case-sensitive: "GP_" alone and "gp_X" are rejected, while "GP_X" passes.
            return name != null && name.Length > GuardianPowerPrefix.Length
                && name.StartsWith(GuardianPowerPrefix, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// True when an effect restarted by others is removed while still inside its
        /// asset time, so the caller has to hand its changes back itself.
        /// With assetTtl 10 and elapsed 3 the effect is handed over. A zero lifetime never hands
        /// over.
        /// </summary>
        public static bool HandOverOnRemove(bool restartedByOthers, float elapsed, float assetTtl)
        {
            // A TTL of 0 or less counts as never expiring, so no handover is asked for.
            return restartedByOthers && assetTtl > 0f && elapsed < assetTtl;
        }
    }
}
