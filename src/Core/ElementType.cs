namespace EventRewards.Core
{
    // The elemental damage types a reward can carry.
    /// <summary>
    /// Elemental damage kinds.
    /// </summary>
    public enum ElementType
    {
        Fire,
        Frost,
        Poison,
        Lightning,
        Spirit
    }
}
