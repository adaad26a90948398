/*
 * Starts the server app in this process and checks how the agent uses the heartbeat. The policy is
 * kept, a ServerSyncedClock corrects a slow local clock only after two agreeing server answers,
 * and a stopped server shows as offline. The second test drives ServerSyncedClock directly with
 * fixed local and monotonic readings. It shows how Sync classifies an offset and that an exported
 * anchor is restored only under the same boot id with a counter that has not gone back.
 */
using Microsoft.AspNetCore.Builder;
using PcOff.App;
using PcOff.Core;
using PcOff.Server;
using Xunit;

namespace PcOff.Tests;

[Collection("disk")]
public class ServerTests
{
    /// The server stand-in, in this process, on a free loopback port.
    internal static async Task<(WebApplication App, Uri Url)> StartServer(params string[] args)
    {
        // Port 0 lets the system pick a free port; the one bound is read from app.Urls after the
        // start.
        var app = ServerApp.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return (app, new Uri(app.Urls.First()));
    }

    [Fact]
    public async Task Heartbeat_keeps_the_policy_applies_the_server_clock_after_two_answers_and_sees_offline()
    {
        var (server, url) = await StartServer("--Org:Name=Acme");
        // Removes the saved clock anchor, so the first agent starts unsynced.
        File.Delete(Path.Combine(Log.Folder, "clock.dat"));
        var behind = () => DateTimeOffset.Now.AddHours(-1);   // this PC's clock is an hour slow
        var agent = new Agent(new ServerSyncedClock(behind), new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));

        await agent.HeartbeatAsync();
        Assert.True(agent.Link!.Online);
        Assert.Equal("Acme", agent.Policy!.OrgName);
        Assert.True((DateTimeOffset.Now - agent.Engine.Now) > TimeSpan.FromMinutes(59));   // one answer is not enough
        await agent.HeartbeatAsync();
        // The second agreeing answer applies the server time, closing the hour gap.
        Assert.True((DateTimeOffset.Now - agent.Engine.Now).Duration() < TimeSpan.FromSeconds(5));

        // a restart in the same boot uses the saved anchor before any answer
        var again = new Agent(new ServerSyncedClock(behind), new AppSettings(), new DryRunLockActuator(_ => { }));
        Assert.True((DateTimeOffset.Now - again.Engine.Now).Duration() < TimeSpan.FromSeconds(5));

        await server.StopAsync();
        await agent.HeartbeatAsync();
        // A heartbeat to the stopped server marks the link offline.
        Assert.False(agent.Link.Online);
        // The rule text then ends with the offline marker.
        Assert.EndsWith("오프라인", agent.Info().Rule);
    }

    [Fact]
    public void ServerSyncedClock_ignores_small_confirms_large_rejects_absurd_and_restores_only_in_the_same_boot()
    {
        var local = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        var mono = TimeSpan.FromHours(1);
        var clock = new ServerSyncedClock(() => local, () => mono);
        // A one-minute difference is ignored.
        Assert.Equal(ClockSync.Ignored, clock.Sync(local.AddMinutes(1), TimeSpan.Zero).State);
        // 25 hours apart is rejected outright.
        Assert.Equal(ClockSync.Rejected, clock.Sync(local.AddHours(25), TimeSpan.Zero).State);
        // Two hours starts a candidate that needs confirming.
        Assert.Equal(ClockSync.Pending, clock.Sync(local.AddHours(2), TimeSpan.Zero).State);
        mono += TimeSpan.FromSeconds(30);
        Assert.Equal(ClockSync.Pending, clock.Sync(local.AddHours(3), TimeSpan.Zero).State);     // disagrees: a new candidate
        mono += TimeSpan.FromSeconds(30);
        var (state, adjust) = clock.Sync(local.AddHours(3).AddSeconds(30), TimeSpan.FromSeconds(2));
        // The server time is 3 h 30 s ahead and agrees with the candidate, so it is applied: 3 h
        // 30 s plus one second, half the 2 second value passed, gives 3 h 31 s.
        Assert.Equal((ClockSync.Applied, TimeSpan.FromHours(3).Add(TimeSpan.FromSeconds(31))), (state, adjust));
        // Without a boot id nothing is exported.
        Assert.Null(clock.Export(""));

        var anchor = clock.Export("boot-1")!;
        // A different boot id refuses the anchor.
        Assert.False(new ServerSyncedClock(() => local, () => mono).Restore(anchor, "boot-2"));
        Assert.False(new ServerSyncedClock(() => local, () => TimeSpan.FromSeconds(1)).Restore(anchor, "boot-1"));   // counter went back
        var restored = new ServerSyncedClock(() => local, () => mono);
        Assert.True(restored.Restore(anchor, "boot-1"));
        // Restored under the same boot with the counter unchanged, both clocks read alike.
        Assert.Equal(clock.Now, restored.Now);
    }
}
