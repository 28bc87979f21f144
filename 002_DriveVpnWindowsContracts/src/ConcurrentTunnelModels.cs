/*
 * Immutable records describe a tunnel's concurrency flag, routes, addresses and DNS namespaces,
 * and a coded conflict.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record ConcurrentTunnelCandidate(
    Guid DeploymentId,
    Guid ProfileId,
    bool AllowsConcurrency,
    IReadOnlyList<string> Routes,
    IReadOnlyList<string> InterfaceAddresses,
    IReadOnlyList<string> DnsNamespaces);

/// <summary>
/// Either deployment id may be null.
/// </summary>
public sealed record ConcurrentTunnelConflict(
    string Code,
    Guid? DeploymentId,
    Guid? OtherDeploymentId,
    string Detail);
