using System;

namespace EventRewards.Core
{
    // The dvergr staff spells a reward can cast: their names, prefabs and hints, plus the per-spell
    // constants the plugin holds to.
    public static class DvergrSpells
    {
        public const string AllowedNames = "icebolt, nova, power, heal, fireball, firestorm";

        public const float NovaDamageFactor = 0.6f;

        public const string HealEffect = "SE_Dvergr_heal";

        public const string NovaStaffItem = "DvergerStaffNova";

        // The share of the staff's damage a Fireball's ground fire deals.
        public const float GroundFireFactor = 0.25f;

        // The share of the staff's damage each Firestorm fireball's ground fire deals.
        public const float StormGroundFireFactor = 0.15f;

        // The fireballs one Firestorm launches, and their spread.
        public const int FirestormProjectiles = 3;
        public const float FirestormSpread = 12f;

        // The empty name is no spell.
        public static bool TryParse(string name, out DvergrSpell spell)
        {
            // Index 0 is the empty "no spell" slot, so neither a null or empty name nor "" is
            // accepted.
            int i = string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
            // Arrays below are indexed by the enum, so their order must follow the declaration of
            // DvergrSpell.
            spell = i < 0 || i == 0 ? DvergrSpell.None : (DvergrSpell)i;
            return i > 0;
        }

        public static string Name(DvergrSpell spell)
        {
            return Names[(int)spell];
        }

        public static string NameRu(DvergrSpell spell)
        {
            return NamesRu[(int)spell];
        }

        // The projectile or aoe prefab the spell spawns.
        public static string Prefab(DvergrSpell spell)
        {
            return Prefabs[(int)spell];
        }

        // What the spell does, in one line for the player.
        public static string Hint(DvergrSpell spell)
        {
            return Hints[(int)spell];
        }

        public static bool IsSupport(DvergrSpell spell)
        {
            return spell == DvergrSpell.Power || spell == DvergrSpell.Heal;
        }

        public static bool IsFire(DvergrSpell spell)
        {
            return spell == DvergrSpell.Fireball || spell == DvergrSpell.Firestorm;
        }

        // The ground fire a fire spell leaves: Fireball its whole fraction, Firestorm its share per
        // fireball; none for everything else.
        public static float GroundFire(DvergrSpell spell, float staffDamage)
        {
            // Example: 80 staff damage gives Fireball 20 ground fire and each Firestorm fireball
            // 12.
            return spell == DvergrSpell.Fireball ? staffDamage * GroundFireFactor
                : spell == DvergrSpell.Firestorm ? staffDamage * StormGroundFireFactor
                : 0f;
        }

        // What one projectile of a spell carries of the staff's damage: the Firestorm's fireballs
        // share it instead of multiplying it.
        public static float ProjectileShare(DvergrSpell spell)
        {
            // Example: with 3 projectiles each carries 1/3 of the staff damage, so 90 damage is 30
            // per fireball.
            return spell == DvergrSpell.Firestorm ? 1f / FirestormProjectiles : 1f;
        }

        static readonly string[] Names =
            { "", "icebolt", "nova", "power", "heal", "fireball", "firestorm" };
        static readonly string[] NamesRu =
            { "", "Ледяная стрела", "Морозная вспышка", "Мощь двергов", "Исцеление двергов", "Огненный шар двергов", "Огненный залп" };
        static readonly string[] Prefabs =
        {
            "",
            "DvergerStaffIce_projectile",
            "DvergerStaffNova_aoe",
            "DvergerStaffSupport_aoe",
            "DvergerStaffHeal_aoe",
            "DvergerStaffFire_fireball_projectile",
            "DvergerStaffFire_clusterbomb_projectile"
        };
        static readonly string[] Hints =
        {
            "",
            "весь урон посоха — морозом",
            "мороз вокруг вас, радиус 5 м",
            "союзникам в 8 м +20 % урона на 20 с",
            "союзникам в 4 м 400 здоровья за 4 с",
            "весь урон посоха — огнём, на земле пламя 6 м на 8 с",
            "три шара делят урон посоха, каждый оставляет пламя 3 м на 8 с"
        };
    }
}
