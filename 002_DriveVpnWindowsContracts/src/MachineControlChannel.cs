/*
 * Declares three immutable records: a tunnel command with action and optional ids, its result with
 * success flag and message, and a detection rule.
 */
namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// DeploymentId defaults to null and may be omitted, but ProfileId must be passed, even as null.
/// </summary>
public sealed record MachineTunnelCommand(
    Guid CommandId,
    string Action,
    Guid? ProfileId,
    Guid? DeploymentId = null);

public sealed record MachineTunnelCommandResult(
    Guid CommandId,
    bool Succeeded,
    string Message);

public sealed record MachineFabricDetectionRule(
    Guid RuleId,
    string DisplayName,
    string RuleType,
    string Target,
    int? Port,
    bool IsEnabled);
