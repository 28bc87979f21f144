/*
 * Decides whether a set of VPN tunnels may run side by side, returning the first conflict found or
 * null when there is none. Validate checks each tunnel alone in list order, then the local network
 * list, then every pair of tunnels. All CIDR lists go through Parse into numeric ranges, and every
 * address comparison is done on those ranges by Range.Overlaps and CoversFamily.
 */
using System.Net;
using System.Net.Sockets;

namespace Drive.Vpn.Windows.Contracts;

public static class ConcurrentTunnelPolicy
{
    /// <summary>
    /// Builds a one-host CIDR (/32 or /128) from the address and tests it against each route;
    /// returns false if the address or any route fails to parse.
    /// </summary>
    public static bool RoutesContainAddress(IReadOnlyList<string> routes, string address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return false;
        var parsed = Parse(routes);
        var host = Parse([$"{ip}/{ip.GetAddressBytes().Length * 8}"]);
        return parsed is not null && host is not null && host.Count == 1 &&
               parsed.Any(route => route.Overlaps(host[0]));
    }

    public static ConcurrentTunnelConflict? Validate(
        IReadOnlyList<ConcurrentTunnelCandidate> tunnels,
        IReadOnlyList<string> localNetworks)
    {
        var parsed = new List<(ConcurrentTunnelCandidate Tunnel, List<Range> Routes, List<Range> Interfaces, string[] DnsNamespaces)>();
        foreach (var tunnel in tunnels)
        {
            if (tunnel.DeploymentId == Guid.Empty || tunnel.ProfileId == Guid.Empty)
                return new("InvalidIdentity", tunnel.DeploymentId, null, "A deployment and profile identity are required.");
            // A repeated deployment id is rejected, so each organization takes part in the
            // pairwise checks only once.
            if (parsed.Any(item => item.Tunnel.DeploymentId == tunnel.DeploymentId))
                return new("MultipleProfiles", tunnel.DeploymentId, tunnel.DeploymentId, "Only one connection per organization is supported.");
            // With a single tunnel, the concurrency flag, full-tunnel and local-overlap checks are
            // all skipped.
            if (tunnels.Count > 1 && !tunnel.AllowsConcurrency)
                return new("Exclusive", tunnel.DeploymentId, null, "This organization has not authorized concurrent connectivity.");
            var routes = Parse(tunnel.Routes);
            var interfaces = Parse(tunnel.InterfaceAddresses);
            if (routes is null || routes.Count == 0 || interfaces is null || interfaces.Count == 0)
                return new("InvalidNetwork", tunnel.DeploymentId, null, "Routes and interface addresses must be valid IPv4 or IPv6 CIDRs.");
            if (tunnels.Count > 1 && (CoversFamily(routes, 32) || CoversFamily(routes, 128)))
                return new("FullTunnel", tunnel.DeploymentId, null, "Full-tunnel routing requires an exclusive connection.");
            // Trimming, dropping trailing dots and lowercasing make "Corp.Example.com." equal
            // "corp.example.com" below.
            var namespaces = (tunnel.DnsNamespaces ?? [])
                .Select(name => (name ?? "").Trim().TrimEnd('.').ToLowerInvariant()).ToArray();
            if (namespaces.Any(name => name.Length == 0 || !name.Contains('.') || Uri.CheckHostName(name) != UriHostNameType.Dns))
                return new("InvalidDnsNamespace", tunnel.DeploymentId, null, "DNS namespaces must be explicit domain names.");
            parsed.Add((tunnel, routes, interfaces, namespaces));
        }
        var local = Parse(localNetworks);
        if (local is null) return new("InvalidLocalNetwork", null, null, "Local network inventory is invalid; conflict checking cannot proceed.");

        foreach (var item in parsed)
        {
            // Each route and interface range is compared with every local network; ranges of
            // different families never overlap.
            if (tunnels.Count > 1 && item.Routes.Concat(item.Interfaces).Any(route => local.Any(route.Overlaps)))
                return new("LocalNetworkOverlap", item.Tunnel.DeploymentId, null, "A VPN network overlaps a directly connected local network.");
            // Pairs are visited from both sides, so the deployment reported first is the one
            // earlier in the list.
            foreach (var other in parsed.Where(other => other.Tunnel.DeploymentId != item.Tunnel.DeploymentId))
            {
                if (item.Routes.Concat(item.Interfaces)
                    .Any(route => other.Routes.Concat(other.Interfaces).Any(route.Overlaps)))
                    return new("NetworkOverlap", item.Tunnel.DeploymentId, other.Tunnel.DeploymentId, "The organizations advertise overlapping VPN networks.");
                // Equal names or a subdomain at a label boundary conflict: "a.example.com" clashes
                // with "example.com", but "myexample.com" does not.
                if (item.DnsNamespaces.Any(name =>
                    other.DnsNamespaces.Any(candidate => name == candidate ||
                        name.EndsWith("." + candidate, StringComparison.Ordinal) ||
                        candidate.EndsWith("." + name, StringComparison.Ordinal))))
                    return new("DnsOverlap", item.Tunnel.DeploymentId, other.Tunnel.DeploymentId, "The organizations claim overlapping DNS namespaces.");
            }
        }
        return null;
    }

    /// <summary>
    /// Inclusive numeric address range; Bits is 32 or 128 and keeps the families apart in Overlaps.
    /// </summary>
    private sealed record Range(int Bits, System.Numerics.BigInteger Start, System.Numerics.BigInteger End)
    {
        public bool Overlaps(Range other) =>
            Bits == other.Bits && Start <= other.End && other.Start <= End;
    }

    /// <summary>
    /// One blank, malformed, IPv4-mapped or scoped entry, or a prefix out of range, makes the whole
    /// result null; an empty list gives an empty result.
    /// </summary>
    private static List<Range>? Parse(IReadOnlyList<string>? values)
    {
        if (values is null) return null;
        var ranges = new List<Range>();
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var parts = value.Split('/');
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address)
                || address.IsIPv4MappedToIPv6 || address.ScopeIdSafe() != 0
                || !int.TryParse(parts[1], out var prefix)) return null;
            var raw = address.GetAddressBytes();
            int bits = raw.Length * 8;
            if (prefix < 0 || prefix > bits) return null;
            int host = bits - prefix;
            var network = new System.Numerics.BigInteger(raw, true, true) >> host << host;
            ranges.Add(new(bits, network, network + (System.Numerics.BigInteger.One << host) - 1));
        }
        return ranges;
    }

    private static long ScopeIdSafe(this IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 ? address.ScopeId : 0;

    private static bool CoversFamily(List<Range> routes, int bits)
    {
        var coveredUntil = System.Numerics.BigInteger.Zero;
        foreach (var route in routes.Where(route => route.Bits == bits).OrderBy(route => route.Start))
        {
            if (route.Start > coveredUntil) return false;
            coveredUntil = System.Numerics.BigInteger.Max(coveredUntil, route.End + 1);
        }
        return coveredUntil == (System.Numerics.BigInteger.One << bits);
    }
}
