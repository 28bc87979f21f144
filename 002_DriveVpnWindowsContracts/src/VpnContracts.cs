using System;
using System.Linq;
using System.Text.Json;

namespace Drive.Vpn.Windows.Contracts;

public static class MachineControlProtocol
{
    /// <summary>
    /// This must match the last section appended. A new version has to add its section after
    /// SHARED-UPDATE.
    /// </summary>
    public const int CurrentVersion = 8;
    public const string UnknownRegistrationError = "This machine registration is unknown to the control plane.";

    public static string CreateSigningPayload(MachineControlCheckInRequest request)
    {
        // Peer rows are sorted by profile id and then by ordinal key, so the same key set always
        // gives the same text whatever the input order. An empty list leaves an empty line.
        string peerSection = string.Join(
            '\n',
            request.WireGuardPublicKeys
                .OrderBy(static item => item.ProfileId)
                .ThenBy(static item => item.PublicKey, StringComparer.Ordinal)
                .Select(static item => $"{item.ProfileId:D}:{item.PublicKey}"));
        // Posture rows go in as Base64 JSON so that newlines inside Detail cannot split the
        // newline-separated payload. The anonymous type fixes the JSON field order, and null
        // evidence signs as an empty JSON array.
        string postureSection = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            (request.PostureEvidence ?? Array.Empty<MachinePostureCheckEvidence>())
            .OrderBy(static item => item.SecurityCheckId)
            .Select(static item => new
            {
                item.SecurityCheckId,
                item.ConfigurationFingerprint,
                item.Passed,
                item.ObservedAtUtc,
                item.CollectorVersion,
                item.Detail
            })));
        string head = $"DRIVE-VPN-MACHINE-CHECK-IN\n{request.DeviceIdentifier}\n{request.TimestampUnixSeconds}\n{request.Nonce}\n{request.ManagementPublicKey}\n{peerSection}\nPOSTURE-EVIDENCE\n{postureSection}";
        // Each later protocol only appends sections, so a version's payload is always a prefix of
        // every higher version's payload. Versions 1, 0 and below sign just this head.
        if (request.ProtocolVersion < 2) return head;

        // Field-order contract for protocol 2:
        // DRIVE-VPN-MACHINE-CHECK-IN, device identifier, timestamp, nonce,
        // management public key, WireGuard peer rows, posture rows, CLIENT-CAPABILITIES,
        // protocol version, client version, sorted capabilities.
        string capabilities = string.Join(
            '\n',
            (request.Capabilities ?? Array.Empty<string>())
                .Where(static capability => !string.IsNullOrWhiteSpace(capability))
                .Select(static capability => capability.Trim())
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal));

        // WINDOWS-SESSIONS follows the capabilities as Base64 JSON of the
        // sessions, ordered by session id and then by principal name.
        var sessions = (request.UserSessions ?? Array.Empty<MachineUserSessionReport>())
            .OrderBy(static session => session.SessionId)
            .ThenBy(static session => session.PrincipalName, StringComparer.OrdinalIgnoreCase)
            .Select(static session => new
            {
                session.PrincipalName,
                session.SecurityIdentifier,
                session.SessionId,
                session.SessionState,
                session.IsForeground
            });
        // Sessions are ordered by id and then by case-insensitive principal name. Null sessions
        // sign as an empty JSON array.
        string sessionsBase64 = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(sessions));
        // The version number is signed, so changing it alters the payload. Capabilities were
        // trimmed, deduplicated and sorted ordinally: [" b", "a", "b", ""] signs as "a\nb".
        string withSessions = $"{head}\nCLIENT-CAPABILITIES\n{request.ProtocolVersion}\n{request.ClientVersion}\n{capabilities}\nWINDOWS-SESSIONS\n{sessionsBase64}";
        // A null bootstrap token signs the same as an empty one.
        string withBootstrap = request.ProtocolVersion < 3
            ? withSessions
            : withSessions + "\nMACHINE-BOOTSTRAP\n" + (request.BootstrapToken ?? string.Empty);

        // Protocol 4 appends the inventory section AFTER the bootstrap token and
        // BEFORE any enrollment section, preserving byte equality of every
        // signature produced by protocols 2 and 3.
        string withInventory = request.ProtocolVersion < 4
            ? withBootstrap
            : withBootstrap + "\nMACHINE-INVENTORY\n" + Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(request.Inventory));

        // Protocol 5 appends the declared enrollment count after the inventory.
        string withEnrollments = request.ProtocolVersion >= 5
            ? withInventory + "\nMACHINE-ENROLLMENTS\n"
                + request.EnrollmentCount?.ToString() ?? string.Empty
            : withInventory;

        // Protocol 6 appends the host name as its own section; earlier
        // protocols omit it, so their signatures stay byte-identical.
        string withHostName = request.ProtocolVersion < 6
            ? withEnrollments
            : withEnrollments + "\nHOST-NAME\n" + request.HostName;

        // Protocol 7 appends the client-update governance report as Base64 JSON;
        // earlier protocols append nothing and keep their signatures.
        string withUpdateGovernance = request.ProtocolVersion < 7
            ? withHostName
            : withHostName + "\nUPDATE-GOVERNANCE\n" + Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(request.UpdateGovernance));

        // Protocol 8 appends the shared update report as the last section so
        // every earlier version keeps its signature byte-for-byte.
        if (request.ProtocolVersion >= 8)
        {
            // A null SharedUpdate, like a null Inventory or UpdateGovernance above, serialises as
            // the JSON text null.
            withUpdateGovernance += "\nSHARED-UPDATE\n"
                + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request.SharedUpdate));
        }
        return withUpdateGovernance;
    }

    /// <summary>
    /// Canonical signing payload for a machine user-session proof.
    /// </summary>
    public static string CreateUserSessionSigningPayload(
        MachineUserSessionProof proof)
    {
        // The server address is signed, so a proof made for one server does not match the text
        // built for another.
        return $"DRIVE-VPN-MACHINE-USER-SESSION\n{proof.ServerAddress}\n{proof.DeviceIdentifier}\n"
            + $"{proof.TimestampUnixSeconds}\n{proof.Nonce}\n{proof.ManagementPublicKey}\n"
            + proof.WindowsSecurityIdentifier;
    }

    /// <summary>
    /// Canonical signing payload for an enrollment removal.
    /// </summary>
    public static string CreateEnrollmentRemovalSigningPayload(
        MachineEnrollmentRemovalRequest request)
    {
        // The "D" format writes the deployment id as 36 hyphenated characters without braces.
        return "DRIVE-VPN-MACHINE-ENROLLMENT-REMOVAL\n"
            + $"{request.DeploymentId:D}\n{request.DeviceIdentifier}\n"
            + $"{request.TimestampUnixSeconds}\n{request.Nonce}\n"
            + request.ManagementPublicKey;
    }

    /// <summary>
    /// These values are signed as written, so renaming one changes the check-in payload.
    /// </summary>
    public static class Capabilities
    {
        public const string MachineIdentityPromotion = "machine-identity-promotion";
        public const string MachineProfileControl = "machine-profile-control";
        public const string ForegroundSessionReporting = "foreground-session-reporting";
        public const string AuthoritativeProfileCatalog = "authoritative-profile-catalog";
        public const string EffectiveProfileAuthorization = "effective-profile-authorization";
    }
}

/// <summary>
/// Signature is the only field left out of the signed text.
/// </summary>
public sealed record MachineEnrollmentRemovalRequest(
    Guid DeploymentId,
    string DeviceIdentifier,
    long TimestampUnixSeconds,
    string Nonce,
    string ManagementPublicKey,
    string Signature);

public sealed record MachineEnrollmentRemovalAcknowledgment(
    bool Succeeded,
    string Message);

public sealed record MachineUserSessionProof(
    string ServerAddress,
    string DeviceIdentifier,
    long TimestampUnixSeconds,
    string Nonce,
    string ManagementPublicKey,
    string WindowsSecurityIdentifier,
    string Signature);
