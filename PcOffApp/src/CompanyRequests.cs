using System;
using System.Linq;
using System.Threading.Tasks;
using PcOff.Core;

namespace PcOff.App;

/// 회사판 사용 연장 신청 하나(한 번에 하나만).
internal sealed record CompanyRequest(ExtensionRequestBody Body, DateTimeOffset SentAt, RequestStatus Status, string? Note = null);

/// <summary>회사판 사용 연장: 정책 안의 선택지, 승인자에게 보내는 신청, 취소, 하트비트로 오는 결정.</summary>
internal sealed partial class Agent
{
    /// 지금(또는 마지막) 신청.
    public CompanyRequest? Request { get; private set; }
    /// 마지막 보내기·취소가 실패한 까닭 — 신청 창이 보인다.
    public string? RequestError { get; private set; }
    public event Action? RequestChanged;
    /// 신청 창을 연다(고른 기간, 없으면 기본) — 화면 쪽이 넣는다.
    public Action<TimeSpan?>? OpenRequestWindow { get; set; }
    /// 시연 승인으로 센 분 — 서버는 모르니 받는 정책마다 더한다.
    private int _demoMinutes;

    /// 회사판의 사용 연장 제안: 정책의 선택지 가운데 회당 최대와 이번 주 남은 한도 안의 것. 고르면 신청 창으로.
    private ExtensionPrompt CompanyOffer()
    {
        var p = Policy;
        var left = p is null ? 0 : p.WeeklyCapMinutes - p.WeekUsedMinutes;
        var choices = p?.ExtensionChoicesMinutes.Where(m => m <= p.MaxEachMinutes && m <= left)
            .Select(m => TimeSpan.FromMinutes(m)).ToList() ?? [];
        var pending = Request is { Status: RequestStatus.Pending };
        return new ExtensionPrompt(
            CanExtend: !pending && choices.Count > 0,
            Choices: choices,
            Default: choices.FirstOrDefault(),
            IsDemo: IsDemo,
            PreviewEnd: span => Engine.ExtendFrom + span,
            Note: _ => L.T($"이번 주 {Ui.Span(TimeSpan.FromMinutes(left))} 남음", $"{Ui.Span(TimeSpan.FromMinutes(left))} left this week"),
            GoText: span => L.T($"{Ui.Span(span)} 신청…", $"Request {Ui.Span(span)}…"),
            Apply: span => OpenRequestWindow?.Invoke(span),
            Blocked: pending ? L.T("승인을 기다리는 신청이 있어요", "A request is waiting for approval")
                : p is null ? L.T("회사 정책을 아직 받지 못했어요", "The company policy hasn't arrived yet")
                : L.T("이번 주 사용 연장 한도를 다 썼어요", "This week's extension allowance is used up"),
            BlockedSub: pending ? L.T($"{Ui.Span(TimeSpan.FromMinutes(Request!.Body.Minutes))} — {p?.ApproverName} 님에게 보냄",
                $"{Ui.Span(TimeSpan.FromMinutes(Request!.Body.Minutes))} — sent to {p?.ApproverName}") : null,
            BlockedAction: pending ? (L.T("보낸 신청 보기", "View the request"), () => OpenRequestWindow?.Invoke(null)) : null);
    }

    /// 신청 창이 그리는 값.
    public CompanyRequestView RequestView(TimeSpan? chosen)
    {
        var pick = CompanyOffer();
        return new CompanyRequestView(pick, chosen ?? pick.Default, Policy?.ApproverName ?? "",
            TimeSpan.FromMinutes(Policy?.WeeklyCapMinutes ?? 0), TimeSpan.FromMinutes(Policy?.WeekUsedMinutes ?? 0),
            (span, reason) => _ = SendRequestAsync(span, reason));
    }

