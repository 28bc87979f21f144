/*
 * Defines immutable records passed around interactive sign-in: Entra token authorization,
 * email-and-password identity, sign-out outcome and credential prompting. Only the authorization
 * result has behaviour.
 */
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;
internal sealed record MicrosoftEntraAuthorizationRequest(
    Guid? ProfileId,
    string WindowsSecurityIdentifier,
    string IdToken,
    bool CompletedInteractiveSignIn = false);

internal sealed record IndividualCredentialIdentityRequest(
    string WindowsSecurityIdentifier,
    string EmailAddress,
    string Password);

internal sealed record ClientIdentitySignOutResult(
    bool Succeeded,
    string Message);

internal sealed record MicrosoftEntraAuthorizationResult(
    bool Succeeded,
    string Message,
    bool RequiresInteractiveSignIn = false,
    string? FailureCode = null)
{
    /// <summary>
    /// Yields null while interactive sign-in is still required, so no capacity result is built
    /// then; otherwise hands Succeeded and FailureCode to ClientOperationResult.CapacityFailure.
    /// </summary>
    internal ClientOperationResult? CapacityFailure() =>
        RequiresInteractiveSignIn
            ? null
            : ClientOperationResult.CapacityFailure(Succeeded, FailureCode);
}

internal sealed record IndividualCredentialInput(
    string EmailAddress,
    string Password);

internal sealed record IndividualCredentialPromptRequest(
    Guid? DeploymentId,
    string? OrganizationName,
    string? ServerAddress,
    string? RememberedEmailAddress);
