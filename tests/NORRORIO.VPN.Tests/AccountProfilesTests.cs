/*
 * Checks VpnAccountProfiles.Parse and Order on servers built by Server. Parse must keep only the
 * usable entries of a list and throw InvalidDataException, with the reason as its message, for a
 * bad list. Order must return profile indices in connection order.
 */
using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

public class AccountProfilesTests
{
    /// <summary>
    /// Link falls back to Data.Key() and protocol to vless-reality-xhttp, and the tests override
    /// one of them to build an entry that should be dropped.
    /// </summary>
    static JsonObject Server(string id, string? link = null, string? protocol = null) =>
        new() { ["id"] = id, ["name"] = "N", ["revision"] = "r", ["link"] = link ?? Data.Key(), ["protocol"] = protocol ?? "vless-reality-xhttp" };

    [Fact]
    public void ParseKeepsSupportedServersWithValidLinks()
    {
        var good = Server("amsterdam-1");
        good["manual"] = true;
        good["transports"] = new JsonArray(new JsonObject { ["type"] = "tcp", ["link"] = Data.Key(2) }, new JsonObject { ["type"] = "x", ["link"] = "vless://bad" });
        good["dns"] = new JsonObject { ["address"] = "10.0.0.1" };
        var parsed = VpnAccountProfiles.Parse(new JsonObject { ["servers"] = new JsonArray(good, Server("h2", protocol: "hysteria2"), Server("bad", "vless://bad")) });
        var p = Assert.Single(parsed);
        Assert.Equal(("amsterdam-1", Data.Key(), true), (p.Id, p.Link, p.Manual));
        Assert.Equal(new[] { new VpnTransport("tcp", Data.Key(2)) }, p.Transports);
        Assert.Equal("10.0.0.1", (string)p.Dns!["address"]!);
    }

    [Theory]
    [InlineData("missing_servers")]
    [InlineData("too_many_servers")]
    [InlineData("duplicate_server")]
    [InlineData("invalid_server")]
    public void ParseRefusesBadLists(string error)
    {
        JsonObject[]? servers = error switch
        {
            // Twenty-one entries fail even though all but one would be filtered out.
            "too_many_servers" => [Server("a"), .. Enumerable.Range(0, 20).Select(i => Server("u" + i, protocol: "other"))],
            "duplicate_server" => [Server("a"), Server("a", Data.Key(2))],
            "invalid_server" => new[] { Server(new string('a', 81)) },
            _ => null
        };
        var body = servers == null ? new JsonObject() : new JsonObject { ["servers"] = new JsonArray(servers) };
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => VpnAccountProfiles.Parse(body)).Message);
    }

    [Theory]
    [InlineData("amsterdam-2", false, new[] { 2, 1, 0 })]
    [InlineData("amsterdam-2", true, new[] { 1, 0, 2 })]
    [InlineData("own", false, new[] { 3, 0, 1, 2 })]
    [InlineData("own", true, new[] { 0, 1, 2 })]
    [InlineData(null, false, new[] { 0, 1, 2 })]
    public void OrderPutsPreferredThenItsLocationAndSkipsManual(string? preferred, bool skip, int[] expected)
    {
        VpnAccountProfile[] profiles = [new("berlin", "B", "r", ""), new("amsterdam-1", "A", "r", ""), new("amsterdam-2", "A", "r", ""), new("own", "O", "r", "", Manual: true)];
        // The indices are 0 berlin, 1 amsterdam-1, 2 amsterdam-2 and 3 own (manual). Preferring
        // amsterdam-2 gives 2, then 1, which shares its name A, then 0, with own left out; with
        // skip, 2 moves last. A preferred manual own leads the list, but with skip it is dropped.
        Assert.Equal(expected, VpnAccountProfiles.Order(profiles, preferred!, skip));
    }
}
