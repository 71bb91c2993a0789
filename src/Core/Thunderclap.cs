/*
 * Describes a secondary cast as an immutable set of five numbers, a radius and four percentages,
 * each of which can also be read by a string key. Get and TryGetRange give a value and its allowed
 * range for the same keys, with the radius range taken from ShockWave. Apply derives a separate
 * AreaAttackNumbers for the cast from the wielder's primary numbers, and TooltipLine shows the
 * same five values, damage as a percentage and the other three as multipliers.
 */
namespace EventRewards.Core
{
    /// <summary>
    /// The secondary-attack cast: its own area attack with a fixed radius and
    /// damage, force, stagger and stamina as percentages of the wielder's
    /// primary numbers.
    /// </summary>
    public sealed class Thunderclap
    {
        /// <summary>
        /// Values are stored as given; nothing here clamps them to the Min/Max constants, which are
        /// only reachable through TryGetRange.
        /// </summary>
        public Thunderclap(float radius, float damagePercent, float forcePercent,
            float staggerPercent, float staminaPercent)
        {
            Radius = radius;
            DamagePercent = damagePercent;
            ForcePercent = forcePercent;
            StaggerPercent = staggerPercent;
            StaminaPercent = staminaPercent;
        }

        public float Radius { get; }
        public float DamagePercent { get; }
        public float ForcePercent { get; }
        public float StaggerPercent { get; }
        public float StaminaPercent { get; }

        public const float DefaultRadius = 8f;
        public const float DefaultDamagePercent = 25f;
        public const float DefaultForcePercent = 300f;
        public const float DefaultStaggerPercent = 300f;
        public const float DefaultStaminaPercent = 200f;

        public const float MinDamagePercent = 0f, MaxDamagePercent = 100f;
        public const float MinForcePercent = 0f, MaxForcePercent = 1000f;
        public const float MinStaggerPercent = 0f, MaxStaggerPercent = 1000f;
        /// <summary>
        /// With a 50% floor, a primary stamina cost of 20 gives a cast that costs at least 10.
        /// </summary>
        public const float MinStaminaPercent = 50f, MaxStaminaPercent = 1000f;

        public const string RadiusKey = "radius";
        public const string DamageKey = "damage";
        public const string ForceKey = "force";
        public const string StaggerKey = "stagger";
        public const string StaminaKey = "stamina";
        /// <summary>
        /// Holds the same five keys that Get and TryGetRange switch on.
        /// </summary>
        public static readonly string[] Keys = { RadiusKey, DamageKey, ForceKey, StaggerKey, StaminaKey };

        public static readonly Thunderclap Default = new Thunderclap(
            DefaultRadius, DefaultDamagePercent, DefaultForcePercent, DefaultStaggerPercent, DefaultStaminaPercent);

        public float Get(string key)
        {
            switch (key)
            {
                case RadiusKey: return Radius;
                case DamageKey: return DamagePercent;
                case ForceKey: return ForcePercent;
                case StaggerKey: return StaggerPercent;
                case StaminaKey: return StaminaPercent;
                // An unknown key yields NaN rather than throwing; NaN compares false with every
                // number, so a caller has to test it with float.IsNaN.
                default: return float.NaN;
            }
        }

        public static bool TryGetRange(string key, out float min, out float max)
        {
            switch (key)
            {
                // The radius key reuses ShockWave's bounds, so both wave radii are checked against
                // the same 1–12 m range.
                case RadiusKey: min = ShockWave.MinRadius; max = ShockWave.MaxRadius; return true;
                case DamageKey: min = MinDamagePercent; max = MaxDamagePercent; return true;
                case ForceKey: min = MinForcePercent; max = MaxForcePercent; return true;
                case StaggerKey: min = MinStaggerPercent; max = MaxStaggerPercent; return true;
                case StaminaKey: min = MinStaminaPercent; max = MaxStaminaPercent; return true;
                // An unknown key reports no range and sets both bounds to 0.
                default: min = 0f; max = 0f; return false;
            }
        }

        /// <summary>
        /// The cast's numbers from the wielder's own primary numbers: the
        /// cast radius, and each multiplier and the stamina cost scaled by
        /// its percentage.
        /// </summary>
        public AreaAttackNumbers Apply(AreaAttackNumbers primary)
        {
            // Copy gives a new instance, so the wielder's primary object is never modified; every
            // field is then overwritten below.
            var derived = primary.Copy();
            derived.Radius = Radius;
            // Example: a primary damage multiplier of 1.2 at the default 25% gives 1.2 × 25 / 100
            // = 0.3, and a force multiplier of 1 at 300% gives 3.
            derived.DamageMultiplier = primary.DamageMultiplier * DamagePercent / 100f;
            derived.ForceMultiplier = primary.ForceMultiplier * ForcePercent / 100f;
            derived.StaggerMultiplier = primary.StaggerMultiplier * StaggerPercent / 100f;
            // Example: a primary stamina cost of 20 at the default 200% gives a cast costing 40.
            derived.Stamina = primary.Stamina * StaminaPercent / 100f;
            return derived;
        }

        public string TooltipLine()
        {
            // With the defaults this shows damage 25%, force ×3, stagger ×3 and stamina ×2.
            return "Раскат (вторая атака): волна " + Num(Radius) + " м, урон " + Num(DamagePercent)
                + "%, отбрасывание ×" + Num(ForcePercent / 100f) + ", оглушение ×"
                + Num(StaggerPercent / 100f) + ", выносливость ×" + Num(StaminaPercent / 100f);
        }

        private static string Num(float v)
        {
            // "0.##" drops trailing zeros and keeps at most two decimals, and the invariant
            // culture always writes a dot: 3 gives "3", 2.5 gives "2.5", 1.234 gives "1.23".
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
