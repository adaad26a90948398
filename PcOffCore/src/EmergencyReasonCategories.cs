namespace PcOff.Core;

/// <summary>
/// 긴급 사용 근거 분류.
/// 영어 값은 Normalize 로 표준 한국어 분류 문자열로 정규화한다.
/// </summary>
public static class EmergencyReasonCategories
{
    /// <summary>
    /// Korean and English are parallel arrays, so the same index must name the same category in
    /// both; reordering one breaks Normalize.
    /// </summary>
    public static readonly string[] Korean =
        { "장애 대응", "고객 긴급 요청", "기타" };

    public static readonly string[] English =
        { "Outage response", "Urgent customer request", "Other" };

    /// <summary>영어 또는 한국어 분류 문자열을 표준 한국어로 정규화한다.
    /// 알 수 없는 값은 "기타(알 수 없는 분류)" 로 변환한다.</summary>
    public static string Normalize(string s)
    {
        var koIdx = Array.IndexOf(Korean, s);
        if (koIdx >= 0) return Korean[koIdx];
        var enIdx = Array.IndexOf(English, s);
        // An English match returns the Korean entry at its index, e.g. "Other" maps to "기타".
        if (enIdx >= 0) return Korean[enIdx];
        return "기타(알 수 없는 분류)";
    }
}

public sealed record EmergencyRedeemBody(Guid Id, DateOnly Date, DateTimeOffset UsedAt,
                                         int Minutes, string ReasonCategory);
