/*
 * Turns the account service's server list into validated profiles and ranks them for connection
 * attempts. Parse keeps only entries whose protocol is supported and whose links pass
 * Core.Validate. It then rejects the whole list if it finds duplicate ids or oversized fields.
 * Location folds the two Amsterdam ids into one place, so Title, LocationRepresentative and Order
 * treat them as the same location. Order returns indices into the parsed array, not profiles.
 */
namespace NORRORIO.VPN;

internal static class VpnAccountProfiles
{
    internal static readonly string[] Protocols = ["vless-reality-xhttp"];

    private const string AmsterdamPrimary = "amsterdam-1", AmsterdamReserve = "amsterdam-2";

    internal static string Location(string id) => id is AmsterdamPrimary or AmsterdamReserve ? AmsterdamPrimary : id;
    internal static string Title(string id, string title) => Location(id) == AmsterdamPrimary ? "Амстердам" : title;

    /// <summary>
    /// A profile can be chosen when it already has a link or the service marks it available; a null
    /// Available alone is not enough.
    /// </summary>
    internal static bool ReadyForChoice(VpnAccountProfile profile) => profile.Link.Length > 0 ||
        profile.Available == true;

    internal static VpnAccountProfile LocationRepresentative(IEnumerable<VpnAccountProfile> members)
    {
        // The sequence is materialised once because it may be scanned twice; an empty sequence
        // makes items[0] throw, so at least one member is required.
        var items = members.ToArray();
        return items.FirstOrDefault(p => p.Id == AmsterdamPrimary && ReadyForChoice(p)) ??
            items.FirstOrDefault(ReadyForChoice) ?? items[0];
    }

    internal static VpnAccountProfile[] Parse(System.Text.Json.Nodes.JsonObject body)
    {
        var servers = body["servers"]?.AsArray() ?? throw new System.IO.InvalidDataException("missing_servers");
        // The limit applies before filtering, so twenty-one entries fail even if most are
        // unsupported.
        if (servers.Count > 20) throw new System.IO.InvalidDataException("too_many_servers");
        var items = servers.Where(n => Supported(n!)).Select(n =>
        {
            var id = n!["id"]!.GetValue<string>();
            var name = n["name"]!.GetValue<string>();
            var revision = n["revision"]!.GetValue<string>();
            var link = n["link"]!.GetValue<string>();
            var manual = n["manual"]?.GetValue<bool>() ?? false;
            var transports = Transports(n);
            var dns = n["dns"] as System.Text.Json.Nodes.JsonObject;
            return new VpnAccountProfile(id, name, revision, link, manual, transports,
                dns?.DeepClone().AsObject());
        }).Where(p =>
        {
            // Entries with an unusable link are dropped without failing the parse.
            try { Core.Validate(p.Link); return true; } catch { return false; }
        }).ToArray();
        // Duplicates are checked after filtering, so a repeated id fails only when both copies
        // survived.
        if (items.Select(p => p.Id).Distinct().Count() != items.Length)
            throw new System.IO.InvalidDataException("duplicate_server");
        foreach (var it in items)
            if (it.Id.Length > 80 || it.Name.Length > 120 || it.Revision.Length > 128)
                throw new System.IO.InvalidDataException("invalid_server");
        return items;
    }
    private static VpnTransport[]? Transports(System.Text.Json.Nodes.JsonNode node) => node["transports"] is System.Text.Json.Nodes.JsonArray values
        ? values.Select(t => new VpnTransport(t?["type"]?.GetValue<string>() ?? "",
            t?["link"]?.GetValue<string>() ?? "")).Where(t =>
            {
                try { Core.Validate(t.Link); return true; } catch { return false; }
            }).ToArray()
        : null;
    /// <summary>
    /// An entry with no protocol field is treated as the single supported protocol.
    /// </summary>
    internal static bool Supported(System.Text.Json.Nodes.JsonNode node) =>
        Protocols.Contains(node["protocol"]?.GetValue<string>() ?? "vless-reality-xhttp");

    internal static int[] Order(VpnAccountProfile[] profiles, string preferred, bool skipPreferred = false)
    {
        // Manual profiles are excluded unless they are the preferred one and are not being
        // skipped.
        var candidates = Enumerable.Range(0, profiles.Length)
            .Where(i => !profiles[i].Manual || (profiles[i].Id == preferred && !skipPreferred));
        if (preferred == null) return candidates.ToArray();
        var location = Location(preferred);
        // Keys are -2 for the preferred profile (2 when skipped, which puts it last), -1 for its
        // location and 0 for the rest, and stable ordering keeps ties in list order. For example,
        // ids amsterdam-1, berlin, amsterdam-2 with amsterdam-2 preferred give 2, 0, 1.
        return [.. candidates.OrderBy(i => profiles[i].Id == preferred
            ? (skipPreferred ? 2 : -2) : Location(profiles[i].Id) == location ? -1 : 0)];
    }
}
