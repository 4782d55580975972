using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JallaRel.Services.Auth;

namespace JallaRel.Services.Entitlement
{
    /// <summary>
    /// Asks the subscription service (GALROREX_ENTITLEMENT_URL) whether the signed-in account is
    /// subscribed. Only a snapshot with Subscribed set gives Entitled. It asks again whenever the
    /// user signs in or out.
    /// </summary>
    public class EntitlementService
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };

        private readonly AuthService _auth;
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        /// <summary>One refresh at a time, so the last one asked for is the one that stands.</summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public EntitlementService(AuthService auth, HttpClient http, string? baseUrl = null)
        {
            _auth = auth;
            _http = http;
            _baseUrl = (baseUrl ?? AppPaths.EntitlementUrl).TrimEnd('/');
            _auth.SessionChanged += () => _ = RefreshAsync();
        }

        public event Action? StateChanged;

        public EntitlementState State { get; private set; } = EntitlementState.Unknown;

        /// <summary>The last answer the server gave; kept when the server can't be reached.</summary>
        public EntitlementSnapshot? LastSnapshot { get; private set; }

        public string? LastErrorDetail { get; private set; }

        public async Task RefreshAsync()
        {
            await _gate.WaitAsync();
            try
            {
                EntitlementSnapshot? snapshot;
                try
                {
                    snapshot = await FetchWithRenewalAsync();
                }
                catch (EntitlementHttpException ex)
                {
                    SetState(EntitlementState.Unknown, ex.Message);
                    return;
                }

                LastSnapshot = snapshot;
                SetState(snapshot is null ? EntitlementState.SignedOut
                    : snapshot.Subscribed ? EntitlementState.Entitled
                    : EntitlementState.NotEntitled, null);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Null means signed out. A 401 renews the session once and asks again; a second 401
        /// signs the user out.
        /// </summary>
        private async Task<EntitlementSnapshot?> FetchWithRenewalAsync()
        {
            var token = await Reach(_auth.GetAccessTokenAsync);
            if (token is null) return null;
            try
            {
                return await FetchAsync(token);
            }
            catch (EntitlementUnauthorizedException)
            {
                if (!await Reach(_auth.RenewSessionAsync)) return null;
                token = await Reach(_auth.GetAccessTokenAsync);
                if (token is null) return null;
                try
                {
                    return await FetchAsync(token);
                }
                catch (EntitlementUnauthorizedException)
                {
                    await _auth.SignOutAsync();
                    return null;
                }
            }
        }

        private async Task<EntitlementSnapshot> FetchAsync(string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/entitlement");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Reach(() => _http.SendAsync(request));
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new EntitlementUnauthorizedException("The subscription server didn't accept this session.");
            if (!response.IsSuccessStatusCode)
                throw new EntitlementHttpException($"The subscription server answered {(int)response.StatusCode}.");

            EntitlementSnapshot? snapshot;
            try
            {
                snapshot = await response.Content.ReadFromJsonAsync<EntitlementSnapshot>(Json);
            }
            catch (JsonException ex)
            {
                throw new EntitlementHttpException("The subscription server's answer wasn't readable.", ex);
            }
            if (snapshot is null)
                throw new EntitlementHttpException("The subscription server sent an empty answer.");
            snapshot.CheckedAtUtc = DateTimeOffset.UtcNow;
            return snapshot;
        }

        /// <summary>
        /// A server that can't be reached, the sign-in service during a renewal included, becomes
        /// an EntitlementHttpException.
        /// </summary>
        private static async Task<T> Reach<T>(Func<Task<T>> call)
        {
            try
            {
                return await call();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new EntitlementHttpException("Couldn't reach the server: " + ex.Message, ex);
            }
        }

        private void SetState(EntitlementState state, string? errorDetail)
        {
            State = state;
            LastErrorDetail = errorDetail;
            StateChanged?.Invoke();
        }
    }
}
