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
        var (_, clock, _) = AgentTests.Make();
        var demo = new Agent(clock, new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));
        await demo.HeartbeatAsync();
        TimeSpan? opened = null;
        demo.OpenRequestWindow = chosen => opened = chosen;

        var offer = demo.Offer("test");
        Assert.Equal([15, 30, 60], offer.Choices.Select(c => (int)c.TotalMinutes));
        offer.Apply(TimeSpan.FromMinutes(30));
        Assert.Equal(TimeSpan.FromMinutes(30), opened);
        var end = demo.Engine.EndAt;
        await demo.SendRequestAsync(TimeSpan.FromMinutes(30), "deadline");
        Assert.False(demo.Offer("test").CanExtend);                     // one request at a time
        await demo.HeartbeatAsync();
        Assert.Equal(RequestStatus.Approved, demo.Request!.Status);
        Assert.Equal(end.AddMinutes(30), demo.Engine.EndAt);
        Assert.Equal([15, 30], demo.Offer("test").Choices.Select(c => (int)c.TotalMinutes));   // 30 of 60 used this week

        await demo.SendRequestAsync(TimeSpan.FromMinutes(60), "");
        await demo.HeartbeatAsync();
        Assert.Equal(RequestStatus.Rejected, demo.Request!.Status);
        Assert.Equal(end.AddMinutes(30), demo.Engine.EndAt);

        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        await demo.CancelRequestAsync();
        Assert.Equal(RequestStatus.Cancelled, demo.Request!.Status);

        // the demo setup decides a request itself, and counts it into the week
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        Assert.True(demo.SentView().IsDemo);
        demo.SentView().MockApprove();
        Assert.Equal((RequestStatus.Approved, 45), (demo.Request!.Status, demo.Policy!.WeekUsedMinutes));

        await server.StopAsync();
        await demo.SendRequestAsync(TimeSpan.FromMinutes(15), "");
        Assert.NotNull(demo.RequestError);
    }
}
