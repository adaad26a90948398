/*
 * Builds an internal diagnostics window that shows the agent's current state, the running log and
 * a row of test buttons. Every button only calls a delegate or service passed into the
 * constructor. The window subscribes to the log's Logged event and the engine's Ticked event, and
 * removes both handlers when it closes. Each tick rewrites the status block and the window icon.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PcOff.Core;

namespace PcOff.App;

/// <summary>진단 창 — 내부용. 현재 상태 + 시험 기록 + 시험 버튼.</summary>
internal sealed class DiagnosticsWindow : Window
{
    private readonly TextBlock _status;
    private readonly TextBox _log;

    public DiagnosticsWindow(AgentEngine engine, IIdleSource idle, ILockActuator lockActuator,
                             OverlayHost overlays, Action startDemo, Action resetDefault,
                             Func<string> editionLine, Action lockNow)
    {
        Title = "PCOFF — M0 진단";
        Width = 760; Height = 640;
        FontFamily = Palette.Font;
        Icon = Ui.TrayIcon(engine.Current.State);

        _status = Ui.Text("");
        _log = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Malgun Gothic"), FontSize = 12, Height = 260,
        };

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };

        // Local helper that appends a button to the wrap panel; the right and bottom margins of 8
        // keep wrapped rows apart.
        void Add(string label, Action a, bool primary = false)
        {
            var b = Ui.Btn(label, primary, a);
            b.Margin = new Thickness(0, 0, 8, 8);
            buttons.Children.Add(b);
        }

        Add("시연 시작 — 90초 뒤 퇴근 (경고 60·30·10초 전)", startDemo, primary: true);
        Add("기본 일정으로 (오늘 18:00)", resetDefault);
        Add("T2 모든 모니터 덮개 10초", overlays.CoverTest);
        // Only the label depends on IsReal; the same lockNow delegate is called in both modes.
        Add(lockActuator.IsReal ? "T3 지금 잠금 (실제!)" : "T3 지금 잠금 (모의)", lockNow);
        Add("덮개 모두 닫기", () => overlays.CloseAll("진단 창 버튼"));
        Add("로그 폴더 열기", () => Process.Start(new ProcessStartInfo(Log.Folder) { UseShellExecute = true }));

        var root = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        root.Children.Add(Ui.Text("M0 기술 시험 — 진단", 20, FontWeight.Bold));
        root.Children.Add(Ui.Text(lockActuator.IsReal
            ? "⚠ 실제 잠금 모드(PCOFF_REAL_LOCK=1) — 종료 시각이 되면 윈도우가 실제로 잠깁니다."
            : "모의 잠금 모드 — 잠그지 않고 기록만 합니다. 실제 잠금은 PCOFF_REAL_LOCK=1 로 실행할 때만.",
            13, fg: Palette.B(lockActuator.IsReal ? Palette.Danger : Palette.Ink2)));
        root.Children.Add(new Border { Background = Palette.B(Palette.Surface2), BorderBrush = Palette.B(Palette.Line),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = _status });
        root.Children.Add(buttons);
        root.Children.Add(Ui.Text($"기록 ({Log.FilePath})", 12, fg: Palette.B(Palette.Ink2)));
        root.Children.Add(_log);
        Content = new ScrollViewer { Content = root };

        // Fills the box with the lines already recorded before it starts appending new lines
        // through OnLogged.
        _log.Text = string.Join(Environment.NewLine, Log.Snapshot());
        Log.Logged += OnLogged;
        // Detaching on close stops the log event from calling into a window that has been closed.
        Closed += (_, _) => Log.Logged -= OnLogged;

        void Refresh(Decision d)
        {
            // The using disposes the Process object that each refresh creates.
            using var self = Process.GetCurrentProcess();
            // Converts bytes to MB by dividing by 1024², so 104857600 bytes shows as 100 MB.
            double mb = self.WorkingSet64 / 1048576.0;
            _status.Text =
                $"지금 {engine.Now:HH:mm:ss} · 종료 {engine.EndAt:HH:mm:ss} · 상태 {d.State} ({Palette.Label(d.State)})\n" +
                $"남은 시간 {Ui.Clock(d.Remaining)} · 다음 판단 {d.NextChangeAt?.ToString("HH:mm:ss") ?? "—"}\n" +
                $"T5 유휴(마지막 입력 뒤) {idle.IdleFor().TotalSeconds:0}초 · T10 메모리 {mb:0} MB\n" +
                editionLine() + "\n" +
                $"T2 모니터 {overlays.Screens.Count}대: " +
                string.Join(" / ", overlays.Screens.Select(s => $"{s.Bounds.Width}×{s.Bounds.Height} x{s.Scaling:0.##}{(s.IsPrimary ? " 주" : "")}"));
            Icon = Ui.TrayIcon(d.State);
        }
        // Refreshes once so the status is filled before the first tick.
        Refresh(engine.Current);
        engine.Ticked += Refresh;
        Closed += (_, _) => engine.Ticked -= Refresh;
    }

    private void OnLogged(string line)
    {
        // Posting to the UI thread keeps the TextBox update on the thread that owns it, whichever
        // thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            // Adds a newline only when text already exists, so the log never starts with a blank
            // line.
            _log.Text = _log.Text + (string.IsNullOrEmpty(_log.Text) ? "" : Environment.NewLine) + line;
            // Moves the caret to the end so the newest line stays in view.
            _log.CaretIndex = _log.Text?.Length ?? 0;
        });
    }
}
