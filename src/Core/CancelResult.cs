/*
 * Outcomes of a cancel request: ok, not found, delivered, or cancelled.
 */
namespace EventRewards.Core
{
    public enum CancelResult
    {
        Ok,
        NotFound,
        AlreadyDelivered,
        AlreadyCancelled
    }
}
