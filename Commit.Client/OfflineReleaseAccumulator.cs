using Commit.Core;

namespace Commit.Client;

/// <summary>
/// Tracks how long an activity has stayed blocked past the lockout end, so
/// that the long-offline release (§8.3) can become due, accumulating across
/// outages.
/// </summary>
public sealed class OfflineReleaseAccumulator
{
    public long AccumulatedSeconds { get; set; }
    public long? LastMonotonicSeconds { get; set; }

    public void Reset()
    {
        AccumulatedSeconds = 0;
        LastMonotonicSeconds = null;
    }

    public void Record(long monotonicSeconds, DateTimeOffset localNow, DateTimeOffset? lockedUntil)
    {
        long? previous = LastMonotonicSeconds;
        // The baseline moves even when nothing is added, so time spent before locked_until is
        // never counted later.
        LastMonotonicSeconds = monotonicSeconds;
        // The first sample only sets the baseline, and a monotonic value that goes backwards
        // re-anchors it without adding time.
        if (previous is null || monotonicSeconds < previous.Value) return;
        // Runtime is measured on the monotonic delta, and accumulates only
        // once the local clock has passed locked_until.
        if (lockedUntil is null || localNow < lockedUntil.Value) return;
        // For example, previous 100 and now 160, both past locked_until, add 60 seconds.
        AccumulatedSeconds += monotonicSeconds - previous.Value;
    }

    /// <summary>
    /// The requested runtime is clamped by CommitCore before the comparison.
    /// </summary>
    public bool Due(long offlineReleaseRuntimeSeconds)
        => AccumulatedSeconds >= CommitCore.ClampOfflineRuntime(offlineReleaseRuntimeSeconds);
}
