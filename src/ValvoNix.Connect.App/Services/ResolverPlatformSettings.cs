/*
 * Builds the resolver's startup settings, returning a blocked result with a failure reason as soon
 * as any packaged bootstrap check fails, or a ready result otherwise. The checks run in order:
 * bootstrap resource, package name match, auth profiles, deployment, then config assets. After
 * they pass, device preferences supply a persisted root-check time and a per-install seed, which
 * is created on first run. The ready settings carry a callback that records later root-check times
 * back into the same preference.
 */
using System;
using System.Security.Cryptography;
using ValvoNix.Connect.App.Runtime;
using ValvoNix.Connect.Contracts.Errors;
using Microsoft.Maui.Storage;

namespace ValvoNix.Connect.App.Services;

static class ResolverPlatformSettings
{
  /// <summary>
  /// Parsed from the platform version string again on every access.
  /// </summary>
  internal static Contracts.Config.AppVersion InstalledAppVersion =>
    Contracts.Config.AppVersion.Parse(Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString);
  const string LastRootCheckKey = "resolver.lastRootCheck";
  const string InstallSeedKey = "resolver.installSeed";

  internal static ResolverRuntimeStartup Load()
  {
    var bootstrap = FactoryBootstrapResource.Load();
    if (!bootstrap.IsAccepted)
      return ResolverRuntimeStartup.Blocked(bootstrap.Failure!.Value);
    if (bootstrap.Value.AppId != Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName)
      return ResolverRuntimeStartup.Blocked(FailureReason.WrongApp);
    var authProfiles = FactoryBootstrapResource.LoadAuthProfiles(bootstrap.Value);
    if (!authProfiles.IsAccepted)
      return ResolverRuntimeStartup.Blocked(authProfiles.Failure!.Value);
    var deployment = FactoryBootstrapResource.LoadDeployment(bootstrap.Value);
    if (!deployment.IsAccepted)
      return ResolverRuntimeStartup.Blocked(deployment.Failure!.Value);
    if (FactoryBootstrapResource.LoadConfigAssets() == null)
      return ResolverRuntimeStartup.Blocked(FailureReason.CorruptedState);
    var lastCheck = Preferences.Default.Get(LastRootCheckKey, 0L);
    // A default of -1 marks "no seed yet"; GetInt32(int.MaxValue) returns 0 to int.MaxValue-1, so
    // a stored seed is never negative and stays fixed across launches.
    var installSeed = Preferences.Default.Get(InstallSeedKey, -1);
    if (installSeed < 0)
    {
      installSeed = RandomNumberGenerator.GetInt32(int.MaxValue);
      Preferences.Default.Set(InstallSeedKey, installSeed);
    }
    var verificationContext = new Core.Validation.ConfigVerificationContext(
      bootstrap.Value.AppId,
      bootstrap.Value.Channel,
      bootstrap.Value.Profile,
      InstalledAppVersion);
    var trustDirectory = TrustStateStorage.GetDirectoryPath(bootstrap.Value.Channel);
    // The seed is non-negative here, so the cast keeps its value.
    var installation = (uint)installSeed;
    // An unset preference reads as 0, giving null; positive values are ticks rebuilt as a UTC
    // instant.
    DateTimeOffset? durableRootCheck = lastCheck <= 0 ? null : new DateTimeOffset(lastCheck, TimeSpan.Zero);
    return ResolverRuntimeStartup.Ready(new ResolverRuntimeSettings(
      bootstrap.Value,
      authProfiles.Value,
      verificationContext,
      trustDirectory,
      installation,
      durableRootCheck,
      at =>
      {
        // Stores UTC ticks, so the next Load rebuilds the same instant with a zero offset.
        Preferences.Default.Set(LastRootCheckKey, at.UtcTicks);
      }));
  }
}
