/*
 * Tests how a workday runs from start to finish: stopping for the day, extending, locking,
 * restarting the agent and rolling over at the next workday start. A fake clock is moved to a
 * local time and the engine is ticked, then its state, end times and recorded locks are checked.
 * Restart rebuilds an agent on the same clock, so saved state must carry over. WorkDayDecideTests
 * calls the pure rules in WorkDay.Decide and WorkDay.Rolled directly, in UTC.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;
using static PcOff.Tests.AgentTests;

namespace PcOff.Tests;

/// <summary>
/// Shares the "disk" collection with the UI tests, so xUnit never runs these at the same time as
/// other tests that touch the saved state.
/// </summary>
[Collection("disk")]
public class WorkdayTests
{
    /// <summary>
    /// Builds local times; in these tests the base end is 18:00 and a new workday starts at 04:00.
    /// </summary>
    static DateTimeOffset At(int day, int hour, int minute = 0) => new(new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Local));

    /// <summary>
    /// Moving the clock does nothing by itself; the engine only reacts on Tick.
    /// </summary>
    static void Run(Agent agent, FakeClock clock, DateTimeOffset to)
    {
        clock.Set(to);
        agent.Engine.Tick();
    }

    [Fact]
    public void Stop_today_pauses_until_the_next_workday_start_then_follows_the_rules()
    {
        var (agent, clock, locks) = Make();
        Run(agent, clock, At(14, 17, 50));
        agent.StopToday();
        // Stopping at 17:50 holds until 04:00 the next day, even though the evening passes the
        // 18:00 end without a lock.
        Assert.Equal(At(15, 4), agent.Engine.StoppedUntil);
        Run(agent, clock, At(14, 23));
        Assert.Equal(AgentState.Working, agent.Engine.Current.State);
        Assert.Empty(locks);
        Run(agent, clock, At(15, 4));
        Assert.Equal((null, At(15, 18)), (agent.Engine.StoppedUntil, agent.Engine.EndAt));
    }

    [Fact]
    public void A_restart_keeps_extensions_and_stops_and_a_lock_covers_at_once()
    {
        var (agent, clock, _) = Make();
        agent.Offer("test").Apply(TimeSpan.FromMinutes(30));
        var again = Restart(clock).Agent;
        // A 30-minute extension gives an end of 18:30 over a base of 18:00 with one extension
        // used, and all three survive the restart.
        Assert.Equal((At(14, 18, 30), At(14, 18), 1), (again.Engine.EndAt, again.Engine.BaseEnd, again.Engine.ExtUsed));

        again.StopToday();
        Assert.Equal(At(15, 4), Restart(clock).Agent.Engine.StoppedUntil);

        var (locked, lclock, _) = Make();
        Run(locked, lclock, At(14, 18, 1));
        // This agent was locked at 18:01, one minute past its end; the restarted agent is locked
        // at once and has one lock on record.
        var (after, _, locks) = Restart(lclock);
        Assert.Equal(AgentState.Locked, after.Engine.Current.State);
        Assert.Single(locks);
    }

    [Fact]
    public void An_end_that_passed_while_off_gives_the_final_warning_first()
    {
        var (_, clock, _) = Make();
        clock.Set(At(14, 18, 10));
        var (agent, _, locks) = Restart(clock);
        // Restarting at 18:10, after the 18:00 end, does not lock at once: the final warning runs
        // and locks at 18:15.
        Assert.Equal((AgentState.WarningFinal, At(14, 18, 15)), (agent.Engine.Current.State, agent.Engine.LockAt));
        Assert.Empty(locks);
        Run(agent, clock, At(14, 18, 15));
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
    }

    [Fact]
    public void After_a_lock_the_next_workday_brings_the_next_end_and_fresh_counts()
    {
        var (agent, clock, _) = Make();
        agent.Offer("test").Apply(TimeSpan.FromMinutes(15));
        var changes = new List<(AgentState, AgentState)>();
        agent.Engine.StateChanged += (a, b) => changes.Add((a, b));
        Run(agent, clock, At(14, 19));
        // At 03:59 the workday has not rolled, so the lock from 19:00 still holds.
        Run(agent, clock, At(15, 3, 59));
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
        Run(agent, clock, At(15, 4));
        // At 04:00 the extended 18:15 end gives way to the next 18:00 and the extension count goes
        // back to zero.
        Assert.Equal((At(15, 18), AgentState.Working, 0), (agent.Engine.EndAt, agent.Engine.Current.State, agent.Engine.ExtUsed));
        Assert.Equal((AgentState.Locked, AgentState.Working), changes[^1]);
    }

    [Fact]
    public void Session_unlock_and_logon_decide_at_once_other_changes_wait()
    {
        var (agent, clock, _) = Make();
        clock.Set(At(14, 18, 1));
        agent.OnSession(SessionChange.Lock);
        // The clock is already past the end, yet a session lock leaves the state unchanged; only
        // the unlock makes the engine decide, and it locks.
        Assert.Equal(AgentState.Working, agent.Engine.Current.State);
        agent.OnSession(SessionChange.Unlock);
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
    }
}

public class WorkDayDecideTests
{
    static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;
    static readonly DateTimeOffset End = new(2026, 12, 14, 18, 0, 0, TimeSpan.Zero);
    static readonly DateTimeOffset Now = End.AddHours(-1);

    [Fact]
    public void Decide_edition_lock_stop_and_later_regular_end()
    {
        // Saved end is 30 minutes past the regular end, with no stop and no lock, recorded under
        // the personal edition.
        var day = new SavedDay(End.AddMinutes(30), null, "personal", End);
        Assert.Equal(new Resume(ResumeKind.Schedule, End.AddMinutes(30)), WorkDay.Decide(day, "personal", End, Now, Utc));
        Assert.Equal(ResumeKind.None, WorkDay.Decide(day, "company", End, Now, Utc).Kind);
        // a recorded lock wins over the edition
        Assert.Equal(ResumeKind.Locked, WorkDay.Decide(day with { LockedAt = End }, "company", End, Now, Utc).Kind);
        // a stop that reaches past the next workday start is dropped, back to the base end
        var far = day with { StoppedUntil = End.AddDays(2) };
        // The dropped stop also drops the saved extension: the end goes back to the base end, not
        // 30 minutes past it.
        Assert.Equal(new Resume(ResumeKind.Schedule, End), WorkDay.Decide(far, "personal", End, Now, Utc));
        // A stop ending ten hours after 18:00 lands on 04:00, the next workday start, so it is
        // kept.
        Assert.Equal(ResumeKind.Stopped, WorkDay.Decide(day with { StoppedUntil = End.AddHours(10) }, "personal", End, Now, Utc).Kind);
        // a later regular end on the same workday replaces the saved one; a passed one is the final warning
        Assert.Equal(End.AddHours(2), WorkDay.Decide(day, "personal", End.AddHours(2), Now, Utc).EndAt);
        // One hour after End is past the saved end of End plus 30 minutes.
        Assert.Equal(ResumeKind.FinalWarning, WorkDay.Decide(day, "personal", End, End.AddHours(1), Utc).Kind);
        // another workday: nothing to resume
        Assert.Equal(ResumeKind.None, WorkDay.Decide(day, "personal", End, End.AddHours(11), Utc).Kind);
    }

    [Fact]
    public void Rolled_only_after_the_end_and_past_the_next_workday_start()
    {
        // The second argument stays End; the first is the end being checked against the current
        // time.
        Assert.False(WorkDay.Rolled(End, End, End.AddHours(9), Utc));     // 03:00 next day: same workday
        Assert.True(WorkDay.Rolled(End, End, End.AddHours(10), Utc));     // 04:00 next day
        Assert.False(WorkDay.Rolled(End.AddDays(1), End, End.AddHours(10), Utc));  // end still ahead
    }
}
