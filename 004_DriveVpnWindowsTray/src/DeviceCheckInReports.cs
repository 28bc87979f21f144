/*
 * Immutable records carrying device check-in data: a WireGuard public key per profile, user
 * sessions, and an inventory that nests a list of network adapter reports.
 */
using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Tray;

internal sealed record WireGuardKeyRegistration(
    Guid ProfileId,
    string PublicKey);

internal sealed record DeviceUserSessionReport(
    string PrincipalName,
    string SecurityIdentifier,
    int SessionId,
    string SessionState);

/// <summary>
/// InstallationFingerprint defaults to null, so it may be left out when constructing the record.
/// </summary>
internal sealed record DeviceInventoryReport(
    string ClientVersion,
    string WireGuardVersion,
    string OperatingSystem,
    string OsBuild,
    string Architecture,
    string Processor,
    int LogicalProcessorCount,
    long TotalPhysicalMemoryBytes,
    DateTimeOffset StartedAtUtc,
    IReadOnlyList<DeviceNetworkAdapterReport> NetworkAdapters,
    string? InstallationFingerprint = null);

/// <summary>
/// MacAddress is the only nullable field in this record.
/// </summary>
internal sealed record DeviceNetworkAdapterReport(
    string AdapterId,
    string Name,
    string Description,
    string InterfaceType,
    string OperationalStatus,
    string? MacAddress,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> Gateways);
