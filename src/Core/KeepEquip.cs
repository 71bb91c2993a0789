/*
 * Four equip choices: none, mark as equipped, equip, or unmark.
 */
namespace EventRewards.Core
{
    public enum KeepEquip
    {
        None,
        MarkEquipped,
        Equip,
        Unmark
    }
}
