namespace EventRewards.Core
{
    /// <summary>
    /// The reinforced shock wave: the primary area attack with only the wave
    /// radius changed, within 1–12 m.
    /// </summary>
    public static class ShockWave
    {
        public const float MinRadius = 1f;
        public const float MaxRadius = 12f;

        public static bool IsValidRadius(float value)
        {
            // Inclusive at both ends. NaN fails both comparisons and is rejected.
            return value >= MinRadius && value <= MaxRadius;
        }

        /// <summary>Radius 0 (or less) leaves the primary numbers untouched.</summary>
        public static void Apply(AreaAttackNumbers primary, float radius)
        {
            // Only the radius changes; damage, force, stagger and stamina stay as they were.
            if (radius > 0f)
                primary.Radius = radius;
        }

        public static string TooltipLine(float radius)
        {
            // Invariant culture keeps a dot as the decimal point. For example, 2.5 shows as "2.5"
            // and 3 as "3".
            return "Ударная волна: радиус " + radius.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " м";
        }
    }
}
