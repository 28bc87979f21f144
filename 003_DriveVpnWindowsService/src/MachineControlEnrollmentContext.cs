/*
 * Immutable data record for one machine enrollment's identifiers, server, deployment signing key
 * and active flag.
 */
namespace Drive.Vpn.Windows.Service;

public sealed record MachineControlEnrollmentContext(
    Guid EnrollmentId,
    Guid? DeploymentId,
    string ServerAddress,
    string DeploymentSigningPublicKey,
    bool IsActive);
