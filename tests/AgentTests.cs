/*
 * Drives an Agent with a FakeClock and a DryRunLockActuator that records each lock into a list, so
 * a day's countdown can be stepped by setting the clock and calling Engine.Tick. Make deletes the
 * saved day in the log folder and builds a fresh agent at Start. Restart builds one over whatever
 * that file holds. Each test then checks the states reported through StateChanged, the end times
 * and how many locks reached the actuator.
 */
using PcOff.App;
using PcOff.Core;
using Xunit;

namespace PcOff.Tests;

/// <summary>
/// Joins the disk collection, so these tests never run in parallel with others that read and delete
/// the same files in Log.Folder.
/// </summary>
[Collection("disk")]
public class AgentTests
{
    // Monday 2026-12-14, 17:00 on this machine; the default rule ends the day at 18:00.
    internal static readonly DateTimeOffset Start = new(new DateTime(2026, 12, 14, 17, 0, 0, DateTimeKind.Local));

    /// A first start: no saved day.
    internal static (Agent Agent, FakeClock Clock, List<string> Locks) Make(AppSettings? settings = null)
    {
        // The folder must exist first: File.Delete ignores a missing file but throws on a missing
        // directory.
        Directory.CreateDirectory(Log.Folder);
        File.Delete(Path.Combine(Log.Folder, "today.dat"));
        return Restart(new FakeClock(Start), settings);
    }

    /// A start that finds what the last run saved.
    internal static (Agent Agent, FakeClock Clock, List<string> Locks) Restart(FakeClock clock, AppSettings? settings = null)
    {
        var locks = new List<string>();
        // The actuator's callback is locks.Add, so every lock the agent would perform becomes one
        // list entry a test can count.
        var agent = new Agent(clock, settings ?? new AppSettings(), new DryRunLockActuator(locks.Add));
        // One tick at once, so Current and EndAt already reflect the clock before a test
        // subscribes or asserts.
        agent.Engine.Tick();
        return (agent, clock, locks);
    }

    [Fact]
    public void Countdown_warns_at_each_step_then_locks_through_the_actuator_and_logs_it()
    {
        var (agent, clock, locks) = Make();
        var seen = new List<AgentState>();
        agent.Engine.StateChanged += (_, s) => seen.Add(s);
        // With the default 30-10-5 steps and the end at 60 minutes: 29 stays Working, 30 enters
        // WarningFirst, 31 changes nothing, 50 gives WarningSecond, 55 WarningFinal, 59 nothing,
        // and 60 Locked, so only the four real changes are reported.
        foreach (var at in new[] { 29, 30, 31, 50, 55, 59, 60 })
        {
            clock.Set(Start.AddMinutes(at));
            agent.Engine.Tick();
        }
        Assert.Equal([AgentState.WarningFirst, AgentState.WarningSecond, AgentState.WarningFinal, AgentState.Locked], seen);
        // The lock reaches the actuator once, on the change into Locked, not on every tick.
        Assert.Single(locks);
        // The transition is kept both in the in-memory log and in the log file.
        Assert.Contains(Log.Snapshot(), l => l.Contains("WarningFinal → Locked"));
        Assert.Contains("WarningFinal → Locked", File.ReadAllText(Log.FilePath));
    }

    [Fact]
    public void A_warning_already_due_at_start_is_reported_by_the_first_tick_after_subscribing()
    {
        Directory.CreateDirectory(Log.Folder);
        File.Delete(Path.Combine(Log.Folder, "today.dat"));   // a fresh day, started 4 minutes before its end
        // No tick runs here, so the first Tick after subscribing is the one that finds four
        // minutes left, already inside the 5 minute final step.
        var agent = new Agent(new FakeClock(Start.AddMinutes(56)), new AppSettings(), new DryRunLockActuator(_ => { }));
        var seen = new List<AgentState>();
        agent.Engine.StateChanged += (_, s) => seen.Add(s);   // as App does, after the agent is made
        agent.Engine.Tick();
        // The earlier steps were never entered, so only the state now due is reported.
        Assert.Equal([AgentState.WarningFinal], seen);
    }

    [Fact]
    public void Personal_extension_moves_the_end_counts_and_is_blocked_when_used_up()
    {
        // Two extensions a day of at most 30 minutes each, so the offered choices stop at 30.
        var (agent, clock, _) = Make(new AppSettings { ExtPerDay = 2, ExtMaxMinutes = 30 });
        var p = agent.Offer("test");
        Assert.Equal([TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30)], p.Choices);
        // PreviewEnd adds a choice to the current end without applying it: 60 + 30 = 90 minutes
        // after Start.
        Assert.Equal(Start.AddHours(1).AddMinutes(30), p.PreviewEnd(TimeSpan.FromMinutes(30)));
        p.Apply(TimeSpan.FromMinutes(30));
        // EndAt moves to 90 while BaseEnd keeps the rule's end at 60; one extension and 30 minutes
        // are counted.
        Assert.Equal((Start.AddMinutes(90), Start.AddMinutes(60), 1, 30),
            (agent.Engine.EndAt, agent.Engine.BaseEnd, agent.Engine.ExtUsed, agent.Engine.ExtTotalMinutes));

        // from the lock: the end moves from now, not from the passed end, and the covers' state leaves Locked
        clock.Set(Start.AddMinutes(100));
        // At 100 minutes the extended end of 90 has passed, so this tick locks.
        agent.Engine.Tick();
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
        agent.Offer("cover").Apply(TimeSpan.FromMinutes(15));
        // 100 + 15 = 115: the extension counts from now.
        Assert.Equal(Start.AddMinutes(115), agent.Engine.EndAt);
        // 15 minutes left falls inside the 30 minute first step.
        Assert.Equal(AgentState.WarningFirst, agent.Engine.Current.State);

        var used = agent.Offer("test");
        // Both daily extensions are used, so the offer cannot extend and carries a reason instead.
        Assert.False(used.CanExtend);
        Assert.NotNull(used.Blocked);
    }

    [Fact]
    public void Demo_schedule_offers_short_choices_first_and_ends_in_90_seconds()
    {
        var (agent, _, _) = Make();
        // The demo replaces the end with one 90 seconds from now, and its first choice is 30
        // seconds.
        agent.StartDemo();
        Assert.True(agent.IsDemo);
        Assert.Equal(Start.AddSeconds(90), agent.Engine.EndAt);
        Assert.Equal(TimeSpan.FromSeconds(30), agent.Offer("test").Choices[0]);
        // Back on the rule: the end an hour after Start.
        agent.ResetDefault();
        Assert.Equal((Start.AddHours(1), false), (agent.Engine.EndAt, agent.IsDemo));
    }

    [Fact]
    public void Armed_guard_turns_a_sudden_lock_into_the_final_warning_until_LockAt()
    {
        var (agent, clock, locks) = Make();
        clock.Set(Start.AddMinutes(61));   // the clock jumped past the end
        // The end at 60 has already passed; armed, the guard shows the final warning for the 5
        // minute final step, to 66, instead of locking at once.
        agent.Engine.ArmGuard();
        Assert.Equal(AgentState.WarningFinal, agent.Engine.Current.State);
        Assert.Equal(Start.AddMinutes(66), agent.Engine.LockAt);
        clock.Set(Start.AddMinutes(66));
        agent.Engine.Tick();
        Assert.Equal(AgentState.Locked, agent.Engine.Current.State);
        // The lock comes only when the hold runs out, and reaches the actuator once.
        Assert.Single(locks);
    }
}
