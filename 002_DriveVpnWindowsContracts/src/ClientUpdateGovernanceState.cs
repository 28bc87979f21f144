/*
 * Holds one computer's client-update governance state: the enrolled organization deployments and
 * their last observed compatibility policy, which deployment holds update authority, which others
 * may push updates, the update schedule and any pending authority handoff. Reconcile keeps the
 * organization list in step with enrollment, Observe records policies, CheckUpdate gates an update
 * on all of it, and Apply processes directives. Each accepted change increments Revision, and a
 * directive whose ExpectedRevision differs is rejected.
 */
using System.Text.Json.Serialization;
namespace Drive.Vpn.Windows.Contracts;
public sealed class ClientUpdateGovernanceState
{
    public bool Initialized { get; set; } public Guid? AuthorityDeploymentId { get; set; }
    public long Revision { get; set; } public List<OrganizationClientCompatibility> Organizations { get; set; } = [];
    public ClientAuthorityOffer? Offer { get; set; } public Dictionary<Guid, ClientAuthorityReceipt> Receipts { get; set; } = [];
    public HashSet<Guid> AllowedUpdateSources { get; set; } = [];
    public ClientUpdateSchedule Schedule { get; set; } = new(0, 24);
    public Guid? LastDirectiveId { get; set; } public string? LastResult { get; set; }
    /// <summary>
    /// Only deployments still present in Organizations are listed, so an authority that is no
    /// longer enrolled is left out.
    /// </summary>
    public SharedClientUpdateReport SharedReport(ClientUpdateActivity? activity = null)
        => new(Organizations.Where(item => item.DeploymentId == AuthorityDeploymentId || AllowedUpdateSources.Contains(item.DeploymentId)).Select(item => item.DeploymentId).ToArray(), Schedule, activity);
    /// <summary>
    /// With a reporting deployment, the directive id comes from that deployment's own receipt, or
    /// null if it has none; without one, it is the last directive from any issuer.
    /// </summary>
    public ClientUpdateGovernanceReport Report(Guid? reportingDeployment = null) => new(AuthorityDeploymentId, Revision, Offer, Organizations.ToArray(), LastResult,
        reportingDeployment is { } reporting ? Receipts.GetValueOrDefault(reporting)?.DirectiveId : LastDirectiveId);
    /// <summary>
    /// Runs once, and a null id changes nothing, so the first deployment supplied becomes the
    /// authority at revision 1.
    /// </summary>
    public void Initialize(Guid? firstDeploymentId) { if (Initialized || firstDeploymentId is null) return; AuthorityDeploymentId = firstDeploymentId; Initialized = true; Revision = 1; }
    public void Reconcile(IReadOnlyList<(Guid DeploymentId, string OrganizationName)> enrolled)
    {
        Organizations.RemoveAll(item => !enrolled.Any(enrollment => enrollment.DeploymentId == item.DeploymentId));
        AllowedUpdateSources.RemoveWhere(id => !enrolled.Any(item => item.DeploymentId == id));
        // New organizations start with no policy and a MinValue observation time, so CheckUpdate
        // treats them as stale until Observe records a policy.
        foreach (var item in enrolled.Where(item => !Organizations.Any(existing => existing.DeploymentId == item.DeploymentId)))
            Organizations.Add(new(item.DeploymentId, item.OrganizationName, null, DateTimeOffset.MinValue));
    }
    public void Observe(Guid issuer, ClientCompatibilityPolicy policy, DateTimeOffset now)
    { var index = Organizations.FindIndex(item => item.DeploymentId == issuer); if (index >= 0) Organizations[index] = Organizations[index] with { Policy = policy, ObservedAtUtc = now }; }
    public string? CheckUpdate(Guid issuer, string installed, string target, DateTimeOffset now)
    {
        // The issuer must be enrolled and must also be either the authority or an allowed source,
        // because && binds tighter than ||.
        if (!Organizations.Any(item => item.DeploymentId == issuer) || AuthorityDeploymentId != issuer && !AllowedUpdateSources.Contains(issuer))
            return "This organization is not permitted to update this computer.";
        // An offer past its expiry no longer blocks updates, even though it stays in Offer.
        if (Offer is { } pending && pending.ExpiresAtUtc > now) return "An authority handoff is pending. Complete or cancel it before updating.";
        // Build suffixes are dropped before comparing, so "2.3.1-beta" compares as 2.3.1, and an
        // equal version passes as a reinstall.
        if (!TryVersion(installed, out var current) || !TryVersion(target, out var next)) return "Invalid client version.";
        if (next < current) return "Client downgrades are not permitted.";
        if (Schedule.BlockReason(now) is { } reason) return reason;
        foreach (var item in Organizations)
        {
            // Every enrolled organization, not only the issuer, must have a policy observed within
            // 24 hours that supports the target. The first one that fails is reported.
            if (item.Policy is null || item.ObservedAtUtc < now.AddHours(-24)) return $"Compatibility is unknown or stale for {item.OrganizationName}. Check in with that organization before updating.";
            if (!Supports(item.Policy, target)) return $"Client {target} is incompatible with {item.OrganizationName}. Upgrade that server or adjust its supported client range.";
        }
        // null means the update may proceed.
        return Organizations.Count == 0 ? "No registered organization compatibility is available." : null;
    }
    public void Apply(Guid issuer, ClientAuthorityDirective directive, string installedVersion, DateTimeOffset now)
    {
        // A repeat of an issuer's last directive id is a no-op. The receipt is stored even when
        // the directive was rejected, so resending it does not retry it.
        if (Receipts.GetValueOrDefault(issuer)?.DirectiveId == directive.Id) return;
        ApplyCore(issuer, directive, installedVersion, now);
        Receipts[issuer] = new(directive.Id, LastResult);
    }
    private void ApplyCore(Guid issuer, ClientAuthorityDirective directive, string installedVersion, DateTimeOffset now)
    {
        LastDirectiveId = directive.Id;
        // For example, at Revision 4 a directive expecting revision 3 is rejected. Expiry must
        // also fall within the next 7 days.
        if (directive.ExpiresAtUtc <= now || directive.ExpiresAtUtc > now.AddDays(7) || directive.ExpectedRevision != Revision) { LastResult = "Handoff rejected: expired request or authority revision changed."; return; }
        var target = Organizations.SingleOrDefault(item => item.DeploymentId == directive.TargetDeploymentId);
        // These actions need the current authority as issuer, an enrolled target and no offer at
        // all, even an expired one.
        if (issuer == AuthorityDeploymentId && Offer is null && target is not null && directive.Action is "AllowUpdates" or "BlockUpdates" or "SetSchedule")
        {
            if (directive.Action == "SetSchedule")
            {
                if (directive.Schedule is not { } schedule || !schedule.IsValid(now)) { LastResult = "Update schedule rejected: invalid window or deferral longer than 24 hours."; return; }
                Schedule = schedule;
            }
            else if (directive.Action == "AllowUpdates") AllowedUpdateSources.Add(target.DeploymentId);
            else if (target.DeploymentId != AuthorityDeploymentId) AllowedUpdateSources.Remove(target.DeploymentId);
            else { LastResult = "The managing organization cannot remove its own update permission."; return; }
            // Revision changes only on success. Each rejected case above returned before reaching
            // this line.
            Revision++; LastResult = directive.Action == "SetSchedule" ? "Update schedule changed." : "Organization update permission changed.";
            return;
        }
        // The offer records the revision after the increment, so any later accepted change
        // invalidates it before Accept.
        if (directive.Action is "Offer" && issuer == AuthorityDeploymentId && issuer != directive.TargetDeploymentId && target?.Policy is { } policy &&
            target.ObservedAtUtc >= now.AddHours(-24) && Supports(policy, installedVersion))
        { Revision++; Offer = new(directive.Id, issuer, directive.TargetDeploymentId, Revision, directive.ExpiresAtUtc); LastResult = "Authority handoff offered; awaiting acceptance by the receiving organization."; return; }
        // Only the offer's recipient can accept, and it must name itself as the target. Its fresh
        // policy must support the installed version.
        if (directive.Action is "Accept" && Offer is { } offer && offer.ToDeploymentId == issuer && directive.TargetDeploymentId == issuer && offer.Revision == Revision && offer.ExpiresAtUtc > now && target?.Policy is { } acceptingPolicy && target.ObservedAtUtc >= now.AddHours(-24) && Supports(acceptingPolicy, installedVersion))
        { AuthorityDeploymentId = issuer; Revision++; Offer = null; LastResult = "Update authority handoff completed."; return; }
        // Only the current authority can cancel.
        if (directive.Action is "Cancel" && issuer == AuthorityDeploymentId && Offer is not null)
        { Revision++; Offer = null; LastResult = "Authority handoff canceled."; return; }
        LastResult = "Handoff rejected: authority, target enrollment, offer, or compatibility is invalid.";
    }
    /// <summary>
    /// The maximum is optional, but when it is present it must parse and be no lower than the
    /// minimum.
    /// </summary>
    public static bool ValidPolicy(ClientCompatibilityPolicy policy) => TryVersion(policy.MinimumVersion, out var minimum) && (policy.MaximumVersion is null || TryVersion(policy.MaximumVersion, out var maximum) && maximum >= minimum);
    public static bool Supports(ClientCompatibilityPolicy policy, string version) => ValidPolicy(policy) && TryVersion(version, out var current) && TryVersion(policy.MinimumVersion, out var minimum) && current >= minimum && (policy.MaximumVersion is null || TryVersion(policy.MaximumVersion, out var maximum) && current <= maximum);
    /// <summary>
    /// Text after the first '+' or '-' is dropped. Version.TryParse needs two to four numeric
    /// parts, so "5" fails.
    /// </summary>
    public static bool TryVersion(string? text, out Version? value) => Version.TryParse(text?.Split('+', '-')[0], out value);
}
