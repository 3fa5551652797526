/*
 * Keeps support reports waiting to be sent as JSON files in one folder, each wrapped with the time
 * it was saved and named by its report id. SaveAsync, LoadNextAsync and RemoveAsync take turns on
 * one semaphore, so a save is never half-seen by a load. LoadNextAsync reads every file and
 * returns the report with the earliest save time. Saving an id that is already waiting rewrites
 * its file with a new save time, which moves it behind the others.
 */
using System.Text.Json;
using ValvoNix.Connect.Contracts.Support;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// A bounded folder of reports saved before they are sent, one file a report, read back oldest first.
/// A report saved again replaces its earlier copy; a new one past the capacity is refused.
/// </summary>
public sealed class PendingSupportReportStore
{
    private const string Extension = ".json";
    private readonly string _directory;
    private readonly TimeProvider _timeProvider;
    private readonly int _capacity;
    /// <summary>
    /// One permit, so only one operation on this instance touches the folder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PendingSupportReportStore(string directory, TimeProvider timeProvider, int capacity)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // A capacity below 1 is refused, since such a store could never hold a report.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _directory = directory;
        _timeProvider = timeProvider;
        _capacity = capacity;
    }

    /// <summary>The oldest pending report, or null; <see cref="InvalidDataException"/> when its file is not a report.</summary>
    public async Task<SupportReportRequest?> LoadNextAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PendingSupportReport? oldest = null;
            // Every file is read in full on each call; a single unreadable file makes the whole
            // load throw InvalidDataException.
            foreach (string file in Files())
            {
                PendingSupportReport pending = await ReadAsync(file, cancellationToken).ConfigureAwait(false);
                // Strictly earlier wins, so on equal save times the file enumerated first is kept.
                if (oldest is null || pending.SavedAtUtc < oldest.SavedAtUtc) oldest = pending;
            }
            return oldest?.Report;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(SupportReportRequest report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_directory);
            string path = PathOf(report.ReportId);
            // Rewriting an id that is already waiting never hits the limit; only a new id is
            // refused once capacity files exist.
            if (!File.Exists(path) && Files().Length >= _capacity)
                throw new InvalidOperationException($"{_capacity} reports are already waiting to be sent.");
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(
                new PendingSupportReport(report, _timeProvider.GetUtcNow()), PendingSupportJsonContext.Default.PendingSupportReport);
            // The write goes to a ".tmp" file first and is then moved over the final name, so no
            // half-written report ever sits under a ".json" name. A leftover temporary is neither
            // counted nor read.
            string temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, json, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { _gate.Release(); }
    }

    public async Task RemoveAsync(Guid reportId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // An id whose file is already gone is no error while the folder exists.
        try { File.Delete(PathOf(reportId)); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A folder not yet created reads as empty, so loads before the first save return null.
    /// </summary>
    private string[] Files() =>
        Directory.Exists(_directory) ? Directory.GetFiles(_directory, "*" + Extension) : [];

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each id maps to exactly one file
    /// name.
    /// </summary>
    private string PathOf(Guid reportId) => Path.Join(_directory, reportId.ToString("N") + Extension);

    private static async Task<PendingSupportReport> ReadAsync(string file, CancellationToken cancellationToken)
    {
        byte[] json = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize(json, PendingSupportJsonContext.Default.PendingSupportReport)
                ?? throw new InvalidDataException($"{file} holds no report.");
        }
        catch (JsonException error)
        {
            // Wraps JSON errors so that callers see a single exception type for any file that is
            // not a report.
            throw new InvalidDataException($"{file} is not a pending report.", error);
        }
    }
}
