namespace ValvoNix.Connect.Core.Trust;

/// <summary>Explicitly small two-hour skew allowance for device clocks that move backwards.</summary>
internal static class ClockPolicy
{
    static readonly TimeSpan BackwardTolerance = TimeSpan.FromHours(2);

    /// <summary>
    /// True only when trustedTime leads now by more than two hours.
    /// </summary>
    internal static bool IsBehind(DateTimeOffset now, DateTimeOffset trustedTime) =>
        trustedTime - now > BackwardTolerance;
}
