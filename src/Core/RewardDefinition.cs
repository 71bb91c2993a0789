using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Одна награда из каталога.
    /// </summary>
    public sealed class RewardDefinition
    {
        /// <summary>
        /// Values are normalized, not rejected. Quality, stack and multishot become at least 1, and
        /// variant at least 0. Negative or NaN duration, spread and shock radius become 0. A null
        /// description or null bonuses become empty ones.
        /// </summary>
        public RewardDefinition(string id, string basePrefab, string name, string description,
            RewardBonuses bonuses, int quality = 1, int variant = 0,
            IEnumerable<string> effects = null, IEnumerable<string> adrenalineEffects = null,
            float adrenalineEffectDuration = 0f, bool noRepair = false, DeathFate onDeath = DeathFate.Keep,
            bool indestructible = false, DvergrSpell spell = DvergrSpell.None,
            bool returnToHand = false, int stack = 1, bool oneHanded = false, bool dual = false,
            int multishot = 1, float multishotSpread = 4f, float shockRadius = 0f,
            Thunderclap thunderclap = null, ArmorLook look = null)
        {
            Id = id;
            BasePrefab = basePrefab;
            Name = name;
            Description = description ?? "";
            Bonuses = bonuses ?? new RewardBonuses();
            // Quality below 1 is raised to 1, so 0 or a negative value from the asset file reads
            // as 1.
            Quality = quality < 1 ? 1 : quality;
            Variant = variant < 0 ? 0 : variant;
            Effects = Distinct(effects);
            AdrenalineEffects = Distinct(adrenalineEffects);
            // Negative or NaN durations fall to 0, because every comparison with NaN is false.
            AdrenalineEffectDuration = adrenalineEffectDuration > 0f ? adrenalineEffectDuration : 0f;
            NoRepair = noRepair;
            OnDeath = onDeath;
            Indestructible = indestructible;
            Spell = spell;
            ReturnToHand = returnToHand;
            // Stack, Multishot and Quality are floored at 1 so no consumer sees zero copies or
            // zero projectiles.
            Stack = stack < 1 ? 1 : stack;
            OneHanded = oneHanded;
            Dual = dual;
            Multishot = multishot < 1 ? 1 : multishot;
            // NaN and negative spread both become 0 by the same check.
            MultishotSpread = multishotSpread > 0f ? multishotSpread : 0f;
            ShockRadius = shockRadius > 0f ? shockRadius : 0f;
            Thunderclap = thunderclap;
            Look = look;
        }

        // Пустые имена и дубли выбрасываются, порядок добавления сохраняется.
        private static IReadOnlyList<string> Distinct(IEnumerable<string> names)
        {
            List<string> result = new List<string>();
            if (names != null)
            {
                foreach (string name in names)
                {
                    // The comparison is case-sensitive, so "Fire" and "fire" are both kept.
                    if (!string.IsNullOrEmpty(name) && !result.Contains(name)) result.Add(name);
                }
            }

            return result.AsReadOnly();
        }
        public string Id { get; }
        public string BasePrefab { get; }
        public string Name { get; }
        public string Description { get; }
        public RewardBonuses Bonuses { get; }
        public int Quality { get; }
        public int Variant { get; }
        public IReadOnlyList<string> Effects { get; }
        public IReadOnlyList<string> AdrenalineEffects { get; }
        public float AdrenalineEffectDuration { get; }
        /// <summary>True for a piece that can't be repaired or upgraded.</summary>
        public bool NoRepair { get; }
        /// <summary>Куда денется при смерти — см. DeathFate.</summary>
        /// <remarks>What happens to the piece on its owner's death. Default DeathFate.Keep.</remarks>
        public DeathFate OnDeath { get; }
        /// <summary>True for an indestructible piece; it lifts the repair block NoRepair sets. False by default.</summary>
        public bool Indestructible { get; }
        /// <summary>Заклинание дварфов; None — обычная вещь.</summary>
        public DvergrSpell Spell { get; }
        /// <summary>True for a weapon that returns to its owner's hand. False by default.</summary>
        public bool ReturnToHand { get; }
        /// <summary>How many copies of the item share one slot, at least 1.</summary>
        public int Stack { get; }
        /// <summary>True when copies of the item stack, i.e. Stack is above one.</summary>
        public bool Plain => Stack > 1;
        /// <summary>True for a weapon held in one hand.</summary>
        public bool OneHanded { get; }
        /// <summary>True for a weapon wielded in both hands at once.</summary>
        public bool Dual { get; }
        /// <summary>How many projectiles one shot fires, at least 1.</summary>
        public int Multishot { get; }
        /// <summary>Spread of a multishot in degrees, never negative.</summary>
        public float MultishotSpread { get; }
        public float ShockRadius { get; }
        public Thunderclap Thunderclap { get; }
        public ArmorLook Look { get; }
        /// <summary>
        /// Indestructible items can still be repaired when NoRepair is set. Upgrades are blocked by
        /// NoRepair alone.
        /// </summary>
        public bool RepairBlocked => NoRepair && !Indestructible;
        /// <summary>True when upgrades are refused, decided by NoRepair alone.</summary>
        public bool UpgradeBlocked => NoRepair;
    }
}
