using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>Pipe Obdanor.Pairing: pairs this PC with a child's account by saving the AgentConfig
/// (the worker then leaves its unpaired idle).</summary>
public sealed class PairingPipeServer : LinePipeServer
{
    private readonly ILogger<PairingPipeServer> _log;

    public PairingPipeServer(ILogger<PairingPipeServer> log) : base("Obdanor.Pairing", log) => _log = log;

    protected override Task<string> ReplyAsync(string line, CancellationToken ct)
    {
        var request = JsonSerializer.Deserialize<PairingRequest>(line, DevicePolicy.JsonOptions);
        if (string.IsNullOrWhiteSpace(request?.ChildId) || string.IsNullOrWhiteSpace(request.DeviceToken))
            return Task.FromResult(ContentRequestClient.ErrorReply("missing-child-or-token"));

        new AgentConfig
        {
            ApiBaseUrl = string.IsNullOrWhiteSpace(request.ApiBaseUrl) ? AgentConfig.DefaultApiBaseUrl : request.ApiBaseUrl,
            ChildId = request.ChildId,
            DeviceToken = request.DeviceToken,
            PollSeconds = request.PollSeconds,   // AgentConfig.Load turns a missing one into 60
        }.Save();
        _log.LogInformation("Paired with child {ChildId}.", request.ChildId);
        return Task.FromResult("""{"outcome":"paired"}""");
    }

    private sealed record PairingRequest(string? ApiBaseUrl, string? ChildId, string? DeviceToken, int PollSeconds);
}
