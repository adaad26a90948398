// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled off Windows only.
// It answers the one value the app reads, PrefetchParameters\BootId: an int that stays the same
// for one boot of this machine and changes with the next (the kernel's boot time, btime in /proc/stat).
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new("");
}

public sealed class RegistryKey(string path) : IDisposable
{
    public RegistryKey? OpenSubKey(string name) => new(name);

    public object? GetValue(string name)
    {
        if (name != "BootId" || !path.EndsWith("PrefetchParameters")) return null;
        var line = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("btime "));
        return line is not null && long.TryParse(line[6..].Trim(), out var btime) ? (int)btime : null;
    }

    public void Dispose() { }
}
