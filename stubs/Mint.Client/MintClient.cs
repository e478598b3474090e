// Stand-in for the licensing client library (Mint.Client) and its licence server, which cannot be
// had. The trial is counted for real from its first start; every call to the server is refused or
// unreachable, so no key, setting or date lets the app run past the trial.

using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace Mint.Client;

public sealed class MintClient(MintOptions options)
{
    public MintOptions Options { get; } = options;

    /// <summary>The trial, counted from the first call, whose time is kept in the registry.</summary>
    public LicenceStatus GetStatus()
    {
        DateTimeOffset now = Options.Clock(), start;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Options.TrialRegistryKey);
            if (key.GetValue("TrialStarted") is not string kept
                || !DateTimeOffset.TryParse(kept, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out start))
            {
                start = now;
                key.SetValue("TrialStarted", start.ToString("o", CultureInfo.InvariantCulture));
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // A trial whose start cannot be read or kept is not a trial that can be counted.
            return new(LicenceState.TrialEnded, "The trial could not be read on this PC.");
        }
        int left = Math.Clamp(Options.TrialDays - (int)(now - start).TotalDays, 0, Options.TrialDays);
        return left > 0
            ? new(LicenceState.TrialActive, "") { TrialDaysLeft = left }
            : new(LicenceState.TrialEnded, "The trial has ended.");
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, GetStatus(), "The licence server did not accept this key."));

    public Task<RefreshResult> RefreshAsync(bool now) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Unreachable, GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    /// <summary>Starts the installer at the path given, as administrator when asked.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool runAsAdministrator) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = runAsAdministrator ? "runas" : "" })?.Dispose();
}
