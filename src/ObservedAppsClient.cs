/*
 * Posts the whole list of observed app summaries to the backend under the configured child,
 * authenticated by the device token, and reports the outcome as a boolean instead of throwing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ObbeTra.Service;

/// <summary>
/// Uploads locally-installed-software summaries to the backend.
/// </summary>
public sealed class ObservedAppsClient
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;

    public ObservedAppsClient(HttpClient http, AgentConfig config)
    {
        _http = http;
        _config = config;
        // These settings change the injected HttpClient itself: base address, bearer header and a
        // 20-second timeout.
        _http.BaseAddress = new Uri(_config.ApiBaseUrl);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.DeviceToken);
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<bool> ReportAsync(IReadOnlyList<AppSummary> apps, CancellationToken ct)
    {
        // An empty list sends no request and counts as success.
        if (apps.Count == 0) return true;
        var body = new
        {
            full = true,
            apps = apps.Select(a => new { exeName = a.ExeName, friendlyName = a.FriendlyName, installed = a.Installed })
                .ToArray(),
        };
        try
        {
            using var res = await _http.PostAsJsonAsync(
                $"/v1/children/{_config.ChildId}/observed-apps", body, ct);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, including timeout or cancellation, becomes false.
            return false;
        }
    }
}
