/*
 * Defines the immutable records passed around client updates: governance reports and responses,
 * authority handoff offers and receipts, update commands with their results, and a daily
 * maintenance schedule that decides when updates may run.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record ClientAuthorityOffer(Guid Id, Guid FromDeploymentId, Guid ToDeploymentId, long Revision, DateTimeOffset ExpiresAtUtc);
public sealed record ClientUpdateGovernanceReport(Guid? AuthorityDeploymentId, long Revision, ClientAuthorityOffer? Offer, IReadOnlyList<OrganizationClientCompatibility> Organizations, string LastResult, Guid? LastDirectiveId, DateTimeOffset? ServiceStartedAtUtc = null);
public sealed record ClientUpdateGovernanceResponse(ClientCompatibilityPolicy Policy, ClientAuthorityDirective? Directive);
public sealed record ClientAuthorityReceipt(Guid DirectiveId, string Message);
public sealed record ClientUpdateSchedule(int StartHourUtc = 0, int DurationHours = 24, DateTimeOffset? DeferredUntilUtc = null)
{
    /// <summary>
    /// A schedule is valid when the start hour is 0–23, the duration is 1–24 hours, and any
    /// deferral ends no more than 24 hours after now.
    /// </summary>
    public bool IsValid(DateTimeOffset now) => StartHourUtc is >= 0 and < 24 && DurationHours is > 0 and <= 24 && (DeferredUntilUtc is null || DeferredUntilUtc <= now.AddHours(24));
    /// <summary>
    /// Returns null when updates may run; a future deferral takes precedence, and a null deferral
    /// compares false, so only the window is checked. The window wraps past midnight, e.g. start
    /// 22, duration 4, at 01 UTC gives (1-22+24)%24 = 3 &lt; 4, so it is open.
    /// </summary>
    public string? BlockReason(DateTimeOffset now) => DeferredUntilUtc > now ? $"Updates deferred until {DeferredUntilUtc:u}." : (now.UtcDateTime.Hour - StartHourUtc + 24) % 24 < DurationHours ? null : $"Waiting for the daily maintenance window at {StartHourUtc:00}:00 UTC ({DurationHours} hours).";
}
public sealed record SharedClientUpdateReport(IReadOnlyList<Guid> AllowedDeploymentIds, ClientUpdateSchedule Schedule, ClientUpdateActivity Activity);
public sealed record ClientUpdateCommand(Guid CommandId, string TargetVersion, string Sha256, Guid? DeploymentId = null, bool Repair = false);
/// <summary>
/// CommandId ties this result and each progress report to the ClientUpdateCommand they answer.
/// Deferred marks a refusal that is retried later rather than a failure.
/// </summary>
public sealed record ClientUpdateCommandResult(Guid CommandId, bool Succeeded, string Message, bool Deferred = false);
