/*
 * Maps the time left until endAt to one of five states, returning the remaining time and when the
 * next state begins; Locked has no next change.
 */
namespace PcOff.Core;

public sealed record Decision(AgentState State, TimeSpan Remaining, DateTimeOffset? NextChangeAt);

public static class Decider
{
    public static Decision Decide(DateTimeOffset endAt, DateTimeOffset now, WarningSteps steps)
    {
        if (!steps.IsValid) throw new ArgumentException("경고 시점은 첫째 > 둘째 > 마지막 > 0 이어야 합니다.", nameof(steps));
        var rest = endAt - now;
        if (rest <= TimeSpan.Zero) return new(AgentState.Locked, TimeSpan.Zero, null);
        if (rest <= steps.Final) return new(AgentState.WarningFinal, rest, endAt);
        // Bounds are inclusive: with the default steps, 7 minutes left gives WarningSecond, which
        // changes at endAt minus 5 minutes.
        if (rest <= steps.Second) return new(AgentState.WarningSecond, rest, endAt - steps.Final);
        if (rest <= steps.First) return new(AgentState.WarningFirst, rest, endAt - steps.Second);
        return new(AgentState.Working, rest, endAt - steps.First);
    }
}
