/*
 * Immutable record of one security check's outcome on a machine; Detail is optional and defaults
 * to null.
 */
using System;

namespace Drive.Vpn.Windows.Contracts
{
    public sealed record MachinePostureCheckEvidence(
        Guid SecurityCheckId,
        string ConfigurationFingerprint,
        bool Passed,
        DateTimeOffset ObservedAtUtc,
        string CollectorVersion,
        string? Detail = null);
}
