namespace ObbeTra.Service;

/// <summary>The app block in force, set and cleared by ProcessEnforcer and read by BlockStatusPipeServer.
/// Each change swaps one immutable snapshot, so readers on other threads always see a whole one.</summary>
public sealed class BlockState
{
    private volatile Snapshot _current = new(false, null, []);

    public Snapshot Current => _current;

    public void Set(DateTimeOffset? teardownAt, IReadOnlyList<string> blockedApps)
        => _current = new Snapshot(true, teardownAt, blockedApps.ToArray());

    public void Clear() => _current = new Snapshot(false, null, []);

    public sealed record Snapshot(bool Active, DateTimeOffset? TeardownAt, IReadOnlyList<string> BlockedApps);
}
