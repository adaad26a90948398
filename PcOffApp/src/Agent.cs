using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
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
internal sealed partial class Agent
{
    public AppSettings Settings { get; }
    public AgentEngine Engine { get; }
    public ILockActuator Actuator { get; }
    /// 회사판: 회사판으로 등록된 기기, 또는 등록 없이 데모 토큰으로 서버에 붙은 데모 설정.
    public Edition Edition => Device?.IsCompany == true || Device is null && Link is { DemoToken: true }
        ? Edition.Company : Edition.Personal;
    public bool IsDemo => Engine.Steps == WarningSteps.Demo;

    private readonly IClock _clock;
    private ClockSync? _lastSync;

    /// 서버 연결 — 없으면 오프라인으로 돈다.
    public ServerLink? Link { get; private set; }
    /// 이 PC 의 등록 정보 — 등록 안 됐으면 null.
    public DeviceIdentity? Device { get; private set; }
    /// 서버가 이 기기의 등록을 해제했다(다시 등록할 때).
    public event Action? Revoked;
    /// 마지막 하트비트로 받은 정책.
    public AgentPolicy? Policy { get; private set; }

    public Agent(IClock clock, AppSettings settings, ILockActuator actuator, ServerLink? link = null, DeviceIdentity? device = null)
    {
        Settings = settings;
        Actuator = actuator;
        Device = device;
        _clock = clock;
        Join(link);
        // 같은 부팅 안의 재시작이면 첫 서버 응답 전에도 저장된 보정값을 쓴다.
        if (clock is ServerSyncedClock synced && ClockStore.Load() is { } anchor)
            Log.Write("[시계] 저장된 서버 기준 " + (synced.Restore(anchor, ClockStore.BootId() ?? "") ? "복원" : "버림(다른 부팅)"));
        Engine = new AgentEngine(clock, Rules, EditionCode, Zone);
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
        Log.Write($"[세션] {c} — 다시 판정");
        Engine.Tick();
    }

    private string EditionCode => Edition == Edition.Company ? "company" : "personal";

    /// 판에 따른 다음 종료와 경고: 회사판은 회사 정책(기본 경고), 개인판은 내 규칙.
    private (DateTimeOffset, WarningSteps) Rules(DateTimeOffset now) => Edition == Edition.Company
        ? (CompanyDay.NextEnd(now, OrgEnd, Zone), WarningSteps.Default) : (RegularEnd(now), Settings.Steps);

    /// 회사 정책의 종료 시각 — 받은 정책, 없으면 등록 정보에 남겨 둔 값(오프라인 시작), 그것도 없으면 18:00.
    private string? OrgEndTime => Policy?.EndTime ?? Device?.OrgEndTime;
    private string? OrgTimeZone => Policy?.TimeZone ?? Device?.OrgTimeZone;
    private TimeOnly OrgEnd => TimeOnly.TryParseExact(OrgEndTime, "HH:mm", out var t) ? t : new(18, 0);
    private TimeZoneInfo Zone => Edition == Edition.Company ? CompanyDay.Zone(OrgTimeZone) ?? TimeZoneInfo.Local : TimeZoneInfo.Local;

    private void Join(ServerLink? link)
    {
        Link = link;
        if (link is not null) link.Revoked += () => Revoked?.Invoke();
    }

    /// 등록: 서버에 보내고, 되면 기기 정보를 저장하고 그 판과 그 서버로 바꾼다. 등록 해제 뒤면 이전 토큰으로 다시 등록.
    public async Task<EnrollClient.Result> EnrollAsync(Uri server, string email, string password, string code, string deviceName)
    {
        var r = await EnrollClient.EnrollAsync(server, new EnrollRequest(email, password, code, deviceName,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription, BuildInfo.Version), Device?.Token);
        if (r.Ok is not { } ok) return r;
        var before = Edition;
        Device = new DeviceIdentity(ok.DeviceId, server.ToString(), ok.Token, Convert.FromBase64String(ok.Secret),
            ok.Edition, ok.OrgName ?? "", ok.UserName ?? "", deviceName);
        DeviceStore.Save(Device);
        Join(new ServerLink(server, ok.Token));
        Policy = null;   // 정책은 새 연결의 첫 하트비트에서 다시 받는다

        Log.Write($"[등록] {server.Authority} 에 {ok.Edition} 판으로 등록됨 — {deviceName}");
        (Engine.Edition, Engine.Zone) = (EditionCode, Zone);
        if (Edition != before)
        {
            var (end, steps) = Rules(Engine.Now);
            Engine.Schedule(end, steps);
        }
        return r;
    }

