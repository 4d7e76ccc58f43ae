/*
 * Names the events the connection client records, from probes and tunnel attempts to leases,
 * logins, worker lifecycle and guards.
 */
namespace NORRORIO.VPN;

internal enum VpnEvent {
    ProbeSuspected, ProbeHealthy, ResumeDeferred, Started, ConnectRequested,
    TunnelAttempt, TunnelReady, TunnelFailed, Disconnect, RecoveryStarted, RecoveryResult,
    LeaseSummary, LeaseFailed, LeaseExpired, NetworkChanged,
    LoginStarted, LoginResult, WorkerStarted, WorkerStopped, WorkerPaused, WorkerReload,
    WorkerFailed, WorkerSummary, TunnelAbsent, GuardRaised, GuardDropped,
    GuardFailed, PresentationChanged
}
