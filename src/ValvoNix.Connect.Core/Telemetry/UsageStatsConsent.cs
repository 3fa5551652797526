/*
 * Sending is allowed unless the earlier recorded choice was false.
 */
namespace ValvoNix.Connect.Core.Telemetry;

public static class UsageStatsConsent
{
	public static bool IsSendingAllowed(bool? earlierChoice) => earlierChoice ?? true;
}
