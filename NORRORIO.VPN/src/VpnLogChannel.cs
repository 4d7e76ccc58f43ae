/*
 * Tells apart log entries from the client and from the worker.
 */
namespace NORRORIO.VPN;

internal enum VpnLogChannel { Client, Worker }
