/*
 * Stores the latest client-update progress record as JSON in the machine state directory and keeps
 * an in-memory copy behind a lock. On construction it loads the file. A record left at
 * "Installing" means the service restarted during an update, and it is rewritten as "Reconnecting"
 * or "Failed" depending on whether the running version reached the target.
 */
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
namespace Drive.Vpn.Windows.Service;

public sealed class ClientUpdateActivityStore
{
    private readonly string path;
    private ClientUpdateActivity? activity;
    private readonly object gate = new();

    public ClientUpdateActivityStore(MachineWireGuardKeyStore keys)
    {
        path = Path.Combine(keys.StateDirectory, "client-update-activity.json");
        try
        {
            if (File.Exists(path))
                activity = JsonSerializer.Deserialize<ClientUpdateActivity>(File.ReadAllText(path));
            // For example, service 2.1.0 with target 2.0.5 gives Reconnecting. If either version
            // fails to parse, the result is Failed.
            if (activity is { Stage: "Installing" } interrupted)
            {
                var successfullyReplaced =
                    ClientUpdateGovernanceState.TryVersion(WindowsProductVersion.For<ClientUpdateActivityStore>(), out var serviceVersion) &&
                    ClientUpdateGovernanceState.TryVersion(interrupted.TargetVersion, out var targetVersion) &&
                    serviceVersion >= targetVersion;
                // If this write throws an IOException, the catch below leaves the loaded
                // "Installing" record in memory.
                Set(interrupted with
                {
                    Stage = successfullyReplaced ? "Reconnecting" : "Failed",
                    Message = successfullyReplaced
                        ? "Updated service started; restoring previously active, authorized connections."
                        : "The service restarted without reaching the requested version. Review the installer log.",
                    ObservedAtUtc = DateTimeOffset.UtcNow
                });
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // Client-update activity is progress telemetry only; a corrupt local
            // file cannot authorize an upgrade or change tunnel decisions.
        }
    }

    public ClientUpdateActivity? Get()
    {
        // Reads take the same lock as Set, so they never see a value whose file write is still in
        // progress.
        lock (gate)
            return activity;
    }

    public void Set(ClientUpdateActivity value)
    {
        lock (gate)
        {
            // The file is written before the field is assigned, so a failed write leaves the
            // previous in-memory value unchanged.
            DurableEnrollmentFile.Write(path, JsonSerializer.Serialize(value));
            activity = value;
        }
    }
}
