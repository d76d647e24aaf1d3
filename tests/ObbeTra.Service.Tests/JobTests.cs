using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ObbeTra.Service.Tests;

/// <summary>One test a job, through the parts the program joins.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Pairing_message_saves_the_config_with_the_token_protected()
    {
        // The agent config is shared by the whole machine, so start unpaired and clear it again
        // afterwards.
        AgentConfig.Clear();
        var server = new PairingPipeServer(NullLogger<PairingPipeServer>.Instance);
        await server.StartAsync(default);
        try
        {
            // A message without deviceToken gets an error reply and saves nothing.
            Assert.Contains("\"error\"", await Pipe.AskAsync("Obdanor.Pairing", """{"childId":"kid"}"""));
            Assert.False(AgentConfig.Load().IsComplete);

            var reply = await Pipe.AskAsync("Obdanor.Pairing", """{"childId":"kid","deviceToken":"tok-secret","pollSeconds":30}""");

            Assert.Contains("paired", reply);
            var config = AgentConfig.Load();
            Assert.Equal((AgentConfig.DefaultApiBaseUrl, "kid", "tok-secret", 30),
                (config.ApiBaseUrl, config.ChildId, config.DeviceToken, config.PollSeconds));
            // The token must not appear in plain text in the file on disk.
            Assert.DoesNotContain("tok-secret", File.ReadAllText(AgentConfig.ConfigPath));
        }
        finally
        {
            await server.StopAsync(default);
            AgentConfig.Clear();
        }
    }

    [Fact]
    public async Task Web_filtering_blocks_sends_allowed_direct_and_the_rest_filtered()
    {
        // Stand-in upstreams on this machine: each echoes the query with its own marker byte.
        using var filtered = Upstream("127.0.0.4", 0xF1);
        // Port 53 is below 1024, so binding these upstreams may need elevated rights.
        using var direct = Upstream("127.0.0.5", 0xD1);
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Dns:FilteredUpstream"] = "127.0.0.4",
            ["Dns:DirectUpstream"] = "127.0.0.5",
        }).Build();
        var log = new ListLogger<NetworkEnforcer>();
        using var network = new NetworkEnforcer(log, settings);
        var content = new PolicyContent { Enabled = true, BlockedDomains = ["games.example"], AllowedDomains = ["school.example"] };
        try
        {
            // After a restart, the first teardown reverts what an earlier run set (netsh fails off Windows).
            await network.TeardownAsync(default);
            // Teardown tries to remove the firewall rule even when this run never set it.
            Assert.Contains(log.Lines, l => l.Contains("firewall delete rule"));

            await network.ApplyAsync(new DevicePolicy { ProtectionActive = true, Content = content }, default);

            var blocked = await AskDns("www.games.example", DnsMessage.TypeA);
            // Bytes 6 and 7 of a DNS header hold the answer count.
            Assert.Equal([0, 1], blocked[6..8]);                    // one answer ...
            // The last four bytes are the A record data.
            Assert.Equal([0, 0, 0, 0], blocked[^4..]);              // ... 0.0.0.0
            // The upstream appends its marker as the final byte, so the last byte shows which
            // upstream answered.
            Assert.Equal(0xD1, (await AskDns("school.example", DnsMessage.TypeA))[^1]);
            Assert.Equal(0xF1, (await AskDns("news.example", DnsMessage.TypeA))[^1]);

            // With filtering disabled, every query goes to the direct upstream.
            await network.ApplyAsync(new DevicePolicy { ProtectionActive = true, Content = new() { Enabled = false } }, default);
            Assert.Equal(0xD1, (await AskDns("news.example", DnsMessage.TypeA))[^1]);
        }
        finally
        {
            await network.TeardownAsync(default);
        }
    }

    [Fact]
    public async Task Blocked_app_is_closed_and_the_block_status_pipe_shows_it()
    {
        using var dir = new TempDir();
        // The process is named obbetra-test-game, without .exe.
        using var game = dir.StartApp("obbetra-test-game");
        var state = new BlockState();
        var enforcer = new ProcessEnforcer(NullLogger<ProcessEnforcer>.Instance, state);
        var status = new BlockStatusPipeServer(state, NullLogger<BlockStatusPipeServer>.Instance);
        await status.StartAsync(default);
        try
        {
            var until = DateTimeOffset.UtcNow.AddHours(1);
            await enforcer.ApplyAsync(new DevicePolicy
            {
                ProtectionActive = true, TeardownAt = until, Content = new() { BlockedApps = ["OBBETRA-TEST-GAME.exe"] },
            }, default);

            // Waits up to 5 s for the enforcer to close the app.
            Assert.True(game.WaitForExit(5000));
            var reply = JsonSerializer.Deserialize<BlockState.Snapshot>(await Pipe.AskAsync("Obdanor.BlockStatus", "?"), DevicePolicy.JsonOptions)!;
            Assert.True(reply.Active);
            Assert.Equal(until, reply.TeardownAt);
            // The snapshot keeps the names exactly as the policy gave them.
            Assert.Equal(["OBBETRA-TEST-GAME.exe"], reply.BlockedApps);

            await enforcer.TeardownAsync(default);
            Assert.Contains("\"active\":false", await Pipe.AskAsync("Obdanor.BlockStatus", "?"));
        }
        finally
        {
            await status.StopAsync(default);
            if (!game.HasExited) game.Kill();
        }
    }

    [Fact]
    public async Task Install_restriction_is_logged_even_when_another_layer_fails()
    {
        var log = new ListLogger<LoggingEnforcer>();
        var compositeLog = new ListLogger<CompositeEnforcer>();
        // The failing layer comes first, and the logging layer must still run after it.
        var composite = new CompositeEnforcer([new FailingEnforcer(), new LoggingEnforcer(log)], compositeLog);

        await composite.ApplyAsync(new DevicePolicy { ProtectionActive = true, Content = new() { BlockInstall = true } }, default);
        await composite.TeardownAsync(default);

        Assert.Contains(log.Lines, l => l.Contains("blockInstall=True"));
        Assert.Contains(log.Lines, l => l.Contains("install restriction lifted"));
        // One logged failure for apply and one for teardown.
        Assert.Equal(2, compositeLog.Lines.Count(l => l.Contains("FailingEnforcer")));
    }

    [Fact]
    public async Task Running_apps_are_collected_and_reported_to_observed_apps()
    {
        using var dir = new TempDir();
        using var first = dir.StartApp("obbetra-test-app");
        using var second = dir.StartApp("obbetra-test-app");
        using var api = new LocalApi(_ => (200, "{}"));
        try
        {
            var apps = AppInventory.Collect();

            // Two processes with the same exe give a single entry.
            Assert.Single(apps, a => a.ExeName == "obbetra-test-app");
            // The service never lists its own exe.
            Assert.DoesNotContain(apps, a => a.ExeName == AppInventory.Self);
            Assert.True(await new ObservedAppsClient(new HttpClient(), api.Paired()).ReportAsync(apps, default));
            Assert.Equal(("POST", "/v1/children/kid/observed-apps", "Bearer tok-1"),
                (api.Requests[0].Method, api.Requests[0].Path, api.Requests[0].Auth));
            Assert.Contains("\"exeName\":\"obbetra-test-app\"", api.Requests[0].Body);
        }
        finally
        {
            first.Kill();
            second.Kill();
        }
    }

    [Fact]
    public async Task App_request_is_relayed_and_while_offline_saved_then_sent()
    {
        using var dir = new TempDir();
        var queue = new AppRequestQueue(dir.File("requests.json"));
        var server = new WebSessionPipeServer(Http.Factory, queue, NullLogger<WebSessionPipeServer>.Instance);
        var api = new LocalApi(_ => (200, """{"item":{"id":"r1"}}"""));
        AgentConfig.Clear();
        await server.StartAsync(default);
        try
        {
            // Before pairing, the pipe answers unpaired.
            Assert.Contains("unpaired", await Pipe.AskAsync("Obdanor.WebSession", """{"appRef":"game.exe"}"""));
            var config = api.Paired();
            // The pipe server picks up the saved config on its next request, with no restart.
            config.Save();

            var sent = await Pipe.AskAsync("Obdanor.WebSession", """{"appRef":"game.exe"}""");
            // The reply is the API's JSON with an outcome field added.
            Assert.Equal("""{"item":{"id":"r1"},"outcome":"sent"}""", sent);
            Assert.Contains("\"itemRef\":\"game.exe\"", api.Requests[0].Body);

            // Closing the listener leaves the API unreachable, so the request is queued.
            api.Dispose();   // offline
            Assert.Contains("\"saved\":true", await Pipe.AskAsync("Obdanor.WebSession", """{"appRef":"minecraft.exe"}"""));
            Assert.Equal(["minecraft.exe"], queue.Pending().Select(e => e.Ref));

            using var back = new LocalApi(_ => (200, """{"item":{"id":"r2"}}"""));
            var flushed = await ContentRequestClient.FlushAsync(new ContentRequestClient(new HttpClient(), back.Paired()), queue, default);
            Assert.Equal(ContentRequestClient.Flushed.Done, flushed);
            Assert.True(queue.IsEmpty);
            Assert.Contains("\"itemRef\":\"minecraft.exe\"", back.Requests[0].Body);
        }
        finally
        {
            await server.StopAsync(default);
            api.Dispose();
            AgentConfig.Clear();
        }
    }

    [Fact]
    public async Task Update_check_finds_a_newer_version_and_a_crash_is_reported()
    {
        using var api = new LocalApi(path => path == "/v1/agent/latest" ? (200, """{"version":"99.0.0"}""") : (200, "{}"));
        using var current = new LocalApi(_ => (200, """{"version":"1.0.0"}"""));
        var checker = new UpdateChecker(Http.Factory, NullLogger<UpdateChecker>.Instance);

        Assert.True(await checker.CheckAsync(api.Paired(), default));
        // An equal version is not an update.
        Assert.False(await checker.CheckAsync(current.Paired(), default));
        // An unreachable API gives false rather than an exception.
        Assert.False(await checker.CheckAsync(new AgentConfig { ApiBaseUrl = "http://127.0.0.1:1" }, default));

        // The test reads the recorded requests right away, so the report must have been sent by
        // the time Report returns.
        ClientErrorReporter.Report(api.Paired(), new InvalidOperationException("boom"));
        var report = api.Requests.Single(r => r.Path == "/v1/children/kid/client-errors");
        Assert.Equal("Bearer tok-1", report.Auth);
        using var body = JsonDocument.Parse(report.Body);
        Assert.Equal("boom", body.RootElement.GetProperty("message").GetString());
        Assert.Contains("InvalidOperationException", body.RootElement.GetProperty("detail").GetString());
        Assert.Equal("1.0.0.0", body.RootElement.GetProperty("version").GetString());
    }

    private static UdpClient Upstream(string address, byte marker)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 53));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult query;
                try { query = await udp.ReceiveAsync(); }
                catch { return; }
                // The query with the marker appended is not a valid DNS answer. The tests check
                // only the last byte.
                byte[] answer = [.. query.Buffer, marker];
                await udp.SendAsync(answer, answer.Length, query.RemoteEndPoint);
            }
        });
        return udp;
    }

    private static async Task<byte[]> AskDns(string host, ushort type)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var query = DnsMessage.WriteQuery(7, host, type);
        await udp.SendAsync(query, query.Length, new IPEndPoint(IPAddress.Loopback, 53));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The timeout turns a missing answer into a failure instead of a hang.
        return (await udp.ReceiveAsync(timeout.Token)).Buffer;
    }

    /// <summary>
    /// Both methods throw synchronously rather than returning a faulted task.
    /// </summary>
    private sealed class FailingEnforcer : IPolicyEnforcer
    {
        public Task ApplyAsync(DevicePolicy policy, CancellationToken ct) => throw new InvalidOperationException("layer down");
        public Task TeardownAsync(CancellationToken ct) => throw new InvalidOperationException("layer down");
    }
}
