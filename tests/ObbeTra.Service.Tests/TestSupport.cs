/*
 * Helpers stand in for the network, pipes, logging, enforcement and the file system around the
 * service under test. LocalApi registers a free loopback port and answers from a background loop,
 * recording every request. Tests build configs aimed at it through Paired() and then read its
 * Requests. TempDir gives each test a private folder for queue and cache files and deletes it on
 * Dispose.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObbeTra.Service;

// Pairing and the pipes share the machine's agent config and pipe names: run one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeTra.Service.Tests;

/// <summary>An API on loopback that answers each path as the test says and records what it got.</summary>
public sealed class LocalApi : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }
    public List<(string Method, string Path, string Auth, string Body)> Requests { get; } = [];

    public LocalApi(Func<string, (int Status, string Body)> answer)
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released so
        // HttpListener can register a prefix on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs in the background for the listener's life. GetContextAsync throws
        // once Dispose closes the listener, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // Adds happen on the background loop, hence the lock. A missing Authorization
                // header is recorded as an empty string.
                lock (Requests) Requests.Add((ctx.Request.HttpMethod, path, ctx.Request.Headers["Authorization"] ?? "", body));
                // The scripted answer sees only the path, not the method or the body.
                var (status, reply) = answer(path);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                // Closing the response sends it. Requests are served one at a time.
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Child id is always kid. The token can vary, so tests can tell one pairing from another.
    /// </summary>
    public AgentConfig Paired(string token = "tok-1") => new() { ApiBaseUrl = Url, ChildId = "kid", DeviceToken = token };

    public void Dispose() => _listener.Close();
}

public static class Pipe
{
    /// <summary>Writes one line to the service's pipe and reads its one-line reply.</summary>
    public static async Task<string> AskAsync(string name, string line)
    {
        // Connect waits up to 10 seconds for the server side. Reader and writer leave the stream
        // open, so disposing them does not close the pipe under the other. AutoFlush sends the
        // line at once, so the reply can come back.
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        await client.ConnectAsync(10_000);
        using var reader = new StreamReader(client, leaveOpen: true);
        await using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(line);
        // If the pipe closes without a reply, the result is an empty string.
        return await reader.ReadLineAsync() ?? "";
    }
}

public static class Http
{
    /// <summary>
    /// The factory is built once from a DI container with the default HTTP client registration.
    /// </summary>
    public static IHttpClientFactory Factory { get; } =
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
}

public sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Only the formatted message is kept; the level and exception object are dropped. The lock
        // allows logging from several threads.
        lock (Lines) Lines.Add(formatter(state, exception));
    }
}

/// <summary>An enforcement layer that records what it was asked to do.</summary>
public sealed class RecordingEnforcer : IPolicyEnforcer
{
    /// <summary>
    /// Calls holds apply and teardown in call order. Applied keeps the last applied policy, and a
    /// teardown leaves it as it was.
    /// </summary>
    public List<string> Calls { get; } = [];
    public DevicePolicy? Applied { get; private set; }

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        Applied = policy;
        Calls.Add("apply");
        return Task.CompletedTask;
    }

    public Task TeardownAsync(CancellationToken ct)
    {
        Calls.Add("teardown");
        return Task.CompletedTask;
    }
}

/// <summary>A temp folder, removed after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("obbetra-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Starts a copy of sleep under this exe name.</summary>
    public System.Diagnostics.Process StartApp(string exe)
    {
        // Each name is copied only once, then run with 600 seconds, so the process stays alive for
        // the test to find.
        if (!System.IO.File.Exists(File(exe))) System.IO.File.Copy("/bin/sleep", File(exe));
        return System.Diagnostics.Process.Start(File(exe), "600");
    }

    /// <summary>
    /// Deletes the folder and everything inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
