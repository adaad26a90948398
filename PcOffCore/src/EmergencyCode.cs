using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PcOff.Core;

/// <summary>
/// 비상 해제코드. HMAC-SHA256(기기 비밀, "pcoff/emergency/v1/yyyy-MM-dd") 에서 동적 절단한 31비트
/// → %1,000,000 → 6자리.
/// </summary>
public static class EmergencyCode
{
    public const int Digits = 6;
    public static ReadOnlySpan<byte> DemoDeviceSecret => "pcoff-demo-device-secret"u8;

    public static string For(ReadOnlySpan<byte> deviceSecret, DateOnly date)
    {
        var data = Encoding.UTF8.GetBytes($"pcoff/emergency/v1/{date:yyyy-MM-dd}");
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(deviceSecret, data, mac);
        // The low four bits of the last byte give an offset of 0 to 15, so offset+3 stays within
        // the 32-byte MAC.
        var offset = mac[^1] & 0x0f;
        // Masking the top bit keeps the 31-bit value non-negative, so the remainder is always 0 to
        // 999999.
        var n = ((mac[offset] & 0x7f) << 24 | mac[offset + 1] << 16 | mac[offset + 2] << 8 | mac[offset + 3]) % 1_000_000;
        // D6 pads with leading zeros, so 42 becomes "000042" and the length always matches Digits.
        return n.ToString("D6");
    }

    /// <summary>입력에서 공백·하이픈 제거 후 숫자 6자리가 아니면 null.</summary>
    public static string? Normalize(string? input)
    {
        if (input is null) return null;
        var only = new string(input.Where(c => c != ' ' && c != '-').ToArray());
        // Only ASCII digits count, so full-width or other Unicode digits are rejected.
        return only.Length == Digits && only.All(char.IsAsciiDigit) ? only : null;
    }

    /// <summary>입력이 숫자 6자리면 그 날 기기의 코드와 고정 시간 비교. 숫자 6자리가 아니면 즉시 false.</summary>
    public static bool Verify(ReadOnlySpan<byte> deviceSecret, DateOnly date, string? input)
    {
        var n = Normalize(input);
        if (n is null) return false;
        // Both sides are exactly six ASCII bytes here, so the comparison time does not depend on
        // where they differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(n), Encoding.ASCII.GetBytes(For(deviceSecret, date)));
    }
}