    /// 보낸 신청 창이 그리는 값. 시연 설정(데모 토큰)에는 승인자가 없어 여기서 승인·반려해 본다.
    public RequestSentView SentView()
    {
        var r = Request!;
        var span = TimeSpan.FromMinutes(r.Body.Minutes);
        var decided = new ExtensionDecision(r.Body.Id, "", Engine.Now, L.T("시연", "demo"), null);
        return new RequestSentView(Policy?.ApproverName ?? "", r.Body.FromEnd, r.Body.FromEnd + span, span, r.Body.Reason, r.SentAt,
            Link is { DemoToken: true }, () => _ = CancelRequestAsync(),
            () => Decide(decided with { Status = ExtensionStatusCode.Approved, Note = L.T("시연 승인", "demo approval") }, serverCounted: false),
            () => Decide(decided with { Status = ExtensionStatusCode.Rejected, Note = L.T("시연 반려", "demo rejection") }, serverCounted: false),
            r.Status switch
            {
                RequestStatus.Pending => L.T("승인자의 결정을 기다려요 — 30초마다 확인합니다.", "Waiting for the approver — checked every 30 seconds."),
                RequestStatus.Approved => L.T("승인됐어요. ", "Approved. ") + r.Note,
                RequestStatus.Rejected => L.T("반려됐어요. ", "Rejected. ") + r.Note,
                _ => L.T("취소했어요.", "Cancelled."),
            });
    }

    private static string Unreachable => L.T("서버에 닿지 못했어요 — 잠시 뒤 다시", "Couldn't reach the server — try again shortly");

    /// 신청을 보낸다. 실패하면 RequestError 에 까닭.
    public async Task SendRequestAsync(TimeSpan span, string reason)
    {
        var body = new ExtensionRequestBody(Guid.NewGuid(), (int)span.TotalMinutes, reason.Trim(), Engine.ExtendFrom);
        var (decision, error) = Link is null ? default : await Link.SendExtensionAsync(body);
        RequestError = decision is null ? error?.Message ?? Unreachable : null;
        if (decision is not null)
        {
            Request = new CompanyRequest(body, Engine.Now, RequestStatus.Pending);
            Log.Write($"[신청] {body.Minutes}분 보냄 ({body.Id})");
        }
        RequestChanged?.Invoke();
    }

    public async Task CancelRequestAsync()
    {
        if (Request is not { Status: RequestStatus.Pending } q || Link is null) return;
        var (decision, error) = await Link.CancelAsync(q.Body.Id);
        RequestError = decision is null ? error?.Message ?? Unreachable : null;
        if (decision is not null) Decide(decision, serverCounted: true);
        else RequestChanged?.Invoke();
    }

    /// 결정: 승인이면 신청한 때의 연장 시작(종료, 잠겼으면 신청 시각)에서 그만큼 늘리고(잠겼으면 덮개가 닫힌다) 이번 주에 센다.
    private void Decide(ExtensionDecision d, bool serverCounted)
    {
        if (Request is not { Status: RequestStatus.Pending } q || d.Id != q.Body.Id) return;
        var status = d.Status switch
        {
            ExtensionStatusCode.Approved => RequestStatus.Approved,
            ExtensionStatusCode.Cancelled or ExtensionStatusCode.Withdrawn => RequestStatus.Cancelled,
            _ => RequestStatus.Rejected,
        };
        Request = q with { Status = status, Note = d.Note };
        Log.Write($"[신청] {q.Body.Minutes}분 {status} — {d.DecidedBy} {d.Note}");
        if (status == RequestStatus.Approved)
        {
            Engine.Extend(TimeSpan.FromMinutes(q.Body.Minutes), q.Body.FromEnd);
            // 서버가 센 것은 다음 정책에 이미 들어 있다.
            if (!serverCounted) _demoMinutes += q.Body.Minutes;
            if (!serverCounted && Policy is { } p) Policy = p with { WeekUsedMinutes = p.WeekUsedMinutes + q.Body.Minutes };
        }
        RequestChanged?.Invoke();
    }
}
