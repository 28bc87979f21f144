/*
 * Immutable records for device-tunnel commands, their results with any matched off-fabric rule,
 * and client-update progress reports.
 */
namespace Drive.Vpn.Windows.Tray;

internal sealed record DeviceTunnelCommand(Guid CommandId, string Action, Guid? ProfileId, bool BypassOffFabricDetection = false, bool SkipUserAuthentication = false, Guid? DeploymentId = null);

/// <summary>
/// ReasonCode and OffFabricRule default to null, so a result needs only the id, success flag and
/// message.
/// </summary>
internal sealed record DeviceTunnelCommandResult(Guid CommandId, bool Succeeded, string Message, string? ReasonCode = null, OffFabricRuleMatch? OffFabricRule = null);

internal sealed record OffFabricRuleMatch(Guid RuleId, string DisplayName, string RuleType, string Target, int? Port);

internal sealed record ClientUpdateProgressReport(Guid CommandId, string Stage, string Message);
