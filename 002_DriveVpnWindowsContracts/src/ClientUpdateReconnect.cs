namespace Drive.Vpn.Windows.Contracts;

/// <summary>Servers durably record which enrolled accounts were online before an updater restart.</summary>
public sealed record ClientUpdateReconnectEntry(Guid DeploymentId, Guid ProfileId, string? WindowsSid);

/// <summary>Short, exact-time reconnect authority; service start is not treated as update proof.</summary>
public sealed record ClientUpdateReconnectPlan(DateTimeOffset ExpiresAtUtc, IReadOnlyList<ClientUpdateReconnectEntry> Connections)
{
    /// <summary>
    /// The plan must expire within 16 minutes. A check-in after service start is required, so a
    /// null check-in fails. SIDs are compared case-insensitively.
    /// </summary>
    public bool CanAttempt(ClientUpdateReconnectEntry entry, DateTimeOffset now, DateTimeOffset serviceStarted, DateTimeOffset? lastCheckIn, IEnumerable<string> signedInSids)
        => ExpiresAtUtc > now && ExpiresAtUtc <= now.AddMinutes(16) && lastCheckIn > serviceStarted && signedInSids.Contains(entry.WindowsSid, StringComparer.OrdinalIgnoreCase);
}
