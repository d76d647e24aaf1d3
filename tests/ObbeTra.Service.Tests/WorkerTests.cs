/*
 * AgentWorker runs against a fake IWorld whose clock moves only when the worker asks to delay, so
 * minutes of polling finish at once. Each test queues scripted poll results, and PollAsync takes
 * the next one. DelayAsync advances UtcNow and runs an optional hook. Once the script is used up,
 * DelayAsync cancels the worker, which ends the run. Tests then check the recording enforcer's
 * calls and what the fake world saw: cache, cleared config, report and flush counts, and elapsed
 * time.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static ObbeTra.Service.PolicyClient;

namespace ObbeTra.Service.Tests;

/// <summary>The worker's branches, driven through its IWorld seam.</summary>
public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// The fake world replaces real polling, so this URL only has to make the config look paired.
    /// </summary>
    private static readonly AgentConfig PairedConfig = new() { ApiBaseUrl = "http://127.0.0.1:1", ChildId = "kid", DeviceToken = "tok-1" };
    private static readonly DevicePolicy Active = new() { ProtectionActive = true };

    private readonly TempDir _dir = new();
    private readonly RecordingEnforcer _enforcer = new();
    private readonly FakeWorld _world = new();
    private readonly AppRequestQueue _requests;

    /// <summary>
    /// The queue lives in this test's temp folder, so every test starts with an empty queue.
    /// </summary>
    public WorkerTests() => _requests = new AppRequestQueue(_dir.File("requests.json"));

    public void Dispose() => _dir.Dispose();

    private Task RunAsync() => _world.RunAsync(new AgentWorker(NullLogger<AgentWorker>.Instance, _world, _enforcer, _requests));

    [Fact]
    public async Task Unpaired_worker_idles_until_paired_then_polls_and_applies()
    {
        // An empty config counts as unpaired. The first delay pairs it, so the worker waits
        // UnpairedRecheck, polls, applies and waits one poll interval before the script runs out.
        _world.Config = new AgentConfig();
        _world.OnDelay = () => _world.Config = PairedConfig;
        _world.Poll(PollStatus.Ok, Active);

        await RunAsync();

        Assert.Equal(AgentWorker.UnpairedRecheck + AgentWorker.PolicyPollInterval, _world.Elapsed);
        Assert.Equal(["apply"], _enforcer.Calls);
        Assert.Same(Active, _world.Cached);
    }

    [Fact]
    public async Task Polled_active_policy_is_applied_by_every_layer_and_cached()
    {
        using var api = new LocalApi(_ => (200, """{"protectionActive":true,"content":{"enabled":true,"blockedApps":["game.exe"]}}"""));
        var network = new RecordingEnforcer();
        // The composite is expected to hand the policy to each layer in turn.
        var composite = new CompositeEnforcer([_enforcer, network], NullLogger<CompositeEnforcer>.Instance);
        _world.Config = api.Paired();
        // This poll goes through a real PolicyClient against LocalApi, so the request path and
        // bearer header are checked too.
        _world.Polls.Enqueue(config => new PolicyClient(new HttpClient(), config).FetchAsync(default));

        await _world.RunAsync(new AgentWorker(NullLogger<AgentWorker>.Instance, _world, composite, _requests));

        Assert.Equal(["apply"], _enforcer.Calls);
        Assert.Equal(["apply"], network.Calls);
        Assert.Equal(["game.exe"], _world.Cached!.Content.BlockedApps);
        Assert.Equal(("GET", "/v1/children/kid/policy", "Bearer tok-1"), (api.Requests[0].Method, api.Requests[0].Path, api.Requests[0].Auth));
    }

    [Fact]
    public async Task Inactive_policy_and_teardown_mode_tear_down()
    {
        // Teardown follows either an inactive policy or EnforcementMode teardown, even when
        // ProtectionActive is true.
        _world.Poll(PollStatus.Ok, new DevicePolicy { ProtectionActive = false });
        _world.Poll(PollStatus.Ok, new DevicePolicy { ProtectionActive = true, EnforcementMode = "teardown" });

        await RunAsync();

        Assert.Equal(["teardown", "teardown"], _enforcer.Calls);
    }

    [Fact]
    public async Task Cached_policy_is_applied_at_start_and_kept_offline_until_its_teardownAt()
    {
        // The cached policy is applied once at start, before any poll. Offline polls keep it until
        // the clock passes TeardownAt at 20 s, and then a single teardown follows.
        _world.Cached = new DevicePolicy { ProtectionActive = true, TeardownAt = _world.UtcNow.AddSeconds(20) };
        _world.Poll(PollStatus.Offline);
        _world.Poll(PollStatus.Offline);   // 15 s later: still before teardownAt
        _world.Poll(PollStatus.Offline);   // 30 s later: past it

        await RunAsync();

        Assert.Equal(["apply", "teardown"], _enforcer.Calls);
    }

    [Fact]
    public async Task Unpaired_at_start_with_a_cached_policy_tears_it_down_and_drops_it()
    {
        // Nothing is scripted, so the first delay stops the run and no poll happens.
        _world.Config = new AgentConfig();
        _world.Cached = Active;
        _requests.Enqueue("kid", "game.exe", DateTime.Now);

        await RunAsync();

        Assert.Equal(["teardown"], _enforcer.Calls);
        Assert.Null(_world.Cached);
        Assert.True(_requests.IsEmpty);
    }

    [Fact]
    public async Task Signed_out_child_tears_down_and_unpairs()
    {
        // The cached policy is applied at start. The signed-out answer then tears down and clears
        // config, cache and queue.
        _world.Cached = Active;
        _requests.Enqueue("kid", "game.exe", DateTime.Now);
        _world.Poll(PollStatus.Ok, new DevicePolicy { ProtectionActive = true, SignedOut = true });

        await RunAsync();

        Assert.Equal(["apply", "teardown"], _enforcer.Calls);
        Assert.True(_world.ConfigCleared);
        Assert.Null(_world.Cached);
        Assert.True(_requests.IsEmpty);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]   // re-paired with a new token while the poll was in flight
    public async Task Coded_401_unpairs_only_while_the_rejected_token_is_current(bool repaired, bool unpaired)
    {
        // The script can swap in a new token before returning Ended. The worker must then leave
        // the fresh pairing alone.
        _world.Polls.Enqueue(_ =>
        {
            if (repaired) _world.Config = new AgentConfig { ApiBaseUrl = "http://127.0.0.1:1", ChildId = "kid", DeviceToken = "tok-2" };
            return Task.FromResult(new PollResult(PollStatus.Ended, null));
        });

        await RunAsync();

        Assert.Equal(unpaired, _world.ConfigCleared);
        Assert.Equal(unpaired ? ["teardown"] : [], _enforcer.Calls);
    }

    [Fact]
    public async Task Apps_are_reported_every_three_minutes()
    {
        // Thirteen polls 15 s apart span 0 s to 180 s, and reports at 0 s and 180 s make two.
        for (var i = 0; i <= 12; i++) _world.Poll(PollStatus.Ok, Active);   // 0 s .. 180 s

        await RunAsync();

        Assert.Equal(2, _world.Reports);
    }

    [Fact]
    public async Task Saved_requests_are_sent_after_a_poll_and_retried_after_the_retry_delay()
    {
        _requests.Enqueue("kid", "game.exe", DateTime.Now);
        // Later makes the worker retry. Across 21 polls spanning 300 s, exactly two flushes must
        // happen: one after a poll and one after the retry delay.
        _world.FlushResult = ContentRequestClient.Flushed.Later;
        for (var i = 0; i <= 20; i++) _world.Poll(PollStatus.Ok, Active);   // 0 s .. 300 s

        await RunAsync();

        Assert.Equal(2, _world.Flushes);
    }

    private sealed class FakeWorld : AgentWorker.IWorld
    {
        /// <summary>
        /// This is the token given to StartAsync, and cancelling it is how a run ends.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly DateTimeOffset _start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public FakeWorld() => UtcNow = _start;

        public AgentConfig Config { get; set; } = PairedConfig;
        public DevicePolicy? Cached { get; set; }
        public Queue<Func<AgentConfig, Task<PollResult>>> Polls { get; } = new();
        public Action? OnDelay { get; set; }
        public bool ConfigCleared { get; private set; }
        public int Reports { get; private set; }
        public int Flushes { get; private set; }
        public ContentRequestClient.Flushed FlushResult { get; set; } = ContentRequestClient.Flushed.Done;
        public DateTimeOffset UtcNow { get; private set; }
        public TimeSpan Elapsed => UtcNow - _start;

        public void Poll(PollStatus status, DevicePolicy? policy = null)
            => Polls.Enqueue(_ => Task.FromResult(new PollResult(status, policy)));

        /// <summary>Runs the worker until every scripted poll is answered.</summary>
        public async Task RunAsync(AgentWorker worker)
        {
            // StartAsync returns once the worker's loop is running. Awaiting ExecuteTask then
            // waits for that loop to exit after cancellation.
            await worker.StartAsync(_stop.Token);
            await worker.ExecuteTask!;
        }

        public AgentConfig LoadConfig() => Config;

        public void ClearConfig()
        {
            Config = new AgentConfig();
            ConfigCleared = true;
        }

        public DevicePolicy? LoadPolicy() => Cached;
        public void SavePolicy(DevicePolicy policy) => Cached = policy;
        public void ClearPolicy() => Cached = null;
        /// <summary>
        /// Dequeue throws if the worker polls more often than scripted. DelayAsync cancels the run
        /// when the script empties, before another poll is due.
        /// </summary>
        public Task<PollResult> PollAsync(AgentConfig config, CancellationToken ct) => Polls.Dequeue()(config);
        /// <summary>
        /// ++Reports &gt; 0 is always true, so every report succeeds while being counted.
        /// </summary>
        public Task<bool> ReportAppsAsync(AgentConfig config, CancellationToken ct) => Task.FromResult(++Reports > 0);

        public Task<ContentRequestClient.Flushed> FlushRequestsAsync(AgentConfig config, AppRequestQueue queue, CancellationToken ct)
        {
            Flushes++;
            return Task.FromResult(FlushResult);
        }

        /// <summary>
        /// Nothing waits: time jumps by the delay and the call completes synchronously. The hook
        /// runs before the empty-script check, so it can change the config for the next loop.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken ct)
        {
            UtcNow += delay;
            OnDelay?.Invoke();
            if (Polls.Count == 0) _stop.Cancel();
            return Task.CompletedTask;
        }
    }
}
