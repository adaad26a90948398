/*
 * Walks an enrolled company agent through extension requests decided by an in-process server with
 * a weekly cap of 60 minutes and a per-request maximum of 60. Applying an offer only opens the
 * request window, the end moves once a heartbeat brings the approval, and a rejection or a
 * cancellation leaves it in place. An agent linked without a device record then decides its own
 * requests with MockApprove and MockReject. It shows weekly counting, requests made from the lock,
 * and a late approval that keeps the lock.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;
using static PcOff.Tests.ServerTests;

namespace PcOff.Tests;

[Collection("disk")]
public class RequestTests
{
    [Fact]
    public async Task Company_requests_are_approved_rejected_over_the_cap_and_cancelled_through_the_server()
    {
        var (server, url) = await StartServer("--Org:WeeklyCapMinutes=60", "--Org:MaxEachMinutes=60");
        var (agent, clock, _) = AgentTests.Make();
        await agent.EnrollAsync(url, "kim@acme.test", "pw", "DEMO-ORG", "pc-1");
        await agent.HeartbeatAsync();
        TimeSpan? opened = null;
        // Replaces the window opener, so the test records the chosen duration instead of showing a
        // window.
        agent.OpenRequestWindow = chosen => opened = chosen;

        var offer = agent.Offer("test");
        Assert.Equal([15, 30, 60], offer.Choices.Select(c => (int)c.TotalMinutes));
        // In company mode Apply does not move the end; it only opens the request window with the
        // choice.
        offer.Apply(TimeSpan.FromMinutes(30));
        Assert.Equal(TimeSpan.FromMinutes(30), opened);
        var end = agent.Engine.EndAt;
        await agent.SendRequestAsync(TimeSpan.FromMinutes(30), "deadline");
        Assert.False(agent.Offer("test").CanExtend);                     // one request at a time
        await agent.HeartbeatAsync();
        Assert.Equal(RequestStatus.Approved, agent.Request!.Status);
        // The approval arrives with the heartbeat and adds the 30 minutes to the end.
        Assert.Equal(end.AddMinutes(30), agent.Engine.EndAt);
        Assert.Equal([15, 30], agent.Offer("test").Choices.Select(c => (int)c.TotalMinutes));   // 30 of 60 used this week

        // 60 minutes exceed the 30 left this week, so the server rejects it and the end stays.
        await agent.SendRequestAsync(TimeSpan.FromMinutes(60), "");
        await agent.HeartbeatAsync();
        Assert.Equal(RequestStatus.Rejected, agent.Request!.Status);
        Assert.Equal(end.AddMinutes(30), agent.Engine.EndAt);

        await agent.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        await agent.CancelRequestAsync();
        // Cancelling a pending request marks it Cancelled locally.
        Assert.Equal(RequestStatus.Cancelled, agent.Request!.Status);
        File.Delete(DeviceStore.PathName);

        // the demo setup decides a request itself, and counts it into the week; the server decides none of its requests
        var demo = new Agent(clock, new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));
        await demo.HeartbeatAsync();
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        Assert.True(demo.SentView().IsDemo);
        demo.SentView().MockApprove();
        // The local approval adds its 15 minutes to the week's used minutes, which then read 45.
        Assert.Equal((RequestStatus.Approved, 45), (demo.Request!.Status, demo.Policy!.WeekUsedMinutes));
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        demo.SentView().MockReject();
        await demo.HeartbeatAsync();
        // A rejection adds nothing, and the next heartbeat does not overwrite the local decision.
        Assert.Equal((RequestStatus.Rejected, 45), (demo.Request!.Status, demo.Policy!.WeekUsedMinutes));

        // from the cover: the time runs from the request, and an approval after it has passed keeps the lock, also after a restart
        clock.Set(demo.Engine.EndAt.AddMinutes(10));
        // Ten minutes past the end, so this tick locks.
        demo.Engine.Tick();
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        demo.SentView().MockApprove();
        // Approved from the lock, the 15 minutes run from now, not from the passed end.
        Assert.Equal(clock.Now.AddMinutes(15), demo.Engine.EndAt);
        clock.Advance(TimeSpan.FromMinutes(16));
        // 16 minutes later that extension has run out and the tick locks again.
        demo.Engine.Tick();
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        clock.Advance(TimeSpan.FromMinutes(20));
        // The approval comes 20 minutes after the request, past its 15 minutes, so it does not
        // lift the lock.
        demo.SentView().MockApprove();
        // A new agent over the saved day still starts locked.
        var again = new Agent(clock, new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));
        again.Engine.Tick();
        Assert.Equal(AgentState.Locked, again.Engine.Current.State);

        await server.StopAsync();
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        // With the server stopped, sending fails and the error is kept on the agent.
        Assert.NotNull(demo.RequestError);
    }
}
