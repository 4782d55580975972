/*
 * Tests sign-in, session storage and subscription checks against an in-process fake of the auth
 * and entitlement servers. Servers answers each request by its path: the password and
 * refresh-token grants issue a numbered token pair, and logout forgets the access token. The
 * entitlement endpoint answers only to the current access token, and flags can force unauthorized
 * answers, an unreachable network or a subscribed account. SignedInAsync gives each test a
 * signed-in pair of services, and the main-window and account view models built over them show
 * what the user sees.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using JallaRel.Services;
using JallaRel.Services.Auth;
using JallaRel.Services.Entitlement;
using JallaRel.ViewModels;

namespace JallaRel.Tests;

/// <summary>The sign-in and subscription services as the tests need them.</summary>
internal sealed class Servers
{
    /// <summary>
    /// Counts issued pairs, so the tokens run access-1, access-2 and so on.
    /// </summary>
    private int _issued;
    public bool Subscribed;
    public bool Offline;
    /// <summary>
    /// Each entitlement request uses up one; while any remain, the answer is 401 even with a valid
    /// token.
    /// </summary>
    public int UnauthorizedAnswersLeft;
    public string? AccessToken;
    public string? RefreshToken;
    public readonly FakeHttp Http;

    public Servers() => Http = new FakeHttp(Answer);

    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        if (Offline) return FakeHttp.Unreachable();
        var path = request.RequestUri!.PathAndQuery;
        // The body is read synchronously because the handler is not async; without content it
        // stays default, which Field treats as having no fields.
        var body = request.Content is null ? default : JsonDocument.Parse(request.Content.ReadAsStringAsync().Result).RootElement;
        string? Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.GetString() : null;
        HttpResponseMessage Refuse(string reason) => FakeHttp.Json(
            $$"""{"error":"invalid_grant","error_description":"{{reason}}"}""", HttpStatusCode.BadRequest);

        switch (path)
        {
            case "/auth/v1/token?grant_type=password":
                // Any email works with the right password, and a wrong one gets an error
                // description the sign-in view is expected to show as it is.
                return Field("password") == "secret" ? Issue(Field("email")!) : Refuse("Invalid login credentials");
            case "/auth/v1/token?grant_type=refresh_token":
                // Only the latest refresh token is accepted, and the renewed session always
                // belongs to the test account.
                return Field("refresh_token") == RefreshToken ? Issue("pilot@example.com") : Refuse("Invalid Refresh Token");
            case "/auth/v1/logout":
                AccessToken = null;
                return FakeHttp.Status(HttpStatusCode.NoContent);
            case "/v1/entitlement":
                // Post-decrement: with 1 left, the first request is refused and the count drops to
                // 0.
                if (UnauthorizedAnswersLeft-- > 0 || request.Headers.Authorization?.Parameter != AccessToken)
                    return FakeHttp.Status(HttpStatusCode.Unauthorized);
                return FakeHttp.Json(Subscribed
                    ? """{"subscribed":true,"status":"active","plan":"year","valid_until":"2027-06-15T12:00:00Z","cancel_at_period_end":false}"""
                    : """{"subscribed":false,"status":"","plan":null,"valid_until":null,"cancel_at_period_end":false}""");
        }
        // Any other path gets a 404.
        return FakeHttp.Status(HttpStatusCode.NotFound);
    }

    private HttpResponseMessage Issue(string email)
    {
        _issued++;
        AccessToken = "access-" + _issued;
        RefreshToken = "refresh-" + _issued;
        return FakeHttp.Json($$"""
            {"access_token":"{{AccessToken}}","token_type":"bearer","expires_in":3600,
             "refresh_token":"{{RefreshToken}}","user":{"email":"{{email}}"} }
            """);
    }

    public AuthService Auth(string sessionFile)
        => new(new HttpSupabaseAuthClient(Http.Client(), "http://auth.test"), new FileAuthTokenStore(sessionFile));

    public EntitlementService Entitlement(AuthService auth) => new(auth, Http.Client(), "http://entitlement.test");

    /// <summary>Signs the test user in and waits for the first entitlement answer.</summary>
    public async Task<(AuthService Auth, EntitlementService Entitlement)> SignedInAsync(string sessionFile)
    {
        var auth = Auth(sessionFile);
        var entitlement = Entitlement(auth);
        // The refresh after sign-in settles the entitlement state before the test reads it.
        await auth.SignInAsync("pilot@example.com", "secret");
        await entitlement.RefreshAsync();
        return (auth, entitlement);
    }
}

public class AuthTests
{
    private static MainWindowViewModel MainWindow(AuthService auth, EntitlementService entitlement)
        => new(new TrackedDocumentsViewModel(new JsonDocumentStore("unused.json"), new FakeUpdateChecker()),
            new DetectionViewModel(), new SettingsViewModel(), auth, entitlement, null);

    [AvaloniaFact]
    public async Task Sign_in_shows_the_servers_reason_and_then_the_subscription_lock()
    {
        using var dir = new TempDir();
        var servers = new Servers();
        var auth = servers.Auth(dir.File("session.json"));
        var entitlement = servers.Entitlement(auth);
        var main = MainWindow(auth, entitlement);
        await entitlement.RefreshAsync();
        // Before any sign-in, the lock asks the user to sign in.
        await Wait.Until(() => main.LockHeadline == "Sign in to continue");

        var login = new LoginViewModel(auth) { Email = "pilot@example.com", Password = "wrong" };
        var signedIn = false;
        login.SignedIn += () => signedIn = true;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Invalid login credentials", login.ErrorMessage);
        // A failed attempt leaves the command enabled for another try.
        Assert.True(login.SignInCommand.CanExecute(null));

        login.Password = "secret";
        await login.SignInCommand.ExecuteAsync(null);
        Assert.True(signedIn);
        // Signed in without a subscription still locks the window, now asking for a subscription.
        await Wait.Until(() => main.LockHeadline == "Subscribe to continue");
        Assert.Equal(("pilot@example.com", true), (main.SignedInEmail, main.IsLocked));
    }

    [AvaloniaFact]
    public async Task Only_an_entitled_account_unlocks_and_a_recheck_asks_again()
    {
        using var dir = new TempDir();
        var servers = new Servers();
        var (auth, entitlement) = await servers.SignedInAsync(dir.File("session.json"));
        var main = MainWindow(auth, entitlement);
        Assert.Equal(EntitlementState.NotEntitled, entitlement.State);

        servers.Subscribed = true;
        await entitlement.RefreshAsync();
        await Wait.Until(() => !main.IsLocked);
        // The plan and renewal wording come from the fake's subscribed answer.
        Assert.Equal("Yearly · Renews Jun 15, 2027", main.SubscriptionSummary);
        Assert.True(main.HasSubscription);
    }

    [AvaloniaFact]
    public async Task The_session_survives_a_restart_and_signing_out_forgets_it_even_offline()
    {
        using var dir = new TempDir();
        var servers = new Servers();
        // One service signs in, and a second is then built over the same session file, as after a
        // restart.
        await servers.Auth(dir.File("session.json")).SignInAsync("pilot@example.com", "secret");

        var restarted = servers.Auth(dir.File("session.json"));
        var entitlement = servers.Entitlement(restarted);
        var account = new AccountViewModel(restarted, entitlement);
        await account.RefreshCommand.ExecuteAsync(null);
        await Wait.Until(() => account.PlanDescription == "No active subscription" && account.IsSignedIn);
        Assert.Equal("pilot@example.com", account.Email);

        // Sign-out must work with the server unreachable: the local session is dropped, which a
        // fresh service over the file confirms.
        servers.Offline = true;
        await account.SignOutCommand.ExecuteAsync(null);
        await Wait.Until(() => !account.IsSignedIn && entitlement.State == EntitlementState.SignedOut);
        Assert.False(servers.Auth(dir.File("session.json")).IsSignedIn);
    }

    [AvaloniaFact]
    public async Task Unreachable_server_is_unknown_and_keeps_the_last_snapshot()
    {
        using var dir = new TempDir();
        var servers = new Servers();
        var (auth, entitlement) = await servers.SignedInAsync(dir.File("session.json"));
        var main = MainWindow(auth, entitlement);
        // The result of the last successful check, which an unreachable server must leave in
        // place.
        var snapshot = entitlement.LastSnapshot;

        servers.Offline = true;
        await entitlement.RefreshAsync();

        Assert.Equal(EntitlementState.Unknown, entitlement.State);
        Assert.Same(snapshot, entitlement.LastSnapshot);
        Assert.StartsWith("Couldn't reach the server", entitlement.LastErrorDetail);
        // The unknown state keeps the window locked under a checking headline.
        await Wait.Until(() => main.LockHeadline == "Checking your subscription...");
        Assert.Equal("Couldn't reach the server. Last confirmed just now ago.", main.LockExtraDetail);
        Assert.True(main.IsLocked);
    }

    [Fact]
    public async Task A_refused_session_is_renewed_once_and_a_second_refusal_signs_out()
    {
        using var dir = new TempDir();
        var servers = new Servers { Subscribed = true };
        var (auth, entitlement) = await servers.SignedInAsync(dir.File("session.json"));

        // One refusal: the service renews the session, which issues access-2, and its retry
        // succeeds.
        servers.UnauthorizedAnswersLeft = 1;
        await entitlement.RefreshAsync();
        Assert.Equal((EntitlementState.Entitled, "access-2"), (entitlement.State, servers.AccessToken));

        // Two refusals: the renewed token is refused too, so the service signs out instead of
        // retrying again.
        servers.UnauthorizedAnswersLeft = 2;
        await entitlement.RefreshAsync();
        Assert.Equal(EntitlementState.SignedOut, entitlement.State);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task An_expired_stored_session_is_renewed_before_it_is_used()
    {
        using var dir = new TempDir();
        // The fake accepts refresh-0, the token of the saved session, whose expiry is a minute in
        // the past.
        var servers = new Servers { RefreshToken = "refresh-0" };
        new FileAuthTokenStore(dir.File("session.json")).Save(new AuthSession
        {
            AccessToken = "stale", RefreshToken = "refresh-0", Email = "pilot@example.com",
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        });
        var auth = servers.Auth(dir.File("session.json"));

        await servers.Entitlement(auth).RefreshAsync();

        // The renewal happens before the entitlement request, so the stored token becomes access-1
        // and the email comes from the renewed session.
        Assert.Contains("POST /auth/v1/token?grant_type=refresh_token", servers.Http.Requests);
        Assert.Equal("access-1", await auth.GetAccessTokenAsync());
        Assert.Equal("pilot@example.com", auth.CurrentEmail);
    }

    [Fact]
    public async Task A_server_error_on_sign_in_is_shown_as_a_failed_sign_in()
    {
        using var dir = new TempDir();
        // Every request gets a 500, and the view must show it as a failed sign-in with the service
        // still signed out.
        var broken = new FakeHttp(_ => FakeHttp.Status(HttpStatusCode.InternalServerError));
        var auth = new AuthService(new HttpSupabaseAuthClient(broken.Client(), "http://auth.test"), new FileAuthTokenStore(dir.File("session.json")));
        var login = new LoginViewModel(auth) { Email = "pilot@example.com", Password = "secret" };

        await login.SignInCommand.ExecuteAsync(null);

        Assert.StartsWith("Sign-in failed: ", login.ErrorMessage);
        Assert.False(auth.IsSignedIn);
    }
}
