using System.Globalization;
using System.IO;
using Mint.Client;

namespace Shorthand;

/// <summary>
/// Wiring for the licence server: the server and product names, the two public keys baked into the binary,
/// the length of the trial, and a clock that cannot simply be wound back.
///
/// <para>The two keys can only check a licence or confirm a download; they cannot be used to issue licences.</para>
/// </summary>
public static class Licensing
{
    public const string ServerUrl = "https://licensing.example";
    public const string Product = "shorthand";

    public const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    public const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;

    const string RegistryKey = "Software\\Mint\\shorthand";

    public static readonly DateOnly ReleasedOn = new(2026, 10, 11);

    public static string StoreUrl => ServerUrl + "/p/" + Product;
    public static string ManageUrl => ServerUrl + "/licence";

    /// <summary>One shared client, so every window reads the same licence state.</summary>
    static Mint.Client.MintClient _client;

    public static Mint.Client.MintClient Client => _client ??= new Mint.Client.MintClient(new Mint.Client.MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Core.Paths.LicenceDir,
        TrialRegistryKey = RegistryKey,
        Clock = Now,
    });

    /// <summary>A version for people to read: major, minor and build.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// A date the app will believe, even from a clock that has been wound back.
    ///
    /// The latest time seen is kept in the registry, and the time returned is never earlier than it. The
    /// mark is written only when it has moved on by more than ten minutes.
    /// </summary>
    static DateTimeOffset Now()
    {
        var now = DateTimeOffset.UtcNow;
        lock (ClockGate)
        {
            try
            {
                // Default means the registry has not been read yet. Once now has been taken in
                // below, it is never default again, so the read happens at most once per run
                // unless it throws first.
                if (_highWater == default)
                {
                    // Read the high-water mark saved by an earlier run; if there is none, `now` stands.
                    using var read = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey);
                    if (read?.GetValue("LastSeen") is string seen &&
                        DateTimeOffset.TryParse(seen, CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var saved))
                    {
                        _highWater = _highWaterSaved = saved;
                    }
                }
                if (now > _highWater) _highWater = now;

                // Only write when the high water has actually moved on, and not often.
                if (_highWater - _highWaterSaved > TimeSpan.FromMinutes(10))
                {
                    using var write = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey);
                    // The mark is stored as whole seconds in UTC, which the TryParse above reads
                    // back with AssumeUniversal.
                    write.SetValue("LastSeen", _highWater.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture));
                    _highWaterSaved = _highWater;
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // The registry could not be used; the times held in memory stand.
            }
            // This returns the later of the two. With the clock wound back, the high water comes
            // back instead, so time seems to stand still until the real clock passes it.
            return now > _highWater ? now : _highWater;
        }
    }

    static DateTimeOffset _highWater, _highWaterSaved;
    static readonly object ClockGate = new();

    /// <summary>
    /// This value stands until the first Reload. _statusAt starts at zero, so the first read of
    /// Status reloads once the machine has been up for a minute.
    /// </summary>
    static LicenceStatus _status = new(LicenceState.TrialActive, "");
    static long _statusAt;

    /// <summary>What the last check said, checked again once that answer is a minute old.</summary>
    public static LicenceStatus Status
    {
        get
        {
            // TickCount64 counts from boot and does not move when the wall clock is changed, so
            // the one-minute window holds even if the date is set back.
            if (Environment.TickCount64 - _statusAt >= TimeSpan.FromMinutes(1).TotalMilliseconds) Reload();
            return _status;
        }
    }

    /// <summary>Whether the app may run.</summary>
    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        // The time is stamped before the call, so a GetStatus that throws is not retried for a
        // minute, and the last status stays in place.
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); }
        catch (Exception e) { Core.Log.Write("Licence: " + e.Message); }
    }

    /// <summary>Show a status just returned by the licence client at once, without asking again.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Environment.TickCount64;
        Changed?.Invoke();
    }

    /// <summary>Raised when a fresh status is set.</summary>
    public static event Action Changed;

    public static Mint.Client.UpdateInfo PendingUpdate { get; set; }

    /// <summary>A short label for the UI.</summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.TrialActive => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.NeedsConnection => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}
