using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// PROCESS layer: records the block in <see cref="BlockState"/> and ends every running process of a
/// blocked app. The worker applies every poll, so a blocked app is closed within one poll.
/// </summary>
public sealed class ProcessEnforcer : IPolicyEnforcer
{
    private readonly ILogger<ProcessEnforcer> _log;
    private readonly BlockState _state;

    public ProcessEnforcer(ILogger<ProcessEnforcer> log, BlockState state)
    {
        _log = log;
        _state = state;
    }

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        var blocked = policy.Content.BlockedApps;
        _state.Set(policy.TeardownAt, blocked);
        if (blocked.Count == 0) return Task.CompletedTask;

        var names = new HashSet<string>(blocked.Select(WithoutExe), StringComparer.OrdinalIgnoreCase);
        foreach (var app in AppInventory.Running(exe => names.Contains(WithoutExe(exe))))
        {
            try
            {
                app.Process.Kill();
                _log.LogInformation("Closed blocked app {Exe} (pid {Pid}).", app.Exe, app.Process.Id);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not close blocked app {Exe}.", app.Exe);
            }
        }
        return Task.CompletedTask;
    }

    public Task TeardownAsync(CancellationToken ct)
    {
        _state.Clear();
        return Task.CompletedTask;
    }

    // ".exe" is optional on both sides of the match.
    private static string WithoutExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
}
