/*
 * Result of a loss check: ok, unknown id, or NotDestroy.
 */
namespace EventRewards.Core
{
    public enum LossCheck
    {
        Ok,
        UnknownId,
        NotDestroy
    }
}
