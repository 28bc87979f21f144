using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Explicit machine-first enrollment input, made from a server address and an invitation code.
/// The deployment ID and organization name are optional.
/// </summary>
public sealed record MachineEnrollmentConfiguration(
    string ServerAddress,
    string InvitationCode,
    Guid? DeploymentId = null,
    string? OrganizationName = null);

/// <summary>
/// Identity published by a deployment, together with the signature over its signing payload.
/// </summary>
public sealed record DeploymentIdentityResponse(
    Guid DeploymentId,
    string OrganizationName,
    string SigningPublicKey,
    string Signature,
    string? ServerVersion = null,
    IReadOnlyList<string>? Capabilities = null)
{
    /// <summary>
    /// The V1 text is used only when both ServerVersion and Capabilities are null. Setting either
    /// one switches to V2, where a null version or list becomes an empty line. Capabilities are
    /// joined in list order, so ["a","b"] gives "a,b" and differs from ["b","a"].
    /// </summary>
    public string SigningPayload => ServerVersion is null && Capabilities is null
        ? $"DRIVE-VPN-DEPLOYMENT-IDENTITY\n{DeploymentId:D}\n{OrganizationName}\n{SigningPublicKey}"
        : $"DRIVE-VPN-DEPLOYMENT-IDENTITY-V2\n{DeploymentId:D}\n{OrganizationName}\n{SigningPublicKey}\n{ServerVersion}\n{string.Join(',', Capabilities ?? [])}";
}

/// <summary>
/// WireGuard public key registered for a profile.
/// </summary>
public sealed record TunnelPublicKeyRegistration(
    Guid ProfileId,
    string PublicKey);

/// <summary>
/// Settings for one encrypted WireGuard tunnel; DnsSearchDomains may be omitted.
/// </summary>
public sealed record WireGuardTunnelConfiguration(
    IReadOnlyList<string> InterfaceAddresses,
    IReadOnlyList<string> DnsServers,
    int Mtu,
    string EndpointHost,
    int EndpointPort,
    string ServerPublicKey,
    IReadOnlyList<string> AllowedIps,
    int PersistentKeepaliveSeconds,
    IReadOnlyList<string>? DnsSearchDomains = null);
