/*
 * Fills the few .NET APIs that net48 lacks and no served package supplies: UInt128 arithmetic as
 * BigInteger, the 64-bit tick count, UTF-8 pointer strings, CIDR matching, ECDSA verification
 * through BouncyCastle, and an HTTP handler that dials through the core's SOCKS5 inbound or a
 * connect callback; under Mono, whose shell opens no URL or file, links go to xdg-open.
 */
global using UInt128 = System.Numerics.BigInteger;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
namespace NORRORIO.VPN;

internal static class Compat
{
    extension(BigInteger)
    {
        public static BigInteger MaxValue => (BigInteger.One << 128) - 1;
    }
    extension(Environment)
    {
        // Milliseconds from a monotonic clock, like TickCount64 on newer runtimes.
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
    }
    extension(Socket socket)
    {
        public Task ConnectAsync(EndPoint endPoint, CancellationToken token) =>
            Cancellable(socket, Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, endPoint, null), token);
        public Task ConnectAsync(IPAddress[] addresses, int port, CancellationToken token) =>
            Cancellable(socket, Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, addresses, port, null), token);
    }
    // net48 connects cannot be cancelled, so cancellation closes the socket under them.
    private static async Task Cancellable(Socket socket, Task connect, CancellationToken token)
    {
        using (token.Register(socket.Dispose)) await connect.ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
    }
    // Opens a URL or file the way the shell does. Mono's shell opens neither; there the desktop's
    // xdg-open is asked directly.
    internal static void ShellOpen(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) when (Type.GetType("Mono.Runtime") != null) { Process.Start("xdg-open", "\"" + target + "\"")?.Dispose(); }
    }
    extension(Marshal)
    {
        public static string? PtrToStringUTF8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            int length = 0; while (Marshal.ReadByte(pointer, length) != 0) length++;
            var bytes = new byte[length]; Marshal.Copy(pointer, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}

/// <summary>
/// A client of the core's local SOCKS5 inbound: no authentication, CONNECT by address or name.
/// </summary>
internal static class Socks5
{
    internal static async Task<Stream> Connect(int socksPort, string host, int port, CancellationToken token)
    {
        var client = new TcpClient();
        using var abort = token.Register(client.Close);
        try
        {
            // net48 makes a NetworkStream from a connected socket only.
            await client.ConnectAsync(IPAddress.Loopback, socksPort).ConfigureAwait(false);
            var stream = new NetworkStream(client.Client, true);
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, 0, 3, token).ConfigureAwait(false);
            var reply = new byte[262];
            await stream.ReadExactlyAsync(reply, 0, 2, token).ConfigureAwait(false);
            if (reply[0] != 5 || reply[1] != 0) throw new IOException("socks_auth");
            // The address goes as IPv4 (1), IPv6 (4) or a name (3), then the port in network order.
            byte[] address = IPAddress.TryParse(host, out var ip) ? ip.GetAddressBytes() : System.Text.Encoding.ASCII.GetBytes(host);
            var request = new List<byte> { 5, 1, 0, (byte)(ip == null ? 3 : address.Length == 4 ? 1 : 4) };
            if (ip == null) request.Add((byte)address.Length);
            request.AddRange(address); request.Add((byte)(port >> 8)); request.Add((byte)port);
            await stream.WriteAsync(request.ToArray(), 0, request.Count, token).ConfigureAwait(false);
            await stream.ReadExactlyAsync(reply, 0, 5, token).ConfigureAwait(false);
            if (reply[1] != 0) throw new IOException("socks_connect_" + reply[1]);
            // The bound address that follows is read and dropped; the first of its bytes is already in.
            int rest = (reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : reply[4] + 1) - 1 + 2;
            await stream.ReadExactlyAsync(reply, 0, rest, token).ConfigureAwait(false);
            return stream;
        }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        catch { client.Close(); throw; }
    }
}

internal readonly record struct IPNetwork(IPAddress BaseAddress, int PrefixLength)
{
    internal static bool TryParse(string text, out IPNetwork network)
    {
        network = default;
        var parts = text.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address) || !int.TryParse(parts[1], out var length)
            || length < 0 || length > address.GetAddressBytes().Length * 8) return false;
        network = new IPNetwork(address, length);
        return true;
    }

    internal bool Contains(IPAddress address)
    {
        byte[] a = BaseAddress.GetAddressBytes(), b = address.GetAddressBytes();
        if (a.Length != b.Length) return false;
        for (int bit = 0; bit < PrefixLength; bit++)
            if (((a[bit / 8] ^ b[bit / 8]) & (0x80 >> (bit % 8))) != 0) return false;
        return true;
    }
}

internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

