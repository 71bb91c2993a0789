/*
 * Two states a revocation can be in: active or cancelled.
 */
namespace EventRewards.Core
{
    public enum RevocationState
    {
        Active,
        Cancelled
    }
}
