using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>Response returned by the tunnel service to the client.</summary>
public sealed record TunnelServiceResponse(
    bool Succeeded,
    string Message,
    IReadOnlyList<TunnelPublicKeyRegistration>? PublicKeys = null,
    Guid? ActiveProfileId = null,
    long? BytesReceived = null,
    long? BytesSent = null,
    string? ActiveTunnelConfigurationRevision = null,
    string? MachineManagementPublicKey = null,
    string? StagedInstallerPath = null,
    TunnelServiceDiagnosticSnapshot? Diagnostics = null,
    DateTimeOffset? LastHandshakeAtUtc = null,
    int? ClientUpdateProcessId = null,
    bool TunnelOperationInProgress = false,
    string FabricState = "Indeterminate",
    string? FabricDetail = null,
    MachineUserSessionProof? MachineUserSessionProof = null,
    string? MachineEnrollmentState = null,
    string? ActiveConnectionOrigin = null,
    Guid? ActiveDeploymentId = null,
    IReadOnlyList<MachineEnrollmentSummary>? MachineEnrollments = null,
    bool? ActiveTunnelPreLogon = null,
    bool? TunnelConnectivityVerified = null,
    FabricDetectionObservation? FabricDetection = null,
    ClientInformation? ClientInformation = null,
    NetworkQualityObservation? NetworkQuality = null,
    ClientUpdateGovernanceReport? UpdateGovernance = null,
    IReadOnlyList<OrganizationConnectionInformation>? Connections = null,
    SharedClientUpdateReport? SharedUpdate = null,
    string? FailureCode = null);
