/*
 * Remembers a transport type string per network and node in a small JSON object file. Get and Set
 * share one lock and never throw: Get answers null on any failure, and Set silently drops a write
 * that fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

static class TransportMemory
{
    static readonly object Gate = new();
    static string FilePath => Path.Combine(
        VpnPreferences.DirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"),
        "transports.json");
    /// <summary>
    /// Network becomes the first 16 hex characters of its SHA-256, then a bar and the node as
    /// given.
    /// </summary>
    static string Key(string network, string node)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(network)))[..16] + "|" + node;

    public static string? Get(string network, string node)
    {
        lock (Gate)
        {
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
                var root = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
                root ??= new JsonObject();
                if (root[Key(network, node)]?.GetValue<string>() == type) return;
                root[Key(network, node)] = type;
                // Caps the file at 200 entries by dropping the first property in object order.
                if (root.Count > 200) root.Remove(root.First().Key);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var path = FilePath + ".tmp";
                File.WriteAllText(path, root.ToJsonString());
                // Write-then-move lets a reader see only a whole old or new file.
                File.Move(path, FilePath, true);
            }
            catch { }
        }
    }
}
