/*
 * Lists the symbols an action control can show: arrow, cancel, stop or power.
 */
namespace NORRORIO.VPN;

internal enum VpnActionSymbol { Arrow, Cancel, Stop, Power }
