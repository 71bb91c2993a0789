/*
 * Five resistance grades in declared order, from none up to immune.
 */
namespace EventRewards.Core
{
    public enum ResistLevel
    {
        None,
        SlightlyResistant,
        Resistant,
        VeryResistant,
        Immune
    }
}
