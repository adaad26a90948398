/*
 * Logs the lock reason and returns Requested true with detail "dry-run"; nothing is actually
 * locked.
 */
namespace PcOff.Core;

public sealed record LockResult(bool Requested, string Detail);

public sealed class DryRunLockActuator(Action<string> log) : ILockActuator
{
    public bool IsReal => false;
    public LockResult Lock(string reason)
    {
        log("[모의 잠금] 실제로는 잠그지 않음 — 이유: " + reason);
        return new(true, "dry-run");
    }
}
