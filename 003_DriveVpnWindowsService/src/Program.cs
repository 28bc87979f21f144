/*
 * Runs as either a one-shot helper that restarts the service after an update, or the long-running
 * tunnel service. When the arguments carry an installer process id, the helper's exit code is
 * returned and no host is built. Otherwise a generic host is built and registered as a Windows
 * service. AddComponents gives it singleton stores and controllers that the hosted services share.
 * The host then runs until it is stopped.
 */
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Drive.Vpn.Windows.Service;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The service executable doubles as the helper that restarts the service after an update.
        if (ClientUpdateServiceRecovery.TryGetInstallerProcessId(args, out var installerProcessId))
        {
            // The helper's result becomes the process exit code, so a failed recovery is visible
            // to whatever launched it.
            return await ClientUpdateServiceRecovery.RunAsync(installerProcessId);
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "DriveVpnTunnelService");
        AddComponents(builder.Services);
        // RunAsync completes only when the host shuts down, so 0 is returned after a normal stop.
        await builder.Build().RunAsync();
        return 0;
    }

    /// <summary>
    /// Every component is a singleton, so all hosted services and pipe clients see one shared
    /// instance of each store and controller.
    /// </summary>
    internal static void AddComponents(IServiceCollection services)
    {
        services.AddSingleton<MachineWireGuardKeyStore>();
        services.AddSingleton<DeploymentIdentityContinuityVerifier>();
        services.AddSingleton<ClientUpdateActivityStore>();
        services.AddSingleton<MachineManagementIdentityStore>();
        // The profile catalog starts on the deployment that the identity store has selected.
        services.AddSingleton(provider => new MachineProfileCatalog(
            Path.Combine(provider.GetRequiredService<MachineWireGuardKeyStore>().StateDirectory, "machine-profile-catalog.json"),
            provider.GetRequiredService<MachineManagementIdentityStore>().DeploymentId));
        // This store keeps its state in the same directory as the key store and the profile
        // catalog file.
        services.AddSingleton(provider => new PersistentConnectionStore(
            provider.GetRequiredService<MachineWireGuardKeyStore>().StateDirectory));
        services.AddSingleton<OrganizationDnsPolicy>();
        services.AddSingleton<WireGuardTunnelController>();
        services.AddSingleton<ClientUpdateInstaller>();
        services.AddSingleton<ClientUninstaller>();
        services.AddSingleton<MachineClientUpdateCoordinator>();
        services.AddSingleton<MachineEnrollmentService>();
        services.AddSingleton<WindowsSessionInventoryCollector>();
        services.AddSingleton<MachinePostureCollector>();
        services.AddSingleton<MachineSystemInventoryCollector>();
        services.AddSingleton<MachineFabricStatus>();
        services.AddSingleton<MachineControlSelectionVerifier>();
        services.AddSingleton<MachineControlWakeSignal>();
        services.AddSingleton<MachineControlAuthorityGate>();
        // The generic host starts hosted services in the order they are registered, beginning with
        // enrollment.
        services.AddHostedService<MachineEnrollmentWorker>();
        services.AddHostedService<MachineEnvironmentMonitor>();
        services.AddHostedService<MachineControlWorker>();
        services.AddHostedService<TunnelUpkeepService>();
        services.AddHostedService<TunnelServicePipeServer>();
    }
}
