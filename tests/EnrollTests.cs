/*
 * Enrolls agents against an in-process server configured with a device limit, an enrollment code
 * and an organisation name. The first test covers each outcome EnrollAsync can return: an error
 * code, success with a saved device record, or a limit listing the enrolled devices. It then
 * covers a revoked device enrolling again. Unregistered clears the saved day and builds an agent
 * with an optional server link and no device record. The second test shows the company end coming
 * from the policy and being kept in the device file for an offline start. Both delete
 * DeviceStore's file at the end, so later agents start unregistered.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;
using static PcOff.Tests.ServerTests;

namespace PcOff.Tests;

[Collection("disk")]
public class EnrollTests
{
    static Agent Unregistered(ServerLink? link = null)
    {
        Directory.CreateDirectory(Log.Folder);
        File.Delete(Path.Combine(Log.Folder, "today.dat"));
        return new Agent(new FakeClock(AgentTests.Start), new AppSettings(), new DryRunLockActuator(_ => { }), link);
    }

    [Fact]
    public async Task Enrollment_outcomes_and_a_revoked_device_enrolled_again()
    {
        var (server, url) = await StartServer("--Org:DeviceLimit=1", "--Org:EnrollCode=ACME", "--Org:Name=Acme");
        var agent = Unregistered();
        // AllowedServer refuses this http address, while the loopback http url used below is
        // accepted.
        Assert.False(EnrollClient.AllowedServer("http://example.com", out _));
        // A wrong enrollment code is refused with its own error code.
        Assert.Equal("bad_enroll_code", (await agent.EnrollAsync(url, "kim@acme.test", "pw", "NOPE", "pc-1")).Error!.Error);

        var ok = await agent.EnrollAsync(url, "kim@acme.test", "pw", "ACME", "pc-1");
        Assert.Equal("company", ok.Ok!.Edition);
        Assert.Equal((Edition.Company, "company"), (agent.Edition, agent.Engine.Edition));
        var saved = DeviceStore.Load()!;
        // The saved record holds the server's id and token, the organisation name and a 32-byte
        // secret.
        Assert.Equal((ok.Ok.DeviceId, ok.Ok.Token, "Acme", 32), (saved.DeviceId, saved.Token, saved.OrgName, saved.Secret.Length));

        // A wrong password for a known user is refused.
        Assert.Equal("bad_login", (await Unregistered().EnrollAsync(url, "kim@acme.test", "other", "ACME", "pc-2")).Error!.Error);
        // The limit of one device is already taken, so the answer lists the enrolled device
        // instead of enrolling.
        var limit = (await Unregistered().EnrollAsync(url, "kim@acme.test", "pw", "", "pc-2")).Limit!;
        Assert.Equal((1, "pc-1"), (limit.Limit, Assert.Single(limit.Devices).Name));

        // revoked: the heartbeat tells it once, and enrolling again with the old token keeps the device
        var revoked = 0;
        agent.Revoked += () => revoked++;
        // Revokes through the server's API directly, as an administrator would.
        using (var http = new HttpClient()) await http.PostAsync(new Uri(url, $"/api/v1/devices/{saved.DeviceId}/revoke"), null);
        await agent.HeartbeatAsync();
        await agent.HeartbeatAsync();
        // Two heartbeats after the revocation raise Revoked only once.
        Assert.Equal(1, revoked);
        var again = await agent.EnrollAsync(url, "kim@acme.test", "pw", "ACME", "pc-1");
        // Enrolling again with the old token keeps the same device id.
        Assert.Equal(saved.DeviceId, again.Ok!.DeviceId);

        await server.StopAsync();
        // With the server stopped, enrollment fails with the offline error.
        Assert.Equal("offline", (await Unregistered().EnrollAsync(url, "lee@acme.test", "pw", "", "pc-3")).Error!.Error);
        File.Delete(DeviceStore.PathName);
    }

    [Fact]
    public async Task Company_end_comes_from_the_policy_and_is_kept_for_an_offline_start()
    {
        var (server, url) = await StartServer("--Org:EndTime=19:30", "--Org:TimeZone=UTC");
        // A server link without a device record is enough to make the agent Company edition.
        var demo = Unregistered(new ServerLink(url, null));
        Assert.Equal(Edition.Company, demo.Edition);
        await demo.HeartbeatAsync();
        // After the heartbeat the end is the next 19:30 in UTC after Start.
        Assert.Equal(CompanyDay.NextEnd(AgentTests.Start, new TimeOnly(19, 30), TimeZoneInfo.Utc), demo.Engine.EndAt);
        Assert.True(demo.Info().Company);

        var agent = Unregistered();
        await agent.EnrollAsync(url, "park@acme.test", "pw", "DEMO-ORG", "pc-9");
        await agent.HeartbeatAsync();
        // The policy's end time and zone are stored in the device record.
        Assert.Equal(("19:30", "UTC"), (DeviceStore.Load()!.OrgEndTime, DeviceStore.Load()!.OrgTimeZone));
        await server.StopAsync();
        // Built after the server stopped, from the saved record alone, this agent reaches the same
        // end with no heartbeat.
        var offline = new Agent(new FakeClock(AgentTests.Start), new AppSettings(), new DryRunLockActuator(_ => { }),
            Agent.Connect(DeviceStore.Load()), DeviceStore.Load());
        Assert.Equal(demo.Engine.EndAt, offline.Engine.EndAt);
        File.Delete(DeviceStore.PathName);
    }
}
