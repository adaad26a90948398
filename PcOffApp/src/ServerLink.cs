/*
 * Sends heartbeat, extension, cancel and emergency-redeem requests as JSON POSTs, and tracks
 * whether the server is reachable. Every call goes through PostAsync, which classifies the
 * response and updates the online state through SetOnline. SetOnline raises OnlineChanged only
 * when the state flips. A 401 with device_revoked sets IsRevoked and raises Revoked the first time
 * only. Failures come back as a null body, with an ApiError for 4xx responses and no error for 5xx
 * responses or exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using PcOff.Core;

namespace PcOff.App;

/// 서버 연결. 하트비트·연장 신청·예약 취소·비상 해제를 보내고, 연결 상태와 기기 등록 해제를 알린다.
/// 401(토큰 없음/거절) → 서버 미연결 상태 기록 + 시험판·비상 해제로 계속(잠그는 쪽으로 바뀌지 않음)
/// device_revoked → Revoked 이벤트(한 번만)
internal sealed class ServerLink
{
    private readonly HttpClient _http;
    /// <summary>
    /// The field is null until the first response, so Online reads false and the first SetOnline
    /// call always logs and raises the event.
    /// </summary>
    private bool? _online;
    public Uri BaseUri { get; }
    public bool Online => _online == true;
    public event Action<bool>? OnlineChanged;
    public event Action? Revoked;
    public bool IsRevoked { get; private set; }
    public bool DemoToken { get; }

    public ServerLink(Uri baseUri, string? token)
    {
        BaseUri = baseUri;
        // A missing token falls back to the demo device token, and DemoToken records this.
        DemoToken = token is null;
        // Redirects are not followed, and each request times out after 5 seconds.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(5) };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token ?? AgentApi.DemoDeviceToken);
    }

    public async Task<HeartbeatResponse?> HeartbeatAsync(int policyVersion, string agentVersion)
    {
        var (ok, body, _) = await PostAsync<HeartbeatResponse>(
            AgentApi.Heartbeat, new HeartbeatRequest(policyVersion, agentVersion, DateTimeOffset.Now));
        // Returns null on any failure: a rejection, a server error or a network exception.
        return ok ? body : null;
    }

    public async Task<(ExtensionDecision? decision, ApiError? error)> SendExtensionAsync(ExtensionRequestBody b)
    {
        var (ok, dec, err) = await PostAsync<ExtensionDecision>(AgentApi.Extensions, b);
        return ok ? (dec, null) : (null, err);
    }

    public async Task<(ExtensionDecision? decision, ApiError? error)> CancelAsync(Guid id)
    {
        var (ok, dec, err) = await PostAsync<ExtensionDecision>(AgentApi.Cancel(id), new { });
        return ok ? (dec, null) : (null, err);
    }

    /// 비상 해제. 거절이면 accepted=false.
    /// `needsManual` = 인증 오류가 아닌 거절.
    public async Task<(bool accepted, bool needsManual)> RedeemAsync(EmergencyRedeemBody b)
    {
        // With readBody false, a success body is not parsed.
        var (ok, _, err) = await PostAsync<object>(AgentApi.EmergencyRedeem, b, readBody: false);
        // needsManual is true only for a non-auth rejection. A 5xx response or an exception leaves
        // err null, so it reports false.
        return (ok, err is not null && !IsAuthError(err));
    }

    /// <summary>
    /// "401" matches the fallback ApiError built from the status code when a 401 body is not an
    /// ApiError.
    /// </summary>
    public static bool IsAuthError(ApiError e) => e.Error is "unauthorized" or "device_revoked" or "401";

    private async Task<(bool ok, T? body, ApiError? err)> PostAsync<T>(string path, object payload, bool readBody = true)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(path, payload);
            // Any non-401 response, even a 4xx or 5xx, proves the server answered. A 5xx response
            // is then switched back to offline below.
            if (resp.StatusCode != HttpStatusCode.Unauthorized) SetOnline(true);
            if (resp.IsSuccessStatusCode)
            {
                var body = readBody ? await resp.Content.ReadFromJsonAsync<T>() : default;
                return (true, body, null);
            }
            if ((int)resp.StatusCode >= 500)
            {
                Log.Write($"[서버] {path} 서버 오류 {(int)resp.StatusCode}");
                SetOnline(false, $"서버 오류 {(int)resp.StatusCode}");
                // default here is (false, null, null), so callers get no ApiError for server
                // errors.
                return default;
            }
            ApiError? err = null;
            try { err = await resp.Content.ReadFromJsonAsync<ApiError>(); } catch { }
            // Example: a 403 with no JSON body gives error "403" with the reason phrase.
            err ??= new ApiError(((int)resp.StatusCode).ToString(), resp.ReasonPhrase ?? "");
            Log.Write($"[서버] {path} 거절 {(int)resp.StatusCode} {err.Error}");
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetOnline(false, err.Error == "device_revoked" ? "기기 등록 해제됨" : "토큰 거절");
                // The IsRevoked check keeps Revoked from firing again on later 401s.
                if (err.Error == "device_revoked" && !IsRevoked) { IsRevoked = true; Revoked?.Invoke(); }
            }
            return (false, default, err);
        }
        catch (Exception e)
        {
            // Network errors and timeouts mark the link offline and log the exception type name as
            // the reason.
            SetOnline(false, e.GetType().Name);
            return default;
        }
    }

    private void SetOnline(bool on, string? why = null)
    {
        if (_online == on) return;
        _online = on;
        Log.Write(on
            ? "[서버] 연결됨 " + BaseUri.Authority
            : $"[서버] 연결 안 됨 {BaseUri.Authority} ({why ?? "거절"}) — [시험판] 버튼·비상 해제로 계속(잠그는 쪽으로 바뀌지 않음)");
        OnlineChanged?.Invoke(on);
    }
}
