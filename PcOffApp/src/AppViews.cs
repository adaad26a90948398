using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// <summary>Подтверждённый запрос по e-mail — дать время или ждать решения.</summary>
internal sealed record CompanyRequestView(
    ExtensionPrompt Pick, TimeSpan Chosen, string Approver,
    TimeSpan WeeklyQuota, TimeSpan UsedThisWeek,
    Action<TimeSpan, string> Send,
    // true — сервер уже списал квоту (охват «организация»), вторая учётка квоту не получает
    bool ServerCounted = false);

/// <summary>Запрос отправлен — окно для сотрудника до решения руководителя.</summary>
internal sealed record RequestSentView(
    string Approver, DateTimeOffset From, DateTimeOffset To,
    TimeSpan Span, string Reason, DateTimeOffset SentAt,
    bool IsDemo, Action Cancel, Action MockApprove, Action MockReject,
    // необязательная подсказка: что ждём и когда автовключение
    string? WaitNote = null);

/// <summary>Экстренная отсрочка — без e-mail, только кода-прерывателя коллеги.</summary>
internal sealed record EmergencyView(
    ExtensionPrompt Pick, Func<string, string, TimeSpan, string> Redeem, string DemoCode);
