/*
 * Carries whether a profile update exists and how reconnecting to it should proceed.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record ProfileUpdateReconnectDecision(
    bool HasUpdate,
    bool ReconnectAutomatically,
    bool IsForced,
    int DelaySeconds);
