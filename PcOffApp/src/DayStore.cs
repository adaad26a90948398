/*
 * Saves today's SavedDay to today.dat in the log folder, sealed with DPAPI for the current Windows
 * user, so it survives a reboot. Save writes a temporary file and moves it into place, logging any
 * failure. Load rejects records that fail range checks and returns null, so the caller falls back
 * to the usual schedule.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// 오늘 상태의 디스크 저장 — 재부팅을 넘긴다. DeviceStore와 같은 방식(DPAPI, 같은 폴더, 임시 파일로 쓰고 바꿔치기).
/// </summary>
internal static class DayStore
{
    private static readonly byte[] Entropy = "PcOff.Day.v1"u8.ToArray();
    private static string PathName => Path.Combine(Log.Folder, "today.dat");

    /// 시각이 2020~2100년 밖이거나 연장 횟수·분이 범위를 벗어나면 변조로 보고 버린다.
    public static SavedDay? Load()
    {
        // A null timestamp passes; a set one must fall in years 2020 through 2100, so a year of
        // 2019 rejects the whole record.
        bool Ok(DateTimeOffset? t) => t is null || (t.Value.Year >= 2020 && t.Value.Year <= 2100);
        try
        {
            if (!File.Exists(PathName)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy, DataProtectionScope.CurrentUser);
            var day = JsonSerializer.Deserialize<SavedDay>(plain);
            // ExtUsed must be 0 to 999 and ExtTotalMinutes 0 to 99999; a record with ExtUsed 1000
            // reaches the null return without writing a log line.
            if (day is not null && Ok(day.EndAt) && Ok(day.LockedAt) && Ok(day.BaseEnd) && Ok(day.StoppedUntil)
                && day.ExtUsed >= 0 && day.ExtUsed < 1000 && day.ExtTotalMinutes is >= 0 and < 100000)
                return day;
        }
        catch (Exception ex)
        {
            Log.Write("[하루] 오늘 상태를 읽지 못함(" + ex.GetType().Name + ") — 평소 일정으로");
        }
        // This is reached for a missing file, a failed check, or a caught exception.
        return null;
    }

    public static void Save(SavedDay d)
    {
        try
        {
            Directory.CreateDirectory(Log.Folder);
            var sealed_ = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(d), Entropy,
                DataProtectionScope.CurrentUser);
            var tmp = PathName + ".tmp";
            File.WriteAllBytes(tmp, sealed_);
            File.Move(tmp, PathName, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Write("[하루] 오늘 상태 저장 실패 " + ex.GetType().Name);
        }
    }
}
