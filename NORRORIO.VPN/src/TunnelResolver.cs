/*
 * Tests whether a DNS resolver answers through the local SOCKS5 proxy. Question builds a fixed
 * query with a fresh random ID, and Exchange sends it over TCP with a two-byte length prefix and
 * returns the raw reply. Positive accepts the reply only if it is a successful, untruncated answer
 * to that same question. Reset cancels a shared token source so that every exchange in flight
 * stops.
 */
using System.Buffers.Binary;
using System.Threading.Channels;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

static partial class TunnelResolver
{
    /// <summary>
    /// Each call returns a new array in which only the first two bytes, the message ID, are
    /// randomized.
    /// </summary>
    internal static byte[] Question()
    {
        byte[] query =
        [
            0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, 101,
            120, 97, 109, 112, 108, 101, 3, 99, 111, 109, 0, 0, 1, 0, 1
        ];
        RandomNumberGenerator.Fill(query.AsSpan(0, 2));
        return query;
    }

    /// <summary>
    /// The whole exchange is limited to five seconds; a null reply from a failure or timeout makes
    /// Positive return false.
    /// </summary>
    internal static async Task<bool> Answers(
        int socksPort,
        (string Address, int Port) resolver)
    {
        var query = Question();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return Positive(
            await Exchange(socksPort, resolver, query, timeout.Token),
            query);
    }

    /// <summary>
    /// Pairs a reply with its query by the two ID bytes and requires the response bit in byte 2.
    /// Both messages need at least a full 12-byte header.
    /// </summary>
    internal static bool Matches(byte[] answer, byte[] query) =>
        query.Length >= 12 && answer.Length >= 12 &&
        answer[0] == query[0] && answer[1] == query[1] &&
        (answer[2] & 0x80) != 0;

    /// <summary>
    /// Requires QR set and TC clear in byte 2, a zero RCODE in byte 3, exactly one question, at
    /// least one answer, and the question section echoed byte for byte. A query of n bytes
    /// therefore needs a reply of at least n + 12 bytes; the ID is not compared here.
    /// </summary>
    internal static bool Positive(byte[]? response, byte[] query) =>
        response is { Length: var length } && length >= query.Length + 12 &&
        (response[2] & 0b1000_0010) == 0b1000_0000 &&
        (response[3] & 0x0f) == 0 &&
        BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4)) == 1 &&
        BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6)) > 0 &&
        response.AsSpan(12, query.Length - 12).SequenceEqual(
            query.AsSpan(12));
}

static partial class TunnelResolver
{
    private static CancellationTokenSource pending = new();

    /// <summary>
    /// Sends one query to the resolver over DNS-over-TCP through the core's SOCKS5 inbound and
    /// returns the raw reply, or null when the exchange fails.
    /// </summary>
    internal static async Task<byte[]?> Exchange(int socksPort, (string Address, int Port) resolver, byte[] query, CancellationToken token)
    {
        // Linking to the current pending source lets Reset abort this exchange. Exchanges started
        // after a Reset link to the new source and are unaffected.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, Volatile.Read(ref pending).Token);
        try
        {
            using var stream = await Socks5.Connect(socksPort, resolver.Address, resolver.Port, linked.Token).ConfigureAwait(false);
            // Cancellation disposes the stream so that a blocked read or write ends with one of
            // the caught exceptions, giving a null result.
            using var abort = linked.Token.Register(stream.Dispose);
            var frame = new byte[query.Length + 2];
            BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)query.Length);
            query.CopyTo(frame, 2);
            await stream.WriteAsync(frame, 0, frame.Length, linked.Token).ConfigureAwait(false);
            // The frame buffer is reused to read the reply's two-byte big-endian length; a zero
            // length yields an empty answer.
            await stream.ReadExactlyAsync(frame, 0, 2, linked.Token).ConfigureAwait(false);
            var answer = new byte[BinaryPrimitives.ReadUInt16BigEndian(frame)];
            await stream.ReadExactlyAsync(answer, 0, answer.Length, linked.Token).ConfigureAwait(false);
            return answer;
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Abandons every exchange still in flight.
    /// </summary>
    internal static void Reset() => Interlocked.Exchange(ref pending, new CancellationTokenSource()).Cancel();
}
