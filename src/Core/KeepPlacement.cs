/*
 * Three placement choices: the original spot, a tombstone, or forced.
 */
namespace EventRewards.Core
{
    public enum KeepPlacement
    {
        Original,
        Tombstone,
        Forced
    }
}
