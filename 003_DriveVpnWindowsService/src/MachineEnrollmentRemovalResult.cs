/*
 * Immutable data record reporting whether an enrollment was removed, plus the removed and active
 * deployment ids.
 */
namespace Drive.Vpn.Windows.Service;

public sealed record MachineEnrollmentRemovalResult(
    bool Removed,
    Guid? RemovedDeploymentId,
    Guid? ActiveDeploymentId);
