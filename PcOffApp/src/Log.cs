using System;
using System.Collections.Generic;
using System.IO;

namespace PcOff.App;

/// <summary>
/// 앱의 기록. 사용자별 앱 데이터 폴더(settings.json, device.dat, today.dat, clock.dat 이 있는 곳)의 로그 파일에
/// 시각을 붙여 덧붙이고, 진단 창을 위해 메모리에도 남기고 Logged 로 알린다.
/// </summary>
internal static class Log
{
    private static readonly List<string> Lines = [];
    private static readonly object Gate = new();

    /// Read on every access, so the folder follows the user's data home (XDG_DATA_HOME off Windows).
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "PCOFF");

    public static string FilePath => Path.Combine(Folder, "m0.log");

    public static event Action<string>? Logged;

    public static void Write(string line)
    {
        var stamped = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}";
        lock (Gate)
        {
            Lines.Add(stamped);
            // 기록을 못 써도 앱은 계속 돈다.
            try { Directory.CreateDirectory(Folder); File.AppendAllText(FilePath, stamped + Environment.NewLine); }
            catch (Exception) { }
        }
        Logged?.Invoke(stamped);
    }

    public static IReadOnlyList<string> Snapshot() { lock (Gate) return Lines.ToArray(); }
}
