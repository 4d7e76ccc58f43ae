/*
 * Decides when a local proxy tunnel should count as broken by tracking network availability and
 * spaced-out probe failures. Observe is fed a clock value and the availability flag. A jump of
 * more than 30 000 since the last tick, or the network coming back, opens a 30 000 grace window
 * and clears the failure count. FailedRound counts at most one failure per 15 000 and reports true
 * only after three counted failures spanning 45 000. Recovered blocks probing for 120 000.
 * Reachable tests the SOCKS5 port directly.
 */
using System.Net;
using System.Net.Http;
namespace NORRORIO.VPN;
internal sealed class VpnHealth
{
    internal long GraceUntil, CooldownUntil;
    private long firstFailure, lastFailure, lastTick;
    private int failures;
    private bool? network;
    internal static Func<int,Task<bool>>? TestProbe;

    public bool Observe(long now, bool available)
    {
        // The first call never counts as a change because lastTick is still 0, and "came back"
        // needs a false reading beforehand.
        var changed = lastTick > 0 && now - lastTick > 30_000 || network == false && available;
        if (changed) { GraceUntil = now + 30_000; Reset(); }
        if (!available) Reset();
        lastTick = now; network = available;
        return changed;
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
        if (failures > 0 && now - lastFailure < 15_000) return false;
        if (failures++ == 0) firstFailure = now;
        lastFailure = now;
        // Failures counted at 0, 15 000 and 30 000 give false because the span is under 45 000,
        // and a fourth at 45 000 gives true.
        return failures >= 3 && now - firstFailure >= 45_000;
    }
    public static async Task<bool> Reachable(int port)
    {
        // TestProbe, when set, replaces the real HTTP check.
        if (TestProbe != null) return await TestProbe(port);
        // Each URL is tried in turn, and any exception falls through to the next one. With
        // redirects off, a 3xx response does not count as success.
        foreach (var url in new[] { "https://www.cloudflare.com/cdn-cgi/trace", "https://www.gstatic.com/generate_204" })
        try
        {
            using var handler = new HttpClientHandler
            {
                Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
                UseProxy = true,
                AllowAutoRedirect = false
            };
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (response.IsSuccessStatusCode) return true;
        }
        catch { }
        return false;
    }
}
