/*
 * Defines the immutable records exchanged during an individual-credential sign-in: the requests
 * for authorization, password change and MFA checks, the authorization result, and the data passed
 * to and returned from an MFA prompt. The result record turns itself into a capacity outcome only
 * when no MFA or password-change step is pending.
 */
using System.Security.Principal;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

internal sealed record IndividualCredentialAuthorizationRequest(
    Guid ProfileId,
    string WindowsSecurityIdentifier,
    string EmailAddress,
    string Password);

internal sealed record IndividualCredentialPasswordChangeRequest(
    Guid? ProfileId,
    string WindowsSecurityIdentifier,
    string EmailAddress,
    string CurrentPassword,
    string NewPassword);

internal sealed record IndividualCredentialMfaVerificationRequest(
    Guid ChallengeId,
    string WindowsSecurityIdentifier,
    string Code);

internal sealed record IndividualCredentialMfaStatusRequest(
    Guid ChallengeId,
    string WindowsSecurityIdentifier);

/// <summary>
/// The optional parameters let a plain success or failure be built from Succeeded and Message
/// alone.
/// </summary>
internal sealed record IndividualCredentialAuthorizationResult(
    bool Succeeded,
    string Message,
    bool RequiresMfa = false,
    Guid? ChallengeId = null,
    bool RequiresPasswordChange = false,
    string? FailureCode = null)
{
    /// <summary>
    /// A null return means there is no capacity outcome to report; for example, RequiresMfa true
    /// gives null even when FailureCode is set.
    /// </summary>
    internal ClientOperationResult? CapacityFailure()
    {
        // Connection capacity only applies when no individual-credential challenge gates the login.
        return RequiresPasswordChange || RequiresMfa
            ? null
            : ClientOperationResult.CapacityFailure(Succeeded, FailureCode);
    }
}

/// <summary>
/// IsApprovedWithEmailLinkAsync may be null; when it is set, awaiting it reports whether the
/// challenge was approved through an email link.
/// </summary>
internal sealed record IndividualCredentialMfaPromptRequest(
    string? OrganizationName,
    string Message,
    Func<Task<bool>>? IsApprovedWithEmailLinkAsync);

/// <summary>
/// ApprovedWithEmailLink defaults to false, so a response built from Code alone stands for a typed
/// code.
/// </summary>
internal sealed record IndividualCredentialMfaPromptResponse(
    string Code,
    bool ApprovedWithEmailLink = false);

/// <summary>
/// Built in code with no App.xaml, so the build generates no Main; Program.Main creates and runs it.
/// </summary>
internal sealed class App : System.Windows.Application;
