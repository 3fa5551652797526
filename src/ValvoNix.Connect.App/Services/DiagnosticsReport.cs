/*
 * Builds a plain-text report, one fact per line, from the values its caller passes in: the
 * generation time, app version, any start-up failure, the resolver decision and the active config.
 * It then adds one indented line for each resolver and content diagnostic, in the order given. All
 * times are written in UTC.
 */
using System.Globalization;
using System.Text;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// The text the recovery panel copies and a support report carries: the app version, the current decision, the
/// active config, a start-up failure, and the resolver and content diagnostics, each with its time. It names
/// endpoints and reasons only; it holds nothing its callers did not pass.
/// </summary>
internal static class DiagnosticsReport
{
    /// <summary>
    /// The two diagnostic lists are printed in full and in their given order, each after a header
    /// line with its count; an empty list prints only the header with 0.
    /// </summary>
    internal static string Build(
        DateTimeOffset now,
        string appVersion,
        ResolverDecision? decision,
        EndpointConfig? activeConfig,
        FailureReason? startupFailure,
        IReadOnlyList<(DateTimeOffset At, ResolverDiagnostic Diagnostic)> resolverDiagnostics,
        IReadOnlyList<ContentEvent> contentDiagnostics)
    {
        var text = new StringBuilder();
        // Ends lines with '\n' instead of AppendLine, so the copied text is the same on every
        // platform instead of following Environment.NewLine.
        void Line(string line) => text.Append(line).Append('\n');
        Line($"generated {Time(now)}");
        Line($"app {appVersion}");
        // The failure line appears only when a start-up failure is passed; otherwise it is left
        // out.
        if (startupFailure is { } failure) Line($"start-up failure {failure}");
        // A null decision prints "resolver not started"; otherwise status and generation come
        // first, then the endpoint id, origin and mode when a destination is selected, then the
        // block reason when one is set.
        Line(decision is null
            ? "resolver not started"
            : $"resolver {decision.Status}, generation {decision.Generation}" +
              (decision.Destination is { } selected ? $", endpoint {selected.Endpoint.Id} {selected.Endpoint.Origin} {selected.Mode}" : "") +
              (decision.BlockReason is { } reason ? $", blocked {reason}" : ""));
        Line(activeConfig is null
            ? "config none"
            : $"config {activeConfig.Channel} epoch {activeConfig.ConfigEpoch} version {activeConfig.ConfigVersion}, " +
              $"root {activeConfig.RootVersion}, expires {Time(activeConfig.ExpiresAt)}");
        Line($"resolver diagnostics {resolverDiagnostics.Count}");
        // Optional parts are appended only when present, each after a space: failure, then
        // endpoint id, then probe.
        foreach ((DateTimeOffset at, ResolverDiagnostic diagnostic) in resolverDiagnostics)
            Line($"  {Time(at)} {diagnostic.Operation} {diagnostic.Kind}" +
                 (diagnostic.Failure is { } cause ? $" {cause}" : "") +
                 (diagnostic.EndpointId is { } endpoint ? $" {endpoint}" : "") +
                 (diagnostic.Probe is { } probe ? $" {probe}" : ""));
        Line($"content diagnostics {contentDiagnostics.Count}");
        foreach (ContentEvent content in contentDiagnostics)
            Line($"  {Time(content.At)} {content.Diagnostic}" + (content.Repeats > 0 ? $" (+{content.Repeats})" : ""));
        return text.ToString();
    }

    /// <summary>
    /// Converts to UTC and drops fractions, so 14:00:00.5 at +02:00 prints as 12:00:00Z.
    /// </summary>
    private static string Time(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
