using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>Polls the child's policy from the service API.</summary>
public sealed class PolicyClient
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;

    public PolicyClient(HttpClient http, AgentConfig config)
    {
        _http = http;
        _config = config;
        _http.BaseAddress = new Uri(_config.ApiBaseUrl);
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>200 with a policy: Ok. A 401 whose JSON body carries an error code: Ended.
    /// Anything else, a bad body or no answer: Offline.</summary>
    public async Task<PollResult> FetchAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"/v1/children/{_config.ChildId}/policy");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.DeviceToken);
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            if (res.StatusCode == HttpStatusCode.Unauthorized && IsCoded(body))
            {
                return new PollResult(PollStatus.Ended, null);
            }
            if (res.StatusCode == HttpStatusCode.OK
                && JsonSerializer.Deserialize<DevicePolicy>(body, DevicePolicy.JsonOptions) is { } policy)
            {
                return new PollResult(PollStatus.Ok, policy);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
        }
        return new PollResult(PollStatus.Offline, null);
    }

    private static bool IsCoded(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(error.GetString());
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public enum PollStatus
    {
        Ok,
        Ended,
        Offline,
    }

    public sealed record PollResult(PollStatus Status, DevicePolicy? Policy);
}
