/*
 * Defines four named outcomes for a tunnel network recovery attempt.
 */
namespace Drive.Vpn.Windows.Service;

public enum TunnelNetworkRecoveryResult
{
    Inactive,
    Healthy,
    Repaired,
    Exhausted,
}
