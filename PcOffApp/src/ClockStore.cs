/*
 * Keeps the last server time anchor (a ClockAnchor) in clock.dat in the log folder, sealed with
 * DPAPI for the current Windows user, and reads a boot identifier from the registry. Load returns
 * null when the file is missing or can't be unprotected or parsed, and logs the exception type, so
 * the caller starts from the PC clock. Save writes to a temporary file and then moves it over the
 * target, logging failures instead of throwing. Delete ignores all errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using PcOff.Core;

namespace PcOff.App;

/// <summary>
/// 시간 되감기 완화: 서버의 마지막 기준(ClockAnchor)을 디스크에 DPAPI로 감싸 남겨 둔다. 파일이 없거나 못 읽히면
/// PC 시계로 시작해 첫 하트비트에서 맞춘다.
/// </summary>
internal static class ClockStore
{
    /// <summary>
    /// Unprotect needs the same entropy bytes that Protect used; if they change, existing files
    /// fail to open and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = "PcOff.Clock.v1"u8.ToArray();
    private static string PathName => Path.Combine(Log.Folder, "clock.dat");

    /// 부팅 식별값. 레지스트리의 PrefetchParameters\BootId를 읽고, 못 읽으면 null.
    public static string? BootId()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            // A value is returned only when BootId is stored as an int; a missing key or any other
            // value type gives null.
            return k?.GetValue("BootId") is int id ? id.ToString() : null;
        }
        catch (Exception) { return null; }
    }

    public static ClockAnchor? Load()
    {
        try
        {
            if (!File.Exists(PathName)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy, DataProtectionScope.CurrentUser);
            // A file holding JSON null also deserializes to null.
            return JsonSerializer.Deserialize<ClockAnchor>(plain);
        }
        catch (Exception ex)
        {
            Log.Write("[시계] 저장된 서버 기준을 읽지 못함(" + ex.GetType().Name + ") — PC 시계로 시작, 첫 하트비트에서 맞춤");
            return null;
        }
    }

    public static void Save(ClockAnchor a)
    {
        try
        {
            Directory.CreateDirectory(Log.Folder);
            var sealed_ = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(a), Entropy,
                DataProtectionScope.CurrentUser);
            var tmp = PathName + ".tmp";
            File.WriteAllBytes(tmp, sealed_);
            // The sealed bytes are fully written to the .tmp file before the move replaces
            // clock.dat, so the target is never left half-written.
            File.Move(tmp, PathName, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Write("[시계] 서버 기준 저장 실패 " + ex.GetType().Name);
        }
    }

    public static void Delete()
    {
        try { File.Delete(PathName); } catch (Exception) { }
    }
}
