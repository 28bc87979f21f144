/*
 * Exercises the service's on-disk state through its public calls, with each test working in a
 * fresh temporary directory. The durable file tests cover three cases: a write that keeps a backup
 * copy, a read that falls back to that copy, and a canceled write that leaves nothing behind. The
 * persistent connection tests build stores over that same directory, so a second store sees what
 * the first one wrote. The fabric status and posture setting tests touch no files and check only
 * derived text and fallback values.
 */
using Drive.Vpn.Windows.Contracts;
using Drive.Vpn.Windows.Service;

namespace Drive.Vpn.Windows.Tests;

/// <summary>
/// The service's durable state file, the persistent connection choices kept in it, the fabric
/// status that the service reports, and its posture check settings.
/// </summary>
public sealed class ServiceStateFilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory and no
    /// state files are shared.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("drivevpn-service-").FullName;

    /// <summary>
    /// The recursive delete removes whatever state, backup or connection files a test left.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, recursive: true);

    private string PathOf(string name) => Path.Combine(directory, name);

    [Fact]
    public void DurableWriteReplacesTheFileAndKeepsThePreviousTextAsBackup()
    {
        var path = PathOf("state.json");
        // A path that was never written reads as null instead of throwing.
        Assert.Null(DurableEnrollmentFile.Read(path));

        DurableEnrollmentFile.Write(path, "first");
        DurableEnrollmentFile.Write(path, "second");

        Assert.Equal("second", DurableEnrollmentFile.Read(path));
        // The backup holds the text the second write replaced, so after writing first and then
        // second, the .bak file holds first.
        Assert.Equal("first", File.ReadAllText(path + ".bak"));
        // Exactly two files remain, the state file and its backup, so neither write left a
        // temporary file.
        Assert.Equal(2, Directory.GetFiles(directory).Length);
    }

    [Fact]
    public void DurableReadFallsBackToTheBackupUnlessTheStateWasDeleted()
    {
        var path = PathOf("state.json");
        DurableEnrollmentFile.Write(path, "first");
        DurableEnrollmentFile.Write(path, "second");
        // Deleting only the main file leaves the backup, which still holds first.
        File.Delete(path);

        Assert.Equal("first", DurableEnrollmentFile.Read(path));

        // Deleting through DurableEnrollmentFile stops the fallback, so Read returns null even
        // though a backup was written earlier.
        DurableEnrollmentFile.Delete(path);
        Assert.Null(DurableEnrollmentFile.Read(path));
    }

    [Fact]
    public void CanceledDurableWriteLeavesTheOldTextAndNoTemporaryFile()
    {
        var path = PathOf("state.json");
        DurableEnrollmentFile.Write(path, "kept");

        // An already-canceled token makes Write throw before the new text replaces the old.
        Assert.Throws<OperationCanceledException>(
            () => DurableEnrollmentFile.Write(path, "dropped", new CancellationToken(canceled: true)));

        Assert.Equal("kept", DurableEnrollmentFile.Read(path));
        // Only the main path remains, since the single earlier write had nothing to back up and
        // the canceled one left no temporary file.
        Assert.Equal([path], Directory.GetFiles(directory));
    }

    [Fact]
    public void PersistentConnectionSurvivesAReloadAndDisablingRemovesIt()
    {
        var deployment = Guid.NewGuid();
        var profile = Guid.NewGuid();
        new PersistentConnectionStore(directory).Set("S-1-5-21-1", deployment, profile, enabled: true);

        // A second store over the same directory reads the choice from disk, so Set has already
        // persisted it.
        var reloaded = new PersistentConnectionStore(directory);
        Assert.Equal(new PersistentConnectionIntent("S-1-5-21-1", deployment, profile), reloaded.Find("S-1-5-21-1", deployment));
        // Lookup needs both the SID and the deployment to match, so a different SID finds nothing.
        Assert.Null(reloaded.Find("S-1-5-21-2", deployment));

        // Disabling removes the entry outright, which leaves Read empty.
        reloaded.Set("S-1-5-21-1", deployment, profile, enabled: false);
        Assert.Empty(reloaded.Read());
    }

    [Fact]
    public void PauseMatchesItsFiltersAndOnlyTheSameProfileResumes()
    {
        var store = new PersistentConnectionStore(directory);
        var deployment = Guid.NewGuid();
        var profile = Guid.NewGuid();
        store.Set("S-1", deployment, profile, enabled: true);
        store.Set("S-2", deployment, profile, enabled: true);

        // Given a sid filter, Pause marks only that SID's entry.
        store.Pause(sid: "S-1");
        Assert.True(store.Find("S-1", deployment)!.Paused);
        Assert.False(store.Find("S-2", deployment)!.Paused);
        Assert.Equal("Paused; connect manually to resume", store.Status(store.Find("S-1", deployment)!));

        // A manual connect with a different profile leaves the pause in place; only the stored
        // profile clears it.
        store.ManualConnected("S-1", deployment, Guid.NewGuid());
        Assert.True(store.Find("S-1", deployment)!.Paused);
        store.ManualConnected("S-1", deployment, profile);
        Assert.False(store.Find("S-1", deployment)!.Paused);

        // With no filter, Pause marks every stored choice.
        store.Pause();
        Assert.All(store.Read(), item => Assert.True(item.Paused));
        // A new choice starts unpaused and drops the old status text.
        var intent = store.Find("S-2", deployment)!;
        store.SetStatus(intent, "Connected");
        store.Set("S-2", deployment, profile, enabled: true);
        Assert.Equal("Waiting for current authorization", store.Status(store.Find("S-2", deployment)!));
    }

    [Fact]
    public void PersistentConnectionsRejectInvalidInputAndInvalidFiles()
    {
        var store = new PersistentConnectionStore(directory);
        // A blank SID and an empty profile id are both rejected as arguments.
        Assert.Throws<ArgumentException>(() => store.Set(" ", Guid.NewGuid(), Guid.NewGuid(), enabled: true));
        Assert.Throws<ArgumentException>(() => store.Set("S-1", Guid.NewGuid(), Guid.Empty, enabled: true));

        var deployment = Guid.NewGuid();
        // The $$ raw string interpolates with double braces, so single braces stay as literal
        // JSON.
        var duplicate = $$"""{"WindowsSid":"S-1","DeploymentId":"{{deployment}}","ProfileId":"{{Guid.NewGuid()}}","Paused":false}""";
        // Two identical entries for the same SID and deployment make the file invalid when read.
        File.WriteAllText(PathOf("persistent-connections.json"), $$"""{"Connections":[{{duplicate}},{{duplicate}}]}""");
        Assert.Throws<InvalidDataException>(() => store.Read());
        // A JSON null root counts as invalid data, not as an empty list.
        File.WriteAllText(PathOf("persistent-connections.json"), "null");
        Assert.Throws<InvalidDataException>(() => store.Read());
    }

    [Fact]
    public void PersistentConnectionsRefuseMoreThanOneHundredChoices()
    {
        var store = new PersistentConnectionStore(directory);
        var deployment = Guid.NewGuid();
        // Fills the store with one hundred distinct SIDs under one deployment.
        for (var index = 0; index < 100; index++)
        {
            store.Set($"S-{index}", deployment, Guid.NewGuid(), enabled: true);
        }

        // The hundred-and-first choice throws, and the count stays at 100, so the refused Set
        // stored nothing.
        Assert.Throws<InvalidOperationException>(() => store.Set("S-100", deployment, Guid.NewGuid(), enabled: true));
        Assert.Equal(100, store.Read().Count);
    }

    [Fact]
    public void FabricStatusDetailFollowsTheDetectedState()
    {
        // A new status starts Indeterminate before any detection result arrives.
        var status = new MachineFabricStatus();
        Assert.Equal(FabricState.Indeterminate, status.State);
        var rule = new MachineFabricDetectionRule(Guid.NewGuid(), "Head office", "Tcp", "127.0.0.1", 443, true);
        var deployment = Guid.NewGuid();

        // Detail is built from the matching rule's name, and the observation records the rule id
        // and the deployment passed in.
        status.Update(FabricDetectionResult.OnFabric(rule), deployment);
        Assert.Equal("Trusted fabric: Head office", status.Detail);
        Assert.Equal("OnFabric", status.Observation!.State);
        Assert.Equal(rule.RuleId, status.Observation.MatchingRuleId);
        Assert.Equal(deployment, status.Observation.DeploymentId);

        // Updating without a deployment leaves the observation's DeploymentId null.
        status.Update(FabricDetectionResult.OffFabric());
        Assert.Equal("No trusted fabric rule matched.", status.Detail);
        Assert.Null(status.Observation!.DeploymentId);

        // An indeterminate result's message becomes the detail text unchanged.
        status.Update(FabricDetectionResult.Indeterminate("No network."));
        Assert.Equal("No network.", status.Detail);
    }

    [Fact]
    public void PostureSettingThatIsNotANumberUsesTheFallback()
    {
        // The value is the string "7", not a JSON number.
        using var document = System.Text.Json.JsonDocument.Parse("""{"maximumPatchAgeDays":"7"}""");
        // Even though 7 lies inside the 1 to 365 range, a string value yields the fallback of 30.
        Assert.Equal(30, MachinePostureCollector.OptionalInteger(document.RootElement, "maximumPatchAgeDays", 30, 1, 365));
    }
}
