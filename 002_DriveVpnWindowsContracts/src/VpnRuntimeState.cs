namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// One immutable runtime configuration for an organization. The deployment
/// prevents a tampered local cache from substituting profile ownership.
/// </summary>
public static class OrganizationTunnelIdentity
{
    /// <summary>WireGuard for Windows names a tunnel's adapter after the tunnel.</summary>
    public const string TunnelNamePrefix = "dvc-";

    public static string RuntimeFileName(Guid deploymentId)
    {
        if (deploymentId == Guid.Empty)
            throw new ArgumentException("An organization identity is required.", nameof(deploymentId));
        return $"organization-tunnel-{deploymentId:N}.json";
    }

    public static string TunnelName(Guid deploymentId, Guid profileId)
    {
        if (deploymentId == Guid.Empty || profileId == Guid.Empty)
            throw new ArgumentException("Organization and profile identities are required.");
        // The N format yields only hex digits, so ASCII encoding loses nothing. Ten hash bytes
        // give 20 hex digits, making every name 24 characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes($"{deploymentId:N}:{profileId:N}"));
        // WireGuard limits tunnel names to 32 characters, so a short hash of both identities is used.
        return TunnelNamePrefix + Convert.ToHexString(bytes.AsSpan(0, 10)).ToLowerInvariant();
    }
}

/// <summary>
/// Automatic delivery of a changed profile may replace an active tunnel only after the user has
/// granted permission. A ticket delivered together with the profile is the explicit interactive
/// request to move immediately.
/// </summary>
public static class ProfileUpdateReconnectPolicy
{
    public static ProfileUpdateReconnectDecision Evaluate(
        string? appliedTunnelRevision,
        string deliveredTunnelRevision,
        bool forceReconnect,
        bool userAllowsAutomaticReconnect,
        int reconnectDelaySeconds)
    {
        // With no applied revision there is nothing to replace, so the first delivery never counts
        // as a change or triggers a reconnect.
        var revisionChanged = !string.IsNullOrWhiteSpace(appliedTunnelRevision)
            && !string.Equals(appliedTunnelRevision, deliveredTunnelRevision, StringComparison.Ordinal);
        // A delay outside 5 to 3600 seconds falls back to 30 seconds.
        return new(
            revisionChanged,
            revisionChanged && (forceReconnect || userAllowsAutomaticReconnect),
            forceReconnect,
            reconnectDelaySeconds is >= 5 and <= 3600 ? reconnectDelaySeconds : 30);
    }
}
