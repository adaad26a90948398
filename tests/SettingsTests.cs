/*
 * Checks SettingsHost as built by HostOf, with a theme callback that records each applied theme.
 * Language and theme apply at once and are saved. Rule changes are validated and applied to
 * today's end only when allowed, else saved for the next day. Saving rules ends a running demo,
 * and date exceptions are limited in range and count and move today's end. PlanRuleChange's
 * outcomes are pinned directly. The tests write settings.json and today.dat in Log.Folder and
 * delete them, which is why they share the disk collection.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;
using static PcOff.Tests.AgentTests;

namespace PcOff.Tests;

[Collection("disk")]
public class SettingsTests
{
    /// <summary>
    /// When themes is null, applied themes are simply dropped.
    /// </summary>
    static SettingsHost HostOf(Agent agent, List<string>? themes = null) => agent.Host(v => themes?.Add(v), () => { });

    [Fact]
    public void Language_and_theme_apply_at_once_and_are_saved()
    {
        var themes = new List<string>();
        var host = HostOf(Make().Agent, themes);
        try
        {
            host.SetLanguage("en");
            host.SetTheme("dark");
            Assert.True(L.En);
            // The theme callback fired once, at once.
            Assert.Equal(["dark"], themes);
            var saved = AppSettings.Load();
            Assert.Equal(("en", "dark"), (saved.Language, saved.Theme));
        }
        finally { L.En = false; File.Delete(Path.Combine(Log.Folder, "settings.json")); }
    }

    [Fact]
    public void My_rules_are_refused_for_a_bad_time_too_soon_and_while_ending_else_applied_today()
    {
        var (agent, clock, _) = Make();
        var host = HostOf(agent);
        // Only the H:mm form is accepted, so 6pm is refused.
        Assert.NotNull(host.SaveRules("6pm", "30-10-5", 2, 60, false));
        Assert.NotNull(host.SaveRules("17:20", "30-10-5", 2, 60, false));    // inside the first warning
        // Surrounding spaces are trimmed; 19:00 with 15-5-1 applies at once, moving the end to two
        // hours after Start.
        Assert.Null(host.SaveRules(" 19:00 ", "15-5-1", 3, 30, true));
        Assert.Equal((Start.AddHours(2), TimeSpan.FromMinutes(15)), (agent.Engine.EndAt, agent.Engine.Steps.First));
        Assert.Equal(("19:00", 3, 30, true), (agent.Settings.EndTime, agent.Settings.ExtPerDay, agent.Settings.ExtMaxMinutes, agent.Settings.LockWeekends));

        // after an extension today's end stays; the rule is only saved for the next day
        agent.Offer("test").Apply(TimeSpan.FromMinutes(15));
        // Saved without error, yet today's extended end stays where it was.
        Assert.Null(host.SaveRules("20:00", "15-5-1", 3, 30, true));
        Assert.Equal(Start.AddHours(2).AddMinutes(15), agent.Engine.EndAt);

        clock.Set(Start.AddHours(2).AddMinutes(5));
        agent.Engine.Tick();
        // Ten minutes before the extended end is inside the 15 minute first step, so rules can no
        // longer be edited and the saved end time stays 20:00.
        Assert.False(host.CanEditRules());
        Assert.NotNull(host.SaveRules("21:00", "15-5-1", 3, 30, true));
        Assert.Equal("20:00", agent.Settings.EndTime);
    }

    [Fact]
    public void Saving_rules_ends_a_running_demo()
    {
        var (agent, _, _) = Make();
        agent.StartDemo();
        Assert.True(HostOf(agent).IsDemo());
        Assert.Null(HostOf(agent).SaveRules("18:30", "30-10-5", 2, 60, false));
        // The new rule applies, putting the end at 18:30, 90 minutes after Start.
        Assert.Equal((false, Start.AddMinutes(90)), (agent.IsDemo, agent.Engine.EndAt));
    }

    [Fact]
    public void Date_exceptions_add_and_remove_with_their_refusals_and_move_today()
    {
        Directory.CreateDirectory(Log.Folder);
        File.Delete(Path.Combine(Log.Folder, "today.dat"));
        var today = DateOnly.FromDateTime(DateTime.Now);
        // 10:00 today in the local zone, so today's exception is set well before its 18:00 end.
        var clock = new FakeClock(new DateTimeOffset(today.ToDateTime(new TimeOnly(10, 0)), TimeZoneInfo.Local.GetUtcOffset(today.ToDateTime(new TimeOnly(10, 0)))));
        var (agent, _, _) = Restart(clock, new AppSettings { LockWeekends = true });
        var host = HostOf(agent);
        var tenAm = clock.Now;

        // No error, and the message names the date.
        Assert.Equal((null, today.ToString("MM-dd") + " 예외를 넣었어요."), host.SetException(today, null, false));
        // Today has no lock, so the next end is tomorrow at 18:00; LockWeekends makes tomorrow
        // count whatever weekday it is.
        Assert.Equal(tenAm.Date.AddDays(1).AddHours(18), agent.Engine.EndAt.DateTime);   // no lock today
        // 10:10 is ten minutes away, inside the 30 minute first step, so it is refused.
        Assert.NotNull(host.SetException(today, new TimeOnly(10, 10), false).Result);     // too soon
        Assert.Null(agent.Settings.ExceptionMap[today]);                                  // kept as it was
        // The third argument removes the exception, restoring today's 18:00 end.
        host.SetException(today, null, true);
        Assert.Equal(tenAm.Date.AddHours(18), agent.Engine.EndAt.DateTime);
        Assert.Empty(AppSettings.Load().Exceptions);

        // A date beyond ExceptionDaysAhead is refused.
        Assert.NotNull(host.SetException(today.AddDays(AppSettings.ExceptionDaysAhead + 1), null, false).Result);
        for (var i = 1; i <= AppSettings.MaxExceptions; i++)
            Assert.Null(host.SetException(today.AddDays(i), new TimeOnly(20, 0), false).Result);
        // With MaxExceptions dates already set, a new date is refused.
        Assert.NotNull(host.SetException(today.AddDays(30), null, false).Result);
        // Replacing an existing date adds nothing, so it passes at the limit.
        Assert.Null(host.SetException(today.AddDays(1), null, false).Result);   // the same date is replaced
        Assert.Equal(AppSettings.MaxExceptions, AppSettings.Load().Exceptions.Count);
        File.Delete(Path.Combine(Log.Folder, "settings.json"));
    }

    [Fact]
    public void My_records_with_no_server_known_opens_nothing_and_says_so()
    {
        // With no server address known, OpenWeb opens nothing and only logs.
        HostOf(Make().Agent).OpenWeb("me");
        Assert.Contains(Log.Snapshot(), l => l.Contains("[웹] 서버 주소를 모름"));
    }

    [Fact]
    public void PlanRuleChange_branches()
    {
        var now = Start;
        var end = Start.AddHours(1);
        var first = TimeSpan.FromMinutes(30);
        // A new end 29 minutes away, inside the 30 minute first step, is too soon.
        Assert.Equal(RuleChange.TooSoon, WorkDay.PlanRuleChange(now, end, end, now.AddMinutes(29), first, false));
        // When stopped is true, the rule is only saved.
        Assert.Equal(RuleChange.SaveOnly, WorkDay.PlanRuleChange(now, end, end, end.AddHours(1), first, stopped: true));
        // When the current end differs from the rule's base end, after an extension or once the
        // day has moved on, the rule is only saved.
        Assert.Equal(RuleChange.SaveOnly, WorkDay.PlanRuleChange(now, end.AddMinutes(15), end, end.AddHours(1), first, false));
        Assert.Equal(RuleChange.SaveOnly, WorkDay.PlanRuleChange(end, end.AddDays(1), end, end.AddDays(2), first, false));
        // An unchanged end needs nothing.
        Assert.Equal(RuleChange.Keep, WorkDay.PlanRuleChange(now, end, end, end, first, false));
        // Otherwise the new end applies today.
        Assert.Equal(RuleChange.Apply, WorkDay.PlanRuleChange(now, end, end, end.AddHours(1), first, false));
    }
}
