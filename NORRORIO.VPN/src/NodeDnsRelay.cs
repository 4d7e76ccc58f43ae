using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace NORRORIO.VPN;

internal sealed partial class NodeDnsRelay : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose the port; the constructor reads it back into Port.
    /// </summary>
    private readonly UdpClient listener = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly HttpClient fallback;
    private readonly CancellationTokenSource lifetime = new();
    private readonly int healthPort;
    /// <summary>
    /// A record wrapping the nullable target lets a new target replace the old in one volatile
    /// reference write.
    /// </summary>
    private Upstream current;
    /// <summary>
    /// Counts replies in flight: raised per received query, lowered when its reply task ends.
    /// </summary>
    private int requests;

    internal int Port { get; }
    internal (string Address, int Port)? Target => Volatile.Read(ref current).Value;

    internal NodeDnsRelay(int healthPort, int ordinaryPort, (string Address, int Port)? target)
    {
        this.healthPort = healthPort;
        current = new Upstream(target);
        Port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        fallback = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseProxy = true,
            Proxy = new WebProxy("socks5://127.0.0.1:" + ordinaryPort)
        })
        { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 65535 };
        _ = Listen(lifetime.Token);
    }

    internal void Set((string Address, int Port)? target) =>
        Volatile.Write(ref current, new Upstream(target));

    /// <summary>
    /// Receives queries until the relay is disposed; each one is answered on its own task through
    /// the upstream current at its arrival.
    /// </summary>
    private async Task Listen(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult message;
            try { message = await listener.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            Interlocked.Increment(ref requests);
            _ = Reply(message, Target, stop);
        }
    }

    private async Task Reply(UdpReceiveResult message, (string Address, int Port)? target, CancellationToken stop)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            var token = timeout.Token;
            var answer = target is { } t
                ? await TunnelResolver.Exchange(healthPort, t, message.Buffer, token).ConfigureAwait(false)
                : await Fallback(message.Buffer, token).ConfigureAwait(false);
            // Never relay an answer that does not match the query.
            if (answer != null && TunnelResolver.Matches(answer, message.Buffer))
                await listener.SendAsync(answer, message.RemoteEndPoint, token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or HttpRequestException or ObjectDisposedException) { }
        finally { Interlocked.Decrement(ref requests); }
    }

    // True only for a positive answer through the fallback; false for any
    // refusal, non-DNS body or failure.
    internal async Task<bool> FallbackAnswers()
    {
        byte[] query = TunnelResolver.Question();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            return TunnelResolver.Positive(await Fallback(query, timeout.Token).ConfigureAwait(false), query);
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException or ObjectDisposedException) { return false; }
    }

    private async Task<byte[]?> Fallback(byte[] query, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://1.1.1.1/dns-query");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        request.Content = new ByteArrayContent(query);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        using var reply = await fallback.SendAsync(request, token).ConfigureAwait(false);
        // A failed status or another content type returns null, which Reply and Positive treat as
        // no answer.
        return reply.IsSuccessStatusCode && reply.Content.Headers.ContentType?.MediaType == "application/dns-message"
            ? await reply.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false)
            : null;
    }

    public void Dispose()
    {
        // Cancelling before disposing lets Listen and pending replies end through cancellation or
        // disposal instead of failing on a disposed token.
        lifetime.Cancel();
        listener.Dispose();
        fallback.Dispose();
        lifetime.Dispose();
    }

    private sealed record Upstream((string Address, int Port)? Value);
}
