/*
 * Decides when a tunnel looks broken enough to act on, and checks whether the internet is
 * reachable through the local SOCKS5 proxy. Observe receives periodic ticks with a millisecond
 * clock. A long gap between ticks or the network coming back opens a 30-second grace period and
 * clears the failure history. FailedRound counts failures that are spaced apart. Recovered and
 * RetryUnconfirmed clear that count, with or without a two-minute probe cooldown.
 */
using System.Net;
using System.Net.Http;

namespace NORRORIO.VPN;

internal sealed class VpnHealth
{
    internal long GraceUntil, CooldownUntil;
    private int failures;
    private long firstFailure, lastFailure, lastTick;
    private bool? network;

    public bool Observe(long now, bool available)
    {
        // A gap of more than 30 seconds between ticks is treated as a resume; the first tick never
        // counts because lastTick is still zero.
        var resumed = (lastTick > 0 && now - lastTick > 30_000) || (network == false && available);
        if (resumed) { GraceUntil = now + 30_000; Reset(); }
        if (!available) Reset();
        lastTick = now;
        network = available;
        return resumed;
    }

    public bool NetworkReady(long now) => network != false && now >= GraceUntil;
    public bool MayProbe(long now) => NetworkReady(now) && now >= CooldownUntil;
    public bool Suspected => failures > 0;
    public void Reset() { failures = 0; firstFailure = lastFailure = 0; }
    public void Recovered(long now) { Reset(); CooldownUntil = now + 120_000; }
    public void RetryUnconfirmed() { Reset(); CooldownUntil = 0; }

    public bool FailedRound(long now)
    {
        if (!MayProbe(now)) return false;
        // Failures less than 15 seconds after the previous one are ignored. Failures at 0, 25 and
        // 50 seconds return true on the third; failures at 0, 15 and 30 span too little time, so a
        // fourth at 45 is needed.
        if (failures > 0 && now - lastFailure < 15_000) return false;
        if (failures++ == 0) firstFailure = now;
        lastFailure = now;
        return failures >= 3 && now - firstFailure >= 45_000;
    }

    internal static Func<int, Task<bool>>? TestProbe;

    public static async Task<bool> Reachable(int port)
    {
        // Tests replace the network check through TestProbe.
        if (TestProbe is { } test) return await test(port);
        string[] urls = ["https://www.cloudflare.com/cdn-cgi/trace",
                         "https://www.gstatic.com/generate_204"];
        foreach (var url in urls)
        {
            try
            {
                // Redirects are not followed, so only a direct success status counts. Exceptions
                // from one endpoint are swallowed and the next endpoint is tried.
                using var handler = new SocketsHttpHandler {
                    Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
                    UseProxy = true, AllowAutoRedirect = false
                };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
                using var response = await client.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode) return true;
            }
            catch { }
        }
        return false;
    }
}
