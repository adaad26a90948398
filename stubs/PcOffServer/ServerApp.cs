// Stand-in for the PCOFF backend, which manages devices and is not rebuilt here: a plain in-memory
// server so the agent's code can run against its five AgentApi routes, plus one route to revoke a
// device. Every answer is computed from what it was sent and holds; nothing is kept across a restart.
// Start: dotnet run --project stubs/PcOffServer -- --urls http://localhost:5080
// The organisation's settings come from appsettings.json or the command line (--Org:EndTime=19:00).
using System.Security.Cryptography;
using System.Text;
using PcOff.Core;

namespace PcOff.Server;

public sealed class OrgSettings
{
    public string Name { get; set; } = "";
    public string Approver { get; set; } = "";
    public string EnrollCode { get; set; } = "";
    public string EndTime { get; set; } = "18:00";
    public string TimeZone { get; set; } = "";
    public int[] ExtensionChoices { get; set; } = [];
    public int MaxEachMinutes { get; set; }
    public int WeeklyCapMinutes { get; set; }
    public int GraceMinutes { get; set; }
    public int DeviceLimit { get; set; }
}

public static class ServerApp
{
    sealed class Account(string passwordHash) { public string PasswordHash = passwordHash; public int Failures; }
    sealed class Device
    {
        public Guid Id; public string Token = ""; public string Email = ""; public string Name = "";
        public string Os = ""; public string Edition = ""; public DateTimeOffset? LastSeen; public bool Revoked;
    }
    sealed class Request
    {
        public ExtensionRequestBody Body = null!; public Guid DeviceId; public string Edition = "";
        public string Status = ExtensionStatusCode.Pending; public DateTimeOffset? DecidedAt; public string? DecidedBy, Note;
    }

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var org = app.Configuration.GetSection("Org").Get<OrgSettings>() ?? new OrgSettings();
        var log = app.Logger;
        var gate = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var devices = new List<Device>
        {
            // AgentApi.DemoDeviceToken: the organisation's demo device.
            new() { Id = Guid.NewGuid(), Token = AgentApi.DemoDeviceToken, Email = "demo", Name = "demo", Edition = "company" },
        };
        var requests = new Dictionary<Guid, Request>();
        var redeemed = new HashSet<(Guid, DateOnly)>();

