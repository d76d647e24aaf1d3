/*
 * Tests pin down the agent's rules and failure paths, each checked case by case with hand-built
 * inputs. Policy polls run against a LocalApi on loopback, and queue and cache cases run inside a
 * TempDir. The DNS, web-filter, app, account, folder and lock-launch rules are static helpers or a
 * small state object, so they are called directly. The last test walks one LockLaunches object
 * through a single timeline, so the order of its calls matters.
 */
using Xunit;
using static ObbeTra.Service.PolicyClient;

namespace ObbeTra.Service.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Only a 200 whose body parses gives Ok, and only a 401 whose body carries an error code gives
    /// Ended. A 500, or a 200 with a body that is not JSON, counts as Offline, the same as no
    /// answer at all.
    /// </summary>
    [Theory]
    [InlineData(200, """{"protectionActive":true,"teardownAt":"2026-01-01T00:00:00Z","content":{"blockedDomains":["a.example"]}}""", PollStatus.Ok)]
    [InlineData(401, """{"error":"session-ended"}""", PollStatus.Ended)]
    [InlineData(401, "", PollStatus.Offline)]                // a 401 without a code is not an end
    [InlineData(500, """{"error":"oops"}""", PollStatus.Offline)]
    [InlineData(200, "not json", PollStatus.Offline)]
    public async Task Policy_poll_status_follows_the_answer(int status, string body, PollStatus expected)
    {
        // The answer ignores the path, so every request the client makes gets this status and
        // body.
        using var api = new LocalApi(_ => (status, body));

        // Paired() gives a config aimed at this listener with child id kid, and default means the
        // fetch is never cancelled.
        var result = await new PolicyClient(new HttpClient(), api.Paired()).FetchAsync(default);

        Assert.Equal(expected, result.Status);
        // The policy is inspected only for Ok; other statuses are not checked for a null policy.
        if (expected == PollStatus.Ok)
        {
            Assert.True(result.Policy!.ProtectionActive);
            Assert.Equal(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), result.Policy.TeardownAt);
            Assert.Equal(["a.example"], result.Policy.Content.BlockedDomains);
        }
    }

    [Fact]
    public async Task Policy_poll_without_an_answer_is_offline()
    {
        // Nothing is expected to listen on loopback port 1, so the fetch gets no HTTP answer and
        // must report Offline rather than throw.
        var config = new AgentConfig { ApiBaseUrl = "http://127.0.0.1:1", ChildId = "kid", DeviceToken = "t" };
        Assert.Equal(PollStatus.Offline, (await new PolicyClient(new HttpClient(), config).FetchAsync(default)).Status);
    }

    /// <summary>
    /// A 404 is final: the request is removed and Done is returned. A 429 or 503 leaves it queued
    /// and returns Later.
    /// </summary>
    [Theory]
    [InlineData(404, ContentRequestClient.Flushed.Done, 0)]     // final: dropped
    [InlineData(429, ContentRequestClient.Flushed.Later, 1)]    // retried later
    [InlineData(503, ContentRequestClient.Flushed.Later, 1)]
    public async Task Flushing_saved_requests_drops_final_answers_and_keeps_the_rest(int status, ContentRequestClient.Flushed expected, int left)
    {
        using var dir = new TempDir();
        using var api = new LocalApi(_ => (status, "{}"));
        var queue = new AppRequestQueue(dir.File("q.json"));
        queue.Enqueue("kid", "game.exe", DateTime.Now);
        queue.Enqueue("other-kid", "chat.exe", DateTime.Now);

        var result = await ContentRequestClient.FlushAsync(new ContentRequestClient(new HttpClient(), api.Paired()), queue, default);

        Assert.Equal(expected, result);
        // The other child's entry never counts as pending, so left reflects only kid's request.
        Assert.Equal(left, queue.Pending().Count);
        Assert.Single(api.Requests);   // another child's request is never sent
    }

    [Fact]
    public async Task Saved_requests_outlive_a_restart_and_an_unsavable_one_is_an_error()
    {
        using var dir = new TempDir();
        // A second queue over the same file sees the first one's entry, so Enqueue must reach
        // disk.
        new AppRequestQueue(dir.File("q.json")).Enqueue("kid", "game.exe", DateTime.Now);
        Assert.Equal(["game.exe"], new AppRequestQueue(dir.File("q.json")).Pending().Select(e => e.Ref));

        // A plain file is then used as a folder name, so nothing can ever be written to the
        // queue's path.
        File.WriteAllText(dir.File("file"), "");
        var unsavable = new AppRequestQueue(Path.Combine(dir.File("file"), "q.json"));
        var offline = new ContentRequestClient(new HttpClient(), new AgentConfig { ApiBaseUrl = "http://127.0.0.1:1", ChildId = "kid", DeviceToken = "t" });
        // With the server unreachable and the queue unsavable, the request has nowhere to go. The
        // reply must say not-saved, and the queue must not keep the request in memory either.
        var relayed = await ContentRequestClient.RelayAsync(offline, unsavable, "game.exe", DateTime.Now, default);

        Assert.Equal("""{"outcome":"error","error":"not-saved"}""", relayed.Reply);
        Assert.True(unsavable.IsEmpty);
    }

    [Fact]
    public void Policy_cache_round_trips_and_an_unreadable_one_loads_as_none()
    {
        using var dir = new TempDir();
        var cache = new PolicyCache(dir.File("policy.json"));
        cache.Save(new DevicePolicy { ProtectionActive = true, Content = new() { BlockedApps = ["game.exe"] } });
        Assert.Equal(["game.exe"], cache.Load()!.Content.BlockedApps);

        // Corrupt JSON must make Load return null instead of throwing, so callers see no cached
        // policy.
        File.WriteAllText(dir.File("policy.json"), "{broken");
        Assert.Null(cache.Load());
    }

    /// <summary>
    /// Matching is by suffix on label boundaries. Subdomains of games.example are blocked, but
    /// notgames.example is not. Case and a trailing dot are ignored on both the query and the list
    /// entry. A blocked name beats an allowed parent, allowed names go direct, and everything else
    /// goes through filtered forwarding.
    /// </summary>
    [Theory]
    [InlineData("games.example", WebAction.Block)]
    [InlineData("WWW.Games.Example.", WebAction.Block)]        // case and trailing dot ignored
    [InlineData("notgames.example", WebAction.ForwardFiltered)]
    [InlineData("school.example", WebAction.ForwardDirect)]
    [InlineData("games.school.example", WebAction.ForwardDirect)]
    [InlineData("ads.school.example", WebAction.Block)]        // blocked wins over allowed
    public void Web_decision(string domain, WebAction expected)
    {
        var content = new PolicyContent
        {
            Enabled = true,
            BlockedDomains = ["games.example.", "ads.school.example"],
            AllowedDomains = ["School.example"],
        };
        Assert.Equal(expected, WebFilterDecision.Decide(domain, content));
        // With filtering disabled, every name goes direct, even a listed one.
        Assert.Equal(WebAction.ForwardDirect, WebFilterDecision.Decide(domain, new PolicyContent { Enabled = false, BlockedDomains = ["games.example"] }));
    }

    /// <summary>
    /// The first eight bytes follow the DNS header layout: the ID, two flag bytes, the question
    /// count and the answer count. A and AAAA get one answer record whose address is all zeros, 4
    /// bytes for A and 16 for AAAA.
    /// </summary>
    [Theory]
    [InlineData(DnsMessage.TypeA, 0x80, 1, 4)]
    [InlineData(DnsMessage.TypeAaaa, 0x80, 1, 16)]
    [InlineData((ushort)15, 0x83, 0, 0)]                       // MX: NXDOMAIN, no answer
    public void Block_answer_per_query_type(ushort type, byte flags, byte answers, int zeros)
    {
        var query = DnsMessage.WriteQuery(0x1234, "Games.Example", type);
        Assert.True(DnsMessage.TryReadQuestion(query, out var name, out var qtype));
        // The name comes back lower-cased, with the type unchanged.
        Assert.Equal(("games.example", type), (name, qtype));

        var answer = DnsMessage.BuildBlockResponse(query, qtype);

        Assert.Equal([0x12, 0x34, 0x81, flags, 0, 1, 0, answers], answer[..8]);
        Assert.Equal(query[12..], answer[12..query.Length]);       // question echoed
        // The expected length is the query, plus, when there is an answer, 12 bytes of fixed
        // record fields (name, type, class, TTL and data length) and the address. For example, A
        // gives the query length plus 16.
        Assert.Equal(query.Length + (answers == 0 ? 0 : 12 + zeros), answer.Length);
        // For MX, zeros is 0, so ^0.. is empty and this check passes without looking at any byte.
        Assert.All(answer[^zeros..], b => Assert.Equal(0, b));
    }

    [Fact]
    public void Malformed_questions_are_not_read()
    {
        var query = DnsMessage.WriteQuery(1, "games.example", DnsMessage.TypeA);
        // Cutting the last three bytes leaves the type and class after the name incomplete.
        Assert.False(DnsMessage.TryReadQuestion(query[..^3], out _, out _));   // truncated
        var compressed = (byte[])query.Clone();
        // Byte 12 is the first label's length. Setting its top two bits turns it into a
        // compression pointer, which a question must not use.
        compressed[12] = 0xC0;
        Assert.False(DnsMessage.TryReadQuestion(compressed, out _, out _));
    }

    private static readonly IReadOnlySet<string> Critical = AppInventory.CriticalAllowlist;

    /// <summary>
    /// An empty exe is never offerable. The service's own exe and anything under the Windows folder
    /// (matched case-insensitively) are excluded even with a friendly name. Explorer.EXE is
    /// excluded even outside that folder. A WindowsApps package exe is offered only when it has a
    /// friendly name.
    /// </summary>
    [Theory]
    [InlineData("game.exe", "", @"C:\Games\game.exe", true)]
    [InlineData("", "", "", false)]
    [InlineData("ObbeTra.Service.exe", "", @"C:\Program Files\Obdanor\ObbeTra.Service.exe", false)]
    [InlineData("Explorer.EXE", "", @"C:\Games\Explorer.EXE", false)]
    [InlineData("notepad.exe", "Notepad", @"c:\windows\system32\notepad.exe", false)]
    [InlineData("app.exe", "", @"C:\Program Files\WindowsApps\Pkg\app.exe", false)]
    [InlineData("app.exe", "Photos", @"C:\Program Files\WindowsApps\Pkg\app.exe", true)]
    public void Offerable_apps(string exe, string friendlyName, string path, bool expected)
    {
        Assert.Equal(expected, AppInventory.IsOfferable(exe, friendlyName, path, "ObbeTra.Service.exe", Critical, @"C:\Windows\"));
    }

    [Fact]
    public void Without_a_windows_folder_no_path_is_excluded()
    {
        // An empty Windows folder disables the folder check instead of matching every path.
        Assert.True(AppInventory.IsOfferable("notepad.exe", "", @"C:\Windows\notepad.exe", "svc.exe", Critical, ""));
    }

    private static LocalUser User(string name, bool admin, bool builtin = false, bool enabled = true) => new(name, admin, builtin, enabled);

    [Fact]
    public void Account_check()
    {
        var parent = User("parent", admin: true);
        // The account name matches case-insensitively, so KID finds kid. Demotion is Unsafe when
        // the account is missing, when it is built in, or when no other enabled, non-built-in
        // admin would remain.
        Assert.Equal(DemotionOutcome.ShouldDemote, AccountPlan.Evaluate([parent, User("kid", true)], "KID").Outcome);
        Assert.Equal(DemotionOutcome.AlreadyStandard, AccountPlan.Evaluate([parent, User("kid", false)], "kid").Outcome);
        Assert.Equal(DemotionOutcome.Unsafe, AccountPlan.Evaluate([parent], "kid").Outcome);
        Assert.Equal(DemotionOutcome.Unsafe, AccountPlan.Evaluate([parent, User("Administrator", true, builtin: true)], "Administrator").Outcome);
        // The only other admins are disabled or built in: demoting would leave no admin.
        Assert.Equal(DemotionOutcome.Unsafe, AccountPlan.Evaluate(
            [User("kid", true), User("old", true, enabled: false), User("Administrator", true, builtin: true)], "kid").Outcome);
    }

    [Fact]
    public void Directory_writability()
    {
        const string owner = "S-1-5-21-1";
        // No entries means not writable. A Users entry with both flags true, or an entry for the
        // owner SID, makes the folder writable, but an empty owner matches nothing. A Users entry
        // whose last flag is false does not count. An Everyone entry with both flags true is not
        // enough when a Users entry has its first flag false.
        Assert.False(DirectoryWritability.IsWritable([], owner));
        Assert.True(DirectoryWritability.IsWritable([new(true, DirectoryWritability.Users, true)], owner));
        Assert.True(DirectoryWritability.IsWritable([new(true, owner, true)], owner));
        Assert.False(DirectoryWritability.IsWritable([new(true, owner, true)], ""));
        Assert.False(DirectoryWritability.IsWritable([new(true, "S-1-5-32-544", true), new(true, DirectoryWritability.Users, false)], owner));
        Assert.False(DirectoryWritability.IsWritable([new(true, DirectoryWritability.Everyone, true), new(false, DirectoryWritability.Users, true)], owner));
    }

    /// <summary>
    /// The start time is in milliseconds. The defaults put the launch in session 1 under parent
    /// 100, with no shell start time.
    /// </summary>
    private static LaunchFacts Launch(long at, int session = 1, int parent = 100, long? shellStart = null, string exe = "game.exe", string path = @"C:\Games\game.exe")
        => new(exe, "", path, session, parent, at, shellStart);

    [Fact]
    public void Launches_during_lock()
    {
        var locks = new LockLaunches();
        var none = new HashSet<int>();
        Assert.False(locks.WorthReading("game.exe", false, 0));                        // unlocked
        // The lock start is stamped by the first locked sweep, and the later locked sweep keeps
        // that 1 000.
        locks.Sweep(locked: true, nowMs: 1_000);
        locks.Sweep(locked: true, nowMs: 2_000);
        Assert.Equal(1_000, locks.LockSinceMs);

        // 1 500 falls after the lock began, in session 1, and game.exe passes the offerable rules,
        // so it counts as a launch.
        Assert.True(locks.IsLaunch(Launch(1_500), none, "svc.exe", Critical, @"C:\Windows\"));
        Assert.False(locks.StartedInLock(Launch(500), none));                           // before the lock
        Assert.False(locks.StartedInLock(Launch(1_500, session: 0), none));             // session 0
        Assert.False(locks.StartedInLock(Launch(100_000, shellStart: 50_000), none));   // part of a logon
        Assert.False(locks.StartedInLock(Launch(1_500), new HashSet<int> { 100 }));     // parent closing
        // explorer.exe fails the offerable rules, so it is never a lock launch.
        Assert.False(locks.IsLaunch(Launch(1_500, exe: "explorer.exe"), none, "svc.exe", Critical, @"C:\Windows\"));

        // Closing parent 100 at 2 000 makes launches under it ignored until that stamp ages out.
        locks.Closed(100, 2_000);
        Assert.False(locks.StartedInLock(Launch(1_500), none));                         // parent closed recently
        // Showing game.exe at 2 000 debounces it: it is not worth reading again until DebounceMs
        // has passed.
        locks.Shown("game.exe", 2_000);
        Assert.False(locks.WorthReading("game.exe", false, 2_000 + LockLaunches.DebounceMs - 1));
        // closedLastSweep suppresses reading even for an exe never shown.
        Assert.False(locks.WorthReading("chat.exe", closedLastSweep: true, 3_000));

        locks.Sweep(locked: true, nowMs: 2_000 + LockLaunches.DebounceMs);              // stamps age out
        Assert.True(locks.WorthReading("game.exe", false, 2_000 + LockLaunches.DebounceMs));
        Assert.True(locks.StartedInLock(Launch(1_500), none));

        // An unlocked sweep clears the lock start.
        locks.Sweep(locked: false, nowMs: 20_000);
        Assert.Null(locks.LockSinceMs);
        // With a blank friendly name (a single space here), the exe name is used with its first
        // letter capitalised.
        Assert.Equal("Game.exe", LockLaunches.DisplayName("game.exe", " "));
    }
}
