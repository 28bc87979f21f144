/*
 * Checks that the service's component registrations, added to a collection that already has
 * logging, all resolve when the provider is built with build-time validation.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Drive.Vpn.Windows.Tests;

public class ServiceStartTests
{
    [Fact]
    public void ServiceStartRegistersEveryComponentTheWorkersNeed()
    {
        var services = new ServiceCollection().AddLogging();
        Drive.Vpn.Windows.Service.Program.AddComponents(services);

        // Validation resolves each constructor's parameters without creating the Windows-bound
        // components.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
