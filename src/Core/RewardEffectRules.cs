namespace EventRewards.Core
{
    /// <summary>
    /// Правила для эффектов наград.
    /// </summary>
    public static class RewardEffectRules
    {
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
        /// With assetTtl 10 and elapsed 3 the effect is handed over. A zero lifetime never hands
        /// over.
        /// </summary>
        public static bool HandOverOnRemove(bool restartedByOthers, float elapsed, float assetTtl)
        {
            return restartedByOthers && assetTtl > 0f && elapsed < assetTtl;
        }
    }
}
