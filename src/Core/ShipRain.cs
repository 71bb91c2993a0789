namespace EventRewards.Core
{
    /// <summary>
    /// Дождевая среда вокруг кораблика.
    /// </summary>
    public static class ShipRain
    {
        public const float MaxRange = 100f;

        public const float Hysteresis = 5f;

        public const string DefaultEnvironment = "LightRain";

        public static float ClampRange(float range)
        {
            if (float.IsNaN(range) || range < 0f) return 0f;
            return range > MaxRange ? MaxRange : range;
        }

        /// <summary>
        /// Попадание в радиус; уже активному добавляется гистерезис.
        /// </summary>
        public static bool InRange(bool wasActive, float distance, float range)
        {
            range = ClampRange(range);
            if (!(range > 0f) || float.IsNaN(distance) || distance < 0f) return false;
            // Hysteresis stops flicker at the edge: with range 30, rain starts at 30 or less and
            // stops only beyond 35.
            return distance <= (wasActive ? range + Hysteresis : range);
        }

        /// <summary>
        /// Игровая подмена среды важнее; иначе дождь, если кораблик под прикрытием и среда существует.
        /// </summary>
        public static string Override(string vanillaOverride, bool covered, bool inInterior, string rainEnvironment, bool environmentExists)
        {
            if (!string.IsNullOrEmpty(vanillaOverride)) return vanillaOverride;
            // Without a vanilla override this returns that same null or empty value. Rain is never
            // used in interiors.
            if (!covered || inInterior || !environmentExists || string.IsNullOrEmpty(rainEnvironment)) return vanillaOverride;
            return rainEnvironment;
        }
    }
}
