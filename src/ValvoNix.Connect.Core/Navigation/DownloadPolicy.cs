using System.Buffers;
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// The download rules shared by all platforms: the size ceiling, the accepted media types with
/// their extensions, and the sanitised name a save is offered under.
/// </summary>
public static class DownloadPolicy
{
    /// <summary>
    /// 52,428,800 bytes, shared by the header check and the streaming copy.
    /// </summary>
    public const long MaxBytes = 50L * 1024 * 1024;

    private const int MaxStemLength = 100;

    private const char ZeroWidthNonJoiner = '\u200C';

    private static readonly FrozenDictionary<string, string> Allowed =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["application/pdf"] = ".pdf",
            ["image/jpeg"] = ".jpg",
            ["image/png"] = ".png",
            ["text/csv"] = ".csv",
            ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"] = ".xlsx",
            ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] = ".docx"
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    private static readonly SearchValues<char> Reserved = SearchValues.Create("<>:\"/\\|?*");

    /// <summary>
    /// Besides COM0–COM9 and LPT0–LPT9, the superscript forms such as COM¹ are device names on
    /// Windows too.
    /// </summary>
    private static readonly FrozenSet<string> DeviceNames = new[] { "CON", "PRN", "AUX", "NUL" }
        .Concat(new[] { "COM", "LPT" }.SelectMany(port => "0123456789¹²³".Select(digit => port + digit)))
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The extension for an accepted media type, parameters ignored, or <c>null</c> when the
    /// type is not accepted.
    /// </summary>
    public static string? ExtensionFor(string? contentType)
    {
        if (contentType is null)
        {
            return null;
        }

        var separator = contentType.IndexOf(';', StringComparison.Ordinal);
        var mediaType = (separator < 0 ? contentType : contentType[..separator]).Trim();
        return Allowed.GetValueOrDefault(mediaType);
    }

    /// <summary>
    /// A file name safe on every platform: no path, no control, format or reserved characters,
    /// no device name, a bounded stem, and the given extension in place of the suggested one.
    /// </summary>
    public static string SafeFileName(string? suggested, string extension)
    {
        ArgumentException.ThrowIfNullOrEmpty(extension);

        var name = suggested ?? string.Empty;
        // Both separators are stripped whatever the current platform, so "..\\a/b.pdf" keeps only
        // "b.pdf".
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];

        var cleaned = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            var category = char.GetUnicodeCategory(c);
            if (category == UnicodeCategory.Control || Reserved.Contains(c))
            {
                continue;
            }

            // Format characters such as bidirectional overrides are dropped, except the zero-width
            // non-joiner, which is part of ordinary text in some scripts.
            if (category != UnicodeCategory.Format || c == ZeroWidthNonJoiner)
            {
                cleaned.Append(c);
            }
        }

        var trimmed = cleaned.ToString().Trim().TrimStart('.');
        var dot = trimmed.LastIndexOf('.');
        // The suggested extension is always discarded: "report.final.PDF" yields stem
        // "report.final" and takes the given extension instead.
        var stem = (dot > 0 ? trimmed[..dot] : trimmed).Trim().TrimEnd('.');

        // Only the part before the first dot counts, ignoring trailing spaces, so "CON .tar.gz"
        // becomes "_CON .tar" plus the extension.
        if (DeviceNames.Contains(stem.Split('.')[0].TrimEnd(' ')))
        {
            stem = "_" + stem;
        }

        if (stem.Length > MaxStemLength)
        {
            // If the 100th char is a high surrogate, the cut is made at 99 so no half pair is
            // left.
            stem = stem[..(char.IsHighSurrogate(stem[MaxStemLength - 1]) ? MaxStemLength - 1 : MaxStemLength)];
        }

        return (stem.Length == 0 ? "download" : stem) + extension;
    }
}

/// <summary>The answer to a download response: the verdict and, when accepted, the media type and the safe name.</summary>
public sealed record DownloadResponseCheck(
    DownloadResponseVerdict Verdict,
    string? MediaType = null,
    string? FileName = null);

public static class DownloadResponse
{
    /// <summary>
    /// The acceptance and naming rule for a download response: the verdict, the declared
    /// media type, and the name a save would be offered under.
    /// </summary>
    public static DownloadResponseCheck Check(HttpResponseMessage response, Uri address)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(address);

        // Anything but 200, including 206 partial content, is refused.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            return new(DownloadResponseVerdict.Failed);
        }

        var mediaType = response.Content.Headers.ContentType?.MediaType;
        var extension = DownloadPolicy.ExtensionFor(mediaType);
        if (extension is null)
        {
            return new(DownloadResponseVerdict.RefusedContentType);
        }

        // Only a declared length is checked here; a missing one passes, and CopyWithinLimitAsync
        // enforces the cap while streaming.
        if (response.Content.Headers.ContentLength is > DownloadPolicy.MaxBytes)
        {
            return new(DownloadResponseVerdict.TooLarge);
        }

        // The RFC 5987 name wins over the plain one, and either falls back to the last path
        // segment; all pass the same sanitizer.
        var disposition = response.Content.Headers.ContentDisposition;
        var name = disposition?.FileNameStar ?? disposition?.FileName ?? Uri.UnescapeDataString(address.Segments[^1]);
        return new(DownloadResponseVerdict.Accept, mediaType, DownloadPolicy.SafeFileName(name, extension));
    }

    private const int BufferSize = 81_920;

    /// <summary>
    /// Streams <paramref name="body"/> into <paramref name="output"/> under the shared byte
    /// ceiling, so the cap cannot drift between platforms. False when the body outgrew the
    /// cap: the caller deletes whatever it wrote.
    /// </summary>
    public static async Task<bool> CopyWithinLimitAsync(
        Stream body,
        Stream output,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(output);

        var buffer = new byte[BufferSize];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check runs before the write, so output never exceeds MaxBytes, but earlier
            // chunks are already written when this returns false.
            if (total > DownloadPolicy.MaxBytes)
            {
                return false;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return true;
    }
}
