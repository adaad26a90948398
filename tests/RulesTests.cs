/*
 * Pins the pure rules. Decider maps an end time and the current time to a state for given warning
 * steps. FinalWarningGuard can turn one sudden lock into a final warning. WorkDay.NextPersonalEnd
 * finds the next end of a personal schedule, honouring weekends and date exceptions. A second
 * class checks that AppSettings.Load replaces bad values in the settings file and drops exceptions
 * it cannot use.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;

namespace PcOff.Tests;

public class RulesTests
{
    /// <summary>
    /// A fixed offset keeps the Decider cases independent of the machine's zone.
    /// </summary>
    static readonly DateTimeOffset End = new(2026, 12, 14, 18, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void Decider_stage_boundaries_are_inclusive()
    {
        var s = WarningSteps.Default;
        // One second before the first step is still Working; each step begins exactly at its
        // boundary.
        Assert.Equal(AgentState.Working, Decider.Decide(End, End.AddMinutes(-30).AddSeconds(-1), s).State);
        Assert.Equal(AgentState.WarningFirst, Decider.Decide(End, End.AddMinutes(-30), s).State);
        Assert.Equal(AgentState.WarningSecond, Decider.Decide(End, End.AddMinutes(-10), s).State);
        var final = Decider.Decide(End, End.AddMinutes(-5), s);
        // In the final step the next change is the end itself.
        Assert.Equal((AgentState.WarningFinal, End), (final.State, final.NextChangeAt!.Value));
        Assert.Equal(AgentState.Locked, Decider.Decide(End, End, s).State);
        // Steps not in falling order (5, then 10, then 1) are refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => Decider.Decide(End, End, new WarningSteps(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(1))));
    }

    [Fact]
    public void FinalWarningGuard_holds_a_sudden_lock_once_for_the_final_step()
    {
        var s = WarningSteps.Default;
        var g = new FinalWarningGuard();
        var now = End.AddMinutes(1);   // the end jumped behind us
        g.Arm();
        // Armed, a Locked decision arriving from Working becomes WarningFinal, held until now plus
        // the 5 minute final step.
        var held = g.Apply(Decider.Decide(End, now, s), AgentState.Working, TimeSpan.FromMinutes(40), now, s);
        Assert.Equal((AgentState.WarningFinal, now.AddMinutes(5)), (held.State, g.HoldUntil!.Value));
        // still inside the hold: the final warning, not the lock
        Assert.Equal(AgentState.WarningFinal, g.Apply(Decider.Decide(End, now.AddMinutes(4), s), held.State, held.Remaining, now.AddMinutes(4), s).State);
        // At now + 5 the hold ends, the lock comes and HoldUntil is cleared, so the guard holds
        // only once.
        Assert.Equal(AgentState.Locked, g.Apply(Decider.Decide(End, now.AddMinutes(5), s), AgentState.WarningFinal, TimeSpan.Zero, now.AddMinutes(5), s).State);
        Assert.Null(g.HoldUntil);

        // no hold without Arm, nor when it was already locked, and never longer than what was left
        var plain = new FinalWarningGuard();
        // Unarmed, the lock passes through unchanged.
        Assert.Equal(AgentState.Locked, plain.Apply(Decider.Decide(End, now, s), AgentState.Working, TimeSpan.FromMinutes(40), now, s).State);
        plain.Arm();
        // Already Locked before, so arming changes nothing.
        Assert.Equal(AgentState.Locked, plain.Apply(Decider.Decide(End, now, s), AgentState.Locked, TimeSpan.Zero, now, s).State);
        var shortHold = new FinalWarningGuard();
        shortHold.Arm();
        // With 3 minutes left, less than the 5 minute final step, the hold keeps the 3.
        Assert.Equal(TimeSpan.FromMinutes(3), shortHold.Apply(Decider.Decide(End, now, s), AgentState.WarningFinal, TimeSpan.FromMinutes(3), now, s).Remaining);
    }

    [Fact]
    public void NextPersonalEnd_skips_weekends_and_follows_exceptions()
    {
        // A Friday at 19:00, an hour past the 18:00 end.
        var friday = new DateTimeOffset(2026, 12, 18, 19, 0, 0, TimeSpan.FromHours(9));
        var six = new TimeOnly(18, 0);
        // With weekends unlocked, the next end is Monday, three days on.
        Assert.Equal(friday.AddDays(3).Date, WorkDay.NextPersonalEnd(friday, six, weekends: false).Date);
        // With weekends locked, the next end is Saturday at 18:00.
        Assert.Equal(friday.AddDays(1).Date.AddHours(18), WorkDay.NextPersonalEnd(friday, six, weekends: true).DateTime);
        var ex = new Dictionary<DateOnly, TimeOnly?>
        {
            [new DateOnly(2026, 12, 19)] = new TimeOnly(13, 0),   // a Saturday that locks
            [new DateOnly(2026, 12, 21)] = null,                  // a Monday that doesn't
        };
        // The Saturday exception locks at 13:00 even though weekends are not locked.
        Assert.Equal(new DateTime(2026, 12, 19, 13, 0, 0), WorkDay.NextPersonalEnd(friday, six, false, ex).DateTime);
        // From Saturday, Sunday is skipped as a weekend and Monday by its exception with no end,
        // leaving Tuesday at 18:00.
        Assert.Equal(new DateTime(2026, 12, 22, 18, 0, 0), WorkDay.NextPersonalEnd(friday.AddDays(1), six, false, ex).DateTime);
        // before today's end, today's end
        Assert.Equal(friday.Date.AddHours(18), WorkDay.NextPersonalEnd(friday.AddHours(-2), six, false).DateTime);
    }
}

/// <summary>
/// Writes and deletes settings.json in Log.Folder, so it shares the disk collection.
/// </summary>
[Collection("disk")]
public class SettingsFileTests
{
    [Fact]
    public void AppSettings_Load_clamps_what_the_file_holds()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        Directory.CreateDirectory(Log.Folder);
        // Unknown language and theme, an impossible end time, bad warnings, out-of-range extension
        // counts, and exceptions dated relative to today, so the date-window checks hold on any
        // run date.
        File.WriteAllText(Path.Combine(Log.Folder, "settings.json"), $$"""
            { "Language": "fr", "Theme": "neon", "EndTime": "25:00", "Warnings": "1-2-3", "ExtPerDay": 9, "ExtMaxMinutes": 45,
              "Exceptions": [ { "Date": "{{today.AddDays(3):yyyy-MM-dd}}", "End": "20:00" },
                              { "Date": "{{today.AddDays(3):yyyy-MM-dd}}", "End": null },
                              { "Date": "{{today.AddDays(-5):yyyy-MM-dd}}", "End": "20:00" },
                              { "Date": "{{today.AddDays(90):yyyy-MM-dd}}", "End": "20:00" },
                              { "Date": "{{today.AddDays(4):yyyy-MM-dd}}", "End": "9pm" } ] }
            """);
        try
        {
            var s = AppSettings.Load();
            // Every refused value reads back as its default: ko, system, 18:00 and 30-10-5, with
            // the extension counts at 2 and 60.
            Assert.Equal(("ko", "system", "18:00", "30-10-5", 2, 60), (s.Language, s.Theme, s.EndTime, s.Warnings, s.ExtPerDay, s.ExtMaxMinutes));
            // Of five exceptions one survives: the later entry for the duplicate date, while the
            // past, too-distant and unparsable ones are dropped.
            var only = Assert.Single(s.Exceptions);
            Assert.Equal(new AppSettings.DayException(today.AddDays(3).ToString("yyyy-MM-dd"), null), only);
            // A null end in ExceptionMap means no lock on that day.
            Assert.Null(s.ExceptionMap[today.AddDays(3)]);
        }
        finally { File.Delete(Path.Combine(Log.Folder, "settings.json")); }
    }
}