    /// 설정의 규칙(주말, 날짜별 예외)으로 정한 다음 종료 시각.
    public DateTimeOffset RegularEnd(DateTimeOffset now) =>
        WorkDay.NextPersonalEnd(now, Settings.End, Settings.LockWeekends, Settings.ExceptionMap);

    /// 오늘은 그만 잠그기(개인판): 다음 업무일 시작(04:00)까지.
    public void StopToday() => Engine.Stop(WorkDay.NextStart(Engine.Now, Engine.Zone));

    public void LockNow(string reason)
    {
        var r = Actuator.Lock(reason);
        Log.Write($"[잠금] {(Actuator.IsReal ? "실제" : "모의")} — 요청 {r.Requested}, {r.Detail}");
    }

    /// 시연: 90초 뒤 퇴근, 경고 60·30·10초 전.
    public void StartDemo() => Engine.Schedule(Engine.Now.AddSeconds(90), WarningSteps.Demo);

    /// 규칙대로(개인판은 설정, 회사판은 정책) 오늘 일정.
    public void ResetDefault()
    {
        var (end, steps) = Rules(Engine.Now);
        Engine.Schedule(end, steps);
    }

    /// 개인판 사용 연장: 회당 최대까지의 선택지, 하루 횟수 제한. 시연 중에는 30초가 먼저.
    public ExtensionPrompt Offer(string where)
    {
        if (Edition == Edition.Company) return CompanyOffer();
        var e = Engine;
        var choices = AppSettings.MaxChoices.Where(m => m <= Settings.ExtMaxMinutes)
            .Select(m => TimeSpan.FromMinutes(m)).ToList();
        if (IsDemo) choices.Insert(0, TimeSpan.FromSeconds(30));
        var left = Settings.ExtPerDay - e.ExtUsed;
        return new ExtensionPrompt(
            CanExtend: left > 0,
            Choices: choices,
            Default: choices[0],
            IsDemo: IsDemo,
            PreviewEnd: span => e.ExtendFrom + span,
            Note: _ => L.T($"오늘 {left}회 남음", $"{left} left today"),
            GoText: span => L.T($"{Ui.Span(span)} 연장", $"Extend {Ui.Span(span)}"),
            Apply: span =>
            {
                Log.Write($"[연장] {where}에서 {Ui.Span(span)}");
                e.Extend(span);
            },
            Blocked: left > 0 ? null : L.T("오늘 사용 연장을 다 썼어요", "You've used all of today's extensions"),
            BlockedSub: left > 0 ? null : L.T($"하루 {Settings.ExtPerDay}회까지 — 설정에서 바꿀 수 있어요",
                $"Up to {Settings.ExtPerDay} a day — change it in Settings"));
    }

    /// 등록된 기기의 서버, 아니면 PCOFF_SERVER 설정(데모 토큰). 둘 다 없으면 null — 오프라인.
    public static ServerLink? Connect(DeviceIdentity? device)
    {
        if (device is not null) return new ServerLink(new Uri(device.ServerBase), device.Token);
        var setting = Environment.GetEnvironmentVariable("PCOFF_SERVER");
        if (string.IsNullOrWhiteSpace(setting)) return null;
        if (EnrollClient.AllowedServer(setting, out var uri)) return new ServerLink(uri!, null);
        Log.Write("[서버] PCOFF_SERVER 주소를 받지 않음(https 또는 로컬 http 만): " + setting);
        return null;
    }

    /// 하트비트: 정책을 받아 두고, 서버 시각으로 시계를 맞춘다. 맞춤이 적용되면 기준을 저장하고 다시 판정한다.
    public async Task HeartbeatAsync()
    {
        if (Link is null) return;
        var watch = Stopwatch.StartNew();
        var r = await Link.HeartbeatAsync(Policy?.Version ?? 0, BuildInfo.Version);
        if (r is null) return;
        foreach (var d in r.Decisions)
            if (Request is { Status: RequestStatus.Pending } q && d.Id == q.Body.Id && d.Status != ExtensionStatusCode.Pending)
                Decide(d, serverCounted: true);
        var (endBefore, zoneBefore) = (OrgEndTime, OrgTimeZone);
        Policy = r.Policy with { WeekUsedMinutes = r.Policy.WeekUsedMinutes + _demoMinutes };
        if (Edition == Edition.Company && (OrgEndTime != endBefore || OrgTimeZone != zoneBefore)) OrgRuleChanged();
        if (_clock is not ServerSyncedClock synced) return;
        var (state, adjust) = synced.Sync(r.ServerTime, watch.Elapsed);
        if (state != _lastSync || adjust.Duration() >= TimeSpan.FromSeconds(1))
            Log.Write($"[시계] 서버 시각 맞춤 {state} ({adjust.TotalSeconds:+0.#;-0.#;0}초)");
        _lastSync = state;
        if (state != ClockSync.Applied) return;
        if (synced.Export(ClockStore.BootId() ?? "") is { } anchor) ClockStore.Save(anchor);
        // 남은 시간이 갑자기 줄었을 수 있다.
        Engine.ArmGuard();
    }

