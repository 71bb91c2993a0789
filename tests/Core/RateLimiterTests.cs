/*
 * Checks RateLimiter's sliding window for each key. The constructor takes the number of events
 * allowed and the window length, and TryAcquire takes a key and the current time. It succeeds
 * while fewer than that many accepted events of the key fall within the window, and only accepted
 * events are recorded.
 */
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class RateLimiterTests
    {
        [Fact]
        public void AtMostMaxEventsPerKeyWithinTheWindow()
        {
            var limiter = new RateLimiter(3, 10);
            // With 3 events per 10 time units, key 1 is accepted at 0, 1 and 2 and refused at 5,
            // and key 2 has its own count. At 10 the event from 0 has left the window. At 10.5 the
            // events at 1, 2 and 10 are still inside it.
            Assert.True(limiter.TryAcquire(1, 0));
            Assert.True(limiter.TryAcquire(1, 1));
            Assert.True(limiter.TryAcquire(2, 1));
            Assert.True(limiter.TryAcquire(1, 2));
            Assert.False(limiter.TryAcquire(1, 5));
            Assert.True(limiter.TryAcquire(1, 10));
            Assert.False(limiter.TryAcquire(1, 10.5));
        }

        [Fact]
        public void RefusedAttemptIsNotRecorded()
        {
            // A limit of 0 still lets the first event through. The refusal at 9 is not recorded,
            // so 10 is accepted once the event from 0 has expired.
            var limiter = new RateLimiter(0, 10);
            Assert.True(limiter.TryAcquire(1, 0));
            Assert.False(limiter.TryAcquire(1, 9));
            Assert.True(limiter.TryAcquire(1, 10));
        }

        [Fact]
        public void KeysThatWentQuietAreDropped()
        {
            var limiter = new RateLimiter(1, 10);
            limiter.TryAcquire(1, 0);
            limiter.TryAcquire(2, 5);
            Assert.Equal(2, limiter.TrackedKeys);
            // Acquiring key 3 at 12 also drops key 1, whose only event at 0 has left the window,
            // so two keys are still tracked.
            limiter.TryAcquire(3, 12);
            Assert.Equal(2, limiter.TrackedKeys);
            limiter.Prune(100);
            Assert.Equal(0, limiter.TrackedKeys);
        }
    }
}
