using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PcOff.App;

/// <summary>
/// 기기 정보의 디스크 저장. 시크릿을 평문으로 두지 않고 DPAPI(Windows)로 감싼다 — 같은 Windows 계정에서만 풀린다.
/// 임시 파일에 전부 쓰고 바꿔치기해, 저장 도중 전원이 꺼져도 반만 쓰인 파일이 남지 않게 한다.
/// </summary>
internal static class DeviceStore
{
    public static string PathName => Path.Combine(Log.Folder, "device.dat");

    private static readonly byte[] Entropy = "PcOff.Device.v1"u8.ToArray();

    /// 파일을 못 읽거나 모양이 맞지 않으면 이 PC를 "등록 안 됨"으로 본다.
    public static DeviceIdentity? Load()
    {
        try
        {
            if (!File.Exists(PathName)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy, DataProtectionScope.CurrentUser);
            var id = JsonSerializer.Deserialize<DeviceIdentity>(plain);
            // The secret must be exactly 32 bytes and the stored server address must still pass
            // AllowedServer, so a tampered or hand-edited file counts as unregistered.
            if (id is not null && id.Secret is { Length: 32 } && !string.IsNullOrWhiteSpace(id.Token)
                && EnrollClient.AllowedServer(id.ServerBase ?? "", out _)) return id;
            Log.Write("[등록] 기기 정보 모양이 맞지 않음 — 등록 안 된 것으로");
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("[등록] 기기 정보를 읽지 못함(" + ex.GetType().Name + ") — 등록 안 된 것으로");
            return null;
        }
    }

    public static void Save(DeviceIdentity id)
    {
        // Unlike the other stores, Save does not catch errors, so a write or DPAPI failure reaches
        // the caller.
        Directory.CreateDirectory(Log.Folder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(id);
        var sealed_ = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var tmp = PathName + ".tmp";
        File.WriteAllBytes(tmp, sealed_);
        // The overwrite flag replaces an existing device.dat in one move; without it a
        // re-registration would throw.
        File.Move(tmp, PathName, overwrite: true);    // 반만 쓴 채 남지 않는다(부분 파일은 다음에 Load에서 미등록으로 처리)
    }
}
