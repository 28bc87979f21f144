/*
 * Holds records for a client profile's settings, a deployment's client-version policy and
 * directives aimed at a deployment, plus a helper that turns a Base64 public key into a
 * fingerprint string.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record ClientProfileInformation(
    Guid ProfileId,
    string DisplayName,
    string ExecutionScope,
    string ConnectionTrigger,
    bool AutoConnect,
    string ProvisioningState,
    string? EndpointHost,
    int? EndpointPort,
    IReadOnlyList<string> InterfaceAddresses,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> AllowedIps,
    IReadOnlyList<string> DnsSearchDomains,
    int? Mtu);

public static class RegistrationFingerprint
{
    /// <summary>
    /// Null, empty or whitespace input and text that is not valid Base64 all yield null rather than
    /// an exception; any other input has its decoded bytes hashed with SHA-256.
    /// </summary>
    public static string? FromPublicKey(string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            return null;
        }

        try
        {
            byte[] publicKeyBytes = Convert.FromBase64String(publicKey);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(publicKeyBytes);
            // The 32-byte digest becomes 64 lowercase hex characters, so every result is "SHA256:"
            // followed by 64 characters.
            return "SHA256:" + Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public sealed record ClientCompatibilityPolicy(
    string MinimumVersion = "1.3.80",
    string? MaximumVersion = null);

public sealed record OrganizationClientCompatibility(
    Guid DeploymentId,
    string OrganizationName,
    ClientCompatibilityPolicy Policy,
    DateTimeOffset ObservedAtUtc);

public sealed record ClientAuthorityDirective(
    Guid Id,
    string Action,
    Guid TargetDeploymentId,
    long ExpectedRevision,
    DateTimeOffset ExpiresAtUtc,
    ClientUpdateSchedule? Schedule = null);
