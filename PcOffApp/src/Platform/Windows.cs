/*
 * Windows implementations of the agent's platform interfaces through user32 and SystemEvents. Idle
 * time comes from GetLastInputInfo, locking goes through LockWorkStation, and session-switch
 * reasons are mapped to SessionChange.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using PcOff.Core;

namespace PcOff.Platform.Windows;

/// <summary>유휴 시간 — GetLastInputInfo.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsIdleSource : IIdleSource
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public TimeSpan IdleFor()
    {
        // Size must be filled in before the call, and a failed call reports zero idle time. Wrap
        // example: a tick count of 5 after wrapping, against a last input of 4294967291, gives 5 +
        // 5 = 10 ms.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counters are 32-bit milliseconds since boot, so the unsigned difference survives a wrap.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }
}

/// <summary>실제 잠금 — LockWorkStation.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsLockActuator : ILockActuator
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    public bool IsReal => true;

    /// <summary>
    /// The failure message carries the Win32 error code, which GetLastWin32Error can read because
    /// SetLastError is true.
    /// </summary>
    public LockResult Lock(string reason) => LockWorkStation()
        ? new(true, "LockWorkStation — " + reason)
        : new(false, "LockWorkStation 실패 " + Marshal.GetLastWin32Error());
}

/// <summary>세션 전환 알림(로그온·로그오프·잠금·잠금 해제).</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsSessionEvents : ISessionEvents
{
    public event Action<SessionChange>? Changed;

    /// <summary>
    /// SystemEvents is static, so this subscription keeps the object reachable until Dispose
    /// detaches it.
    /// </summary>
    public WindowsSessionEvents() => SystemEvents.SessionSwitch += OnSwitch;

    /// <summary>
    /// Reasons other than the four listed, such as console or remote connects, arrive as
    /// SessionChange.Other.
    /// </summary>
    private void OnSwitch(object? sender, SessionSwitchEventArgs e) => Changed?.Invoke(e.Reason switch
    {
        SessionSwitchReason.SessionLogon => SessionChange.Logon,
        SessionSwitchReason.SessionLogoff => SessionChange.Logoff,
        SessionSwitchReason.SessionLock => SessionChange.Lock,
        SessionSwitchReason.SessionUnlock => SessionChange.Unlock,
        _ => SessionChange.Other,
    });

    public void Dispose() => SystemEvents.SessionSwitch -= OnSwitch;
}
