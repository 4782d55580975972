using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace JallaRel.Services.Auth;

/// <summary>
/// Speaks the GoTrue REST calls of the sign-in service (GALROREX_AUTH_URL). A 400 answer becomes
/// a SupabaseAuthException with the server's reason; other failures throw HttpRequestException.
/// </summary>
public class HttpSupabaseAuthClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpSupabaseAuthClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        _baseUrl = (baseUrl ?? AppPaths.AuthUrl).TrimEnd('/');
    }

    public Task<AuthSession> SignInWithPasswordAsync(string email, string password)
        => TokenAsync("password", new { email, password });

    public Task<AuthSession> RefreshSessionAsync(string refreshToken)
        => TokenAsync("refresh_token", new { refresh_token = refreshToken });

    public async Task SignOutAsync(string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/v1/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    private async Task<AuthSession> TokenAsync(string grantType, object body)
    {
        using var response = await _http.PostAsJsonAsync(
            $"{_baseUrl}/auth/v1/token?grant_type={grantType}", body, Json);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var error = await ReadAsync<ErrorAnswer>(response);
            throw new SupabaseAuthException(error?.ErrorDescription ?? error?.Msg ?? error?.Error ?? "The sign-in service refused the request.");
        }
        response.EnsureSuccessStatusCode();
        var token = await ReadAsync<TokenAnswer>(response);
        if (string.IsNullOrEmpty(token?.AccessToken))
            throw new HttpRequestException("The sign-in service sent no access token.");
        return new AuthSession
        {
            AccessToken = token.AccessToken,
            RefreshToken = token.RefreshToken ?? string.Empty,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn),
            Email = token.User?.Email,
        };
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private record ErrorAnswer(string? Error, string? ErrorDescription, string? Msg);

    private record TokenAnswer(string? AccessToken, string? RefreshToken, int ExpiresIn, TokenUser? User);

    private record TokenUser(string? Email);
}
