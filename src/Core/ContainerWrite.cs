namespace EventRewards.Core
{
    /// <summary>
    /// How a container write proceeds.
    /// </summary>
    public enum ContainerWrite
    {
        Write,
        RequestOwnership,
        Defer
    }
}
