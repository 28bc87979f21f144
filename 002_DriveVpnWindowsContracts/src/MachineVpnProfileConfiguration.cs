/*
 * Immutable record combining a machine VPN profile's identity, trigger settings, WireGuard tunnel
 * configuration and optional authorization data.
 */
using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Contracts
{
    /// <summary>
    /// Beyond the seven required values, ExecutionScope defaults to "PreLogon",
    /// UserAuthenticationMode to "Unknown", and the identifier list, detection rules and
    /// Authorization to null, so readers must handle null.
    /// </summary>
    public sealed record MachineVpnProfileConfiguration(
        Guid ProfileId,
        string DisplayName,
        string ConnectionTrigger,
        bool AutoConnect,
        string TunnelConfigurationRevision,
        string ProvisioningState,
        WireGuardTunnelConfiguration WireGuard,
        string ExecutionScope = "PreLogon",
        IReadOnlyList<string>? AuthorizedWindowsSecurityIdentifiers = null,
        IReadOnlyList<MachineFabricDetectionRule>? FabricDetectionRules = null,
        string UserAuthenticationMode = "Unknown",
        MachineProfileAuthorization? Authorization = null);
}
