/*
 * Immutable selection inputs: realm, required and authorized modes, route and endpoint history,
 * plus optional failback and best-endpoint flags.
 */
using ValvoNix.Connect.Contracts;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record SelectionContext(
  string DataRealmId,
  ServiceMode RequiredMode,
  ServiceMode AuthorizedMode,
  bool HasManagedRoute,
  string? LastWorkingEndpointId,
  string? CurrentEndpointId,
  long? CurrentSinceTimestamp,
  bool AllowFailback = false,
  bool PreferBest = false);
