// Stand-in for the licensing client library (Mint.Client) and its licence server, which cannot be
// had: only the members Shorthand calls, and the server's answer is always no.

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
    /// <summary>The current user's registry key under which the trial's start is kept.</summary>
    public string TrialRegistryKey { get; init; } = "";
    /// <summary>The time the client goes by.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
}

public enum LicenceState { Licensed, TrialActive, TrialEnded, Revoked, NeedsConnection, VersionNotCovered }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

/// <summary>A licence held on this PC.</summary>
public sealed record Licence(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus(LicenceState State, string Message)
{
    public int TrialDaysLeft { get; init; }
    /// <summary>Never set by this stand-in: no licence is ever held.</summary>
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    public bool CanRun => State is LicenceState.Licensed or LicenceState.TrialActive;
}

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);
