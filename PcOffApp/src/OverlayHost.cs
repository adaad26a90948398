/*
 * Manages the full-screen lock covers, one borderless, topmost window per screen. Cover creates
 * them together and CloseAll closes them together, and _covers is the shared record of whether the
 * screens are covered. Only the primary screen's cover, or the only screen's, carries the
 * extension picker and, for the Company edition, the emergency-release panel. A never-shown probe
 * window supplies the screen list. Two static helpers place a popup at the bottom-right of a
 * working area and pull it back inside once its real height is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// 잠금 덮개 — 모니터마다 맨 위에 화면을 가득 채우는 창(고정 잠금 색). 주 모니터에만 사용 연장 선택.
/// 팝업을 화면 안에 두는 위치 계산도 여기 있다.
/// </summary>
internal sealed class OverlayHost(Agent agent)
{
    /// <summary>
    /// This gap is in physical pixels and is added after scaling, so it does not grow with DPI.
    /// </summary>
    private const int Margin = 12;
    /// Never shown: it only gives access to the platform's screens.
    private readonly Window _probe = new();
    private readonly List<Window> _covers = [];

    public IReadOnlyList<Screen> Screens => _probe.Screens.All;
    /// <summary>
    /// When no screen reports itself as primary, the first screen is used.
    /// </summary>
    public Screen Primary => Screens.FirstOrDefault(s => s.IsPrimary) ?? Screens[0];

    /// 모든 모니터를 덮는다(이미 덮였으면 그대로).
    public void Cover(string why)
    {
        // Calls made while covers exist do nothing, so the cover set is always the one built by
        // the first call.
        if (_covers.Count > 0) return;
        Log.Write($"[덮개] 모니터 {Screens.Count}대 덮음 — {why}");
        foreach (var s in Screens)
        {
            var w = new Window
            {
                WindowDecorations = WindowDecorations.None, Topmost = true, ShowInTaskbar = false, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.Manual, Position = s.Bounds.Position,
                Width = s.Bounds.Width / s.Scaling, Height = s.Bounds.Height / s.Scaling,
                Background = Palette.B(Palette.LockBg), FontFamily = Palette.Font,
                Content = Body(s.IsPrimary || Screens.Count == 1),
            };
            _covers.Add(w);
            w.Show();
        }
    }

    /// 덮개 시험: 모든 모니터를 10초 덮는다.
    public void CoverTest()
    {
        Cover("T2 시험");
        DispatcherTimer.RunOnce(() => CloseAll("T2 시험 10초 끝"), TimeSpan.FromSeconds(10));
    }

    public void CloseAll(string why)
    {
        if (_covers.Count == 0) return;
        Log.Write($"[덮개] 모두 닫음 — {why}");
        // A copy is iterated, so the loop doesn't depend on _covers staying unchanged while
        // windows close. Clearing the list afterwards lets the next Cover build fresh windows.
        foreach (var w in _covers.ToList()) w.Close();
        _covers.Clear();
    }

    private Control Body(bool primary)
    {
        var e = agent.Engine;
        var col = new StackPanel { Spacing = 16, Width = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(Ui.Brand(20, onLock: true));
        col.Children.Add(Ui.Text(L.T("오늘 근무는 끝났어요", "Your workday is over"), 30, FontWeight.ExtraBold, Brushes.White));
        // Shows LockedAt when it is set, else EndAt, followed by the next workday's start from
        // WorkDay.NextStart in the local zone at WorkDay.DefaultStart.
        col.Children.Add(Ui.Text(L.T($"{e.LockedAt ?? e.EndAt:HH:mm} 에 잠겼어요 ", $"Locked at {e.LockedAt ?? e.EndAt:HH:mm} ")
            + Ui.Until(Ui.DayName(WorkDay.NextStart(e.Now, TimeZoneInfo.Local)) + " " + WorkDay.DefaultStart.ToString("HH:mm")),
            15, FontWeight.Normal, Palette.B(Palette.LockInk2)));
        if (primary)
        {
            var (pick, go) = Ui.ExtensionPick(agent.Offer("잠금 화면"),
                L.T("더 필요하면 — 사용 연장", "Need more time — extend"), dark: true);
            col.Children.Add(new Border { BorderBrush = Palette.B(Palette.LockLine), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 16, 0, 0), Child = pick });
            if (go is not null) col.Children.Add(go);
            // Emergency release appears only for the Company edition, and only on the primary
            // cover.
            if (agent.Edition == Edition.Company) col.Children.Add(Emergency(agent.EmergencyView()));
        }
        return col;
    }

    /// 회사판: 그날의 코드로 비상 해제.
    private static Control Emergency(EmergencyView v)
    {
        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(Ui.Text(L.T("비상 해제", "Emergency release"), 16, FontWeight.Bold, Brushes.White));
        col.Children.Add(Ui.Text(L.T("관리자에게 받은 오늘의 6자리 코드로, 하루 한 번", "With today's 6-digit code from your admin, once a day"),
            12, FontWeight.Normal, Palette.B(Palette.LockInk2)));
        // An empty DemoCode adds no demo hint line.
        if (v.DemoCode != "")
            col.Children.Add(Ui.Text(L.T("[시연] 오늘 코드 ", "[demo] today's code ") + v.DemoCode, 13, FontWeight.SemiBold, Palette.B(Palette.AccentOnDark)));
        var categories = L.En ? EmergencyReasonCategories.English : EmergencyReasonCategories.Korean;
        // category starts at the first entry and is updated by the segment callback. The Apply
        // closure reads it at press time, so the latest pick is the one sent.
        var category = categories[0];
        col.Children.Add(Ui.Seg(categories.Select(c => (c, c)).ToList(), category, c => category = c));
        var code = new TextBox { PlaceholderText = "000000", MaxLength = 7, Width = 140, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Left };
        col.Children.Add(code);
        var said = Ui.Text("", 13, FontWeight.SemiBold, Palette.B(Palette.WarnSoftOnLock));
        // The with expression copies v.Pick and replaces only Apply. Choosing a span redeems with
        // the raw, untrimmed code text and the current category, and puts Redeem's returned
        // message into said.
        var (pick, go) = Ui.ExtensionPick(v.Pick with { Apply = span => said.Text = v.Redeem(code.Text ?? "", category, span) },
            L.T("얼마나?", "How long?"), dark: true);
        col.Children.Add(pick);
        if (go is not null) col.Children.Add(go);
        col.Children.Add(said);
        return new Border { BorderBrush = Palette.B(Palette.LockLine), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 16, 0, 0), Child = col };
    }

    /// 팝업을 화면 작업 영역의 오른쪽 아래(트레이 곁)에 둔다.
    public static void PlaceBottomRight(Window window, Screen screen, double width, double height)
    {
        var wa = screen.WorkingArea;
        // Width and height are device-independent units converted to pixels. Example: a 360×500
        // popup at Scaling 1.25, on a working area ending at 1920, 1040, is placed at 1920−450−12
        // = 1458 and 1040−625−12 = 403.
        window.Position = new PixelPoint(wa.Right - (int)(width * screen.Scaling) - Margin,
            wa.Bottom - (int)(height * screen.Scaling) - Margin);
    }

    /// 실제 높이가 정해진 뒤, 창이 작업 영역 밖으로 나가지 않게 끌어들인다.
    public static void Fit(Window window, Screen screen, double width)
    {
        var wa = screen.WorkingArea;
        var w = (int)(width * screen.Scaling);
        var h = (int)(window.Bounds.Height * screen.Scaling);
        // x keeps the current position but is clamped so the right edge stays Margin inside.
        // Math.Max stops the upper bound dropping below wa.X when the window is wider than the
        // area.
        var x = Math.Clamp(window.Position.X, wa.X, Math.Max(wa.X, wa.Right - w - Margin));
        // y is recomputed rather than taken from the current position: the bottom sits Margin
        // above the working-area bottom, but never above wa.Y. Example: wa.Y 0, Bottom 1040 and h
        // 1200 give Clamp(−172, 0, max(0, −160)) = 0.
        var y = Math.Clamp(wa.Bottom - h - Margin, wa.Y, Math.Max(wa.Y, wa.Bottom - h));
        window.Position = new PixelPoint(x, y);
    }
}
