/*
 * Registers this PC with a server through five text boxes (server address, e-mail, password,
 * enroll code and device name), prefilled from the stored device or the environment. Register
 * checks the address with EnrollClient.AllowedServer, awaits agent.EnrollAsync, and then either
 * closes and calls onEnrolled, lists the account's devices when the limit is hit, or shows an
 * error. Later only closes the window. When a device is already stored, the heading reads as a
 * re-registration and a warning says the server revoked it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// 이 PC 등록 — 서버 주소, 이메일, 비밀번호, 등록 코드(개인 계정은 비움), 기기 이름. 닫으면 등록 안 된 채로 돈다.
internal sealed class EnrollWindow : Window
{
    public EnrollWindow(Agent agent, Action onEnrolled)
    {
        Title = L.T("PCOFF — 이 PC 등록", "PCOFF — Register this PC");
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Palette.Font;
        Background = Palette.B(Palette.Surface);
        Icon = Ui.TrayIcon(AgentState.Working);

        // The pass argument defaults to the null char, which leaves text unmasked, so only the
        // password box shows bullets.
        TextBox Box(string text, char pass = default) => new() { Text = text, FontFamily = Palette.Font, FontSize = 14, PasswordChar = pass };
        // The server address comes from the stored device first, then the PCOFF_SERVER variable,
        // else it is empty. The name comes from the stored device, else the machine name.
        var server = Box(agent.Device?.ServerBase ?? Environment.GetEnvironmentVariable("PCOFF_SERVER") ?? "");
        var email = Box("");
        var password = Box("", '•');
        var code = Box("");
        var name = Box(agent.Device?.DeviceName ?? Environment.MachineName);
        var result = new StackPanel { Spacing = 4 };

        var body = new StackPanel { Spacing = 10, Margin = new Thickness(24, 20) };
        body.Children.Add(Ui.Brand(18));
        body.Children.Add(Ui.Text(agent.Device is null ? L.T("이 PC 등록", "Register this PC") : L.T("이 PC 다시 등록", "Register this PC again"), 20, FontWeight.Bold));
        if (agent.Device is not null)
            body.Children.Add(Ui.Text(L.T("서버가 이 PC 의 등록을 해제했어요. 다시 등록하면 같은 PC 로 이어집니다.",
                "The server revoked this PC. Registering again keeps it the same PC."), 13, fg: Palette.B(Palette.Warn)));
        foreach (var (label, box) in new (string, TextBox)[]
        {
            (L.T("서버 주소", "Server address"), server), (L.T("이메일", "E-mail"), email), (L.T("비밀번호", "Password"), password),
            (L.T("등록 코드 (개인 계정은 비움)", "Enroll code (empty for a personal account)"), code), (L.T("기기 이름", "Device name"), name),
        })
        {
            body.Children.Add(Ui.Text(label, 12, FontWeight.SemiBold, Palette.B(Palette.Ink2)));
            body.Children.Add(box);
        }
        body.Children.Add(result);

        // The action given here does nothing; the real work happens in the async Click handler
        // below, so that it can await.
        var send = Ui.Btn(L.T("등록", "Register"), primary: true, () => { });
        send.Click += async (_, _) =>
        {
            // Each press clears earlier messages, so only this attempt's outcome shows.
            result.Children.Clear();
            void Say(string s, Color c) => result.Children.Add(Ui.Text(s, 13, FontWeight.SemiBold, Palette.B(c)));
            // The address is checked before any network call, and a refused address returns before
            // the button is disabled.
            if (!EnrollClient.AllowedServer(server.Text ?? "", out var uri))
            {
                Say(L.T("서버 주소는 https:// 로, 이 PC 의 서버만 http:// 로", "Use an https:// address (http:// only for this PC's own server)"), Palette.Danger);
                return;
            }
            // The button stays disabled while the request is in flight, so a second press can't
            // start a second enrollment.
            send.IsEnabled = false;
            // E-mail, code and name are trimmed, but the password is sent exactly as typed.
            var r = await agent.EnrollAsync(uri!, (email.Text ?? "").Trim(), password.Text ?? "", (code.Text ?? "").Trim(), (name.Text ?? "").Trim());
            send.IsEnabled = true;
            // Outcomes are checked in order: Ok, then Limit, then Error. A generic message appears
            // if Error is also null.
            if (r.Ok is not null) { Close(); onEnrolled(); return; }
            if (r.Limit is { } limit)
            {
                Say(L.T($"이 계정은 PC {limit.Limit}대까지 등록할 수 있어요. 등록된 PC:", $"This account can register {limit.Limit} PCs. Registered:"), Palette.Danger);
                // Each listed device shows its name, its OS or "?", and its last-seen time in
                // local time, or "—" when it has never been seen.
                foreach (var d in limit.Devices)
                    Say($"· {d.Name} — {d.Os ?? "?"} · {(d.LastSeen is { } seen ? seen.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—")}", Palette.Ink2);
                return;
            }
            Say(r.Error?.Message ?? L.T("등록하지 못했어요", "Couldn't register"), Palette.Danger);
        };
        var later = Ui.Btn(L.T("나중에", "Later"), primary: false, () => Close());
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(later);
        buttons.Children.Add(send);
        body.Children.Add(buttons);
        Content = body;
    }
}
