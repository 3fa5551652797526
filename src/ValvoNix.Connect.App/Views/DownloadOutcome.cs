using ValvoNix.Connect.App.Resources.Strings;
using ValvoNix.Connect.Core.Navigation;

namespace ValvoNix.Connect.App.Views;

/// <summary>What became of a file the shell was asked to keep. A refusal carries its reason as a
/// closed category, so the wording stays with the banner that shows it.</summary>
public sealed record DownloadOutcome(DownloadStatus Status, string? FileName = null, DownloadRefusal? Reason = null)
{
  /// <summary>The outcome for a verdict on a download response; null when the response is allowed.</summary>
  internal static DownloadOutcome? Rejected(DownloadResponseVerdict verdict) => verdict switch
  {
    DownloadResponseVerdict.Accept => null,
    DownloadResponseVerdict.RefusedContentType => new DownloadOutcome(DownloadStatus.Refused, Reason: DownloadRefusal.ContentType),
    DownloadResponseVerdict.TooLarge => new DownloadOutcome(DownloadStatus.TooLarge),
    _ => new DownloadOutcome(DownloadStatus.Failed),
  };
}
