/*
 * Three revoke actions a request can ask for: revoke, list, unrevoke.
 */
namespace EventRewards.Core
{
    public enum RevokeAction
    {
        Revoke,
        List,
        Unrevoke
    }
}
