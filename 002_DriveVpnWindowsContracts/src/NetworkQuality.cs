/*
 * Describes network quality probes: an observation holds targets, and each target holds
 * timestamped samples. Each target's statistics are worked out from its samples by
 * NetworkQualityAnalysis.Calculate whenever they are read.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record NetworkQualitySample(
    DateTimeOffset AtUtc,
    double? RoundTripMilliseconds,
    string Result);

public sealed record NetworkQualityStatistics(
    int Sent,
    int Received,
    double LossPercent,
    double? MinimumMilliseconds,
    double? AverageMilliseconds,
    double? MaximumMilliseconds,
    double? P95Milliseconds,
    double? JitterMilliseconds);

public sealed record NetworkQualityTarget(
    string Name,
    string Address,
    IReadOnlyList<NetworkQualitySample> Samples)
{
    /// <summary>
    /// Left out of JSON because the value is derived, and it is recomputed on every access.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NetworkQualityStatistics Statistics => NetworkQualityAnalysis.Calculate(Samples);
}

public sealed record NetworkQualityObservation(
    DateTimeOffset ObservedAtUtc,
    Guid? DeploymentId,
    Guid? ActiveProfileId,
    string Method,
    IReadOnlyList<NetworkQualityTarget> Targets);

public static class NetworkQualityAnalysis
{
    public static NetworkQualityStatistics Calculate(IReadOnlyList<NetworkQualitySample> samples)
    {
        // Counts only samples whose Result is exactly "Success" with a finite, non-negative time,
        // sorted so the minimum comes first and the maximum last.
        var successful = samples
            .Where(sample => sample.Result == "Success"
                             && sample.RoundTripMilliseconds is { } value
                             && double.IsFinite(value) && value >= 0)
            .Select(sample => sample.RoundTripMilliseconds!.Value)
            .Order().ToArray();
        var consecutive = new List<double>();
        // Jitter uses only adjacent pairs where both samples are valid successes, so a failure
        // between two successes breaks the pair.
        for (var index = 1; index < samples.Count; index++)
        {
            if (samples[index - 1] is { Result: "Success", RoundTripMilliseconds: { } previous } && samples[index] is { Result: "Success", RoundTripMilliseconds: { } current } && double.IsFinite(previous) && double.IsFinite(current) && previous >= 0 && current >= 0)
                consecutive.Add(Math.Abs(current - previous));
        }
        // Loss counts every sample left out above. P95 is nearest-rank: 20 successes give index
        // ceil(19)-1 = 18. An empty list gives zero loss and null times.
        return new NetworkQualityStatistics(samples.Count, successful.Length, samples.Count == 0 ? 0 : 100d * (samples.Count - successful.Length) / samples.Count, successful.Length == 0 ? null : successful[0], successful.Length == 0 ? null : successful.Average(), successful.Length == 0 ? null : successful[^1], successful.Length == 0 ? null : successful[(int)Math.Ceiling(successful.Length * .95) - 1], consecutive.Count == 0 ? null : consecutive.Average());
    }
}
