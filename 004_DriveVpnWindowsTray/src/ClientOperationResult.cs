/*
 * Describes the outcome of a client operation as a success flag and a message, optionally tagged
 * with a reason code and the off-fabric rule that matched. Static factories build the common
 * shapes so callers don't set the optional fields by hand.
 */
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientOperationResult(
    bool Succeeded,
    string Message,
    string? ReasonCode = null,
    OffFabricRuleMatch? OffFabricRule = null)
{
    public static ClientOperationResult Success(string message) => new(true, message);

    public static ClientOperationResult Failure(string message) => new(false, message);

    internal static ClientOperationResult? CapacityFailure(bool succeeded, string? code)
    {
        var message = VpnCapacityNotice.Message(succeeded, code);
        // A null notice message yields null rather than a result. Any non-null message becomes a
        // failure carrying the code, even when succeeded is true.
        return message is null ? null : new ClientOperationResult(false, message, code);
    }

    public static ClientOperationResult OffFabricBlocked(string message, ClientOffFabricDetectionRule rule)
    {
        // Copies the rule's identifying fields into the result under the fixed reason code
        // OffFabricRuleMatched.
        return new ClientOperationResult(
            false,
            message,
            "OffFabricRuleMatched",
            new OffFabricRuleMatch(rule.RuleId, rule.DisplayName, rule.RuleType, rule.Target, rule.Port));
    }
}
