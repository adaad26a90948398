namespace PcOff.Core;

/// <summary>기기 등록 요청.</summary>
public sealed record EnrollRequest(string Email, string Password,
                                   string EnrollCode, string DeviceName,
                                   string Os, string AgentVersion);

/// <summary>기기 등록 응답.</summary>
public sealed record EnrollResponse(Guid DeviceId, string Token, string Secret,
                                    string Edition, string? OrgName, string? UserName);

/// <summary>PC 수 제한 응답의 Devices 배열 항목.</summary>
public sealed record EnrolledDevice(string Name, string? Os, DateTimeOffset? LastSeen);

/// <summary>PC 수 제한 초과 시 서버가 내리는 응답. Limit 은 서버가 내려
/// 주는 값을 그대로 쓴다.</summary>
public sealed record EnrollLimitError(string Error, string Message, int Limit,
                                      IReadOnlyList<EnrolledDevice> Devices);
