/*
 * Builds the app's Avalonia controls and display strings in code: styled text and buttons, status
 * chips, label-value rows, segmented pickers, duration and clock text, the usage-extension picker,
 * and the badge and tray icon. Most builders are composed from Text and Btn, so fonts and Palette
 * colors are set in one place. Seg and ExtensionPick keep the current choice in a captured local
 * and repaint every button through a local Refresh on each click. ExtensionPick takes all its data
 * from an ExtensionPrompt and passes the chosen span back through its Apply, reading the shared
 * Now clock and using Arm to delay input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using PcOff.Core;
using PcOff.Platform.Windows;

namespace PcOff.App;

enum RequestStatus { Pending, Approved, Rejected, Cancelled }
enum Edition { Personal, Company }

internal static class Ui
{
    /// <summary>브랜드 아이콘 경로(SVG path 데이터, 960 단위 좌표계).</summary>
    private const string WatPath =
        "M40-160v-160q0-29 20.5-49.5T110-390h141q17 0 32.5 8.5T310-358q29 42 74 65t96 23q51 0 96-23t75-65q11-15 26-23.5t32-8.5h141q29 0 49.5 20.5T920-320v160H660v-119q-36 33-82.5 51T480-210q-51 0-97-18t-83-51v119H40Zm440-170q-35 0-67.5-16.5T360-392q-16-23-38.5-37T273-448q29-30 91-46t116-16q54 0 116.5 16t91.5 46q-26 5-48.5 19T601-392q-20 29-52.5 45.5T480-330ZM160-460q-45 0-77.5-32.5T50-570q0-46 32.5-78t77.5-32q46 0 78 32t32 78q0 45-32 77.5T160-460Zm640 0q-45 0-77.5-32.5T690-570q0-46 32.5-78t77.5-32q46 0 78 32t32 78q0 45-32 77.5T800-460ZM480-580q-45 0-77.5-32.5T370-690q0-46 32.5-78t77.5-32q46 0 78 32t32 78q0 45-32 77.5T480-580Z";

    /// <summary>
    /// A null fg falls back to Palette.Ink, and wrapping is on, so long text breaks within the
    /// parent's width instead of widening it.
    /// </summary>
    public static TextBlock Text(string s, double size = 14, FontWeight weight = FontWeight.Normal, IBrush? fg = null) =>
        new() { Text = s, FontSize = size, FontWeight = weight, Foreground = fg ?? Palette.B(Palette.Ink), FontFamily = Palette.Font, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Primary buttons get an Accent fill and border with white text; otherwise dark picks LockBtn
    /// and LockLine with white text, and the plain style uses Surface, Line and Ink.
    /// </summary>
    public static Button Btn(string s, bool primary, Action onClick, bool dark = false)
    {
        var b = new Button
        {
            Content = s, FontFamily = Palette.Font, FontSize = 14, FontWeight = FontWeight.SemiBold,
            Padding = new Avalonia.Thickness(14, 8), CornerRadius = new Avalonia.CornerRadius(8),
            Background = primary ? Palette.B(Palette.Accent) : Palette.B(dark ? Palette.LockBtn : Palette.Surface),
            Foreground = primary || dark ? Brushes.White : Palette.B(Palette.Ink),
            BorderBrush = primary ? Palette.B(Palette.Accent) : Palette.B(dark ? Palette.LockLine : Palette.Line),
            BorderThickness = new Avalonia.Thickness(1),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Border Chip(string s, Color fg, Color bg)
    {
        // The dot and the label share fg, so a chip needs only a foreground and a background
        // color.
        var dot = new Ellipse { Width = 7, Height = 7, Fill = Palette.B(fg), VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(dot);
        row.Children.Add(Text(s, 12, FontWeight.Bold, Palette.B(fg)));
        // A 999 corner radius is far beyond the chip's height, so both ends come out fully round;
        // Left alignment keeps the chip sized to its content instead of stretching.
        return new Border { Child = row, Background = Palette.B(bg), Padding = new Avalonia.Thickness(10, 3), CornerRadius = new Avalonia.CornerRadius(999), HorizontalAlignment = HorizontalAlignment.Left };
    }

    public static Grid Stat(string name, string value, IBrush? fg = null)
    {
        // The Auto column fits the name, and the star column takes the rest so the right-aligned
        // value sits at the far edge.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Avalonia.Thickness(0, 2) };
        g.Children.Add(Text(name, 13, FontWeight.Normal, fg ?? Palette.B(Palette.Ink2)));
        // The value gets fg as is, so a null fg shows the value in Text's default Ink while the
        // name uses Ink2.
        var v = Text(value, 13, FontWeight.Bold, fg); v.TextAlignment = Avalonia.Media.TextAlignment.Right;
        v.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        Grid.SetColumn(v, 1); g.Children.Add(v);
        return g;
    }

    /// <summary>분절형 선택. 선택된 항목은 잉크빛, 나머지는 표면+얇은 테두리.</summary>
    public static WrapPanel Seg<T>(IReadOnlyList<(T Value, string Text)> options, T selected, Action<T> onPick, bool enabled = true)
    {
        var host = new WrapPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(Button B, T V)>();
        void Refresh()
        {
            foreach (var (b, v) in buttons)
            {
                // Uses the default equality comparer so any T works; if selected matches no
                // option, no button is highlighted.
                var on = EqualityComparer<T>.Default.Equals(v, selected);
                b.Background = Palette.B(on ? Palette.Ink : Palette.Surface);
                b.Foreground = Palette.B(on ? Palette.OnInk : Palette.Ink);
                b.BorderBrush = Palette.B(on ? Palette.Ink : Palette.Line);
            }
        }
        foreach (var o in options)
        {
            var v = o.Value;
            // A no-op action is passed because the real Click handler is attached below, after v
            // is captured for this option.
            var b = Btn(o.Text, false, () => { }, false);
            b.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            b.MinWidth = 64; b.Padding = new Avalonia.Thickness(12, 6); b.FontSize = 13;
            // 버튼 안에서 글자만 가운데로
            b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            b.IsEnabled = enabled;
            // The captured selected is updated and repainted before onPick runs, so the highlight
            // already matches when the callback fires.
            b.Click += (_, _) => { selected = v; Refresh(); onPick(v); };
            buttons.Add((b, v)); host.Children.Add(b);
        }
        // Paints the initial selection before the panel is shown.
        Refresh();
        return host;
    }

    /// <summary>'n분/n시간 m분' 형태의 기간 표기. 1분 미만은 초로.</summary>
    public static string Span(TimeSpan t) => L.En
        ? (t <= TimeSpan.Zero ? "0 min"
            : t.TotalMinutes < 1 ? $"{t.TotalSeconds:0} s"
            : t.TotalHours < 1 ? $"{t.TotalMinutes:0} min"
            : t.Minutes == 0 ? $"{(int)t.TotalHours} hr" : $"{(int)t.TotalHours} hr {t.Minutes} min")
        : (t <= TimeSpan.Zero ? "0분"
        : t.TotalMinutes < 1 ? $"{t.TotalSeconds:0}초"
        : t.TotalHours < 1 ? $"{t.TotalMinutes:0}분"
        : t.Minutes == 0 ? $"{(int)t.TotalHours}시간" : $"{(int)t.TotalHours}시간 {t.Minutes}분");

    /// <summary>'m:ss' 시계, 1시간 이상이면 'h:mm:ss'.</summary>
    public static string Clock(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>요일 짧은 이름 — 한국어 한 글자, 영어 세 글자.</summary>
    public static string DayName(DateTimeOffset t) =>
        L.T(new[] { "일", "월", "화", "수", "목", "금", "토" }[(int)t.DayOfWeek], t.DayOfWeek.ToString().Substring(0, 3));

    /// <summary>'→ n까지' 안내.</summary>
    public static string Until(string time) => L.T(
        $"→ {time} 까지",
        $"→ until {time}");

    /// <summary>에디션 표시 이름.</summary>
    public static string EditionName(Edition e) => e == Edition.Company ? L.T("비즈니스", "Business") : L.T("개인용", "Personal");

    /// <summary>사용 연장 선택 UI. 연장할 수 없으면 이유 배너(와 동작 버튼)만 돌려주고,
    /// 아니면 기간 선택 버튼 + 종료 예정 시각 미리보기 + 실행 버튼을 돌려준다.
    /// guard면 버튼을 ArmDelay 동안 비활성으로 둔다.</summary>
    public static (Control Panel, Button? GoBtn) ExtensionPick(ExtensionPrompt p, string? label, bool dark,
        Action? onPicked = null, Action? beforeApply = null, bool guard = true)
    {
        // Returns the panel and the go button; when extension is blocked, no choice or go button
        // is built and GoBtn is null.
        var panel = new StackPanel { Spacing = 8 };
        var bodyBrush = Palette.B(dark ? Palette.LockInk2 : Palette.Ink2);

        // 연장할 수 없으면 이유 배너 하나로
        if (!p.CanExtend)
        {
            // A null Blocked falls back to a built-in message; the title is white on dark and
            // Text's default ink otherwise.
            panel.Children.Add(Text(p.Blocked ?? L.T("지금은 사용 연장을 고를 수 없어요", "You can't extend right now"), 14, FontWeight.Bold, dark ? Brushes.White : null));
            if (p.BlockedSub != null) panel.Children.Add(Text(p.BlockedSub, 12, FontWeight.Normal, bodyBrush));
            if (p.BlockedAction is var (actionLabel, actionRun))
            {
                // beforeApply runs before the blocked action, the same order the go button uses
                // before Apply.
                var b = Btn(actionLabel, false, () => { beforeApply?.Invoke(); actionRun(); }, dark);
                b.Padding = new Avalonia.Thickness(12, 6); b.FontSize = 13;
                if (guard) Arm(b);
                panel.Children.Add(b);
            }
            return (panel, null);
        }

        if (label != null) panel.Children.Add(Text(label, 12, FontWeight.Bold, bodyBrush));

        var fmt = p.IsDemo ? "HH:mm:ss" : "HH:mm"; // 시연에서는 초까지
        // Falls back to the first choice when Default is not offered, so Choices must hold at
        // least one entry or this indexing throws.
        var selected = p.Choices.Contains(p.Default) ? p.Default : p.Choices[0];

        var buttonsHost = new WrapPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(Button B, TimeSpan V)>();
        var stat = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // untilText and left start empty and are filled by Refresh.
        var untilText = Text("", 14, FontWeight.Bold, Palette.B(dark ? Palette.AccentOnDark : Palette.Accent));
        stat.Children.Add(untilText);
        var left = Text("", 12, FontWeight.Normal, bodyBrush);
        left.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        stat.Children.Add(left);

        var goBtn = Btn("", true, () => { }); // Text set by Refresh
        goBtn.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        foreach (var v in p.Choices)
        {
            // Span labels each choice, e.g. 125 minutes gives "2 hr 5 min" in the L.En branch; in
            // demo mode, choices under 5 minutes get a suffix, so 30 seconds gives "30 s (demo)".
            var b = Btn(Span(v) + ((p.IsDemo && v < TimeSpan.FromMinutes(5)) ? L.T("(시연)", " (demo)") : ""), false, () => { }, dark);
            b.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            b.MinWidth = 64; b.Padding = new Avalonia.Thickness(10, 6); b.FontSize = 13;
            b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center; // 버튼 안에서 글자만 가운데로
            // Same order as Seg: store, repaint, then notify; onPicked receives no value, so
            // callers read the choice from the panel's later Apply.
            b.Click += (_, _) => { selected = v; Refresh(); onPicked?.Invoke(); };
            buttons.Add((b, v)); buttonsHost.Children.Add(b);
        }

        goBtn.Click += (_, _) =>
        {
            // With SingleShot the button is disabled before Apply so it cannot start a second
            // apply; Apply receives the choice current at click time.
            if (p.SingleShot) goBtn.IsEnabled = false;
            beforeApply?.Invoke();
            p.Apply(selected);
        };

        // Refresh runs once before returning so the preview, note and go text match the initial
        // choice.
        Refresh();
        panel.Children.Add(buttonsHost);
        panel.Children.Add(stat);
        // Arming happens last, after the go button is fully configured.
        if (guard) Arm(goBtn);
        return (panel, goBtn);

        void Refresh()
        {
            foreach (var (b, v) in buttons)
            {
                // TimeSpan compares by value, so any choice equal to selected lights up.
                var on = v == selected;
                if (dark)
                {
                    // On the dark lock palette the selected button is inverted to white with
                    // LockBg text.
                    b.Background = Palette.B(on ? Colors.White : Palette.LockBtn);
                    b.Foreground = on ? Palette.B(Palette.LockBg) : Brushes.White;
                    b.BorderBrush = Palette.B(on ? Colors.White : Palette.LockLine);
                }
                else
                {
                    b.Background = Palette.B(on ? Palette.Ink : Palette.Surface);
                    b.Foreground = Palette.B(on ? Palette.OnInk : Palette.Ink);
                    b.BorderBrush = Palette.B(on ? Palette.Ink : Palette.Line);
                }
            }
            // PreviewEnd gives the projected end time for the highlighted span; the go button's
            // Apply uses the same span.
            var end = p.PreviewEnd(selected);
            // The end time gets a "tomorrow" prefix whenever its date differs from today's date as
            // given by Now in the end's own clock. For example, picking 2 hr at 23:10 shows "→ tomorrow 01:10".
            untilText.Text = Until((end.Date != Now().ToOffset(end.Offset).Date ? L.T("내일 ", "tomorrow ") : "") + end.ToString(fmt));
            // Note and GoText are per-choice strings from the prompt, recomputed on each pick.
            left.Text = p.Note(selected);
            goBtn.Content = p.GoText(selected);
        }
    }

    /// <summary>
    /// An assignable delegate rather than a direct clock call; here only the tomorrow check in
    /// ExtensionPick reads it.
    /// </summary>
    public static Func<DateTimeOffset> Now = () => DateTimeOffset.Now;

    /// <summary>버튼을 ArmDelay 동안 비활성으로 두어 나타나자마자 눌리는 것을 막는다.</summary>
    public static readonly TimeSpan ArmDelay = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Disables the button at once and uses DispatcherTimer.RunOnce to set IsEnabled back to true
    /// after ArmDelay (1.5 s).
    /// </summary>
    public static void Arm(Button b)
    {
        b.IsEnabled = false;
        Avalonia.Threading.DispatcherTimer.RunOnce(() => b.IsEnabled = true, ArmDelay);
    }

    /// <summary>
    /// Each call parses a fresh Geometry, so every badge and icon gets its own instance.
    /// </summary>
    private static Avalonia.Media.Geometry WatGeometry() => Avalonia.Media.Geometry.Parse(WatPath);

    /// <summary>배지 — 둥근 타일 위에 흰 아이콘(0.74 배율, 가운데).</summary>
    public static Border WatBadge(double size, bool onLock = false)
    {
        // The corner radius is a quarter of size, e.g. 16 gives 4; onLock swaps the solid blue for
        // white at alpha 30 of 255.
        var tile = new Border
        {
            Width = size, Height = size,
            CornerRadius = new Avalonia.CornerRadius(size / 4.0),
            Background = onLock ? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255), 1.0)
                                : Palette.B(Color.Parse("#2563eb")),
        };
        tile.VerticalAlignment = VerticalAlignment.Center;
        // Uniform stretch fits the path into a square 0.74 times the tile, e.g. 29.6 for a 40
        // tile, keeping its proportions.
        tile.Child = new Avalonia.Controls.Shapes.Path
        {
            Data = WatGeometry(),
            Fill = Brushes.White,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Width = size * 0.74, Height = size * 0.74,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        return tile;
    }

    /// <summary>브랜드 배지 — 배지 + 제품명 + 제작사 줄. onLock이면 잠금 화면용 연한 색.</summary>
    public static StackPanel Brand(double size = 16, bool onLock = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(WatBadge(size, onLock));
        // Text sizes scale with the badge: size 16 gives 12.8 for this line and 11.2 for the line
        // below it.
        var brand = Text("PCOFF", size * 0.8, FontWeight.Bold, onLock ? Palette.B(Palette.LockInk2) : null);
        brand.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(brand);
        var sub = Text("by WeldeNix", size * 0.7, FontWeight.Normal, Palette.B(onLock ? Palette.LockOff : Palette.Ink2));
        sub.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(sub);
        return row;
    }

    /// <summary>트레이 아이콘 — 파랑 타일 + 흰 아이콘 + 우하단 상태 점(흰 테두리).</summary>
    public static WindowIcon TrayIcon(AgentState state)
    {
        // 64 by 64 pixels at 96 DPI, so one drawing unit equals one pixel.
        var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new PixelSize(64, 64), new Vector(96, 96));
        using (var ctx = bmp.CreateDrawingContext())
        {
            // The tile fills only 54 of the 64 pixels, leaving room at the right and bottom for
            // the status dot to overhang.
            ctx.DrawRectangle(Palette.B(Color.Parse("#2563eb")), null,
                new RoundedRect(new Rect(0, 0, 54, 54), 13));
            // Equals 38/960, so the 960-unit path comes out 38 pixels across.
            const double watScale = 0.03958333333333333;
            // Matrices apply left to right: the y values are shifted down by 960 first, then
            // scaled, then moved 8 pixels, so the icon spans 8 to 46 inside the 54-pixel tile, 8
            // pixels in from each side.
            using (ctx.PushTransform(Avalonia.Matrix.CreateTranslation(0, 960)
                * Avalonia.Matrix.CreateScale(watScale, watScale)
                * Avalonia.Matrix.CreateTranslation(8, 8)))
                ctx.DrawGeometry(Brushes.White, null, WatGeometry());
            // The white disc of radius 14 centered at 50 reaches exactly to the 64-pixel edge; the
            // state-colored disc of radius 10.5 on top leaves a 3.5-pixel white ring.
            ctx.DrawEllipse(Palette.B(Colors.White), null, new Point(50, 50), 14, 14);
            ctx.DrawEllipse(Palette.B(Palette.ForState(state)), null, new Point(50, 50), 10.5, 10.5);
        }
        return new WindowIcon(bmp);
    }
}
