/*
 * Immutable record that carries a client's WireGuard tunnel settings with their provisioning and
 * deployment state: interface addresses, DNS, MTU, server endpoint and key, allowed IPs,
 * keepalive, and desired, applied and required revisions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientWireGuardConfiguration(
    string ProvisioningState,
    string ProvisioningDetail,
    IReadOnlyList<string> InterfaceAddresses,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> DnsSearchDomains,
    int Mtu,
    string EndpointHost,
    int EndpointPort,
    string ServerPublicKey,
    IReadOnlyList<string> AllowedIps,
    int PersistentKeepaliveSeconds,
    int DesiredRevision,
    int AppliedRevision,
    int RequiredRevision,
    string DeploymentStatus,
    string DeploymentError);
