namespace PcOff.Core;

/// <summary>
/// 회사 시간대 기준의 날짜와 목표 시점.
/// </summary>
public static class CompanyDay
{
    /// <summary>id가 없거나 알 수 없으면 null — 호출자가 기기 시간대로 대체.</summary>
    public static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    /// <summary>지금 회사 시간대에서의 날짜.</summary>
    public static DateOnly Date(DateTimeOffset now, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);

    public static DateTimeOffset EndOn(DateOnly day, TimeOnly end, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(end);
        // A skipped local time is moved one hour forward, so a 02:30 end on the spring-forward day
        // becomes 03:30.
        if (zone.IsInvalidTime(local)) local = local.AddHours(1);   // 봄 건너뜀(02:00 ET 등) → 한 시간 밀기
        // For an ambiguous autumn time, GetUtcOffset picks one of the two offsets.
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// <summary>now 이후의 다음 목표 시점.</summary>
    public static DateTimeOffset NextEnd(DateTimeOffset now, TimeOnly end, TimeZoneInfo zone)
    {
        var day = Date(now, zone);
        var t = EndOn(day, end, zone);
        // An end equal to now counts as passed and rolls over to tomorrow's end.
        return t > now ? t : EndOn(day.AddDays(1), end, zone);
    }
}

/// <summary>
/// Arm 뒤 첫 판정에서 남은 시간이 갑자기 줄면 1회에 한해 마지막 경고 단계만큼 유예한다.
/// </summary>
public sealed class FinalWarningGuard
{
    private bool _armed;
    public DateTimeOffset? HoldUntil => _holdUntil;
    private DateTimeOffset? _holdUntil;

    public void Arm() => _armed = true;

    public Decision Apply(Decision d, AgentState before, TimeSpan prevRemaining, DateTimeOffset now, WarningSteps steps)
    {
        // The arm is consumed on every call, so the hold can only start on the first decision
        // after Arm.
        var armed = _armed;
        _armed = false;

        if (_holdUntil is { } h)
        {
            // During the hold, both Locked and a nearer final warning are shown as the final
            // warning ending at h. Once h passes, the plain decision is used again.
            if (d.State is AgentState.WarningFinal or AgentState.Locked && now < h)
                return new(AgentState.WarningFinal, h - now, h);   // 유예 구간
            _holdUntil = null;                                     // 유예 끝 → 판정대로
            return d;
        }

        // 이미 잠긴 뒤라면 유예하지 않는다.
        if (armed && before != AgentState.Locked)
        {
            // The user is promised at most steps.Final, or less if less was left before. With 3
            // min left earlier and Final at 5 min, this gives 3 min.
            var knew = prevRemaining < steps.Final ? prevRemaining : steps.Final;
            var left = d.State == AgentState.Locked ? TimeSpan.Zero : d.Remaining;
            // A hold starts only when the new remaining time drops below what the user was last
            // shown.
            if (knew > TimeSpan.Zero && left < knew)
            {
                _holdUntil = now + knew;
                return new(AgentState.WarningFinal, knew, _holdUntil);
            }
        }
        return d;
    }
}
