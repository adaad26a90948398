/*
 * Work-day boundaries in a time zone, where times before the day start count as the previous day.
 * The other methods build on StartOf to find personal end times, plan rule changes, compare work
 * days, decide how a saved day resumes and detect a rolled-over day.
 */
namespace PcOff.Core;

/// <summary>
/// 업무일 경계: 기본 04:00에 하루가 시작되고, 그 전 시각은 전날에 속한다.
/// </summary>
public static class WorkDay
{
    public static readonly TimeOnly DefaultStart = new(4, 0);

    public static DateTimeOffset StartOf(DateTimeOffset t, TimeZoneInfo zone, TimeOnly? dayStart = null)
    {
        var s = dayStart ?? DefaultStart;
        var local = TimeZoneInfo.ConvertTime(t, zone);
        var day = DateOnly.FromDateTime(local.DateTime);
        // With the default 04:00 start, 03:30 local on the 10th gives a work day starting 04:00 on
        // the 9th.
        if (TimeOnly.FromDateTime(local.DateTime) < s) day = day.AddDays(-1);   // 시작 시각 전은 전날
        var at = day.ToDateTime(s);
        return new DateTimeOffset(at, zone.GetUtcOffset(at));
    }

    /// <summary>t가 속한 업무일의 다음 업무일 시작.</summary>
    public static DateTimeOffset NextStart(DateTimeOffset t, TimeZoneInfo zone)
        => StartOf(StartOf(t, zone).AddHours(36), zone);

    /// <summary>now 이후의 다음 개인 목표 시점(주말 규칙, 예외 우선 — 예외 값 null이면 그 날은 잠그지 않음). 90일 안에 없으면 throw.</summary>
    public static DateTimeOffset NextPersonalEnd(DateTimeOffset now, TimeOnly end, bool weekends,
        IReadOnlyDictionary<DateOnly, TimeOnly?>? exceptions = null)
    {
        for (var i = 0; i < 90; i++)
        {
            var day = now.Date.AddDays(i);
            TimeOnly? t;
            // An exception entry overrides the weekend rule, and a null value means nothing is
            // locked that day.
            if (exceptions is not null && exceptions.TryGetValue(DateOnly.FromDateTime(day), out var ex)) t = ex;
            else t = (!weekends && (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)) ? null : end;
            if (t is { } v)
            {
                var x = new DateTimeOffset(day.Add(v.ToTimeSpan()), now.Offset);
                // An end that has already passed today moves on, so now 19:00 with end 18:00
                // returns tomorrow 18:00.
                if (x > now) return x;
            }
        }
        throw new InvalidOperationException("90일 안에 잠그는 날이 없음");
    }

    public static RuleChange PlanRuleChange(DateTimeOffset now, DateTimeOffset currentEnd, DateTimeOffset baseEnd,
        DateTimeOffset newNext, TimeSpan firstWarning, bool stopped)
    {
        // With now 17:45 and a 30-minute first warning, a new end of 18:00 falls before 18:15, so
        // the result is TooSoon.
        if (newNext < now + firstWarning) return RuleChange.TooSoon;
        // If stopped, if the end was moved off base, or if the base end has passed, the rule is
        // saved but today's end is left alone.
        if (stopped || currentEnd != baseEnd || now >= baseEnd) return RuleChange.SaveOnly;
        return newNext == currentEnd ? RuleChange.Keep : RuleChange.Apply;
    }

    public static bool Same(DateTimeOffset a, DateTimeOffset b, TimeZoneInfo zone)
        => StartOf(a, zone) == StartOf(b, zone);

    public static Resume Decide(SavedDay? saved, string edition, DateTimeOffset regularToday, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (saved is null) return Resume.None;
        // The day is placed by its base end when one is set, so a moved EndAt keeps the same work
        // day.
        var dStart = StartOf(saved.BaseEnd ?? saved.EndAt, zone);
        if (StartOf(now, zone) != dStart) return Resume.None;
        if (saved.LockedAt is not null) return new(ResumeKind.Locked, saved.EndAt);
        if (saved.Edition != edition) return Resume.None;
        if (saved.StoppedUntil is { } stopped)
        {
            // A personal stop resumes only while it is still ahead and not past the next work-day
            // start; otherwise the end reverts to base.
            if (edition == "personal" && stopped <= NextStart(dStart, zone) && now < stopped)
                return new(ResumeKind.Stopped, stopped);
            saved = saved with { EndAt = saved.BaseEnd ?? saved.EndAt };   // 지난 것은 취소, 기준으로 복귀
        }
        // A later regular end in the same work day wins, and a result that has already passed
        // resumes at final warning.
        var effective = StartOf(regularToday, zone) == dStart && regularToday > saved.EndAt ? regularToday : saved.EndAt;
        return new(effective > now ? ResumeKind.Schedule : ResumeKind.FinalWarning, effective);
    }

    /// <summary>목표 시점이 지났고 기준 시점 이후 업무일이 바뀌었는지.</summary>
    public static bool Rolled(DateTimeOffset endAt, DateTimeOffset baseEnd, DateTimeOffset now, TimeZoneInfo zone)
        => endAt <= now && StartOf(now, zone) > StartOf(baseEnd, zone);
}
