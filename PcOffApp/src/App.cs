/*
 * Starts the Avalonia desktop app, which lives in the tray, and wires everything together once the
 * framework is ready. It reads settings to set language and theme, builds the clock, lock
 * actuator, idle source, agent, overlay host and session listener, then ties engine events to the
 * tray icon, the lock covers and the popup. A one-second timer drives engine.Tick and a 30-second
 * timer sends heartbeats; each also runs once at start. Tray clicks open a single popup, which
 * leads to settings, about, diagnostics, extension requests and quitting, and Quit is the only
 * shutdown path shown.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using PcOff.Core;
using PcOff.Platform.StandIn;
using PcOff.Platform.Windows;

namespace PcOff.App;

/// <summary>
/// 시작: 설정을 읽고 시계·엔진·덮개·잠금 실행체·1초 타이머·트레이 아이콘을 잇는다. 창은 트레이에서 연다.
/// </summary>
internal sealed class App : Application
{
    /// <summary>
    /// These fields are assigned in OnFrameworkInitializationCompleted before any handler that
    /// reads them can fire, which is why they are initialised with null!. _popup is null whenever
    /// no popup is open.
    /// </summary>
    private Agent _agent = null!;
    private OverlayHost _overlays = null!;
    private IIdleSource _idle = null!;
    private TrayIcon _tray = null!;
    private TrayPopup? _popup;
    private ISessionEvents _session = null!;

    [STAThread]
    public static void Main(string[] args) => AppBuilder.Configure<App>().UsePlatformDetect()
        .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var settings = AppSettings.Load();
        // Any language value other than exactly "en" leaves L.En false, so L.T picks the Korean
        // text.
        L.En = settings.Language == "en";
        ApplyTheme(settings.Theme);
        Log.Write($"[시작] PCOFF {BuildInfo.Version} — 기록 {Log.FilePath}");

        var clock = new ServerSyncedClock();
        // Ui.Now reads the same clock the agent was given, so times shown in windows match the
        // engine's times.
        Ui.Now = () => clock.Now;
        // Real locking needs PCOFF_REAL_LOCK set to exactly "1". Any other value, or none, gives
        // DryRunLockActuator writing through Log.Write. With "1", Windows gets the LockWorkStation
        // actuator and other systems another ILockActuator.
        ILockActuator actuator = Environment.GetEnvironmentVariable("PCOFF_REAL_LOCK") != "1"
            ? new DryRunLockActuator(Log.Write)
            : OperatingSystem.IsWindows() ? new WindowsLockActuator() : new SessionLockStandIn();
        _idle = OperatingSystem.IsWindows() ? new WindowsIdleSource() : new IdleStandIn();
        var device = DeviceStore.Load();
        _agent = new Agent(clock, settings, actuator, Agent.Connect(device), device);
        _overlays = new OverlayHost(_agent);
        _agent.OpenRequestWindow = chosen => new RequestWindow(_agent, chosen).Show();
        // Each notice opens a confirm window whose two buttons both only dismiss it.
        _agent.Notice += text => ConfirmWindow.Ask("PCOFF", text, L.T("확인", "OK"), L.T("닫기", "Close"), () => { });
        _session = OperatingSystem.IsWindows() ? new WindowsSessionEvents() : new SessionEventsStandIn();
        // 세션 알림은 다른 스레드에서 온다.
        _session.Changed += c => Dispatcher.UIThread.Post(() => _agent.OnSession(c));

        var engine = _agent.Engine;
        _tray = new TrayIcon { Icon = Ui.TrayIcon(engine.Current.State), ToolTipText = "PCOFF" };
        _tray.Clicked += (_, _) => OpenPopup();
        TrayIcon.SetIcons(this, [_tray]);
        // Entering Locked covers every monitor, and leaving Locked for any state closes the
        // covers. Cover and CloseAll both return early when already in that state, so repeated
        // events are harmless.
        engine.StateChanged += (before, now) =>
        {
            _tray.Icon = Ui.TrayIcon(now);
            if (now == AgentState.Locked) _overlays.Cover("잠금");
            else if (before == AgentState.Locked) _overlays.CloseAll("잠금 풀림");
            // 경고마다 사용자에게 보인다: 팝업을 스스로 연다.
            if (now is AgentState.WarningFirst or AgentState.WarningSecond or AgentState.WarningFinal) OpenPopup();
        };
        engine.Ticked += d => _tray.ToolTipText = $"PCOFF — {Palette.Label(d.State)} {Ui.Clock(d.Remaining)}";

        // The timer ticks on the UI thread. The immediate Tick sets the state and tooltip without
        // waiting for the first second to pass.
        new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => engine.Tick()).Start();
        engine.Tick();
        // 하트비트: 시작할 때와 30초마다.
        new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Normal, (_, _) => _ = _agent.HeartbeatAsync()).Start();
        _ = _agent.HeartbeatAsync();
        // 등록 안 된 PC 면 등록 창을 연다. 서버가 등록을 해제하면 다시 등록하게 한다.
        _agent.Revoked += OpenEnroll;
        // A null device means nothing is enrolled. The enroll window can be dismissed with Later,
        // and the app keeps running unenrolled.
        if (device is null) OpenEnroll();
        base.OnFrameworkInitializationCompleted();
    }

    /// 언어·테마: "system" 은 플랫폼의 테마를 따른다.
    private void ApplyTheme(string theme)
    {
        // Any value other than "dark" or "light", including "system", gives ThemeVariant.Default,
        // so Avalonia follows the platform.
        RequestedThemeVariant = theme switch { "dark" => ThemeVariant.Dark, "light" => ThemeVariant.Light, _ => ThemeVariant.Default };
        // Palette.Dark is set separately from the Avalonia variant, because && binds tighter than
        // ||. It is true for "dark", or for "system" when the platform reports dark; with no
        // PlatformSettings, "system" gives false.
        Palette.Dark = theme == "dark" || theme == "system" && PlatformSettings?.GetColorValues().ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark;
    }

    private void OpenPopup()
    {
        // Only one popup exists at a time. Closed clears the field, so the next click builds a
        // fresh popup that reads current state.
        if (_popup is not null) { _popup.Activate(); return; }
        _popup = new TrayPopup(_overlays.Primary, _agent.Engine, _agent.Offer, _agent.Info,
            openWeb: _agent.OpenWeb, openDiagnostics: OpenDiagnostics, quit: Quit, openExtension: () => _agent.OpenRequestWindow?.Invoke(null),
            openSettings: () => new SettingsWindow(_agent.Host(ApplyTheme, OpenAbout)).Show(), openAbout: OpenAbout,
            stopToday: _agent.Edition == Edition.Personal ? () => ConfirmWindow.Ask(
                L.T("오늘은 그만 잠글까요?", "Stop locking today?"),
                L.T("다음 업무일 04:00 까지 경고도 잠금도 없습니다.", "No warnings and no lock until 04:00 on the next workday."),
                L.T("그만 잠그기", "Stop locking"), L.T("취소", "Cancel"), _agent.StopToday) : null);
        _popup.Closed += (_, _) => _popup = null;
        _popup.Show();
    }

    /// <summary>
    /// After a successful enrollment the callback sends a heartbeat at once instead of waiting up
    /// to 30 seconds for the timer.
    /// </summary>
    private void OpenEnroll() => new EnrollWindow(_agent, () => _ = _agent.HeartbeatAsync()).Show();

    private void OpenAbout() => new AboutWindow(_agent.Edition).Show();

    private void OpenDiagnostics() => new DiagnosticsWindow(_agent.Engine, _idle, _agent.Actuator, _overlays,
        _agent.StartDemo, _agent.ResetDefault,
        _agent.EditionLine,
        () => _agent.LockNow("진단 창 T3")).Show();

    private void Quit()
    {
        // Shutdown on the classic desktop lifetime is the only exit under OnExplicitShutdown.
        // Under any other lifetime the cast gives null and nothing happens.
        Log.Write("[끝] 사용자가 끝내기");
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
