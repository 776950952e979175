using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.UI.ViewModel.Messages;

namespace LarderApp.MAUI.Auth;

/// <summary>
/// Runs the Google sign-in flow on the device via the platform browser (ASWebAuthenticationSession
/// on iOS, Custom Tabs on Android) and persists the resulting JWT through <see cref="ITokenStore"/>.
/// Uses the authorization code flow with PKCE.
/// </summary>
public class WebAuthenticator
{
    // Public OAuth client id - not a secret.
    private const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
    // The OS-level redirect the system browser hands back to the app after sign-in. Google is sent a
    // backend callback URL as its redirect_uri, which in turn re-directs to this scheme carrying our own JWT.
    private const string RedirectUri = "larderapp://auth";
    private const string GoogleAuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";

    private readonly HttpClient _apiClient;
    private readonly ITokenStore _tokenStore;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly SyncPullService _syncPullService;
    private readonly DefaultDataSeedService _defaultDataSeedService;
    private readonly SyncOutboxService _syncOutboxService;

    public WebAuthenticator(
        HttpClient apiClient,
        ITokenStore tokenStore,
        IActiveUserProvider activeUserProvider,
        SyncPullService syncPullService,
        DefaultDataSeedService defaultDataSeedService,
        SyncOutboxService syncOutboxService)
    {
        _apiClient = apiClient;
        _tokenStore = tokenStore;
        _activeUserProvider = activeUserProvider;
        _syncPullService = syncPullService;
        _defaultDataSeedService = defaultDataSeedService;
        _syncOutboxService = syncOutboxService;
    }

    /// <summary>
    /// The cancellation token is not passed on, so a sign-in cannot be cancelled once started.
    /// </summary>
    public async Task<SignInDiagnostics> SignInAsync(CancellationToken cancellationToken = default)
    {
        var result = await AuthenticateAsync();
        return await StoreAsync(result);
    }

    /// <summary>
    /// Clears the stored tokens and active-user provider - returning the app to an unauthenticated
    /// state without tearing down the host.
    /// </summary>
    public async Task SignOutAsync()
    {
        await _tokenStore.ClearAsync();
        await _activeUserProvider.ClearActiveUserIdAsync();
    }

    private async Task<Microsoft.Maui.Authentication.WebAuthenticatorResult> AuthenticateAsync()
    {
        // State and verifier are fresh per attempt; each is 32 random bytes, which
        // base64url-encodes to 43 characters.
        var state = GenerateRandomUrlSafeToken();
        var codeVerifier = GenerateRandomUrlSafeToken();
        var codeChallenge = ComputeCodeChallenge(codeVerifier);

        // The callback URL Google redirects to carries no secret or random value of its own (it's
        // just our backend's own host) - so the backend itself has to remember this sign-in attempt's
        // PKCE verifier, keyed by the state value.
        using var pkceStartResponse = await _apiClient.PostAsJsonAsync(
            "/api/auth/google/pkce-start",
            new PkceStartRequest(state, codeVerifier));
        // The backend must hold the verifier before Google can redirect to the callback, so this
        // call has to succeed before the browser opens.
        pkceStartResponse.EnsureSuccessStatusCode();

        // The base address must be set on this client or this line throws.
        var callbackUri = new Uri(_apiClient.BaseAddress!, "/api/auth/google/callback").ToString();
        var authorizationUrl =
            $"{GoogleAuthorizeEndpoint}?client_id={Uri.EscapeDataString(GoogleClientId)}&redirect_uri={Uri.EscapeDataString(callbackUri)}"
            + "&response_type=code&scope=openid%20email%20profile"
            + $"&state={Uri.EscapeDataString(state)}"
            + $"&code_challenge={Uri.EscapeDataString(codeChallenge)}&code_challenge_method=S256";

        var result = await Microsoft.Maui.Authentication.WebAuthenticator.Default.AuthenticateAsync(
            new Microsoft.Maui.Authentication.WebAuthenticatorOptions
            {
                Url = new Uri(authorizationUrl),
                CallbackUrl = new Uri(RedirectUri)
            });

        // An "error" parameter on the callback means sign-in was refused or cancelled at Google.
        if (!string.IsNullOrEmpty(result.Get("error")))
        {
            throw new InvalidOperationException($"Google sign-in failed: {result.Get("error")}");
        }

        // A state that differs from the one sent means the callback did not come from this
        // attempt, so it is rejected.
        if (result.Get("state") != state)
        {
            throw new InvalidOperationException("Sign-in state mismatch, aborting for safety.");
        }

        return result;
    }

    private static string GenerateRandomUrlSafeToken()
    {
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped.
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string ComputeCodeChallenge(string codeVerifier)
    {
        // S256 challenge: the SHA-256 of the verifier's ASCII bytes, base64url-encoded to 43
        // characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(codeVerifier));
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private sealed record PkceStartRequest(string State, string CodeVerifier);

    private async Task<SignInDiagnostics> StoreAsync(Microsoft.Maui.Authentication.WebAuthenticatorResult callbackResult)
    {
        var token = callbackResult.AccessToken;
        var refreshToken = callbackResult.RefreshToken;
        var userIdRaw = callbackResult.Get("userId")
            ?? throw new InvalidOperationException("Callback completed without a userId.");
        // Throws if the callback's userId is not a valid Guid.
        var userId = Guid.Parse(userIdRaw);

        // Tokens and active user are stored before the pull so that its requests run as this user.
        await _tokenStore.SetTokenAsync(token, refreshToken);
        await _activeUserProvider.SetActiveUserIdAsync(userId);
        // A newly-minted account's device shouldn't silently start out empty - pull whatever the
        // server already has right away, before any view re-reads the local store.
        await _syncPullService.PullAsync();

        // Seed the defaults only when this looks like a genuine first-ever sign-in after the pull above.
        try
        {
            if (await _defaultDataSeedService.IsLikelyFirstLoginAsync(userId))
            {
                await _defaultDataSeedService.SeedDefaultsAsync(userId);
                await _syncOutboxService.RunSyncAsync();
            }
        }
        catch
        {
            // Seeding is a convenience, not a requirement of signing in - don't let a failure here abort
            // an otherwise-successful sign-in.
        }
        // Display info is optional; without an email it is not stored, and a missing name is
        // passed through as is.
        var email = callbackResult.Get("email");
        var name = callbackResult.Get("name");
        if (!string.IsNullOrEmpty(email))
        {
            await _activeUserProvider.SetActiveUserDisplayInfoAsync(email, name);
        }

        // Sent only after tokens, user and any seeding are in place, so listeners see a signed-in
        // state.
        WeakReferenceMessenger.Default.Send(new UserSignedInMessage());

        return new SignInDiagnostics(userId, email, name);
    }
}
