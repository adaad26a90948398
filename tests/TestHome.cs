using System.Runtime.CompilerServices;
using Xunit;

namespace PcOff.Tests;

/// Every test runs with a temporary home, so the app's data folder (settings, today.dat, the log)
/// and the protection key never touch the real user's.
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("pcoff-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }
}

/// Tests that read or write the app's data folder run one at a time.
[CollectionDefinition("disk", DisableParallelization = true)]
public sealed class DiskCollection;