/// <summary>
/// Public-key ECDSA verification; net48 cannot import a SubjectPublicKeyInfo and Mono has no ECDsa.
/// </summary>
internal sealed class ECDsa : IDisposable
{
    private Org.BouncyCastle.Crypto.AsymmetricKeyParameter? key;
    internal static ECDsa Create() => new();
    internal void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(source);
        bytesRead = source.Length;
    }
    internal bool VerifyData(byte[] data, byte[] signature, System.Security.Cryptography.HashAlgorithmName hash, DSASignatureFormat format)
    {
        if (hash != System.Security.Cryptography.HashAlgorithmName.SHA256 || format != DSASignatureFormat.Rfc3279DerSequence || key is not Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)
            throw new System.Security.Cryptography.CryptographicException("ecdsa_unsupported");
        var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(false, key);
        signer.BlockUpdate(data, 0, data.Length);
        try { return signer.VerifySignature(signature); }
        catch (Exception) { return false; }
    }
    public void Dispose() { }
}

internal sealed class SocketsHttpConnectionContext(DnsEndPoint endPoint)
{
    internal DnsEndPoint DnsEndPoint { get; } = endPoint;
}

/// <summary>
/// net48's handler knows only HTTP proxies. This one hands each connection to a loopback CONNECT
/// bridge that dials either the socks5:// proxy it was given or its ConnectCallback.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    internal Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }
    private TcpListener? bridge;
    private readonly CancellationTokenSource lifetime = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        lock (lifetime)
            if (bridge == null && (ConnectCallback != null || (UseProxy && Proxy is WebProxy { Address.Scheme: "socks5" })))
            {
                var socks = ConnectCallback == null ? ((WebProxy)Proxy!).Address!.Port : 0;
                bridge = new TcpListener(IPAddress.Loopback, 0);
                bridge.Start();
                _ = Accept(bridge, socks);
                Proxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)bridge.LocalEndpoint).Port);
                UseProxy = true;
            }
        return base.SendAsync(request, token);
    }

    private async Task Accept(TcpListener listener, int socks)
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            _ = Serve(client, socks);
        }
    }

    private async Task Serve(TcpClient client, int socks)
    {
        using (client)
        {
            var local = client.GetStream();
            try
            {
                // The request is "CONNECT host:port HTTP/1.1" followed by headers and a blank line.
                var head = new List<byte>();
                var one = new byte[1];
                while (head.Count < 8192 && !(head.Count >= 4 && head[head.Count - 1] == '\n' && head[head.Count - 2] == '\r' && head[head.Count - 3] == '\n'))
                {
                    if (await local.ReadAsync(one, 0, 1, lifetime.Token).ConfigureAwait(false) == 0) return;
                    head.Add(one[0]);
                }
                var target = System.Text.Encoding.ASCII.GetString(head.ToArray()).Split(' ')[1];
                int colon = target.LastIndexOf(':');
                string host = target.Substring(0, colon).Trim('[', ']'); int port = int.Parse(target.Substring(colon + 1));
                using var remote = ConnectCallback != null
                    ? await ConnectCallback(new SocketsHttpConnectionContext(new DnsEndPoint(host, port)), lifetime.Token).ConfigureAwait(false)
                    : await Socks5.Connect(socks, host, port, lifetime.Token).ConfigureAwait(false);
                var ok = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                await local.WriteAsync(ok, 0, ok.Length, lifetime.Token).ConfigureAwait(false);
                await Task.WhenAny(local.CopyToAsync(remote, 81920, lifetime.Token), remote.CopyToAsync(local, 81920, lifetime.Token)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                var refused = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                try { await local.WriteAsync(refused, 0, refused.Length).ConfigureAwait(false); } catch (Exception) { }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { lifetime.Cancel(); bridge?.Stop(); }
        base.Dispose(disposing);
    }
}

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// Control.DeviceDpi where the runtime has it. Mono's WinForms lacks it and the JIT fails on the
/// call, so the screen's DPI is used there.
/// </summary>
internal static class DisplayDpi
{
    internal static int Of(Control control)
    {
        try { return Device(control); }
        catch (MissingMemberException) { using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int Device(Control control) => control.DeviceDpi;
}

internal static class ControlImage
{
    /// <summary>
    /// Control.DrawToBitmap; Mono's paints the control alone, so there its children are painted
    /// over it, back to front, as Windows does.
    /// </summary>
    internal static void Draw(Control control, Bitmap bitmap, Rectangle bounds)
    {
        control.DrawToBitmap(bitmap, bounds);
        if (Type.GetType("Mono.Runtime") == null) return;
        using var g = Graphics.FromImage(bitmap);
        foreach (Control child in control.Controls.Cast<Control>().Reverse())
            if (child.Visible && child.Width > 0 && child.Height > 0)
            {
                using var part = new Bitmap(child.Width, child.Height);
                Draw(child, part, new Rectangle(Point.Empty, child.Size));
                g.DrawImageUnscaled(part, bounds.X + child.Left, bounds.Y + child.Top);
            }
    }
}
