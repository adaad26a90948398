/*
 * Validates server addresses and sends the enrollment request. AllowedServer accepts https, or
 * http only on loopback, and cuts the address down to scheme and authority. EnrollAsync posts the
 * EnrollRequest and maps the reply into a Result with at most one of Ok, Error or Limit set.
 * Network failures, and any exception while reading the reply, come back as an "offline" error
 * instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using PcOff.Core;

namespace PcOff.App;

/// 등록・재등록 HTTP 묶음. 등록은 인증 없이, 재등록은 이전 토큰으로 인증한다.
internal static class EnrollClient
{
    /// 서버 주소 검증: https이거나 로컬(루프백)인 http만 허용. 사용자 정보·쿼리·조각이 붙은 주소는 거절한다.
    /// 경로는 떼어내 원점만 남긴다.
    public static bool AllowedServer(string url, out Uri? uri)
    {
        uri = null;
        // Surrounding spaces are trimmed first; a relative or malformed address returns false and
        // leaves uri null.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return false;
        if (!string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
            return false;
        var loopback = u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (u.Scheme != Uri.UriSchemeHttps && !(loopback && u.Scheme == Uri.UriSchemeHttp)) return false;
        uri = new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }
    internal sealed record Result(EnrollResponse? Ok, ApiError? Error, EnrollLimitError? Limit);

    public static async Task<Result> EnrollAsync(Uri server, EnrollRequest req, string? oldToken = null)
    {
        try
        {
            // With redirects off, a 3xx reply is not followed; it is treated as a failure and goes
            // to the generic error path.
            using var http = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false })
                { BaseAddress = server, Timeout = TimeSpan.FromSeconds(10) };
            if (oldToken is not null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oldToken);

            // With oldToken set, the request carries it as a Bearer token, which makes this a
            // re-enrollment; otherwise no Authorization header is sent.
            using var res = await http.PostAsJsonAsync(AgentApi.Enroll, req);
            if (res.IsSuccessStatusCode)
                return new Result(await res.Content.ReadFromJsonAsync<EnrollResponse>(), null, null);

            var body = await res.Content.ReadAsStringAsync();
            if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A 409 body that isn't valid JSON throws into the outer catch and is reported as
                // offline, not as a limit.
                var limit = JsonSerializer.Deserialize<EnrollLimitError>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                return new Result(null, null, limit);
            }
            // A 429 reply gets a local message whatever its body contains.
            if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new Result(null, new ApiError("too_many", L.T("잠시 뒤 다시 해 주세요(요청이 너무 많음)",
                    "Too many attempts — try again shortly")), null);

            ApiError? err = null;
            // Other failure bodies are tried as ApiError, and a parse error is ignored.
            try { err = JsonSerializer.Deserialize<ApiError>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
            catch { }
            // The fallback code is the numeric status, so a 500 reply gives the code "500".
            return new Result(null, err ?? new ApiError(((int)res.StatusCode).ToString(),
                L.T("서버가 등록을 받지 않았습니다", "The server refused the registration")), null);
        }
        catch (Exception ex)
        {
            Log.Write("[등록] 서버에 닿지 못함(" + ex.GetType().Name + ")");
            return new Result(null, new ApiError("offline", L.T(
                "서버에 연결하지 못했습니다 — 주소와 인터넷을 확인하세요",
                "Couldn't reach the server — check the address and your connection")), null);
        }
    }
}
