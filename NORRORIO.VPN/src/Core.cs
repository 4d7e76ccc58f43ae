/*
 * Turns a server share link into a complete configuration for the bundled Xray core and runs it
 * through that core's JSON-over-C call interface. Validate screens the link first, Outbound turns
 * it into the proxy outbound, and Make adds inbounds, routing rules and DNS around it. Make's
 * helpers, RescueIpv6, ControlPlaneRoutes and HealthInbound, change the same inbounds, outbounds
 * and routing nodes in place, so the order of their calls decides rule priority. Start and Stop
 * send the result to the native library through Invoke, and CheckPayload checks the installed
 * files against their recorded hashes.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

internal static class Core
{
    // Go c-shared contract: the returned string is released with CGoFree below.
    [DllImport("libXray.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CGoInvoke([MarshalAs(UnmanagedType.LPUTF8Str)] string request);

    [DllImport("libXray.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CGoFree(IntPtr response);

    /// <summary>
    /// Wraps the call in a request envelope and sends it to the native core. It returns the
    /// response's `data`, or an empty object when `data` is absent.
    /// </summary>
    public static JsonNode Invoke(string method, JsonObject? payload = null)
    {
        var request = new JsonObject { ["apiVersion"] = 3, ["method"] = method, ["payload"] = payload ?? new JsonObject() };
        var pointer = CGoInvoke(request.ToJsonString());
        // A null pointer means the core gave no response at all, so there is nothing to parse or
        // free.
        if (pointer == IntPtr.Zero) throw new InvalidOperationException("core_unavailable");
        try
        {
            // The response is copied into a managed string here, before the native buffer is
            // released in the finally block.
            var response = JsonNode.Parse(Marshal.PtrToStringUTF8(pointer)!)!;
            // Only a literal `true` counts as success, so a missing or false `success` both become
            // `core_rejected`.
            if (response["success"]?.GetValue<bool>() != true) throw new InvalidOperationException("core_rejected");
            // Some libXray APIs return their own JSON document inside `data`.
            return response["data"] is JsonValue text && text.TryGetValue<string>(out var raw)
                ? JsonNode.Parse(raw)!
                : response["data"]?.DeepClone() ?? new JsonObject();
        }
        finally { CGoFree(pointer); }
    }

    /// <summary>
    /// Hysteria2 links are mapped by hand and every other link goes to the core's converter. Both
    /// paths read query values by indexer, which throws if a key is missing, so links must pass
    /// Validate first, as Make does.
    /// </summary>
    public static JsonObject Outbound(string link)
    {
        var uri = new Uri(link);
        var query = Query(uri.Query);
        if (uri.Scheme == "hysteria2")
            return new JsonObject
            {
                ["protocol"] = "hysteria",
                ["settings"] = new JsonObject { ["version"] = 2, ["address"] = uri.Host, ["port"] = uri.Port },
                ["streamSettings"] = new JsonObject
                {
                    ["network"] = "hysteria",
                    ["security"] = "tls",
                    ["tlsSettings"] = new JsonObject { ["serverName"] = query["sni"], ["alpn"] = new JsonArray("h3"), ["pinnedPeerCertSha256"] = query["pinSHA256"] },
                    ["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = uri.UserInfo }
                }
            };
        var outbounds = Invoke("convertShareLinksToXrayJson", new JsonObject { ["text"] = link })["outbounds"]!.AsArray();
        // A share text can expand to several outbounds, but this configuration has room for only
        // one proxy outbound.
        if (outbounds.Count != 1) throw new ArgumentException("single_server_required");
        // The clone detaches the outbound from the parsed response so it can be given a tag and
        // placed in a new array.
        return outbounds[0]!.DeepClone().AsObject();
    }

    // Share links are untrusted input and are checked here before they reach the core.
    public static string Validate(string link)
    {
        // Schemes other than http-like ones report Port as -1 when no port is written, so the
        // range check also requires an explicit port. Both schemes must carry a GUID in the
        // user-info part.
        if (link.Length > 8192 || link.Contains('\n') || link.Contains('\r') ||
            !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            uri.Scheme is not "vless" and not "hysteria2" || uri.Port is < 1 or > 65535 ||
            !Guid.TryParse(uri.UserInfo, out _)) throw new ArgumentException("invalid_link");
        var query = Query(uri.Query);
        if (uri.Scheme == "hysteria2")
        {
            // The pin must be exactly 64 lowercase hex characters. Uppercase digits fail the
            // check.
            if (string.IsNullOrWhiteSpace(query.GetValueOrDefault("sni")) || !System.Text.RegularExpressions.Regex.IsMatch(query.GetValueOrDefault("pinSHA256") ?? "", "^[0-9a-f]{64}$"))
                throw new ArgumentException("invalid_link");
        }
        else if (query.GetValueOrDefault("security") != "reality" || query.GetValueOrDefault("type") is not "tcp" and not "xhttp" ||
                (query["type"] == "tcp" && query.GetValueOrDefault("flow") != "xtls-rprx-vision") ||
                string.IsNullOrWhiteSpace(query.GetValueOrDefault("pbk")) || string.IsNullOrWhiteSpace(query.GetValueOrDefault("sni")))
            throw new ArgumentException("unsupported_protocol");
        // Returns a display name: the unescaped fragment, or the host when there is no fragment.
        // For example, `#My%20Server` gives "My Server".
        return Uri.UnescapeDataString(uri.Fragment.TrimStart('#') is { Length: > 0 } name ? name : uri.Host);
    }

    /// <summary>
    /// Splits on the first '=' only, so values may contain '='. A key with no '=' maps to an empty
    /// string, and a repeated key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Query(string query) => query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=', 2)).ToDictionary(x => Uri.UnescapeDataString(x[0]), x => x.Length > 1 ? Uri.UnescapeDataString(x[1]) : "");

    /// <summary>
    /// Picks the resolver host and port from a DNS descriptor. For example, with filter=5353 and
    /// plain=53, ad blocking gives 5353 and no ad blocking gives 53. If neither port is present the
    /// port is 0, which gives null, as does any port above 65535.
    /// </summary>
    public static (string Host, int Port)? DnsTarget(JsonObject? dns, bool adBlock)
    {
        var host = dns?["address"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(host)) return null;
        var port = adBlock && dns!["filter"]?.GetValue<int>() is > 0 and var filter ? filter : dns!["plain"]?.GetValue<int>() ?? 0;
        return port is <= 0 or >= 65536 ? null : (host, port);
    }

    /// <summary>
    /// Rules inserted at index 0 end up in reverse order of insertion. The final order is: the
    /// relay rule, the direct DNS range, the pinned resolver, the health rule, the original first
    /// rule, the three control-plane rules, the IPv6 loop rules, and then the rest.
    /// </summary>
    public static JsonObject Make(string link, bool automatic, int port, bool tun = false, RoutingSettings? settings = null, bool? localDirect = null, bool guest = false, int healthPort = 0, JsonObject? dns = null, int relayPort = 0)
    {
        // Validate must run before Outbound, whose hysteria2 branch reads `sni` and `pinSHA256`
        // without checking for them.
        Validate(link);
        var outbound = Outbound(link);
        // Routing rules and the IPv6 loops refer to this outbound by the tag "proxy".
        outbound["tag"] = "proxy";
        var bundled = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "routing.json")))!;
        var routingSettings = settings ?? RoutingSettings.Read();
        var overlay = routingSettings.Mode == "norrorio" ? RouteCatalog.Load() : null;
        var routing = routingSettings.Compile(bundled, tun, BlockedSites.Domains(), overlay);
        var inbounds = new JsonArray(new JsonObject { ["tag"] = "socks", ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "socks" });
        if (tun) inbounds.Add(new JsonObject { ["tag"] = "tun", ["protocol"] = "tun", ["settings"] = new JsonObject
        {
            ["name"] = "NORRORIO VPN", ["desc"] = "NORRORIO VPN", ["mtu"] = 1500, ["gateway"] = new JsonArray("10.111.0.2/30", "fd66:6178:6d::2/126"),
            ["dns"] = new JsonArray("1.1.1.1"),
            // The routes the tunnel claims; IPv6 is handled by RescueIpv6 once
            // the outbounds are complete.
            ["autoSystemRoutingTable"] = new JsonArray(LocalNetwork.TunnelRoutes(localDirect ?? VpnPreferences.Read().LocalDirect).Select(x => (JsonNode)x).ToArray()),
            ["autoOutboundsInterface"] = "auto",
            ["autoSystemWfpBlockLeak"] = new JsonArray("dns")
        }, ["sniffing"] = new JsonObject { ["enabled"] = true, ["routeOnly"] = true, ["destOverride"] = new JsonArray("http", "tls", "quic") } });
        // The tags "proxy" and "direct" are the ones the inserted rules point at.
        var outbounds = new JsonArray(outbound, new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }, new JsonObject { ["tag"] = "dns-out", ["protocol"] = "dns" });
        // This runs before ControlPlaneRoutes, so the IPv6 rules sit below the control-plane rules
        // that are later inserted at indexes 1 to 3.
        if (tun) RescueIpv6(inbounds, outbounds, routing, () =>
        {
            int p;
            do p = FreePort(); while (p == port); // never collide with the system inbound
            return p;
        });
        ControlPlaneRoutes(routing, guest);
        if (healthPort > 0) HealthInbound(inbounds, routing, healthPort);
        // Without a local relay the pinned DNS resolver is reached through the
        // proxy, on its filtering port when ad blocking is on.
        if (relayPort == 0 && DnsTarget(dns, VpnPreferences.Read().AdBlock) is { } pinned)
            routing["rules"]!.AsArray().Insert(0, new JsonObject { ["type"] = "field", ["ip"] = new JsonArray(pinned.Host), ["port"] = pinned.Port.ToString(), ["outboundTag"] = "proxy" });
        // The catalog's direct DNS range on port 53 bypasses the proxy.
        var cidr = overlay?["dns_direct"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(cidr)) routing["rules"]!.AsArray().Insert(0,
            new JsonObject { ["type"] = "field", ["ip"] = new JsonArray(cidr), ["port"] = "53", ["outboundTag"] = "direct" });
        // Without a usable pinned resolver, DNS falls back to a DNS-over-HTTPS URL string instead
        // of an address object.
        var dnsNode = DnsTarget(dns, VpnPreferences.Read().AdBlock) is { } resolver
            ? (JsonNode)new JsonObject { ["address"] = resolver.Host, ["port"] = resolver.Port }
            : "https://1.1.1.1/dns-query";
        if (relayPort > 0)
        {
            // Resolve through the local relay; queries from its inbound leave
            // directly.
            dnsNode = new JsonObject { ["address"] = "127.0.0.1", ["port"] = relayPort, ["tag"] = "norrorio-local-resolver", ["disableCache"] = true };
            routing["rules"]!.AsArray().Insert(0, new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("norrorio-local-resolver"), ["outboundTag"] = "direct" });
        }
        // The asset location points the core at data files in the application folder. Logging is
        // turned off entirely.
        return new JsonObject { ["env"] = new JsonObject { ["xray.location.asset"] = AppContext.BaseDirectory }, ["log"] = new JsonObject { ["loglevel"] = "none" }, ["dns"] = new JsonObject { ["servers"] = RouteCatalog.DnsServers(dnsNode, overlay) }, ["inbounds"] = inbounds, ["outbounds"] = outbounds, ["routing"] = routing };
    }

    // Health tests probe a separate local socks inbound that is routed to the
    // proxy outbound, so they exercise the same outbound the VPN uses.
    internal static void HealthInbound(JsonArray inbounds, JsonObject routing, int port)
    {
        // The port is checked before any node is added, so a bad value leaves the configuration
        // unchanged.
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        inbounds.Add(new JsonObject
        {
            ["tag"] = "health", ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "socks",
            ["settings"] = new JsonObject { ["udp"] = true, ["ip"] = "127.0.0.1" }
        });
        // Inserted at index 0 so health traffic reaches the proxy before any other rule can claim
        // it.
        routing["rules"]!.AsArray().Insert(0, new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("health"), ["outboundTag"] = "proxy" });
    }

    // The control-plane hosts and the 1.1.1.1 DoH endpoint go direct ahead of
    // the bundled rules; in guest mode the cabinet host stays on the proxy.
    internal static void ControlPlaneRoutes(JsonObject routing, bool guest = false)
    {
        // The inserts at indexes 1 to 3 need at least one existing rule, and they keep the first
        // rule ahead of them.
        var rules = routing["rules"]!.AsArray();
        rules.Insert(1, new JsonObject { ["type"] = "field", ["domain"] = new JsonArray("full:cabinet.norrorio.tech"), ["outboundTag"] = guest ? "proxy" : "direct" });
        rules.Insert(2, new JsonObject { ["type"] = "field", ["domain"] = new JsonArray("full:norrorio.tech"), ["outboundTag"] = "direct" });
        rules.Insert(3, new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("1.1.1.1/32"), ["port"] = "443", ["outboundTag"] = "direct" });
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so the core can bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // IPv6 from the tunnel is sent through loopback socks loops: every outbound
    // named by a process rule gets a `v6out-<tag>` socks outbound feeding a
    // `v6in-<tag>` inbound that is routed back to that outbound, and all other
    // tunnel IPv6 uses the shared `any` loop.
    public static void RescueIpv6(JsonArray inbounds, JsonArray outbounds, JsonObject routing, Func<int> freePort)
    {
        // All new rules are gathered first and inserted after the scan, so the rules array is
        // never changed while it is being enumerated.
        var rules = routing["rules"]!.AsArray();
        var used = new HashSet<int>();
        var scoped = new List<JsonNode>();
        var inherit = new List<JsonNode>();
        var loops = new HashSet<string>();
        // Creates a loop the first time a name is seen, with one inbound and one outbound joined
        // by a fresh port. Later calls only return the existing outbound tag.
        string Loop(string name)
        {
            if (!loops.Add(name)) return $"v6out-{name}";
            int p;
            do p = freePort(); while (!used.Add(p)); // distinct per loop
            inbounds.Add(new JsonObject { ["tag"] = $"v6in-{name}", ["listen"] = "127.0.0.1", ["port"] = p,
                // No `ip` pin on this inbound.
                ["protocol"] = "socks", ["settings"] = new JsonObject { ["udp"] = true },
                ["sniffing"] = new JsonObject { ["enabled"] = true, ["routeOnly"] = false, ["destOverride"] = new JsonArray("http", "tls", "quic") } });
            outbounds.Add(new JsonObject { ["tag"] = $"v6out-{name}", ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = "127.0.0.1", ["port"] = p }) } });
            return $"v6out-{name}";
        }
        foreach (var node in rules)
        {
            var rule = node!.AsObject();
            if (!rule.TryGetPropertyValue("process", out var process)) continue;
            var tag = rule["outboundTag"]!.GetValue<string>();
            // Checked before Loop registers the tag, so each target outbound gets exactly one rule
            // sending its loop inbound back to it. For example, two process rules to "proxy" and
            // one to "direct" give two such rules and three loops, counting "any".
            var first = !loops.Contains(tag);
            scoped.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("tun"), ["process"] = process!.DeepClone(), ["ip"] = new JsonArray("::/0"), ["outboundTag"] = Loop(tag) });
            if (first) inherit.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray($"v6in-{tag}"), ["outboundTag"] = tag });
        }
        // The catch-all loop gets no rule of its own sending it back, so traffic from `v6in-any`
        // is matched by the rules that follow.
        scoped.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("tun"), ["ip"] = new JsonArray("::/0"), ["outboundTag"] = Loop("any") });
        var index = 1; // after the first rule
        // Rules sending loop traffic back go before the tunnel rules. Everything lands after the
        // original first rule.
        foreach (var rule in inherit.Concat(scoped)) rules.Insert(index++, rule);
    }

    /// <summary>
    /// The configuration is sent as a serialized string inside the payload, not as a nested object.
    /// </summary>
    public static void Start(JsonObject config) => Invoke("runXray", new JsonObject { ["xrayJson"] = config.ToJsonString() });

    public static void Stop()
    {
        // Failures are swallowed, so calling Stop when the core is not running or not loadable has
        // no effect.
        try { Invoke("stopXray"); }
        catch { }
    }

    // Fail closed on a tampered installation: every file listed in payload.json
    // must match its recorded SHA-256.
    public static void CheckPayload()
    {
        foreach (var item in JsonNode.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "payload.json")))!.AsObject())
        {
            // Only bare file names are accepted, so every hashed path stays inside the application
            // folder.
            if (Path.GetFileName(item.Key) != item.Key)
                throw new InvalidOperationException("invalid_payload_manifest");
            // The hashes are compared as lowercase hex strings exactly as stored. A listed file
            // that is missing makes the file read throw, which also stops startup.
            if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                    File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, item.Key)))) !=
                item.Value!.GetValue<string>())
                throw new InvalidOperationException("payload_changed");
        }
    }
}
