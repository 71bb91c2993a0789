namespace EventRewards.Core
{
    // Persisted in queue.json as a word, so the file stays readable.
    /// <summary>
    /// Lifecycle of a delivery.
    /// </summary>
    public enum DeliveryState
    {
        Pending,    // awaiting delivery
        Delivered,  // handed over; `unmark` brings it back
        Cancelled,  // by number; final
    }
}
