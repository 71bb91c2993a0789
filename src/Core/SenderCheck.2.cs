namespace EventRewards.Core
{
    /// <summary>
    /// Rejects forged sender claims on incoming messages.
    /// </summary>
    public static class SenderCheck
    {
        /// <summary>
        /// True when the payload's recorded sender disagrees with the delivering peer UID, i.e. the message was forged.
        /// Also true when the delivering peer is unknown, because then the claim can't be trusted either.
        /// </summary>
        public static bool IsForged(long claimedSender, long deliveringPeerUid, bool deliveringPeerKnown)
        {
            // Checked before the claim is compared, so messages from an unknown peer are refused
            // whatever they claim.
            return !deliveringPeerKnown || claimedSender != deliveringPeerUid;
        }
    }
}
