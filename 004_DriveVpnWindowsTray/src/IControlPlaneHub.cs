namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// The control-plane hub methods the client invokes by name, with their argument and result types.
/// </summary>
internal interface IControlPlaneHub
{
    Task<IndividualCredentialAuthorizationResult> GetRetainedCredentialAuthorization(Guid profileId);

    Task<IndividualCredentialAuthorizationResult> AuthorizeIndividualCredentialUser(IndividualCredentialAuthorizationRequest request);

    Task<IndividualCredentialAuthorizationResult> ChangeIndividualCredentialPassword(IndividualCredentialPasswordChangeRequest request);

    Task<IndividualCredentialAuthorizationResult> GetIndividualCredentialMfaApprovalStatus(IndividualCredentialMfaStatusRequest request);

    Task<IndividualCredentialAuthorizationResult> VerifyIndividualCredentialMfa(IndividualCredentialMfaVerificationRequest request);

    Task RefreshMachineSession();
}
