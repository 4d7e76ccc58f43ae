/*
 * Declares the release's identity constants and the enumerations the VPN code uses to name
 * actions, events, reasons, log channels and route readiness; nothing here has behavior.
 */
namespace NORRORIO.VPN;

internal static class ReleaseIdentity
{
    /// <summary>
    /// Being const, these values are copied into every use site at compile time, so a change takes
    /// effect only where that code is rebuilt.
    /// </summary>
    public const string Version = "0.3.42";
    public const int VersionCode = 73;
    /// <summary>
    /// Kept as one base64 string literal.
    /// </summary>
    public const string UpdatePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhOEbPJfesHVDNC9GGEDaE/sUI19TmpgfV40EDaMEHgz4yn0HvouxC7AT48oollIYo2xVdkai8PX8BEtqjz/EaQ==";
}

internal enum VpnActionSymbol
{
    Arrow,
    Cancel,
    Stop
}

/// <summary>
/// Members take implicit values from 0 in declaration order, so inserting or reordering members
/// changes any integer already stored or logged.
/// </summary>
internal enum VpnEvent
{
    ProbeSuspected, ProbeHealthy, ResumeDeferred, Started, ConnectRequested, TunnelAttempt,
    TunnelReady, TunnelFailed, Disconnect, RecoveryStarted, RecoveryResult, LeaseSummary,
    LeaseFailed, LeaseExpired, NetworkChanged, LoginStarted, LoginResult, WorkerStarted,
    WorkerStopped, WorkerPaused, WorkerReload, WorkerFailed, WorkerSummary, TunnelAbsent,
    GuardRaised, GuardDropped
}

/// <summary>
/// NetworkResume is listed first, so it, not None, is the enum's zero and default value.
/// </summary>
internal enum VpnReason
{
    NetworkResume, None, User, AutoConnect, AccountSwitch, Logout, Update, AppExit, Retry,
    ProfileChanged, ExitProbeFailed, WorkerExited, TunnelInactive, AccessDenied, LeaseExpired,
    NoProfiles, AllProfilesFailed, Success, Cancelled, ParentExited, StopRequested,
    RouteUnverified
}

internal enum VpnLogChannel { Client, Worker }
internal enum RouteReadiness { Verified, Unverified, Failed }
