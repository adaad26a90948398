using System.Runtime.CompilerServices;

namespace PcOff.App;

internal static class BuildInfo
{
    public static string Version => typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "?";

#if PROD
    public static readonly bool Product = true;
#else
    public static readonly bool Product = false;
#endif
}
