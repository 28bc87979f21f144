/*
 * Immutable record contracts for a machine check-in: the request carries device identity, a
 * timestamp, nonce, management public key, signature and WireGuard key registrations, plus
 * optional posture, session, inventory and update reports. The inventory report describes the
 * client, operating system, hardware and network adapters.
 */
using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Only the first six members are required. The rest default to null, except ProtocolVersion, which
/// defaults to 1.
/// </summary>
public sealed record MachineControlCheckInRequest(
    string DeviceIdentifier,
    long TimestampUnixSeconds,
    string Nonce,
    string ManagementPublicKey,
    string Signature,
    IReadOnlyList<TunnelPublicKeyRegistration> WireGuardPublicKeys,
    IReadOnlyList<MachinePostureCheckEvidence>? PostureEvidence = null,
    int ProtocolVersion = 1,
    string? ClientVersion = null,
    IReadOnlyList<string>? Capabilities = null,
    IReadOnlyList<MachineUserSessionReport>? UserSessions = null,
    string? BootstrapToken = null,
    DeviceInventoryReport? Inventory = null,
    int? EnrollmentCount = null,
    string? HostName = null,
    ClientUpdateGovernanceReport? UpdateGovernance = null,
    SharedClientUpdateReport? SharedUpdate = null);

/// <summary>
/// All members except InstallationFingerprint are required, and InstallationFingerprint defaults to
/// null.
/// </summary>
public sealed record DeviceInventoryReport(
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
