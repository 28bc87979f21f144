using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineFabricStatus
{
    public FabricState State { get; private set; } = FabricState.Indeterminate;
    public string Detail { get; private set; } = "Fabric detection has not completed.";
    public FabricDetectionObservation? Observation { get; private set; }

    public void Update(FabricDetectionResult result, Guid? deploymentId = null)
    {
        State = result.State;
        // Detail is rebuilt from the state, and result.Detail is used only for states other than
        // OnFabric and OffFabric.
        Detail = result.State switch
        {
            FabricState.OnFabric => result.MatchingRule is null ? "A trusted fabric rule matched." : $"Trusted fabric: {result.MatchingRule.DisplayName}",
            FabricState.OffFabric => "No trusted fabric rule matched.",
            _ => result.Detail ?? "The network location could not be determined.",
        };
        // When the result has no observation, one is built from the current time and the values
        // just computed.
        var observation = result.Observation ?? new FabricDetectionObservation(
            DateTimeOffset.UtcNow,
            State.ToString(),
            Detail,
            result.MatchingRule?.RuleId,
            [],
            [],
            null);
        // The deployment id is always replaced, even with null.
        Observation = observation with { DeploymentId = deploymentId };
    }
}
