/*
 * Immutable record describing one network adapter: identity, type, status, nullable MAC and
 * description, speed, and address, DNS and gateway lists.
 */
namespace Drive.Vpn.Windows.Contracts;

public sealed record DeviceNetworkAdapterReport(
    string AdapterId,
    string Name,
    string? Description,
    string InterfaceType,
    string OperationalStatus,
    string? MacAddress,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> Gateways);
