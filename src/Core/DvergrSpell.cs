namespace EventRewards.Core
{
    /// <summary>
    /// Spell choices; None means no spell.
    /// </summary>
    public enum DvergrSpell
    {
        None,
        Icebolt,
        Nova,
        Power,
        Heal,
        Fireball,
        Firestorm
    }
}
