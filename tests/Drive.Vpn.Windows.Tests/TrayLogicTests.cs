/*
 * Tests text cleaning and the underlay fabric detector, which reports on, off or indeterminate
 * fabric for a list of rules. TCP rules are tried against a real loopback listener.
 */
using System.Net;
using System.Net.Sockets;
using Drive.Vpn.Windows.Contracts;
using Drive.Vpn.Windows.Tray;

namespace Drive.Vpn.Windows.Tests;

/// <summary>
/// The tray's display-text cleaning and its off-fabric rule evaluation, which decides whether a
/// connect is blocked.
/// </summary>
public class TrayLogicTests
{
    /// <summary>
    /// The rule name comes from its type, for example "TcpConnect rule".
    /// </summary>
    private static MachineFabricDetectionRule Rule(string type, string target, int? port, bool enabled = true) =>
        new(Guid.NewGuid(), type + " rule", type, target, port, enabled);

    [Fact]
    public void SanitizeDropsControlAndFormatCharactersButKeepsLineBreaks()
    {
        Assert.Equal(string.Empty, ClientDisplayText.Sanitize(null));
        // Control and format characters are removed wherever they appear, while the newline
        // survives.
        Assert.Equal("Office\nVPN", ClientDisplayText.Sanitize("Off\u202Eice\0\u200B\nVPN\u001B"));
    }

    [Fact]
    public async Task FabricDetectionMatchesOnlyEnabledRulesThatHold()
    {
        // Port 0 lets the system choose a free port, which is read back after Start.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var loopback = IPAddress.Loopback.ToString();
        var open = Rule("TcpConnect", loopback, openPort);

        // The disabled rule comes first but is skipped, so the enabled one matches.
        var onFabric = await UnderlayFabricDetector.DetectAsync([Rule("TcpConnect", loopback, openPort, false), open]);
        Assert.Equal(FabricState.OnFabric, onFabric.State);
        Assert.Same(open, onFabric.MatchingRule);

        listener.Stop();
        // Once the listener stops, the same rule fails; an empty rule list is also off fabric.
        Assert.Equal(FabricState.OffFabric, (await UnderlayFabricDetector.DetectAsync([open])).State);
        Assert.Equal(FabricState.OffFabric, (await UnderlayFabricDetector.DetectAsync([])).State);
    }

    [Fact]
    public async Task FabricDetectionIsIndeterminateWhenARuleCannotBeEvaluated()
    {
        var unknown = await UnderlayFabricDetector.DetectAsync([Rule("Carrier", "x", null)]);
        Assert.Equal(FabricState.Indeterminate, unknown.State);
        Assert.Null(unknown.MatchingRule);
        // An unknown type, an unparsable subnet, or a TCP rule without a port gives Indeterminate
        // rather than off fabric.
        Assert.Equal(FabricState.Indeterminate,
            (await UnderlayFabricDetector.DetectAsync([Rule("Subnet", "not-a-network", null)])).State);
        Assert.Equal(FabricState.Indeterminate,
            (await UnderlayFabricDetector.DetectAsync([Rule("TcpConnect", IPAddress.Loopback.ToString(), null)])).State);
    }
}
