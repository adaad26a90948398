using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// <summary>사용 연장 신청 창이 그리는 값 — 기간 고르기, 승인자, 이번 주 한도와 사용, 보내기.</summary>
internal sealed record CompanyRequestView(
    ExtensionPrompt Pick, TimeSpan Chosen, string Approver,
    TimeSpan WeeklyQuota, TimeSpan UsedThisWeek,
    Action<TimeSpan, string> Send,
    // true — 서버가 이미 한도에 셌다(조직 범위) — 다른 계정이 따로 한도를 받지 않는다
    bool ServerCounted = false);

/// <summary>보낸 신청 — 승인자가 결정할 때까지 직원이 보는 창.</summary>
internal sealed record RequestSentView(
    string Approver, DateTimeOffset From, DateTimeOffset To,
    TimeSpan Span, string Reason, DateTimeOffset SentAt,
    bool IsDemo, Action Cancel, Action MockApprove, Action MockReject,
    // 덧붙이는 안내: 무엇을 기다리는지, 결정이 어떻게 났는지
    string? WaitNote = null);

/// <summary>잠금 화면의 비상 해제 — 승인 없이, 그날의 코드로.</summary>
internal sealed record EmergencyView(
    ExtensionPrompt Pick, Func<string, string, TimeSpan, string> Redeem, string DemoCode);
