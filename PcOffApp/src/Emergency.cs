using System;
using System.Linq;
using System.Threading.Tasks;
using PcOff.Core;

namespace PcOff.App;

/// <summary>회사판 잠금 화면의 비상 해제: 그날의 6자리 코드로 하루 한 번, 서버에 알린다(오프라인이어도 해제는 그대로).</summary>
internal sealed partial class Agent
{
    /// 서버가 받지 않아 사람이 확인해야 하는 일 등, 사용자에게 알릴 말.
    public event Action<string>? Notice;

    /// 코드의 기기 비밀: 데모 토큰으로 돌면 공개된 데모 비밀, 아니면 등록된 기기의 비밀.
    private byte[] Secret => Device is null || Link is { DemoToken: true } ? EmergencyCode.DemoDeviceSecret.ToArray() : Device.Secret;
    private DateOnly CompanyDate => CompanyDay.Date(Engine.Now, Zone);

    /// 잠금 화면이 그리는 비상 해제. 시연 설정에서는 오늘 코드를 보여 준다.
    /// 보이는 코드, 오늘 썼는지, 해제의 확인은 그릴 때의 회사 날짜 하나로 — 덮개는 한 번 그려진다.
    public EmergencyView EmergencyView()
    {
        var minutes = Policy is { } p ? p.ExtensionChoicesMinutes.Where(m => m <= p.MaxEachMinutes).ToList() : [.. AppSettings.MaxChoices];
        var choices = minutes.Select(m => TimeSpan.FromMinutes(m)).ToList();
        var date = CompanyDate;
        var usedToday = Engine.UsedCodes.Contains(EmergencyCode.For(Secret, date));
        var pick = new ExtensionPrompt(
            CanExtend: !usedToday && choices.Count > 0,
            Choices: choices,
            Default: choices.FirstOrDefault(),
            IsDemo: IsDemo,
            PreviewEnd: span => Engine.ExtendFrom + span,
            Note: _ => L.T("하루 한 번", "once a day"),
            GoText: span => L.T($"코드로 {Ui.Span(span)} 해제", $"Release {Ui.Span(span)} with the code"),
            Apply: _ => { },
            Blocked: L.T("오늘은 비상 해제를 이미 썼어요", "Today's emergency release is used"));
        return new EmergencyView(pick, (code, category, span) => Redeem(code, category, span, date),
            Link is { DemoToken: true } ? EmergencyCode.For(Secret, date) : "");
    }

    /// 코드를 date 의 것으로 확인해 맞으면 종료를 늘리고(덮개가 닫힌다) 쓴 코드로 남긴 뒤 서버에 알린다. 보일 말을 돌려준다.
    public string Redeem(string code, string category, TimeSpan span, DateOnly date)
    {
        var normalized = EmergencyCode.Normalize(code);
        if (normalized is not null && Engine.UsedCodes.Contains(normalized))
            return L.T("이미 쓴 코드예요 — 비상 해제는 하루 한 번", "That code was already used — one release a day");
        if (!EmergencyCode.Verify(Secret, date, code))
        {
            Log.Write("[비상] 코드가 맞지 않음");
            return L.T("코드가 맞지 않아요 — 오늘의 6자리 코드를 넣어 주세요", "That code isn't right — enter today's 6-digit code");
        }
        Engine.UsedCodes.Add(normalized!);
        Engine.Extend(span);
        Log.Write($"[비상] 코드로 {Ui.Span(span)} 해제 ({category})");
        _ = ReportAsync(new EmergencyRedeemBody(Guid.NewGuid(), date, Engine.Now, (int)span.TotalMinutes,
            EmergencyReasonCategories.Normalize(category)));
        return L.T($"해제했어요 — {Engine.EndAt:HH:mm} 까지", $"Released — until {Engine.EndAt:HH:mm}");
    }

    private async Task ReportAsync(EmergencyRedeemBody body)
    {
        var (accepted, needsManual) = Link is null ? default : await Link.RedeemAsync(body);
        if (accepted) Log.Write("[비상] 서버에 알림");
        else if (!needsManual) Log.Write("[비상] 서버에 알리지 못함 — 해제는 그대로");
        else
        {
            Log.Write("[비상] 서버가 받지 않음 — 수동 확인 필요");
            Notice?.Invoke(L.T("서버가 이 비상 해제를 받지 않았어요. 관리자가 확인합니다 — 해제는 그대로예요.",
                "The server didn't accept this emergency release. Your admin will check it — the release stands."));
        }
    }
}
