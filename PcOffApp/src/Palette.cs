using Avalonia.Controls.Primitives;
using Avalonia.Media;
using PcOff.Core;

namespace PcOff.App;

/// <summary>The surfaces' colours, each with a light and a dark twin chosen
/// by <see cref="Dark"/>, plus the fixed lock colours and the font.</summary>
internal static class Palette
{
    /// <summary>Whether the dark twins are used.</summary>
    public static bool Dark { get; set; }

    /// <summary>
    /// Dark is read on every access, so colours follow a change to Dark only where they are fetched
    /// again; brushes already built keep their old colour.
    /// </summary>
    private static Color P(string light, string dark) => Color.Parse(Dark ? dark : light);
    public static Color Ink => P("#111827", "#e5e7eb");      // --ink
    public static Color Ink2 => P("#4b5563", "#a3acbb");     // --ink-2
    public static Color Line => P("#e5e7eb", "#26324a");     // --line
    public static Color Accent => P("#2563eb", "#5b8cff");   // --accent
    public static Color Warn => P("#d97706", "#f59e0b");     // --warn
    public static Color Danger => P("#dc2626", "#f87171");   // --danger
    public static Color Ok => P("#15803d", "#4ade80");       // --ok
    public static Color Off => P("#6b7280", "#6f7a8c");      // --off
    public static Color Surface => P("#ffffff", "#121a2b");  // --surface
    public static Color Surface2 => P("#f9fafb", "#182237"); // --surface-2
    public static Color OkSoft => P("#dcfce7", "#10301d");   // chip fills
    public static Color WarnSoft => P("#fef3c7", "#3a2a10");
    public static Color DangerSoft => P("#fee2e2", "#3b1618");

    /// <summary>The ink drawn over an accent fill.</summary>
    public static Color OnInk => P("#ffffff", "#0b1020");

    /// <summary>A brush over a colour.</summary>
    public static IBrush B(Color c) => new SolidColorBrush(c);

    /// <summary>The colour that means a state.</summary>
    public static Color ForState(AgentState s) => s switch
    {
        AgentState.Working                       => Color.Parse("#15803d"),
        AgentState.Locked                        => Color.Parse("#dc2626"),
        _                                        => Color.Parse("#d97706"),
    };

    /// <summary>The words a state is told in.</summary>
    public static string Label(AgentState s) => s switch
    {
        AgentState.Working  => L.T("근무 중", "Working"),
        AgentState.WarningFirst or AgentState.WarningSecond or AgentState.WarningFinal
                            => L.T("곧 퇴근", "Ending soon"),
        AgentState.Locked   => L.T("잠김", "Locked"),
        _                   => s.ToString(),
    };

    // --- the fixed lock colours, not switched by the theme ---------------
    public static readonly Color LockBg = Color.Parse("#0f172a");
    public static readonly Color LockInk2 = Color.Parse("#94a3b8");
    public static readonly Color LockBtn = Color.Parse("#1e293b");
    public static readonly Color LockLine = Color.Parse("#334155");
    public static readonly Color AccentOnDark = Color.Parse("#93b4ff");
    public static readonly Color LockOff = Color.Parse("#6b7280");
    public static readonly Color BandWarn = Color.Parse("#d97706");
    public static readonly Color OkOnLock = Color.Parse("#15803d");
    public static readonly Color WarnOnLock = Color.Parse("#b45309");
    public static readonly Color DangerOnLock = Color.Parse("#b91c1c");
    public static readonly Color OkSoftOnLock = Color.Parse("#dcfce7");
    public static readonly Color WarnSoftOnLock = Color.Parse("#fef3c7");
    public static readonly Color DangerSoftOnLock = Color.Parse("#fee2e2");

    /// <summary>Korean first, then the Latin fallback.</summary>
    public static readonly FontFamily Font =
        new("Malgun Gothic, Segoe UI");
}

/// <summary>
/// Korean by default, English when <see cref="En"/> is set.
/// </summary>
internal static class L
{
    public static bool En { get; set; }
    /// <summary>
    /// Both texts are always built by the caller; En only picks which one is returned, at call
    /// time.
    /// </summary>
    public static string T(string ko, string en) => En ? en : ko;
}
