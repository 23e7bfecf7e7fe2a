using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Prilebex.Launcher.Bridge.Models;

namespace Prilebex.Launcher.Bridge;

/// <summary>
/// The backend's /api/v1 calls. Each failure is answered the way LauncherBridge relies on: a
/// rejected token reads as null, while no answer at all throws, so a saved session is kept offline.
/// </summary>
public sealed class PrilebexApiClient
{
    private readonly HttpClient _http;

    public PrilebexApiClient(string host)
    {
        // The trailing slash after v1 is needed. Relative paths such as "health" then resolve
        // under it, where without it the v1 segment would be replaced. TrimEnd keeps a host ending
        // in "/" from giving a double slash.
        _http = new HttpClient { BaseAddress = new Uri(host.TrimEnd('/') + "/api/v1/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<bool> CheckApiAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "health", null, null);
        return response.StatusCode == HttpStatusCode.OK;
    }

    public async Task<SignInResult> SignInAsync(string login, string password, string hwid, string twoFactorCode)
    {
        using var response = await SendAsync(HttpMethod.Post, "auth/signin", null, new { login, password, hwid, twoFactorCode });
        // A rejected sign-in still carries message and requiresTwoFactor, so the body is read
        // whatever the status. An empty body throws.
        var result = await response.Content.ReadFromJsonAsync<SignInResult>()
                     ?? throw new InvalidDataException("Пустой ответ сервера");
        // Ok comes from the status code, not from the body, and User is dropped on failure, so a
        // rejected sign-in never carries a token.
        return response.StatusCode == HttpStatusCode.OK ? result with { Ok = true } : result with { Ok = false, User = null };
    }

    public async Task<TokenInfo?> CheckTokenAsync(string accessToken)
    {
        using var response = await SendAsync(HttpMethod.Post, "auth/token", null, new { accessToken });
        // Only 401 reads as a rejected token. Any other failure status throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TokenInfo>();
    }

    public async Task<List<ProfileDto>> GetProfilesAsync(string token)
    {
        using var response = await SendAsync(HttpMethod.Get, "profiles", token, null);
        response.EnsureSuccessStatusCode();
        // A JSON null body reads as an empty list.
        return await response.Content.ReadFromJsonAsync<List<ProfileDto>>() ?? [];
    }

    public async Task<ProfileInfoDto?> GetProfileInfoAsync(string profileName, string token, CancellationToken ct = default)
    {
        // Escaping keeps a name with slashes or spaces as a single path segment.
        using var response = await SendAsync(HttpMethod.Get, "profiles/" + Uri.EscapeDataString(profileName), token, null, ct);
        // 404 means no such profile. Other failure statuses throw.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ProfileInfoDto>(ct);
    }

    public async Task<HeartbeatResult> HeartbeatAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "heartbeat", token, null, ct);
        // Any non-OK status, 401 included, reads as not ok and not banned, so a failed heartbeat
        // never reports a ban.
        if (response.StatusCode != HttpStatusCode.OK) return new HeartbeatResult(false, false, null);
        return await response.Content.ReadFromJsonAsync<HeartbeatResult>(ct) ?? new HeartbeatResult(false, false, null);
    }

    public async Task<AccountSummary?> GetAccountSummaryAsync(string token)
    {
        using var response = await SendAsync(HttpMethod.Get, "account/summary", token, null);
        // Any non-OK status gives null. No answer at all throws from SendAsync.
        return response.StatusCode == HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<AccountSummary>() : null;
    }

    public async Task<string?> GetOwnSkinAsync(string token)
    {
        using var response = await SendAsync(HttpMethod.Get, "account/skin", token, null);
        if (response.StatusCode != HttpStatusCode.OK) return null;
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A body without a url property gives null.
        return body.TryGetProperty("url", out var url) ? url.GetString() : null;
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token, object? body, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(method, path);
        // The Authorization header is set only when a token is given, so the health and auth calls
        // go without one.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body);
        return _http.SendAsync(request, ct);
    }
}
