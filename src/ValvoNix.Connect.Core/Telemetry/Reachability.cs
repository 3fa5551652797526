using System.Collections.Generic;

namespace ValvoNix.Connect.Core.Telemetry;

/// <summary>
/// Reachability check outcome counts for one target.
/// </summary>
public sealed record ReachabilityTarget(
    string Id,
    int Ok,
    int Timeout,
    int Network,
    int Tls,
    int Http);

/// <summary>
/// Navigation content count by content frame, host and failure class.
/// </summary>
public sealed record ReachabilityContent(
    ValvoNix.Connect.Core.Navigation.ContentFrame Frame,
    ValvoNix.Connect.Core.Navigation.ContentHost Host,
    ValvoNix.Connect.Core.Navigation.ContentFailure Failure,
    int Count);

/// <summary>
/// One day of reachability data: check counters by target and
/// navigation content counters.
/// </summary>
public sealed record ReachabilityDay(
    IReadOnlyList<ReachabilityTarget> Targets,
    IReadOnlyList<ReachabilityContent> Content);
