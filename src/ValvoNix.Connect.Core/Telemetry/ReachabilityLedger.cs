/*
 * Keeps bounded in-memory tallies, per UTC day, of probe outcomes per endpoint and of content
 * diagnostics, and round-trips them through JSON. RecordProbe and RecordContent add to the current
 * day's bucket, which Today creates on demand. Day, DaysBefore and Export read snapshots, and
 * Import merges JSON in the shape Export writes. Every method that touches the shared day map
 * takes one lock. Prune trims the map when a new day is created and on each read, export and
 * import.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.Core.Telemetry;

public sealed partial class ReachabilityLedger
{
    /// <summary>
    /// Limits: 16 distinct endpoints per day, 3 stored days, and a 4-day age cutoff applied by
    /// Prune.
    /// </summary>
    public const int MaxTargets = 16, MaxDays = 3, MaxAgeDays = 4;
    /// <summary>
    /// Counters saturate at this value instead of overflowing.
    /// </summary>
    private const int MaxCount = 100_000;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    /// <summary>
    /// For yyyy-MM-dd keys, ordinal order is date order, which Prune and DaysBefore rely on.
    /// </summary>
    private readonly SortedDictionary<string, DayCounts> _days = new(StringComparer.Ordinal);

    public ReachabilityLedger(TimeProvider timeProvider) => _timeProvider = timeProvider;

    [GeneratedRegex("^[a-z0-9-]{1,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex EndpointId();

    [GeneratedRegex("^\\d{4}-\\d{2}-\\d{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex DayText();

    public void RecordProbe(string endpointId, ProbeOutcome outcome)
    {
        // Cancelled probes are not counted. Null ids, and ids that are not 1–40 lowercase letters,
        // digits or hyphens, are dropped silently.
        if (outcome == ProbeOutcome.Cancelled || !EndpointId().IsMatch(endpointId ?? string.Empty))
            return;
        lock (_gate)
        {
            var targets = Today().Targets;
            if (!targets.TryGetValue(endpointId, out var counts))
            {
                // Once a day holds 16 endpoints, new endpoints are ignored for that day while the
                // existing ones keep counting.
                if (targets.Count >= MaxTargets)
                    return;
                targets[endpointId] = counts = new int[5];
            }

            // Slot order matches the ReachabilityTarget fields: ok, timeout, network, TLS, then
            // every other outcome in the last slot.
            var index = outcome switch
            {
                ProbeOutcome.Healthy => 0,
                ProbeOutcome.Timeout => 1,
                ProbeOutcome.NetworkError => 2,
                ProbeOutcome.TlsFailure => 3,
                _ => 4
            };
            // A slot already at 100,000 stays at 100,000.
            counts[index] = Math.Min(counts[index] + 1, MaxCount);
        }
    }

    public void RecordContent(ContentDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        lock (_gate)
        {
            var content = Today().Content;
            var key = (diagnostic.Frame, diagnostic.Host, diagnostic.Failure);
            // A missing key reads as 0, so the first diagnostic for a key stores 1.
            content[key] = Math.Min(content.GetValueOrDefault(key) + 1, MaxCount);
        }
    }

    public ReachabilityDay? Day(string day)
    {
        lock (_gate)
        {
            Prune();
            // A day with no entries returns null rather than an empty report.
            return _days.TryGetValue(day, out var counts) && !counts.IsEmpty ? counts.ToDay() : null;
        }
    }

    public IReadOnlyList<string> DaysBefore(string today)
    {
        lock (_gate)
        {
            Prune();
            // The string comparison is strictly less-than, so the given day itself is excluded.
            return _days.Where(day => !day.Value.IsEmpty && string.CompareOrdinal(day.Key, today) < 0)
                .Select(day => day.Key).ToArray();
        }
    }

    /// <summary>
    /// Forget does not prune, and removing a day that is absent does nothing.
    /// </summary>
    public void Forget(string day)
    {
        lock (_gate)
            _days.Remove(day);
    }

    public string Export()
    {
        lock (_gate)
        {
            Prune();
            var state = new LedgerState(_days.Where(day => !day.Value.IsEmpty)
                .ToDictionary(day => day.Key, day => day.Value.ToState(), StringComparer.Ordinal));
            return JsonSerializer.Serialize(state, UsageStatsJsonContext.Default.LedgerState);
        }
    }

    public void Import(string? stored)
    {
        // Null, blank or malformed JSON leaves the ledger unchanged.
        if (string.IsNullOrWhiteSpace(stored))
            return;
        LedgerState? state;
        try
        {
            state = JsonSerializer.Deserialize(stored, UsageStatsJsonContext.Default.LedgerState);
        }
        catch (JsonException)
        {
            return;
        }

        lock (_gate)
        {
            foreach (var (id, loaded) in state?.Days ?? new Dictionary<string, DayState>())
            {
                // The regex checks the shape and the exact parse rejects impossible values such as
                // month 13.
                if (!DayText().IsMatch(id) || !DateTime.TryParseExact(id, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _))
                    continue;
                if (!_days.TryGetValue(id, out var counts))
                    counts = new DayCounts();
                // Only the first 16 stored targets are read, and merging into an existing day
                // still stops at 16 distinct ids.
                foreach (var target in (loaded.Targets ?? []).Take(MaxTargets))
                {
                    if (!EndpointId().IsMatch(target.Id ?? string.Empty))
                        continue;
                    if (!counts.Targets.TryGetValue(target.Id, out var values))
                    {
                        if (counts.Targets.Count >= MaxTargets)
                            continue;
                        counts.Targets[target.Id] = values = new int[5];
                    }

                    int[] incoming =
                        [target.Ok, target.Timeout, target.Network, target.Tls, target.Http];
                    for (var i = 0; i < values.Length; i++)
                        values[i] = Math.Min(values[i] + Clamp(incoming[i]), MaxCount);
                }

                foreach (var item in loaded.Content ?? [])
                {
                    // Entries with enum values outside the defined members are skipped.
                    if (!Enum.IsDefined(item.Frame) || !Enum.IsDefined(item.Host) ||
                        !Enum.IsDefined(item.Failure))
                        continue;
                    var key = (item.Frame, item.Host, item.Failure);
                    counts.Content[key] = Math.Min(counts.Content.GetValueOrDefault(key) + Clamp(item.Count),
                        MaxCount);
                }

                // An existing day was updated in place. A new day is added only if something valid
                // was loaded.
                if (!counts.IsEmpty)
                    _days[id] = counts;
            }

            // Imported days are subject to the same age and count limits as recorded ones.
            Prune();
        }
    }

    private static int Clamp(int value) => Math.Clamp(value, 0, MaxCount);

    private DayCounts Today()
    {
        var today = UsageStatsReport.Day(_timeProvider.GetUtcNow());
        if (!_days.TryGetValue(today, out var counts))
        {
            _days[today] = counts = new DayCounts();
            Prune();
        }

        return counts;
    }

    private void Prune()
    {
        // Days strictly before now minus 4 days are removed, so for today D, D-4 stays and D-5
        // goes.
        var threshold = UsageStatsReport.Day(_timeProvider.GetUtcNow().AddDays(-MaxAgeDays));
        foreach (var key in _days.Keys.ToArray())
        {
            if (string.CompareOrdinal(key, threshold) < 0)
                _days.Remove(key);
        }

        var today = UsageStatsReport.Day(_timeProvider.GetUtcNow());
        // The keys are sorted, so First picks the oldest day other than today. The current day is
        // never trimmed here.
        while (_days.Count > MaxDays)
            _days.Remove(_days.Keys.First(key => key != today));
    }

    /// <summary>
    /// Holds one day's endpoint counters (five slots each) and its content-diagnostic counts.
    /// </summary>
    private sealed class DayCounts
    {
        public Dictionary<string, int[]> Targets { get; } = new(StringComparer.Ordinal);

        public Dictionary<(ContentFrame, ContentHost, ContentFailure), int> Content { get; } = [];

        public bool IsEmpty => Targets.Count == 0 && Content.Count == 0;

        public ReachabilityDay ToDay()
        {
            // Sorting makes Day and Export output deterministic regardless of insertion order.
            IReadOnlyList<ReachabilityTarget> targets = [.. Targets.OrderBy(target => target.Key, StringComparer.Ordinal)
                .Select(target => new ReachabilityTarget(target.Key, target.Value[0], target.Value[1],
                    target.Value[2], target.Value[3], target.Value[4]))];
            IReadOnlyList<ReachabilityContent> content = [.. Content.OrderBy(item => item.Key.Item1).ThenBy(item => item.Key.Item2)
                .ThenBy(item => item.Key.Item3)
                .Select(item => new ReachabilityContent(item.Key.Item1, item.Key.Item2, item.Key.Item3,
                    item.Value))];
            return new ReachabilityDay(targets, content);
        }

        public DayState ToState()
        {
            var day = ToDay();
            // Reusing ToDay gives the export the same ordering as Day.
            return new DayState(day.Targets.ToList(), day.Content.ToList());
        }
    }

    /// <summary>
    /// JSON shape written by Export and read by Import, keyed by day text.
    /// </summary>
    public sealed record LedgerState(Dictionary<string, DayState> Days);
    public sealed record DayState(List<ReachabilityTarget> Targets, List<ReachabilityContent> Content);
}
