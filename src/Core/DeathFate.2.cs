namespace EventRewards.Core
{
    /// <summary>
    /// What happens to an item on death.
    /// </summary>
    public enum DeathFate
    {
        Keep,
        Drop,
        Destroy
    }
}
