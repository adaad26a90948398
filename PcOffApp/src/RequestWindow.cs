/*
 * A window for a Company-edition extension request that rebuilds its whole content from agent
 * state on every RequestChanged. Render shows the form (Ask) when no relevant request exists. It
 * shows the status view (Sent) when the agent's request is pending or is the one tracked in
 * _shown, so a decision reached while the window is open stays visible instead of falling back to
 * the form.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// 회사판 사용 연장 신청 창: CompanyRequestView(고르기·사유·보내기), 보낸 뒤에는 RequestSentView(기다림·취소·결정).
internal sealed class RequestWindow : Window
{
    private readonly Agent _agent;
    /// <summary>
    /// The span preselected when the window opened, or null for none; it is passed to RequestView
    /// on every Render.
    /// </summary>
    private readonly TimeSpan? _chosen;
    /// <summary>
    /// One reason box is kept across renders, so typed text survives every rebuild of the content.
    /// </summary>
    private readonly TextBox _reason = new() { FontFamily = Palette.Font, FontSize = 14, AcceptsReturn = true, Height = 64, TextWrapping = TextWrapping.Wrap };
    /// 이 창에서 보낸(또는 열 때 기다리던) 신청 — 결정이 나도 이 창은 그 결과를 보인다.
    private Guid? _shown;

    public RequestWindow(Agent agent, TimeSpan? chosen)
    {
        _agent = agent;
        _chosen = chosen;
        Title = L.T("PCOFF — 사용 연장 신청", "PCOFF — Request more time");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false; Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Palette.Font;
        Background = Palette.B(Palette.Surface);
        Icon = Ui.TrayIcon(agent.Engine.Current.State);
        _reason.PlaceholderText = L.T("사유 (승인자에게 보임)", "Reason (shown to your approver)");
        // Only a pending request is adopted at open; an already-decided earlier request leaves the
        // form showing.
        if (agent.Request is { Status: RequestStatus.Pending } r) _shown = r.Body.Id;
        agent.RequestChanged += Render;
        // Unsubscribing on close stops the agent from holding and redrawing a closed window.
        Closed += (_, _) => agent.RequestChanged -= Render;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Render();
    }

    private void Render()
    {
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(24, 20) };
        body.Children.Add(Ui.Brand(16));
        // Example: _shown is null, a request is sent and becomes Pending, so the Sent view appears
        // and records its Id. When the request turns Approved, the Id still matches, so the result
        // shows instead of the form.
        if (_agent.Request is { } r && (r.Body.Id == _shown || r.Status == RequestStatus.Pending)) Sent(body, _agent.SentView(), r.Status);
        else Ask(body, _agent.RequestView(_chosen));
        if (_agent.RequestError is { } error) body.Children.Add(Ui.Text(error, 13, FontWeight.SemiBold, Palette.B(Palette.Danger)));
        Content = body;
    }

    private void Ask(StackPanel body, CompanyRequestView v)
    {
        body.Children.Add(Ui.Text(L.T("사용 연장 신청", "Request more time"), 20, FontWeight.Bold));
        // Apply reads _reason at press time, so text typed after picking a span is still sent.
        var pick = v.Pick with
        {
            Default = v.Chosen,
            GoText = _ => L.T("승인 요청 보내기", "Send for approval"),
            Apply = span => v.Send(span, _reason.Text ?? ""),
            SingleShot = true,
        };
        var (panel, go) = Ui.ExtensionPick(pick, L.T("얼마나 더?", "How much longer?"), dark: false, guard: false);
        body.Children.Add(panel);
        body.Children.Add(Ui.Stat(L.T("승인자", "Approver"), v.Approver));
        body.Children.Add(Ui.Stat(L.T("이번 주 한도 · 사용", "This week: allowance · used"), $"{Ui.Span(v.WeeklyQuota)} · {Ui.Span(v.UsedThisWeek)}"));
        body.Children.Add(_reason);
        if (go is not null)
        {
            go.HorizontalAlignment = HorizontalAlignment.Stretch;
            body.Children.Add(go);
        }
    }

    private void Sent(StackPanel body, RequestSentView v, RequestStatus status)
    {
        // Recording the current request's Id on each render is what keeps later renders on this
        // view.
        _shown = _agent.Request?.Body.Id;
        body.Children.Add(Ui.Text(status == RequestStatus.Pending ? L.T("신청을 보냈어요", "Request sent") : L.T("신청 결과", "Request result"), 20, FontWeight.Bold));
        body.Children.Add(Ui.Stat(L.T("승인자", "Approver"), v.Approver));
        body.Children.Add(Ui.Stat(L.T("종료", "Ends"), $"{v.From:HH:mm} → {v.To:HH:mm} (+{Ui.Span(v.Span)})"));
        body.Children.Add(Ui.Stat(L.T("사유", "Reason"), v.Reason == "" ? "—" : v.Reason));
        body.Children.Add(Ui.Stat(L.T("보낸 시각", "Sent at"), v.SentAt.ToString("HH:mm:ss")));
        if (v.WaitNote is { } note)
            body.Children.Add(Ui.Text(note, 13, FontWeight.SemiBold, Palette.B(status switch
            {
                RequestStatus.Approved => Palette.Ok,
                RequestStatus.Rejected => Palette.Danger,
                _ => Palette.Ink2,
            })));
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        void Add(Button b) { b.Margin = new Thickness(8, 0, 0, 6); buttons.Children.Add(b); }
        // Demo approve and reject, and cancel, are offered only while the request is pending; a
        // decided request offers only Close.
        if (status == RequestStatus.Pending)
        {
            if (v.IsDemo)
            {
                Add(Ui.Btn(L.T("[시연] 승인", "[demo] Approve"), false, v.MockApprove));
                Add(Ui.Btn(L.T("[시연] 반려", "[demo] Reject"), false, v.MockReject));
            }
            Add(Ui.Btn(L.T("신청 취소", "Cancel request"), false, v.Cancel));
        }
        Add(Ui.Btn(L.T("닫기", "Close"), true, () => Close()));
        body.Children.Add(buttons);
    }
}
