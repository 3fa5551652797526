namespace ValvoNix.Connect.Core.Resolution;

using System;
using ValvoNix.Connect.Contracts.Config;

/// <summary>Delay schedule for endpoint-list freshness attempts.</summary>
/// <remarks>The first retry comes 30–36 seconds after a failure; later failures double to a 15-minute cap with at most 20% jitter.</remarks>
public static class ConfigRefreshSchedule
{
    public static readonly TimeSpan MinimumRetry = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultMaximumRetry = TimeSpan.FromMinutes(15);
    private const double Jitter = .2;
    /// <summary>
    /// Bounds the exponent so very large failure counts stay finite before the ceiling applies.
    /// </summary>
    private const int MaxDoublings = 16;
    public static TimeSpan NextRetry(int failures, ResolverPolicy policy, Random random)
    { ArgumentOutOfRangeException.ThrowIfLessThan(failures,1);ArgumentNullException.ThrowIfNull(random);
        double ceiling=policy is null?DefaultMaximumRetry.TotalSeconds:policy.MaxBackoffSeconds;
        // Example: the third failure gives 30·2²=120s, jittered to 120–144s. The cap applies after
        // jitter, so capped delays carry none.
        return TimeSpan.FromSeconds(Math.Min(MinimumRetry.TotalSeconds*Math.Pow(2,Math.Min(failures-1,MaxDoublings))*(1+Jitter*random.NextDouble()),ceiling));
    }
}
