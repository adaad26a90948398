namespace PcOff.Core;

/// <summary>입력(키보드·마우스) 유휴 시간 공급자.</summary>
public interface IIdleSource
{
    /// <summary>마지막 입력 이후 지난 시간.</summary>
    TimeSpan IdleFor();
}
