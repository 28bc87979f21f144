using System.Text.Json.Serialization;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Detection state behind a private VPN transport path. The service can prove
/// an expected route or establish that no fabric path is active.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FabricState
{
    OnFabric,
    OffFabric,
    Indeterminate
}

/// <summary>
/// Same member names as FabricState but without the string converter, so System.Text.Json writes
/// these as integers by default.
/// </summary>
public enum FabricDetectionState
{
    OnFabric,
    OffFabric,
    Indeterminate
}

/// <summary>
/// The fabric detection result. Only <see cref="FabricState.OnFabric"/>
/// constitutes evidence that a managed fabric path is active. Read
/// acquisition failures and implementation faults are not proof of
/// <see cref="FabricState.OffFabric"/>.
/// </summary>
/// <param name="State">The detected state.</param>
/// <param name="MatchingRule">The matching rule when <see cref="State"/> is
/// <see cref="FabricState.OnFabric"/>; otherwise null.</param>
/// <param name="Detail">Diagnostic detail for telemetry. Not contractual.</param>
public sealed record FabricDetectionResult(
    FabricState State,
    MachineFabricDetectionRule? MatchingRule,
    string? Detail,
    FabricDetectionObservation? Observation = null)
{
    /// <summary>
    /// Only this factory sets MatchingRule, so for results built here a rule is present exactly
    /// when State is OnFabric.
    /// </summary>
    public static FabricDetectionResult OnFabric(MachineFabricDetectionRule rule) =>
        new(FabricState.OnFabric, rule, null);

    /// <summary>
    /// No rule and no detail; Observation stays null in all three factories and is set only through
    /// the primary constructor.
    /// </summary>
    public static FabricDetectionResult OffFabric() =>
        new(FabricState.OffFabric, null, null);

    /// <summary>
    /// Carries a detail but no rule, and per the record's contract must not be read as evidence of
    /// OffFabric.
    /// </summary>
    public static FabricDetectionResult Indeterminate(string detail) =>
        new(FabricState.Indeterminate, null, detail);
}

/// <summary>
/// One fabric detection as reported to the control plane: when it ran, what it concluded, the rule
/// that matched, the rules it evaluated and the addresses it saw. DeploymentId names the
/// organization whose rules were evaluated.
/// </summary>
public sealed record FabricDetectionObservation(
    DateTimeOffset ObservedAtUtc,
    string State,
    string Detail,
    Guid? MatchingRuleId,
    IReadOnlyList<Guid> EvaluatedRuleIds,
    IReadOnlyList<string> LocalAddresses,
    string? NetworkName,
    Guid? DeploymentId = null);
