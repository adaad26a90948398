namespace PcOff.Core;

/// <summary>
/// The agent's API. Everything the agent talks to is named
/// here, so moving from this local server to the real hosted backend later is a
/// single-place change rather than a hunt through the agent code.
/// </summary>
public static class AgentApi
{
    /// <summary>
    /// Every agent route builds on Base, so changing it moves them all together.
    /// </summary>
    public const string Base = "/api/v1/agent";
    public const string Heartbeat = Base + "/heartbeat";
    public const string Extensions = Base + "/extension-requests";
    public const string EmergencyRedeem = Base + "/emergency/redeem";

    /// <summary>
    /// Enrollment sits outside Base because a device enrolls before it holds the device token the
    /// agent routes use.
    /// </summary>
    public const string Enroll = "/api/v1/devices/enroll";

    // Test-only device credential for the demo setup.
    public const string DemoDeviceToken = "pcoff-demo-device-token";

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form with no braces, so the path reads like
    /// ".../extension-requests/0f8fad5b-d9cb-469f-a165-7a0ed7a6e6b4/cancel".
    /// </summary>
    public static string Cancel(Guid id) => $"{Extensions}/{id:D}/cancel";
}

/// <summary>
/// The agent's heartbeat body. The device identifies itself by token (sent
/// separately), so no device id goes here.
/// </summary>
public sealed record HeartbeatRequest(int PolicyVersion, string AgentVersion, DateTimeOffset? PcTime = null);

/// <summary>
/// The agent's heartbeat response. Decisions ride here rather than over a
/// separate channel: a heartbeat the agent is already making is a transport
/// that needs no new infrastructure.
/// </summary>
public sealed record HeartbeatResponse(
    DateTimeOffset ServerTime,
    AgentPolicy Policy,
    IReadOnlyList<ExtensionDecision> Decisions);

/// <summary>
/// The policy the server hands the agent: the extension choices, the limits,
/// the grace window and the org name.
/// </summary>
public sealed record AgentPolicy(
    int Version,
    string OrgName,
    string ApproverName,
    IReadOnlyList<int> ExtensionChoicesMinutes,
    int MaxEachMinutes,
    int WeeklyCapMinutes,
    int WeekUsedMinutes,
    int GraceMinutes,
    string? EndTime = null,
    string? TimeZone = null);

/// <summary>
/// The agent supplies Id itself, and Cancel uses that same Id in its path, so a request can be
/// named before any server reply.
/// </summary>
public sealed record ExtensionRequestBody(Guid Id, int Minutes, string Reason, DateTimeOffset FromEnd);

/// <summary>
/// One decision about one request. Status is "approved" or "denied".
/// </summary>
public sealed record ExtensionDecision(
    Guid Id,
    string Status,
    DateTimeOffset? DecidedAt,
    string? DecidedBy,
    string? Note);
