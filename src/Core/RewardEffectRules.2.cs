using System;

namespace EventRewards.Core
{
    /// <summary>
    /// Unity-free decisions behind the reward effect hooks, so their edge cases
    /// run as fast unit tests instead of live sessions.
    /// </summary>
    public static class RewardEffectRules
    {
        /// <summary>Name prefix of the game's guardian powers.</summary>
        public const string GuardianPowerPrefix = "GP_";

        public static bool IsGuardianPower(string name)
        {
            // Needs at least one character after the prefix, so "GP_" on its own isn't a guardian
            // power. The match is case sensitive.
            return name != null && name.Length > GuardianPowerPrefix.Length
                && name.StartsWith(GuardianPowerPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when an effect restarted by others is removed while still inside its
        /// asset time, so the caller has to hand its changes back itself.
        /// </summary>
        public static bool HandOverOnRemove(bool restartedByOthers, float elapsed, float assetTtl)
        {
            // A TTL of 0 or less counts as never expiring, so no handover is asked for.
            return restartedByOthers && assetTtl > 0f && elapsed < assetTtl;
        }
    }
}
