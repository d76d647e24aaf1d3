using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>Pipe Obdanor.WebSession: the child's session app asks for an app; the request is relayed to
/// the API (saved while offline) and the API's reply is written back.</summary>
public sealed class WebSessionPipeServer : LinePipeServer
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly AppRequestQueue _requests;

    public WebSessionPipeServer(IHttpClientFactory httpFactory, AppRequestQueue requests, ILogger<WebSessionPipeServer> log)
        : base("Obdanor.WebSession", log)
    {
        _httpFactory = httpFactory;
        _requests = requests;
    }

    protected override async Task<string> ReplyAsync(string line, CancellationToken ct)
    {
        var config = AgentConfig.Load();
        if (!config.IsComplete) return ContentRequestClient.ErrorReply("unpaired");
        var appRef = JsonSerializer.Deserialize<AppRequest>(line, DevicePolicy.JsonOptions)?.AppRef;
        if (string.IsNullOrWhiteSpace(appRef)) return ContentRequestClient.ErrorReply("no-app-ref");

        using var http = _httpFactory.CreateClient("obdanor");
        var client = new ContentRequestClient(http, config);
        return (await ContentRequestClient.RelayAsync(client, _requests, appRef, DateTime.Now, ct)).Reply;
    }

    private sealed record AppRequest(string? AppRef);
}
