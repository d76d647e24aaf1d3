using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// A named pipe server looping until the service stops: a client writes one UTF-8 JSON line and reads
/// one JSON line back. Off Windows .NET serves pipe NAME at the Unix socket /tmp/CoreFxPipe_NAME.
/// </summary>
public abstract class LinePipeServer : BackgroundService
{
    private readonly string _pipeName;
    private readonly ILogger _log;

    protected LinePipeServer(string pipeName, ILogger log)
    {
        _pipeName = pipeName;
        _log = log;
    }

    /// <summary>The reply to one request line.</summary>
    protected abstract Task<string> ReplyAsync(string line, CancellationToken ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // One instance at a time means requests are served strictly one after another. A
                // fresh server stream is made for each request.
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                // UTF8Encoding(false) writes no byte order mark, so none comes before the JSON
                // reply.
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                // A client that closes without sending a line gets the reply to an empty request.
                var line = await reader.ReadLineAsync(stoppingToken) ?? "";
                string reply;
                // Only JSON errors become a bad-request reply. Any other failure drops the
                // connection with no reply and is logged below.
                try { reply = await ReplyAsync(line, stoppingToken); }
                catch (JsonException) { reply = ContentRequestClient.ErrorReply("bad-request"); }
                await writer.WriteLineAsync(reply);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation ends the loop only when the service is stopping. Any other
                // cancellation is logged and the loop goes on.
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Pipe {Pipe}: request failed.", _pipeName);
            }
        }
    }
}
