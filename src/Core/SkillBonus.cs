/*
 * Three kinds of skill bonus: level, gain, or damage.
 */
namespace EventRewards.Core
{
    public enum SkillBonus
    {
        Level,
        Gain,
        Damage
    }
}
