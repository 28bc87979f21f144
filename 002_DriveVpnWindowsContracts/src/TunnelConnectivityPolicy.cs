/*
 * Decides whether a tunnel counts as verified by requiring a local runtime flag, a recent matching
 * server report and a recent handshake.
 */
namespace Drive.Vpn.Windows.Contracts;

public static class TunnelConnectivityPolicy
{
    /// <summary>
    /// Handshakes older than three minutes before now stop counting as fresh.
    /// </summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromMinutes(3);

    public static bool HasFreshHandshake(
        DateTimeOffset? handshake,
        DateTimeOffset now)
    {
        // A future timestamp fails, so a skewed clock cannot make a handshake look fresh; exactly
        // three minutes old still passes.
        return handshake is not null &&
            handshake.Value <= now &&
            handshake.Value >= now - Freshness;
    }

    public static bool IsVerified(
        Guid? activeProfileId,
        bool runtimeVerified,
        ServerConnectionStatus? server,
        DateTimeOffset now)
    {
        // The server report must be connected, name the same profile and be at most 30 seconds
        // old; a null activeProfileId fails outright.
        return activeProfileId is not null &&
            runtimeVerified &&
            server?.IsConnected == true &&
            server.ActiveProfileId == activeProfileId &&
            server.ObservedAtUtc <= now &&
            now - server.ObservedAtUtc <= TimeSpan.FromSeconds(30) &&
            HasFreshHandshake(server.LastHandshakeAtUtc, now);
    }
}

public sealed record ServerConnectionStatus(
    bool IsConnected,
    Guid? ActiveProfileId,
    DateTimeOffset? LastHandshakeAtUtc,
    DateTimeOffset ObservedAtUtc);
