/*
 * Three flags a hunt update reports: changed, progress increased, goal reached.
 */
namespace EventRewards.Core
{
    public struct HuntUpdateResult
    {
        public bool Changed;
        public bool ProgressIncreased;
        public bool GoalReached;
    }
}
