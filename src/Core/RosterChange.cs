/*
 * Roster update outcomes: none, seen, new, updated, or host mismatch.
 */
namespace EventRewards.Core
{
    public enum RosterChange
    {
        None,
        Seen,
        New,
        Updated,
        HostMismatch
    }
}
