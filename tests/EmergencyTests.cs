/*
 * Checks the emergency release of a locked agent linked to an in-process server. A six-digit code
 * derived from a device secret and the company day releases the lock once, is saved among the
 * day's used codes and is reported to the server in the background. LockedDemo builds each locked
 * agent. Later steps show that the server refuses a second release for the same device and day,
 * that a release still works offline, and that a code drawn before the policy changes the zone is
 * still taken. The last test pins Normalize, Verify and the reason categories on their edges.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;
using static PcOff.Tests.ServerTests;

namespace PcOff.Tests;

[Collection("disk")]
public class EmergencyTests
{
    /// <summary>
    /// Make supplies the clock and clears the saved day; its own agent is dropped and a linked one
    /// is built over the same clock, then moved a minute past its end so it is locked.
    /// </summary>
    static Agent LockedDemo(Uri url)
    {
        var (_, clock, _) = AgentTests.Make();
        var agent = new Agent(clock, new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));
        clock.Set(agent.Engine.EndAt.AddMinutes(1));
        agent.Engine.Tick();
        return agent;
    }

    [Fact]
    public async Task A_days_code_releases_the_company_cover_once_and_is_reported()
    {
        var (server, url) = await StartServer();
        var agent = LockedDemo(url);
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
        var view = agent.EmergencyView();
        var code = view.DemoCode;
        Assert.Equal(EmergencyCode.For(EmergencyCode.DemoDeviceSecret, CompanyDay.Date(agent.Engine.Now, agent.Engine.Zone)), code);

        // A code that is surely not today's, whatever today's turns out to be.
        var wrong = code == "000000" ? "111111" : "000000";
        view.Redeem(wrong, "기타", TimeSpan.FromMinutes(15));
        // A malformed entry; neither attempt releases the lock.
        view.Redeem("12-34", "기타", TimeSpan.FromMinutes(15));
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);

        var notices = new List<string>();
        agent.Notice += notices.Add;
        // Counts the log lines carrying the server-report marker, so the test can wait for the
        // background report.
        int Reported() => Log.Snapshot().Count(l => l.Contains("[비상] 서버에 알림"));
        var reported = Reported();
        // A space inside the code is accepted; the release sets an end 15 minutes from now, within
        // the first warning step.
        view.Redeem(code[..3] + " " + code[3..], "Outage response", TimeSpan.FromMinutes(15));
        Assert.Equal((AgentState.WarningFirst, agent.Engine.Now.AddMinutes(15)), (agent.Engine.Current.State, agent.Engine.EndAt));
        // The used code is saved with the day, so the same code cannot release twice.
        Assert.Equal([code], DayStore.Load()!.UsedCodes!);
        // After a release the emergency view offers no further extension.
        Assert.False(agent.EmergencyView().Pick.CanExtend);
        var end = agent.Engine.EndAt;
        view.Redeem(code, "기타", TimeSpan.FromMinutes(15));
        // Redeeming the same code again leaves the end where it was.
        Assert.Equal(end, agent.Engine.EndAt);

        // the server holds the first release, so the same device and date again needs a manual check
        for (var i = 0; i < 100 && Reported() == reported; i++) await Task.Delay(50);
        var again = LockedDemo(url);
        var told = new TaskCompletionSource<string>();
        again.Notice += told.SetResult;
        again.EmergencyView().Redeem(code, "기타", TimeSpan.FromMinutes(15));
        // The second agent gets a notice instead of a release, and the first agent's Notice never
        // fired.
        Assert.NotNull(await told.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(notices);

        // offline the release still holds
        await server.StopAsync();
        var offline = LockedDemo(url);
        offline.EmergencyView().Redeem(code, "기타", TimeSpan.FromMinutes(30));
        // Without a server the code alone releases the lock.
        Assert.NotEqual(AgentState.Locked, offline.Engine.Current.State);
    }

    [Fact]
    public async Task The_code_shown_before_the_policy_moves_the_company_date_is_the_one_taken()
    {
        var (server, url) = await StartServer("--Org:TimeZone=Asia/Seoul");   // a day ahead of this PC at 18:01 UTC
        var agent = LockedDemo(url);
        var view = agent.EmergencyView();   // drawn before the first heartbeat: the PC's zone
        // The heartbeat brings the server's zone into the policy, which can move the company date.
        await agent.HeartbeatAsync();
        Assert.Equal("Asia/Seoul", agent.Policy!.TimeZone);
        // The code drawn with the PC's zone still releases after the zone changed.
        view.Redeem(view.DemoCode, "기타", TimeSpan.FromMinutes(15));
        Assert.NotEqual(AgentState.Locked, agent.Engine.Current.State);
        await server.StopAsync();
    }

    [Fact]
    public void EmergencyCode_Normalize_and_Verify_edges()
    {
        // Spaces and the dash are stripped, leaving six ASCII digits.
        Assert.Equal("012345", EmergencyCode.Normalize(" 012-345 "));
        Assert.Null(EmergencyCode.Normalize("０１２３４５"));   // full-width digits
        // Five digits are too short.
        Assert.Null(EmergencyCode.Normalize("12345"));
        Assert.Null(EmergencyCode.Normalize(null));
        var day = new DateOnly(2026, 12, 14);
        var code = EmergencyCode.For(EmergencyCode.DemoDeviceSecret, day);
        Assert.Equal(6, code.Length);
        // Verify normalizes its input, so a dash inside the code still passes.
        Assert.True(EmergencyCode.Verify(EmergencyCode.DemoDeviceSecret, day, code[..2] + "-" + code[2..]));
        Assert.False(EmergencyCode.Verify(EmergencyCode.DemoDeviceSecret, day.AddDays(1), code));   // another day
        Assert.False(EmergencyCode.Verify(new byte[32], day, code));                                // another device
        // A known English category maps to its stored label; an unknown one maps to the fallback
        // label.
        Assert.Equal("장애 대응", EmergencyReasonCategories.Normalize("Outage response"));
        Assert.Equal("기타(알 수 없는 분류)", EmergencyReasonCategories.Normalize("lunch"));
    }
}
