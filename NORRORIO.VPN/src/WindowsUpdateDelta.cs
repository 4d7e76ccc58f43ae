/*
 * Rebuilds an update archive from a cached earlier archive and a patch. CachedArchive locates the
 * earlier archive, and DownloadLimit caps how large a patch is worth fetching. Reconstruct replays
 * the patch's copy instructions into the output and rejects any header, length or offset that does
 * not fit.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace NORRORIO.VPN;

internal static class WindowsUpdateDelta {
    private static ReadOnlySpan<byte> Magic => "AXMVD1\r\n"u8;
    private const int MaxInstructions = 16384;
    private const int MaxArchive = 256 * 1024 * 1024;

    /// <summary>
    /// Half the target, capped at 16 MiB: a 10 MiB target allows 5 MiB, and a 100 MiB target allows
    /// 16 MiB.
    /// </summary>
    internal static long DownloadLimit(long targetSize) => Math.Min(16L * 1024 * 1024, targetSize / 2);

    internal static string? CachedArchive(string applicationDirectory) {
        var current = new DirectoryInfo(applicationDirectory);
        var parent = current.Parent;
        if (parent is null) return null;
        // A directory named payload maps to release.zip in its parent; any other name N maps to
        // N.zip in that parent.
        var archive = current.Name.Equals("payload", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(parent.FullName, "release.zip")
            : Path.Combine(parent.FullName, current.Name + ".zip");
        return File.Exists(archive) ? archive : null;
    }

    /// <summary>
    /// Fetches the patch from the cached archive's digest to this release, next to the release
    /// archive, and rebuilds targetZip from it. False, with nothing left at targetZip, sends the
    /// caller to the full download; only the caller's cancellation passes through.
    /// </summary>
    internal static async Task<bool> TryPrepare(VpnRelease release, string? cachedArchive, string targetZip,
        Func<string, Stream, long, CancellationToken, Task> transfer, Action<string> status, CancellationToken cancellation) {
        if (cachedArchive is null) return false;
        var patchPath = targetZip + ".delta";
        try {
            var url = release.Url[..^".zip".Length] + "-" + VpnRelease.Hash(cachedArchive) + ".delta";
            status($"Скачиваем изменения {release.Version}…");
            using (var patch = new FileStream(patchPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await transfer(url, patch, DownloadLimit(release.Size), cancellation);
            using (var baseline = File.OpenRead(cachedArchive))
            using (var patch = File.OpenRead(patchPath))
            using (var output = new FileStream(targetZip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await Reconstruct(baseline, patch, output, release.Size, cancellation);
            return true;
        } catch (Exception) when (!cancellation.IsCancellationRequested) {
            try { File.Delete(targetZip); } catch { }
            return false;
        } finally {
            try { File.Delete(patchPath); } catch { }
        }
    }

    internal static async Task Reconstruct(Stream baseline, Stream patch, Stream output, long targetSize,
        CancellationToken cancellation) {
        using var reader = new BinaryReader(patch, System.Text.Encoding.UTF8, true);
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != baseline.Length
            || reader.ReadInt32() != targetSize) throw new InvalidDataException("delta_header");
        var count = reader.ReadInt32();
        if (targetSize <= 0 || targetSize > MaxArchive || count <= 0 || count > MaxInstructions)
            throw new InvalidDataException("delta_bounds");
        var buffer = new byte[64 * 1024];
        var remaining = targetSize;
        for (var i = 0; i < count; i++) {
            cancellation.ThrowIfCancellationRequested();
            var source = reader.ReadByte();
            var length = reader.ReadInt32();
            if (length <= 0 || length > remaining) throw new InvalidDataException("delta_length");
            Stream origin;
            // Source 0 copies from the baseline at a given offset; source 1 copies the next length
            // bytes straight from the patch itself.
            if (source == 0) {
                var offset = reader.ReadInt32();
                // Keeps offset plus length within the baseline without overflow; with a 50-byte
                // baseline and a length of 60, every offset fails.
                if (offset < 0 || offset > baseline.Length - length) throw new InvalidDataException("delta_source");
                baseline.Position = offset;
                origin = baseline;
            } else if (source == 1) origin = patch;
            else throw new InvalidDataException("delta_instruction");
            remaining -= length;
            while (length > 0) {
                var take = Math.Min(length, buffer.Length);
                await origin.ReadExactlyAsync(buffer.AsMemory(0, take), cancellation);
                await output.WriteAsync(buffer.AsMemory(0, take), cancellation);
                length -= take;
            }
        }
        // Every target byte must have been written, and no patch bytes may follow the last
        // instruction.
        if (remaining != 0 || patch.ReadByte() != -1) throw new InvalidDataException("delta_trailing");
    }
}
