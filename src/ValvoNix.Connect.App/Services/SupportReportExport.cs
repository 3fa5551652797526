#nullable enable
namespace ValvoNix.Connect.App.Services;

internal static class SupportReportExport
{
    private const string FilePrefix = "valvonix-connect-report-";
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>Removes only Connect's own unexported report exports after their final 7-day availability window.</summary>
    internal static void CleanupExpired(string directory, DateTimeOffset now)
    {
        // A missing or unreadable directory lands in the outer catch, so cleanup never blocks
        // startup.
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, FilePrefix + "*.txt"))
            {
                // The enumeration pattern guarantees the prefix. Only names whose remainder is a
                // 32-digit "N" Guid are deleted, so other files sharing the prefix stay.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path).AsSpan(FilePrefix.Length), "N", out _))
                    continue;
                try
                {
                    // A file written at noon on day 0 is deleted by the first cleanup after noon
                    // on day 7.
                    if (File.GetLastWriteTimeUtc(path) < now.UtcDateTime - Retention)
                        File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // This file became unavailable between enumeration and accessing it.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Startup recovery still reads this directory next and reports its availability directly.
        }
    }
}
