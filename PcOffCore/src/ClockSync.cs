namespace PcOff.Core;

/// <summary>
/// 서버 시각과 기기 시각을 잇는 시계. 시스템 시계는 건드리지 않는다.
/// </summary>
public enum ClockSync
{
    Pending,   // 차이가 커서 다음 응답으로 확인 중
    Ignored,   // 아직 맞추지 않았고 차이가 허용 범위 안 → 기기 시각 그대로
    Applied,   // 맞춤 적용됨
    Rejected,  // 현실이 아닌 값(24시간 초과) → 버린다
}

public sealed class ServerSyncedClock : IClock
{
    /// <summary>차이가 이만큼 작으면 맞추지 않는다.</summary>
    public static readonly TimeSpan IgnoreBelow = TimeSpan.FromMinutes(2);
    /// <summary>이보다 크면 현실이 아닌 응답으로 간주.</summary>
    public static readonly TimeSpan RejectAbove = TimeSpan.FromHours(24);
    /// <summary>처음 차이가 컸어도 이내에 같은 서버 시각이 다시 오면 그 차이가 맞다로 본다.</summary>
    public static readonly TimeSpan ConfirmWithin = TimeSpan.FromSeconds(5);

    private readonly Func<DateTimeOffset> _local;
    private readonly Func<TimeSpan> _mono;
    private DateTimeOffset _anchor;     // 마지막 서버 시각(지연 반영)
    private TimeSpan _anchorMono;       // 그 시점의 단조 시각
    private (DateTimeOffset at, TimeSpan mono)? _pending;

    public ServerSyncedClock(Func<DateTimeOffset>? local = null, Func<TimeSpan>? monotonic = null)
    {
        _local = local ?? (() => DateTimeOffset.Now);
        _mono = monotonic ?? (() => TimeSpan.FromMilliseconds(Environment.TickCount64));
    }

    public bool Synced { get; private set; }

    public DateTimeOffset Now
    {
        get
        {
            if (!Synced) return _local();
            // Synced time advances by the monotonic clock, so changes to the device wall clock
            // after anchoring do not move it.
            var t = _anchor + (_mono() - _anchorMono);
            var local = _local();                      // 표시 오프셋은 기기 시각을 따른다
            // Only the offset is taken from the device, and the instant itself is unchanged.
            return t.ToOffset(local.Offset);
        }
    }

    /// <summary>서버 응답을 반영한다. roundTrip 은 요청~응답 시간. (판정, 보정 전후 차이) 반환.</summary>
    public (ClockSync State, TimeSpan Adjust) Sync(DateTimeOffset serverTime, TimeSpan roundTrip)
    {
        // A negative round trip would shift the estimate backwards, so it is clamped.
        if (roundTrip < TimeSpan.Zero) roundTrip = TimeSpan.Zero;
        var estimated = serverTime + roundTrip / 2;   // 서버가 응답을 만든 시각(RTT 절반 보정)
        // Now is read before anything changes, so Adjust reports how far this call moved the
        // clock.
        var local = Now;
        var measured = estimated - local;             // 서버 - 현재 시계(양수면 시계가 느림)

        // Rejection also drops a pending candidate, so one bogus reply cannot pair with a later
        // one.
        if (measured.Duration() > RejectAbove)
        {
            _pending = null;
            return (ClockSync.Rejected, TimeSpan.Zero);   // 이전 보정은 그대로, 다시 판단
        }
        var mono = _mono();

        // The pending reply, carried forward by elapsed monotonic time, must agree with this one
        // within 5 s. Two consistent replies are needed before a large jump is applied.
        if (_pending is (var at, var m0)
            && (estimated - (at + (mono - m0))).Duration() <= ConfirmWithin)
        {
            _pending = null;
            Anchor(estimated);
            return (ClockSync.Applied, Now - local);
        }
        // Small differences re-anchor once synced, which keeps drift from building up. Before the
        // first sync they leave the device clock in charge.
        if (measured.Duration() < IgnoreBelow)
        {
            _pending = null;
            // 아직 한 번도 맞추지 않았고 차이가 작으면 기기 시각을 따른다.
            if (!Synced) return (ClockSync.Ignored, TimeSpan.Zero);
            Anchor(estimated);
            return (ClockSync.Applied, Now - local);
        }
        // A large difference is only remembered here. It is applied if the next reply confirms it.
        _pending = (estimated, mono);
        return (ClockSync.Pending, TimeSpan.Zero);
    }

    private void Anchor(DateTimeOffset estimated)
    {
        _anchor = estimated;
        // Read after estimated is computed, so the time spent in Sync is not credited to the
        // anchor.
        _anchorMono = _mono();
        Synced = true;
    }

    /// <summary>맞춤을 해제한다.</summary>
    public void Reset()
    {
        Synced = false;
        _pending = null;
    }

    /// <summary>마지막 맞춤값과 기준 — 같은 부팅 안에서 다시 시작할 때 첫 서버 응답 전에 보정값을 그대로 쓴다.</summary>
    public ClockAnchor? Export(string bootId)
        => Synced && !string.IsNullOrEmpty(bootId)
            ? new(_anchor.ToUniversalTime(), (long)_anchorMono.TotalMilliseconds, bootId)
            : null;

    /// <summary>저장된 기준을 받아들인다. 단조 시각은 부팅마다 0부터이므로 같은 부팅 아닌 값은 버린다.</summary>
    public bool Restore(ClockAnchor a, string bootId)
    {
        if (Synced || string.IsNullOrEmpty(bootId) || a.BootId != bootId) return false;
        var mono = TimeSpan.FromMilliseconds(a.AnchorMonoMs);
        // A stored monotonic value above the current one means the counter restarted, so the
        // anchor would point into the future.
        if (_mono() < mono) return false;     // 단조 시각은 재부팅되면 되돌아간다
        _anchor = a.AnchorUtc;
        _anchorMono = mono;
        _pending = null;
        Synced = true;
        return true;
    }
}

/// <summary>보정값 — 절대 시각 = 앵커(UTC) + (지금 단조 - 앵커 측정 시점), BootId로 같은 부팅인지 확인.</summary>
public sealed record ClockAnchor(DateTimeOffset AnchorUtc, long AnchorMonoMs, string BootId);
