namespace EventRewards.Core
{
    /// <summary>
    /// Lifecycle of a delivery.
    /// </summary>
    public enum DeliveryState
    {
        Pending,
        Delivered,
        Cancelled
    }
}