    /// 회사 정책의 종료·시간대가 바뀌었다: 다음 오프라인 시작을 위해 남기고, 오늘 종료를 규칙 변경처럼 다시 잡는다.
    private void OrgRuleChanged()
    {
        if (Device is not null) DeviceStore.Save(Device = Device with { OrgEndTime = OrgEndTime, OrgTimeZone = OrgTimeZone });
        Engine.Zone = Zone;
        var (next, steps) = Rules(Engine.Now);
        var plan = Plan(next, steps);
        Log.Write($"[정책] 회사 종료 {OrgEndTime} ({OrgTimeZone}) — 오늘은 {plan}");
        if (plan == RuleChange.Apply) Engine.MoveEnd(next, steps);
    }

    /// 진단 창의 판·서버 줄.
    public string EditionLine() => $"판 {Ui.EditionName(Edition)} · " + (Link is null ? "서버 없음(오프라인)"
        : $"서버 {Link.BaseUri.Authority} {(Link.Online ? "연결됨" : "연결 안 됨")} · {(Link.DemoToken ? "데모 토큰" : "등록된 기기")}");

    /// 서버 주소 — 서버를 모르면 null.
    public Uri? Server => Link?.BaseUri;

    /// 곧 퇴근·잠김 중에는 규칙을 바꾸지 않는다.
    public bool CanEditRules => Engine.Current.State == AgentState.Working;
    private static string NotNow => L.T("곧 퇴근·잠김 중에는 바꿀 수 없어요", "Not while your workday is ending or locked");

    /// 설정 창이 쓰는 앱 쪽 동작. 테마 적용·정보 창은 화면 쪽이 넘긴다.
    public SettingsHost Host(Action<string> applyTheme, Action openAbout) => new(
        Edition: () => Edition,
        Settings: () => Settings,
        CanEditRules: () => CanEditRules,
        IsDemo: () => IsDemo,
        CompanyPolicy: CompanyPolicy,
        SetLanguage: v =>
        {
            Settings.Language = v;
            Settings.Save();
            L.En = v == "en";
        },
        SetTheme: v =>
        {
            Settings.Theme = v;
            Settings.Save();
            applyTheme(v);
        },
        SaveRules: SaveRules,
        SetException: SetException,
        OpenAbout: openAbout,
        OpenWeb: OpenWeb);

    /// 내 규칙 저장. 저장되면 null, 아니면 창이 빨갛게 보일 말.
    public string? SaveRules(string end, string warnings, int perDay, int max, bool weekends)
    {
        if (!CanEditRules) return NotNow;
        if (!TimeOnly.TryParseExact(end.Trim(), "HH:mm", out var endTime))
            return L.T("퇴근 시각은 18:30 처럼 24시간 형식으로", "Enter the end time like 18:30");
        var steps = AppSettings.StepsOf(warnings);
        var next = WorkDay.NextPersonalEnd(Engine.Now, endTime, weekends, Settings.ExceptionMap);
        var plan = Plan(next, steps);
        if (plan == RuleChange.TooSoon) return TooSoon(steps);
        (Settings.EndTime, Settings.Warnings, Settings.ExtPerDay, Settings.ExtMaxMinutes, Settings.LockWeekends) =
            (end.Trim(), warnings, perDay, max, weekends);
        Settings.Save();
        Log.Write($"[설정] 내 규칙 저장 — {Settings.DaysLabel} {Settings.EndTime}, 경고 {warnings}, 하루 {perDay}회, 회당 {max}분 ({plan})");
        // 저장하면 시연 일정은 끝난다.
        if (IsDemo) ResetDefault();
        else if (plan == RuleChange.Apply) Engine.MoveEnd(next, steps);
        return null;
    }

