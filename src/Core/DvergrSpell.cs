namespace EventRewards.Core
{
    /// <summary>
    /// Spell choices; None means no spell.
    /// </summary>
    public enum DvergrSpell
    {
        None,       // no spell
        Icebolt,    // the staff's whole damage as frost
        Nova,       // frost around the caster
        Power,      // support: a damage bonus for allies
        Heal,       // support: heals allies
        Fireball,   // the staff's whole damage as fire, plus ground fire
        Firestorm,  // three fireballs sharing the staff's damage, each leaving ground fire
    }
}
