/*
 * Describes account profiles with their transport links and records which transport type was last
 * noted for each network and node pair. The record goes into a small JSON file under a lock. Keys
 * join the first 16 hex characters of the SHA-256 of the network name with the node id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

record VpnTransport(string Type, string Link);

record VpnAccountProfile(string Id, string Name, string Revision, string Link, bool Manual = false,
    VpnTransport[]? Transports = null, JsonObject? Dns = null, bool? Available = null)
{
    /// <summary>
    /// A null or empty transport list falls back to a single xhttp transport that uses the
    /// profile's Link.
    /// </summary>
    public VpnTransport[] AllTransports => Transports is { Length: > 0 } ? Transports : [new("xhttp", Link)];
}

static class TransportMemory
{
    /// <summary>
    /// Serialises Get and Set within this process only.
    /// </summary>
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(VpnPreferences.DirectoryOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"), "transports.json");

    private static string Key(string network, string node) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(network))).Substring(0, 16) + "|" + node;

    public static string? Get(string network, string node)
    {
        lock (Gate)
        {
            // Any read or parse failure reads as no remembered transport.
            try { return JsonNode.Parse(File.ReadAllText(FilePath))?[Key(network, node)]?.GetValue<string>(); }
            catch { return null; }
        }
    }

    public static void Set(string network, string node, string type)
    {
        lock (Gate)
        {
            try
            {
                var results = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
                results ??= new();
                // An unchanged value skips the file write.
                if (results[Key(network, node)]?.GetValue<string>() == type) return;
                results[Key(network, node)] = type;
                // JsonObject keeps insertion order, so the 201st entry removes the oldest key. An
                // updated key keeps its old position.
                if (results.Count > 200) results.Remove(results.First().Key);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, results.ToJsonString());
                // Errors are swallowed, so losing a record only means the transport is chosen
                // again later.
                File.Move(temp, FilePath, true);
            }
            catch { }
        }
    }
}
