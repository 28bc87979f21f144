/*
 * Immutable record of the flags, Windows security identifiers and reverification settings that
 * govern use of a machine VPN profile.
 */
using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Contracts
{
    /// <summary>
    /// Only the first five values are required; local connect, disconnect and switch-away default
    /// to true, persistent connection to false, both reverification times to null, and the failure
    /// action to "FallbackToMachineProfile".
    /// </summary>
    public sealed record MachineProfileAuthorization(
        bool AllowAnySignedInUser,
        IReadOnlyList<string> AuthorizedWindowsSecurityIdentifiers,
        bool AllowPreLogon,
        bool AllowAdministrator,
        string EntitlementReason,
        bool AllowLocalConnect = true,
        bool AllowLocalDisconnect = true,
        bool AllowLocalSwitchAway = true,
        DateTimeOffset? ReverificationDueAtUtc = null,
        DateTimeOffset? ReverificationGraceExpiresAtUtc = null,
        string ReverificationFailureAction = "FallbackToMachineProfile",
        bool AllowPersistentConnection = false);
}
