namespace PcOff.Core;

/// <summary>세션 이벤트(로그온/로그오프/잠금/잠금해제) 공급자. 게이팅(fast path 재판정·즉시재판정 대상) 판단은 호출부(Agent)가 한다.</summary>
public interface ISessionEvents : IDisposable
{
    /// <summary>
    /// Handlers may be null-checked before raising, since the event can have no subscribers.
    /// </summary>
    event Action<SessionChange>? Changed;
}

/// <summary>세션 변경 유형.</summary>
public enum SessionChange { Logon, Logoff, Lock, Unlock, Other }
