namespace EventRewards.Core
{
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
