/*
 * Holds a registered device's server, credentials and organization details; IsCompany is true only
 * when Edition is exactly "company".
 */
using System;

namespace PcOff.App;

/// 등록된 기기 정보.
internal sealed record DeviceIdentity(
    Guid DeviceId,
    string ServerBase,
    string Token,
    byte[] Secret,
    string Edition,
    string OrgName,
    string UserName,
    string DeviceName,
    string? OrgEndTime = null,
    string? OrgTimeZone = null)
{
    public bool IsCompany => Edition == "company";
}
