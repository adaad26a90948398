namespace PcOff.Core;

// 다른 코어 타입이 참조하는 공용 상태/이력 타입. 판단 로직 없음.

/// <summary>에이전트 상태(근무 → 1차/2차/최종 경고 → 잠금).</summary>
public enum AgentState
{
    /// <summary>
    /// Declaration order follows the escalation from working through three warnings to locked.
    /// </summary>
    Working,
    WarningFirst,
    WarningSecond,
    WarningFinal,
    Locked,
}

// ── 저장된 하루(history) 읽기 전용 DTO ───────────────────────────

/// <summary>저장된 하루의 읽기 모델. 상태 전이·조회 로직 없음.</summary>
public sealed record SavedDay(
    DateTimeOffset EndAt,
    DateTimeOffset? LockedAt,
    string Edition,
    DateTimeOffset? BaseEnd = null,
    int ExtUsed = 0,
    int ExtTotalMinutes = 0,
    bool GraceUsed = false,
    IReadOnlyList<string>? UsedCodes = null,
    DateTimeOffset? StoppedUntil = null);

/// <summary>재개 지점의 유형.</summary>
public enum ResumeKind { None, Schedule, FinalWarning, Locked, Stopped }

/// <summary>재개 지점(유형과 종료 시각).</summary>
public sealed record Resume(ResumeKind Kind, DateTimeOffset EndAt)
{
    /// <summary>
    /// The None instance carries the default timestamp as its EndAt, so callers should check Kind
    /// before reading EndAt.
    /// </summary>
    public static readonly Resume None = new(ResumeKind.None, default);
}

/// <summary>연장 요청의 상태 코드.</summary>
public static class ExtensionStatusCode
{
    /// <summary>
    /// These literal strings are compared by value, so renaming one breaks matching against stored
    /// or exchanged status codes.
    /// </summary>
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Cancelled = "cancelled";
    public const string Withdrawn = "withdrawn";
}
