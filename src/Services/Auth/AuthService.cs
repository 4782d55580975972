namespace JallaRel.Services.Auth;

/// <summary>
/// The signed-in session: signs in and out, keeps the session in the token store so it is back
/// at the next start, and renews it with its refresh token once it has expired.
/// </summary>
public class AuthService
{
    private readonly HttpSupabaseAuthClient _client;
    private readonly FileAuthTokenStore _store;
    private AuthSession? _session;

    public AuthService(HttpSupabaseAuthClient client, FileAuthTokenStore store)
    {
        _client = client;
        _store = store;
        _session = store.Load();
    }

    /// <summary>Raised when the user signs in or out; a renewal of the same session raises nothing.</summary>
    public event Action? SessionChanged;

    public bool IsSignedIn => _session is not null;

    public string? CurrentEmail => _session?.Email;

    public async Task SignInAsync(string email, string password)
    {
        var session = await _client.SignInWithPasswordAsync(email, password);
        session.Email ??= email;
        SetSession(session, notify: true);
    }

    /// <summary>The stored session is forgotten first, so signing out works offline too.</summary>
    public async Task SignOutAsync()
    {
        var old = _session;
        if (old is null) return;
        SetSession(null, notify: true);
        try
        {
            await _client.SignOutAsync(old.AccessToken);
        }
        catch (Exception)
        {
            // The server forgets the token when it expires anyway.
        }
    }

    /// <summary>The access token to send to other services, renewed first if expired; null when signed out.</summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        if (_session is { } session && session.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            await RenewSessionAsync();
        return _session?.AccessToken;
    }

    /// <summary>
    /// Renews the session with its refresh token. A refused refresh token signs the user out and
    /// gives false; an unreachable server throws and keeps the session.
    /// </summary>
    public async Task<bool> RenewSessionAsync()
    {
        var current = _session;
        if (current is null) return false;
        try
        {
            var renewed = await _client.RefreshSessionAsync(current.RefreshToken);
            renewed.Email ??= current.Email;
            SetSession(renewed, notify: false);
            return true;
        }
        catch (SupabaseAuthException)
        {
            SetSession(null, notify: true);
            return false;
        }
    }

    private void SetSession(AuthSession? session, bool notify)
    {
        _session = session;
        _store.Save(session);
        if (notify) SessionChanged?.Invoke();
    }
}
