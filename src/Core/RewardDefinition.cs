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
            Quality = quality < 1 ? 1 : quality;
            Variant = variant < 0 ? 0 : variant;
            Effects = Distinct(effects);
            AdrenalineEffects = Distinct(adrenalineEffects);
            AdrenalineEffectDuration = adrenalineEffectDuration > 0f ? adrenalineEffectDuration : 0f;
            NoRepair = noRepair;
            OnDeath = onDeath;
            Indestructible = indestructible;
            Spell = spell;
            ReturnToHand = returnToHand;
            Stack = stack < 1 ? 1 : stack;
            OneHanded = oneHanded;
            Dual = dual;
            Multishot = multishot < 1 ? 1 : multishot;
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
        public bool NoRepair { get; }
        /// <summary>Куда денется при смерти — см. DeathFate.</summary>
        public DeathFate OnDeath { get; }
        public bool Indestructible { get; }
        /// <summary>Заклинание дварфов; None — обычная вещь.</summary>
        public DvergrSpell Spell { get; }
        public bool ReturnToHand { get; }
        public int Stack { get; }
        public bool Plain => Stack > 1;
        public bool OneHanded { get; }
        public bool Dual { get; }
        public int Multishot { get; }
        public float MultishotSpread { get; }
        public float ShockRadius { get; }
        public Thunderclap Thunderclap { get; }
        public ArmorLook Look { get; }
        /// <summary>
        /// Indestructible items can still be repaired when NoRepair is set. Upgrades are blocked by
        /// NoRepair alone.
        /// </summary>
        public bool RepairBlocked => NoRepair && !Indestructible;
        public bool UpgradeBlocked => NoRepair;
    }
}
