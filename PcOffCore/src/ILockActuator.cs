namespace PcOff.Core;

/// <summary>잠금 실행.</summary>
public interface ILockActuator
{
    /// <summary>실제 잠금을 수행하는 실행체인지 여부.</summary>
    bool IsReal { get; }
    /// <summary>주어진 사유로 잠근다.</summary>
    LockResult Lock(string reason);
}

/// <summary>현재 시각 공급자.</summary>
public interface IClock
{
    /// <summary>
    /// Implementations can substitute a fixed or simulated time in place of the system clock.
    /// </summary>
    DateTimeOffset Now { get; }
}
