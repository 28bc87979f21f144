/*
 * Keeps each Windows user's persistent connection preference per deployment in a JSON file under
 * the state directory, keyed by the SID and deployment pair, with a chosen profile and a paused
 * flag. Every change re-reads and validates the file, builds a new list and writes it back inside
 * one lock. Status text lives only in memory and is not saved to the file.
 */
namespace Drive.Vpn.Windows.Service;

using Drive.Vpn.Windows.Contracts;
using System.Text.Json;

public sealed record PersistentConnectionIntent(string WindowsSid, Guid DeploymentId, Guid ProfileId, bool Paused = false);

public sealed class PersistentConnectionStore(string stateDirectory)
{
    private string StateDirectory { get; } = stateDirectory;
    private readonly object sync = new();
    /// <summary>
    /// Status text per SID and deployment pair; it is lost on restart.
    /// </summary>
    private readonly Dictionary<(string Sid, Guid Deployment), string> statuses = new();
    private string PathName => Path.Combine(StateDirectory, "persistent-connections.json");
    public IReadOnlyList<PersistentConnectionIntent> Read()
    {
        lock (sync)
        {
            // A null read is treated as no saved preferences and yields an empty list.
            var raw = DurableEnrollmentFile.Read(PathName);
            var connections = raw is null
                ? Array.Empty<PersistentConnectionIntent>()
                : JsonSerializer.Deserialize<State>(raw)?.Connections ?? throw new InvalidDataException("Invalid persistent connection preferences.");
            // Rejects the whole file if it has more than 100 entries, a blank SID, an empty GUID,
            // or two entries for the same SID and deployment pair.
            if (connections.Count > 100 || connections.Any(item => string.IsNullOrWhiteSpace(item.WindowsSid) || item.DeploymentId == Guid.Empty || item.ProfileId == Guid.Empty) || connections.Select(item => (item.WindowsSid, item.DeploymentId)).Distinct().Count() != connections.Count)
            {
                throw new InvalidDataException("Invalid persistent connection preferences.");
            }
            return connections;
        }
    }

    public PersistentConnectionIntent? Find(string sid, Guid deployment)
        => Read().SingleOrDefault(item => item.WindowsSid == sid && item.DeploymentId == deployment);

    public void Set(string sid, Guid deployment, Guid profile, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(sid) || deployment == Guid.Empty || profile == Guid.Empty)
        {
            throw new ArgumentException("A Windows user, organization and profile are required.");
        }
        // The lock is reentrant, so the nested Read call can take it again on the same thread.
        lock (sync)
        {
            // Drops any existing entry for the pair, so passing enabled false deletes the
            // preference.
            var items = Read().Where(item => item.WindowsSid != sid || item.DeploymentId != deployment).ToList();
            if (enabled)
            {
                items.Add(new(sid, deployment, profile, false));
            }
            if (items.Count > 100)
            {
                throw new InvalidOperationException("Too many persistent connection preferences.");
            }
            Save(items);
            // A new or removed preference starts over at the default status.
            statuses.Remove((sid, deployment));
        }
    }

    public void Pause(string? sid = null, Guid? deployment = null)
    {
        lock (sync)
        {
            var current = Read();
            // A null filter matches every entry, so Pause() with no arguments pauses all of them.
            var next = current.Select(item => (sid is null || item.WindowsSid == sid) && (deployment is null || item.DeploymentId == deployment)
                ? item with { Paused = true }
                : item).ToList();
            // Records compare by value, so an unchanged list skips the write.
            if (!current.SequenceEqual(next))
            {
                Save(next);
            }
        }
    }

    public void ManualConnected(string sid, Guid deployment, Guid profile)
    {
        lock (sync)
        {
            var current = Read();
            var next = current.Select(item => item.WindowsSid != sid || item.DeploymentId != deployment
                ? item
                : item with { Paused = item.ProfileId != profile }).ToList();
            if (!current.SequenceEqual(next))
            {
                Save(next);
            }
        }
    }

    public string Status(PersistentConnectionIntent intent)
    {
        lock (sync)
        {
            // A paused entry always reports paused, whatever status was stored.
            return intent.Paused
                ? "Paused; connect manually to resume"
                : statuses.GetValueOrDefault((intent.WindowsSid, intent.DeploymentId), "Waiting for current authorization");
        }
    }

    public void SetStatus(PersistentConnectionIntent intent, string status)
    {
        lock (sync)
        {
            statuses[(intent.WindowsSid, intent.DeploymentId)] = status;
        }
    }

    private void Save(IReadOnlyList<PersistentConnectionIntent> entries)
        => DurableEnrollmentFile.Write(PathName, JsonSerializer.Serialize(new State(entries)));

    private sealed record State(IReadOnlyList<PersistentConnectionIntent> Connections);
}
