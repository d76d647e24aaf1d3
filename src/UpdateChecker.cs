using System.Net.Http.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>While paired, shortly after start and then every 6 hours, asks the API for the latest agent
/// version and logs when it is newer than this one. Failures are logged at debug and retried next time.</summary>
public sealed class UpdateChecker : BackgroundService
{
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<UpdateChecker> _log;

    public UpdateChecker(IHttpClientFactory httpFactory, ILogger<UpdateChecker> log)
    {
        _httpFactory = httpFactory;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(FirstCheckDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                var config = AgentConfig.Load();
                if (config.IsComplete) await CheckAsync(config, stoppingToken);
                // Unpaired: look again soon, so a fresh pairing is checked shortly after it.
                await Task.Delay(config.IsComplete ? CheckInterval : FirstCheckDelay, stoppingToken);
            }
        }
        catch (OperationCanceledException) { /* service stopping */ }
    }

    /// <summary>True when the API names a newer version than the running one.</summary>
    public async Task<bool> CheckAsync(AgentConfig config, CancellationToken ct)
    {
        try
        {
            using var http = _httpFactory.CreateClient("obdanor");
            http.BaseAddress = new Uri(config.ApiBaseUrl);
            http.Timeout = TimeSpan.FromSeconds(20);
            var latest = await http.GetFromJsonAsync<LatestVersion>("/v1/agent/latest", DevicePolicy.JsonOptions, ct);
            var running = typeof(UpdateChecker).Assembly.GetName().Version;
            if (Version.TryParse(latest?.Version, out var version) && version > running)
            {
                _log.LogInformation("An update is available: {Latest} (running {Running}).", version, running);
                return true;
            }
            _log.LogDebug("Agent is up to date ({Running}).", running);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "Update check failed (will retry).");
        }
        return false;
    }

    private sealed record LatestVersion(string? Version);
}
