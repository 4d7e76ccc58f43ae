/*
 * Judges whether traffic to a fixed list of probe hosts leaves through the VPN. ExpectsTunnel
 * applies the routing rules to decide whether a connection should be tunnelled. Trace fetches a
 * host's trace page either through the local SOCKS5 proxy or by dialing directly; for a direct
 * dial it also records the remote address and whether the local address sits on the VPN adapter.
 * Check runs both traces for each host and compares the exit addresses the server reports.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NORRORIO.VPN;

static class SystemRouteHealth
{
    /// <summary>
    /// Rules are tried in list order and the first match decides: the tunnel is expected only if
    /// that rule's action is "proxy". With no match, every mode except "custom" expects the tunnel.
    /// </summary>
    internal static bool ExpectsTunnel(
        RoutingSettings routes,
        string host,
        IPAddress? destination,
        string executable)
    {
        foreach (var rule in routes.Entries)
        {
            // A "domain:" rule also matches subdomains, so "domain:example.org" matches
            // "a.example.org" but not "badexample.org" because of the added dot. Host comparisons
            // are case-sensitive while process paths are not, and IP rules are skipped while
            // destination is null.
            var owns = rule.Kind switch
            {
                "process" => string.Equals(
                    rule.Value.Replace('\\', '/'),
                    executable.Replace('\\', '/'),
                    StringComparison.OrdinalIgnoreCase),
                "domain" when rule.Value.StartsWith("full:") => host == rule.Value[5..],
                "domain" when rule.Value.StartsWith("domain:") =>
                    host == rule.Value[7..] ||
                    host.EndsWith(
                        "." + rule.Value[7..],
                        StringComparison.Ordinal),
                "ip" when destination is not null =>
                    IPAddress.TryParse(rule.Value, out var literal)
                        ? literal.Equals(destination)
                        : IPNetwork.TryParse(
                                           rule.Value,
                                           out var network) &&
                            network.Contains(destination),
                _ => false
            };
            if (owns) return rule.Action == "proxy";
        }
        return routes.Mode != "custom";
    }

    internal static Task<ExitTrace> Trace(
        string host,
        int? socksPort) => Trace(host, socksPort, null);

    /// <summary>
    /// On an HTTP, timeout or I/O failure the exit and country are null. Any destination and tunnel
    /// flag that the connect callback already recorded are still returned.
    /// </summary>
    internal static async Task<ExitTrace> Trace(
        string host,
        int? socksPort,
        AddressFamily? family)
    {
        IPAddress? destination = null;
        var throughNorrorio = false;
        // Redirects are not followed, so GetStringAsync treats a redirect reply as a non-success
        // status and the request ends in the catch below.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = socksPort is not null
        };
        // With a port, the request goes through the local SOCKS5 proxy and the connect callback is
        // not used, so destination and throughNorrorio keep their defaults. Without a port, the
        // callback dials directly so the socket addresses can be inspected.
        if (socksPort is not null)
            handler.Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}");
        else handler.ConnectCallback = async (context, token) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Limiting the addresses to one family lets Check make the direct trace comparable
                // with the proxied one.
                if (family is not null)
                {
                    var addresses = (await Dns.GetHostAddressesAsync(
                        context.DnsEndPoint.Host))
                        .Where(a => a.AddressFamily == family.Value).ToArray();
                    await socket.ConnectAsync(
                        addresses,
                        context.DnsEndPoint.Port,
                        token);
                }
                else await socket.ConnectAsync(context.DnsEndPoint, token);
                // Unmapping IPv4-mapped addresses lets them equal plain IPv4 rule values and
                // adapter addresses.
                destination = ((IPEndPoint)socket.RemoteEndPoint!).Address;
                if (destination.IsIPv4MappedToIPv6)
                    destination = destination.MapToIPv4();
                var source = ((IPEndPoint)socket.LocalEndPoint!).Address;
                if (source.IsIPv4MappedToIPv6) source = source.MapToIPv4();
                // The connection counts as tunnelled only if its local address belongs to an up
                // adapter named "NORRORIO VPN".
                throughNorrorio = NetworkInterface.GetAllNetworkInterfaces().Any(
                    adapter => adapter.Name.Equals(
                                   "NORRORIO VPN", StringComparison.OrdinalIgnoreCase) &&
                               adapter.OperationalStatus == OperationalStatus.Up &&
                               adapter.GetIPProperties().UnicastAddresses.Any(
                                   entry => entry.Address.Equals(source)));
                // The stream owns the socket; the catch disposes the socket only if connecting or
                // inspection fails before this hand-off.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
        try
        {
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8),
                MaxResponseContentBufferSize = 8192
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NORRORIO-VPN/0.3.70");
            // Only the first "ip=" line and the first "loc=" line are used. A missing line leaves
            // its value null, and TryParse below then gives a null exit.
            var lines = (await client.GetStringAsync(
                                         $"https://{host}/cdn-cgi/trace"))
                .Split('\n').Select(line => line.Trim()).ToArray();
            var addressLine = lines.FirstOrDefault(
                line => line.StartsWith("ip=", StringComparison.Ordinal));
            var rawAddress = addressLine?[3..];
            var countryLine = lines.FirstOrDefault(
                line => line.StartsWith("loc=", StringComparison.Ordinal));
            var rawCountry = countryLine?[4..];
            var parsedAddress = IPAddress.TryParse(
                rawAddress,
                out var exit)
                ? exit
                : null;
            // The country is kept only if it is exactly two uppercase ASCII letters: "loc=DE"
            // gives "DE", while "de" or "DEU" gives null.
            var parsedCountry = rawCountry is { Length: 2 } &&
                                rawCountry.All(char.IsAsciiLetterUpper)
                ? rawCountry
                : null;
            return new ExitTrace(
                parsedAddress,
                parsedCountry,
                destination,
                throughNorrorio);
        }
        catch (Exception failure) when (
            failure is HttpRequestException or OperationCanceledException or IOException)
        {
            return new ExitTrace(null, null, destination, throughNorrorio);
        }
    }

    internal static readonly string[] Hosts = ["chatgpt.com", "claude.ai"];

    /// <summary>
    /// The first host whose direct and proxied exits can be compared decides the result. If no host
    /// reaches that comparison, the result depends on whether the SOCKS port responds, unless every
    /// host's direct trace failed.
    /// </summary>
    internal static async Task<RouteEvidence> Check(
        int socksPort,
        RoutingSettings routes,
        Func<string, int?, Task<ExitTrace>> trace,
        Func<int, Task<bool>> proxyReachable,
        Func<string, AddressFamily, Task<ExitTrace>>? comparableTrace = null)
    {
        var systemFailures = 0;
        var executable = Application.ExecutablePath ?? "";
        foreach (var host in Hosts)
        {
            // A host is skipped only if its name alone does not route it through the tunnel and no
            // IP proxy rule exists. IP rules can match only once the direct trace reveals the
            // destination.
            if (!ExpectsTunnel(routes, host, null, executable) &&
                !routes.Entries.Any(
                    rule => rule.Kind == "ip" &&
                            rule.Action == "proxy"))
                continue;
            // Index 0 goes through the SOCKS port and serves as the reference exit; index 1 dials
            // directly, as the system route would.
            var traces = await Task.WhenAll(
                trace(host, socksPort),
                trace(host, null));
            var reference = traces[0];
            var system = traces[1];
            if (ExpectsTunnel(routes, host, system.Destination, executable) &&
                reference.Exit is not null)
            {
                // A missing direct exit, or one of the other family, is retried limited to the
                // reference's family and replaced only if the retry yields an exit. The host is
                // then skipped if the resulting destination is not expected to be tunnelled.
                if (comparableTrace is not null &&
                    (system.Exit is null ||
                     system.Exit.AddressFamily != reference.Exit.AddressFamily))
                {
                    var comparable = await comparableTrace(
                        host, reference.Exit.AddressFamily);
                    if (comparable.Exit is not null) system = comparable;
                    if (!ExpectsTunnel(
                            routes,
                            host,
                            system.Destination,
                            executable)) continue;
                }
                // A failed direct trace is only counted, but a direct connection that is not on
                // the VPN adapter fails the check at once.
                if (system.Exit is null) { systemFailures++; continue; }
                if (!system.UsesNorrorioInterface)
                    return new RouteEvidence(RouteReadiness.Failed);
                var first = reference.Exit.IsIPv4MappedToIPv6
                    ? reference.Exit.MapToIPv4()
                    : reference.Exit;
                var second = system.Exit.IsIPv4MappedToIPv6
                    ? system.Exit.MapToIPv4()
                    : system.Exit;
                // Exits of different families cannot be compared, so the host is passed over.
                // Otherwise equal addresses verify the route, and the country comes from the
                // proxied trace.
                if (first.AddressFamily != second.AddressFamily) continue;
                return new RouteEvidence(
                    first.Equals(second)
                        ? RouteReadiness.Verified
                        : RouteReadiness.Failed,
                    reference.Country);
            }
        }
        // Skipped and inconclusive hosts are not counted, so this applies only when every host's
        // direct trace produced no exit.
        if (systemFailures == Hosts.Length)
            return new RouteEvidence(RouteReadiness.Failed);
        return new RouteEvidence(await proxyReachable(socksPort)
            ? RouteReadiness.Unverified
            : RouteReadiness.Failed);
    }
}
