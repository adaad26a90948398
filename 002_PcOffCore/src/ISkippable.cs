namespace PcOff.Core;

/// <summary>규칙 변경 처리 방식.</summary>
public enum RuleChange { Apply, Keep, SaveOnly, TooSoon }

/// <summary>시계 동기화 결과.</summary>
public enum ClockSync { Ignored, Pending, Applied, Rejected }
