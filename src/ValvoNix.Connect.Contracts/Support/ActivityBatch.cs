using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Support;

/// <summary>
/// One upload of what Connect saw this run, sent by the app and read by the coordinating server
/// that asked for it (<c>SchemaVersion</c> 1; extend by adding optional members rather than
/// renaming or retyping what is here — the same rule the URL-info and cast configs follow, since a
/// field could be in anyone's cached settings or never updated).
/// </summary>
public sealed record ActivityBatch
{
    /// <summary>
    /// Stays 1 while new members arrive as optional additions; readers and cached settings depend
    /// on existing names and types staying as they are.
    /// </summary>
    public required int SchemaVersion { get; init; }

    /// <summary>Stable per install (generated on first run), used to tell one source from another — never a person.</summary>
    public required Guid InstallId { get; init; }
    /// <summary>Fresh per process run, so one session is a coherent set of events.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// This is when the upload left the app, not when anything happened. Each event keeps its own
    /// AtUtc, so a batch sent late still orders correctly.
    /// </summary>
    public required DateTimeOffset SentAtUtc { get; init; }

    /// <summary>
    /// Free text carried as the app reports it; no format is enforced here.
    /// </summary>
    public required string AppVersion { get; init; }
    public required string AppBuild { get; init; }

    /// <summary>OS family, e.g. android.</summary>
    public required string Platform { get; init; }
    /// <summary>
    /// These describe the device, not its owner, in keeping with InstallId and Network.
    /// </summary>
    public required string OsVersion { get; init; }
    public required string Manufacturer { get; init; }
    public required string Model { get; init; }

    /// <summary>Transport only (wifi/cellular/ethernet/none) — never an SSID, address or operator name.</summary>
    public required string Network { get; init; }

    /// <summary>How many events were dropped rather than carried in this upload.</summary>
    public required int Dropped { get; init; }

    /// <summary>
    /// What happened, oldest first, in a form readable without this app: kinds, timings and counts.
    /// This is the whole point of collecting anything — a log file on a device that will never be
    /// seen again is the problem this feature exists to solve.
    /// </summary>
    public required IReadOnlyList<ActivityEvent> Events { get; init; }
}

/// <param name="AtUtc">When it happened; carried rather than batch time so ordering survives an upload delay.</param>
/// <param name="Kind">A short dotted name (<c>post.failed</c>, <c>cast.players</c>) meant to be greppable in the sitting's archive.</param>
/// <param name="Detail">Human-readable and self-contained: a reader with no code to hand can follow the story.</param>
/// <param name="Repeats">How many further occurrences this one stands for — set where identical occurrences have been folded into one entry rather than drowning a long episode. Optional on the wire: omitted for the usual single occurrence and for a reader predating it.</param>
public sealed record ActivityEvent(DateTimeOffset AtUtc, string Kind, string Detail, int Repeats = 0);
