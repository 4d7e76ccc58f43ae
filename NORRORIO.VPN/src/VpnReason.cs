/*
 * Defines the reasons attached to connection actions and the three outcomes of route verification.
 * It also holds the release's version name, numeric version code and update public key text. The
 * enums carry no explicit values, so their declaration order fixes their numbers.
 */
namespace NORRORIO.VPN;

internal enum VpnReason {
    NetworkResume, None, User, AutoConnect, AccountSwitch, Logout, Update, AppExit,
    Retry, ProfileChanged, ExitProbeFailed, WorkerExited, TunnelInactive,
    AccessDenied, LeaseExpired, NoProfiles, AllProfilesFailed, Success,
    Cancelled, ParentExited, StopRequested, RouteUnverified,
    FirewallRefused, TunnelFailure, LoginFailed
}

internal enum RouteReadiness { Verified, Unverified, Failed }

internal static class ReleaseIdentity {
    public const string Version = "0.3.70";
    public const int VersionCode = 101;
    public const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhOEbPJfesHVDNC9GGEDaE/sUI19TmpgfV40EDaMEHgz4yn0HvouxC7AT48oollIYo2xVdkai8PX8BEtqjz/EaQ==";
}
