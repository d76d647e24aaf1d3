namespace ObbeTra.Service;

/// <summary>
/// A new application process start captured while the screen is locked — the
/// raw fact before the vocabulary/Store filtering in <see cref="AppInventory.IsOfferable"/>.
/// </summary>
public readonly record struct LaunchFacts(
    string Exe,            // file name, as the image was launched
    string FriendlyName,   // version-resource description ("" when unavailable)
    string ExePath,        // full image path ("" when unavailable)
    int SessionId,         // Windows session — 0 is session 0 (services, agent)
    int ParentPid,         // the launching process
    long StartedAtMs,      // local epoch ms, when the start event fired
    long? ShellStartedAtMs);// the parent process's own start time, when readable

/// <summary>
/// The pure ordering + dedup rules for "app launches during lock". These hold
/// state across passes and deal in facts only, so they can be covered by
/// ordinary unit tests. The locked-state verdict of a sweep and the set of PIDs
/// that swept as closing are passed in as parameters.
/// </summary>
public sealed class LockLaunches
{
    /// <summary>A prompt for the same exe within this window isn't shown again;
    /// debounce and close stamps age out after it.</summary>
    public const long DebounceMs = 10000;

    /// <summary>A launch made within this long after its parent process started
    /// is treated as part of a logon, not a launch during lock.</summary>
    public const long LogonGraceMs = 60000;

    /// <summary>First sweep that observed the current locked period; null while
    /// the desktop is unlocked.</summary>
    public long? LockSinceMs { get; private set; }

    /// <summary>The per-pass housekeeping: while unlocked there is no lock to
    /// attribute launches to and all stamps are dropped; the first locked sweep
    /// stamps the lock's start; otherwise debounce and close stamps age out.
    /// Mutating — once per pass, before the evidence is read.</summary>
    public void Sweep(bool locked, long nowMs)
    {
        // Unlocking forgets everything, so the next lock starts with no debounce or close history.
        if (!locked)
        {
            LockSinceMs = null;
            _shownAt.Clear();
            _closedAt.Clear();
            return;
        }
        // ??= keeps the first locked sweep's time. With locked sweeps at 1000 and 3000,
        // LockSinceMs stays 1000, and a launch stamped 999 never counts as StartedInLock.
        LockSinceMs ??= nowMs;
        Prune(_shownAt, nowMs);
        Prune(_closedAt, nowMs);
    }

    /// <summary>The pre-gate before the costly reads: nothing is worth reading
    /// while unlocked, for a process that closed last sweep, or for an exe whose
    /// prompt was shown within the debounce window.</summary>
    public bool WorthReading(string exe, bool closedLastSweep, long nowMs)
        => LockSinceMs is not null && !closedLastSweep
           && (!_shownAt.TryGetValue(exe, out var t) || nowMs - t >= DebounceMs);

    /// <summary>The launch rule: the launch fell inside an observed lock —
    /// started at or after its start, on an interactive session — it isn't
    /// part of a logon (parent started within <see cref="LogonGraceMs"/>), and
    /// its parent neither is closing now nor closed recently.</summary>
    public bool StartedInLock(LaunchFacts f, IReadOnlySet<int> closingNow)
        => LockSinceMs is { } since
           && f.StartedAtMs >= since && f.SessionId > 0
           && !(f.ShellStartedAtMs is { } shellStart && f.StartedAtMs - shellStart < LogonGraceMs)
           && !closingNow.Contains(f.ParentPid) && !_closedAt.ContainsKey(f.ParentPid);

    /// <summary>The whole launch predicate over plain facts — lock context
    /// and the vocabulary/Store rule.</summary>
    public bool IsLaunch(LaunchFacts f, IReadOnlySet<int> closingNow,
        string self, IReadOnlySet<string> criticalAllowlist, string windowsDirWithSlash)
        => StartedInLock(f, closingNow)
           && AppInventory.IsOfferable(f.Exe, f.FriendlyName, f.ExePath, self,
               criticalAllowlist, windowsDirWithSlash);

    /// <summary>A prompt for this app was just shown: refresh its debounce stamp.</summary>
    public void Shown(string exe, long nowMs)
    {
        // Overwriting restarts the window. Shows at 0 and 8000 keep WorthReading false for that
        // exe until 18000.
        _shownAt[exe] = nowMs;
    }

    /// <summary>A process was seen closing: stamp it so its children aren't
    /// counted as launches.</summary>
    public void Closed(int pid, long nowMs)
    {
        // Keyed by PID alone. StartedInLock rejects any launch whose parent PID matches this stamp
        // until Prune drops it DebounceMs later.
        _closedAt[pid] = nowMs;
    }

    /// <summary>
    /// A non-blank friendly name wins, trimmed. Otherwise the exe's first character is uppercased
    /// ("notepad.exe" -&gt; "Notepad.exe"), and an empty exe stays empty.
    /// </summary>
    public static string DisplayName(string exe, string friendlyName)
        => !string.IsNullOrWhiteSpace(friendlyName) ? friendlyName.Trim()
           : exe.Length == 0 ? exe
           : char.ToUpperInvariant(exe[0]) + exe[1..];

    private static void Prune<TKey>(Dictionary<TKey, long> stamps, long nowMs) where TKey : notnull
    {
        // Keys are copied with ToList before removal, since removing from a Dictionary while
        // enumerating it throws. A stamp exactly DebounceMs old is removed, matching the >= in
        // WorthReading.
        foreach (var key in stamps.Where(kv => nowMs - kv.Value >= DebounceMs).Select(kv => kv.Key).ToList())
            stamps.Remove(key);
    }

    /// <summary>
    /// Ordinal comparison: "App.exe" and "app.exe" carry separate debounce stamps.
    /// </summary>
    private readonly Dictionary<string, long> _shownAt = new(StringComparer.Ordinal);
    private readonly Dictionary<int, long> _closedAt = new();
}
