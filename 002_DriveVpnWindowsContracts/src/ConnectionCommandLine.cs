/*
 * Turns connection-related command-line arguments into TunnelServiceRequest values.
 * IsConnectionCommand looks only at the first argument, while Parse requires an exact argument
 * shape and throws ArgumentException for anything else, so a caller routing by IsConnectionCommand
 * must still be ready for Parse to throw.
 */
namespace Drive.Vpn.Windows.Contracts;

public static class ConnectionCommandLine
{
    public static bool IsConnectionCommand(string[] args) => args.Length > 0 &&
        args[0] is "connections" or "connect" or "disconnect" or "disconnect-all" or
            "keep-connected" or "auto-connect" or "disable-concurrency";

    public static TunnelServiceRequest Parse(string[] input)
    {
        // "--json" is removed wherever it appears, so none of the patterns below ever see it.
        var args = input.Where(item => item != "--json").ToArray();
        // Rejects non-GUID text and the empty GUID with the same message.
        Guid Id(string value)
        {
            if (!Guid.TryParse(value, out var id) || id == Guid.Empty)
                throw new ArgumentException("Specify a non-empty organization/profile GUID from drivevpn connections.");
            return id;
        }
        if (args is ["connections"])
            return new(TunnelServiceCommand.ListOrganizationConnections);
        if (args is ["connect", var organization, var profile])
        {
            return new(TunnelServiceCommand.ConnectOrganizationProfile, ProfileId: Id(profile),
                ConnectionOrigin: TunnelConnectionOrigins.UserManual, DeploymentId: Id(organization));
        }
        if (args is ["disconnect", var target])
            return new(TunnelServiceCommand.DisconnectOrganization, DeploymentId: Id(target));
        if (args is ["disconnect-all"])
            return new(TunnelServiceCommand.DisconnectAllUserConnections);
        // Matching is case-sensitive, so "On" falls through to the usage error.
        if (args is ["auto-connect", var autoOrganization, var autoValue] && autoValue is "on" or "off")
            return new(TunnelServiceCommand.SetOrganizationAutoConnect, DeploymentId: Id(autoOrganization),
                AutoConnectAllowed: autoValue == "on");
        if (args is ["keep-connected", var keepOrganization, var keepProfile, var keepValue] &&
            keepValue is "on" or "off")
            return new(TunnelServiceCommand.SetPersistentConnection,
                DeploymentId: Id(keepOrganization), ProfileId: Id(keepProfile),
                KeepConnected: keepValue == "on");
        if (args is ["disable-concurrency"])
            return new(TunnelServiceCommand.DisableConcurrentConnections);
        // Reached for unknown verbs, wrong argument counts or on/off values other than lowercase
        // "on" and "off".
        throw new ArgumentException("Usage: drivevpn connections | connect <organization-guid> <profile-guid> | disconnect <organization-guid> | disconnect-all | auto-connect <organization-guid> on|off | keep-connected <organization-guid> <profile-guid> on|off | disable-concurrency [--json]");
    }
}
