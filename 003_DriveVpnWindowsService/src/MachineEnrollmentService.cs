using System.Net.Http.Json;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Machine-first enrollment from an invitation. EnrollAsync verifies the deployment and has the
/// organization accept the invitation; MachineEnrollmentWorker then completes the staged
/// enrollment into the identity store, and the next check-in binds it.
/// </summary>
public sealed class MachineEnrollmentService(
    MachineManagementIdentityStore identityStore,
    DeploymentIdentityContinuityVerifier identityVerifier,
    MachineControlWakeSignal wakeSignal)
{
    private static readonly HttpClient EnrollmentHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly object sync = new();
    private StagedEnrollment? pending;

    public bool HasPendingEnrollment
    {
        get
        {
            lock (sync)
            {
                return pending is not null;
            }
        }
    }

    public async Task<TunnelServiceResponse> EnrollAsync(
        MachineEnrollmentConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // The same rule as the tray's invitation parsing: HTTPS, or HTTP only for loopback.
        if (!Uri.TryCreate(configuration.ServerAddress, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) ||
            string.IsNullOrWhiteSpace(configuration.InvitationCode))
        {
            return new(false, "The invitation must contain HTTPS, or loopback HTTP for local development.");
        }
        var serverAddress = uri.GetLeftPart(UriPartial.Authority);
        if (identityStore.HasEnrollmentForServer(serverAddress))
        {
            return new(false, "This computer is already enrolled with that organization.",
                MachineEnrollmentState: MachineEnrollmentStates.Enrolled);
        }
        if (HasPendingEnrollment)
        {
            return new(false, "Another machine enrollment is still completing. Try again shortly.",
                MachineEnrollmentState: MachineEnrollmentStates.Pending);
        }

        try
        {
            var identity = await identityVerifier.FetchAsync(serverAddress, null, cancellationToken);
            if (configuration.DeploymentId is { } expected && expected != identity.DeploymentId)
            {
                return new(false, "The server does not belong to the invited organization.");
            }
            var deviceIdentifier = $"machine-{Guid.NewGuid():N}";
            using var response = await EnrollmentHttpClient.PostAsJsonAsync(
                new Uri(uri, "/api/machine-enrollments"),
                new EnrollmentRequest(configuration.InvitationCode.Trim(), deviceIdentifier, Environment.MachineName),
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new(false, $"The organization did not accept the invitation ({(int)response.StatusCode}).");
            }
            var grant = await response.Content.ReadFromJsonAsync<EnrollmentGrant>(cancellationToken)
                ?? throw new InvalidOperationException("The organization returned no enrollment grant.");
            lock (sync)
            {
                pending = new StagedEnrollment(
                    new MachineControlConfiguration(
                        serverAddress,
                        deviceIdentifier,
                        grant.BootstrapToken,
                        identity.DeploymentId,
                        configuration.OrganizationName ?? identity.OrganizationName,
                        identity.SigningPublicKey),
                    identity);
            }
            return new(true, $"{identity.OrganizationName} accepted this computer; enrollment completes shortly.",
                MachineEnrollmentState: MachineEnrollmentStates.Pending);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return new(false, "Machine enrollment failed: " + exception.Message);
        }
    }

    /// <summary>
    /// A failure keeps the enrollment staged, so the worker retries it; a grant that the identity
    /// store refuses is dropped, since it never completes.
    /// </summary>
    public async Task CompletePendingAsync(CancellationToken stoppingToken)
    {
        StagedEnrollment? staged;
        lock (sync)
        {
            staged = pending;
        }
        if (staged is null)
        {
            return;
        }

        try
        {
            await identityStore.ConfigureAsync(staged.Configuration, stoppingToken);
        }
        catch (InvalidOperationException)
        {
            lock (sync)
            {
                pending = null;
            }
            throw;
        }
        var enrollment = (await identityStore.GetEnrollmentContextsAsync(stoppingToken))
            .Single(item => item.DeploymentId == staged.Identity.DeploymentId);
        identityVerifier.Record(enrollment.EnrollmentId, staged.Identity);
        lock (sync)
        {
            pending = null;
        }
        // The control worker checks in at once, which binds the new enrollment.
        wakeSignal.RequestOrganizationRefresh(staged.Identity.DeploymentId);
    }

    private sealed record StagedEnrollment(MachineControlConfiguration Configuration, DeploymentIdentityResponse Identity);

    private sealed record EnrollmentRequest(string InvitationCode, string DeviceIdentifier, string HostName);

    private sealed record EnrollmentGrant(string BootstrapToken);
}
