/*
 * Builds a topmost, centered dialog 460 wide with a bold title, body text and a cancel and a
 * confirm button, and shows it through Ask. Confirm closes the window and then runs onYes; cancel
 * and Esc only close it, so onYes never runs. Ask uses Show rather than ShowDialog, so it returns
 * at once and the choice reaches the caller only through onYes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PcOff.App;

/// 현대식 확인 창 — 네이티브 MessageBox 대신. 두 버튼은 아래쪽 오른쪽에 두고, 강조는 확인 버튼. Esc는 창을 닫는다.
internal sealed class ConfirmWindow : Window
{
    private ConfirmWindow(string title, string body, string yes, string no, Action onYes)
    {
        Title = "PCOFF";
        Width = 460;
        CanMinimize = false; CanMaximize = false;
        // Only the height follows the content, so long body text makes the window taller, not
        // wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false; Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Palette.Font;
        Background = Palette.B(Palette.Surface);
        Icon = Ui.TrayIcon(PcOff.Core.AgentState.Working);

        var cancel = Ui.Btn(no, primary: false, () => Close());
        // The window closes before onYes runs, so onYes runs after this dialog is gone.
        var confirm = Ui.Btn(yes, primary: true, () => { Close(); onYes(); });
        Ui.Arm(confirm);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var body_ = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(24, 20) };
        body_.Children.Add(Ui.Text(title, 18, FontWeight.Bold));
        body_.Children.Add(Ui.Text(body, 14, fg: Palette.B(Palette.Ink2)));
        body_.Children.Add(buttons);
        Content = body_;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Focus is set once the window has opened, and it goes to cancel rather than to the
        // highlighted confirm button.
        Opened += (_, _) => cancel.Focus();
    }

    public static void Ask(string title, string body, string yes, string no, Action onYes)
        => new ConfirmWindow(title, body, yes, no, onYes).Show();
}
