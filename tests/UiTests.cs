/*
 * Drives the tray popup and the diagnostics window on Avalonia's headless platform, with agents
 * built by AgentTests.Make. Every test body runs through the shared headless session's dispatcher,
 * because Avalonia controls must be created and touched on its UI thread. Buttons are found in
 * each window's logical tree by their label and clicked by raising the routed click event
 * directly. The assertions then check the recorded callbacks, the engine's end time and the log
 * lines.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using PcOff.App;
using PcOff.Core;
using Xunit;

namespace PcOff.Tests;

/// The app's windows on Avalonia's headless platform.
[Collection("disk")]
public class UiTests
{
    /// <summary>
    /// Minimal application that only loads the Fluent theme, so templated controls such as Button
    /// get their look without any of the real app's startup.
    /// </summary>
    sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());
    }

    /// <summary>
    /// The headless session looks up this static method on the type passed to StartNew to build the
    /// application.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Started once per test class; tests that hand work to this session share one UI thread.
    /// </summary>
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(UiTests));

    /// <summary>
    /// Matches a button whose automation name or plain string content equals the label. First
    /// throws when no button matches, which fails the test.
    /// </summary>
    static Button Find(Control root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => AutomationProperties.GetName(b) == text || b.Content as string == text);

    /// <summary>
    /// Raising ClickEvent runs the button's Click handlers without pointer input, layout or a
    /// rendered window.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task Tray_popup_rows_run_their_actions_and_Esc_closes_it() => Session.Dispatch(() =>
    {
        var (agent, _, _) = AgentTests.Make();
        var overlays = new OverlayHost(agent);
        var ran = new List<string>();
        // Builds a fresh popup each time because a clicked row hides the popup. Every callback
        // records a tag, so the list shows which action ran.
        TrayPopup Open()
        {
            var p = new TrayPopup(overlays.Primary, agent.Engine, agent.Offer, agent.Info, path => ran.Add("web " + path),
                () => ran.Add("diagnostics"), () => ran.Add("quit"), () => ran.Add("extension"), () => ran.Add("settings"),
                () => ran.Add("about"), () => ran.Add("stop"));
            p.Show();
            return p;
        }
        foreach (var row in new[] { "내 기록 보기", "오늘은 그만 잠그기…", "설정", "프로그램 정보", "진단 창", "끝내기" })
        {
            var popup = Open();
            Click(Find(popup, row));
            Assert.False(popup.IsVisible);
        }
        // The order follows the rows clicked above. The first row passes the path "me" to the web
        // callback.
        Assert.Equal(["web me", "stop", "settings", "about", "diagnostics", "quit"], ran);

        var open = Open();
        Click(Find(open, "15분 연장"));
        // The extension goes through the engine, not a callback: an end one hour after Start moves
        // 15 minutes later, to Start plus 75 minutes.
        Assert.Equal(AgentTests.Start.AddMinutes(75), agent.Engine.EndAt);
        open = Open();
        open.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(open.IsVisible);
    }, CancellationToken.None);

    [Fact]
    public async Task Company_popup_tells_tomorrow_in_the_organisations_clock()
    {
        var (server, url) = await ServerTests.StartServer("--Org:TimeZone=Asia/Seoul");   // 02:00 there at 17:00 UTC here
        var (_, clock, _) = AgentTests.Make();
        var agent = new Agent(clock, new AppSettings(), new DryRunLockActuator(_ => { }), new ServerLink(url, null));
        // The heartbeat pulls the organisation settings from the test server. The server is
        // stopped before the popup opens, so the popup works only from what the agent already
        // holds.
        await agent.HeartbeatAsync();
        await server.StopAsync();
        var texts = await Session.Dispatch(() =>
        {
            var popup = new TrayPopup(new OverlayHost(agent).Primary, agent.Engine, agent.Offer, agent.Info, _ => { }, () => { },
                () => { }, () => { }, () => { }, () => { });
            popup.Show();
            // The labels are collected on the UI thread and returned through Dispatch, and the
            // asserts run outside it.
            return popup.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
        }, CancellationToken.None);
        Assert.Contains("퇴근까지 (18:00)", texts);   // today's 18:00 in Seoul, not "내일"
        Assert.Contains("→ 18:15 까지", texts);
    }

    [Fact]
    public Task Cover_fills_every_screen_and_diagnostics_buttons_drive_the_engine() => Session.Dispatch(() =>
    {
        var (agent, clock, locks) = AgentTests.Make();
        var overlays = new OverlayHost(agent);
        var diagnostics = new DiagnosticsWindow(agent.Engine, new PcOff.Platform.StandIn.IdleStandIn(), agent.Actuator, overlays,
            agent.StartDemo, agent.ResetDefault, agent.EditionLine, () => agent.LockNow("T3"));
        diagnostics.Show();
        // Each click below goes through a delegate handed to the window, so the agent's own state
        // records the effect.
        Click(Find(diagnostics, "시연 시작 — 90초 뒤 퇴근 (경고 60·30·10초 전)"));
        Assert.True(agent.IsDemo);
        Click(Find(diagnostics, "T3 지금 잠금 (모의)"));
        Assert.Single(locks);
        Click(Find(diagnostics, "T2 모든 모니터 덮개 10초"));
        // The log line must report as many covered screens as the overlay host knows.
        Assert.Contains(Log.Snapshot(), l => l.Contains($"[덮개] 모니터 {overlays.Screens.Count}대 덮음"));
        Click(Find(diagnostics, "덮개 모두 닫기"));
        Click(Find(diagnostics, "기본 일정으로 (오늘 18:00)"));
        // The reset brings the end back to one hour after Start.
        Assert.Equal(AgentTests.Start.AddHours(1), agent.Engine.EndAt);
        Assert.Contains(Log.Snapshot(), l => l.Contains("[덮개] 모두 닫음 — 진단 창 버튼"));
        diagnostics.Close();
    }, CancellationToken.None);
}
