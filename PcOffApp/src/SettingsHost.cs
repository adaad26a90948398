using PcOff.Core;

namespace PcOff.App;

// Explicit dependency bundle: delegates for app-level behaviours used by the settings window.
internal sealed record SettingsHost(
    Func<Edition> Edition,
    Func<AppSettings> Settings,
    Func<bool> CanEditRules,
    Func<bool> IsDemo,
    Func<IReadOnlyList<(string Day, string Window)>> CompanyPolicy,
    Action<string> SetLanguage,
    Action<string> SetTheme,
    Func<string, string, int, int, bool, string?> SaveRules,
    Func<DateOnly, TimeOnly?, bool, (string? Result, string? Message)> SetException,
    Action OpenAbout,
    Action<string> OpenWeb);
