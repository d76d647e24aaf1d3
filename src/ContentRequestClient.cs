/*
 * Relays an app content request for one child to the web API as an authenticated JSON POST and
 * turns the reply into an Outcome. RelayAsync handles a live request: server-accepted outcomes
 * drop any queued copy of the app and return the server body stamped with an "outcome" field,
 * while a network failure saves the request in the AppRequestQueue. FlushAsync later resends
 * queued refs, first discarding entries for other children, and stops at the first offline result.
 * The constructor sets BaseAddress and Timeout on the given HttpClient, which HttpClient only
 * allows before it has sent its first request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeTra.Service;

public sealed class ContentRequestClient
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;

    public ContentRequestClient(HttpClient http, AgentConfig config, TimeSpan? timeout = null)
    {
        _http = http;
        _config = config;
        _http.BaseAddress = new Uri(_config.ApiBaseUrl);
        // With no timeout given, requests are capped at 20 seconds.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    public string ChildId => _config.ChildId;

    public async Task<Result> SendAsync(string appRef, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"/v1/children/{_config.ChildId}/content-requests");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _config.DeviceToken);
            // The app ref is sent as both itemRef and itemTitle.
            var body = JsonSerializer.Serialize(new { type = "app", itemRef = appRef, itemTitle = appRef });
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req, ct);
            // A non-success reply gives Error with no body, but its status is kept so FlushAsync
            // can tell final rejections from retryable ones.
            if (!res.IsSuccessStatusCode)
            {
                return new Result(Outcome.Error, null, (int)res.StatusCode);
            }
            // Line breaks become spaces, so the body kept in Result and echoed in replies is a
            // single line.
            var raw = (await res.Content.ReadAsStringAsync(ct)).ReplaceLineEndings(" ");
            return new Result(Classify(raw), raw, (int)res.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new Result(Outcome.Offline, null, 0);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: "decided":"allow" wins over "throttled":true, which wins over a
    /// bare "item" key. For example {"throttled":true,"decided":"allow"} gives Allowed, and
    /// {"decided":"deny","item":{}} gives Sent. A non-object root or unparsable text gives Error.
    /// </summary>
    public static Outcome Classify(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Outcome.Error;
            }
            if (root.TryGetProperty("decided", out var decided)
                && decided.ValueKind == JsonValueKind.String
                && decided.GetString() == "allow")
            {
                return Outcome.Allowed;
            }
            if (root.TryGetProperty("throttled", out var throttled)
                && throttled.ValueKind == JsonValueKind.True)
            {
                return Outcome.Throttled;
            }
            // Any value counts here, even null; only the key's presence is checked.
            if (root.TryGetProperty("item", out _))
            {
                return Outcome.Sent;
            }
        }
        catch (JsonException)
        {
        }
        return Outcome.Error;
    }

    public static async Task<Relayed> RelayAsync(
        ContentRequestClient client,
        AppRequestQueue queue,
        string appRef,
        DateTime nowLocal,
        CancellationToken ct)
    {
        var result = await client.SendAsync(appRef, ct);
        switch (result.Outcome)
        {
            case Outcome.Sent:
            case Outcome.Allowed:
            case Outcome.Throttled:
                // The server has recorded the request, so any earlier queued copy of this app is
                // dropped.
                queue.Remove(appRef);
                // Body is non-null here because these three outcomes only come from Classify on
                // the success path, which always stores the raw body.
                return new Relayed(result.Outcome, result.Status, WithOutcome(result.Body!, Wire(result.Outcome)));

            case Outcome.Offline:
                // If the queue refuses the entry, the caller gets an error reply coded "not-saved"
                // instead of "saved".
                return queue.Enqueue(client.ChildId, appRef, nowLocal)
                    ? new Relayed(Outcome.Offline, 0, """{"outcome":"saved","saved":true}""")
                    : new Relayed(Outcome.Error, 0, ErrorReply("not-saved"));

            default:
                var error = new JsonObject { ["outcome"] = "error", ["error"] = "failed", ["status"] = result.Status };
                return new Relayed(Outcome.Error, result.Status, error.ToJsonString());
        }
    }

    public static async Task<Flushed> FlushAsync(ContentRequestClient client, AppRequestQueue queue, CancellationToken ct)
    {
        // Queued entries are sent under the current ChildId, so entries saved for another child
        // are removed first.
        queue.RemoveOtherChildren(client.ChildId);
        var flushed = Flushed.Done;
        // The refs are copied into a list before the loop, so removing entries while sending does
        // not alter the sequence being enumerated; duplicates are sent once.
        foreach (var appRef in queue.Pending().Select(e => e.Ref).Distinct(StringComparer.Ordinal).ToList())
        {
            var result = await client.SendAsync(appRef, ct);
            // The first offline result ends the flush and leaves this ref and all later ones
            // queued.
            if (result.Outcome == Outcome.Offline)
            {
                return Flushed.Offline;
            }
            // A 2xx reply or a final 4xx removes the ref; 5xx, 401, 408 and 429 keep it and mark
            // the flush as Later. For example, 404 is removed but 429 is kept.
            if (result.Status is >= 200 and < 300 || IsFinal(result.Status))
            {
                queue.Remove(appRef);
            }
            else
            {
                flushed = Flushed.Later;
            }
        }
        return flushed;
    }

    private static bool IsFinal(int status) =>
        status is >= 400 and < 500 && status is not (401 or 408 or 429);

    public static string Wire(Outcome outcome) => outcome switch {
        Outcome.Sent => "sent",
        Outcome.Allowed => "allowed",
        Outcome.Throttled => "throttled",
        Outcome.Offline => "saved",
        _ => "error",
    };

    public static string ErrorReply(string code) =>
        new JsonObject { ["outcome"] = "error", ["error"] = code }.ToJsonString();

    /// <summary>
    /// Adds or overwrites "outcome" on a JSON object body; a body that is not an object or not
    /// valid JSON is replaced by an object holding only the outcome, so [1] becomes
    /// {"outcome":"sent"}.
    /// </summary>
    private static string WithOutcome(string body, string outcome)
    {
        try
        {
            if (JsonNode.Parse(body) is JsonObject node)
            {
                node["outcome"] = outcome;
                return node.ToJsonString();
            }
        }
        catch (JsonException)
        {
        }
        return new JsonObject { ["outcome"] = outcome }.ToJsonString();
    }

    public enum Outcome
    {
        Sent,
        Allowed,
        Throttled,
        Error,
        Offline,
    }

    public enum Flushed
    {
        Done,
        Offline,
        Later,
    }

    /// <summary>
    /// Status is 0 when no HTTP reply was received.
    /// </summary>
    public sealed record Result(Outcome Outcome, string? Body, int Status);

    public sealed record Relayed(Outcome Outcome, int Status, string Reply);
}
