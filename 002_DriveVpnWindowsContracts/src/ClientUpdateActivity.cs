namespace Drive.Vpn.Windows.Contracts;

/// <summary>Serializable update-client state shown to technical users.</summary>
public sealed record ClientUpdateActivity(
    Guid IssuerDeploymentId,
    string TargetVersion,
    string Stage,
    string Message,
    DateTimeOffset ObservedAtUtc,
    int? Percent = null);
