/*
 * Stands in as the install-restriction enforcer but changes nothing on the system. ApplyAsync logs
 * the policy's BlockInstall flag at information level, and TeardownAsync logs a lift. Both finish
 * synchronously.
 */
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// Placeholder backend for install restriction: records what *would* be
/// enforced without applying anything.
/// </summary>
public sealed class LoggingEnforcer : IPolicyEnforcer
{
    private readonly ILogger<LoggingEnforcer> _log;

    public LoggingEnforcer(ILogger<LoggingEnforcer> log) => _log = log;

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        _log.LogInformation(
            "PENDING layer (not yet enforced): blockInstall={BlockInstall}",
            policy.Content.BlockInstall);
        // A completed task is returned because there is no asynchronous work, and the cancellation
        // token is never checked.
        return Task.CompletedTask;
    }

    public Task TeardownAsync(CancellationToken ct)
    {
        _log.LogInformation("TEARDOWN (pending layer): install restriction lifted (none applied yet).");
        return Task.CompletedTask;
    }
}
