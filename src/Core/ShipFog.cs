/*
 * Works out how strongly fog is cleared around a ship. The mist and fog clearing bonuses are
 * clamped into fixed ranges, and the effect fades with distance along a smoothstep curve. A
 * clearing percent is turned into a density multiplier, and a value is eased toward its target by
 * a capped step. Each function guards NaN inputs so a bad value cannot carry into its result.
 */
namespace EventRewards.Core
{
    /// <summary>
    /// Рассеивание тумана вокруг кораблика.
    /// </summary>
    public static class ShipFog
    {
        public const float MaxMistClearRadius = 40f;

        public const float MaxFogClearPercent = 90f;

        public const float StrengthPerSecond = 30f;

        private static float Clamp(float v, float min, float max)
        {
            if (float.IsNaN(v)) return min;
            return v < min ? min : (v > max ? max : v);
        }

        public static float MistRadius(float mistClear) => Clamp(mistClear, 0f, MaxMistClearRadius);

        public static float ClearPercent(float fogClear) => Clamp(fogClear, 0f, MaxFogClearPercent);

        /// <summary>
        /// 1 в пределах fullRange, плавный спад до 0 к fadeRange.
        /// </summary>
        public static float Falloff(float distance, float fullRange, float fadeRange)
        {
            if (float.IsNaN(distance)) return 0f;
            if (!(fullRange > 0f)) fullRange = 0f;
            if (distance <= fullRange) return 1f;
            if (!(fadeRange > fullRange) || distance >= fadeRange) return 0f;
            float t = (distance - fullRange) / (fadeRange - fullRange);
            // For a smoothstep with fullRange 10 and fadeRange 30, distance 20 gives t 0.5 and a
            // result of 0.5. The curve is flat at both ends, so the fade has no visible edge.
            return 1f - t * t * (3f - 2f * t);
        }

        public static float Strength(float fogClear, float distance, float fullRange, float fadeRange)
        {
            return ClearPercent(fogClear) * Falloff(distance, fullRange, fadeRange);
        }

        /// <summary>
        /// Strength 45 gives 0.55. Because ClearPercent caps at 90, the factor never drops below
        /// 0.1.
        /// </summary>
        public static float DensityFactor(float strength) => 1f - ClearPercent(strength) / 100f;

        /// <summary>
        /// Сдвигает current к target не больше чем на maxDelta.
        /// </summary>
        public static float Approach(float current, float target, float maxDelta)
        {
            if (float.IsNaN(target)) target = 0f;
            if (float.IsNaN(current)) return target;
            // A zero, negative or NaN step leaves current unchanged.
            if (!(maxDelta > 0f)) return current;
            float delta = target - current;
            if (delta > maxDelta) return current + maxDelta;
            if (delta < -maxDelta) return current - maxDelta;
            return target;
        }
    }
}
