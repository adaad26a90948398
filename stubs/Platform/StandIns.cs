// Stand-ins for the Windows-only parts of PcOff.Platform.Windows, used by the start off Windows:
// input idle time (no input source here: reports none), session events (raised from a file the
// user writes, since there is no Windows session switch) and the real lock (the desktop's own
// screen lock, asked for with PCOFF_REAL_LOCK=1).
using System.Diagnostics;
using PcOff.App;
using PcOff.Core;

namespace PcOff.Platform.StandIn;

/// Off Windows no input source is read, so no idle time is reported.
internal sealed class IdleStandIn : IIdleSource
{
    public TimeSpan IdleFor() => TimeSpan.Zero;
}

/// Writing a SessionChange name (e.g. "Unlock") into the file "session" in the app's data folder
/// raises it, as a Windows session switch would.
internal sealed class SessionEventsStandIn : ISessionEvents
{
    private readonly FileSystemWatcher _watch;
    public event Action<SessionChange>? Changed;

    public SessionEventsStandIn()
    {
        Directory.CreateDirectory(Log.Folder);
        _watch = new FileSystemWatcher(Log.Folder, "session") { EnableRaisingEvents = true };
        _watch.Changed += (_, e) => Raise(e.FullPath);
        _watch.Created += (_, e) => Raise(e.FullPath);
    }

    private void Raise(string path)
    {
        try
        {
            if (Enum.TryParse<SessionChange>(File.ReadAllText(path).Trim(), true, out var c)) Changed?.Invoke(c);
        }
        catch (IOException) { }   // still being written; the next change event reads it
    }

    public void Dispose() => _watch.Dispose();
}

/// The desktop's screen lock through logind (loginctl lock-session).
internal sealed class SessionLockStandIn : ILockActuator
{
    public bool IsReal => true;

    public LockResult Lock(string reason)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("loginctl", "lock-session") { RedirectStandardError = true })!;
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return new(p.ExitCode == 0, p.ExitCode == 0 ? "loginctl lock-session — " + reason : "loginctl: " + err.Trim());
        }
        catch (Exception e) { return new(false, "loginctl 없음 (" + e.GetType().Name + ")"); }
    }
}
