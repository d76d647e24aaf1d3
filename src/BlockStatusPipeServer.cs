using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>Pipe Obdanor.BlockStatus: any line gets the block in force back (active, until when, which apps).</summary>
public sealed class BlockStatusPipeServer : LinePipeServer
{
    private readonly BlockState _state;

    public BlockStatusPipeServer(BlockState state, ILogger<BlockStatusPipeServer> log) : base("Obdanor.BlockStatus", log)
        => _state = state;

    protected override Task<string> ReplyAsync(string line, CancellationToken ct)
        => Task.FromResult(JsonSerializer.Serialize(_state.Current, DevicePolicy.JsonOptions));
}
