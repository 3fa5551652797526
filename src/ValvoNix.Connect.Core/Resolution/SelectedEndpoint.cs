/*
 * Immutable selection result pairing an endpoint with its mode, auth readiness and optional data
 * timestamp.
 */
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record SelectedEndpoint(
  EndpointDescriptor Endpoint,
  ServiceMode Mode,
  bool AuthReady,
  DateTimeOffset? DataAsOf = null);
