/*
 * Keeps the user's settings in settings.json under the log folder and checks every field against a
 * fixed set of allowed values. Load reads and deserializes the file, then runs Clamp; Save runs
 * Clamp before writing, so invalid values are corrected both when the file is read and before it
 * is written. Any read failure falls back to defaults, and a write failure is only logged. Derived
 * views such as End, Steps and ExceptionMap are computed from the stored strings on each access
 * and are kept out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PcOff.Core;

namespace PcOff.App;

/// 사용자 설정(settings.json) + 예외 날짜.
internal sealed class AppSettings
{
    public const int MaxExceptions = 20;
    public const int ExceptionDaysAhead = 60;

    /// 평일/매일 토글
    public bool LockWeekends { get; set; }
    /// <summary>
    /// The dictionary is rebuilt from Exceptions on every access, so callers should hold on to it
    /// rather than read it repeatedly in a loop.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<DateOnly, TimeOnly?> ExceptionMap => MapOf(Exceptions);

    /// <summary>
    /// This relies on entries that have already passed Clamp: a duplicate date makes ToDictionary
    /// throw, and a malformed date or time makes ParseExact throw.
    /// </summary>
    public static IReadOnlyDictionary<DateOnly, TimeOnly?> MapOf(IEnumerable<DayException> list) =>
        list.ToDictionary(
            e => DateOnly.ParseExact(e.Date, "yyyy-MM-dd"),
            e => e.End is { } en ? TimeOnly.ParseExact(en, "HH:mm") : (TimeOnly?)null);

    [JsonIgnore]
    public string DaysLabel => LockWeekends ? L.T("매일", "every day") : L.T("평일", "weekdays");

    private static string FilePath => Path.Combine(Log.Folder, "settings.json");

    /// <summary>
    /// If EndTime does not parse as HH:mm, the end time falls back to 18:00.
    /// </summary>
    [JsonIgnore]
    public TimeOnly End => TimeOnly.TryParseExact(EndTime, "HH:mm", out var time) ? time : new(18, 0);

    [JsonIgnore]
    public WarningSteps Steps => StepsOf(Warnings);

    /// 30·10·5분 전(기본) / 15·5·1분 전 두 조합.
    public static readonly string[] WarningPresets = ["30-10-5", "15-5-1"];
    public static readonly int[] PerDayChoices = [1, 2, 3];
    public static readonly int[] MaxChoices = [15, 30, 60];

    /// <summary>
    /// Only "15-5-1" selects the short steps; any other string, including unknown presets, gives
    /// WarningSteps.Default.
    /// </summary>
    public static WarningSteps StepsOf(string warnings) => warnings == "15-5-1"
        ? new(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1))
        : WarningSteps.Default;

    public static string WarningLabel(string preset) => preset == "15-5-1"
        ? L.T("15·5·1분 전", "15 · 5 · 1 min before")
        : L.T("30·10·5분 전", "30 · 10 · 5 min before");

    /// <summary>
    /// A missing file, or a file containing JSON null, yields defaults without logging. A parse or
    /// IO error is logged and also yields defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            loaded.Clamp();
            return loaded;
        }
        catch (Exception e)
        {
            Log.Write("[설정] 읽기 실패 — 기본값으로 시작: " + e.Message);
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // Clamping first means out-of-range values are never written to disk.
            Clamp();
            Directory.CreateDirectory(Log.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Write("[설정] 저장 실패: " + e.Message); } // 저장 실패해도 앱은 뜬다
    }

    private void Clamp()
    {
        // Each field is reset to its default when it is not one of the allowed choices; for
        // example, ExtPerDay 5 becomes 2.
        if (Language is not ("ko" or "en")) Language = "ko";
        if (Theme is not ("system" or "light" or "dark")) Theme = "system";
        if (!TimeOnly.TryParseExact(EndTime, "HH:mm", out _)) EndTime = "18:00";
        if (!WarningPresets.Contains(Warnings)) Warnings = WarningPresets[0];
        if (!PerDayChoices.Contains(ExtPerDay)) ExtPerDay = 2;
        if (!MaxChoices.Contains(ExtMaxMinutes)) ExtMaxMinutes = 60;
        // Exceptions are kept only from yesterday through 61 days ahead. For example, with today
        // 03-01, dates 02-28 and 05-02 are dropped.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // yyyy-MM-dd strings sort chronologically, so Take keeps the earliest MaxExceptions dates.
        Exceptions = (Exceptions ?? [])
            .Where(e => e is not null && DateOnly.TryParseExact(e.Date, "yyyy-MM-dd", out var d)
                        && d >= today.AddDays(-1) && d <= today.AddDays(61)
                        && (e.End == null || TimeOnly.TryParseExact(e.End, "HH:mm", out _)))
            .GroupBy(e => e.Date) // 같은 날 두 건이 들어오면 마지막이 이긴다(ToDictionary 키 중복 예외 방지)
            .Select(g => g.Last())
            .OrderBy(e => e.Date)
            .Take(MaxExceptions)
            .ToList();
    }

    public string Language { get; set; } = "ko";
    public string Theme { get; set; } = "system";
    public string EndTime { get; set; } = "18:00";
    public string Warnings { get; set; } = "30-10-5";
    public int ExtPerDay { get; set; } = 2;
    public int ExtMaxMinutes { get; set; } = 60;
    public List<DayException> Exceptions { get; set; } = [];

    public sealed record DayException(string Date, string? End); // "yyyy-MM-dd", null=하루 끄기
}
