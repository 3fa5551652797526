/*
 * Holds one day's reach results, tagged with app version, platform and channel; From copies the
 * target and content lists out of a ReachabilityDay.
 */
using System.Collections.Generic;

namespace ValvoNix.Connect.Core.Telemetry;

public sealed record ReachabilityReport(
	string Day,
	string AppVersion,
	string Platform,
	string Channel,
	IReadOnlyList<ReachabilityTarget> Targets,
	IReadOnlyList<ReachabilityContent> Content)
{
	public static ReachabilityReport From(string day, ReachabilityDay counts, string appVersion, string platform, string channel) => new(day, appVersion, platform, channel, counts.Targets, counts.Content);
}
