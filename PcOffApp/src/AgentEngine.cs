using System;
using System.Collections.Generic;
using System.Linq;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// 하루의 카운트다운. 틱마다 Decider 로 판정하고 FinalWarningGuard 를 거쳐 상태를 정한다.
/// 하루의 상태가 바뀌면(연장, 잠금, 그만, 새 종료) DayStore 에 남기고, 잠긴 뒤 업무일이 바뀌거나
/// 그만 잠그기가 끝나면 규칙으로 다음 종료를 잡는다. Avalonia 를 쓰지 않아 테스트가 FakeClock 으로 몬다.
/// </summary>
/// <param name="rules">지금 이후의 다음 종료 시각과 경고 시점(설정 또는 회사 정책).</param>
internal sealed class AgentEngine(IClock clock, Func<DateTimeOffset, (DateTimeOffset End, WarningSteps Steps)> rules,
    string edition, TimeZoneInfo zone)
{
    private readonly FinalWarningGuard _guard = new();

    public Func<DateTimeOffset, (DateTimeOffset End, WarningSteps Steps)> Rules { get; set; } = rules;
    /// "personal" / "company" — 저장된 하루가 어느 판의 것인지.
    public string Edition { get; set; } = edition;
    public TimeZoneInfo Zone { get; set; } = zone;

    public DateTimeOffset Now => clock.Now;
    public DateTimeOffset EndAt { get; private set; }
    public DateTimeOffset BaseEnd { get; private set; }
    public DateTimeOffset? LockedAt { get; private set; }
    public DateTimeOffset? StoppedUntil { get; private set; }
    public WarningSteps Steps { get; private set; } = WarningSteps.Default;
    /// 연장이 시작되는 시각: 종료 시각과 지금 중 늦은 쪽 — 미리보기도 이것을 쓴다.
    public DateTimeOffset ExtendFrom => EndAt > Now ? EndAt : Now;
    /// 실제로 잠기는 시각: 종료 시각, 또는 마지막 경고 유예가 도는 동안 그 끝.
    public DateTimeOffset LockAt => _guard.HoldUntil ?? EndAt;
    /// Starts as Working with no limit, so the first tick reports any other state as a change.
    public Decision Current { get; private set; } = new(AgentState.Working, TimeSpan.MaxValue, null);
    public int ExtUsed { get; private set; }
    public int ExtTotalMinutes { get; private set; }
    public List<string> UsedCodes { get; private set; } = [];

    public event Action<Decision>? Ticked;
    /// (이전, 새) 상태 — 바뀔 때만.
    public event Action<AgentState, AgentState>? StateChanged;

    /// 시작: 저장된 하루를 이어 갈지 정한다. 없거나 다른 날이면 규칙대로 새 하루.
    public void Resume(SavedDay? saved)
    {
        var (regular, steps) = Rules(Now);
        var r = WorkDay.Decide(saved, Edition, regular, Now, Zone);
        Log.Write($"[하루] 시작 판단 {r.Kind}" + (r.Kind == ResumeKind.None ? "" : $" {r.EndAt:yyyy-MM-dd HH:mm:ss}"));
        // 판정은 하지 않는다: 시작의 첫 틱이(구독한 뒤) 이미 온 경고도 바뀜으로 알린다.
        if (saved is null || r.Kind == ResumeKind.None) { Schedule(regular, steps, tick: false); return; }
        Steps = steps;
        BaseEnd = saved.BaseEnd ?? saved.EndAt;
        EndAt = r.Kind == ResumeKind.Stopped ? saved.EndAt : r.EndAt;
        StoppedUntil = r.Kind == ResumeKind.Stopped ? r.EndAt : null;
        LockedAt = r.Kind == ResumeKind.Locked ? saved.LockedAt : null;
        (ExtUsed, ExtTotalMinutes, UsedCodes) = (saved.ExtUsed, saved.ExtTotalMinutes, saved.UsedCodes?.ToList() ?? []);
        // 꺼져 있는 동안 종료가 지났으면 바로 잠그지 않고 마지막 경고부터.
        if (r.Kind == ResumeKind.FinalWarning) _guard.Arm();
        Save();
    }

    public void Tick()
    {
        // 그만 잠그기가 끝났거나, 잠긴 뒤 업무일이 바뀌었으면 규칙대로 다음 종료.
        if (StoppedUntil is { } s && Now >= s || StoppedUntil is null && Current.State == AgentState.Locked && WorkDay.Rolled(EndAt, BaseEnd, Now, Zone))
        {
            var (end, steps) = Rules(Now);
            Schedule(end, steps);
            return;
        }
        var before = Current;
        var d = StoppedUntil is { } until
            ? new Decision(AgentState.Working, until - Now, until)
            : _guard.Apply(Decider.Decide(EndAt, Now, Steps), before.State, before.Remaining, Now, Steps);
        Current = d;
        if (d.State != before.State)
        {
            Log.Write($"[상태] {before.State} → {d.State} (종료 {EndAt:HH:mm:ss}, 남은 {d.Remaining:hh\\:mm\\:ss})");
            if (d.State == AgentState.Locked) { LockedAt ??= Now; Save(); }
            StateChanged?.Invoke(before.State, d.State);
        }
        Ticked?.Invoke(d);
    }

    /// 새 일정: 종료 시각과 경고 시점을 바꾸고 하루 횟수를 새로 센다.
    public void Schedule(DateTimeOffset end, WarningSteps steps, bool tick = true)
    {
        EndAt = BaseEnd = end;
        Steps = steps;
        ExtUsed = ExtTotalMinutes = 0;
        UsedCodes = [];
        LockedAt = StoppedUntil = null;
        Log.Write($"[일정] 종료 {end:yyyy-MM-dd HH:mm:ss}");
        Save();
        if (tick) Tick();
    }

    /// 오늘 종료만 옮긴다(규칙 변경) — 횟수는 그대로.
    public void MoveEnd(DateTimeOffset end, WarningSteps steps)
    {
        EndAt = BaseEnd = end;
        Steps = steps;
        Log.Write($"[일정] 오늘 종료를 {end:yyyy-MM-dd HH:mm:ss} 로");
        Save();
        Tick();
    }

    /// ExtendFrom(승인된 신청은 신청한 때의 ExtendFrom)에서 by 만큼 민다. 이미 지난 연장(늦은 승인)은 잠금 기록을 지우지 않는다.
    public void Extend(TimeSpan by, DateTimeOffset? from = null)
    {
        EndAt = (from ?? ExtendFrom) + by;
        ExtUsed++;
        ExtTotalMinutes += (int)Math.Ceiling(by.TotalMinutes);
        if (EndAt > Now) LockedAt = null;
        Log.Write($"[연장] {by.TotalMinutes:0.#}분 → 종료 {EndAt:HH:mm:ss} (오늘 {ExtUsed}회)");
        Save();
        Tick();
    }

    /// 오늘은 그만 잠그기 — until 까지 경고도 잠금도 없다.
    public void Stop(DateTimeOffset until)
    {
        StoppedUntil = until;
        LockedAt = null;
        Log.Write($"[그만] {until:yyyy-MM-dd HH:mm} 까지 잠그지 않음");
        Save();
        Tick();
    }

    /// 남은 시간이 갑자기 줄 수 있을 때(시계 맞춤) 마지막 경고 유예를 걸고 다시 판정한다.
    public void ArmGuard()
    {
        _guard.Arm();
        Tick();
    }

    public void Save() => DayStore.Save(new SavedDay(EndAt, LockedAt, Edition, BaseEnd, ExtUsed, ExtTotalMinutes,
        UsedCodes: UsedCodes, StoppedUntil: StoppedUntil));
}
