/*
 * Carries the caller's expected app, channel, profile and installed version into verification.
 */
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.Validation;

public sealed record ConfigVerificationContext(
    string AppId,
    ConfigChannel Channel,
    ConfigProfile Profile,
    AppVersion InstalledAppVersion);
