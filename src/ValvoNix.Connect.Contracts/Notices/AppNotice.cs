using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Contracts.Notices;

/// <summary>
/// A signed notice shown to the users of one channel, within its validity.
/// </summary>
public sealed record AppNotice
{
    public required int SchemaVersion { get; init; }
    public required string AppId { get; init; }
    public required ConfigChannel Channel { get; init; }
    public required int ConfigEpoch { get; init; }
    public required string NoticeId { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required LocalizedText Title { get; init; }
    public required LocalizedText Body { get; init; }
    public NoticeAction? Action { get; init; }
    public IReadOnlyList<string>? Platforms { get; init; }
    public AppVersion? MaxAppVersion { get; init; }
}

/// <summary>
/// A text in English, with an optional Persian translation.
/// </summary>
public sealed record LocalizedText
{
    public required string En { get; init; }
    public string? Fa { get; init; }
}

/// <summary>
/// A button that opens a path under the active endpoint's origin.
/// </summary>
public sealed record NoticeAction
{
    public required LocalizedText Label { get; init; }
    public required string Path { get; init; }
}
