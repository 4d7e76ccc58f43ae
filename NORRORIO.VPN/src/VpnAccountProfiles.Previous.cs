/*
 * Turns a JSON server list into validated VPN profiles and decides the order in which to try them.
 * Parse requires a "servers" array of at most 20 entries and keeps entries whose protocol is
 * supported. It drops entries whose link fails Core.Validate, then rejects the whole list on
 * duplicate ids or overlong fields. Transports filters each entry's optional transport list with
 * the same validation, and Order turns the surviving profiles into a list of indexes to try.
 */
using System.IO;
using System.Text.Json.Nodes;
namespace NORRORIO.VPN;
internal static class VpnAccountProfiles
{
    internal static readonly string[] Protocols = ["vless-reality-xhttp"];
    internal static VpnAccountProfile[] Parse(JsonObject body)
    {
        var servers = body["servers"]?.AsArray() ?? throw new InvalidDataException("missing_servers");
        if (servers.Count > 20) throw new InvalidDataException("too_many_servers");
        // A missing id, name, revision or link makes GetValue throw out of Parse instead of
        // skipping the entry. The dns object is deep-cloned because a JsonNode can belong to only
        // one parent.
        var profiles = servers.Where(n => Supported(n!))
            .Select(n => new VpnAccountProfile(
                n!["id"]!.GetValue<string>(),
                n!["name"]!.GetValue<string>(),
                n!["revision"]!.GetValue<string>(),
                n!["link"]!.GetValue<string>(),
                n!["manual"]?.GetValue<bool>() ?? false,
                Transports(n!),
                n!["dns"] as JsonObject is { } dns ? dns.DeepClone().AsObject() : null)).Where(p =>
            {
                // A link that fails validation drops only that entry, not the whole list.
                try
                {
                    Core.Validate(p.Link);
                    return true;
                }
                catch
                {
                    return false;
                }
            }).ToArray();
        // Duplicates and lengths are checked after filtering, so dropped entries never cause a
        // failure.
        if (profiles.Select(p => p.Id).Distinct().Count() != profiles.Length)
            throw new InvalidDataException("duplicate_server");
        foreach (var profile in profiles)
        {
            if (profile.Id.Length > 80 || profile.Name.Length > 120 || profile.Revision.Length > 128)
                throw new InvalidDataException("invalid_server");
        }
        return profiles;
    }
    private static VpnTransport[]? Transports(JsonNode node)
    {
        // A missing or non-array "transports" gives null rather than an empty array, and a missing
        // type or link becomes "" and is left for Validate to judge.
        if (node["transports"] is not JsonArray array) return null;
        return array
            .Select(t => new VpnTransport(t?["type"]?.GetValue<string>() ?? "", t?["link"]?.GetValue<string>() ?? ""))
            .Where(t =>
            {
                try
                {
                    Core.Validate(t.Link);
                    return true;
                }
                catch
                {
                    return false;
                }
            }).ToArray();
    }
    /// <summary>
    /// An entry with no "protocol" counts as the one supported protocol.
    /// </summary>
    internal static bool Supported(JsonNode node)
        => Protocols.Contains(node["protocol"]?.GetValue<string>() ?? "vless-reality-xhttp");
    /// <summary>
    /// Manual profiles are left out unless they are the preferred one and skipPreferred is false.
    /// The preferred profile sorts first, or last with skipPreferred, and OrderBy keeps the other
    /// profiles in their original order. For ids [a(manual), b, c] with preferred "c", the result
    /// is [2,1], or [1,2] with skip.
    /// </summary>
    internal static int[] Order(VpnAccountProfile[] profiles, string preferred, bool skipPreferred = false)
        => Enumerable.Range(0, profiles.Length)
            .Where(i => !profiles[i].Manual || profiles[i].Id == preferred && !skipPreferred)
            .OrderBy(i => profiles[i].Id == preferred ? skipPreferred ? 1 : -1 : 0).ToArray();
}
