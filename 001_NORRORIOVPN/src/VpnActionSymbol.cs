/*
 * Lists the symbols an action control can show: arrow, cancel or stop.
 */
namespace NORRORIO.VPN;

internal enum VpnActionSymbol { Arrow, Cancel, Stop }
