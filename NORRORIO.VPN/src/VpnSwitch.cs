/*
 * Clears other VPN connections out of the way before NORRORIO connects, or refuses to start while
 * one is active. Discover builds one list from two sources: RAS connections whose device type is
 * vpn, which carry a hang-up handle, and running adapters that IsVpnAdapter accepts, of which only
 * AdGuard ones get a disconnect action. TakeOverAsync rejects the whole list if any entry cannot
 * be disconnected, then disconnects each entry in turn and polls Discover until the list is empty.
 * RequireUnoccupied uses the same discovery but only checks and throws.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;

/// <summary>
/// Handle is a RAS connection handle and stays 0 for entries found through NetworkInterface.
/// </summary>
internal sealed record OtherVpn(
    string Id,
    string Name,
    string? Action,
    nint Handle = 0
) {
    /// <summary>
    /// True only when Disconnect has a path for the entry: a RAS handle to hang up, or the AdGuard
    /// action.
    /// </summary>
    public bool Supported => Action == "adguard-disconnect" || Handle != 0;
}

internal class VpnSwitchException(string message) : Exception(message);

internal sealed class OtherVpnActiveException() : VpnSwitchException("Активен другой VPN.");

internal static class VpnSwitch {
    /// <summary>
    /// Managed copy of one record in the RasEnumConnections array; Marshal.SizeOf of this layout is
    /// both the array stride and the size value the API reads from Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct RasConn {
        public int Size;
        public nint Handle;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Entry;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string DeviceType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string Device;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Phonebook;

        public uint SubEntry;
        public Guid EntryGuid;
        public uint Flags;
        public long Luid;
        public Guid CorrelationId;
    }

    [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW", CharSet = CharSet.Unicode)]
    private static extern int RasEnumConnections(
        nint connections,
        ref int bytes,
        out int count
    );

    [DllImport("rasapi32.dll", EntryPoint = "RasHangUpW")]
    private static extern int RasHangUp(nint connection);

    public static async Task TakeOverAsync() {
        await TakeOverAsync(
            Discover,
            Disconnect,
            TimeSpan.FromSeconds(15)
        );
    }

    internal static async Task TakeOverAsync(
        Func<IReadOnlyList<OtherVpn>> discover,
        Func<OtherVpn, Task> disconnect,
        TimeSpan timeout
    ) {
        var found = discover();
        // Checked before anything is disconnected, so an unsupported VPN leaves every connection
        // untouched; the message names the first such entry.
        var blocked = found.FirstOrDefault(item => !item.Supported);

        if (blocked != null) {
            throw new VpnSwitchException(
                "Отключите «" + blocked.Name + "» в его приложении и повторите подключение."
            );
        }

        // Runs one disconnect after another; the first failure throws and skips the rest.
        foreach (var vpn in found) {
            await disconnect(vpn);
        }

        var waited = Stopwatch.StartNew();

        // Each pass re-runs full discovery. With the 15 second default and 250 ms pauses that is
        // about 60 checks. The timeout is checked only after a non-empty result, so a list that
        // empties on the last pass still succeeds.
        while (discover().Count > 0) {
            if (waited.Elapsed >= timeout) {
                throw new VpnSwitchException(
                    "Другой VPN не отключился. NORRORIO VPN пока не запущен."
                );
            }

            await Task.Delay(250);
        }
    }

    internal static bool IsVpnAdapter(
        string name,
        string? description,
        NetworkInterfaceType type
    ) {
        // Exclusions win: a name or description matching the first pattern is never a VPN, even
        // with Tunnel type. Otherwise the adapter counts if it is a Tunnel interface or its
        // description matches the second pattern.
        return !Regex.IsMatch(
                name + " " + description,
                "teredo|isatap|6to4|hyper-v|virtualbox|vmware|bluetooth",
                RegexOptions.IgnoreCase
            ) &&
            (
                type == NetworkInterfaceType.Tunnel ||
                Regex.IsMatch(
                    description,
                    "adguard.*vpn|amnezia|wireguard|wintun|openvpn|tap-windows|happ|nord.*tun|proton.*tun|NORRORIO VPN",
                    RegexOptions.IgnoreCase
                )
            );
    }

    internal static IReadOnlyList<OtherVpn> Discover() {
        var found = RasConnections();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
            // PPP interfaces are skipped, so PPP links reach the list only through the RAS
            // enumeration, where they carry a handle.
            if (
                nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                !IsVpnAdapter(
                    nic.Name,
                    nic.Description,
                    nic.NetworkInterfaceType
                )
            ) {
                continue;
            }

            // Every adapter that does not contain AdGuard gets no action, which makes
            // TakeOverAsync stop.
            var adguard = (nic.Name + " " + nic.Description)
                .Contains("AdGuard", StringComparison.OrdinalIgnoreCase);

            found.Add(
                new OtherVpn(
                    nic.Id,
                    nic.Name,
                    adguard ? "adguard-disconnect" : null
                )
            );
        }

        return found;
    }

    /// <summary>
    /// Any VPN found stops the start; a failed discovery stays a VpnSwitchException.
    /// </summary>
    internal static void RequireUnoccupied(Func<IReadOnlyList<OtherVpn>> discover) {
        if (discover().Count > 0) throw new OtherVpnActiveException();
    }

    private static Task Disconnect(OtherVpn vpn) {
        if (vpn.Handle != 0) {
            var result = RasHangUp(vpn.Handle);

            // A result of 6 is accepted like success; any other nonzero code throws.
            if (result != 0 && result != 6) {
                throw new VpnSwitchException(
                    "Windows не подтвердил отключение другого VPN."
                );
            }
        } else if (vpn.Action == "adguard-disconnect") {
            try {
                // The adguardvpn URI is opened through the shell; the drop itself is confirmed
                // later by the polling in TakeOverAsync.
                using var _ = Process.Start(
                    new ProcessStartInfo(
                        "adguardvpn:disconnect"
                    ) { UseShellExecute = true }
                );
            } catch {
                throw new VpnSwitchException(
                    "Не удалось передать AdGuard VPN команду отключения."
                );
            }
        } else {
            throw new VpnSwitchException(
                "Этот VPN нужно отключить в его приложении."
            );
        }

        return Task.CompletedTask;
    }

    private static List<OtherVpn> RasConnections() {
        var size = Marshal.SizeOf<RasConn>();
        var bytes = size;
        var buffer = Marshal.AllocHGlobal(bytes);

        try {
            // Size in the first record must be set before each call so the API can check the
            // layout.
            Marshal.WriteInt32(buffer, size);

            var result = RasEnumConnections(
                buffer,
                ref bytes,
                out var count
            );

            // On 603, bytes now holds the needed size; the call is retried once with a buffer of
            // that size.
            if (result == 603) {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(bytes);
                Marshal.WriteInt32(buffer, size);
                result = RasEnumConnections(
                    buffer,
                    ref bytes,
                    out count
                );
            }

            if (result != 0) {
                throw new VpnSwitchException(
                    "Не удалось проверить VPN-подключения Windows. Подключение NORRORIO отменено."
                ) { Data = { ["win32"] = result, ["size"] = size } };
            }

            var found = new List<OtherVpn>();

            // Records are read at a stride of the managed struct size.
            for (var index = 0; index < count; index += 1) {
                var item = Marshal.PtrToStructure<RasConn>(
                    buffer + index * size
                );

                // Only entries with device type vpn are kept.
                if (item.DeviceType.Equals(
                    "vpn",
                    StringComparison.OrdinalIgnoreCase
                )) {
                    found.Add(
                        new OtherVpn(
                            "ras:" + item.Entry,
                            item.Entry,
                            null,
                            item.Handle
                        )
                    );
                }
            }

            return found;
        } finally {
            // Frees whichever buffer is current, including the reallocated one.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
