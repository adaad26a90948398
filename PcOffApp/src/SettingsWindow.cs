/*
 * Builds the settings window, whose whole content is recreated by Rebuild each time something
 * changes that the host must re-render, such as language, theme or an exception result. Values the
 * user is editing live in fields rather than in the controls, so a rebuild puts pending, unsaved
 * input back into the new widgets. The host supplies the saved settings, the edition, the edit
 * permission and the save and exception calls. The personal edition shows editable rules and date
 * exceptions, and the company edition shows a read-only policy list. Exception results pass
 * through Show, which stores the message and then rebuilds.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

internal sealed class SettingsWindow : Window
{
    const double W = 540;

    readonly SettingsHost _h;
    /// <summary>
    /// Draft rule values. The constructor overwrites these defaults from the saved settings, and
    /// from then on they, not the settings, feed the form across rebuilds.
    /// </summary>
    string _end = "18:00";
    string _warn = "30-10-5";
    int _perDay = 2;
    int _max = 60;
    bool _weekends;
    /// <summary>
    /// Draft for a new date exception. _excDate is cleared only after a successful add or remove.
    /// </summary>
    DateTime? _excDate;
    string _excTime = "21:00";
    bool _excLock = true;
    /// <summary>
    /// Outcome of the last exception action. It is kept in fields because Show rebuilds the panel
    /// right after setting it, and it stays until the next action.
    /// </summary>
    string? _excMsg;
    bool _excOk;

    public SettingsWindow(SettingsHost host)
    {
        _h = host;
        // The width is fixed while the height follows the content, so the window resizes when a
        // rebuild swaps sections.
        Width = W; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Palette.Font;
        Icon = Ui.TrayIcon(AgentState.Working);

        // Copies the saved values into the draft fields only once, so later rebuilds keep the
        // user's unsaved edits instead of reloading them.
        var s = host.Settings();
        (_end, _warn, _perDay, _max, _weekends) =
            (s.EndTime, s.Warnings, s.ExtPerDay, s.ExtMaxMinutes, s.LockWeekends);
        Rebuild();
    }

    /// <summary>
    /// Replaces Content with a fresh tree every call, discarding the old controls and their
    /// handlers. Edition and settings are re-read each time, so changes made through the host show
    /// up at once.
    /// </summary>
    void Rebuild()
    {
        var edition = _h.Edition();
        Title = L.T("PCOFF 설정", "PCOFF Settings");
        Background = Palette.B(Palette.Surface);

        var root = new StackPanel { Spacing = 18, Margin = new Thickness(24, 18, 24, 20) };

        // ── 머리 ──
        var head = new Grid { ColumnDefinitions = new("*, Auto") };
        head.Children.Add(Ui.Brand(18, onLock: false));
        var tag = Ui.Chip("PCOFF " + Ui.EditionName(edition), Palette.Accent, Palette.Surface2);
        tag.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(tag, 1);
        head.Children.Add(tag);
        root.Children.Add(head);

        root.Children.Add(Ui.Text(L.T("설정", "Settings"), 22, FontWeight.Bold));

        // Read fresh here so the language and theme segments show a value that was just set before
        // this rebuild.
        var s = _h.Settings();

        // ── 화면 — 두 판이 공통으로 가진 유일한 설정 ──
        var display = Section(L.T("화면", "Display"));
        // Switching language rebuilds the window so every L.T string is evaluated again in the new
        // language.
        display.Children.Add(Row(L.T("언어", "Language"), Ui.Seg(new[]
        {
            ("ko", L.T("한국어", "한국어")),
            ("en", L.T("English", "English")),
        }, s.Language, v => { _h.SetLanguage(v); Rebuild(); }, true)));
        display.Children.Add(Row(L.T("화면 모드", "Appearance"), Ui.Seg(new[]
        {
            ("system", L.T("시스템", "System")),
            ("light", L.T("라이트", "Light")),
            ("dark", L.T("다크", "Dark")),
        }, s.Theme, v => { _h.SetTheme(v); Rebuild(); }, true)));
        display.Children.Add(Hint(L.T(
            "「시스템」은 윈도우 설정을 따릅니다. 잠금 화면은 늘 어둡게 보입니다.",
            "System follows your Windows setting. The lock screen is always dark.")));
        root.Children.Add(display);

        // ── 판 전용 ──
        if (edition == Edition.Personal)
        {
            root.Children.Add(PersonalRules());
            root.Children.Add(PersonalExceptions());
        }
        else
        {
            root.Children.Add(CompanyPolicy());
        }

        // ── 바닥 ──
        var foot = new StackPanel();
        // The button bar sits outside root, so it spans the full width instead of sitting inside
        // root's margins.
        foot.Children.Add(root);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Ui.Btn(L.T("프로그램 정보", "About PCOFF"), false, _h.OpenAbout));
        buttons.Children.Add(Ui.Btn(L.T("닫기", "Close"), primary: true, () => Close()));
        var bar = new Border
        {
            Background = Palette.B(Palette.Surface2),
            BorderBrush = Palette.B(Palette.Line),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12),
            Child = buttons,
        };
        foot.Children.Add(bar);
        Content = foot;
    }

    // ─── 개인판 : 내 규칙 ────────────────────────────────────

    Control PersonalRules()
    {
        var panel = Section(L.T("내 규칙", "My rules"));
        // When false, every input and the save button are disabled and a warning note explains
        // why.
        bool can = _h.CanEditRules();

        var end = new TextBox { Text = _end, Width = 110, FontFamily = Palette.Font, FontSize = 14, MaxLength = 5, IsEnabled = can, HorizontalAlignment = HorizontalAlignment.Left };
        // Stores the raw text on each keystroke, with null becoming empty. The format is not
        // checked here and is left to SaveRules.
        end.TextChanged += (_, _) => _end = end.Text ?? "";
        panel.Children.Add(Row(L.T("퇴근 시각", "End time"), end, L.T("24시간 형식", "24-hour")));

        panel.Children.Add(Row(L.T("잠그는 날", "Lock on"), Ui.Seg(new[]
        {
            (false, L.T("평일만", "Weekdays")),
            (true, L.T("주말도", "Every day")),
        }, _weekends, v => _weekends = v, can)));

        panel.Children.Add(Row(L.T("경고", "Warnings"), Ui.Seg(
            AppSettings.WarningPresets.Select(p => (p, AppSettings.WarningLabel(p))).ToList(),
            _warn, v => _warn = v, can)));

        panel.Children.Add(Row(L.T("사용 연장 하루", "Extensions a day"), Ui.Seg(
            AppSettings.PerDayChoices.Select(n => (n, L.T($"{n}회", $"{n}×"))).ToList(),
            _perDay, v => _perDay = v, can)));

        panel.Children.Add(Row(L.T("회당 최대", "Longest each"), Ui.Seg(
            AppSettings.MaxChoices.Select(m => (m, Ui.Span(TimeSpan.FromMinutes(m)))).ToList(),
            _max, v => _max = v, can)));

        panel.Children.Add(Row(L.T("강도", "Strictness"), Ui.Text(L.T("쉬움 · 보통·엄격은 준비 중", "Easy · Medium and Strict are coming"), 13, fg: Palette.B(Palette.Ink2))));

        // Local to this build, so a language or theme change that rebuilds the window clears the
        // save message.
        var flash = Ui.Text("", 13, FontWeight.SemiBold, Palette.B(Palette.Danger));
        if (!can)
        {
            panel.Children.Add(Note(L.T(
                "곧 퇴근·잠김 중에는 내 규칙을 바꿀 수 없어요. 더 필요하면 사용 연장을 쓰세요.",
                "You can't change your rules while your workday is ending or locked. Use an extension if you need more time."),
                Palette.Warn, Palette.WarnSoft));
        }
        else if (_h.IsDemo())
        {
            panel.Children.Add(Note(L.T(
                "지금은 시연 일정이에요. 저장하면 시연이 끝나고 정한 일정으로 돌아갑니다.",
                "A demo schedule is running. Saving ends the demo and switches to your rules."),
                Palette.Ink2, Palette.Surface2));
        }

        // The action argument is left empty because the save logic is attached through Click
        // below.
        var save = Ui.Btn(L.T("내 규칙 저장", "Save my rules"), primary: true, () => { });
        save.IsEnabled = can;
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.Click += (_, _) =>
        {
            // SaveRules returns null on success, otherwise error text that is shown in the danger
            // colour. For example, a draft of " 18:00 " with weekdays only reads "Saved — your
            // workday ends at 18:00 on weekdays."
            var err = _h.SaveRules(_end, _warn, _perDay, _max, _weekends);
            flash.Foreground = Palette.B(err == null ? Palette.Ok : Palette.Danger);
            flash.Text = err ?? L.T(
                $"저장했어요 — {(_weekends ? "매일" : "평일")} {_end.Trim()} 에 끝나요.",
                $"Saved — your workday ends at {_end.Trim()} {(_weekends ? "every day" : "on weekdays")}.");
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        line.Children.Add(save);
        flash.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(flash);
        panel.Children.Add(line);

        // BuildInfo.Product chooses between the plain hint and the one that points to rules on the
        // web.
        panel.Children.Add(Hint(BuildInfo.Product
            ? L.T("규칙은 이 PC 에만 저장됩니다.", "Rules are saved on this PC only.")
            : L.T("규칙은 이 PC 에만 저장됩니다(서버 연결 전). 여러 기기를 합쳐 세는 규칙은 웹 「내 규칙」에서.",
                  "Rules are saved on this PC only (no server yet). Rules across devices live in My rules on the web.")));

        return panel;
    }

    // ─── 개인판 : 날짜별 예외 ────────────────────────────────

    Control PersonalExceptions()
    {
        var panel = Section(L.T("날짜별 예외", "Date exceptions"));
        bool can = _h.CanEditRules();
        panel.Children.Add(Hint(L.T("마감 날처럼 특정 날짜만 다르게 정합니다. 그날은 평소 규칙·주말 설정보다 먼저입니다.",
            "Set a different end time for specific days, like a deadline. It overrides your usual rule and weekend setting.")));

        // Re-read on each rebuild, so adds and removes appear as soon as Show rebuilds.
        var list = _h.Settings().Exceptions;
        if (list.Count == 0)
            panel.Children.Add(Ui.Text(L.T("아직 없음", "None yet"), 13, fg: Palette.B(Palette.Ink2)));

        foreach (var ex in list)
        {
            // Stored dates must use the yyyy-MM-dd form. ParseExact throws otherwise.
            var d = DateOnly.ParseExact(ex.Date, "yyyy-MM-dd");
            var row = new Grid { ColumnDefinitions = new("*, Auto") };
            // A stored End of "21:00" reads as month-day, the weekday name, then 21:00. A null End
            // reads "no lock".
            string when = $"{d:MM-dd} ({Ui.DayName(new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue)))}) · "
                        + (ex.End is { } t ? t : L.T("잠그지 않음", "no lock"));
            row.Children.Add(Ui.Text(when, 14, FontWeight.SemiBold));
            // Removal sends a null time with the remove flag set, then shows the host's result and
            // rebuilds.
            var rm = Ui.Btn(L.T("빼기", "Remove"), primary: false, () => Show(_h.SetException(d, null, true)));
            rm.IsEnabled = can;
            Grid.SetColumn(rm, 1);
            row.Children.Add(rm);
            panel.Children.Add(row);
        }

        var today = DateTime.Today;
        // Dates can only be picked from today up to ExceptionDaysAhead days later. SelectedDate is
        // restored from the draft so the choice survives rebuilds.
        var pick = new CalendarDatePicker { SelectedDate = _excDate, DisplayDateStart = today, DisplayDateEnd = today.AddDays(AppSettings.ExceptionDaysAhead), PlaceholderText = L.T("날짜", "Date"), Width = 150, IsEnabled = can, FontFamily = Palette.Font };
        pick.SelectedDateChanged += (_, _) => _excDate = pick.SelectedDate;

        // The time box only matters in Time mode, so it is enabled only when the lock kind is
        // selected and editing is allowed.
        var time = new TextBox { Text = _excTime, Width = 80, MaxLength = 5, FontFamily = Palette.Font, FontSize = 14, IsEnabled = can && _excLock };
        time.TextChanged += (_, _) => _excTime = time.Text ?? "";

        var kind = Ui.Seg(new[]
        {
            (true, L.T("시각", "Time")),
            (false, L.T("잠그지 않음", "No lock")),
        }, _excLock, v =>
        {
            _excLock = v;
            // Toggles the existing time box directly, with no rebuild, so the typed text stays.
            time.IsEnabled = can && v;
        }, can);

        var add = Ui.Btn(L.T("넣기", "Add"), primary: true, () =>
        {
            // Without a date, only an error message is shown and nothing is sent to the host.
            if (_excDate is not { } date)
            {
                Show((L.T("날짜를 골라 주세요", "Pick a date"), null));
                return;
            }
            TimeOnly? t = null;
            if (_excLock)
            {
                // The text must match HH:mm exactly after trimming. "21:00" passes, while text
                // with other characters such as "21h" fails and shows the format hint.
                if (!TimeOnly.TryParseExact(_excTime.Trim(), "HH:mm", out var parsed))
                {
                    Show((L.T("시각은 21:00 처럼 24시간 형식으로", "Enter the time like 21:00"), null));
                    return;
                }
                t = parsed;
            }
            // In "No lock" mode t stays null and the remove flag is false, which is how adding a
            // no-lock day differs from removing an entry. The picker's DateTime is narrowed to its
            // date.
            Show(_h.SetException(DateOnly.FromDateTime(date), t, false));
        });
        add.IsEnabled = can;

        var inputs = new WrapPanel { Orientation = Orientation.Horizontal };
        // The margins are shared so spacing stays even when the WrapPanel moves controls onto a
        // second line.
        foreach (var c in new Control[] { pick, kind, time, add })
        {
            c.Margin = new Thickness(0, 0, 8, 6);
            c.VerticalAlignment = VerticalAlignment.Center;
            inputs.Children.Add(c);
        }
        panel.Children.Add(inputs);

        // The message from the last Show survives the rebuild that Show itself triggered.
        if (_excMsg != null)
            panel.Children.Add(Ui.Text(_excMsg, 13, FontWeight.SemiBold, Palette.B(_excOk ? Palette.Ok : Palette.Danger)));
        if (!can)
        {
            panel.Children.Add(Note(L.T("곧 퇴근·잠김 중에는 예외를 바꿀 수 없어요.", "You can't change exceptions while your workday is ending or locked."),
                Palette.Warn, Palette.WarnSoft));
        }

        return panel;
    }

    /// <summary>
    /// An Error takes precedence, then the host's Saved text, then a default "Saved." Success
    /// clears only the picked date and keeps the time and kind for the next entry.
    /// </summary>
    void Show((string? Error, string? Saved) r)
    {
        _excOk = r.Error == null;
        _excMsg = r.Error ?? r.Saved ?? L.T("저장했어요.", "Saved.");
        if (_excOk) _excDate = null;
        Rebuild();
    }

    // ─── 회사판 : 받은 정책 ──────────────────────────────────

    Control CompanyPolicy()
    {
        var panel = Section(L.T("회사 정책", "Company policy"));
        panel.Children.Add(Ui.Chip(L.T("관리자가 정함 · 읽기 전용", "Set by your admin · read-only"), Palette.Ink2, Palette.Surface2));

        var list = new StackPanel();
        // Each key and value pair from the host becomes one read-only Stat row, in the order
        // given.
        foreach (var (key, value) in _h.CompanyPolicy())
            list.Children.Add(Ui.Stat(key, value));
        panel.Children.Add(new Border
        {
            Background = Palette.B(Palette.Surface2),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10),
            Child = list,
        });

        panel.Children.Add(Hint(L.T("시연 값입니다. 바꾸려면 회사 관리자에게 문의하세요.",
            "These are demo values. Ask your company admin to change them.")));
        return panel;
    }

    // ─── 작은 부품 ───────────────────────────────────────────

    static StackPanel Section(string title)
    {
        var p = new StackPanel { Spacing = 10 };
        p.Children.Add(Ui.Text(title, 13, FontWeight.Bold, Palette.B(Palette.Ink2)));
        p.Children.Add(new Border { Height = 1, Background = Palette.B(Palette.Line) });
        return p;
    }

    /// <summary>
    /// The label column is a fixed 150 units wide. An optional hint sits under the label in
    /// smaller, muted text, and the input fills the rest.
    /// </summary>
    static Grid Row(string label, Control input, string? hint = null)
    {
        var g = new Grid { ColumnDefinitions = new("150, *") };
        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Ui.Text(label, 14, FontWeight.SemiBold));
        if (hint != null) left.Children.Add(Ui.Text(hint, 11, fg: Palette.B(Palette.Off)));
        g.Children.Add(left);
        input.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(input, 1);
        g.Children.Add(input);
        return g;
    }

    static TextBlock Hint(string s) => Ui.Text(s, 12, fg: Palette.B(Palette.Off));

    /// <summary>
    /// A coloured box holding bold text, used for the lock and demo notices.
    /// </summary>
    static Border Note(string s, Color fg, Color bg) => new()
    {
        Background = Palette.B(bg),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12, 8),
        Child = Ui.Text(s, 13, FontWeight.SemiBold, Palette.B(fg)),
    };
}
