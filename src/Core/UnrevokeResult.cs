/*
 * Outcomes of an unrevoke request: ok, not found, already cancelled.
 */
namespace EventRewards.Core
{
    public enum UnrevokeResult
    {
        Ok,
        NotFound,
        AlreadyCancelled
    }
}
