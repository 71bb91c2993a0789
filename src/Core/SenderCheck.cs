namespace EventRewards.Core
{
    /// <summary>
    /// Объявленный отправитель должен совпадать с пиром, который доставил сообщение.
    /// </summary>
    public static class SenderCheck
    {
        /// <summary>
        /// True when the payload's recorded sender disagrees with the delivering peer UID, i.e. the message was forged.
        /// A message from an unknown peer counts as forged, whatever sender it names.
        /// </summary>
        public static bool IsForged(long claimedSender, long deliveringPeerUid, bool deliveringPeerKnown)
        {
            if (!deliveringPeerKnown) return true;
            return claimedSender != deliveringPeerUid;
        }
    }
}
