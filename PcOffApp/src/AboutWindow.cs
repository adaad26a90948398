/*
 * Builds a small fixed-width window showing the brand, a one-line description, the build version
 * and the edition name. Every label is picked through L.T for the current language, and the window
 * closes from its button or with Escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// 프로그램 정보 — 브랜드, 버전, 판.
internal sealed class AboutWindow : Window
{
    public AboutWindow(Edition edition)
    {
        Title = L.T("PCOFF 정보", "About PCOFF");
        Width = 360;
        // The width stays at 360, while SizeToContent.Height lets the height grow with the stacked
        // rows.
        SizeToContent = SizeToContent.Height;
        CanResize = false; CanMinimize = false; CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Palette.Font;
        Background = Palette.B(Palette.Surface);
        // The icon is always the one for the Working state, whatever state the agent is actually
        // in.
        Icon = Ui.TrayIcon(AgentState.Working);

        var body = new StackPanel { Spacing = 10, Margin = new Thickness(24, 20) };
        body.Children.Add(Ui.Brand(24));
        body.Children.Add(Ui.Text(L.T("퇴근 시각이 되면 PC 를 잠가 주는 도구", "Locks your PC when your workday ends"), 14, fg: Palette.B(Palette.Ink2)));
        body.Children.Add(Ui.Stat(L.T("버전", "Version"), BuildInfo.Version));
        body.Children.Add(Ui.Stat(L.T("판", "Edition"), "PCOFF " + Ui.EditionName(edition)));
        var close = Ui.Btn(L.T("닫기", "Close"), primary: true, () => Close());
        close.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(close);
        Content = body;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
