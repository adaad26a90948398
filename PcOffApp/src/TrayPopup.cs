/*
 * Builds a borderless, topmost tray popup once in the constructor: a header with the state chip,
 * rule text, big time and stat row, then an extension-picker slot, then a menu whose rows depend
 * on BuildInfo.Product and the Company flag. Paint is called once up front, then on every engine
 * tick until the window closes. Each call rewrites the big and sub text, but rebuilds the chip,
 * stat and picker only when the state, end time or info version has changed. The window is placed
 * near the bottom-right of the screen, refitted after its first layout, and closes on click-away,
 * Esc or any menu click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// The popup opened from the tray icon. It shows the current state, the time
/// left and the end time, the extension picker and the menu rows. Every value
/// is written by <see cref="Paint"/>, which runs on each engine tick.
/// </summary>
internal sealed class TrayPopup : Window
{
    /// <summary>
    /// One width is used for the window, for the first placement and for the later fit, so all
    /// three agree.
    /// </summary>
    private const double W = 300;
    private readonly AgentEngine _engine;
    private readonly Func<string, ExtensionPrompt> _offer;
    private readonly Func<TrayInfo> _info;
    private readonly TextBlock _rule = Ui.Text("", 12, FontWeight.SemiBold, Palette.B(Palette.Ink2));
    private readonly Border _chipSlot = new();
    private readonly TextBlock _big = Ui.Text("", 28, FontWeight.ExtraBold);
    private readonly TextBlock _bigSub = Ui.Text("", 13, FontWeight.Normal, Palette.B(Palette.Ink2));
    private readonly StackPanel _stats = new();
    private readonly Border _pickSlot = new() { Padding = new Thickness(16, 12, 16, 14),
        BorderBrush = Palette.B(Palette.Line), BorderThickness = new(0, 0, 0, 1) };
    /// <summary>
    /// These cache what the last rebuild was drawn from; the null state cannot equal any d.State,
    /// so the first Paint always rebuilds.
    /// </summary>
    private AgentState? _paintedState;
    private System.DateTimeOffset _paintedEnd;
    private int _paintedVersion = -1;

    public TrayPopup(Screen screen, AgentEngine engine,
        Func<string, ExtensionPrompt> offer, Func<TrayInfo> info,
        System.Action<string> openWeb, System.Action openDiagnostics,
        System.Action quit, System.Action openExtension,
        System.Action openSettings, System.Action openAbout,
        // Stops locking until the next day; offered only outside the Company build.
        System.Action? stopToday = null)
    {
        _engine = engine; _offer = offer; _info = info;
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = W;
        // The width is fixed while the height follows the content, which changes whenever Paint
        // swaps in a new picker.
        SizeToContent = SizeToContent.Height;
        Background = Palette.B(Palette.Surface);
        FontFamily = Palette.Font;

        // ── body: state / rule, then big text, end time ─────────────────
        _big.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        _bigSub.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        _bigSub.Margin = new Thickness(6, 0, 0, 5);
        var bigRow = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 4) };
        bigRow.Children.Add(_big);
        bigRow.Children.Add(_bigSub);

        var head = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };
        var stateLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stateLine.Children.Add(_chipSlot);
        _rule.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        stateLine.Children.Add(_rule);
        head.Children.Add(stateLine);
        head.Children.Add(bigRow);
        head.Children.Add(_stats);

        // ── actions ─────────────────────────────────────────────────────
        var menu = new StackPanel { Margin = new Thickness(6) };
        // The records row and the diagnostics row are added only when BuildInfo.Product is false.
        if (!BuildInfo.Product)
            menu.Children.Add(MenuRow(L.T("내 기록 보기", "My records"), L.T("웹", "web"), () => openWeb("me")));

        // Read once, so the menu keeps the rows of the Company value seen at construction for the
        // popup's whole lifetime.
        bool company = info().Company;

        if (company)
            menu.Children.Add(MenuRow(L.T("사용 연장…", "Extend PC time…"),
                L.T("신청 창", "request"), openExtension));

        // Not offered in the Company build.
        if (!company && stopToday != null)
            menu.Children.Add(MenuRow(L.T("오늘은 그만 잠그기…", "Stop locking today…"),
                L.T("내일 04:00 부터 다시", "back at 04:00"), stopToday));

        menu.Children.Add(MenuRow(L.T("설정", "Settings"),
            company ? L.T("화면 · 회사 정책", "display · policy")
                    : L.T("화면 · 내 규칙", "display · my rules"), openSettings));
        menu.Children.Add(MenuRow(L.T("프로그램 정보", "About PCOFF"), "",
            openAbout));
        menu.Children.Add(new Border { Height = 1, Background = Palette.B(Palette.Line),
            Margin = new Thickness(4, 6) });
        if (!BuildInfo.Product)
            menu.Children.Add(MenuRow("진단 창", "시험판", openDiagnostics));
        menu.Children.Add(MenuRow(L.T("끝내기", "Quit"), company
            ? L.T("시험판만 — 비즈니스 제품엔 없음", "test build only — not in Business")
            : L.T("자기관리 도구라 허용", "allowed — it's your own tool"), quit));
        var brand = Ui.Brand(16, onLock: false);
        brand.Margin = new Thickness(10, 8, 10, 6);
        menu.Children.Add(brand);

        var col = new StackPanel();
        col.Children.Add(head);
        col.Children.Add(new Border { Height = 1, Background = Palette.B(Palette.Line) });
        col.Children.Add(_pickSlot);
        col.Children.Add(menu);

        Content = new Border { BorderBrush = Palette.B(Palette.Line), BorderThickness = new Thickness(1), Child = col };

        // Painting before subscribing gives the window its values before the first tick;
        // unsubscribing on Closed stops the engine from calling into a closed window.
        Paint(engine.Current);
        engine.Ticked += Paint;
        Closed += (_, _) => engine.Ticked -= Paint;

        // Anchored to the bottom-right of the screen, near the tray icon.
        OverlayHost.PlaceBottomRight(this, screen, W, 460);
        // The size is committed after Opened, so fitting waits for the next frame.
        Opened += (_, _) => {
            // Deferred at Loaded priority so Fit sees the measured height rather than the 460
            // guess; Activate makes the window active, so a later click elsewhere raises
            // Deactivated and closes it.
            Dispatcher.UIThread.Post(() => {
                OverlayHost.Fit(this, screen, W);
                Activate();
            }, DispatcherPriority.Loaded);
        };
        // Click-away and Esc close it.
        Deactivated += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Repaints the state, the time left and the end time on every
    /// tick; the chip, stat and extension rows only when the state, the end
    /// time or the version changed.</summary>
    private void Paint(Decision d)
    {
        // In demo steps the times carry seconds; otherwise only hours and minutes are shown.
        var demo = _engine.Steps == WarningSteps.Demo;
        var fmt = demo ? "HH:mm:ss" : "HH:mm";
        var stopped = _engine.StoppedUntil;
        // Counts as extended only when locking is not stopped and EndAt differs from BaseEnd.
        bool extended = stopped is null && _engine.EndAt != _engine.BaseEnd;
        var info = _info();
        // Otherwise the time is whole hours plus padded minutes with no wrap at 24: 1 h 5 m reads
        // "1:05", and 26 h 30 m reads "26:30".
        _big.Text = stopped is not null ? L.T("잠금 쉼", "Paused")
                  : d.State == AgentState.Locked ? L.T("잠김", "Locked")
                  : demo ? Ui.Clock(d.Remaining)
                  : $"{(int)d.Remaining.TotalHours}:{d.Remaining.Minutes:00}";
        // A lock time on a later day, in the lock time's own clock, carries "tomorrow" or the day's name.
        var daysAhead = _engine.LockAt.Date - _engine.Now.ToOffset(_engine.LockAt.Offset).Date;
        // The dates are compared in the lock time's offset: with now at 23:00 and LockAt at 01:00
        // the next day, Days is 1, giving "tomorrow 01:00"; two or more days gives the day name,
        // and zero or fewer gives no prefix.
        string when = (daysAhead.Days == 1 ? L.T("내일 ", "tomorrow ")
                           : daysAhead.Days > 1 ? Ui.DayName(_engine.LockAt) + " "
                           : "")
                      + _engine.LockAt.ToString(fmt);
        // The order is: stopped, then locked, then extended, then the normal countdown with its
        // when text.
        _bigSub.Text = stopped is not null
            ? L.T($"{stopped:HH:mm} 부터 다시", $"back at {stopped:HH:mm}")
            : d.State == AgentState.Locked
                ? L.T("오늘 근무 끝 (" + _engine.EndAt.ToString(fmt) + ")",
                      "workday over (" + _engine.EndAt.ToString(fmt) + ")")
                : extended
                    ? L.T(_engine.EndAt.ToString(fmt) + " 까지 (원래 " + _engine.BaseEnd.ToString(fmt) + ")",
                          $"until {_engine.EndAt.ToString(fmt)} (was " +
                          _engine.BaseEnd.ToString(fmt) + ")")
                    : L.T("퇴근까지 (" + when + ")", "left (ends " + when + ")");

        // When nothing in the key has changed, the chip, stat and picker stay as drawn, so they
        // are not rebuilt on every tick.
        if (_paintedState == d.State && _paintedEnd == _engine.EndAt && _paintedVersion == info.Version)
            return;
        _paintedState = d.State; _paintedEnd = _engine.EndAt; _paintedVersion = info.Version;

        _rule.Text = info.Rule;
        // The extended suffix is left off once locked; while stopped, the chip is replaced by the
        // "Off today" chip anyway.
        string chipText = Palette.Label(d.State)
            + (extended && d.State != AgentState.Locked ? L.T(" · 사용 연장", " · extended") : "");
        _chipSlot.Child = stopped is not null ? Ui.Chip(L.T("오늘은 그만", "Off today"), Palette.Ok, Palette.OkSoft)
            : d.State switch
            {
                AgentState.Working => Ui.Chip(chipText, Palette.Ok, Palette.OkSoft),
                AgentState.Locked => Ui.Chip(chipText, Palette.Danger, Palette.DangerSoft),
                _ => Ui.Chip(chipText, Palette.Warn, Palette.WarnSoft),
            };
        // Cleared first so that each rebuild leaves a single stat row rather than adding another.
        _stats.Children.Clear();
        _stats.Children.Add(Ui.Stat(info.StatName, info.StatValue, null));

        // _offer is called here, so a new prompt is fetched only on a rebuild, not on every tick.
        var (row, button) = Ui.ExtensionPick(_offer("트레이 팝업"),
            extended ? L.T("더 필요하면 — 얼마나 더?", "Need more — how much longer?")
                     : L.T("사용 연장 — 얼마나 더?", "Extend — how much longer?"),
            false, null, Close, false);
        var pickCol = new StackPanel { Spacing = 8 };
        pickCol.Children.Add(row);
        // The button can be null; when present, it is stretched to the popup's full width beneath
        // the row.
        if (button is not null) { button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; pickCol.Children.Add(button); }
        _pickSlot.Child = pickCol;
    }

    /// <summary>A two-column row: the action on the left, a short hint on the
    /// right. A click closes the popup, then runs the action.</summary>
    private Button MenuRow(string text, string hint, System.Action a)
    {
        // The star column gives the action text all the spare width, and the Auto column keeps the
        // hint right-aligned at its own size.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(Ui.Text(text, 14));
        var hintLabel = Ui.Text(hint, 12, FontWeight.Normal, Palette.B(Palette.Off));
        hintLabel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(hintLabel, 1);
        grid.Children.Add(hintLabel);

        var b = new Button { Content = grid, Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(6) };
        // The content is a grid, so the row's text is set as its automation name explicitly.
        Avalonia.Automation.AutomationProperties.SetName(b, text);
        // Close runs first, which raises Closed and detaches Paint from the engine before the
        // action runs.
        b.Click += (_, _) => { Close(); a(); };
        return b;
    }
}
