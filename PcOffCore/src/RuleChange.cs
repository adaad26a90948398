namespace PcOff.Core;

/// <summary>규칙 변경 처리 방식.</summary>
public enum RuleChange { Apply, Keep, SaveOnly, TooSoon }
