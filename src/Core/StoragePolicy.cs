namespace EventRewards.Core
{
    /// <summary>
    /// What the server does with a container it wants to write while a
    /// client may own it.
    /// </summary>
    public enum ContainerWrite
    {
        /// <summary>No connected client owns the container (or this server
        /// does): write it.</summary>
        Write,
        /// <summary>The owner is connected and idle: ask for ownership.</summary>
        RequestOwnership,
        /// <summary>The owner is connected but busy: skip this container and
        /// retry on a later pass.</summary>
        Defer
    }

    /// <summary>
    /// Order matters: whether the owner is absent is checked before whether the container is busy,
    /// so a container owned by a disconnected client is written even if its in-use flag is still
    /// set.
    /// </summary>
    public static class StoragePolicy
    {
        /// <param name="hasOwner">An owner is recorded for the container.</param>
        /// <param name="serverSession">Session id of this server run.</param>
        /// <param name="ownerConnected">The owner is among current peers.</param>
        /// <param name="moving">The owner is moving an item right now.</param>
        /// <param name="inUseFlag">Some player is using this container.</param>
        public static ContainerWrite Decide(
            bool hasOwner, long owner, long serverSession,
            bool ownerConnected, bool moving, bool inUseFlag)
        {
            if (!hasOwner || owner == serverSession || !ownerConnected)
                return ContainerWrite.Write;
            if (inUseFlag || moving)
                return ContainerWrite.Defer;
            return ContainerWrite.RequestOwnership;
        }
    }
}
