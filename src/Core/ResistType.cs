/*
 * Eight resistance kinds: three physical types plus five elemental types.
 */
namespace EventRewards.Core
{
    public enum ResistType
    {
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }
}
