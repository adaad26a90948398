using System;
using System.Collections.Generic;
using System.Linq;
using PcOff.Core;

namespace PcOff.App;

/// <summary>사용 연장 선택에 필요한 값과 동작 — Ui.ExtensionPick 이 읽는다.</summary>
internal sealed record ExtensionPrompt(
    bool CanExtend,
    IReadOnlyList<TimeSpan> Choices,
    TimeSpan Default,
    bool IsDemo,
    Func<TimeSpan, DateTimeOffset> PreviewEnd,
    Func<TimeSpan, string> Note,
    Func<TimeSpan, string> GoText,
    Action<TimeSpan> Apply,
    string? Blocked = null,
    string? BlockedSub = null,
    (string Label, Action Run)? BlockedAction = null,
    bool SingleShot = false);

/// <summary>트레이 팝업의 규칙·통계 줄. Version 은 다른 값이 바뀌면 바뀐다.</summary>
internal sealed record TrayInfo(bool Company, string Rule, string StatName, string StatValue)
{
    public int Version => HashCode.Combine(Company, Rule, StatName, StatValue);
}

/// <summary>
/// 앱의 화면 밖 부분: 설정, 엔진, 잠금 실행체를 잇고 연장 제안과 트레이 정보를 만든다.
/// 창은 App 이 띄운다.
/// </summary>
internal sealed class Agent
{
    public AppSettings Settings { get; }
    public AgentEngine Engine { get; }
    public ILockActuator Actuator { get; }
    public Edition Edition { get; } = Edition.Personal;
    public bool IsDemo => Engine.Steps == WarningSteps.Demo;

    public Agent(IClock clock, AppSettings settings, ILockActuator actuator)
    {
        Settings = settings;
        Actuator = actuator;
        Engine = new AgentEngine(clock, now => (RegularEnd(now), Settings.Steps), "personal", TimeZoneInfo.Local);
        Engine.StateChanged += (_, now) =>
        {
            if (now == AgentState.Locked) LockNow("종료 시각 " + Engine.EndAt.ToString("HH:mm:ss"));
        };
        Engine.Resume(DayStore.Load());
    }

    /// ISessionEvents 의 게이팅: 잠금 해제·로그온이면 바로 다시 판정한다.
    public void OnSession(SessionChange c)
    {
        if (c is not (SessionChange.Unlock or SessionChange.Logon)) return;
        M0Log.Write($"[세션] {c} — 다시 판정");
        Engine.Tick();
    }

    /// 설정의 규칙(주말, 날짜별 예외)으로 정한 다음 종료 시각.
    public DateTimeOffset RegularEnd(DateTimeOffset now) =>
        WorkDay.NextPersonalEnd(now, Settings.End, Settings.LockWeekends, Settings.ExceptionMap);

    /// 오늘은 그만 잠그기(개인판): 다음 업무일 시작(04:00)까지.
    public void StopToday() => Engine.Stop(WorkDay.NextStart(Engine.Now, Engine.Zone));

    public void LockNow(string reason)
    {
        var r = Actuator.Lock(reason);
        M0Log.Write($"[잠금] {(Actuator.IsReal ? "실제" : "모의")} — 요청 {r.Requested}, {r.Detail}");
    }

    /// 시연: 90초 뒤 퇴근, 경고 60·30·10초 전.
    public void StartDemo() => Engine.Schedule(Engine.Now.AddSeconds(90), WarningSteps.Demo);

    /// 설정대로 오늘 일정.
    public void ResetDefault() => Engine.Schedule(RegularEnd(Engine.Now), Settings.Steps);

    /// 개인판 사용 연장: 회당 최대까지의 선택지, 하루 횟수 제한. 시연 중에는 30초가 먼저.
    public ExtensionPrompt Offer(string where)
    {
        var e = Engine;
        var choices = AppSettings.MaxChoices.Where(m => m <= Settings.ExtMaxMinutes)
            .Select(m => TimeSpan.FromMinutes(m)).ToList();
        if (IsDemo) choices.Insert(0, TimeSpan.FromSeconds(30));
        var left = Settings.ExtPerDay - e.ExtUsed;
        DateTimeOffset From() => e.EndAt > e.Now ? e.EndAt : e.Now;
        return new ExtensionPrompt(
            CanExtend: left > 0,
            Choices: choices,
            Default: choices[0],
            IsDemo: IsDemo,
            PreviewEnd: span => From() + span,
            Note: _ => L.T($"오늘 {left}회 남음", $"{left} left today"),
            GoText: span => L.T($"{Ui.Span(span)} 연장", $"Extend {Ui.Span(span)}"),
            Apply: span =>
            {
                M0Log.Write($"[연장] {where}에서 {Ui.Span(span)}");
                e.Extend(span);
            },
            Blocked: left > 0 ? null : L.T("오늘 사용 연장을 다 썼어요", "You've used all of today's extensions"),
            BlockedSub: left > 0 ? null : L.T($"하루 {Settings.ExtPerDay}회까지 — 설정에서 바꿀 수 있어요",
                $"Up to {Settings.ExtPerDay} a day — change it in Settings"));
    }

    public TrayInfo Info() => new(
        Edition == Edition.Company,
        $"{Settings.DaysLabel} {Settings.EndTime}",
        L.T("오늘 사용 연장", "Extensions today"),
        L.T($"{Engine.ExtUsed}/{Settings.ExtPerDay}회 · {Ui.Span(TimeSpan.FromMinutes(Engine.ExtTotalMinutes))}",
            $"{Engine.ExtUsed}/{Settings.ExtPerDay} · {Ui.Span(TimeSpan.FromMinutes(Engine.ExtTotalMinutes))}"));
}
