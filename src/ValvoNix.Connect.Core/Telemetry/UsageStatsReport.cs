/*
 * Builds the stats upload URLs and the daily sending schedule for usage reports. Each origin must
 * be a bare HTTPS root, which maps to its stats path and a reach path below it. Targets combines
 * the selected endpoint, eligible configured endpoints and extra report origins into one list. Day
 * and IsDue limit sending to once per UTC day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValvoNix.Connect.Core.Telemetry;

public sealed record UsageStatsReport(
	string InstallId,
	string AppVersion,
	int Build,
	string Platform,
	int OsMajor,
	string Channel)
{
	/// <summary>
	/// Unknown platform names give null.
	/// </summary>
	public static string? PlatformName(string devicePlatform) => devicePlatform switch
	{
		"Android" => "android",
		"WinUI" => "windows",
		"MacCatalyst" => "maccatalyst",
		"iOS" => "ios",
		_ => null,
	};

	public static Uri? Target(string origin)
	{
		// Rejects anything but an absolute HTTPS origin with root path and no query or fragment,
		// so an origin with any path segment returns null.
		if (!Uri.TryCreate(origin, UriKind.Absolute, out var endpoint)
			|| endpoint.Scheme != Uri.UriSchemeHttps
			|| endpoint.AbsolutePath != "/"
			|| endpoint.Query.Length != 0
			|| endpoint.Fragment.Length != 0)
		{
			return null;
		}

		// The leading slash replaces the origin's root path.
		return new Uri(endpoint, "/_connect/stats");
	}

	public static Uri? ReachTarget(string origin)
	{
		var target = Target(origin);
		// Appends /reach under the stats path.
		return target is null ? null : new Uri(target.AbsoluteUri + "/reach");
	}

	/// <summary>
	/// Returns null when Resolution.PortalPagesHealth.Applies to the endpoint.
	/// </summary>
	public static Uri? Target(Contracts.Config.EndpointDescriptor endpoint) => Resolution.PortalPagesHealth.Applies(endpoint) ? null : Target(endpoint.Origin);

	public static Uri? ReachTarget(Contracts.Config.EndpointDescriptor endpoint) => Resolution.PortalPagesHealth.Applies(endpoint) ? null : ReachTarget(endpoint.Origin);

	public static IReadOnlyList<Uri> Targets(
		Contracts.Config.EndpointDescriptor selected,
		IEnumerable<Contracts.Config.EndpointDescriptor> endpoints,
		IEnumerable<Uri>? reportOrigins = null)
	{
		ArgumentNullException.ThrowIfNull(selected);
		// The selected endpoint comes first even if it is disabled. Enabled endpoints without
		// OriginSlots follow, sorted by Priority and then by ordinal Id, and report origins come
		// last. Invalid origins drop out and duplicates are removed.
		var statsTargets = (endpoints ?? [])
			.Where(endpoint => endpoint.Enabled && !endpoint.OriginSlots.HasValue)
			.OrderBy(endpoint => endpoint.Priority)
			.ThenBy(endpoint => endpoint.Id, StringComparer.Ordinal)
			.Prepend(selected)
			.Select(Target);
		var reportTargets = (reportOrigins ?? []).Select(origin => Target(origin.AbsoluteUri));
		return [.. statsTargets.Concat(reportTargets).OfType<Uri>().Distinct()];
	}

	public static IReadOnlyList<Uri> ReachTargets(
		Contracts.Config.EndpointDescriptor selected,
		IEnumerable<Contracts.Config.EndpointDescriptor> endpoints,
		IEnumerable<Uri>? reportOrigins = null)
		=> [.. Targets(selected, endpoints, reportOrigins).Select(target => new Uri(target.AbsoluteUri + "/reach"))];

	/// <summary>
	/// Uses the UTC date, so a local evening can already fall on the next day.
	/// </summary>
	public static string Day(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	/// <summary>
	/// A null last day is always due.
	/// </summary>
	public static bool IsDue(string? lastSentDay, DateTimeOffset now) => lastSentDay != Day(now);

	public static string? NormalizeVersion(string? version)
		=> Version.TryParse(version, out var value) && value.Build >= 0
			? string.Create(CultureInfo.InvariantCulture, $"{value.Major}.{value.Minor}.{value.Build}")
			: null;
}
