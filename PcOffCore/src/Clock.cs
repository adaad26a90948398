/*
 * Supplies IClock time from the local system clock or a manually controlled value.
 */
namespace PcOff.Core;

public sealed class SystemClock : IClock { public DateTimeOffset Now => DateTimeOffset.Now; }

public sealed class FakeClock : IClock
{
    public FakeClock(DateTimeOffset start) { Now = start; }
    public DateTimeOffset Now { get; private set; }
    public void Set(DateTimeOffset value) { Now = value; }
    /// <summary>
    /// Negative spans move time backward.
    /// </summary>
    public void Advance(TimeSpan by) { Now += by; }
}