    /// 날짜별 예외 넣기·빼기. (오류, 저장 안내) — 오늘이면 오늘 종료도 규칙 변경처럼 다시 잡는다.
    public (string? Error, string? Saved) SetException(DateOnly date, TimeOnly? end, bool remove)
    {
        if (!CanEditRules) return (NotNow, null);
        var today = DateOnly.FromDateTime(Engine.Now.DateTime);
        var key = date.ToString("yyyy-MM-dd");
        var before = Settings.Exceptions.ToList();
        Settings.Exceptions.RemoveAll(e => e.Date == key);
        if (!remove)
        {
            if (date < today || date > today.AddDays(AppSettings.ExceptionDaysAhead))
                return Undo(L.T($"오늘부터 {AppSettings.ExceptionDaysAhead}일 안의 날짜만 고를 수 있어요",
                    $"Pick a date from today up to {AppSettings.ExceptionDaysAhead} days ahead"));
            if (Settings.Exceptions.Count >= AppSettings.MaxExceptions)
                return Undo(L.T($"예외는 {AppSettings.MaxExceptions}개까지예요 — 하나를 빼고 넣어 주세요",
                    $"Up to {AppSettings.MaxExceptions} exceptions — remove one first"));
            Settings.Exceptions.Add(new(key, end?.ToString("HH:mm")));
        }
        if (date == today && !IsDemo)
        {
            var next = RegularEnd(Engine.Now);
            var plan = Plan(next, Settings.Steps);
            if (plan == RuleChange.TooSoon) return Undo(TooSoon(Settings.Steps));
            if (plan == RuleChange.Apply) Engine.MoveEnd(next, Settings.Steps);
        }
        Settings.Save();
        Log.Write($"[설정] 예외 {(remove ? "뺌" : "넣음")} {key} {end?.ToString("HH:mm") ?? "잠그지 않음"}");
        return (null, remove ? L.T($"{date:MM-dd} 예외를 뺐어요.", $"Removed {date:MM-dd}.")
            : L.T($"{date:MM-dd} 예외를 넣었어요.", $"Added {date:MM-dd}."));

        (string?, string?) Undo(string error)
        {
            Settings.Exceptions = before;
            return (error, null);
        }
    }

    /// 설정 창의 회사 정책 목록(받아 둔 정책).
    public IReadOnlyList<(string, string)> CompanyPolicy() => Policy is not { } p ? [] :
    [
        (L.T("퇴근 시각", "End time"), OrgEndTime ?? "—"),
        (L.T("시간대", "Time zone"), OrgTimeZone ?? "—"),
        (L.T("연장 선택", "Extension choices"), string.Join(" · ", p.ExtensionChoicesMinutes.Select(m => Ui.Span(TimeSpan.FromMinutes(m))))),
        (L.T("회당 최대", "Longest each"), Ui.Span(TimeSpan.FromMinutes(p.MaxEachMinutes))),
        (L.T("주간 한도 (사용)", "Weekly cap (used)"), $"{Ui.Span(TimeSpan.FromMinutes(p.WeeklyCapMinutes))} ({Ui.Span(TimeSpan.FromMinutes(p.WeekUsedMinutes))})"),
        (L.T("유예", "Grace"), Ui.Span(TimeSpan.FromMinutes(p.GraceMinutes))),
        (L.T("승인자", "Approver"), p.ApproverName),
        (L.T("회사", "Organisation"), p.OrgName),
    ];

    private RuleChange Plan(DateTimeOffset next, WarningSteps steps) =>
        WorkDay.PlanRuleChange(Engine.Now, Engine.EndAt, Engine.BaseEnd, next, steps.First, Engine.StoppedUntil is not null);

    private static string TooSoon(WarningSteps steps) => L.T(
        $"새 퇴근 시각이 너무 가까워요 — 첫 경고({Ui.Span(steps.First)} 전)를 줄 수 없어요",
        $"That end is too soon — there's no room for the first warning ({Ui.Span(steps.First)} before)");

    /// 서버의 웹 페이지를 브라우저로 연다. 서버를 모르면 기록만.
    public void OpenWeb(string path)
    {
        if (Server is null) { Log.Write($"[웹] 서버 주소를 모름 — {path} 페이지를 열지 않음"); return; }
        var url = new Uri(Server, path).ToString();
        Log.Write("[웹] " + url);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    public TrayInfo Info()
    {
        var offline = Link is { Online: false } ? L.T(" · 오프라인", " · offline") : "";
        if (Edition == Edition.Company)
            return new(true, $"{Policy?.OrgName ?? Device?.OrgName} {OrgEnd:HH:mm}" + offline,
                L.T("이번 주 사용 연장", "Extensions this week"),
                Policy is { } p ? $"{Ui.Span(TimeSpan.FromMinutes(p.WeekUsedMinutes))} / {Ui.Span(TimeSpan.FromMinutes(p.WeeklyCapMinutes))}" : "—");
        return new(false, $"{Settings.DaysLabel} {Settings.EndTime}" + offline,
            L.T("오늘 사용 연장", "Extensions today"),
            L.T($"{Engine.ExtUsed}/{Settings.ExtPerDay}회 · {Ui.Span(TimeSpan.FromMinutes(Engine.ExtTotalMinutes))}",
                $"{Engine.ExtUsed}/{Settings.ExtPerDay} · {Ui.Span(TimeSpan.FromMinutes(Engine.ExtTotalMinutes))}"));
    }
}