        static string Hash(string email, string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant() + "\n" + password)));
        static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static IResult Error(int status, string code, string message) => Results.Json(new ApiError(code, message), statusCode: status);
        var zone = CompanyDay.Zone(org.TimeZone) ?? TimeZoneInfo.Local;

        // 이번 주(회사 시간대 월요일부터) 승인된 회사 연장 분.
        int WeekUsed(DateTimeOffset now)
        {
            var today = CompanyDay.Date(now, zone);
            var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            return requests.Values.Where(r => r.Status == ExtensionStatusCode.Approved && r.Edition == "company"
                && r.DecidedAt is { } at && CompanyDay.Date(at, zone) >= monday).Sum(r => r.Body.Minutes);
        }

        AgentPolicy Policy(DateTimeOffset now) => new(
            // The version follows what the policy says, so a changed setting reaches the agent as a new version.
            Math.Abs(HashCode.Combine(org.Name, org.Approver, org.EndTime, org.TimeZone, string.Join(',', org.ExtensionChoices),
                org.MaxEachMinutes, org.WeeklyCapMinutes, org.GraceMinutes)) % 100000 + 1,
            org.Name, org.Approver, org.ExtensionChoices, org.MaxEachMinutes, org.WeeklyCapMinutes, WeekUsed(now),
            org.GraceMinutes, org.EndTime, org.TimeZone);

        // The bearer token names the device; an unknown one is 401 unauthorized, a revoked one 401 device_revoked.
        Device? Caller(HttpContext ctx, out IResult? refusal)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
            var d = devices.FirstOrDefault(x => x.Token == token);
            refusal = d is null ? Error(401, "unauthorized", "unknown device token")
                : d.Revoked ? Error(401, "device_revoked", "this device was revoked") : null;
            if (d is not null && refusal is null) d.LastSeen = DateTimeOffset.Now;
            return refusal is null ? d : null;
        }

        static ExtensionDecision DecisionOf(Request r) => new(r.Body.Id, r.Status, r.DecidedAt, r.DecidedBy, r.Note);

        app.MapPost(AgentApi.Enroll, (EnrollRequest req, HttpContext ctx) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.DeviceName))
                    return Error(400, "missing_fields", "e-mail, password and device name are required");
                var edition = (req.EnrollCode ?? "").Trim() switch
                {
                    "" => "personal",
                    var c when c == org.EnrollCode => "company",
                    _ => null,
                };
                if (edition is null) return Error(400, "bad_enroll_code", "the enroll code is not known");
                if (accounts.TryGetValue(req.Email, out var account))
                {
                    if (account.Failures >= 5) return Error(429, "too_many", "too many failed attempts");
                    if (account.PasswordHash != Hash(req.Email, req.Password))
                    {
                        account.Failures++;
                        return Error(401, "bad_login", "wrong e-mail or password");
                    }
                    account.Failures = 0;
                }
                else accounts[req.Email] = new Account(Hash(req.Email, req.Password));

                var auth = ctx.Request.Headers.Authorization.ToString();
                var old = auth.StartsWith("Bearer ") ? devices.FirstOrDefault(d => d.Token == auth[7..] && d.Email == req.Email) : null;
                var mine = devices.Where(d => d.Email.Equals(req.Email, StringComparison.OrdinalIgnoreCase) && !d.Revoked && d != old).ToList();
                if (old is null && mine.Count >= org.DeviceLimit)
                    return Results.Json(new EnrollLimitError("device_limit", $"this account may enroll {org.DeviceLimit} devices",
                        org.DeviceLimit, mine.Select(d => new EnrolledDevice(d.Name, d.Os, d.LastSeen)).ToList()), statusCode: 409);
                var device = old ?? new Device { Id = Guid.NewGuid(), Email = req.Email };
                (device.Token, device.Name, device.Os, device.Edition, device.Revoked, device.LastSeen) =
                    (NewToken(), req.DeviceName, req.Os, edition, false, DateTimeOffset.Now);
                if (old is null) devices.Add(device);
                log.LogInformation("enrolled {Id} {Name} ({Edition}) for {Email}{Again}", device.Id, device.Name, edition, req.Email, old is null ? "" : " again");
                return Results.Json(new EnrollResponse(device.Id, device.Token, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                    edition, edition == "company" ? org.Name : null, req.Email.Split('@')[0]));
            }
        });

        app.MapPost(AgentApi.Heartbeat, (HeartbeatRequest req, HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Caller(ctx, out var refusal) is not { } device) return refusal!;
                var now = DateTimeOffset.Now;
                // Pending requests are decided by the policy: within the longest each and the weekly cap.
                // The demo device has no approver: its requests are left to the agent's demo buttons.
                foreach (var r in requests.Values.Where(r => r.DeviceId == device.Id && r.Status == ExtensionStatusCode.Pending
                    && device.Token != AgentApi.DemoDeviceToken))
                {
                    var fits = r.Body.Minutes <= org.MaxEachMinutes
                        && (r.Edition != "company" || WeekUsed(now) + r.Body.Minutes <= org.WeeklyCapMinutes);
                    (r.Status, r.DecidedAt, r.DecidedBy, r.Note) = fits
                        ? (ExtensionStatusCode.Approved, now, org.Approver, "정책 안이라 승인")
                        : (ExtensionStatusCode.Rejected, now, org.Approver, r.Body.Minutes > org.MaxEachMinutes ? "회당 최대를 넘음" : "이번 주 한도를 넘음");
                    log.LogInformation("request {Id} {Minutes} min: {Status}", r.Body.Id, r.Body.Minutes, r.Status);
                }
                var decided = requests.Values.Where(r => r.DeviceId == device.Id && r.Status != ExtensionStatusCode.Pending)
                    .Select(DecisionOf).ToList();
                return Results.Json(new HeartbeatResponse(now, Policy(now), decided));
            }
        });

        app.MapPost(AgentApi.Extensions, (ExtensionRequestBody body, HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Caller(ctx, out var refusal) is not { } device) return refusal!;
                if (body.Minutes <= 0) return Error(400, "bad_minutes", "minutes must be positive");
                if (!requests.TryGetValue(body.Id, out var r))
                    requests[body.Id] = r = new Request { Body = body, DeviceId = device.Id, Edition = device.Edition };
                return Results.Json(DecisionOf(r));
            }
        });

        app.MapPost(AgentApi.Extensions + "/{id:guid}/cancel", (Guid id, HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Caller(ctx, out var refusal) is not { } device) return refusal!;
                if (!requests.TryGetValue(id, out var r) || r.DeviceId != device.Id) return Error(404, "not_found", "no such request");
                if (r.Status != ExtensionStatusCode.Pending) return Error(409, "already_decided", "the request was already " + r.Status);
                (r.Status, r.DecidedAt) = (ExtensionStatusCode.Cancelled, DateTimeOffset.Now);
                return Results.Json(DecisionOf(r));
            }
        });

        app.MapPost(AgentApi.EmergencyRedeem, (EmergencyRedeemBody body, HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Caller(ctx, out var refusal) is not { } device) return refusal!;
                if (!redeemed.Add((device.Id, body.Date))) return Error(409, "already_redeemed", "this device already used a code on " + body.Date);
                log.LogInformation("emergency release {Device} {Date} {Minutes} min: {Reason}", device.Name, body.Date, body.Minutes, body.ReasonCategory);
                return Results.Ok();
            }
        });

        // Not an agent route: lets an admin revoke a device so the agent's revoked path can run.
        app.MapPost("/api/v1/devices/{id:guid}/revoke", (Guid id) =>
        {
            lock (gate)
            {
                if (devices.FirstOrDefault(d => d.Id == id) is not { } d) return Error(404, "not_found", "no such device");
                d.Revoked = true;
                log.LogInformation("revoked {Id} {Name}", d.Id, d.Name);
                return Results.Ok();
            }
        });
        return app;
    }
}
