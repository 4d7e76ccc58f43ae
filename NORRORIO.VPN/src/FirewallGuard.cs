/*
 * Manages a Windows outbound block rule and computes the address sets used for routing.
 * FirewallGuard takes CIDR ranges out of a JSON config and checks them. It then uses synchronous
 * netsh runs to replace one named rule that blocks outgoing traffic to those ranges, except
 * traffic whose local address falls in the gaps of LocalNotTunnel; tests can swap netsh for a
 * delegate. LocalNetwork turns the private, link-local and multicast networks into the smallest
 * CIDR list that covers everything else, for the tunnel. It also tests whether an address lies in
 * a route list, and lists and describes the IPv4 networks of interfaces that are up.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

internal static class FirewallGuard
{
    /// <summary>
    /// netsh finds the rule only by this name, so Install, Remove and Present all act on the same
    /// single rule.
    /// </summary>
    public const string RuleName = "NORRORIO VPN · Anthropic без туннеля";
    public const string LocalNotTunnel = "0.0.0.0-10.110.255.255,10.111.0.4-255.255.255.255,::-fd66:6178:6c:ffff:ffff:ffff:ffff:ffff,fd66:6178:6d::4-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";

    public static string[] Take(JsonObject config)
    {
        // The key is removed before its type is checked, so the config passed on never carries it,
        // even when it is malformed.
        JsonNode? list = config["norrorioGuard"];
        config.Remove("norrorioGuard");
        if (list is not JsonArray a) return [];
        // Null elements become "" and fail Valid; order is kept, duplicates are dropped and at
        // most the first 64 valid ranges survive.
        return a.Select(v => v?.GetValue<string>() ?? "").Where(Valid).Distinct().Take(64).ToArray();
    }

    /// <summary>
    /// When set, it replaces every netsh run: it receives the argument array and its return value
    /// is used as the exit code.
    /// </summary>
    internal static Func<string[], int>? TestNetsh;

    public static bool Valid(string cidr)
    {
        var p = cidr.Split('/');
        return p.Length == 2 && IPAddress.TryParse(p[0], out var ip) && !p[0].Contains('%')
            && int.TryParse(p[1], out var n) && n >= 8 && n <= (ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32);
    }

    public static string[] AddArgs(string[] ranges) =>
    [
        "advfirewall", "firewall", "add", "rule", "name=" + RuleName,
        "dir=out", "action=block", "enable=yes", "profile=any",
        "remoteip=" + string.Join(",", ranges), "localip=" + LocalNotTunnel
    ];

    public static string[] DeleteArgs() => ["advfirewall", "firewall", "delete", "rule", "name=" + RuleName];
    public static string[] ShowArgs() => ["advfirewall", "firewall", "show", "rule", "name=" + RuleName];

    private static int Netsh(string[] args)
    {
        if (TestNetsh != null) return TestNetsh(args);
        // The path is built from the system directory, so netsh is not looked up through PATH.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        // The reads return only once netsh closes its output, so the 15-second wait counts from
        // then; on timeout the kill is attempted and -1 reports failure.
        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return -1; }
        return p.ExitCode;
    }

    public static bool Install(string[] ranges)
    {
        // An empty list returns false without touching the firewall, so any existing rule stays.
        if (ranges.Length == 0) return false;
        // Deleting first, with the result ignored, means a repeat install replaces the rule
        // instead of adding a second one with the same name.
        Netsh(DeleteArgs());
        bool ok = Netsh(AddArgs(ranges)) == 0;
        VpnLog.Write(ok ? VpnEvent.GuardRaised : VpnEvent.GuardFailed,
            ok ? VpnReason.User : VpnReason.FirewallRefused, null, null, null, null, null, VpnLogChannel.Worker);
        return ok;
    }

    public static void Remove(VpnReason reason)
    {
        // Nothing is logged when netsh exits with a nonzero code.
        if (Netsh(DeleteArgs()) == 0) VpnLog.Write(VpnEvent.GuardDropped, reason, null, null, null, null, null, VpnLogChannel.Worker);
    }

    public static bool Present() => Netsh(ShowArgs()) == 0;
}

internal static class LocalNetwork
{
    /// <summary>
    /// Networks kept off the tunnel when local traffic goes direct; Complement needs them disjoint.
    /// </summary>
    public static readonly string[] Direct4 =
    [
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
        "169.254.0.0/16", "100.64.0.0/10", "198.18.0.0/15",
        "224.0.0.0/4", "240.0.0.0/4"
    ];
    public static readonly string[] Direct6 = ["fc00::/7", "fe80::/10", "ff00::/8"];
    /// <summary>
    /// Direct4 without the two multicast and reserved blocks; used only as display text in
    /// Describe.
    /// </summary>
    public static readonly string[] Shown =
    [
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
        "169.254.0.0/16", "100.64.0.0/10", "198.18.0.0/15"
    ];

    /// <summary>
    /// With localDirect false, the tunnel takes everything through the two default routes.
    /// </summary>
    public static string[] TunnelRoutes(bool localDirect) =>
        localDirect ? [.. Complement(Direct4, false), .. Complement(Direct6, true)]
                    : ["0.0.0.0/0", "::/0"];

    // Minimal canonical-CIDR cover of the space outside `excluded` (assumed
    // disjoint). All math on UInt128 so v4 and v6 share one path.
    public static string[] Complement(IEnumerable<string> excluded, bool v6)
    {
        int bits = v6 ? 128 : 32;
        var holes = excluded.Select(x => Parse(x, bits)).ToArray();
        var result = new List<string>();
        Cover(0, 0);
        return result.ToArray();

        void Cover(UInt128 value, int length)
        {
            // Inside a hole: that whole subtree is local already.
            if (holes.Any(h => h.Length <= length && (value & Mask(h.Length, bits)) == h.Addr)) return;
            // No hole inside it: one route covers all of it.
            if (!holes.Any(h => h.Length > length && (h.Addr & Mask(length, bits)) == value))
                result.Add(Text(value, length, bits));
            else
            {
                Cover(value, length + 1);
                // The right half sets the bit just below the current prefix; recursion goes no
                // deeper than the longest hole.
                Cover(value | (UInt128.One << (bits - length - 1)), length + 1);
            }
        }
    }

    private static (UInt128 Addr, int Length) Parse(string cidr, int bits)
    {
        var p = cidr.Split('/');
        var b = IPAddress.Parse(p[0]).GetAddressBytes();
        // Mixing families throws, e.g. an IPv6 entry in an IPv4 list.
        if (b.Length * 8 != bits) throw new ArgumentException("address_family");
        UInt128 v = 0;
        foreach (var x in b) v = (v << 8) | x;
        return (v, int.Parse(p[1]));
    }

    /// <summary>
    /// Example: length 8, bits 32 gives 0xFF000000. Length zero is handled separately because for
    /// IPv6 the shift would be 128, beyond what a UInt128 shift can use.
    /// </summary>
    private static UInt128 Mask(int length, int bits) =>
        length == 0 ? UInt128.Zero
                    : UInt128.MaxValue >> (128 - bits) & ~((UInt128.One << (bits - length)) - 1);

    private static string Text(UInt128 value, int length, int bits)
    {
        var b = new byte[bits / 8];
        // The lowest byte is written last, giving network byte order for IPAddress.
        for (int i = b.Length - 1; i >= 0; i--) { b[i] = (byte)(value & 0xFF); value >>= 8; }
        return new IPAddress(b) + "/" + length;
    }

    public static bool Covers(IEnumerable<string> routes, string address)
    {
        bool v6 = IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetworkV6;
        int bits = v6 ? 128 : 32;
        UInt128 ip = Parse(address + "/" + bits, bits).Addr;
        foreach (var r in routes)
        {
            // A colon marks an IPv6 route; routes of the other family are skipped.
            if (r.Contains(':') != v6) continue;
            var (addr, n) = Parse(r, bits);
            if ((ip & Mask(n, bits)) == addr) return true;
        }
        return false;
    }

    // The IPv4 networks of the interfaces that are up, except loopback and
    // the tunnel adapter itself.
    public static string[] Connected()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                            && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                            && n.Name != "NORRORIO VPN")
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                            && a.PrefixLength > 0 && a.PrefixLength < 32)
                .Select(a => { var p = Parse(a.Address + "/" + a.PrefixLength, 32); return Text(p.Addr & Mask(p.Length, 32), p.Length, 32); })
                .Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
        catch { return []; }
    }

    public static string Describe(string[] connected)
    {
        var description = "Мимо VPN: " + string.Join(" · ", Shown) + " и сети, подключённые к этому ПК";
        // At most three networks are named and the rest are counted; five networks show three,
        // then " и ещё 2".
        if (connected.Length > 0) description += " (сейчас: "
                + string.Join(", ", connected.Take(3)) + (connected.Length > 3 ? " и ещё " + (connected.Length - 3) : "") + ")";
        return description + ".";
    }
}
