using System;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// 하루의 카운트다운. 틱마다 Decider 로 판정하고 FinalWarningGuard 를 거쳐 상태를 정한다.
/// Avalonia 를 쓰지 않아 테스트가 FakeClock 으로 몬다.
/// </summary>
internal sealed class AgentEngine(IClock clock, DateTimeOffset endAt, WarningSteps steps)
{
    private readonly FinalWarningGuard _guard = new();

    public DateTimeOffset Now => clock.Now;
    public DateTimeOffset EndAt { get; private set; } = endAt;
    public DateTimeOffset BaseEnd { get; private set; } = endAt;
    public DateTimeOffset? StoppedUntil { get; private set; }
    public WarningSteps Steps { get; private set; } = steps;
    /// 실제로 잠기는 시각: 종료 시각, 또는 마지막 경고 유예가 도는 동안 그 끝.
    public DateTimeOffset LockAt => _guard.HoldUntil ?? EndAt;
    /// Starts as Working with no limit, so the first tick reports any other state as a change.
    public Decision Current { get; private set; } = new(AgentState.Working, TimeSpan.MaxValue, null);
    public int ExtUsed { get; private set; }
    public int ExtTotalMinutes { get; private set; }

    public event Action<Decision>? Ticked;
    /// (이전, 새) 상태 — 바뀔 때만.
    public event Action<AgentState, AgentState>? StateChanged;

    public void Tick()
    {
        var before = Current;
        var d = _guard.Apply(Decider.Decide(EndAt, Now, Steps), before.State, before.Remaining, Now, Steps);
        Current = d;
        if (d.State != before.State)
        {
            M0Log.Write($"[상태] {before.State} → {d.State} (종료 {EndAt:HH:mm:ss}, 남은 {d.Remaining:hh\\:mm\\:ss})");
            StateChanged?.Invoke(before.State, d.State);
        }
        Ticked?.Invoke(d);
    }

    /// 새 일정: 종료 시각과 경고 시점을 바꾸고 하루 횟수를 새로 센다.
    public void Schedule(DateTimeOffset end, WarningSteps steps)
    {
        EndAt = BaseEnd = end;
        Steps = steps;
        ExtUsed = ExtTotalMinutes = 0;
        M0Log.Write($"[일정] 종료 {end:yyyy-MM-dd HH:mm:ss}");
        Tick();
    }

    /// 종료 시각과 지금 중 늦은 쪽에서 by 만큼 민다.
    public void Extend(TimeSpan by)
    {
        EndAt = (EndAt > Now ? EndAt : Now) + by;
        ExtUsed++;
        ExtTotalMinutes += (int)Math.Ceiling(by.TotalMinutes);
        M0Log.Write($"[연장] {by.TotalMinutes:0.#}분 → 종료 {EndAt:HH:mm:ss} (오늘 {ExtUsed}회)");
        Tick();
    }

    /// 남은 시간이 갑자기 줄 수 있을 때(시계 맞춤, 재시작) 마지막 경고 유예를 걸고 다시 판정한다.
    public void ArmGuard()
    {
        _guard.Arm();
        Tick();
    }
}
